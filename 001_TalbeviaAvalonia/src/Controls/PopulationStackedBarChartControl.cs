using System.Collections.Specialized;
using Talbevia.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// One horizontal bar per class, its population segments laid end to end by fraction, so a full
/// bar spans 0 to 100%. Classes with no cells are left out, as in the exported figure.
/// </summary>
public sealed class PopulationStackedBarChartControl : Control
{
    public static readonly StyledProperty<IEnumerable<PopulationClassBarViewModel>?> BarsProperty =
        AvaloniaProperty.Register<PopulationStackedBarChartControl, IEnumerable<PopulationClassBarViewModel>?>(nameof(Bars));

    static PopulationStackedBarChartControl()
    {
        AffectsRender<PopulationStackedBarChartControl>(BarsProperty);
    }

    public IEnumerable<PopulationClassBarViewModel>? Bars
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
        // 120 px on the left for class names, 32 at the bottom for the percent labels.
        var plotRect = new Rect(120, 8, Math.Max(20, bounds.Width - 136), Math.Max(20, bounds.Height - 40));
        var plotFill = new SolidColorBrush(Color.Parse("#303942"));
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")), 1);
        var textBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
        var mutedTextBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var typeface = new Typeface("Inter");

        context.DrawRectangle(plotFill, null, plotRect);

        for (var i = 0; i <= 4; i++)
        {
            var fraction = i / 4d;
            var x = plotRect.Left + plotRect.Width * fraction;
            context.DrawLine(gridPen, new Point(x, plotRect.Top), new Point(x, plotRect.Bottom));
            ChartText.Draw(context, fraction.ToString("0%", System.Globalization.CultureInfo.InvariantCulture), new Point(x - 10, plotRect.Bottom + 8), mutedTextBrush, typeface, 10);
        }

        var bars = Bars?.Where(bar => bar.TotalCells > 0).ToArray() ?? [];
        if (bars.Length == 0)
        {
            ChartText.Draw(context, "No population fractions.", plotRect.Center, textBrush, typeface, 12, centered: true);
            return;
        }

        // Rows are 18 to 34 px tall; more rows than fit are cut off at the bottom.
        var rowHeight = Math.Min(34, Math.Max(18, plotRect.Height / bars.Length));
        for (var index = 0; index < bars.Length; index++)
        {
            var y = plotRect.Top + index * rowHeight + 4;
            if (y + rowHeight - 8 > plotRect.Bottom)
                break;

            ChartText.Draw(context, ChartText.Trim(bars[index].ClassName, 18), new Point(8, y + rowHeight / 2 - 11), textBrush, typeface, 11);
            var x = plotRect.Left;
            foreach (var segment in bars[index].Segments.Where(segment => segment.Fraction > 0))
            {
                var width = plotRect.Width * segment.Fraction;
                context.DrawRectangle(segment.Brush, null, new Rect(x, y, width, Math.Max(10, rowHeight - 8)));
                x += width;
            }
        }
    }

    private void OnBarsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();
}
