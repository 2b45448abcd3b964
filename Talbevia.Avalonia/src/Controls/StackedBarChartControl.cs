using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// What the density and population stacked bar charts share: the Bars list, redrawn when it or its
/// items change, the plot area with five grid lines along the value axis, and a message instead of
/// bars when no bar has cells. Bars with no cells are left out, as in the exported figures.
/// </summary>
public abstract class StackedBarChartControl<TBar> : Control
{
    public static readonly StyledProperty<IEnumerable<TBar>?> BarsProperty =
        AvaloniaProperty.Register<StackedBarChartControl<TBar>, IEnumerable<TBar>?>(nameof(Bars));

    static StackedBarChartControl()
    {
        AffectsRender<StackedBarChartControl<TBar>>(BarsProperty);
    }

    public IEnumerable<TBar>? Bars
    {
        get => GetValue(BarsProperty);
        set => SetValue(BarsProperty, value);
    }

    private INotifyCollectionChanged? _collectionChanged;

    /// <summary>
    /// Width left of the plot for labels; 16 px stay free on the right and 32 at the bottom.
    /// </summary>
    protected abstract double LeftMargin { get; }

    protected abstract string EmptyMessage { get; }

    protected abstract int TotalCells(TBar bar);

    /// <summary>
    /// The grid line at fraction (0, 0.25 .. 1) of the plot, and its label text and position.
    /// </summary>
    protected abstract (Point Start, Point End, Point LabelOrigin, string Label) GridLine(Rect plotRect, double fraction, TBar[] bars);

    protected abstract void DrawBars(DrawingContext context, Rect plotRect, TBar[] bars, IBrush textBrush, IBrush mutedTextBrush, Typeface typeface);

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
        var plotRect = new Rect(LeftMargin, 8, Math.Max(20, bounds.Width - (LeftMargin + 16)), Math.Max(20, bounds.Height - 40));
        var plotFill = new SolidColorBrush(Color.Parse("#303942"));
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")), 1);
        var textBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
        var mutedTextBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var typeface = new Typeface("Inter");

        context.DrawRectangle(plotFill, null, plotRect);

        var bars = Bars?.Where(bar => TotalCells(bar) > 0).ToArray() ?? [];
        for (var i = 0; i <= 4; i++)
        {
            var (start, end, labelOrigin, label) = GridLine(plotRect, i / 4d, bars);
            context.DrawLine(gridPen, start, end);
            CphPlotControl.DrawText(context, label, labelOrigin, mutedTextBrush, typeface, 10);
        }

        if (bars.Length == 0)
        {
            CphPlotControl.DrawText(context, EmptyMessage, plotRect.Center, textBrush, typeface, 12, centered: true);
            return;
        }

        DrawBars(context, plotRect, bars, textBrush, mutedTextBrush, typeface);
    }

    private void OnBarsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();
}
