/*
 * Draws a cumulative distribution plot of marker intensities, with one curve per series, a
 * vertical threshold line, axes, tick labels and a legend. It also turns a click inside the plot
 * into a proposed threshold. Render recomputes everything from the styled properties on each pass
 * and stores the plot rectangle and x range it used. OnPointerPressed later reads those stored
 * values to map a click back to a value. OnPropertyChanged keeps a collection-change handler on
 * the current Values and Series collections, so adding or removing items also triggers a redraw.
 * When UseLog10 is on, values are plotted as base-10 logarithms and converted back for labels and
 * events.
 */
using System.Collections.Specialized;
using Talbevia.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

public sealed class CphPlotControl : Control
{
    /// <summary>
    /// Raw intensities plotted as a single "All" curve, used only when Series has no item with
    /// values.
    /// </summary>
    public static readonly StyledProperty<IEnumerable<double>?> ValuesProperty =
        AvaloniaProperty.Register<CphPlotControl, IEnumerable<double>?>(nameof(Values));

    public static readonly StyledProperty<IEnumerable<ThresholdCphSeriesViewModel>?> SeriesProperty =
        AvaloniaProperty.Register<CphPlotControl, IEnumerable<ThresholdCphSeriesViewModel>?>(nameof(Series));

    /// <summary>
    /// Threshold in raw units; Render transforms it the same way as the data before placing the
    /// line.
    /// </summary>
    public static readonly StyledProperty<double> ThresholdProperty =
        AvaloniaProperty.Register<CphPlotControl, double>(nameof(Threshold));

    /// <summary>
    /// Defaults to true, so values of zero or below are dropped unless log scaling is turned off.
    /// </summary>
    public static readonly StyledProperty<bool> UseLog10Property =
        AvaloniaProperty.Register<CphPlotControl, bool>(nameof(UseLog10), true);

    public static readonly StyledProperty<string> XAxisTitleProperty =
        AvaloniaProperty.Register<CphPlotControl, string>(nameof(XAxisTitle), "Marker intensity");

    /// <summary>
    /// Bounds in transformed units (log10 when UseLog10 is on); when either is null the range comes
    /// from the data and gets padded.
    /// </summary>
    public static readonly StyledProperty<double?> DisplayXMinimumProperty =
        AvaloniaProperty.Register<CphPlotControl, double?>(nameof(DisplayXMinimum));

    public static readonly StyledProperty<double?> DisplayXMaximumProperty =
        AvaloniaProperty.Register<CphPlotControl, double?>(nameof(DisplayXMaximum));

    static CphPlotControl()
    {
        // Any change to these properties schedules a new Render; item changes inside the
        // collections reach the control through OnValuesCollectionChanged instead.
        AffectsRender<CphPlotControl>(
            ValuesProperty,
            SeriesProperty,
            ThresholdProperty,
            UseLog10Property,
            XAxisTitleProperty,
            DisplayXMinimumProperty,
            DisplayXMaximumProperty);
    }

    public IEnumerable<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IEnumerable<ThresholdCphSeriesViewModel>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public double Threshold
    {
        get => GetValue(ThresholdProperty);
        set => SetValue(ThresholdProperty, value);
    }

    public bool UseLog10
    {
        get => GetValue(UseLog10Property);
        set => SetValue(UseLog10Property, value);
    }

