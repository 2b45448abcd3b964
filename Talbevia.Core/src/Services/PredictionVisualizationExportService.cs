/*
 * Renders classification evaluation results as standalone SVG charts, CSV tables of the plotted
 * data and a JSON manifest, all written into one folder. Export uses the scope to choose which
 * chart groups to build, builds every file's content in memory, adds a manifest listing every
 * generated file name including its own, and then writes the files in that order. Each chart
 * starts with BeginSvg, draws its frame and gridlines through shared helpers that map data values
 * onto a fixed 1200×720 canvas, and closes with EndSvg. Request text is XML-escaped in the SVG and
 * quoted when needed in the CSV. Coordinates and data values are formatted with the invariant
 * culture.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Writes dependency-free publication-style SVG charts and the source data behind each chart.
/// Charts represent exactly the explicit export scope supplied by the caller.
/// </summary>
public sealed class PredictionVisualizationExportService
{
    /// <summary>
    /// Canvas size shared by the root element's size and viewBox and by every plot-area calculation
    /// below.
    /// </summary>
    private const int SvgWidth = 1200;
    private const int SvgHeight = 720;
    /// <summary>
    /// Passing false suppresses the byte order mark, so each file begins directly with its first
    /// character.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    /// <summary>
    /// Content for every file is built before anything is written, so an exception from a builder
    /// writes no file. A failed write part-way through can leave earlier files in place. Files with
    /// the same name are overwritten.
    /// </summary>
    public PredictionVisualizationExportResult Export(
        string outputFolder,
        PredictionVisualizationExportRequest request,
        PredictionVisualizationExportScope scope = PredictionVisualizationExportScope.All)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        ArgumentNullException.ThrowIfNull(request);

        // Does nothing if the folder already exists.
        Directory.CreateDirectory(outputFolder);
        var prefix = BuildPrefix(request);
        var generated = new List<(string FileName, string Content)>();
        // A scope that is neither All nor one of the three named groups builds no charts, and the
        // manifest is the only file produced.
        if (scope is PredictionVisualizationExportScope.All or PredictionVisualizationExportScope.Probability)
        {
            generated.Add((prefix + "_probability-density.svg", BuildProbabilitySvg(request, cumulative: false)));
            generated.Add((prefix + "_probability-cdf.svg", BuildProbabilitySvg(request, cumulative: true)));
            generated.Add((prefix + "_probability-data.csv", BuildProbabilityCsv(request.Visualizations)));
        }
        if (scope is PredictionVisualizationExportScope.All or PredictionVisualizationExportScope.Confusion)
        {
            generated.Add((prefix + "_confusion-counts.svg", BuildConfusionSvg(request, rowPercent: false)));
            generated.Add((prefix + "_confusion-row-percent.svg", BuildConfusionSvg(request, rowPercent: true)));
            generated.Add((prefix + "_confusion-data.csv", BuildConfusionCsv(request.ConfusionMatrix)));
        }
        if (scope is PredictionVisualizationExportScope.All or PredictionVisualizationExportScope.Calibration)
        {
            generated.Add((prefix + "_calibration.svg", BuildCalibrationSvg(request)));
            generated.Add((prefix + "_confidence-histogram.svg", BuildConfidenceHistogramSvg(request)));
            generated.Add((prefix + "_calibration-data.csv", BuildCalibrationCsv(request.Visualizations)));
        }
        // For example, scope Confusion gives prefix + "_confusion-export.json". All uses the fixed
        // "_visualizations-export.json" suffix.
        var manifestFileName = scope == PredictionVisualizationExportScope.All
            ? prefix + "_visualizations-export.json"
            : prefix + "_" + scope.ToString().ToLowerInvariant() + "-export.json";
        // The manifest's own name goes last in its file list so the list matches the complete
        // output set. It is collected before the manifest content exists because the manifest has
        // to contain it.
        var manifestFiles = generated
            .Select(output => output.FileName)
            .Append(manifestFileName)
            .ToArray();
        // Added last, so the manifest is also the last file written.
        generated.Add((manifestFileName, BuildManifestJson(request, scope, manifestFiles)));

        // Full paths, in the same order as the manifest's file list.
        var files = new List<string>(generated.Count);
        foreach (var output in generated)
        {
            var path = Path.Combine(outputFolder, output.FileName);
            File.WriteAllText(path, output.Content, Utf8WithoutBom);
            files.Add(path);
        }
        return new PredictionVisualizationExportResult { OutputFolder = outputFolder, Files = files };
    }

    /// <summary>
    /// Draws one line per probability series, using density or cumulative fraction. The legend
    /// holds six entries per row, and each extra row pushes the plot down 22 px. For example, 8
    /// series give 2 legend rows, top = 127 and height = 720 - 127 - 76 = 517. Width is always 1200
    /// - 92 - 36 = 1072.
    /// </summary>
    private static string BuildProbabilitySvg(PredictionVisualizationExportRequest request, bool cumulative)
    {
        var data = request.Visualizations;
        var legendRows = Math.Max(1, (int)Math.Ceiling(data.ProbabilitySeries.Count / 6d));
        var top = 105 + (legendRows - 1) * 22;
        const double left = 92;
        var width = SvgWidth - left - 36;
        var height = SvgHeight - top - 76;
        // The density axis is at least 1. With no bins, DefaultIfEmpty yields one null bin that
        // counts as 0, so the maximum falls back to 1 instead of failing.
        var maximum = cumulative
            ? 1d
            : Math.Max(1d, data.ProbabilitySeries.SelectMany(series => series.Bins).DefaultIfEmpty().Max(bin => bin?.Density ?? 0));
        var svg = BeginSvg(cumulative ? "Cumulative true-class probability" : "True-class probability density", BuildSubtitle(request));
        AppendPlotFrame(svg, left, top, width, height, "Probability assigned to actual class", cumulative ? "Cumulative fraction" : "Density");
        // Y tick labels use percent format for the cumulative chart and plain decimals for
        // density.
        AppendAxes(svg, left, top, width, height, 0, 1, maximum, cumulative ? "P0" : "0.##");
        for (var index = 0; index < data.ProbabilitySeries.Count; index++)
        {
            var series = data.ProbabilitySeries[index];
            var color = ClassificationChartPalette.GetHexColor(index);
            var points = string.Join(" ", series.Bins.Select(bin =>
            {
                var y = cumulative ? bin.CumulativeFraction : bin.Density;
                // X maps probability 0..1 across the plot. Y is inverted because SVG y grows
                // downward. Example: probability 0.5, density 2, maximum 4, top 127, height 517
                // gives x = 628 and y = 385.5.
                return FormattableString.Invariant($"{left + bin.Probability * width:0.##},{top + height - y / maximum * height:0.##}");
            }));
            svg.AppendLine($"<polyline points=\"{points}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"4\" stroke-linejoin=\"round\" stroke-linecap=\"round\"/>");
            // Legend slot by index. Index 7 lands in column 1 of row 1, at x = 256 and y = 102,
            // and uses the same palette color as its line.
            AppendLegendItem(svg, 72 + index % 6 * 184, 80 + index / 6 * 22, color, TrimLegendLabel(series.ActualClass));
        }
        return EndSvg(svg);
    }

    /// <summary>
    /// Draws an n×n grid with its top-left corner at (180, 150). Actual classes run down the rows
    /// and predicted classes across the columns. Cell size works out to 480/n, so the grid is 480
    /// px square; with 4 labels each cell is 120 px.
    /// </summary>
    private static string BuildConfusionSvg(PredictionVisualizationExportRequest request, bool rowPercent)
    {
        var matrix = request.ConfusionMatrix;
        var labels = matrix.ClassLabels.ToArray();
        // The floor of 1 prevents a division by zero when there are no labels. In that case the
        // loops below draw no cells.
        var labelCount = Math.Max(1, labels.Length);
        var cell = Math.Min(972d / labelCount, 480d / labelCount);
        var plotWidth = cell * labelCount;
        var plotHeight = cell * labelCount;
        // Per actual class, the sum over every predicted class. These totals are the row-percent
        // denominators.
        var rowTotals = labels.Select(actual => labels.Sum(predicted => matrix.GetCount(actual, predicted))).ToArray();
        // The largest single cell count, at least 1. It scales the counts chart, so its largest
        // cell gets full intensity.
        var maximumCount = Math.Max(1, matrix.Cells.DefaultIfEmpty().Max(item => item?.Count ?? 0));
        var svg = BeginSvg(rowPercent ? "Confusion matrix: row percent" : "Confusion matrix: counts", BuildSubtitle(request));
        svg.AppendLine(FormattableString.Invariant($"<text x=\"{180 + plotWidth / 2:0.##}\" y=\"118\" class=\"axis-title\" text-anchor=\"middle\">Predicted class</text>"));
        svg.AppendLine(FormattableString.Invariant($"<text x=\"28\" y=\"{150 + plotHeight / 2:0.##}\" class=\"axis-title\" text-anchor=\"middle\" transform=\"rotate(-90 28 {150 + plotHeight / 2:0.##})\">Actual class</text>"));
        for (var actualIndex = 0; actualIndex < labels.Length; actualIndex++)
        {
            var labelX = 180 + (actualIndex + 0.5) * cell;
            var labelY = 150 + (actualIndex + 0.5) * cell;
            svg.AppendLine(FormattableString.Invariant($"<text x=\"{labelX:0.##}\" y=\"{136:0.##}\" class=\"tick\" text-anchor=\"middle\">{Escape(labels[actualIndex])}</text>"));
            svg.AppendLine(FormattableString.Invariant($"<text x=\"{166:0.##}\" y=\"{labelY + 5:0.##}\" class=\"tick\" text-anchor=\"end\">{Escape(labels[actualIndex])}</text>"));
            for (var predictedIndex = 0; predictedIndex < labels.Length; predictedIndex++)
            {
                var count = matrix.GetCount(labels[actualIndex], labels[predictedIndex]);
                // An actual class with no rows gets 0 instead of NaN.
                var rowFraction = rowTotals[actualIndex] == 0 ? 0 : (double)count / rowTotals[actualIndex];
                var intensity = rowPercent ? rowFraction : (double)count / maximumCount;
                // Diagonal cells, which are correct predictions, blend toward teal. Off-diagonal
                // cells blend toward rose. Higher intensity gives a brighter color.
                var fill = actualIndex == predictedIndex
                    ? Blend("#12302C", "#2DD4BF", intensity)
                    : Blend("#302026", "#FB7185", intensity);
                var x = 180 + predictedIndex * cell;
                var y = 150 + actualIndex * cell;
                // Row percent shows one decimal of percent. Counts use group separators, for
                // example 12345 becomes "12,345".
                var label = rowPercent ? rowFraction.ToString("P1", CultureInfo.InvariantCulture) : count.ToString("N0", CultureInfo.InvariantCulture);
                svg.AppendLine(FormattableString.Invariant($"<rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{cell:0.##}\" height=\"{cell:0.##}\" fill=\"{fill}\" stroke=\"#566170\" stroke-width=\"1\"/>"));
                svg.AppendLine(FormattableString.Invariant($"<text x=\"{x + cell / 2:0.##}\" y=\"{y + cell / 2 + 7:0.##}\" class=\"cell-value\" text-anchor=\"middle\">{label}</text>"));
            }
        }
        return EndSvg(svg);
    }

    /// <summary>
    /// Plots observed accuracy against mean confidence for non-empty bins only. The dashed diagonal
    /// marks where the two are equal.
    /// </summary>
    private static string BuildCalibrationSvg(PredictionVisualizationExportRequest request)
    {
        const double left = 92, top = 105, width = 1072, height = 539;
        var reliableBins = request.Visualizations.CalibrationBins.Where(bin => bin.Count > 0).ToArray();
        var svg = BeginSvg("Calibration", BuildSubtitle(request));
        AppendPlotFrame(svg, left, top, width, height, "Mean predicted confidence", "Observed accuracy");
        AppendAxes(svg, left, top, width, height, 0, 1, 1, "P0");
        svg.AppendLine(FormattableString.Invariant($"<line x1=\"{left:0.##}\" y1=\"{top + height:0.##}\" x2=\"{left + width:0.##}\" y2=\"{top:0.##}\" stroke=\"#8995A5\" stroke-width=\"2\" stroke-dasharray=\"9 7\"/>"));
        var points = string.Join(" ", reliableBins.Select(bin => FormattableString.Invariant($"{left + bin.MeanConfidence * width:0.##},{top + height - bin.ObservedAccuracy * height:0.##}")));
        svg.AppendLine($"<polyline points=\"{points}\" fill=\"none\" stroke=\"#38BDF8\" stroke-width=\"4\" stroke-linejoin=\"round\"/>");
        foreach (var bin in reliableBins)
        {
            var x = left + bin.MeanConfidence * width;
            var y = top + height - bin.ObservedAccuracy * height;
            // Marker radius grows with the square root of the bin count and is capped. A count of
            // 49 gives 12, and any count of 121 or more gives 16.
            var radius = 5 + Math.Min(11, Math.Sqrt(bin.Count));
            svg.AppendLine(FormattableString.Invariant($"<circle cx=\"{x:0.##}\" cy=\"{y:0.##}\" r=\"{radius:0.##}\" fill=\"#38BDF8\" stroke=\"#E7EEF7\" stroke-width=\"2\"/>"));
        }
        return EndSvg(svg);
    }

    /// <summary>
    /// Draws one bar per calibration bin, all of equal width and placed by bin index rather than by
    /// the bin's bounds. Bar height is the bin's row fraction scaled to the largest fraction.
    /// </summary>
    private static string BuildConfidenceHistogramSvg(PredictionVisualizationExportRequest request)
    {
        const double left = 92, top = 105, width = 1072, height = 539;
        var bins = request.Visualizations.CalibrationBins;
        // The floor of 0.01 keeps the scale from being zero when every fraction is 0 or there are
        // no bins.
        var maximum = Math.Max(0.01, bins.DefaultIfEmpty().Max(bin => bin?.RowFraction ?? 0));
        // With 10 bins each slot is 107.2 px wide. The bar is drawn 4 px narrower, inset 2 px on
        // each side, so neighbouring bars do not touch.
        var barWidth = bins.Count == 0 ? width : width / bins.Count;
        var svg = BeginSvg("Confidence histogram", BuildSubtitle(request));
        AppendPlotFrame(svg, left, top, width, height, "Predicted confidence", "Fraction of rows");
        AppendAxes(svg, left, top, width, height, 0, 1, maximum, "P0");
        for (var index = 0; index < bins.Count; index++)
        {
            var barHeight = bins[index].RowFraction / maximum * height;
            svg.AppendLine(FormattableString.Invariant($"<rect x=\"{left + index * barWidth + 2:0.##}\" y=\"{top + height - barHeight:0.##}\" width=\"{Math.Max(1, barWidth - 4):0.##}\" height=\"{barHeight:0.##}\" fill=\"#2DD4BF\"/>"));
        }
        return EndSvg(svg);
    }

    /// <summary>
    /// One CRLF-terminated row per bin of each series. ClassRowCount repeats the series row count
    /// on every row of that series.
    /// </summary>
    private static string BuildProbabilityCsv(ClassificationVisualizationData data)
    {
        var csv = new StringBuilder("ActualClass,TrueClassProbabilityBinCenter,Density,CDF,Count,ClassRowCount\r\n");
        foreach (var series in data.ProbabilitySeries)
        {
            foreach (var bin in series.Bins)
            {
                csv.Append(Csv(series.ActualClass)).Append(',')
                    .Append(Number(bin.Probability)).Append(',')
                    .Append(Number(bin.Density)).Append(',')
                    .Append(Number(bin.CumulativeFraction)).Append(',')
                    .Append(bin.Count.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(series.RowCount.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            }
        }
        return csv.ToString();
    }

    /// <summary>
    /// Writes n² rows, one for each actual and predicted pair. RowPercent is a fraction from 0 to
    /// 1, not multiplied by 100, and is 0 for an actual class with no rows.
    /// </summary>
    private static string BuildConfusionCsv(ClassificationConfusionMatrix matrix)
    {
        var csv = new StringBuilder("ActualClass,PredictedClass,Count,RowPercent,ActualClassRowTotal\r\n");
        foreach (var actual in matrix.ClassLabels)
        {
            var rowTotal = matrix.ClassLabels.Sum(predicted => matrix.GetCount(actual, predicted));
            foreach (var predicted in matrix.ClassLabels)
            {
                var count = matrix.GetCount(actual, predicted);
                var rowPercent = rowTotal == 0 ? 0 : (double)count / rowTotal;
                csv.Append(Csv(actual)).Append(',')
                    .Append(Csv(predicted)).Append(',')
                    .Append(count.ToString(CultureInfo.InvariantCulture)).Append(',')
                    .Append(Number(rowPercent)).Append(',')
                    .Append(rowTotal.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            }
        }
        return csv.ToString();
    }

    /// <summary>
    /// Includes empty bins, which the calibration chart leaves out.
    /// </summary>
    private static string BuildCalibrationCsv(ClassificationVisualizationData data)
    {
        var csv = new StringBuilder("BinLower,BinUpper,MeanConfidence,ObservedAccuracy,Count,RowFraction\r\n");
        foreach (var bin in data.CalibrationBins)
        {
            csv.Append(Number(bin.LowerBound)).Append(',')
                .Append(Number(bin.UpperBound)).Append(',')
                .Append(Number(bin.MeanConfidence)).Append(',')
                .Append(Number(bin.ObservedAccuracy)).Append(',')
                .Append(bin.Count.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(Number(bin.RowFraction)).Append("\r\n");
        }
        return csv.ToString();
    }

    /// <summary>
    /// Web defaults give camelCase property names, such as "datasetName", and the output is
    /// indented. GeneratedUtc is taken at call time, so repeated exports differ in that field.
    /// </summary>
    private static string BuildManifestJson(
        PredictionVisualizationExportRequest request,
        PredictionVisualizationExportScope scope,
        IReadOnlyList<string> files)
        => JsonSerializer.Serialize(
            new
            {
                Version = 1,
                GeneratedUtc = DateTimeOffset.UtcNow,
                request.DatasetName,
                request.ModelName,
                request.ClassColumn,
                Scope = scope.ToString(),
                Source = request.Visualizations.Source.ToString(),
                RowCount = request.Visualizations.RowCount,
                request.Visualizations.ConfidenceMethod,
                Files = files
            },
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });

    /// <summary>
    /// Opens the root element and adds the stylesheet, background, title and subtitle. The returned
    /// builder is still open, so callers must finish it with EndSvg.
    /// </summary>
    private static StringBuilder BeginSvg(string title, string subtitle)
    {
        var svg = new StringBuilder();
        svg.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{SvgWidth}\" height=\"{SvgHeight}\" viewBox=\"0 0 {SvgWidth} {SvgHeight}\">");
        svg.AppendLine("<style>.title{font:700 28px Arial,sans-serif;fill:#F1F5F9}.subtitle{font:15px Arial,sans-serif;fill:#A8B3C3}.tick{font:14px Arial,sans-serif;fill:#CBD5E1}.axis-title{font:600 16px Arial,sans-serif;fill:#E2E8F0}.cell-value{font:700 18px Arial,sans-serif;fill:#F8FAFC}.legend{font:600 14px Arial,sans-serif;fill:#E2E8F0}</style>");
        svg.AppendLine($"<rect width=\"{SvgWidth}\" height=\"{SvgHeight}\" fill=\"#171C24\"/>");
        svg.AppendLine($"<text x=\"34\" y=\"42\" class=\"title\">{Escape(title)}</text>");
        svg.AppendLine($"<text x=\"34\" y=\"68\" class=\"subtitle\">{Escape(subtitle)}</text>");
        return svg;
    }

    private static string EndSvg(StringBuilder svg)
    {
        svg.AppendLine("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Plot background rectangle, an x-axis title 58 px below the plot, and a y-axis title rotated
    /// -90° at x = 25.
    /// </summary>
    private static void AppendPlotFrame(StringBuilder svg, double left, double top, double width, double height, string xLabel, string yLabel)
    {
        svg.AppendLine(FormattableString.Invariant($"<rect x=\"{left:0.##}\" y=\"{top:0.##}\" width=\"{width:0.##}\" height=\"{height:0.##}\" fill=\"#10151C\" stroke=\"#566170\"/>"));
        svg.AppendLine(FormattableString.Invariant($"<text x=\"{left + width / 2:0.##}\" y=\"{top + height + 58:0.##}\" class=\"axis-title\" text-anchor=\"middle\">{Escape(xLabel)}</text>"));
        svg.AppendLine(FormattableString.Invariant($"<text x=\"25\" y=\"{top + height / 2:0.##}\" class=\"axis-title\" text-anchor=\"middle\" transform=\"rotate(-90 25 {top + height / 2:0.##})\">{Escape(yLabel)}</text>"));
    }

    /// <summary>
    /// Six gridlines per axis at 20% steps. X tick labels use one decimal. Y tick labels are
    /// fractions of yMaximum in the given format; for example, a maximum of 2.5 with "0.##" gives
    /// 0, 0.5, 1, 1.5, 2 and 2.5.
    /// </summary>
    private static void AppendAxes(StringBuilder svg, double left, double top, double width, double height, double xMinimum, double xMaximum, double yMaximum, string yFormat)
    {
        for (var step = 0; step <= 5; step++)
        {
            var fraction = step / 5d;
            var x = left + fraction * width;
            var y = top + height - fraction * height;
            svg.AppendLine(FormattableString.Invariant($"<line x1=\"{x:0.##}\" y1=\"{top:0.##}\" x2=\"{x:0.##}\" y2=\"{top + height:0.##}\" stroke=\"#2C3542\"/>"));
            svg.AppendLine(FormattableString.Invariant($"<line x1=\"{left:0.##}\" y1=\"{y:0.##}\" x2=\"{left + width:0.##}\" y2=\"{y:0.##}\" stroke=\"#2C3542\"/>"));
            svg.AppendLine(FormattableString.Invariant($"<text x=\"{x:0.##}\" y=\"{top + height + 25:0.##}\" class=\"tick\" text-anchor=\"middle\">{(xMinimum + (xMaximum - xMinimum) * fraction).ToString("0.0", CultureInfo.InvariantCulture)}</text>"));
            svg.AppendLine(FormattableString.Invariant($"<text x=\"{left - 12:0.##}\" y=\"{y + 5:0.##}\" class=\"tick\" text-anchor=\"end\">{(yMaximum * fraction).ToString(yFormat, CultureInfo.InvariantCulture)}</text>"));
        }
    }

    private static void AppendLegendItem(StringBuilder svg, double x, double y, string color, string label)
    {
        svg.AppendLine(FormattableString.Invariant($"<line x1=\"{x:0.##}\" y1=\"{y:0.##}\" x2=\"{x + 28:0.##}\" y2=\"{y:0.##}\" stroke=\"{color}\" stroke-width=\"5\"/>"));
        svg.AppendLine(FormattableString.Invariant($"<text x=\"{x + 36:0.##}\" y=\"{y + 5:0.##}\" class=\"legend\">{Escape(label)}</text>"));
    }

    /// <summary>
    /// Source values other than the two named ones fall back to "unspecified evaluation rows". The
    /// N0 row count here uses the current culture.
    /// </summary>
    private static string BuildSubtitle(PredictionVisualizationExportRequest request)
    {
        var source = request.Visualizations.Source switch
        {
            ClassificationVisualizationSource.HeldOutValidation => "held-out validation",
            ClassificationVisualizationSource.CurrentDataset => "current labeled dataset",
            _ => "unspecified evaluation rows"
        };
        return $"{request.DatasetName} | {request.ModelName} | {source} | n={request.Visualizations.RowCount:N0}";
    }

    /// <summary>
    /// Collapses each run of whitespace, hyphens, underscores or characters invalid in file names
    /// into a single underscore. For example, "Iris data" and "Random-Forest" give
    /// "Iris_data_Random_Forest_prediction".
    /// </summary>
    private static string BuildPrefix(PredictionVisualizationExportRequest request)
    {
        var rootName = request.DatasetName + "_" + request.ModelName + "_prediction";
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(rootName.Length);
        var previousSeparator = false;
        foreach (var character in rootName)
        {
            if (char.IsWhiteSpace(character) || character is '-' or '_' || Array.IndexOf(invalidCharacters, character) >= 0)
            {
                // The length check stops a separator at the start from producing a leading
                // underscore.
                if (!previousSeparator && builder.Length > 0)
                    builder.Append('_');
                previousSeparator = true;
            }
            else
            {
                builder.Append(character);
                previousSeparator = false;
            }
        }
        // Removes a trailing underscore left by separators at the end.
        var value = builder.ToString().Trim('_');
        return value is { Length: > 0 } ? value : "Talbevia_prediction";
    }

    /// <summary>
    /// Writes up to 17 fractional digits with no exponent and drops trailing zeros, so 0.25 becomes
    /// "0.25" and 1 becomes "1".
    /// </summary>
    private static string Number(double value) => value.ToString("0.#################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fields containing a comma, quote, CR or LF are wrapped in quotes, and any inner quotes are
    /// doubled. For example, a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// The ampersand is replaced first so that the entities added by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string Escape(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&apos;", StringComparison.Ordinal);

    /// <summary>
    /// Labels over 18 characters keep their first 15 characters plus "...", so no legend label
    /// exceeds 18 characters.
    /// </summary>
    private static string TrimLegendLabel(string value)
        => value.Length <= 18 ? value : value[..15] + "...";

    /// <summary>
    /// Expects "#RRGGBB" input and interpolates each channel linearly. For example, a fraction of
    /// 0.5 between #12302C and #2DD4BF gives #208276. Clamping keeps out-of-range fractions at the
    /// end colors.
    /// </summary>
    private static string Blend(string lowHex, string highHex, double fraction)
    {
        fraction = Math.Clamp(fraction, 0, 1);
        var low = Convert.ToInt32(lowHex[1..], 16);
        var high = Convert.ToInt32(highHex[1..], 16);
        var red = BlendChannel(low >> 16 & 255, high >> 16 & 255, fraction);
        var green = BlendChannel(low >> 8 & 255, high >> 8 & 255, fraction);
        var blue = BlendChannel(low & 255, high & 255, fraction);
        return $"#{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>
    /// AwayFromZero rounds halves up for these non-negative channel values, so 31.5 becomes 32.
    /// </summary>
    private static int BlendChannel(int low, int high, double fraction)
        => (int)Math.Round(low + (high - low) * fraction, MidpointRounding.AwayFromZero);
}
