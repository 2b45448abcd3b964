using System.Collections.Specialized;
using Talbevia.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// One vertical bar per metadata group, its density segments (sparse, normal, dense) stacked by
/// cell count on a scale shared by every bar. Groups with no cells are left out, as in the
/// exported figure.
/// </summary>
public sealed class DensityStackedBarChartControl : Control
{
    public static readonly StyledProperty<IEnumerable<DensityGroupBarViewModel>?> BarsProperty =
        AvaloniaProperty.Register<DensityStackedBarChartControl, IEnumerable<DensityGroupBarViewModel>?>(nameof(Bars));

    static DensityStackedBarChartControl()
    {
        AffectsRender<DensityStackedBarChartControl>(BarsProperty);
    }

    public IEnumerable<DensityGroupBarViewModel>? Bars
    {
        get => GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    private INotifyCollectionChanged? _collectionChanged;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != BarsProperty)
            return;

        if (_collectionChanged is not null)
            _collectionChanged.CollectionChanged -= OnBarsCollectionChanged;

        _collectionChanged = change.NewValue as INotifyCollectionChanged;

        if (_collectionChanged is not null)
            _collectionChanged.CollectionChanged += OnBarsCollectionChanged;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        // 64 px on the left for the cell counts, 32 at the bottom for the group names.
        var plotRect = new Rect(64, 8, Math.Max(20, bounds.Width - 80), Math.Max(20, bounds.Height - 40));
        var plotFill = new SolidColorBrush(Color.Parse("#303942"));
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")), 1);
        var textBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
        var mutedTextBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var typeface = new Typeface("Inter");

        context.DrawRectangle(plotFill, null, plotRect);

        var bars = Bars?.Where(bar => bar.TotalCells > 0).ToArray() ?? [];
        var maximum = Math.Max(1, bars.Select(bar => bar.TotalCells).DefaultIfEmpty(1).Max());

        for (var i = 0; i <= 4; i++)
        {
            var fraction = i / 4d;
            var y = plotRect.Top + plotRect.Height * fraction;
            context.DrawLine(gridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
            ChartText.Draw(context, (maximum * (1 - fraction)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture), new Point(8, y - 7), mutedTextBrush, typeface, 10);
        }

        if (bars.Length == 0)
        {
            ChartText.Draw(context, "No density groups.", plotRect.Center, textBrush, typeface, 12, centered: true);
            return;
        }

        var slotWidth = plotRect.Width / bars.Length;
        var barWidth = Math.Max(4, slotWidth * 0.62);
        for (var index = 0; index < bars.Length; index++)
        {
            var x = plotRect.Left + slotWidth * index + (slotWidth - barWidth) / 2;
            var bottom = plotRect.Bottom;
            // Segments stack upward, each starting where the previous one ended.
            foreach (var segment in bars[index].Segments.Where(segment => segment.Cells > 0))
            {
                var height = plotRect.Height * segment.Cells / maximum;
                context.DrawRectangle(segment.Brush, null, new Rect(x, bottom - height, barWidth, Math.Max(1, height)));
                bottom -= height;
            }

            ChartText.Draw(context, ChartText.Trim(bars[index].Name, 14), new Point(x - 4, plotRect.Bottom + 8), mutedTextBrush, typeface, 10);
        }
    }

    private void OnBarsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();
}