    public string XAxisTitle
    {
        get => GetValue(XAxisTitleProperty);
        set => SetValue(XAxisTitleProperty, value);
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

    /// <summary>
    /// Raised with the raw clicked value; the control never assigns Threshold itself, so a listener
    /// must write it back for the line to move.
    /// </summary>
    public event EventHandler<ThresholdChangedEventArgs>? ThresholdChanged;

    /// <summary>
    /// Values and Series are watched separately. Assigning either one moves only its own handler
    /// to the newly assigned value.
    /// </summary>
    private INotifyCollectionChanged? _valuesCollectionChanged;
    private INotifyCollectionChanged? _seriesCollectionChanged;
    /// <summary>
    /// Plot rectangle and x range from the last Render, in transformed units; until a render has
    /// run the rectangle is empty, so clicks are ignored.
    /// </summary>
    private Rect _lastPlotRect;
    private double _lastXMinimum;
    private double _lastXMaximum = 1;

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only the two collection properties need handler bookkeeping.
        if (change.Property != ValuesProperty && change.Property != SeriesProperty)
            return;

        // Detach from the collection this property held before, so a replaced collection no longer
        // forces redraws.
        var previous = change.Property == ValuesProperty ? _valuesCollectionChanged : _seriesCollectionChanged;
        if (previous is not null)
            previous.CollectionChanged -= OnValuesCollectionChanged;

        // Sequences that do not raise collection changes, such as arrays, are still drawn but get
        // no handler, so changes to their contents show only after some other redraw.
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

        // Ignore clicks outside the plot area and an empty or inverted x range.
        if (!_lastPlotRect.Contains(point) || _lastXMaximum <= _lastXMinimum)
            return;

        // Linear map from screen to axis units: with Left 64, Width 200, range 0 to 4 and a click
        // at X 114, x is 0 + 50/200*4 = 1, which log scaling turns into a raw threshold of 10.
        var x = _lastXMinimum + (point.X - _lastPlotRect.Left) / _lastPlotRect.Width * (_lastXMaximum - _lastXMinimum);
        var raw = UseLog10 ? Math.Pow(10, x) : x;
        ThresholdChanged?.Invoke(this, new ThresholdChangedEventArgs(raw));
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        // Margins of 64 px left, 18 top, 22 right and 40 bottom leave room for tick labels and
        // axis titles; width and height stay at least 20 px even in a tiny control.
        var plotRect = new Rect(
            64,
            18,
            Math.Max(20, bounds.Width - 86),
            Math.Max(20, bounds.Height - 58));

        _lastPlotRect = plotRect;

        var plotFill = new SolidColorBrush(Color.Parse("#303942"));
        var gridPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")), 1);
        var axisPen = new Pen(new SolidColorBrush(Color.Parse("#D6DCE3")));
        var thresholdPen = new Pen(new SolidColorBrush(Color.Parse("#E3B84F")), 2);
        var textBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
        var mutedTextBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var typeface = new Typeface("Inter");

        context.DrawRectangle(plotFill, null, plotRect);

        // Five lines in each direction split the plot into quarters, matching the five tick labels
        // drawn later.
        for (var i = 0; i <= 4; i++)
        {
            var x = plotRect.Left + plotRect.Width * i / 4;
            var y = plotRect.Top + plotRect.Height * i / 4;

            context.DrawLine(gridPen, new Point(x, plotRect.Top), new Point(x, plotRect.Bottom));
            context.DrawLine(gridPen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));
        }

        // Materialized once because the series feed the range calculation, the curves and the
        // legend.
        var renderedSeries = BuildSeries().ToArray();
        var values = renderedSeries
            .SelectMany(item => item.TransformedValues)
            .OrderBy(value => value)
            .ToArray();

        if (values.Length == 0)
        {
            DrawText(context, "No numeric marker values.", plotRect.Center, textBrush, typeface, 12, centered: true);
            return;
        }

        // Explicit bounds override the data extremes independently, so one side can be fixed while
        // the other follows the data.
        var xMinimum = DisplayXMinimum ?? values.First();
        var xMaximum = DisplayXMaximum ?? values.Last();

        // A single distinct value would give a zero-width range and divide by zero in ToScreen, so
        // the range is widened by one unit.
        if (Math.Abs(xMaximum - xMinimum) < double.Epsilon)
            xMaximum = xMinimum + 1;

        // Unless both bounds are fixed, 4% of the span is added on each side: data from 1 to 3
        // becomes 0.92 to 3.08.
        if (DisplayXMinimum is null || DisplayXMaximum is null)
        {
            var pad = (xMaximum - xMinimum) * 0.04;
            xMinimum -= pad;
            xMaximum += pad;
        }

        // Saved for OnPointerPressed so clicks map through the same range as the drawn curves.
        _lastXMinimum = xMinimum;
        _lastXMaximum = xMaximum;

