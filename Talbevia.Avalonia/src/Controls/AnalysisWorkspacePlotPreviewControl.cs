/*
 * Draws a read-only preview of an analysis plot as a grid of panels, one for each visible panel in
 * the bound preview model. Render lays the panels out in one or two columns. DrawPanel gives each
 * panel a title, an optional summary and a framed plot area with a grid, then picks scatter, line
 * or bar drawing by plot type before adding axis labels and a legend. Axis ranges come from
 * ResolveRange, which prefers the preview's fixed ranges and otherwise uses the finite data, and
 * ToScreen and ToScreenY map values into the plot rectangle with those ranges. Series colors are
 * chosen by series index from one shared palette, so points, lines, bars and legend swatches for a
 * series match.
 */
using Talbevia.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System.Globalization;

namespace Talbevia.Avalonia.Controls;

public sealed class AnalysisWorkspacePlotPreviewControl : Control
{
    /// <summary>
    /// Colors are picked by series index modulo six, so the seventh series reuses the first color.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.Parse("#62C7B4"),
        Color.Parse("#64A7FF"),
        Color.Parse("#D7B85F"),
        Color.Parse("#F06C64"),
        Color.Parse("#B58BE8"),
        Color.Parse("#7CC36D")
    ];

    public static readonly StyledProperty<AnalysisWorkspacePlotPreview> PreviewProperty =
        AvaloniaProperty.Register<AnalysisWorkspacePlotPreviewControl, AnalysisWorkspacePlotPreview>(
            nameof(Preview));

    static AnalysisWorkspacePlotPreviewControl()
    {
        // Setting a new Preview value invalidates the visual so Render runs again.
        AffectsRender<AnalysisWorkspacePlotPreviewControl>(PreviewProperty);
    }

    public AnalysisWorkspacePlotPreview Preview
    {
        get => GetValue(PreviewProperty);
        set => SetValue(PreviewProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A null preview or one with zero visible panels shows a centered prompt instead of
        // panels.
        if (Preview is not { VisiblePanels.Count: > 0 } preview)
        {
            DrawText(context, "Choose plot columns to render a preview.", new Rect(Bounds.Size).Center, Brushes.LightGray, 12, centered: true);
            return;
        }

        // Example: three panels give two columns and Ceiling(3 / 2) = 2 rows; in a 600x400 control
        // each cell is (600 - 10) / 2 = 295 wide and (400 - 10) / 2 = 195 tall.
        var columns = preview.VisiblePanels.Count == 1 ? 1 : 2;
        var rows = (int)Math.Ceiling(preview.VisiblePanels.Count / (double)columns);
        var gap = 10.0;
        // The 80 and 120 minimums mean panels in a small control overflow its bounds rather than
        // shrink further.
        var width = Math.Max(80, (Bounds.Width - gap * (columns - 1)) / columns);
        var height = Math.Max(120, (Bounds.Height - gap * (rows - 1)) / rows);
        var panelIndex = 0;
        foreach (var panel in preview.VisiblePanels)
        {
            // Panels fill row by row, so with two columns index 2 lands in column 0 of row 1.
            var x = panelIndex % columns;
            var y = panelIndex / columns;
            var panelBounds = new Rect(x * (width + gap), y * (height + gap), width, height);
            DrawPanel(context, preview, panel, panelBounds);
            panelIndex++;
        }
    }

    private static void DrawPanel(
        DrawingContext context,
        AnalysisWorkspacePlotPreview preview,
        AnalysisWorkspacePlotPanel panel,
        Rect bounds)
    {
        var panelFill = new SolidColorBrush(Color.Parse("#303942"));
        var pen = new Pen(new SolidColorBrush(Color.Parse("#62707B")));
        var muted = new SolidColorBrush(Color.Parse("#AAB4BE"));
        var white = new SolidColorBrush(Color.Parse("#F3F5F7"));
        context.DrawRectangle(panelFill, pen, bounds);
        DrawText(context, panel.Label, new Point(bounds.Left + 8, bounds.Top + 5), white, 11);
        var hasSummary = !string.IsNullOrWhiteSpace(panel.StatisticalSummary);
        if (hasSummary)
        {
            DrawText(context, Trim(panel.StatisticalSummary!, 72), new Point(bounds.Left + 8, bounds.Top + 20), muted, 9);
        }
        // The plot area starts below the title (26) or below the title and summary (40). It is
        // inset 48 on the left for the y label and 32 at the bottom for x labels, and is never
        // smaller than 30 in either direction.
        var plotTop = bounds.Top + (hasSummary ? 40 : 26);
        var plotBounds = new Rect(bounds.Left + 48, plotTop, Math.Max(30, bounds.Width - 62), Math.Max(30, bounds.Bottom - plotTop - 32));
        context.DrawRectangle(new SolidColorBrush(Color.Parse("#273039")), pen, plotBounds);
        // Points from all series are pooled, so every series in the panel shares one pair of axis
        // ranges.
        var points = panel.Series.SelectMany(series => series.Points).ToArray();
        if (points.Length == 0)
        {
            DrawText(context, "No renderable values", plotBounds.Center, muted, 11, centered: true);
            return;
        }

        var xRange = ResolveRange(points.Select(point => point.X), preview.XAxisRange);
        // The y range includes the error-bar ends so whiskers fit when the range comes from data,
        // and a missing bound falls back to Y. For histograms and bars the minimum is pulled down
        // to zero, so data spanning 5 to 20 gives a 0 to 20 range.
        var yRange = ResolveRange(
            points.SelectMany(point => new[] { point.Y, point.ErrorBarLower ?? point.Y, point.ErrorBarUpper ?? point.Y }),
            preview.YAxisRange,
            preview.PlotType is PlotType.Histogram or PlotType.Bar);
        DrawGrid(context, plotBounds, pen);
        // Plot types not listed here draw only the grid, labels and legend.
        switch (preview.PlotType)
        {
            case PlotType.Scatter: DrawScatter(context, panel, plotBounds, xRange, yRange); break;
            case PlotType.CumulativeProbability: DrawLines(context, panel, plotBounds, xRange, yRange); break;
            case PlotType.Histogram:
            case PlotType.Bar: DrawBars(context, panel, plotBounds, xRange, yRange); break;
        }

        // Bar-like plots and grouped summaries label each category slot; other plots print only
        // the x minimum and maximum.
        if (preview.PlotType is PlotType.Histogram or PlotType.Bar || preview.IsGroupedSummary)
        {
            DrawBarCategoryLabels(context, panel, plotBounds, muted);
        }
        else
        {
            DrawText(context, Format(xRange.Minimum), new Point(plotBounds.Left, plotBounds.Bottom + 7), muted, 9);
            DrawText(context, Format(xRange.Maximum), new Point(plotBounds.Right - 35, plotBounds.Bottom + 7), muted, 9);
        }
        // The only y label is the range maximum, shown as a one-decimal percentage when requested.
        DrawText(context, preview.YDisplayAsPercentage ? yRange.Maximum.ToString("P1", CultureInfo.CurrentCulture) : Format(yRange.Maximum), new Point(bounds.Left + 4, plotBounds.Top - 5), muted, 9);
        DrawLegend(context, panel, plotBounds, white);
    }

    private static void DrawScatter(DrawingContext context, AnalysisWorkspacePlotPanel panel, Rect plot, PlotAxisRange xRange, PlotAxisRange yRange)
    {
        for (var s = 0; s < panel.Series.Count; s++)
        {
            var brush = new SolidColorBrush(Palette[s % Palette.Length]);
            foreach (var point in panel.Series[s].Points)
            {
                var screenPoint = ToScreen(point, plot, xRange, yRange);
                context.DrawEllipse(brush, null, screenPoint, 2.2, 2.2);
                // Error bars need both bounds; each end gets an 8-wide cap.
                if (point.ErrorBarLower is { } lower && point.ErrorBarUpper is { } upper)
                {
                    var barPen = new Pen(brush);
                    var lowerY = ToScreenY(lower, plot, yRange);
                    var upperY = ToScreenY(upper, plot, yRange);
                    context.DrawLine(barPen, new Point(screenPoint.X, lowerY), new Point(screenPoint.X, upperY));
                    context.DrawLine(barPen, new Point(screenPoint.X - 4, lowerY), new Point(screenPoint.X + 4, lowerY));
                    context.DrawLine(barPen, new Point(screenPoint.X - 4, upperY), new Point(screenPoint.X + 4, upperY));
                    if (!string.IsNullOrWhiteSpace(point.StatisticalAnnotation))
                    {
                        // The annotation sits 13 above the upper cap but is kept inside the plot
                        // top.
                        DrawText(context, point.StatisticalAnnotation!, new Point(screenPoint.X, Math.Max(plot.Top, upperY - 13)), Brushes.White, 8, centered: true);
                    }
                }
            }
        }
    }

    private static void DrawLines(DrawingContext context, AnalysisWorkspacePlotPanel panel, Rect plot, PlotAxisRange xRange, PlotAxisRange yRange)
    {
        for (var s = 0; s < panel.Series.Count; s++)
        {
            var pen = new Pen(new SolidColorBrush(Palette[s % Palette.Length]), 2);
            // Sorting by X draws each series left to right whatever its input order; a series with
            // a single point draws no line.
            var points = panel.Series[s].Points.OrderBy(point => point.X).ToArray();
            for (var i = 1; i < points.Length; i++)
            {
                context.DrawLine(pen, ToScreen(points[i - 1], plot, xRange, yRange), ToScreen(points[i], plot, xRange, yRange));
            }
        }
    }

    private static void DrawBars(DrawingContext context, AnalysisWorkspacePlotPanel panel, Rect plot, PlotAxisRange xRange, PlotAxisRange yRange)
    {
        // Slots follow point index, not X. The longest series sets the slot count, and each slot
        // keeps 10% padding on each side with 80% shared among the series. Example: width 300,
        // three slots and two series give 100-wide slots and 40-wide bars, and series 1 in slot 0
        // starts at 10 + 40 = 50.
        var categoryCount = Math.Max(1, panel.Series.Max(series => series.Points.Count));
        var categoryWidth = plot.Width / categoryCount;
        var barWidth = categoryWidth * 0.8 / Math.Max(1, panel.Series.Count);
        for (var s = 0; s < panel.Series.Count; s++)
        {
            var brush = new SolidColorBrush(Palette[s % Palette.Length]);
            var points = panel.Series[s].Points.ToArray();
            for (var i = 0; i < points.Length; i++)
            {
                var normalized = (points[i].Y - yRange.Minimum) / (yRange.Maximum - yRange.Minimum);
                // Zero, below-range and tiny values are given at least one pixel of height so the
                // bar stays visible.
                var height = Math.Max(1, plot.Height * normalized);
                var x = plot.Left + i * categoryWidth + categoryWidth * 0.1 + s * barWidth;
                context.DrawRectangle(brush, null, new Rect(x, plot.Bottom - height, Math.Max(1, barWidth - 1), height));
                if (points[i].ErrorBarLower is { } lower && points[i].ErrorBarUpper is { } upper)
                {
                    // The whisker is centered on the drawn bar width, which is one pixel narrower
                    // than the slot share.
                    var center = x + Math.Max(1, barWidth - 1) / 2;
                    var lowerY = ToScreenY(lower, plot, yRange);
                    var upperY = ToScreenY(upper, plot, yRange);
                    var pen = new Pen(Brushes.White);
                    context.DrawLine(pen, new Point(center, lowerY), new Point(center, upperY));
                    context.DrawLine(pen, new Point(center - 4, lowerY), new Point(center + 4, lowerY));
                    context.DrawLine(pen, new Point(center - 4, upperY), new Point(center + 4, upperY));
                    if (!string.IsNullOrWhiteSpace(points[i].StatisticalAnnotation))
                    {
                        DrawText(context, points[i].StatisticalAnnotation!, new Point(center, Math.Max(plot.Top, upperY - 13)), Brushes.White, 8, centered: true);
                    }
                }
            }
        }
    }

    private static void DrawBarCategoryLabels(DrawingContext context, AnalysisWorkspacePlotPanel panel, Rect plot, IBrush text)
    {
        // Labels sit in the same per-index slots as the bars. Each slot shows the first non-blank
        // category found at that index across the series.
        if (!panel.Series.Any(series => series.Points.Any(point => !string.IsNullOrWhiteSpace(point.Category))))
        {
            return;
        }

        // This uses the same slot width as DrawBars, so each label is centered under its group of
        // bars and trimmed to 10 characters.
        var categoryCount = Math.Max(1, panel.Series.Max(series => series.Points.Count));
        var width = plot.Width / categoryCount;
        for (var index = 0; index < categoryCount; index++)
        {
            var category = panel.Series
                .Select(series => series.Points.Skip(index).Select(point => point.Category).FirstOrDefault())
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (string.IsNullOrWhiteSpace(category))
            {
                continue;
            }

            DrawText(context, Trim(category, 10), new Point(plot.Left + width * (index + 0.5), plot.Bottom + 6), text, 8, centered: true);
        }
    }

    private static void DrawLegend(DrawingContext context, AnalysisWorkspacePlotPanel panel, Rect plot, IBrush text)
    {
        // The legend sits 100 in from the plot's right edge and lists at most the first five
        // series, 13 pixels apart, with labels trimmed to 13 characters.
        var x = plot.Right - 100;
        var y = plot.Top + 6;
        for (var i = 0; i < Math.Min(5, panel.Series.Count); i++)
        {
            context.DrawRectangle(new SolidColorBrush(Palette[i % Palette.Length]), null, new Rect(x, y + 2, 8, 8));
            DrawText(context, Trim(panel.Series[i].Label), new Point(x + 12, y), text, 9);
            y += 13;
        }
    }

    private static void DrawGrid(DrawingContext context, Rect plot, IPen pen)
    {
        // Three interior lines in each direction split the plot into quarters.
        for (var i = 1; i < 4; i++)
        {
            var x = plot.Left + plot.Width * i / 4;
            var y = plot.Top + plot.Height * i / 4;
            context.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            context.DrawLine(pen, new Point(plot.Left, y), new Point(plot.Right, y));
        }
    }

    private static Point ToScreen(AnalysisWorkspacePlotPoint point, Rect plot, PlotAxisRange xRange, PlotAxisRange yRange)
    {
        // The mapping is linear: range minimum to the left or bottom edge and maximum to the right
        // or top edge. Y is inverted because screen y grows downward. Example: range 0 to 20, plot
        // top 40 and height 200, y = 5 gives 240 - 0.25 * 200 = 190. ResolveRange keeps maximum
        // above minimum, so the divisor is never zero.
        var x = plot.Left + (point.X - xRange.Minimum) / (xRange.Maximum - xRange.Minimum) * plot.Width;
        var y = plot.Bottom - (point.Y - yRange.Minimum) / (yRange.Maximum - yRange.Minimum) * plot.Height;
        return new Point(x, y);
    }

    private static double ToScreenY(double value, Rect plot, PlotAxisRange yRange)
    {
        return plot.Bottom - (value - yRange.Minimum) / (yRange.Maximum - yRange.Minimum) * plot.Height;
    }

    private static PlotAxisRange ResolveRange(IEnumerable<double> values, PlotAxisRange? preferred, bool includeZero = false)
    {
        // NaN and infinite values are ignored. A preferred minimum or maximum each override on
        // their own, and with no finite data the range defaults to 0 to 1.
        var observed = values.Where(double.IsFinite).ToArray();
        var minimum = preferred?.Minimum ?? (observed.Length == 0 ? 0 : observed.Min());
        var maximum = preferred?.Maximum ?? (observed.Length == 0 ? 1 : observed.Max());
        if (includeZero)
        {
            minimum = Math.Min(0, minimum);
        }
        // An empty or inverted span becomes one unit wide, so values that are all 7 give a range
        // of 7 to 8.
        if (maximum <= minimum)
        {
            maximum = minimum + 1;
        }

        return new PlotAxisRange { Minimum = minimum, Maximum = maximum };
    }

    /// <summary>
    /// Four significant digits in invariant culture, so 1234.5678 prints as "1235".
    /// </summary>
    private static string Format(double value) => value.ToString("G4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Longer strings keep maximumLength - 1 characters plus an ellipsis, so the result never
    /// exceeds maximumLength when it is at least 2; with 13, "Temperature probe" becomes
    /// "Temperature …".
    /// </summary>
    internal static string Trim(string value, int maximumLength = 13) =>
        value.Length <= maximumLength ? value : value[..Math.Max(1, maximumLength - 1)] + "…";

    private static void DrawText(DrawingContext context, string value, Point point, IBrush brush, double size, bool centered = false)
    {
        var text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Inter"), size, brush);
        // When centered, the point is the middle of the text box; otherwise it is the text's
        // top-left corner.
        context.DrawText(text, centered ? new Point(point.X - text.Width / 2, point.Y - text.Height / 2) : point);
    }
}
