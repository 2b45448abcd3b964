/*
 * Turns the view model's current chart state into exportable artifacts: CSV text, SVG markup, BMP
 * raster files and PPTX figure decks. Public entry points take a chart key and pick a per-chart
 * builder through a switch, with unknown keys falling back to a generic title, a message CSV, a
 * message SVG or a message bitmap. The combined threshold graph is built here from the CPH series,
 * the group bars and the well tiles, all drawn in the same fixed layout of two panels. The figure
 * deck renders each key in FigureDeckChartKeys that has data to a presentation-themed SVG, then
 * appends the threshold-scheme slides, and updates IsBusy and StatusMessage while it works.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenCvSharp;
using AppCore = Talbevia.Core;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.ExtendedProperties;
using DocumentFormat.OpenXml.VariantTypes;
using OpenXmlApplication = DocumentFormat.OpenXml.ExtendedProperties.Application;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using PresentationParagraph = DocumentFormat.OpenXml.Drawing.Paragraph;
using PresentationRun = DocumentFormat.OpenXml.Drawing.Run;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Writes every panel of the threshold graph as one long-format CSV under a single 12-column
    /// header, so CPH values, group bars and plate wells sit in one table and the Graph column
    /// tells them apart. Each row type fills only its own columns and leaves the rest empty through
    /// runs of commas. The current threshold value, direction, source column and cell scope are
    /// repeated on every row, so any row still makes sense after filtering.
    /// </summary>
    public string BuildThresholdGraphCsv()
    {
        StringBuilder builder = new();
        builder.AppendLine("Graph,Series,Well,Group,Value,TotalCells,PositiveCells,PositiveFraction,Threshold,Direction,SourceColumn,Scope");
        foreach (ThresholdCphSeriesViewModel series in ThresholdCphSeries)
        {
            // One CPH row is written per raw value of the series. After the Series field, the run
            // ",,," leaves Well and Group empty, and after Value, ",,,," leaves TotalCells,
            // PositiveCells and PositiveFraction empty.
            foreach (double value in series.Values)
            {
                builder.Append("CPH,");
                builder.Append(Csv(series.Name));
                builder.Append(",,,");
                // Invariant culture keeps '.' as the decimal separator, so a culture that uses ','
                // cannot split a number across two CSV fields.
                builder.Append(value.ToString(CultureInfo.InvariantCulture));
                builder.Append(",,,,");
                builder.Append(ThresholdValueNumber.ToString(CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(Csv(ThresholdDirectionSymbol));
                builder.Append(',');
                builder.Append(Csv(ThresholdSourceColumn));
                builder.Append(',');
                builder.AppendLine(Csv(AnalysisCellScopeLabel));
            }
        }

        // All group bars are written here, including those with zero cells. The SVG and BMP
        // renderings drop empty bars and cap their number, but this CSV does not.
        foreach (ThresholdGroupBarViewModel bar in ThresholdGroupBars)
        {
            builder.Append("Bar chart,,,");
            builder.Append(Csv(bar.Name));
            builder.Append(",,");
            builder.Append(bar.TotalCells.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(bar.PositiveCells.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(bar.PositiveFraction.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(ThresholdValueNumber.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(Csv(ThresholdDirectionSymbol));
            builder.Append(',');
            builder.Append(Csv(ThresholdSourceColumn));
            builder.Append(',');
            builder.AppendLine(Csv(AnalysisCellScopeLabel));
        }

        // Wells with no cells are left out, so the plate rows list only wells that hold data.
        foreach (ThresholdWellTileViewModel well in ThresholdWells.Where(well => well.TotalCells > 0))
        {
            builder.Append("Plate view,,");
            builder.Append(Csv(well.Well));
            builder.Append(",,,");
            builder.Append(well.TotalCells.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(well.PositiveCells.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(well.PositiveFraction.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(ThresholdValueNumber.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(Csv(ThresholdDirectionSymbol));
            builder.Append(',');
            builder.Append(Csv(ThresholdSourceColumn));
            builder.Append(',');
            builder.AppendLine(Csv(AnalysisCellScopeLabel));
        }

        return builder.ToString();
    }
    /// <summary>
    /// Draws the threshold graph as an SVG string. The top panel shows the CPH curves on a shared,
    /// padded x range, with the threshold as a vertical line. The bottom panel shows the
    /// percent-positive bars for each group.
    /// </summary>
    public string BuildThresholdGraphSvg()
    {
        StringBuilder svg = new();
        svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{GraphCanvasWidth}\" height=\"{GraphCanvasHeight}\" viewBox=\"0 0 {GraphCanvasWidth} {GraphCanvasHeight}\">");
        svg.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        // The title falls back from the selected scheme name to MarkerName and then to "Marker",
        // so it is never blank. Text values pass through Xml before they are placed in the markup.
        svg.AppendLine($"<text x=\"32\" y=\"38\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">Threshold: {Xml(FirstNonBlank(SelectedThresholdScheme?.Name, MarkerName, "Marker"))}</text>");
        svg.AppendLine($"<text x=\"32\" y=\"62\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">{Xml(ThresholdSourceColumn)} | {Xml(ThresholdDirectionSymbol)} {Xml(ThresholdValue)} | {Xml(AnalysisCellScopeLabel)}</text>");
        // The CPH panel starts 70 from the left and 90 from the top, is 120 narrower than the
        // canvas and 300 tall. SaveThresholdGraphBmp uses the same geometry, so the two outputs
        // line up.
        SvgRect cphRect = new(70, 90, GraphCanvasWidth - 120, 300);
        RenderedThresholdSeries[] transformedSeries = BuildTransformedThresholdSeries().ToArray();
        double[] transformedValues = transformedSeries.SelectMany(series => series.Values).ToArray();
        // When there are no transformed values, the axis keeps its default range of 0 to 1, and no
        // curves or threshold line are drawn.
        double cphMin = 0;
        double cphMax = 1;
        if (transformedValues.Length > 0)
        {
            cphMin = transformedValues.Min();
            cphMax = transformedValues.Max();
            // If every value is equal, the span would be zero and the scaling below would divide
            // by zero, so the range is widened to one unit.
            if (Math.Abs(cphMax - cphMin) < double.Epsilon)
            {
                cphMax = cphMin + 1;
            }
            // A 4% margin is added on each side so the extreme points do not sit on the frame.
            // Example: values from 2 to 12 give a padding of 0.4 and an axis from 1.6 to 12.4.
            double cphPadding = (cphMax - cphMin) * 0.04;
            cphMin -= cphPadding;
            cphMax += cphPadding;
        }
        DrawSvgPlotFrame(svg, cphRect, ThresholdAxisLabel, "Cumulative cells", cphMin, cphMax, 0, 1, false, true);
        if (transformedValues.Length > 0)
        {
            foreach (RenderedThresholdSeries series in transformedSeries)
            {
                // A series whose path comes back blank gets no element at all, which avoids
                // writing an empty path attribute.
                string path = BuildSvgCphPath(series.Values, cphRect, cphMin, cphMax);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    svg.AppendLine($"<path d=\"{path}\" fill=\"none\" stroke=\"{ToHex(series.Color)}\" stroke-width=\"2\"/>");
                }
            }
            // The threshold is passed through the same transform as the series, so the line sits
            // on the same scale as the curves. If the transform fails, the line is left out.
            if (TryTransformThresholdValue(ThresholdValueNumber, out double svgThresholdValue))
            {
                // This maps linearly onto the padded range. With an axis from 1.6 to 12.4 and a
                // threshold of 7, the fraction is 5.4 / 10.8 = 0.5, so the line falls at the
                // horizontal middle of the panel.
                double xThreshold = cphRect.Left + (svgThresholdValue - cphMin) / (cphMax - cphMin) * cphRect.Width;
                svg.AppendLine(FormattableString.Invariant($"<line x1=\"{xThreshold:0.##}\" y1=\"{cphRect.Top}\" x2=\"{xThreshold:0.##}\" y2=\"{cphRect.Bottom}\" stroke=\"#E3B84F\" stroke-width=\"2\"/>"));
            }
        }

        // The bar panel sits below the CPH panel, with the same left edge and width, at y 455 and
        // 190 tall.
        SvgRect barsRect = new(70, 455, GraphCanvasWidth - 120, 190);
        DrawSvgPlotFrame(svg, barsRect, "Class/layout", "Percent positive", null, null, 0, 1, false, true);
        // Empty groups are dropped before the cap is applied, so GroupedChartDisplayLimit counts
        // only bars that can be drawn.
        ThresholdGroupBarViewModel[] bars = ThresholdGroupBars
            .Where(bar => bar.TotalCells > 0)
            .Take(GroupedChartDisplayLimit)
            .ToArray();
        if (bars.Length > 0)
        {
            // Each bar gets an equal slot and fills 62% of it, never less than 10 units wide,
            // centred in its slot. Example: a width of 1080 and 4 bars give slots of 270 and bars
            // 167.4 wide, inset 51.3 from each slot's edge.
            double slotWidth = barsRect.Width / bars.Length;
            double width = Math.Max(10, slotWidth * 0.62);
            for (int i = 0; i < bars.Length; i++)
            {
                ThresholdGroupBarViewModel bar = bars[i];
                // The fraction is clamped to 0 to 1, so an out-of-range value cannot draw a bar
                // past the panel's top or below its baseline.
                double height = barsRect.Height * Math.Clamp(bar.PositiveFraction, 0, 1);
                double x = barsRect.Left + slotWidth * i + (slotWidth - width) / 2;
                double y = barsRect.Bottom - height;
                svg.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{width:0.##}\" height=\"{height:0.##}\" fill=\"{ToHex(bar.Color)}\"/>"));
                // Labels are cut by TrimSvgLabel with a limit of 16 and placed 18 units below the
                // panel, so long group names do not run into the next slot as quickly.
                svg.AppendLine(FormattableString.Invariant($"<text x=\"{x:0.##}\" y=\"{barsRect.Bottom + 18:0.##}\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"10\">{Xml(TrimSvgLabel(bar.Name, 16))}</text>"));
            }
        }

        svg.AppendLine("</svg>");
        return svg.ToString();
    }
    /// <summary>
    /// Renders the same two-panel layout as BuildThresholdGraphSvg onto a BmpCanvas and saves it to
    /// path. It draws only the panel backgrounds and outlines, the CPH curves and the bars, with no
    /// text, axes or threshold line. The path is checked before any drawing is done.
    /// </summary>
    public void SaveThresholdGraphBmp(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        BmpCanvas canvas = new(GraphCanvasWidth, GraphCanvasHeight, Color.Parse("#1F252B"));
        PixelRect cphRect = new(70, 90, GraphCanvasWidth - 120, 300);
        canvas.DrawRectangle(cphRect, Color.Parse("#303942"));
        canvas.DrawRectangleOutline(cphRect, Color.Parse("#D6DCE3"));
        RenderedThresholdSeries[] transformedSeries = BuildTransformedThresholdSeries().ToArray();
        double[] transformedValues = transformedSeries.SelectMany(series => series.Values).ToArray();
        // The x range is derived exactly as in the SVG: the data span, widened to one unit when
        // flat, then padded by 4% on each side.
        if (transformedValues.Length > 0)
        {
            double min = transformedValues.Min();
            double max = transformedValues.Max();
            if (Math.Abs(max - min) < double.Epsilon)
            {
                max = min + 1;
            }

            double padding = (max - min) * 0.04;
            min -= padding;
            max += padding;
            foreach (RenderedThresholdSeries series in transformedSeries)
            {
                DrawBmpCphCurve(canvas, series.Values, cphRect, min, max, series.Color);
            }
        }

        PixelRect barsRect = new(70, 455, GraphCanvasWidth - 120, 190);
        canvas.DrawRectangle(barsRect, Color.Parse("#303942"));
        canvas.DrawRectangleOutline(barsRect, Color.Parse("#D6DCE3"));
        ThresholdGroupBarViewModel[] bars = ThresholdGroupBars
            .Where(bar => bar.TotalCells > 0)
            .Take(GroupedChartDisplayLimit)
            .ToArray();
        if (bars.Length > 0)
        {
            // The cast to double keeps the slot width fractional. The positions are rounded to
            // whole pixels only at the end, so rounding does not build up across bars.
            double slotWidth = (double)barsRect.Width / bars.Length;
            double width = Math.Max(10, slotWidth * 0.62);
            for (int i = 0; i < bars.Length; i++)
            {
                double height = barsRect.Height * Math.Clamp(bars[i].PositiveFraction, 0, 1);
                int x = (int)Math.Round(barsRect.Left + slotWidth * i + (slotWidth - width) / 2);
                int y = (int)Math.Round(barsRect.Bottom - height);
                canvas.DrawRectangle(new PixelRect(x, y, (int)Math.Round(width), (int)Math.Round(height)), bars[i].Color);
            }
        }

        canvas.Save(path);
    }
    /// <summary>
    /// Maps each chart key to the display title used in export headers, file content and slide
    /// titles. Any key that is not listed gets the generic "Talbevia chart".
    /// </summary>
    public string GetChartTitle(string chartKey)
        => chartKey switch
        {
            HealthScatterChartKey => "Health scatter",
            HealthGateScatterChartKey => "Health gate scatter",
            PopulationScatterChartKey => "Population scatter",
            PopulationFractionsChartKey => "Population fractions",
            DensityDistributionChartKey => "FOV density distribution",
            DensityBarsChartKey => "FOV density by metadata",
            DensityHeatmapChartKey => "FOV density heatmap",
            ThresholdCphChartKey => "Threshold CPH",
            ThresholdBarsChartKey => "Threshold bars",
            ThresholdPlateChartKey => "Threshold plate view",
            DoseResponseCurveChartKey => "Dose response curve",
            _ => "Talbevia chart"
        };

    /// <summary>
    /// Picks the CSV builder for a chart key. The three scatter charts share BuildScatterChartCsv
    /// and differ only in title and point collection. An unknown key yields a two-line CSV that
    /// holds a message.
    /// </summary>
    public string BuildChartCsv(string chartKey)
        => chartKey switch
        {
            HealthScatterChartKey => BuildScatterChartCsv(GetChartTitle(chartKey), GatePlotPoints),
            HealthGateScatterChartKey => BuildScatterChartCsv(GetChartTitle(chartKey), HealthGateStepPlotPoints),
            PopulationScatterChartKey => BuildScatterChartCsv(GetChartTitle(chartKey), PopulationPlotPoints),
            PopulationFractionsChartKey => BuildPopulationFractionsCsv(),
            DensityDistributionChartKey => BuildDensityDistributionCsv(),
            DensityBarsChartKey => BuildDensityBarsCsv(),
            DensityHeatmapChartKey => BuildDensityHeatmapCsv(),
            ThresholdCphChartKey => BuildThresholdCphCsv(),
            ThresholdBarsChartKey => BuildThresholdBarsCsv(),
            ThresholdPlateChartKey => BuildThresholdPlateCsv(),
            DoseResponseCurveChartKey => BuildDoseResponseCsv(),
            _ => "Chart,Message\r\nUnknown chart,\r\n"
        };

    /// <summary>
    /// Picks the SVG builder for a chart key. Each scatter chart passes its own points, gate
    /// overlays, axis labels, bounds, log flag and gate shape. The two health scatters always use a
    /// rectangle shape with no polygon. For the health gate step and population charts, `?.UseLog10
    /// != false` turns log10 on when nothing is selected, because null is not false.
    /// </summary>
    public string BuildChartSvg(string chartKey)
        => chartKey switch
        {
            HealthScatterChartKey => BuildScatterChartSvg(GetChartTitle(chartKey), GatePlotPoints, HealthScatterGateOverlays, GateXAxisLabel, GateYAxisLabel, GateXMinimumValue, GateXMaximumValue, GateYMinimumValue, GateYMaximumValue, GateUseLog10, PopulationGateShape.Rectangle, Array.Empty<PopulationGatePoint>()),
            HealthGateScatterChartKey => BuildScatterChartSvg(GetChartTitle(chartKey), HealthGateStepPlotPoints, HealthGateStepGateOverlays, HealthGateStepXAxisLabel, HealthGateStepYAxisLabel, HealthGateStepXMinimumValue, HealthGateStepXMaximumValue, HealthGateStepYMinimumValue, HealthGateStepYMaximumValue, SelectedHealthGateStep?.UseLog10 != false, PopulationGateShape.Rectangle, Array.Empty<PopulationGatePoint>()),
            PopulationScatterChartKey => BuildScatterChartSvg(GetChartTitle(chartKey), PopulationPlotPoints, PopulationScatterGateOverlays, PopulationGateXAxisLabel, PopulationGateYAxisLabel, PopulationGateXMinimumValue, PopulationGateXMaximumValue, PopulationGateYMinimumValue, PopulationGateYMaximumValue, SelectedPopulationGate?.UseLog10 != false, SelectedPopulationGate?.Shape ?? PopulationGateShape.Rectangle, SelectedPopulationGate?.PolygonPoints.ToArray() ?? Array.Empty<PopulationGatePoint>()),
            PopulationFractionsChartKey => BuildPopulationFractionsSvg(),
            DensityDistributionChartKey => BuildDensityDistributionSvg(),
            DensityBarsChartKey => BuildDensityBarsSvg(),
            DensityHeatmapChartKey => BuildDensityHeatmapSvg(),
            ThresholdCphChartKey => BuildThresholdCphSvg(),
            ThresholdBarsChartKey => BuildThresholdBarsSvg(),
            ThresholdPlateChartKey => BuildThresholdPlateSvg(),
            DoseResponseCurveChartKey => BuildDoseResponseSvg(),
            _ => BuildMessageSvg("Talbevia chart", "Unknown chart.")
        };

    /// <summary>
    /// Builds the raster for a chart key with the same dispatch and the same gate arguments as
    /// BuildChartSvg, minus the titles and axis labels, then writes the canvas to path. An unknown
    /// key saves the message bitmap, and a blank path throws before anything is rendered.
    /// </summary>
    public void SaveChartBmp(string chartKey, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        BmpCanvas canvas = chartKey switch
        {
            HealthScatterChartKey => BuildScatterBmp(GatePlotPoints, HealthScatterGateOverlays, GateXMinimumValue, GateXMaximumValue, GateYMinimumValue, GateYMaximumValue, GateUseLog10, PopulationGateShape.Rectangle, Array.Empty<PopulationGatePoint>()),
            HealthGateScatterChartKey => BuildScatterBmp(HealthGateStepPlotPoints, HealthGateStepGateOverlays, HealthGateStepXMinimumValue, HealthGateStepXMaximumValue, HealthGateStepYMinimumValue, HealthGateStepYMaximumValue, SelectedHealthGateStep?.UseLog10 != false, PopulationGateShape.Rectangle, Array.Empty<PopulationGatePoint>()),
            PopulationScatterChartKey => BuildScatterBmp(PopulationPlotPoints, PopulationScatterGateOverlays, PopulationGateXMinimumValue, PopulationGateXMaximumValue, PopulationGateYMinimumValue, PopulationGateYMaximumValue, SelectedPopulationGate?.UseLog10 != false, SelectedPopulationGate?.Shape ?? PopulationGateShape.Rectangle, SelectedPopulationGate?.PolygonPoints.ToArray() ?? Array.Empty<PopulationGatePoint>()),
            PopulationFractionsChartKey => BuildPopulationFractionsBmp(),
            DensityDistributionChartKey => BuildDensityDistributionBmp(),
            DensityBarsChartKey => BuildDensityBarsBmp(),
            DensityHeatmapChartKey => BuildDensityHeatmapBmp(),
            ThresholdCphChartKey => BuildThresholdCphBmp(),
            ThresholdBarsChartKey => BuildThresholdBarsBmp(),
            ThresholdPlateChartKey => BuildThresholdPlateBmp(),
            DoseResponseCurveChartKey => BuildDoseResponseBmp(),
            _ => BuildMessageBmp()
        };
        canvas.Save(path);
    }

    /// <summary>
    /// Exports one chart as a single-slide deck. It uses the presentation-themed SVG and the chart
    /// title, and the path is checked first.
    /// </summary>
    public void SaveChartPptx(string chartKey, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Services.FigureDeckPresentationWriter.Save(BuildPresentationChartSvg(chartKey), GetChartTitle(chartKey), path);
    }

    /// <summary>
    /// Prefers the last folder written to, then the configured output folder, then the process's
    /// current directory.
    /// </summary>
    public string SuggestedFigureDeckFolder => FirstNonBlank(LastOutputFolder, OutputFolderPath, Environment.CurrentDirectory);

    /// <summary>
    /// Uses the dataset name, or "Talbevia" when it is blank, passed through SanitizeFileName so it
    /// can be used in a file name.
    /// </summary>
    public string SuggestedFigureDeckFileName => $"{SanitizeFileName(FirstNonBlank(DatasetName, "Talbevia"))}_Figures_Talbevia.pptx";

    /// <summary>
    /// Renders every current figure into one deck at path while the view model reports its
    /// progress. IsBusy is reset in the finally block, so a failure in rendering or writing still
    /// clears the busy state before the exception reaches the caller.
    /// </summary>
    public async Task SaveAllCurrentFiguresPptxAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            IsBusy = true;
            StatusMessage = "Preparing figure deck...";
            // Yielding lets the pending status message be picked up before slide rendering begins.
            // ConfigureAwait(true) resumes each await on the captured context, so the property
            // assignments that follow run there.
            await Task.Yield();
            List<FigureDeckSlide> slides = await BuildCurrentFigureDeckSlidesAsync().ConfigureAwait(true);
            // A deck with no slides is not written. Instead, a single themed message slide
            // explains that there was nothing to export.
            if (slides.Count == 0)
            {
                slides.Add(new FigureDeckSlide("No current figures", ConvertSvgToPresentationTheme(BuildMessageSvg("No current figures", "Inspect data or configure gates, density, thresholds, or dose response before exporting figures."))));
            }

            StatusMessage = $"Writing {slides.Count:N0} figure slide(s)...";
            // The file is written on a thread-pool task, so the caller's context is not held
            // during the write. The path is added to ExportedFiles and the summary is set only
            // after the save completes.
            await Task.Run(() => FigureDeckPresentationWriter.Save(slides, path)).ConfigureAwait(true);
            ExportedFiles.Add(path);
            RunSummary = $"Saved {slides.Count:N0} figure slide(s) to {path}.";
            StatusMessage = "Figure deck exported: " + Path.GetFileName(path);
        }
        finally
        {
            IsBusy = false;
        }
    }
    /// <summary>
    /// Every deck slide goes through this method, so single-chart and full-deck exports get the
    /// same presentation theme.
    /// </summary>
    public string BuildPresentationChartSvg(string chartKey)
        => ConvertSvgToPresentationTheme(BuildChartSvg(chartKey));

    /// <summary>
    /// Builds the plain-text description shown for a chart: its title, a fixed note on what the
    /// actions do, the dataset, scope and overlay settings, and then details for that chart. The
    /// details use "\r\n" inside each entry, and grouped charts count only bars with cells when
    /// they build their display-limit note.
    /// </summary>
    public string BuildChartOptionsText(string chartKey)
    {
        StringBuilder builder = new();
        builder.AppendLine(GetChartTitle(chartKey));
        builder.AppendLine("Actions: CSV copies chart data; SVG copies editable vector text; BMP saves a raster image.");
        builder.AppendLine("Chart artifacts are preview outputs and are separate from Run analysis batch exports.");
        builder.AppendLine();
        builder.AppendLine($"Dataset: {DatasetName}");
        builder.AppendLine($"Scope: {AnalysisCellScopeLabel}");
        builder.AppendLine($"Gate overlays: {(ShowGateOverlays ? "shown when axes match" : "hidden")}");
        builder.AppendLine($"Image hover preview: {(EnableHoverImagePreview ? "enabled" : "disabled")}");
        builder.AppendLine();
        builder.AppendLine(chartKey switch
        {
            HealthScatterChartKey => $"Points: {GatePlotPoints.Count:N0}\r\nAxes: {GateXAxisLabel} x {GateYAxisLabel}",
            HealthGateScatterChartKey => $"Points: {HealthGateStepPlotPoints.Count:N0}\r\nAxes: {HealthGateStepXAxisLabel} x {HealthGateStepYAxisLabel}",
            PopulationScatterChartKey => $"Points: {PopulationPlotPoints.Count:N0}\r\nAxes: {PopulationGateXAxisLabel} x {PopulationGateYAxisLabel}",
            PopulationFractionsChartKey => $"Class rows: {PopulationClassBars.Count:N0}\r\nSegments: {PopulationLegend.Count:N0}\r\n{BuildGroupedChartDisplayNote(PopulationClassBars.Count(bar => bar.TotalCells > 0))}",
            DensityDistributionChartKey => $"FOV values: {GetDensityDistributionChartValues().Count:N0}\r\nSparse below: {DensityMinimumCellCount}\r\nDense above: {DensityMaximumCellCount}\r\nPer-FOV QC export: {(ExportDensityQcLabels ? "on" : "off")}.\r\n{BuildPlateAggregationNote()}",
            DensityBarsChartKey => $"Groups: {DensityGroupBars.Count:N0}\r\nX axis: {FirstNonBlank(DensityGroupingColumn, "All")}\r\n{BuildGroupedChartDisplayNote(DensityGroupBars.Count(bar => bar.TotalCells > 0))}\r\n{BuildPlateAggregationNote()}",
            DensityHeatmapChartKey => $"Well tiles: {DensityWells.Count:N0}\r\nTile labels: FOVs in range / total FOVs\r\n{BuildPlateAggregationNote()}",
            ThresholdCphChartKey => $"Values: {ThresholdCphValues.Count:N0}\r\nSource: {ThresholdSourceColumn}\r\nThreshold: {ThresholdDirectionSymbol} {ThresholdValue}\r\nSubset: {ThresholdPlotSubsetSummary}\r\nColor: {FirstNonBlank(GetThresholdCphPlotConfiguration().ColorColumn, "All data")}\r\n{BuildPlateAggregationNote()}",
            ThresholdBarsChartKey => $"Groups: {ThresholdGroupBars.Count:N0}\r\nSource: {ThresholdSourceColumn}\r\nSubset: {ThresholdPlotSubsetSummary}\r\nColor: {FirstNonBlank(GetThresholdCphPlotConfiguration().ColorColumn, "All data")}\r\n{BuildGroupedChartDisplayNote(ThresholdGroupBars.Count(bar => bar.TotalCells > 0))}\r\n{BuildPlateAggregationNote()}",
            ThresholdPlateChartKey => $"Well tiles: {ThresholdWells.Count:N0}\r\nSource: {ThresholdSourceColumn}\r\n{BuildPlateAggregationNote()}",
            DoseResponseCurveChartKey => $"Selected fit: {SelectedDoseResponseFit?.ResponseColumn ?? "none"}\r\nObserved dose levels: {SelectedDoseResponseObservedPoints.Count:N0}\r\nCurve points: {SelectedDoseResponseCurvePoints.Count:N0}",
            _ => "No chart details."
        });
        return builder.ToString();
    }

    /// <summary>
    /// Collects one slide for each figure key that has data. Threshold charts are skipped in this
    /// loop because AddThresholdSchemeDeckSlidesAsync adds them afterwards, so they appear once, at
    /// the end.
    /// </summary>
    private async Task<List<FigureDeckSlide>> BuildCurrentFigureDeckSlidesAsync()
    {
        List<FigureDeckSlide> slides = [];
        foreach (string chartKey in FigureDeckChartKeys.Where(chartKey => !IsThresholdChart(chartKey)))
        {
            // Charts whose data count is zero or negative are left out, so the deck holds no empty
            // figures.
            if (GetChartDataCount(chartKey) <= 0)
            {
                continue;
            }

            StatusMessage = $"Rendering figure slide: {GetChartTitle(chartKey)}...";
            // Yielding after each status update lets the slide name be shown before the next chart
            // is rendered.
            await Task.Yield();
            slides.Add(new FigureDeckSlide(GetChartTitle(chartKey), BuildPresentationChartSvg(chartKey)));
        }

        await AddThresholdSchemeDeckSlidesAsync(slides).ConfigureAwait(true);
        return slides;
    }
}
