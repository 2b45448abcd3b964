/*
 * Holds static and instance helpers that turn threshold values into plotted curves and format text
 * for the view model's displays and exports. Threshold series are filtered, optionally moved to
 * log10 space and sorted, and then drawn as falling cumulative curves: the SVG drawing builds a
 * path string and the BMP drawing joins line segments on a canvas. Both read value rank as the y
 * position, so they depend on the sorted order that BuildTransformedThresholdSeries produces. The
 * other helpers format numbers with invariant culture, escape CSV and XML text, read table rows,
 * infer plate layouts, parse command-line paths and build manifest and version summary strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Collections;
using Avalonia.Media;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core;
using Talbevia.Core.Models;
using Velopack;
using Avalonia;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// This is a lazy iterator, so it reads the current series and log setting when it is
    /// enumerated. If every named series is empty, it builds one "All" series from
    /// ThresholdCphValues. Each series' values are transformed, and those that fail the transform
    /// are dropped. The rest are sorted ascending because the curve drawers treat an index as a
    /// rank.
    /// </summary>
    private IEnumerable<RenderedThresholdSeries> BuildTransformedThresholdSeries()
    {
        var series = ThresholdCphSeries.Where(series => series.Values.Count > 0).ToArray();
        if (series.Length == 0 && ThresholdCphValues.Count > 0)
        {
            series =
            [
                new ThresholdCphSeriesViewModel("All", ThresholdCphValues.ToArray(), Color.Parse("#62C7B4"))
            ];
        }

        foreach (var item in series)
        {
            // NaN marks a value that TryTransformThresholdValue rejected, so the Where that
            // follows can remove it.
            var values = item.Values
                .Select(value => TryTransformThresholdValue(value, out var transformed) ? transformed : double.NaN)
                .Where(value => !double.IsNaN(value))
                .OrderBy(value => value)
                .ToArray();
            // A series whose values were all rejected yields nothing, so callers never get an
            // empty rendered series.
            if (values.Length > 0)
            {
                yield return new RenderedThresholdSeries(item.Name, values, item.Color);
            }
        }
    }

    /// <summary>
    /// With log10 off, any finite value passes through unchanged. With log10 on, only positive
    /// finite values pass, so 100 becomes 2 while 0 or -5 is rejected.
    /// </summary>
    private bool TryTransformThresholdValue(double value, out double transformed)
    {
        // The out value is assigned before any return so that every path leaves it set.
        transformed = value;
        if (!ThresholdUseLog10)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
        {
            return false;
        }

        transformed = Math.Log10(value);
        return true;
    }

    /// <summary>
    /// Expects values sorted ascending. The point at index i has y = (n - i) / n, the share of
    /// values from that rank upward, so the curve starts at 1 and falls. The step thins the output
    /// to about 800 points: 4000 values give step 5 and indices 0, 5, …, 3995, while fewer than
    /// 1600 values give step 1.
    /// </summary>
    private static string BuildSvgCphPath(IReadOnlyList<double> values, SvgRect rect, double xMinimum, double xMaximum)
    {
        if (values.Count == 0)
        {
            return string.Empty;
        }

        var step = Math.Max(1, values.Count / 800);
        var builder = new StringBuilder();
        for (var index = 0; index < values.Count; index += step)
        {
            AppendSvgCphPoint(builder, values[index], (values.Count - index) / (double)values.Count, rect, xMinimum, xMaximum);
        }

        // This closing point at the largest value with y = 1/n makes the curve end at the maximum
        // even when the step skipped it. With step 1 it repeats the last loop point.
        AppendSvgCphPoint(builder, values[^1], 1d / values.Count, rect, xMinimum, xMaximum);
        return builder.ToString();
    }

    /// <summary>
    /// Maps a data x linearly into rect and a fraction y from the bottom edge upward, since SVG y
    /// grows downward. The first point becomes a move command only while the builder is still
    /// empty, so the builder must hold nothing but this path.
    /// </summary>
    private static void AppendSvgCphPoint(StringBuilder builder, double x, double y, SvgRect rect, double xMinimum, double xMaximum)
    {
        var px = rect.Left + ((x - xMinimum) / (xMaximum - xMinimum) * rect.Width);
        var py = rect.Bottom - (y * rect.Height);
        builder.Append(builder.Length == 0 ? "M " : " L ");
        // Invariant "0.##" keeps a dot separator and at most two decimals in every culture, so
        // 12.345 becomes "12.35".
        builder.Append(px.ToString("0.##", CultureInfo.InvariantCulture));
        builder.Append(' ');
        builder.Append(py.ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Uses the same rank-based y and 800-point thinning as BuildSvgCphPath, but it joins
    /// consecutive sampled points with lines. It adds no closing point, so with a step above 1 the
    /// line ends at the last sampled index.
    /// </summary>
    private static void DrawBmpCphCurve(BmpCanvas canvas, IReadOnlyList<double> values, PixelRect rect, double xMinimum, double xMaximum, Color color)
    {
        if (values.Count == 0)
        {
            return;
        }

        var step = Math.Max(1, values.Count / 800);
        Point? previous = null;
        for (var index = 0; index < values.Count; index += step)
        {
            var point = ToBmpCphPoint(values[index], (values.Count - index) / (double)values.Count, rect, xMinimum, xMaximum);
            if (previous != null)
            {
                var value = previous.GetValueOrDefault();
                // Casting to int truncates toward zero, so 10.9 draws at pixel 10.
                canvas.DrawLine((int)value.X, (int)value.Y, (int)point.X, (int)point.Y, color);
            }

            previous = point;
        }
    }

    /// <summary>
    /// Uses the same linear mapping as AppendSvgCphPoint, expressed for a PixelRect and returned as
    /// a Point.
    /// </summary>
    private static Point ToBmpCphPoint(double x, double y, PixelRect rect, double xMinimum, double xMaximum)
    {
        return new Point(
            rect.Left + ((x - xMinimum) / (xMaximum - xMinimum) * rect.Width),
            rect.Bottom - (y * rect.Height));
    }

    /// <summary>
    /// SVG paints in document order, so the fill goes first, then the grid and ticks, then the
    /// border on top, then the axis labels. Tick labels appear on an axis only when both of its
    /// bounds are given.
    /// </summary>
    private static void DrawSvgPlotFrame(
        StringBuilder builder,
        SvgRect rect,
        string xAxisLabel,
        string yAxisLabel = "",
        double? xMinimum = null,
        double? xMaximum = null,
        double? yMinimum = null,
        double? yMaximum = null,
        bool xPercent = false,
        bool yPercent = false)
    {
        builder.AppendLine(FormattableString.Invariant($"<rect x=\"{rect.Left}\" y=\"{rect.Top}\" width=\"{rect.Width}\" height=\"{rect.Height}\" fill=\"#303942\"/>"));
        // Index 0 through 4 places five grid lines per axis at quarter steps, including both
        // edges.
        for (var index = 0; index <= 4; index++)
        {
            var x = rect.Left + ((rect.Width * index) / 4d);
            var y = rect.Top + ((rect.Height * index) / 4d);
            builder.AppendLine(FormattableString.Invariant($"<line x1=\"{x:0.##}\" y1=\"{rect.Top}\" x2=\"{x:0.##}\" y2=\"{rect.Bottom}\" stroke=\"#62707B\" stroke-width=\"1\"/>"));
            builder.AppendLine(FormattableString.Invariant($"<line x1=\"{rect.Left}\" y1=\"{y:0.##}\" x2=\"{rect.Right}\" y2=\"{y:0.##}\" stroke=\"#62707B\" stroke-width=\"1\"/>"));

            if (xMinimum is { } xMin && xMaximum is { } xMax)
            {
                // X ticks run left to right from min to max, so 0..100 gives 0, 25, 50, 75, 100.
                var tickValue = xMin + ((xMax - xMin) * index / 4d);
                builder.AppendLine(FormattableString.Invariant($"<text x=\"{x:0.##}\" y=\"{rect.Bottom + 20:0.##}\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"11\" text-anchor=\"middle\">{Xml(FormatSvgTick(tickValue, xPercent))}</text>"));
            }

            if (yMinimum is { } yMin && yMaximum is { } yMax)
            {
                // Y ticks run from max at the top to min at the bottom, so 0..1 gives 1, 0.75,
                // 0.5, 0.25, 0.
                var tickValue = yMax - ((yMax - yMin) * index / 4d);
                builder.AppendLine(FormattableString.Invariant($"<text x=\"{rect.Left - 8:0.##}\" y=\"{y + 4:0.##}\" fill=\"#AAB4BE\" font-family=\"Inter, Arial\" font-size=\"11\" text-anchor=\"end\">{Xml(FormatSvgTick(tickValue, yPercent))}</text>"));
            }
        }

        builder.AppendLine(FormattableString.Invariant($"<rect x=\"{rect.Left}\" y=\"{rect.Top}\" width=\"{rect.Width}\" height=\"{rect.Height}\" fill=\"none\" stroke=\"#D6DCE3\" stroke-width=\"1\"/>"));

        if (!string.IsNullOrWhiteSpace(xAxisLabel))
        {
            builder.AppendLine(FormattableString.Invariant($"<text x=\"{rect.Left + (rect.Width / 2):0.##}\" y=\"{rect.Bottom + 48:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"14\" text-anchor=\"middle\">{Xml(xAxisLabel)}</text>"));
        }

        if (!string.IsNullOrWhiteSpace(yAxisLabel))
        {
            // The y-axis label sits 48 units left of the plot and is rotated -90 degrees about its
            // own anchor, so it reads bottom to top.
            var axisX = rect.Left - 48;
            var axisY = rect.Top + (rect.Height / 2);
            builder.AppendLine(FormattableString.Invariant($"<text x=\"{axisX:0.##}\" y=\"{axisY:0.##}\" fill=\"#F3F5F7\" font-family=\"Inter, Arial\" font-size=\"14\" text-anchor=\"middle\" transform=\"rotate(-90 {axisX:0.##} {axisY:0.##})\">{Xml(yAxisLabel)}</text>"));
        }
    }

    /// <summary>
    /// Percent ticks use P0, so 0.25 becomes "25 %". Other values use scientific notation at 1000
    /// or more and for nonzero values below 0.01 (2500 gives "2.5E+3"). Otherwise the number of
    /// decimals falls as size grows: 150 gives "150", 12.34 gives "12.3", 1.234 gives "1.23" and 0
    /// gives "0".
    /// </summary>
    private static string FormatSvgTick(double value, bool percent)
    {
        if (percent)
        {
            return value.ToString("P0", CultureInfo.InvariantCulture);
        }

        var absValue = Math.Abs(value);
        return absValue >= 1000 || (absValue > 0 && absValue < 0.01)
            ? value.ToString("0.##E+0", CultureInfo.InvariantCulture)
            : absValue >= 100
                ? value.ToString("0", CultureInfo.InvariantCulture)
                : absValue >= 10
                    ? value.ToString("0.#", CultureInfo.InvariantCulture)
                    : value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Wraps the field in quotes only when it holds a comma, a quote or a line feed, and doubles
    /// any inner quotes, so a"b becomes "a""b". A null value is written as an empty field.
    /// </summary>
    private static string Csv(string value)
    {
        value ??= string.Empty;
        return value.Contains(',', StringComparison.Ordinal) ||
               value.Contains('"', StringComparison.Ordinal) ||
               value.Contains('\n', StringComparison.Ordinal)
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
    }

    /// <summary>
    /// HTML encoding escapes &lt;, &gt;, &amp; and quotes, which makes the text usable inside SVG
    /// text nodes and attribute values. Null becomes an empty string.
    /// </summary>
    private static string Xml(string value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Writes only RGB; the alpha channel is dropped.
    /// </summary>
    private static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// A trimmed result keeps maximumLength - 2 characters plus "..", so "Population" with limit 6
    /// becomes "Popu..". Math.Max keeps the slice from going negative when the limit is below 2.
    /// </summary>
    private static string TrimSvgLabel(string value, int maximumLength) =>
        value.Length <= maximumLength ? value : value[..Math.Max(0, maximumLength - 2)] + "..";

    /// <summary>
    /// With log10, the bounds are in log space and are converted back with 10^x before formatting,
    /// so 2 shows as 100.
    /// </summary>
    private static string FormatRawGateRange(string label, double minimum, double maximum, bool useLog10) =>
        useLog10
            ? $"{label}: {FormatRawValue(Math.Pow(10, minimum))} to {FormatRawValue(Math.Pow(10, maximum))}"
            : $"{label}: {FormatRawValue(minimum)} to {FormatRawValue(maximum)}";

    /// <summary>
    /// NaN and infinities show as "-". For example, 250000 gives "2.5e5", 1234.4 gives "1234",
    /// 12.34 gives "12.3" and 0.12345 gives "0.123".
    /// </summary>
    private static string FormatRawValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return "-";
        }

        var abs = Math.Abs(value);
        return abs >= 100000
            ? value.ToString("0.##e0", CultureInfo.InvariantCulture)
            : abs >= 1000
                ? value.ToString("0", CultureInfo.InvariantCulture)
                : abs >= 10
                    ? value.ToString("0.#", CultureInfo.InvariantCulture)
                    : value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A row that implements IAnalysisTableRow does its own lookup. Otherwise an exact key match is
    /// tried first and then a case-insensitive scan. A miss yields a null Value from the default
    /// pair, which fails the blank check. Parsing is invariant and accepts thousands separators, so
    /// "1,234.5" reads as 1234.5.
    /// </summary>
    private static bool TryGetDouble(IReadOnlyDictionary<string, string> row, string column, out double value)
    {
        value = 0;
        if (row is IAnalysisTableRow rowView)
        {
            return rowView.TryGetDouble(column, out value);
        }

        if (!row.TryGetValue(column, out var raw))
        {
            raw = row.FirstOrDefault(item => string.Equals(item.Key, column, StringComparison.OrdinalIgnoreCase)).Value;
        }

        return !string.IsNullOrWhiteSpace(raw) &&
               double.TryParse(raw, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// A blank bound means unbounded, and the same infinity is passed as the fallback for text that
    /// ParseDouble cannot use.
    /// </summary>
    private static double ParseUnboundedMinimum(string value) =>
        string.IsNullOrWhiteSpace(value) ? double.NegativeInfinity : ParseDouble(value, double.NegativeInfinity);

    private static double ParseUnboundedMaximum(string value) =>
        string.IsNullOrWhiteSpace(value) ? double.PositiveInfinity : ParseDouble(value, double.PositiveInfinity);

    /// <summary>
    /// Explicit text wins. Otherwise the plot minimum is the smallest finite value after
    /// TryTransformGateValue, and fallback is used when no value survives.
    /// </summary>
    private static double ParseUnboundedMinimumForPlot(string value, IEnumerable<double> values, bool useLog10, double fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return ParseDouble(value, fallback);
        }

        var transformed = values
            .Select(a => TryTransformGateValue(a, useLog10, out var transformedValue) ? transformedValue : double.NaN)
            .Where(double.IsFinite)
            .ToArray();
        return transformed.Length == 0 ? fallback : transformed.Min();
    }

    /// <summary>
    /// Mirrors ParseUnboundedMinimumForPlot, taking the largest finite transformed value instead.
    /// </summary>
    private static double ParseUnboundedMaximumForPlot(string value, IEnumerable<double> values, bool useLog10, double fallback)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return ParseDouble(value, fallback);
        }

        var transformed = values
            .Select(a => TryTransformGateValue(a, useLog10, out var transformedValue) ? transformedValue : double.NaN)
            .Where(double.IsFinite)
            .ToArray();
        return transformed.Length == 0 ? fallback : transformed.Max();
    }

    /// <summary>
    /// Non-finite values become empty text. This keeps one more digit than FormatRawValue at each
    /// size: 123456 gives "1.235e5", 1234.56 gives "1234.6" and 0.123456 gives "0.1235".
    /// </summary>
    private static string FormatStaticUserNumber(double value)
    {
        if (!double.IsFinite(value))
        {
            return string.Empty;
        }

        var abs = Math.Abs(value);
        return abs >= 100000
            ? value.ToString("0.###e0", CultureInfo.InvariantCulture)
            : abs >= 1000
                ? value.ToString("0.#", CultureInfo.InvariantCulture)
                : abs >= 10
                    ? value.ToString("0.###", CultureInfo.InvariantCulture)
                    : value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces every non-letter, non-digit character with '_', collapses runs of underscores and
    /// trims them from the ends. For example, "CD4+ / live" becomes "CD4____live" and then
    /// "CD4_live". If nothing is left, fallback is returned as given.
    /// </summary>
    private static string NormalizeIdentifier(string value, string fallback)
    {
        var normalized = new string(FirstNonBlank(value, fallback).Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        while (normalized.Contains("__", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("__", "_", StringComparison.Ordinal);
        }

        normalized = normalized.Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }

    /// <summary>
    /// ISet.Add both tests and records the name, so usedColumns grows with every name this returns.
    /// Duplicates get suffixes starting at 2: Gate, Gate_2, Gate_3. Whether case matters depends on
    /// the set's comparer.
    /// </summary>
    private static string BuildUniqueOutputColumn(string requestedName, ISet<string> usedColumns)
    {
        var baseName = NormalizeIdentifier(requestedName, "Population_HealthGate");
        var candidate = baseName;
        var suffix = 1;
        while (!usedColumns.Add(candidate))
        {
            suffix++;
            candidate = $"{baseName}_{suffix}";
        }

        return candidate;
    }

    /// <summary>
    /// Works like TryGetDouble but returns the raw text. A blank column skips the exact lookup and
    /// goes straight to the case-insensitive scan. A miss leaves value null.
    /// </summary>
    private static bool TryGetString(IReadOnlyDictionary<string, string> row, string column, out string value)
    {
        if (row is IAnalysisTableRow rowView)
        {
            return rowView.TryGetString(column, out value);
        }

        if (!string.IsNullOrWhiteSpace(column) && row.TryGetValue(column, out value))
        {
            return true;
        }

        foreach (var item in row)
        {
            if (!string.Equals(item.Key, column, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            value = item.Value;
            return true;
        }

        value = null;
        return false;
    }

    private static int InferPlateColumnCount(FeatureTableProfile profile)
    {
        return InferPlateColumnCount(profile.NormalizedWells);
    }

    private static int InferPlateColumnCount(IEnumerable<string> wells)
    {
        // Wells without a parseable column number count as 12, and at most 24 columns are laid out.
        var maximum = wells
            .Select(TryParseColumn)
            .DefaultIfEmpty(12)
            .Max();
        // The clamp also sets a floor of 12, so a largest column of 6 still gives 12 and a column
        // of 48 gives 24.
        return Math.Clamp(maximum, 12, 24);
    }

    /// <summary>
    /// Takes the leading letters of each well, removes case-insensitive duplicates (keeping the
    /// first spelling seen) and sorts them ordinally, so "A", "AA", "B" come in that order. With no
    /// usable wells it returns rows A through H.
    /// </summary>
    private static IReadOnlyList<string> InferPlateRows(FeatureTableProfile profile, IEnumerable<string> extraWells = null)
    {
        var rows = (profile?.NormalizedWells ?? Array.Empty<string>()).Concat(extraWells ?? Array.Empty<string>())
            .Select(well => new string(well.TakeWhile(char.IsLetter).ToArray()))
            .Where(row => !string.IsNullOrWhiteSpace(row))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(row => row, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return rows.Length == 0 ? new[] { "A", "B", "C", "D", "E", "F", "G", "H" } : rows;
    }

    /// <summary>
    /// Reads the part after the leading letters, so "B07" gives 7. Both "B" and "B07_1" fail to
    /// parse and count as 12.
    /// </summary>
    private static int TryParseColumn(string well)
    {
        return int.TryParse(new string(well.SkipWhile(char.IsLetter).ToArray()), out var column) ? column : 12;
    }

    /// <summary>
    /// Arguments are checked in order and the first match wins: a long or short flag followed by a
    /// value, a case-insensitive "longName=value" with quotes trimmed, or, when allowed, any
    /// existing file that does not start with '-'. So ["data.csv", "--input", "x.csv"] returns
    /// data.csv if that file exists. A flag with no following value does not return and is checked
    /// against the other forms.
    /// </summary>
    private static string FindArgumentPath(string[] args, string longName, string shortName, bool allowPositional)
    {
        for (var index = 0; index < args.Length; index++)
        {
            var value = args[index];
            if (string.Equals(value, longName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, shortName, StringComparison.OrdinalIgnoreCase))
            {
                if (index + 1 < args.Length)
                {
                    return args[index + 1];
                }
            }

            var inlinePrefix = longName + "=";
            if (value.StartsWith(inlinePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return value[inlinePrefix.Length..].Trim('"');
            }

            if (allowPositional && !value.StartsWith("-", StringComparison.Ordinal) && File.Exists(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Plates are counted across both the selected analyses and the well fields, ignoring blanks
    /// and case, for example "3 selected analysis item(s) | 2 plate(s)".
    /// </summary>
    private static string BuildSubtitle(FiveAnalysisManifest manifest)
    {
        var selectedCount = manifest.SelectedAnalyses.Count;
        var plateCount = manifest.SelectedAnalyses.Select(item => item.PlateId)
            .Concat(manifest.PlateWellFields.Select(item => item.PlateId))
            .Where(plate => !string.IsNullOrWhiteSpace(plate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        return plateCount == 0
            ? $"{selectedCount} selected analysis item(s)"
            : $"{selectedCount} selected analysis item(s) | {plateCount} plate(s)";
    }

    /// <summary>
    /// Joins the plate or scan, the "type id" summary and the source application with a shortened
    /// version, dropping any empty part. Each step falls back through dataset name and analysis id
    /// to fixed text.
    /// </summary>
    private static string BuildAnalysisContextLine(FiveAnalysisManifest manifest)
    {
        var firstAnalysis = manifest.SelectedAnalyses.FirstOrDefault();
        if (firstAnalysis == null)
        {
            return FirstNonBlank(manifest.DatasetName, manifest.AnalysisId, "Analysis workflow");
        }

        var analysisType = FirstNonBlank(firstAnalysis.AnalysisType, "Analysis");
        // The analysis id falls back to the analysis folder's last path segment and then to the
        // manifest's id.
        var analysisId = FirstNonBlank(firstAnalysis.AnalysisId, string.IsNullOrWhiteSpace(firstAnalysis.AnalysisFolder) ? null : Path.GetFileName(firstAnalysis.AnalysisFolder), manifest.AnalysisId);
        var positionOrPlate = FirstNonBlank(firstAnalysis.PlateId, firstAnalysis.ScanId);
        var source = string.IsNullOrWhiteSpace(manifest.SourceVersion) ? string.Empty : $"{manifest.SourceApplication} {FormatShortVersion(manifest.SourceVersion)}";
        var summary = FirstNonBlank((analysisType + " " + analysisId).Trim(), manifest.DatasetName, "Analysis workflow");
        var line = string.Join(" | ", new[] { positionOrPlate, summary, source }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return FirstNonBlank(line, manifest.DatasetName, manifest.AnalysisId, "No analysis selected");
    }

    /// <summary>
    /// Shows one detail per line with the full, unshortened source version. If every line is blank,
    /// it uses the single-line context text instead.
    /// </summary>
    private static string BuildAnalysisContextTooltip(FiveAnalysisManifest manifest)
    {
        var firstAnalysis = manifest.SelectedAnalyses.FirstOrDefault();
        var lines = new[]
        {
            FirstNonBlank(manifest.DatasetName, manifest.AnalysisId),
            string.IsNullOrWhiteSpace(manifest.SourceVersion) ? manifest.SourceApplication : $"{manifest.SourceApplication} {manifest.SourceVersion}",
            firstAnalysis == null ? string.Empty : FirstNonBlank(firstAnalysis.PlateId, firstAnalysis.ScanId),
            firstAnalysis == null ? string.Empty : firstAnalysis.AnalysisFolder,
            firstAnalysis == null ? string.Empty : string.Join(Environment.NewLine, firstAnalysis.FeatureTablePaths)
        };
        return FirstNonBlank(string.Join(Environment.NewLine, lines.Where(value => !string.IsNullOrWhiteSpace(value))), BuildAnalysisContextLine(manifest));
    }

    private static string FormatShortVersion(string version)
    {
        var match = System.Text.RegularExpressions.Regex.Matches(version, @"\d+(?:\.\d+){2,}").LastOrDefault();
        return match == null ? version.Trim() : match.Value;
    }

    private static string FormatManifestChannels(FiveAnalysisManifest manifest)
    {
        // Each channel is labelled by abbreviation, then wavelength, then name. Labels are made
        // distinct ignoring case and passed to FormatList with 16.
        return FormatList(manifest.Channels.Select(channel => FirstNonBlank(channel.Abbreviation, channel.Wavelength, channel.Name)).Where(label => !string.IsNullOrWhiteSpace(label)).Distinct(StringComparer.OrdinalIgnoreCase), 16);
    }

    private static string FormatManifestPlates(FiveAnalysisManifest manifest)
    {
        return FormatList(manifest.SelectedAnalyses.Select(item => item.PlateId)
            .Concat(manifest.PlateWellFields.Select(item => item.PlateId))
            .Where(plate => !string.IsNullOrWhiteSpace(plate))
            .Distinct(StringComparer.OrdinalIgnoreCase), 16);
    }

    private static string FormatManifestFields(FiveAnalysisManifest manifest)
    {
        // Fields of view are formatted invariantly. Missing ones become null and are filtered out
        // before de-duplication.
        return FormatList(manifest.PlateWellFields.Select(item => item.FieldOfView?.ToString(CultureInfo.InvariantCulture))
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Distinct(StringComparer.OrdinalIgnoreCase), 16);
    }

    private static string FormatSegmentationSettings(FiveAnalysisManifest manifest)
    {
        // Each setting is shown by name, then by file name from its path, then by the path itself.
        // Duplicates are kept here, unlike the other manifest lists.
        return FormatList(manifest.SegmentationSettings.Select(item => FirstNonBlank(item.Name, string.IsNullOrWhiteSpace(item.Path) ? null : Path.GetFileName(item.Path), item.Path)).Where(value => !string.IsNullOrWhiteSpace(value)), 8);
    }

    private static string BuildApplicationVersionDisplay()
    {
        // Uses the executing assembly's four-part version. If no version is available, the product
        // name is shown alone.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version == null
            ? "TALBEVIA"
            : $"TALBEVIA {version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
    }

    private static string BuildApplicationBuildTooltip()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Builds up to three lines: the version display, "Build" plus the informational version,
        // and the assembly's full name. Any line that is blank is left out.
        return string.Join(Environment.NewLine, new[] { BuildApplicationVersionDisplay(), string.IsNullOrWhiteSpace(informational) ? null : "Build " + informational, assembly.FullName }.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Passes the candidate names, in order, to FindColumnCore with an empty second argument.
    /// </summary>
    private static string FindColumn(IReadOnlyList<string> columns, params string[] candidates)
    {
        return FindColumnCore(columns, string.Empty, candidates);
    }
}
