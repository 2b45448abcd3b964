/*
 * Builds the export output for the main window's charts: figure-deck slides for the threshold
 * charts, CSV and SVG/BMP renderings of the selected dose-response fit, and CSV/SVG exports of
 * threshold results. Threshold slides are made by setting SelectedThresholdScheme to each scheme
 * in turn, rendering every threshold chart that has data, and then putting back the scheme that
 * was selected on entry. The dose-response SVG and BMP both draw from
 * BuildDoseResponsePlotExportData, which sets a log10 dose range and a padded response range, and
 * both coordinate mappers read that same range. CSV builders write numbers in the invariant
 * culture and pass text fields through Csv, while SVG text goes through Xml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Adds threshold slides in one of two modes. If no scheme has a non-blank SourceColumn, or no
    /// sample table has been loaded, each threshold chart is rendered once in its current state.
    /// Otherwise one slide is added per usable scheme per threshold chart. In both modes a chart
    /// whose GetChartDataCount is zero or less is skipped, so an empty plot never becomes a slide.
    /// </summary>
    private async System.Threading.Tasks.Task AddThresholdSchemeDeckSlidesAsync(ICollection<FigureDeckSlide> slides)
    {
        var schemes = ThresholdSchemes
            .Where(scheme => !string.IsNullOrWhiteSpace(scheme.SourceColumn))
            .ToArray();
        if (schemes.Length == 0 || _lastSampleTable is null)
        {
            foreach (var chartKey in FigureDeckChartKeys.Where(IsThresholdChart))
            {
                if (GetChartDataCount(chartKey) <= 0)
                {
                    continue;
                }

                StatusMessage = $"Rendering figure slide: {GetChartTitle(chartKey)}...";
                // Yielding hands control back to the caller before the synchronous SVG build, so
                // the status message just set can be shown first.
                await System.Threading.Tasks.Task.Yield();
                slides.Add(new FigureDeckSlide(GetChartTitle(chartKey), BuildPresentationChartSvg(chartKey)));
            }

            return;
        }

        // Each scheme is made the selected one before its charts are counted and rendered. The
        // finally block restores the scheme that was selected on entry, even if rendering throws
        // partway through.
        var originalScheme = SelectedThresholdScheme;
        try
        {
            foreach (var scheme in schemes)
            {
                SelectedThresholdScheme = scheme;
                foreach (var chartKey in FigureDeckChartKeys.Where(IsThresholdChart))
                {
                    if (GetChartDataCount(chartKey) <= 0)
                    {
                        continue;
                    }

                    // The title suffix is the scheme name, then its wavelength, and finally the
                    // literal "Threshold", whichever FirstNonBlank picks. This keeps apart the
                    // slides that share one chart title across schemes.
                    var title = $"{GetChartTitle(chartKey)} - {FirstNonBlank(scheme.Name, scheme.Wavelength, "Threshold")}";
                    StatusMessage = $"Rendering figure slide: {title}...";
                    await System.Threading.Tasks.Task.Yield();
                    slides.Add(new FigureDeckSlide(title, BuildPresentationChartSvg(chartKey)));
                }
            }
        }
        finally
        {
            SelectedThresholdScheme = originalScheme;
        }
    }

    /// <summary>
    /// Matches case-insensitively against the three threshold chart keys; any other key, including
    /// null, gives false.
    /// </summary>
    private static bool IsThresholdChart(string chartKey) =>
        string.Equals(chartKey, ThresholdCphChartKey, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(chartKey, ThresholdBarsChartKey, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(chartKey, ThresholdPlateChartKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns how many items a chart would draw, and zero tells callers to skip the chart. Group
    /// bars, population bars and threshold wells count only entries with TotalCells above zero. The
    /// CPH count adds the single-series values to every value in every series, and dose-response
    /// adds observed to curve points. The switch matches keys by exact ordinal comparison, unlike
    /// IsThresholdChart, and any unmatched key gives 0.
    /// </summary>
    private int GetChartDataCount(string chartKey) =>
        chartKey switch
        {
            HealthScatterChartKey => GatePlotPoints.Count,
            HealthGateScatterChartKey => HealthGateStepPlotPoints.Count,
            PopulationScatterChartKey => PopulationPlotPoints.Count,
            PopulationFractionsChartKey => PopulationClassBars.Count(bar => bar.TotalCells > 0),
            DensityDistributionChartKey => GetDensityDistributionChartValues().Count,
            DensityBarsChartKey => DensityGroupBars.Count(bar => bar.TotalCells > 0),
            DensityHeatmapChartKey => DensityWells.Count,
            ThresholdCphChartKey => ThresholdCphValues.Count + ThresholdCphSeries.Sum(series => series.Values.Count),
            ThresholdBarsChartKey => ThresholdGroupBars.Count(bar => bar.TotalCells > 0),
            ThresholdPlateChartKey => ThresholdWells.Count(well => well.TotalCells > 0),
            DoseResponseCurveChartKey => SelectedDoseResponseObservedPoints.Count + SelectedDoseResponseCurvePoints.Count,
            _ => 0
        };

    /// <summary>
    /// Every substring matched by SvgHexColorPattern is replaced by its theme-adjusted colour, and
    /// the rest of the SVG text is left as it is.
    /// </summary>
    private static string ConvertSvgToPresentationTheme(string svg) =>
        SvgHexColorPattern.Replace(
            svg,
            match => ToPresentationThemeColor(match.Value));

    /// <summary>
    /// An explicit override wins. Otherwise the colour's luminance is taken with the Rec. 709
    /// weights; a colour at or below 118 is kept, only re-emitted through ToHex, and a brighter one
    /// is scaled so its luminance becomes 118. For example, #FFFFFF has luminance 255, so scale ≈
    /// 0.4627 and each channel becomes 118 (#767676). Because the scale is below 1 in that branch,
    /// no channel can exceed 255 before the byte cast.
    /// </summary>
    private static string ToPresentationThemeColor(string hex)
    {
        if (PresentationThemeColorOverrides.TryGetValue(hex, out var overrideColor))
        {
            return overrideColor;
        }

        try
        {
            var color = global::Avalonia.Media.Color.Parse(hex);
            var luminance = (0.2126 * color.R) + (0.7152 * color.G) + (0.0722 * color.B);
            if (luminance <= 118)
            {
                return ToHex(color);
            }

            var scale = 118.0 / luminance;
            return ToHex(global::Avalonia.Media.Color.FromRgb(
                (byte)Math.Round(color.R * scale),
                (byte)Math.Round(color.G * scale),
                (byte)Math.Round(color.B * scale)));
        }
        catch (FormatException)
        {
            // Text that Color.Parse rejects is returned unchanged, so an odd match never breaks
            // the export.
            return hex;
        }
    }

    /// <summary>
    /// The counts use N0 with the current culture, so 1500 groups shows as "1,500" under an English
    /// culture. The second message marks that the chart is cut to GroupedChartDisplayLimit groups
    /// while the CSV holds all of them.
    /// </summary>
    private static string BuildGroupedChartDisplayNote(int totalGroups)
    {
        return totalGroups <= GroupedChartDisplayLimit
            ? $"Showing {totalGroups:N0} group(s)."
            : $"Showing first {GroupedChartDisplayLimit:N0} of {totalGroups:N0} groups; CSV includes all groups.";
    }

    /// <summary>
    /// Each row has ten columns. Observed rows fill Dose, MeanResponse and Count and leave
    /// PredictedResponse empty; Curve rows fill Dose and PredictedResponse and leave MeanResponse
    /// and Count empty. The fit columns are repeated on every row, and ResponseColumn is empty when
    /// no fit is selected.
    /// </summary>
    private string BuildDoseResponseCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Kind,ResponseColumn,Dose,MeanResponse,PredictedResponse,Count,Model,EC50,HillSlope,RSquared");
        var responseColumn = SelectedDoseResponseFit?.ResponseColumn ?? string.Empty;

        foreach (var observed in SelectedDoseResponseObservedPoints)
        {
            builder.Append("Observed,");
            builder.Append(Csv(responseColumn));
            builder.Append(',');
            builder.Append(observed.Dose.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            builder.Append(observed.MeanResponse.ToString(CultureInfo.InvariantCulture));
            // The double comma leaves PredictedResponse empty for an observed point.
            builder.Append(",,");
            builder.Append(observed.Count.ToString(CultureInfo.InvariantCulture));
            AppendDoseResponseFitColumns(builder);
        }

        foreach (var curvePoint in SelectedDoseResponseCurvePoints)
        {
            builder.Append("Curve,");
            builder.Append(Csv(responseColumn));
            builder.Append(',');
            builder.Append(curvePoint.Dose.ToString(CultureInfo.InvariantCulture));
            // The empty field here is MeanResponse. The comma after the prediction, together with
            // the leading comma added by AppendDoseResponseFitColumns, leaves Count empty.
            builder.Append(",,");
            builder.Append(curvePoint.PredictedResponse.ToString(CultureInfo.InvariantCulture));
            builder.Append(',');
            AppendDoseResponseFitColumns(builder);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes the last four columns and ends the row. Model is the fit's model name, or its Status
    /// when there is no model, or empty when no fit exists. EC50, HillSlope and RSquared are blank
    /// when missing or not finite.
    /// </summary>
    private void AppendDoseResponseFitColumns(StringBuilder builder)
    {
        var fit = SelectedDoseResponseFit?.Result;
        builder.Append(',');
        builder.Append(Csv(fit?.Model?.ToString() ?? fit?.Status.ToString() ?? string.Empty));
        builder.Append(',');
        builder.Append(FormatNullableExport(fit?.EC50));
        builder.Append(',');
        builder.Append(FormatNullableExport(fit?.HillSlope));
        builder.Append(',');
        builder.AppendLine(FormatNullableExport(fit?.RSquared));
    }

    /// <summary>
    /// Draws a fixed 1200×720 dark figure with a 1060×520 plot area at (85,95). With no plottable
    /// data it writes a centred prompt at (615,355) and closes the SVG. Otherwise the fitted curve
    /// is drawn as straight segments between dose-sorted neighbours, then the observed means are
    /// drawn as circles so they sit on top of the curve.
    /// </summary>
    private string BuildDoseResponseSvg()
    {
        var builder = new StringBuilder();
        builder.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1200\" height=\"720\" viewBox=\"0 0 1200 720\">");
        builder.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        builder.AppendLine($"<text x=\"32\" y=\"38\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">{Xml(GetChartTitle(DoseResponseCurveChartKey))}</text>");
        builder.AppendLine($"<text x=\"32\" y=\"62\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">{Xml(SelectedDoseResponseDetail)}</text>");
        var plot = BuildDoseResponsePlotExportData();
        var rect = new SvgRect(85, 95, 1060, 520);
        DrawSvgPlotFrame(
            builder,
            rect,
            FirstNonBlank(DoseResponseDoseColumn, "Dose"),
            SelectedDoseResponseYAxisLabel,
            plot.XMinimum,
            plot.XMaximum,
            plot.YMinimum,
            plot.YMaximum,
            false,
            false);

        if (!plot.HasData)
        {
            builder.AppendLine(FormattableString.Invariant($"<text x=\"{rect.Left + rect.Width / 2:0.##}\" y=\"{rect.Top + rect.Height / 2:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"18\" text-anchor=\"middle\">Run dose-response fitting to preview a curve.</text>"));
            builder.AppendLine("</svg>");
            return builder.ToString();
        }

        // Starting at 1 pairs each point with the one before it. A curve with zero or one point
        // draws no segments.
        for (var index = 1; index < plot.Curve.Count; index++)
        {
            var previous = ToDoseResponseSvgPoint(plot.Curve[index - 1].Dose, plot.Curve[index - 1].PredictedResponse, rect, plot);
            var current = ToDoseResponseSvgPoint(plot.Curve[index].Dose, plot.Curve[index].PredictedResponse, rect, plot);
            builder.AppendLine(FormattableString.Invariant($"<line x1=\"{previous.X:0.##}\" y1=\"{previous.Y:0.##}\" x2=\"{current.X:0.##}\" y2=\"{current.Y:0.##}\" stroke=\"#62C7B4\" stroke-width=\"3\"/>"));
        }

        foreach (var observed in plot.Observed)
        {
            var point = ToDoseResponseSvgPoint(observed.Dose, observed.MeanResponse, rect, plot);
            builder.AppendLine(FormattableString.Invariant($"<circle cx=\"{point.X:0.##}\" cy=\"{point.Y:0.##}\" r=\"6\" fill=\"#E3B84F\"/>"));
        }

        builder.AppendLine("</svg>");
        return builder.ToString();
    }

    /// <summary>
    /// Pixel counterpart of the SVG export, with the same canvas size, plot area, colours and
    /// drawing order. It has no title, axis labels or empty-data prompt, so with no data it returns
    /// only the framed blank plot.
    /// </summary>
    private BmpCanvas BuildDoseResponseBmp()
    {
        var canvas = new BmpCanvas(1200, 720, global::Avalonia.Media.Color.Parse("#1F252B"));
        var rect = new PixelRect(85, 95, 1060, 520);
        canvas.DrawRectangle(rect, global::Avalonia.Media.Color.Parse("#303942"));
        canvas.DrawRectangleOutline(rect, global::Avalonia.Media.Color.Parse("#D6DCE3"));

        var plot = BuildDoseResponsePlotExportData();
        if (!plot.HasData)
        {
            return canvas;
        }

        for (var index = 1; index < plot.Curve.Count; index++)
        {
            var previous = ToDoseResponsePixelPoint(plot.Curve[index - 1].Dose, plot.Curve[index - 1].PredictedResponse, rect, plot);
            var current = ToDoseResponsePixelPoint(plot.Curve[index].Dose, plot.Curve[index].PredictedResponse, rect, plot);
            canvas.DrawLine(previous.X, previous.Y, current.X, current.Y, global::Avalonia.Media.Color.Parse("#62C7B4"));
        }

        foreach (var observed in plot.Observed)
        {
            var point = ToDoseResponsePixelPoint(observed.Dose, observed.MeanResponse, rect, plot);
            canvas.DrawCircle(point.X, point.Y, 4, global::Avalonia.Media.Color.Parse("#E3B84F"));
        }

        return canvas;
    }

    /// <summary>
    /// Points with dose ≤ 0 are dropped because log10 is undefined there, and non-finite responses
    /// are dropped. Sorting by dose makes the curve segments run left to right. The x range is in
    /// log10 units, widened by one decade if all doses are equal. The y range is widened by 1 if
    /// flat, then padded 8% each side; responses 10 to 60 give pad 4 and a range of 6 to 64.
    /// </summary>
    private DoseResponsePlotExportData BuildDoseResponsePlotExportData()
    {
        var observed = SelectedDoseResponseObservedPoints
            .Where(point => point.Dose > 0 && double.IsFinite(point.MeanResponse))
            .OrderBy(point => point.Dose)
            .ToArray();
        var curve = SelectedDoseResponseCurvePoints
            .Where(point => point.Dose > 0 && double.IsFinite(point.PredictedResponse))
            .OrderBy(point => point.Dose)
            .ToArray();
        if (observed.Length == 0 && curve.Length == 0)
        {
            return DoseResponsePlotExportData.Empty;
        }

        var xValues = observed.Select(point => point.Dose).Concat(curve.Select(point => point.Dose)).ToArray();
        var yValues = observed.Select(point => point.MeanResponse)
            .Concat(curve.Select(point => point.PredictedResponse))
            .ToArray();
        var xMinimum = Math.Log10(xValues.Min());
        var xMaximum = Math.Log10(xValues.Max());
        if (Math.Abs(xMaximum - xMinimum) < 1e-12)
        {
            xMaximum = xMinimum + 1.0;
        }

        var yMinimumRaw = yValues.Min();
        var yMaximumRaw = yValues.Max();
        if (Math.Abs(yMaximumRaw - yMinimumRaw) < 1e-12)
        {
            yMaximumRaw = yMinimumRaw + 1.0;
        }

        var pad = (yMaximumRaw - yMinimumRaw) * 0.08;
        return new DoseResponsePlotExportData(observed, curve, xMinimum, xMaximum, yMinimumRaw - pad, yMaximumRaw + pad);
    }

    /// <summary>
    /// Maps log10 dose linearly across the rect and inverts y, because SVG y grows downward, so a
    /// response equal to YMinimum lands on rect.Bottom. With XMinimum 0, XMaximum 2 and the 85/1060
    /// rect, dose 10 gives log 1 and x = 85 + 530 = 615. The ranges are never zero-width when
    /// HasData is true, so the division is defined.
    /// </summary>
    private static ChartPoint ToDoseResponseSvgPoint(double dose, double response, SvgRect rect, DoseResponsePlotExportData plot)
    {
        var xValue = Math.Log10(dose);
        return new ChartPoint(
            rect.Left + ((xValue - plot.XMinimum) / (plot.XMaximum - plot.XMinimum) * rect.Width),
            rect.Bottom - ((response - plot.YMinimum) / (plot.YMaximum - plot.YMinimum) * rect.Height));
    }

    /// <summary>
    /// Same mapping as the SVG version, but each offset is rounded to a whole pixel before it is
    /// added to the rect edge.
    /// </summary>
    private static PixelPointExport ToDoseResponsePixelPoint(double dose, double response, PixelRect rect, DoseResponsePlotExportData plot)
    {
        var xValue = Math.Log10(dose);
        return new PixelPointExport(
            rect.Left + (int)Math.Round((xValue - plot.XMinimum) / (plot.XMaximum - plot.XMinimum) * rect.Width),
            rect.Bottom - (int)Math.Round((response - plot.YMinimum) / (plot.YMaximum - plot.YMinimum) * rect.Height));
    }

    /// <summary>
    /// G17 writes enough digits to round-trip a double. Null, NaN and infinities become an empty
    /// CSV field instead of text such as "NaN".
    /// </summary>
    private static string FormatNullableExport(double? value) =>
        value is { } number && double.IsFinite(number)
            ? number.ToString("G17", CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// Writes one row per value in each CPH series and repeats the current threshold value,
    /// direction, source column and scope on every row. A series with no values writes no rows.
    /// </summary>
    private string BuildThresholdCphCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Graph,Series,Value,Threshold,Direction,SourceColumn,Scope");
        foreach (var series in ThresholdCphSeries)
        {
            foreach (var value in series.Values)
            {
                builder.Append("Threshold CPH,");
                builder.Append(Csv(series.Name));
                builder.Append(',');
                builder.Append(value.ToString(CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(ThresholdValueNumber.ToString(CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(Csv(ThresholdDirectionSymbol));
                builder.Append(',');
                builder.Append(Csv(ThresholdSourceColumn));
                builder.Append(',');
                builder.AppendLine(Csv(AnalysisCellScopeLabel));
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Every group bar is written, including bars with TotalCells of zero, which the bar chart
    /// count leaves out.
    /// </summary>
    private string BuildThresholdBarsCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Group,TotalCells,PositiveCells,PositiveFraction,Threshold,Direction,SourceColumn,Scope");
        foreach (var bar in ThresholdGroupBars)
        {
            builder.Append(Csv(bar.Name));
            builder.Append(',');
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

        return builder.ToString();
    }

    /// <summary>
    /// Wells with no cells are left out, which matches the wells that GetChartDataCount counts for
    /// the plate chart.
    /// </summary>
    private string BuildThresholdPlateCsv()
    {
        var builder = new StringBuilder();
        builder.AppendLine("Well,TotalCells,PositiveCells,PositiveFraction,Threshold,Direction,SourceColumn,Scope");
        foreach (var well in ThresholdWells.Where(well => well.TotalCells > 0))
        {
            builder.Append(Csv(well.Well));
            builder.Append(',');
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
    /// Plots cumulative CPH curves of the transformed threshold values on a 0–1 y axis. The x range
    /// spans all series values plus 4% padding and defaults to 0–1 when there are none. For values
    /// 2 to 12 the pad is 0.4, giving 1.6 to 12.4, and a threshold of 7 puts the marker at 70 +
    /// (5.4/10.8)×1080 = 610.
    /// </summary>
    private string BuildThresholdCphSvg()
    {
        var rect = new SvgRect(70, 100, 1080, 500);
        var builder = new StringBuilder();
        builder.AppendLine("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1200\" height=\"720\" viewBox=\"0 0 1200 720\">");
        builder.AppendLine("<rect width=\"1200\" height=\"720\" fill=\"#1F252B\"/>");
        builder.AppendLine($"<text x=\"32\" y=\"42\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"22\">Threshold CPH: {Xml(FirstNonBlank(SelectedThresholdScheme?.Name, MarkerName, "Marker"))}</text>");
        builder.AppendLine($"<text x=\"32\" y=\"66\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"13\">{Xml(ThresholdSourceColumn)} | {Xml(ThresholdDirectionSymbol)} {Xml(ThresholdValue)} | {Xml(AnalysisCellScopeLabel)}</text>");

        var rendered = BuildTransformedThresholdSeries().ToArray();
        var allValues = rendered.SelectMany(series => series.Values).ToArray();
        var xMinimum = 0.0;
        var xMaximum = 1.0;
        if (allValues.Length > 0)
        {
            xMinimum = allValues.Min();
            xMaximum = allValues.Max();
            // double.Epsilon is the smallest positive double, so only exactly equal minimum and
            // maximum values are widened by 1.
            if (Math.Abs(xMaximum - xMinimum) < double.Epsilon)
            {
                xMaximum = xMinimum + 1.0;
            }

            var pad = (xMaximum - xMinimum) * 0.04;
            xMinimum -= pad;
            xMaximum += pad;
        }

        DrawSvgPlotFrame(builder, rect, ThresholdAxisLabel, "Cumulative cells", xMinimum, xMaximum, 0, 1, false, true);

        if (allValues.Length > 0)
        {
            foreach (var series in rendered)
            {
                var path = BuildSvgCphPath(series.Values, rect, xMinimum, xMaximum);
                // Series for which BuildSvgCphPath returns a blank path are skipped, so no empty
                // path element is written.
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                builder.AppendLine($"<path d=\"{path}\" fill=\"none\" stroke=\"{ToHex(series.Color)}\" stroke-width=\"2\"/>");
            }

            var legendY = rect.Top + 20;
            // The legend lists at most the first five series, stacked 15 units apart near the
            // top-right corner. Further series are still drawn but have no legend entry.
            foreach (var series in rendered.Take(5))
            {
                var legendX = rect.Right - 150;
                builder.AppendLine(FormattableString.Invariant($"<rect x=\"{legendX:0.##}\" y=\"{legendY - 9:0.##}\" width=\"10\" height=\"10\" fill=\"{ToHex(series.Color)}\"/>"));
                builder.AppendLine(FormattableString.Invariant($"<text x=\"{legendX + 15:0.##}\" y=\"{legendY:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"10\">{Xml(series.Name)}</text>"));
                legendY += 15;
            }

            // The threshold marker uses the same transform as the series values. It is drawn only
            // when that transform succeeds, so it lines up with the plotted curves.
            if (TryTransformThresholdValue(ThresholdValueNumber, out var transformedThreshold))
            {
                var markerX = rect.Left + (transformedThreshold - xMinimum) / (xMaximum - xMinimum) * rect.Width;
                builder.AppendLine(FormattableString.Invariant($"<line x1=\"{markerX:0.##}\" y1=\"{rect.Top}\" x2=\"{markerX:0.##}\" y2=\"{rect.Bottom}\" stroke=\"#E3B84F\" stroke-width=\"2\"/>"));
                builder.AppendLine(FormattableString.Invariant($"<text x=\"{markerX + 4:0.##}\" y=\"{rect.Top + 18:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"11\">{Xml(ThresholdValue)}</text>"));
            }
        }

        builder.AppendLine("</svg>");
        return builder.ToString();
    }
}
