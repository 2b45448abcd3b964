/*
 * Turns the main view model's threshold, population, density and scatter results into export
 * artifacts. It makes SVG markup strings, 1200x720 BmpCanvas bitmaps and CSV text. Each builder
 * reads the current view-model collections and settings when it is called, so an export shows
 * whatever the analysis views hold at that moment. The SVG and bitmap versions of the same chart
 * use the same layout arithmetic: the SVG writes coordinates with invariant two-decimal
 * formatting, and the bitmap rounds them to whole pixels. Well tiles in both plate renderers are
 * coloured by ThresholdPositiveColor, which blends stops through MixColor, and wells with no cells
 * get a fixed grey.
 */
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using System.Globalization;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Runtime.InteropServices;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using System.IO.Compression;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Draws one vertical bar per group, with height proportional to its positive fraction. Worked
    /// example with 5 bars on the 1080-wide plot: barStep is 216 and barWidth is 133.92, so the
    /// first bar starts at 70 + (216 - 133.92) / 2 = 111.04.
    /// </summary>
    private string BuildThresholdBarsSvg()
    {
        const double width = 1200, height = 720;
        var plot = new SvgRect(70, 100, 1080, 500);
        // Groups with no cells are removed before the display limit is applied, so empty groups
        // never take one of the limited slots.
        ThresholdGroupBarViewModel[] scopedBars = ThresholdGroupBars.Where(bar => bar.TotalCells > 0).ToArray();
        ThresholdGroupBarViewModel[] bars = scopedBars.Take(GroupedChartDisplayLimit).ToArray();
        var svg = new StringBuilder();
        svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        svg.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        svg.AppendLine("<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">Threshold bars</text>");
        svg.AppendLine($"<text x=\"32\" y=\"66\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">{Xml(ThresholdSourceColumn)} | {Xml(ThresholdDirectionSymbol)} {Xml(ThresholdValue)} | {Xml(AnalysisCellScopeLabel)}</text>");
        // The truncation note is written only when the display limit actually dropped some
        // non-empty groups.
        if (scopedBars.Length > bars.Length)
        {
            svg.AppendLine($"<text x=\"32\" y=\"86\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"12\">{Xml(BuildGroupedChartDisplayNote(scopedBars.Length))}</text>");
        }

        // Passes null x bounds and a 0 to 1 y range, matching fractions that are clamped to that
        // range below.
        DrawSvgPlotFrame(svg, plot, "Class/layout", "Percent positive", null, null, 0, 1, false, true);
        if (bars.Length > 0)
        {
            double barStep = plot.Width / bars.Length;
            // The width is normally 62% of the step, but it never drops below 10; that floor takes
            // effect once barStep falls under about 16.13.
            double barWidth = Math.Max(10, barStep * 0.62);
            for (int i = 0; i < bars.Length; i++)
            {
                ThresholdGroupBarViewModel bar = bars[i];
                // Clamping keeps a bar inside the plot even if a fraction falls outside 0 to 1.
                double barHeight = plot.Height * Math.Clamp(bar.PositiveFraction, 0, 1);
                double x = plot.Left + barStep * i + (barStep - barWidth) / 2;
                double y = plot.Bottom - barHeight;
                svg.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{barWidth:0.##}\" height=\"{barHeight:0.##}\" fill=\"{ToHex(bar.Color)}\"/>"));
                // The percent label sits 6 units above the bar top, but never higher than plot.Top
                // + 14, so a full-height bar keeps its label inside the plot. The label text uses
                // the current culture while the coordinates use the invariant culture.
                svg.AppendLine(FormattableString.Invariant($"<text x=\"{x:0.##}\" y=\"{Math.Max(plot.Top + 14, y - 6):0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"10\">{bar.PositiveFraction.ToString("P0", CultureInfo.CurrentCulture)}</text>"));
                // The group name under each bar is shortened by TrimSvgLabel with a limit of 16
                // and escaped by Xml.
                svg.AppendLine(FormattableString.Invariant($"<text x=\"{x:0.##}\" y=\"{plot.Bottom + 18:0.##}\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"10\">{Xml(TrimSvgLabel(bar.Name, 16))}</text>"));
            }
        }

        svg.AppendLine("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Lays wells out row-major in ThresholdGridColumnCount columns. Worked example with 96 wells
    /// and 12 columns: 8 rows, cells of about 90.83 by 71.25, padding 8.55 clamped to 4, well font
    /// 19.98 clamped to 10, percent font 9. showPercent is true because 71.25 &gt;= 29 and 90.83
    /// &gt;= 22.
    /// </summary>
    private string BuildThresholdPlateSvg()
    {
        const double width = 1200, height = 720;
        var plot = new SvgRect(55, 95, 1090, 570);
        ThresholdWellTileViewModel[] wells = ThresholdWells.ToArray();
        // Forcing at least one column prevents division by zero when the column count is zero or
        // negative.
        int columns = Math.Max(1, ThresholdGridColumnCount);
        // At least one row is used even with no wells, so cellHeight stays finite.
        int rows = Math.Max(1, (int)Math.Ceiling(wells.Length / (double)columns));
        double cellWidth = plot.Width / columns;
        double cellHeight = plot.Height / rows;
        double padding = Math.Clamp(Math.Min(cellWidth, cellHeight) * 0.12, 1, 4);
        double wellFontSize = Math.Clamp(Math.Min(cellWidth * 0.22, cellHeight * 0.38), 5, 10);
        double percentFontSize = Math.Max(5, wellFontSize - 1);
        // The second text line with the percent is drawn only when the cell is tall enough for
        // both font sizes plus 10 and at least 22 wide.
        bool showPercent = cellHeight >= wellFontSize + percentFontSize + 10 && cellWidth >= 22;

        var svg = new StringBuilder();
        svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        svg.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        svg.AppendLine("<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">Threshold plate view</text>");
        svg.AppendLine($"<text x=\"32\" y=\"66\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">{Xml(ThresholdSourceColumn)} | {Xml(ThresholdDirectionSymbol)} {Xml(ThresholdValue)} | {Xml(AnalysisCellScopeLabel)}</text>");

        for (int index = 0; index < wells.Length; index++)
        {
            int row = index / columns;
            int column = index % columns;
            double x = plot.Left + column * cellWidth;
            double y = plot.Top + row * cellHeight;
            // Wells with no cells are grey instead of the 0% colour, which keeps "no data"
            // distinct from "none positive".
            Color color = wells[index].TotalCells == 0 ? Color.Parse("#4C565F") : ThresholdPositiveColor(wells[index].PositiveFraction);
            // Subtracting the padding leaves a gap between neighbouring tiles; Math.Max keeps
            // every tile at least 1 unit wide and tall.
            svg.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{Math.Max(1, cellWidth - padding):0.##}\" height=\"{Math.Max(1, cellHeight - padding):0.##}\" fill=\"{ToHex(color)}\" stroke=\"#AAB4BE\" stroke-width=\"1\"/>"));
            svg.AppendLine(FormattableString.Invariant($"<text x=\"{x + padding + 1:0.##}\" y=\"{y + wellFontSize + padding:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"{wellFontSize:0.##}\">{Xml(wells[index].Well)}</text>"));
            if (showPercent && wells[index].TotalCells > 0)
            {
                svg.AppendLine(FormattableString.Invariant($"<text x=\"{x + padding + 1:0.##}\" y=\"{y + wellFontSize + percentFontSize + padding + 4:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"{percentFontSize:0.##}\">{wells[index].PositiveFraction.ToString("P0", CultureInfo.CurrentCulture)}</text>"));
            }
        }

        svg.AppendLine("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Plots each transformed threshold series as a curve over a shared value axis. The axis range
    /// is pooled from all series, then a vertical marker is drawn at the transformed threshold.
    /// With no values at all, only the empty plot frame is returned.
    /// </summary>
    private BmpCanvas BuildThresholdCphBmp()
    {
        var plot = new PixelRect(70, 100, 1080, 500);
        var canvas = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        canvas.DrawRectangle(plot, Color.Parse("#303942"));
        canvas.DrawRectangleOutline(plot, Color.Parse("#D6DCE3"));

        var series = BuildTransformedThresholdSeries().ToArray();
        double[] values = series.SelectMany(series => series.Values).ToArray();
        if (values.Length == 0)
        {
            return canvas;
        }

        double minimum = values.Min();
        double maximum = values.Max();
        // A zero-width range is widened by 1 so the scaling below never divides by zero.
        if (Math.Abs(maximum - minimum) < double.Epsilon)
        {
            maximum = minimum + 1;
        }

        // Pads the range by 4% on each side. For example, 0..100 becomes -4..104, so extreme
        // points do not sit on the frame.
        double padding = (maximum - minimum) * 0.04;
        minimum -= padding;
        maximum += padding;

        foreach (RenderedThresholdSeries renderSeries in series)
        {
            DrawBmpCphCurve(canvas, renderSeries.Values, plot, minimum, maximum, renderSeries.Color);
        }
        // The threshold marker is drawn only when the threshold value can be transformed into the
        // same space as the curves. It uses the same minimum and maximum as the curves.
        if (TryTransformThresholdValue(ThresholdValueNumber, out double transformedThreshold))
        {
            int thresholdX = plot.Left + (int)Math.Round((transformedThreshold - minimum) / (maximum - minimum) * plot.Width);
            canvas.DrawLine(thresholdX, plot.Top, thresholdX, plot.Bottom, Color.Parse("#E3B84F"));
        }
        return canvas;
    }

    /// <summary>
    /// Bitmap version of the threshold bars chart. It uses the same filter, display limit and
    /// spacing as the SVG, rounds positions to pixels and draws no labels.
    /// </summary>
    private BmpCanvas BuildThresholdBarsBmp()
    {
        var plot = new PixelRect(70, 100, 1080, 500);
        var canvas = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        canvas.DrawRectangle(plot, Color.Parse("#303942"));
        canvas.DrawRectangleOutline(plot, Color.Parse("#D6DCE3"));
        ThresholdGroupBarViewModel[] bars = ThresholdGroupBars
            .Where(bar => bar.TotalCells > 0)
            .Take(GroupedChartDisplayLimit)
            .ToArray();
        if (bars.Length == 0)
        {
            return canvas;
        }

        // The cast to double avoids integer division of the pixel width by the bar count.
        double barStep = (double)plot.Width / bars.Length;
        double barWidth = Math.Max(10, barStep * 0.62);
        for (int i = 0; i < bars.Length; i++)
        {
            double barHeight = plot.Height * Math.Clamp(bars[i].PositiveFraction, 0, 1);
            int x = (int)Math.Round(plot.Left + barStep * i + (barStep - barWidth) / 2);
            int y = (int)Math.Round(plot.Bottom - barHeight);
            canvas.DrawRectangle(new PixelRect(x, y, (int)Math.Round(barWidth), (int)Math.Round(barHeight)), bars[i].Color);
        }

        return canvas;
    }

    /// <summary>
    /// Bitmap version of the plate view. Cell sizes use integer division, so any leftover pixels
    /// stay empty at the right and bottom; for example, 1040 / 12 gives 86 with 8 pixels to spare.
    /// Tiles are shrunk by a fixed 4 pixels to leave gaps.
    /// </summary>
    private BmpCanvas BuildThresholdPlateBmp()
    {
        var canvas = new BmpCanvas(1200, 720, Color.Parse("#1F252B"));
        var grid = new PixelRect(80, 100, 1040, 520);
        ThresholdWellTileViewModel[] wells = ThresholdWells.ToArray();
        int columns = Math.Max(1, ThresholdGridColumnCount);
        int rows = Math.Max(1, (int)Math.Ceiling(wells.Length / (double)columns));
        // Math.Max keeps each cell at least 1 pixel when there are more columns or rows than
        // pixels.
        int cellWidth = Math.Max(1, grid.Width / columns);
        int cellHeight = Math.Max(1, grid.Height / rows);
        for (int index = 0; index < wells.Length; index++)
        {
            int row = index / columns;
            int column = index % columns;
            Color color = wells[index].TotalCells == 0 ? Color.Parse("#4C565F") : ThresholdPositiveColor(wells[index].PositiveFraction);
            canvas.DrawRectangle(new PixelRect(grid.Left + column * cellWidth, grid.Top + row * cellHeight, Math.Max(1, cellWidth - 4), Math.Max(1, cellHeight - 4)), color);
        }

        return canvas;
    }

    /// <summary>
    /// Maps a fraction onto a three-stop ramp: 0 gives low, 0.5 gives middle, 1 gives high. For
    /// example, 0.25 gives the colour halfway between low and middle, and 0.75 the colour halfway
    /// between middle and high.
    /// </summary>
    private static Color ThresholdPositiveColor(double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        Color low = Color.Parse("#3C4751");
        Color middle = Color.Parse("#D7B85F");
        Color high = Color.Parse("#62C7B4");
        return fraction < 0.5
            ? MixColor(low, middle, fraction / 0.5)
            : MixColor(middle, high, (fraction - 0.5) / 0.5);
    }

    /// <summary>
    /// Interpolates each RGB channel linearly. Clamping t keeps every channel between the two
    /// inputs, so the byte cast cannot overflow. For example, channels 60 and 215 at t = 0.5 give
    /// 137.5, which Math.Round turns into 138. Alpha is not blended.
    /// </summary>
    private static Color MixColor(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Writes one row per point. The chart title is repeated on every row so rows from different
    /// charts stay distinguishable. Text fields pass through Csv, numbers use the invariant
    /// culture, and Included is written as lowercase true or false.
    /// </summary>
    private static string BuildScatterChartCsv(string title, IEnumerable<ScatterPlotPoint> points)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Chart,X,Y,Included,Label,Well,FieldOfView,ImageReference,Color");
        foreach (ScatterPlotPoint point in points)
        {
            builder.Append(Csv(title)); builder.Append(',');
            builder.Append(point.X.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.Append(point.Y.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.Append(point.Included ? "true" : "false"); builder.Append(',');
            builder.Append(Csv(point.Label)); builder.Append(',');
            builder.Append(Csv(point.Well)); builder.Append(',');
            builder.Append(Csv(point.FieldOfView)); builder.Append(',');
            builder.Append(Csv(point.ImageReference)); builder.Append(',');
            builder.AppendLine(Csv(point.ColorHex));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Flattens classes into one row per population segment. Unlike the SVG chart, it applies no
    /// TotalCells filter or display limit, and a class without segments produces no rows.
    /// </summary>
    private string BuildPopulationFractionsCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Class,Population,Cells,TotalCells,Fraction");
        foreach (PopulationClassBarViewModel classBar in PopulationClassBars)
        {
            foreach (PopulationSegmentViewModel segment in classBar.Segments)
            {
                builder.Append(Csv(classBar.ClassName)); builder.Append(',');
                builder.Append(Csv(segment.Name)); builder.Append(',');
                builder.Append(segment.Cells.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
                builder.Append(segment.TotalCells.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
                builder.AppendLine(segment.Fraction.ToString(CultureInfo.InvariantCulture));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes one row per density chart value. Both thresholds are repeated on each row and left
    /// blank when they are null.
    /// </summary>
    private string BuildDensityDistributionCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Graph,FovCellCount,MinimumThreshold,MaximumThreshold");
        foreach (double count in GetDensityDistributionChartValues())
        {
            builder.Append("FOV density distribution,");
            builder.Append(count.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(DensityMinimumThresholdValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            builder.Append(',');
            builder.AppendLine(DensityMaximumThresholdValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes one row per segment of each density group. The grouping column, both thresholds
    /// (blank when null) and the cell scope label are repeated on every row.
    /// </summary>
    private string BuildDensityBarsCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Group,Segment,Cells,TotalCells,Fraction,GroupingColumn,MinimumThreshold,MaximumThreshold,Scope");
        foreach (DensityGroupBarViewModel group in DensityGroupBars)
        {
            foreach (DensityGroupSegmentViewModel segment in group.Segments)
            {
                builder.Append(Csv(group.Name)); builder.Append(',');
                builder.Append(Csv(segment.Name)); builder.Append(',');
                builder.Append(segment.Cells.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
                builder.Append(segment.TotalCells.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
                builder.Append(segment.Fraction.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
                builder.Append(Csv(DensityGroupingColumn)); builder.Append(',');
                builder.Append(DensityMinimumThresholdValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty); builder.Append(',');
                builder.Append(DensityMaximumThresholdValue?.ToString(CultureInfo.InvariantCulture) ?? string.Empty); builder.Append(',');
                builder.AppendLine(Csv(AnalysisCellScopeLabel));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes one row per density well with its cell and field-of-view counts and its category.
    /// </summary>
    private string BuildDensityHeatmapCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Well,Cells,FieldsOfView,IncludedFOVs,SparseFOVs,DenseFOVs,Category");
        foreach (DensityWellTileViewModel well in DensityWells)
        {
            builder.Append(Csv(well.Well)); builder.Append(',');
            builder.Append(well.TotalCells.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.Append(well.FieldCount.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.Append(well.IncludedFieldCount.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.Append(well.SparseFieldCount.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.Append(well.DenseFieldCount.ToString(CultureInfo.InvariantCulture)); builder.Append(',');
            builder.AppendLine(Csv(well.Category));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Draws a scatter chart on the 1080x540 plot. Points that TryTransformScatterPoint rejects are
    /// dropped before the bounds are computed, so the axes cover only the points that can be
    /// plotted. Gate overlays are drawn after the points, and the active gate is drawn last.
    /// </summary>
    private string BuildScatterChartSvg(string title, IEnumerable<ScatterPlotPoint> sourcePoints, IEnumerable<ScatterGateOverlayViewModel> overlays, string xAxis, string yAxis,
        double gateXMinimum, double gateXMaximum, double gateYMinimum, double gateYMaximum, bool useLog10, PopulationGateShape activeGateShape, IReadOnlyList<PopulationGatePoint>? activePolygonPoints)
    {
        const double width = 1200, height = 720;
        var plot = new SvgRect(70, 90, 1080, 540);
        TransformedChartPoint[] points = sourcePoints
            .Select(point => TryTransformScatterPoint(point, useLog10, out TransformedChartPoint transformed) ? transformed : (TransformedChartPoint?)null)
            .Where(point => point.HasValue)
            .Select(point => point!.Value)
            .ToArray();
        // The bounds come only from transformed points, so both the frame and ToSvgPoint use the
        // axis space (raw or log10) that the points are in.
        ChartBounds bounds = BuildSvgBounds(points.Select(point => point.Point));
        var svg = new StringBuilder();
        svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        svg.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        svg.AppendLine($"<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">{Xml(title)}</text>");
        // The subtitle's cell count is every transformed point, even when sampling below draws
        // fewer.
        svg.AppendLine($"<text x=\"32\" y=\"66\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">{Xml(xAxis)} x {Xml(yAxis)} | {Xml(useLog10 ? "log10 axes" : "raw axes")} | {points.Length:N0} cells</text>");
        DrawSvgPlotFrame(svg, plot, xAxis, yAxis, bounds.XMinimum, bounds.XMaximum, bounds.YMinimum, bounds.YMaximum);
        // Limits the drawn circles by taking every svgStride-th point. With 20000 points the
        // stride is 2 and 10000 circles are drawn. Below 14000 points the stride stays 1 and every
        // point is drawn.
        int svgStride = Math.Max(1, points.Length / 7000);
        foreach (TransformedChartPoint point in points.Where((_, index) => index % svgStride == 0))
        {
            ChartPoint screen = ToSvgPoint(point.Point.X, point.Point.Y, plot, bounds);
            // A point's own colour wins; without one, included and excluded points get different
            // fallback colours.
            string color = FirstNonBlank(point.Source.ColorHex, point.Source.Included ? "#62C7B4" : "#64A7FF");
            svg.AppendLine(FormattableString.Invariant($"<circle cx=\"{screen.X:0.##}\" cy=\"{screen.Y:0.##}\" r=\"2.2\" fill=\"{Xml(color)}\" opacity=\"0.62\"/>"));
        }
        // Each saved overlay passes its own UseLog10 together with the chart's, so a gate defined
        // in one axis space can be placed on this chart.
        foreach (ScatterGateOverlayViewModel overlay in overlays) AppendSvgGate(svg, overlay.Name, overlay.ColorHex, overlay.Shape, overlay.PolygonPoints, overlay.XMinimum, overlay.XMaximum, overlay.YMinimum, overlay.YMaximum, overlay.UseLog10, useLog10, plot, bounds, 0.85);
        // The active gate is given the chart's own log setting twice because its bounds are
        // already in the chart's space.
        AppendSvgGate(svg, "Active gate", "#62C7B4", activeGateShape, activePolygonPoints, gateXMinimum, gateXMaximum, gateYMinimum, gateYMaximum, useLog10, useLog10, plot, bounds, 1);
        svg.AppendLine("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Draws one horizontal stacked bar per class, with segments laid left to right in proportion
    /// to their fraction of the plot width. Classes without cells are removed before the display
    /// limit is applied, as in the threshold bars chart.
    /// </summary>
    private string BuildPopulationFractionsSvg()
    {
        const double width = 1200, height = 720;
        var plot = new SvgRect(160, 95, 980, 540);
        PopulationClassBarViewModel[] scopedBars = PopulationClassBars.Where(bar => bar.TotalCells > 0).ToArray();
        PopulationClassBarViewModel[] bars = scopedBars.Take(GroupedChartDisplayLimit).ToArray();
        var svg = new StringBuilder();
        svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        svg.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        svg.AppendLine("<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">Population fractions</text>");
        if (scopedBars.Length > bars.Length)
        {
            svg.AppendLine($"<text x=\"32\" y=\"66\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"12\">{Xml(BuildGroupedChartDisplayNote(scopedBars.Length))}</text>");
        }

        DrawSvgPlotFrame(svg, plot, "Fraction", string.Empty, 0, 1, null, null, true, false);
        // With nothing to draw, the SVG is closed and returned right away, so the output stays
        // well-formed.
        if (bars.Length == 0) { svg.AppendLine("</svg>"); return svg.ToString(); }
        // Bar pitch is the plot height split evenly, then held between 18 and 34. For example, 10
        // bars give 54, clamped to 34, and 40 bars give 13.5, raised to 18.
        double barHeight = Math.Min(34, Math.Max(18, plot.Height / bars.Length));
        for (int barIndex = 0; barIndex < bars.Length; barIndex++)
        {
            var bar = bars[barIndex];
            double y = plot.Top + barIndex * barHeight + 5;
            svg.AppendLine(FormattableString.Invariant($"<text x=\"24\" y=\"{y + 15:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"11\">{Xml(TrimSvgLabel(bar.ClassName, 20))}</text>"));
            double x = plot.Left;
            // Zero-fraction segments are skipped, and x accumulates each drawn width so the
            // segments line up end to end.
            foreach (var segment in bar.Segments.Where(segment => segment.Fraction > 0))
            {
                double segmentWidth = plot.Width * segment.Fraction;
                // The rectangle is 8 units shorter than the pitch, which leaves a gap between
                // bars, and never shorter than 10.
                svg.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{segmentWidth:0.##}\" height=\"{Math.Max(10, barHeight - 8):0.##}\" fill=\"{ToHex(segment.Color)}\"/>"));
                x += segmentWidth;
            }
        }

        svg.AppendLine("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Passes the density distribution values to BuildHistogramSvg together with the minimum and
    /// maximum density thresholds, either of which may be null.
    /// </summary>
    private string BuildDensityDistributionSvg()
    {
        return BuildHistogramSvg("FOV density distribution", GetDensityDistributionChartValues(), "Cells per FOV", DensityMinimumThresholdValue, DensityMaximumThresholdValue);
    }
}
