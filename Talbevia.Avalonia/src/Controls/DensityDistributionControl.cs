using System.Collections.Specialized;
using Talbevia.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// Draws a histogram of per-FOV cell counts, one overlaid histogram per series, with the minimum
/// and maximum limits as vertical lines. Pressing and dragging moves the nearer limit; the control
/// never sets the limits itself, it raises RangeChanged while dragging and once more on release.
/// </summary>
public sealed class DensityDistributionControl : Control
{
    public static readonly StyledProperty<IEnumerable<double>?> ValuesProperty =
        AvaloniaProperty.Register<DensityDistributionControl, IEnumerable<double>?>(nameof(Values));

    public static readonly StyledProperty<IEnumerable<DensityDistributionSeriesViewModel>?> SeriesProperty =
        AvaloniaProperty.Register<DensityDistributionControl, IEnumerable<DensityDistributionSeriesViewModel>?>(nameof(Series));

    public static readonly StyledProperty<double?> MinimumThresholdProperty =
        AvaloniaProperty.Register<DensityDistributionControl, double?>(nameof(MinimumThreshold));

    public static readonly StyledProperty<double?> MaximumThresholdProperty =
        AvaloniaProperty.Register<DensityDistributionControl, double?>(nameof(MaximumThreshold));

    public static readonly StyledProperty<double?> DisplayXMinimumProperty =
        AvaloniaProperty.Register<DensityDistributionControl, double?>(nameof(DisplayXMinimum));

    public static readonly StyledProperty<double?> DisplayXMaximumProperty =
        AvaloniaProperty.Register<DensityDistributionControl, double?>(nameof(DisplayXMaximum));

    public static readonly StyledProperty<string> AxisTitleProperty =
        AvaloniaProperty.Register<DensityDistributionControl, string>(nameof(AxisTitle), "Cells per FOV");

    static DensityDistributionControl()
    {
        AffectsRender<DensityDistributionControl>(
            ValuesProperty,
            SeriesProperty,
            MinimumThresholdProperty,
            MaximumThresholdProperty,
            DisplayXMinimumProperty,
            DisplayXMaximumProperty,
            AxisTitleProperty);
    }

    public IEnumerable<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IEnumerable<DensityDistributionSeriesViewModel>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public double? MinimumThreshold
    {
        get => GetValue(MinimumThresholdProperty);
        set => SetValue(MinimumThresholdProperty, value);
    }

    public double? MaximumThreshold
    {
        get => GetValue(MaximumThresholdProperty);
        set => SetValue(MaximumThresholdProperty, value);
    }

    public double? DisplayXMinimum
    {
        get => GetValue(DisplayXMinimumProperty);
        set => SetValue(DisplayXMinimumProperty, value);
    }

    public double? DisplayXMaximum
    {
        get => GetValue(DisplayXMaximumProperty);
        set => SetValue(DisplayXMaximumProperty, value);
    }

    public string AxisTitle
    {
        get => GetValue(AxisTitleProperty);
        set => SetValue(AxisTitleProperty, value);
    }

    public event EventHandler<DensityRangeChangedEventArgs>? RangeChanged;

