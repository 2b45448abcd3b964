/*
 * Renders density, histogram, scatter and population charts into fixed 1200×720 export images,
 * either as SVG markup built in a StringBuilder or as raster BmpCanvas images. Each builder reads
 * view-model collections such as DensityGroupBars, DensityWells or PopulationClassBars, or values
 * passed in, and scales them linearly into a fixed plot rectangle. The SVG and bitmap histograms
 * both get their bins from BuildHistogramBins. Scatter export filters points through
 * TryTransformScatterPoint, derives padded bounds with BuildPixelBounds and maps data to pixels
 * with ToPixelPoint. SVG coordinates go through FormattableString.Invariant with a "0.##" format,
 * so the decimal separator does not depend on the current culture.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using TalbeviaCore = Talbevia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds a stacked-bar SVG. Groups with no cells are dropped and at most
    /// GroupedChartDisplayLimit groups are drawn. The y scale uses the largest displayed total, so
    /// the tallest drawn bar fills the plot height.
    /// </summary>
    private string BuildDensityBarsSvg()
    {
        const int width = 1200;
        const int height = 720;
        var rect = new SvgRect(70, 95, 1060, 500);
        var bars = DensityGroupBars
            .Where(bar => bar.TotalCells > 0)
            .ToArray();
        // The full filtered array is kept alongside the displayed slice so the number of hidden
        // groups can be reported at the end.
        var displayedBars = bars.Take(GroupedChartDisplayLimit).ToArray();
        // DefaultIfEmpty(1) keeps Max from throwing when no bars remain, and the outer Math.Max
        // keeps the divisor at least 1.
        var maximum = Math.Max(1, displayedBars.Select(bar => bar.TotalCells).DefaultIfEmpty(1).Max());
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        builder.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        builder.AppendLine("<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">FOV density by metadata</text>");
        builder.AppendLine($"<text x=\"32\" y=\"66\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">Grouped by {Xml(FirstNonBlank(DensityGroupingColumn, "All"))} | {Xml(AnalysisCellScopeLabel)}</text>");
        // The x range is passed as null for this categorical axis, while the y axis runs from 0 to
        // the largest displayed total.
        DrawSvgPlotFrame(builder, rect, "Metadata group", "Cells", null, null, 0, maximum);

        if (displayedBars.Length > 0)
        {
            // Each group gets an equal slot, and the bar is centred in it at 62% of the slot
            // width. For example, 1060 units across 10 groups gives a slot of 106, a bar of 65.72
            // and an inset of 20.14.
            var slotWidth = rect.Width / displayedBars.Length;
            var barWidth = Math.Max(8, slotWidth * 0.62);

            for (var barIndex = 0; barIndex < displayedBars.Length; barIndex++)
            {
                var group = displayedBars[barIndex];
                var x = rect.Left + (slotWidth * barIndex) + ((slotWidth - barWidth) / 2);
                var bottom = rect.Bottom;
                // Segments stack upward. The bottom edge starts at the plot bottom, and each
                // segment's top becomes the next segment's bottom. Because heights scale against
                // the same maximum, a group's stack reaches the height of its total. Segments with
                // zero cells are skipped.
                foreach (var segment in group.Segments.Where(segment => segment.Cells > 0))
                {
                    var segmentHeight = rect.Height * segment.Cells / maximum;
                    var segmentTop = bottom - segmentHeight;
                    // The drawn height is raised to at least 1 so tiny segments stay visible, but
                    // the stack position advances only by the true height.
                    builder.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{segmentTop:0.##}\" width=\"{barWidth:0.##}\" height=\"{Math.Max(1, segmentHeight):0.##}\" fill=\"{ToHex(segment.Color)}\"/>"));
                    bottom = segmentTop;
                }

                // The group label sits 18 units below the plot, shifted 4 units left of the bar,
                // and is cut to 14 characters.
                builder.AppendLine(FormattableString.Invariant($"<text x=\"{x - 4:0.##}\" y=\"{rect.Bottom + 18:0.##}\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"10\">{Xml(TrimSvgLabel(group.Name, 14))}</text>"));
            }
        }

        // This note appears only when GroupedChartDisplayLimit cut off some groups, and it is
        // placed just above the plot.
        if (bars.Length > displayedBars.Length)
        {
            builder.AppendLine(FormattableString.Invariant($"<text x=\"{rect.Left}\" y=\"{rect.Top - 18}\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"12\">{Xml(BuildGroupedChartDisplayNote(bars.Length))}</text>"));
        }
        builder.AppendLine("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Lays out wells in row-major order across DensityGridColumnCount columns, filling each cell
    /// with the well's colour and labelling it with its well name.
    /// </summary>
    private string BuildDensityHeatmapSvg()
    {
        const int width = 1200;
        const int height = 720;
        var rect = new SvgRect(55, 95, 1090, 570);
        var wells = DensityWells.ToArray();
        // The column count is forced to at least 1 so the index arithmetic below never divides by
        // zero. The row count rounds up, so 96 wells in 12 columns gives 8 rows and 97 wells gives
        // 9.
        var columns = Math.Max(1, DensityGridColumnCount);
        var rows = Math.Max(1, (int)Math.Ceiling(wells.Length / (double)columns));
        var cellWidth = rect.Width / columns;
        var cellHeight = rect.Height / rows;
        // The gap is 12% of the shorter cell side, clamped to 1–4, and the label size is clamped
        // to 5–10. For example, a 90×70 cell gets a gap of min(8.4, ...) clamped to 4 and a label
        // size of min(19.8, 29.4) clamped to 10.
        var gap = Math.Clamp(Math.Min(cellWidth, cellHeight) * 0.12, 1, 4);
        var labelSize = Math.Clamp(Math.Min(cellWidth * 0.22, cellHeight * 0.42), 5, 10);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        builder.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        builder.AppendLine("<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">FOV density heatmap</text>");

        for (var index = 0; index < wells.Length; index++)
        {
            var row = index / columns;
            var column = index % columns;
            var x = rect.Left + (column * cellWidth);
            var y = rect.Top + (row * cellHeight);
            // The gap is taken off each cell's width and height to leave spacing between cells,
            // with a floor of 1 so very dense grids still draw.
            builder.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{Math.Max(1, cellWidth - gap):0.##}\" height=\"{Math.Max(1, cellHeight - gap):0.##}\" fill=\"{ToHex(wells[index].FillColor)}\"/>"));
            // The text baseline is placed one label height plus the gap below the cell top, which
            // keeps the label inside the cell's top-left corner.
            builder.AppendLine(FormattableString.Invariant($"<text x=\"{x + gap + 1:0.##}\" y=\"{y + labelSize + gap:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"{labelSize:0.##}\">{Xml(wells[index].Well)}</text>"));
        }

        builder.AppendLine("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Produces a chart-sized SVG holding only a title and a message line, both escaped with Xml.
    /// </summary>
    private static string BuildMessageSvg(string title, string message)
    {
        return $"""
<svg xmlns="http://www.w3.org/2000/svg" width="1200" height="720" viewBox="0 0 1200 720">
<rect width="1200" height="720" fill="#1F252B"/>
<text x="32" y="42" fill="#F3F5F7" font-family="Inter, Arial" font-size="22">{Xml(title)}</text>
<text x="32" y="82" fill="#AAB4BE" font-family="Inter, Arial" font-size="14">{Xml(message)}</text>
</svg>
""";
    }

    /// <summary>
    /// Draws a histogram SVG. NaN and infinite values are removed before the range is taken. With
    /// no values left, only the frame is drawn, over a default range of 0–1 and a count axis up to
    /// 1.
    /// </summary>
    private string BuildHistogramSvg(
        string title,
        IEnumerable<double> values,
        string axisTitle,
        double? minimumThreshold,
        double? maximumThreshold)
    {
        const int width = 1200;
        const int height = 720;
        var rect = new SvgRect(70, 95, 1080, 500);
        var valueArray = values.Where(double.IsFinite).ToArray();
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        builder.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        builder.AppendLine($"<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">{Xml(title)}</text>");

        double minimum = 0;
        double maximum = 1;
        double maximumCount = 1;
        if (valueArray.Length > 0)
        {
            minimum = valueArray.Min();
            maximum = valueArray.Max();
            // When all values are equal, the range is widened by 1 so bin widths and the x mapping
            // never divide by zero. For example, all values of 5 give a range of 5 to 6.
            if (Math.Abs(maximum - minimum) < double.Epsilon)
            {
                maximum = minimum + 1;
            }

            var histogram = BuildHistogramBins(valueArray, minimum, maximum);
            maximumCount = Math.Max(1, histogram.Max(bin => bin.Count));
            DrawSvgPlotFrame(builder, rect, axisTitle, "FOV count", minimum, maximum, 0, maximumCount);
            foreach (var bin in histogram)
            {
                // Bin edges map linearly onto the plot width, and each bar is drawn 2 units
                // narrower than its bin, with a floor of 1, to leave a gap.
                var x = rect.Left + (((bin.Left - minimum) / (maximum - minimum)) * rect.Width);
                var right = rect.Left + (((bin.Right - minimum) / (maximum - minimum)) * rect.Width);
                var barHeight = rect.Height * bin.Count / maximumCount;
                builder.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{rect.Bottom - barHeight:0.##}\" width=\"{Math.Max(1, right - x - 2):0.##}\" height=\"{barHeight:0.##}\" fill=\"#64A7FF\" opacity=\"0.82\"/>"));
            }

            // Threshold lines are appended after the bars so they draw on top. The lower threshold
            // uses #E3B84F and the upper uses #F06C64.
            AppendSvgThresholdLine(builder, minimumThreshold, minimum, maximum, rect, "#E3B84F");
            AppendSvgThresholdLine(builder, maximumThreshold, minimum, maximum, rect, "#F06C64");
        }
        else
        {
            DrawSvgPlotFrame(builder, rect, axisTitle, "FOV count", minimum, maximum, 0, maximumCount);
        }

        builder.AppendLine("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Draws nothing if there is no threshold, if it lies outside the data range or if the range is
    /// empty. Otherwise it draws a vertical line across the full plot height at the threshold's
    /// linear x position.
    /// </summary>
    private static void AppendSvgThresholdLine(System.Text.StringBuilder builder, double? threshold, double minimum, double maximum, SvgRect rect, string color)
    {
        if (!threshold.HasValue || threshold.Value < minimum || threshold.Value > maximum || maximum <= minimum)
        {
            return;
        }

        var x = rect.Left + (((threshold.Value - minimum) / (maximum - minimum)) * rect.Width);
        builder.AppendLine(FormattableString.Invariant($"<line x1=\"{x:0.##}\" y1=\"{rect.Top}\" x2=\"{x:0.##}\" y2=\"{rect.Bottom}\" stroke=\"{color}\" stroke-width=\"2\"/>"));
    }

    /// <summary>
    /// Rasterises a scatter plot. Points that fail the transform are dropped, bounds come from the
    /// transformed points, and gates are then drawn over the points in the same data-to-pixel
    /// mapping.
    /// </summary>
    private BmpCanvas BuildScatterBmp(
        IEnumerable<ScatterPlotPoint> sourcePoints,
        IEnumerable<ScatterGateOverlayViewModel> overlays,
        double gateXMinimum,
        double gateXMaximum,
        double gateYMinimum,
        double gateYMaximum,
        bool useLog10,
        PopulationGateShape activeGateShape,
        IReadOnlyList<PopulationGatePoint> activePolygonPoints)
    {
        var plot = new PixelRect(70, 90, 1080, 540);
        var image = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        image.DrawRectangle(plot, Color.Parse("#303942"));
        image.DrawRectangleOutline(plot, Color.Parse("#D6DCE3"));

        var transformed = sourcePoints
            .Select(point => TryTransformScatterPoint(point, useLog10, out var candidate) ? candidate : (TransformedChartPoint?)null)
            .Where(point => point.HasValue)
            .Select(point => point!.Value)
            .ToArray();
        var bounds = BuildPixelBounds(transformed.Select(point => point.Point));
        // Thinning stride: with fewer than 24,000 points every point is drawn, and 30,000 points
        // gives a stride of 2, so every second point is drawn.
        var bmpStride = Math.Max(1, transformed.Length / 12000);
        foreach (var point in transformed.Where((_, index) => index % bmpStride == 0))
        {
            var pixel = ToPixelPoint(point.Point.X, point.Point.Y, plot, bounds);
            // A blank ColorHex falls back to #64A7FF, and #64A7FF is also passed as the parse
            // fallback.
            image.DrawCircle(pixel.X, pixel.Y, 2, TryParseColor(FirstNonBlank(point.Source.ColorHex, "#64A7FF"), Color.Parse("#64A7FF")));
        }

        // Only the first 12 visible overlays are drawn. Each overlay passes its own UseLog10
        // together with the chart's setting.
        foreach (var overlay in overlays.Where(overlay => overlay.IsVisible).Take(12))
        {
            DrawBmpGate(image, overlay.ColorHex, overlay.Shape, overlay.PolygonPoints, overlay.XMinimum, overlay.XMaximum, overlay.YMinimum, overlay.YMaximum, overlay.UseLog10, useLog10, plot, bounds);
        }

        // The active gate is drawn last, in #62C7B4, so it sits above the overlays. It uses the
        // chart's log setting for both log flags.
        DrawBmpGate(image, "#62C7B4", activeGateShape, activePolygonPoints, gateXMinimum, gateXMaximum, gateYMinimum, gateYMaximum, useLog10, useLog10, plot, bounds);
        return image;
    }

    /// <summary>
    /// Draws horizontal stacked rows in which each segment's width is its fraction of the plot
    /// width. Classes with no cells are skipped, and when nothing remains the empty frame is
    /// returned.
    /// </summary>
    private BmpCanvas BuildPopulationFractionsBmp()
    {
        var image = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        var plot = new PixelRect(160, 95, 980, 540);
        image.DrawRectangle(plot, Color.Parse("#303942"));
        image.DrawRectangleOutline(plot, Color.Parse("#D6DCE3"));
        var bars = PopulationClassBars.Where(bar => bar.TotalCells > 0).Take(GroupedChartDisplayLimit).ToArray();
        if (bars.Length == 0)
        {
            return image;
        }

        // Row height divides the plot evenly but is clamped to 18–34. For example, a plot 540 high
        // with 5 rows would give 108, which is clamped to 34.
        var rowHeight = Math.Min(34, Math.Max(18, plot.Height / bars.Length));
        for (var row = 0; row < bars.Length; row++)
        {
            // Rows start 5 pixels below their slot, and each segment is 8 pixels shorter than the
            // row, with a floor of 10.
            var y = plot.Top + (row * rowHeight) + 5;
            var x = plot.Left;
            foreach (var segment in bars[row].Segments.Where(segment => segment.Fraction > 0))
            {
                var width = (int)Math.Round(plot.Width * segment.Fraction);
                image.DrawRectangle(new PixelRect(x, y, Math.Max(1, width), Math.Max(10, rowHeight - 8)), segment.Color);
                // The next segment starts after the rounded width rather than the floored one, so
                // rounding can make a row end a few pixels off the plot's right edge.
                x += width;
            }
        }
        return image;
    }

    /// <summary>
    /// Raster version of the histogram for the density distribution values. Non-finite values are
    /// dropped, and with no values the empty framed plot is returned.
    /// </summary>
    private BmpCanvas BuildDensityDistributionBmp()
    {
        var image = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        var plot = new PixelRect(70, 95, 1080, 500);
        image.DrawRectangle(plot, Color.Parse("#303942"));
        image.DrawRectangleOutline(plot, Color.Parse("#D6DCE3"));
        var values = GetDensityDistributionChartValues().Where(double.IsFinite).ToArray();
        if (values.Length == 0)
        {
            return image;
        }

        var minimum = values.Min();
        var maximum = values.Max();
        if (Math.Abs(maximum - minimum) < double.Epsilon)
        {
            maximum = minimum + 1;
        }
        var histogram = BuildHistogramBins(values, minimum, maximum);
        var maximumCount = Math.Max(1, histogram.Max(bin => bin.Count));
        foreach (var bin in histogram)
        {
            var left = plot.Left + (int)Math.Round(((bin.Left - minimum) / (maximum - minimum)) * plot.Width);
            var right = plot.Left + (int)Math.Round(((bin.Right - minimum) / (maximum - minimum)) * plot.Width);
            // Casting to double avoids integer division, which would otherwise collapse most bar
            // heights to 0.
            var height = (int)Math.Round(plot.Height * bin.Count / (double)maximumCount);
            image.DrawRectangle(new PixelRect(left, plot.Bottom - height, Math.Max(1, right - left - 2), height), Color.Parse("#64A7FF"));
        }
        return image;
    }

    /// <summary>
    /// Raster version of the stacked density bars. Its maximum comes from the bars kept after the
    /// display limit, and no note about hidden groups is drawn.
    /// </summary>
    private BmpCanvas BuildDensityBarsBmp()
    {
        var image = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        var plot = new PixelRect(70, 95, 1060, 500);
        image.DrawRectangle(plot, Color.Parse("#303942"));
        image.DrawRectangleOutline(plot, Color.Parse("#D6DCE3"));
        var bars = DensityGroupBars.Where(bar => bar.TotalCells > 0).Take(GroupedChartDisplayLimit).ToArray();
        if (bars.Length == 0)
        {
            return image;
        }

        var maximum = Math.Max(1, bars.Max(bar => bar.TotalCells));
        var slotWidth = plot.Width / (double)bars.Length;
        var barWidth = Math.Max(8, slotWidth * 0.62);
        for (var index = 0; index < bars.Length; index++)
        {
            var bar = bars[index];
            var x = (int)Math.Round(plot.Left + (slotWidth * index) + ((slotWidth - barWidth) / 2));
            var bottom = plot.Bottom;
            foreach (var segment in bar.Segments.Where(segment => segment.Cells > 0))
            {
                var height = (int)Math.Round(plot.Height * segment.Cells / (double)maximum);
                // Unlike the SVG version, the stack advances by the floored height, so every
                // visible segment takes at least one pixel of the column.
                var top = bottom - Math.Max(1, height);
                image.DrawRectangle(new PixelRect(x, top, (int)Math.Round(barWidth), Math.Max(1, height)), segment.Color);
                bottom = top;
            }
        }
        return image;
    }

    /// <summary>
    /// Raster heatmap without labels. Integer division floors the cell sizes, so the grid can end
    /// short of the plot's right and bottom edges, and a fixed 4-pixel gap separates the cells.
    /// </summary>
    private BmpCanvas BuildDensityHeatmapBmp()
    {
        var image = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        var plot = new PixelRect(80, 95, 1040, 540);
        var wells = DensityWells.ToArray();
        var columns = Math.Max(1, DensityGridColumnCount);
        var rows = Math.Max(1, (int)Math.Ceiling(wells.Length / (double)columns));
        var cellWidth = Math.Max(1, plot.Width / columns);
        var cellHeight = Math.Max(1, plot.Height / rows);
        for (var index = 0; index < wells.Length; index++)
        {
            var row = index / columns;
            var column = index % columns;
            image.DrawRectangle(new PixelRect(plot.Left + column * cellWidth, plot.Top + row * cellHeight, Math.Max(1, cellWidth - 4), Math.Max(1, cellHeight - 4)), wells[index].FillColor);
        }
        return image;
    }

    /// <summary>
    /// Returns only the background, with no text.
    /// </summary>
    private static BmpCanvas BuildMessageBmp()
    {
        return new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
    }

    /// <summary>
    /// Splits the range into ceil(sqrt(n)) equal bins clamped to 8–48. For example, 100 values give
    /// 10 bins, 5 values give 8 and 5,000 values give 48. The caller must pass a maximum greater
    /// than the minimum, because the bin width is used as a divisor.
    /// </summary>
    private static IReadOnlyList<HistogramBinExport> BuildHistogramBins(IReadOnlyList<double> values, double minimum, double maximum)
    {
        var bins = Math.Clamp((int)Math.Ceiling(Math.Sqrt(values.Count)), 8, 48);
        var width = (maximum - minimum) / bins;
        var counts = new int[bins];
        foreach (var value in values)
        {
            var index = (int)Math.Floor((value - minimum) / width);
            // Clamping sends the value equal to the maximum, whose index would equal the bin
            // count, into the last bin. Any value below the minimum goes into the first bin.
            counts[Math.Clamp(index, 0, bins - 1)]++;
        }

        return Enumerable.Range(0, bins)
            .Select(index => new HistogramBinExport(
                minimum + (width * index),
                minimum + (width * (index + 1)),
                counts[index]))
            .ToArray();
    }

    /// <summary>
    /// In log10 mode, points with a non-positive X or Y are rejected before taking logarithms. In
    /// both modes, any point whose result is not finite is rejected, which also filters NaN and
    /// infinite raw inputs.
    /// </summary>
    private static bool TryTransformScatterPoint(
        ScatterPlotPoint point,
        bool useLog10,
        out TransformedChartPoint transformed)
    {
        transformed = default;
        var x = point.X;
        var y = point.Y;
        if (useLog10)
        {
            if (x <= 0 || y <= 0)
            {
                return false;
            }

            x = Math.Log10(x);
            y = Math.Log10(y);
        }

        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return false;
        }

        transformed = new TransformedChartPoint(new ChartPoint(x, y), point);
        return true;
    }

    /// <summary>
    /// Returns 0–1 on both axes for no points and widens a zero span by 1. It then pads each axis
    /// by 6% of its span on both sides, so x values of 10–60 give bounds of 7–63.
    /// </summary>
    private static ChartBounds BuildSvgBounds(IEnumerable<ChartPoint> points)
    {
        var pointArray = points.ToArray();
        if (pointArray.Length == 0)
        {
            return new ChartBounds(0, 1, 0, 1);
        }

        var xMinimum = pointArray.Min(point => point.X);
        var xMaximum = pointArray.Max(point => point.X);
        var yMinimum = pointArray.Min(point => point.Y);
        var yMaximum = pointArray.Max(point => point.Y);
        if (Math.Abs(xMaximum - xMinimum) < double.Epsilon)
        {
            xMaximum = xMinimum + 1;
        }

        if (Math.Abs(yMaximum - yMinimum) < double.Epsilon)
        {
            yMaximum = yMinimum + 1;
        }

        var xPad = (xMaximum - xMinimum) * 0.06;
        var yPad = (yMaximum - yMinimum) * 0.06;
        return new ChartBounds(xMinimum - xPad, xMaximum + xPad, yMinimum - yPad, yMaximum + yPad);
    }

    /// <summary>
    /// Pixel output uses exactly the same bounds as SVG output.
    /// </summary>
    private static ChartBounds BuildPixelBounds(IEnumerable<ChartPoint> points)
    {
        return BuildSvgBounds(points);
    }

    /// <summary>
    /// Y is measured up from rect.Bottom so that larger values appear higher, because screen
    /// coordinates grow downward.
    /// </summary>
    private static ChartPoint ToSvgPoint(double x, double y, SvgRect rect, ChartBounds bounds)
    {
        return new ChartPoint(
            rect.Left + ((x - bounds.XMinimum) / (bounds.XMaximum - bounds.XMinimum) * rect.Width),
            rect.Bottom - ((y - bounds.YMinimum) / (bounds.YMaximum - bounds.YMinimum) * rect.Height));
    }

    /// <summary>
    /// Same mapping as ToSvgPoint, with each offset rounded to a whole pixel.
    /// </summary>
    private static PixelPointExport ToPixelPoint(double x, double y, PixelRect rect, ChartBounds bounds)
    {
        return new PixelPointExport(
            rect.Left + (int)Math.Round(((x - bounds.XMinimum) / (bounds.XMaximum - bounds.XMinimum)) * rect.Width),
            rect.Bottom - (int)Math.Round(((y - bounds.YMinimum) / (bounds.YMaximum - bounds.YMinimum)) * rect.Height));
    }
}