        foreach (var series in renderedSeries)
        {
            var curvePoints = BuildCurvePoints(series.TransformedValues, xMinimum, xMaximum, plotRect).ToArray();
            var pen = new Pen(new SolidColorBrush(series.Color), 2);

            for (var i = 1; i < curvePoints.Length; i++)
            {
                context.DrawLine(pen, curvePoints[i - 1], curvePoints[i]);
            }
        }

        // A threshold that fails the transform, such as zero on a log scale, is not drawn; one
        // outside the visible range is skipped as well.
        if (TryTransform(Threshold, out var thresholdTransformed))
        {
            var thresholdX = plotRect.Left + (thresholdTransformed - xMinimum) / (xMaximum - xMinimum) * plotRect.Width;

            if (thresholdX >= plotRect.Left && thresholdX <= plotRect.Right)
            {
                context.DrawLine(thresholdPen, new Point(thresholdX, plotRect.Top), new Point(thresholdX, plotRect.Bottom));
                // The label shows the raw threshold, not the transformed position.
                DrawText(context, FormatRawAxis(Threshold), new Point(thresholdX + 4, plotRect.Top + 4), textBrush, typeface, 10);
            }
        }

        context.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Bottom), new Point(plotRect.Right, plotRect.Bottom));
        context.DrawLine(axisPen, new Point(plotRect.Left, plotRect.Top), new Point(plotRect.Left, plotRect.Bottom));

        // Tick labels convert axis positions back to raw values; the y labels run from 100% at the
        // top to 0% at the bottom, the share of cells plotted at that height.
        for (var i = 0; i <= 4; i++)
        {
            var fraction = i / 4d;
            var transformed = xMinimum + (xMaximum - xMinimum) * fraction;
            var x = plotRect.Left + plotRect.Width * fraction;
            DrawText(context, FormatAxis(transformed), new Point(x - 14, plotRect.Bottom + 15), mutedTextBrush, typeface, 10);
            DrawText(context, (1 - fraction).ToString("0%", System.Globalization.CultureInfo.InvariantCulture), new Point(8, plotRect.Top + plotRect.Height * fraction - 7), mutedTextBrush, typeface, 10);
        }

        DrawText(context, XAxisTitle, new Point(plotRect.Left, plotRect.Bottom + 34), textBrush, typeface, 11);
        DrawVerticalText(context, "Cumulative cells", new Point(20, plotRect.Top + plotRect.Height / 2), textBrush, typeface, 11);
        DrawLegend(context, renderedSeries, plotRect, typeface, textBrush);
    }

    /// <summary>
    /// Shared by both the Values and Series collections.
    /// </summary>
    private void OnValuesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    private IEnumerable<double> BuildTransformedValues()
    {
        foreach (var value in Values ?? [])
        {
            if (TryTransform(value, out var transformed))
                yield return transformed;
        }
    }

    private IEnumerable<RenderedSeries> BuildSeries()
    {
        // Series whose Values list is empty are dropped before deciding whether to fall back to
        // Values.
        var configured = Series?.Where(item => item.Values.Count > 0).ToArray() ?? [];

        // Values is consulted only when no series has items; if every configured series loses all
        // its values in the transform, nothing is yielded and Render shows the empty message.
        if (configured.Length > 0)
        {
            foreach (var series in configured)
            {
                // Sorting is required by BuildCurvePoints, which assigns heights by position in
                // the list.
                var values = series.Values
                    .Select(value => TryTransform(value, out var transformed) ? transformed : double.NaN)
                    .Where(value => !double.IsNaN(value))
                    .OrderBy(value => value)
                    .ToArray();

                if (values.Length is not 0)
                    yield return new RenderedSeries(series.Name, values, series.Color);
            }
        }
        else
        {
            var values = BuildTransformedValues().OrderBy(value => value).ToArray();

            if (values.Length is not 0)
                yield return new RenderedSeries("All", values, Color.Parse("#62C7B4"));
        }
    }

    /// <summary>
    /// On failure transformed still holds the input, but callers ignore it; linear mode rejects
    /// only NaN and infinities, log mode also rejects zero and negatives.
    /// </summary>
    private bool TryTransform(double value, out double transformed)
    {
        transformed = value;

        if (!UseLog10)
            return !double.IsNaN(value) && !double.IsInfinity(value);

        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            return false;

        transformed = Math.Log10(value);
        return true;
    }

    /// <summary>
    /// Builds a complementary cumulative curve from ascending values: point i sits at height (Count
    /// - i) / Count, the share of values at index i or later, so four values give heights 1, 0.75,
    /// 0.5 and 0.25.
    /// </summary>
    private static IEnumerable<Point> BuildCurvePoints(IReadOnlyList<double> transformed, double xMinimum, double xMaximum, Rect plotRect)
    {
        // Integer division keeps the curve near 700 points: 2100 values give a stride of 3, 699 or
        // fewer give 1.
        var stride = Math.Max(1, transformed.Count / 700);

        for (var i = 0; i < transformed.Count; i += stride)
        {
            yield return ToScreen(transformed[i], (transformed.Count - i) / (double)transformed.Count, xMinimum, xMaximum, plotRect);
        }

        // Ensures the largest value is plotted even when the stride skips it; with a stride of 1
        // it repeats the final point.
        yield return ToScreen(transformed[^1], 1d / transformed.Count, xMinimum, xMaximum, plotRect);
    }

    /// <summary>
    /// Y is a fraction from 0 to 1 measured up from the bottom edge of the plot; x uses the inverse
    /// of the click mapping.
    /// </summary>
    private static Point ToScreen(double x, double y, double xMinimum, double xMaximum, Rect plotRect)
    {
        var screenX = plotRect.Left + (x - xMinimum) / (xMaximum - xMinimum) * plotRect.Width;
        var screenY = plotRect.Bottom - y * plotRect.Height;
        return new Point(screenX, screenY);
    }

    private sealed record RenderedSeries(string Name, IReadOnlyList<double> TransformedValues, Color Color);

    private string FormatAxis(double value) => UseLog10 ? FormatRawAxis(Math.Pow(10, value)) : FormatRawAxis(value);

    /// <summary>
    /// Examples: 250000 gives "2.5e5", 1234.5 gives "1235", 12.34 gives "12.3", 0.123 gives "0.12";
    /// values below 10, including negatives, use the last format.
    /// </summary>
    private static string FormatRawAxis(double value)
    {
        if (value >= 100000)
            return value.ToString("0.#e0", System.Globalization.CultureInfo.InvariantCulture);

        if (value >= 1000)
            return value.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        if (value >= 10)
            return value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static void DrawText(DrawingContext context, string text, Point origin, IBrush brush, Typeface typeface, double size, bool centered = false)
    {
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush);

        // Centering subtracts half the measured text size from the origin.
        var point = centered
            ? new Point(origin.X - formatted.Width / 2, origin.Y - formatted.Height / 2)
            : origin;

        context.DrawText(formatted, point);
    }

    internal static void DrawVerticalText(DrawingContext context, string text, Point center, IBrush brush, Typeface typeface, double size)
    {
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            size,
            brush);

        var origin = new Point(center.X - formatted.Width / 2, center.Y - formatted.Height / 2);

        // Rotating -90 degrees about the center makes the text read bottom to top, centered on
        // that point.
        using (context.PushTransform(Matrix.CreateRotation(-Math.PI / 2, center)))
        {
            context.DrawText(formatted, origin);
        }
    }

    private static void DrawLegend(DrawingContext context, IReadOnlyList<RenderedSeries> series, Rect plotRect, Typeface typeface, IBrush textBrush)
    {
        // At most five entries are listed, stacked 15 px apart, 130 px in from the right edge of
        // the plot.
        var visibleSeries = series.Take(5).ToArray();
        var y = plotRect.Top + 20;

        foreach (var item in visibleSeries)
        {
            var x = plotRect.Right - 130;
            context.DrawRectangle(new SolidColorBrush(item.Color), null, new Rect(x, y + 3, 10, 10));
            DrawText(context, item.Name, new Point(x + 15, y), textBrush, typeface, 10);
            y += 15;
        }
    }
}