    private INotifyCollectionChanged? _valuesCollectionChanged;
    private INotifyCollectionChanged? _seriesCollectionChanged;
    private Rect _lastPlotRect;
    private double _lastXMinimum;
    private double _lastXMaximum = 1;
    /// <summary>
    /// The limit being dragged and its value so far; null when no drag is in progress.
    /// </summary>
    private DensityRangeBound? _dragBound;
    private double _dragValue;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != ValuesProperty && change.Property != SeriesProperty)
            return;

        var previous = change.Property == ValuesProperty ? _valuesCollectionChanged : _seriesCollectionChanged;
        if (previous is not null)
            previous.CollectionChanged -= OnValuesCollectionChanged;

        var next = change.NewValue as INotifyCollectionChanged;
        if (change.Property == ValuesProperty)
            _valuesCollectionChanged = next;
        else
            _seriesCollectionChanged = next;

        if (next is not null)
            next.CollectionChanged += OnValuesCollectionChanged;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetPosition(this);
        if (!_lastPlotRect.Contains(point) || _lastXMaximum <= _lastXMinimum)
            return;

        var x = ToValue(point.X);
        // The nearer limit moves. An unset minimum counts as the left edge and an unset maximum
        // as the right edge, so a press right of the middle between them picks the maximum.
        var left = MinimumThreshold ?? _lastXMinimum;
        var right = MaximumThreshold ?? _lastXMaximum;
        _dragBound = x > (left + right) / 2 ? DensityRangeBound.Maximum : DensityRangeBound.Minimum;
        _dragValue = ClampToOtherBound(x);
        e.Pointer.Capture(this);
        RaiseRangeChanged(isFinal: false);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        if (_dragBound is null)
            return;

        var x = Math.Clamp(e.GetPosition(this).X, _lastPlotRect.Left, _lastPlotRect.Right);
        _dragValue = ClampToOtherBound(ToValue(x));
        RaiseRangeChanged(isFinal: false);
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_dragBound is null)
            return;

        RaiseRangeChanged(isFinal: true);
        _dragBound = null;
        e.Pointer.Capture(null);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        _dragBound = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        // Same margins as the CPH plot: 64 left, 22 right, 18 top, 40 bottom.
        var plotRect = new Rect(
            64,
            18,
            Math.Max(20, bounds.Width - 86),
            Math.Max(20, bounds.Height - 58));
        _lastPlotRect = plotRect;

        var plotFill = new SolidColorBrush(Color.Parse("#303942"));
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")), 1);
        var axisPen = new Pen(new SolidColorBrush(Color.Parse("#D6DCE3")));
        var textBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
        var mutedTextBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var typeface = new Typeface("Inter");

        context.DrawRectangle(plotFill, null, plotRect);

        for (var i = 0; i <= 4; i++)
        {
            var y = plotRect.Top + plotRect.Height * i / 4;
            context.DrawLine(gridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
        }

        var renderedSeries = BuildSeries().ToArray();
        var values = renderedSeries.SelectMany(item => item.Values).ToArray();

        if (values.Length == 0)
        {
            CphPlotControl.DrawText(context, "No FOV density values.", plotRect.Center, textBrush, typeface, 12, centered: true);
            return;
        }

        var xMinimum = DisplayXMinimum ?? values.Min();
        var xMaximum = DisplayXMaximum ?? values.Max();
        // A single distinct value is widened to [v, v+1], as in the exported histogram.
        if (xMaximum - xMinimum < double.Epsilon)
            xMaximum = xMinimum + 1;

        _lastXMinimum = xMinimum;
        _lastXMaximum = xMaximum;

        // Every series is binned on the same edges, so overlaid bars line up. The bin count is
        // ceil(sqrt(n)) clamped to 8..48, the rule the exported histogram uses.
        var binCount = Math.Clamp((int)Math.Ceiling(Math.Sqrt(values.Length)), 8, 48);
        var histograms = renderedSeries
            .Select(series => (series.Color, Counts: CountBins(series.Values, xMinimum, xMaximum, binCount)))
            .ToArray();
        var maximumCount = Math.Max(1, histograms.SelectMany(item => item.Counts).DefaultIfEmpty(0).Max());
        var binWidth = plotRect.Width / binCount;
        // A lone series is drawn opaque enough to read; overlaid series stay see-through.
        var opacity = histograms.Length == 1 ? 0.82 : 0.45;

        foreach (var (color, counts) in histograms)
        {
            var brush = new SolidColorBrush(color, opacity);
            for (var i = 0; i < counts.Length; i++)
            {
                if (counts[i] == 0)
                    continue;

                var height = plotRect.Height * counts[i] / maximumCount;
                // Bars are 2 px narrower than their bin, leaving a gap between neighbours.
                context.DrawRectangle(brush, null, new Rect(
                    plotRect.Left + binWidth * i,
                    plotRect.Bottom - height,
                    Math.Max(1, binWidth - 2),
                    height));
            }
        }

        var minimum = _dragBound == DensityRangeBound.Minimum ? _dragValue : MinimumThreshold;
        var maximum = _dragBound == DensityRangeBound.Maximum ? _dragValue : MaximumThreshold;
        DrawThreshold(context, minimum, "#E3B84F", plotRect, typeface, textBrush);
        DrawThreshold(context, maximum, "#F06C64", plotRect, typeface, textBrush);

        context.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Bottom), new Point(plotRect.Right, plotRect.Bottom));
        context.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Top), new Point(plotRect.Left, plotRect.Bottom));

        for (var i = 0; i <= 4; i++)
        {
            var fraction = i / 4d;
            var x = plotRect.Left + plotRect.Width * fraction;
            CphPlotControl.DrawText(context, FormatAxis(xMinimum + (xMaximum - xMinimum) * fraction), new Point(x - 14, plotRect.Bottom + 15), mutedTextBrush, typeface, 10);
            CphPlotControl.DrawText(context, FormatAxis(maximumCount * (1 - fraction)), new Point(8, plotRect.Top + plotRect.Height * fraction - 7), mutedTextBrush, typeface, 10);
        }

        CphPlotControl.DrawText(context, AxisTitle, new Point(plotRect.Left, plotRect.Bottom + 34), textBrush, typeface, 11);
        CphPlotControl.DrawVerticalText(context, "FOV count", new Point(20, plotRect.Top + plotRect.Height / 2), textBrush, typeface, 11);
    }

    private void OnValuesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    private double ToValue(double screenX) =>
        _lastXMinimum + (screenX - _lastPlotRect.Left) / _lastPlotRect.Width * (_lastXMaximum - _lastXMinimum);

    /// <summary>
    /// Keeps the dragged minimum at or below the maximum and the other way round.
    /// </summary>
    private double ClampToOtherBound(double value) => _dragBound switch
    {
        DensityRangeBound.Minimum when MaximumThreshold is { } maximum => Math.Min(value, maximum),
        DensityRangeBound.Maximum when MinimumThreshold is { } minimum => Math.Max(value, minimum),
        _ => value
    };

    private void RaiseRangeChanged(bool isFinal)
    {
        var minimum = _dragBound == DensityRangeBound.Minimum ? _dragValue : MinimumThreshold;
        var maximum = _dragBound == DensityRangeBound.Maximum ? _dragValue : MaximumThreshold;
        RangeChanged?.Invoke(this, new DensityRangeChangedEventArgs(minimum, maximum, isFinal));
    }

    /// <summary>
    /// Series with values are drawn each in its colour; without any, Values is drawn as one series.
    /// Non-finite values are dropped.
    /// </summary>
    private IEnumerable<RenderedSeries> BuildSeries()
    {
        var configured = Series?.Where(item => item.Values.Count > 0).ToArray() ?? [];

        if (configured.Length > 0)
        {
            foreach (var series in configured)
            {
                var values = series.Values.Where(double.IsFinite).ToArray();
                if (values.Length is not 0)
                    yield return new RenderedSeries(values, series.Color);
            }
        }
        else
        {
            var values = (Values ?? []).Where(double.IsFinite).ToArray();
            if (values.Length is not 0)
                yield return new RenderedSeries(values, Color.Parse("#64A7FF"));
        }
    }

    /// <summary>
    /// Values outside the displayed range are not counted; the maximum itself falls in the last
    /// bin.
    /// </summary>
    private static int[] CountBins(IReadOnlyList<double> values, double minimum, double maximum, int binCount)
    {
        var counts = new int[binCount];
        var width = (maximum - minimum) / binCount;
        foreach (var value in values)
        {
            if (value < minimum || value > maximum)
                continue;

            counts[Math.Clamp((int)Math.Floor((value - minimum) / width), 0, binCount - 1)]++;
        }

        return counts;
    }

    private void DrawThreshold(DrawingContext context, double? threshold, string color, Rect plotRect, Typeface typeface, IBrush textBrush)
    {
        // A missing limit, or one outside the displayed range, draws nothing.
        if (threshold is not { } value || value < _lastXMinimum || value > _lastXMaximum)
            return;

        var x = plotRect.Left + (value - _lastXMinimum) / (_lastXMaximum - _lastXMinimum) * plotRect.Width;
        context.DrawLine(new Pen(new SolidColorBrush(Color.Parse(color)), 2), new Point(x, plotRect.Top), new Point(x, plotRect.Bottom));
        CphPlotControl.DrawText(context, FormatAxis(value), new Point(x + 4, plotRect.Top + 4), textBrush, typeface, 10);
    }

    private sealed record RenderedSeries(IReadOnlyList<double> Values, Color Color);

    /// <summary>
    /// Invariant culture; whole numbers from 10 up, two decimals below.
    /// </summary>
    private static string FormatAxis(double value)
    {
        if (Math.Abs(value) >= 100000)
            return value.ToString("0.#e0", System.Globalization.CultureInfo.InvariantCulture);

        if (Math.Abs(value) >= 10)
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
