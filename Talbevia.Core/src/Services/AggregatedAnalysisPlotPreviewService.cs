/*
 * Builds a plot preview and, when statistics are enabled, overlays group statistics onto it. A
 * scatter plot whose X column is not usable as numeric is rendered through the bar path, then
 * relabeled as a scatter and flagged as a grouped summary. The analysis runs on the rows the
 * preview renders, stratified by the panel and color columns. Results are mapped back to each
 * panel series by comparing stratum dictionaries: points gain mean, count, error bars and
 * post-test labels, and each panel gains an overall-test summary.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class AggregatedAnalysisPlotPreviewService
{
    private readonly AnalysisWorkspacePlotPreviewService _previewService;
    private readonly StatisticalAnalysisService _statisticsService;

    /// <summary>
    /// Parameterless constructor that creates its own preview and statistics services.
    /// </summary>
    public AggregatedAnalysisPlotPreviewService()
        : this(new AnalysisWorkspacePlotPreviewService(), new StatisticalAnalysisService())
    {
    }

    public AggregatedAnalysisPlotPreviewService(
        AnalysisWorkspacePlotPreviewService previewService,
        StatisticalAnalysisService statisticsService)
    {
        _previewService = previewService ?? throw new ArgumentNullException(nameof(previewService));
        _statisticsService = statisticsService ?? throw new ArgumentNullException(nameof(statisticsService));
    }

    public AnalysisWorkspacePlotPreview Create(
        AnalysisTable table,
        PlotConfiguration configuration,
        PlotStatisticsConfiguration? statistics,
        PlotFacetPageRequest? pageRequest = null,
        IReadOnlyList<DataColumnDescriptor>? columnDescriptors = null)
    {
        // X counts as categorical when it is set but is either not a numeric column or has no
        // valid numeric values. For example, a text "Treatment" column makes this true, so the
        // renderer draws one grouped point per category, as it does for bars.
        var scatterWithCategoricalX = configuration.PlotType == PlotType.Scatter
            && !string.IsNullOrWhiteSpace(configuration.XColumn)
            && (!table.TryGetNumericColumn(configuration.XColumn!, out var xColumn) || xColumn.ValidCount == 0);
        var rendererConfiguration = scatterWithCategoricalX
            ? configuration with { PlotType = PlotType.Bar }
            : configuration;
        // The preview is rendered with the possibly swapped configuration, then PlotType is
        // restored so callers still see the requested type.
        var preview = _previewService.Create(table, rendererConfiguration, pageRequest) with
        {
            PlotType = configuration.PlotType,
            IsGroupedSummary = scatterWithCategoricalX
        };
        // This is true only when descriptors are supplied and one matches the Y column name
        // case-insensitively with Percentage semantics. Null descriptors or no match give false.
        var yDisplayAsPercentage = columnDescriptors?
            .FirstOrDefault(descriptor => string.Equals(descriptor.Name, configuration.YColumn, StringComparison.OrdinalIgnoreCase))
            ?.DisplaySemantic == DataColumnDisplaySemantic.Percentage;
        preview = preview with { YDisplayAsPercentage = yDisplayAsPercentage };

        // If statistics are null or disabled, the preview is returned with only the percentage
        // flag added.
        if (statistics?.Enabled != true)
        {
            return preview;
        }
        // A scatter with numeric X gets no statistics, only an explanatory warning appended to the
        // existing ones.
        if (configuration.PlotType == PlotType.Scatter && !scatterWithCategoricalX)
        {
            return preview with
            {
                Warnings = preview.Warnings.Append(
                    "Numeric-X scatter points are individual aggregate units; error bars and group comparisons are not added. Choose a categorical X column to summarize replicate groups.").ToArray()
            };
        }
        // Plot types other than bar and scatter are returned without statistics or warnings.
        if (configuration.PlotType != PlotType.Bar && configuration.PlotType != PlotType.Scatter)
        {
            return preview;
        }
        if (string.IsNullOrWhiteSpace(configuration.XColumn) || string.IsNullOrWhiteSpace(configuration.YColumn))
        {
            return preview with
            {
                Warnings = preview.Warnings.Append(
                    "Statistics require both an X grouping column and a numeric Y measurement column.").ToArray()
            };
        }

        // The panel column is added before the color column. Blank or "All data" roles, columns
        // missing from the table and case-insensitive duplicates are skipped.
        var strata = new List<string>();
        AddStratum(table, strata, configuration.PanelColumn);
        AddStratum(table, strata, configuration.ColorColumn);
        var request = new StatisticalAnalysisRequest
        {
            Comparisons = new[]
            {
                new StatisticalComparisonRequest
                {
                    Id = configuration.Id,
                    GroupColumn = configuration.XColumn!,
                    MeasurementColumns = new[] { configuration.YColumn! },
                    StratumColumns = strata,
                    OverallTest = statistics.OverallTest,
                    ErrorBarType = statistics.ErrorBarType,
                    Control = BuildControl(statistics)
                }
            }
        };
        // Only rows that the current preview renders form the analysis basis.
        var result = _statisticsService.Analyze(
            table,
            request,
            preview.Layout.RenderableRowIndices);

        // Statistics are applied to every panel, and the visible subset is then reselected by
        // label, so visible panels carry the same annotated series.
        var statisticalPanels = preview.Panels
            .Select(panel => ApplyStatistics(panel, configuration, statistics, result))
            .ToArray();
        var visibleLabels = preview.VisiblePanels
            .Select(panel => panel.Label)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var statisticalVisiblePanels = statisticalPanels
            .Where(panel => visibleLabels.Contains(panel.Label))
            .ToArray();
        // Preview and analysis warnings are merged, and exact duplicate strings are dropped.
        return preview with
        {
            Panels = statisticalPanels,
            VisiblePanels = statisticalVisiblePanels,
            Statistics = result,
            Warnings = preview.Warnings.Concat(result.Warnings).Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Returns a copy of the panel with annotated series and a joined overall-test summary. Each
    /// series is tied to its statistics through the stratum built from the panel label and the
    /// series label.
    /// </summary>
    private static AnalysisWorkspacePlotPanel ApplyStatistics(
        AnalysisWorkspacePlotPanel panel,
        PlotConfiguration configuration,
        PlotStatisticsConfiguration statistics,
        StatisticalAnalysisResult result)
    {
        var series = panel.Series.Select(item =>
        {
            var stratumValues = BuildExpectedStratum(configuration, panel.Label, item.Label);
            // Summaries are keyed by group value case-insensitively. ToDictionary throws if two
            // summaries in the same stratum share a group value under that comparison.
            var groupSummaries = result.GroupSummaries
                .Where(summary => MatchesStratum(summary.StratumValues, stratumValues))
                .ToDictionary(summary => summary.GroupValue, StringComparer.OrdinalIgnoreCase);
            var comparisonResults = result.ControlComparisons
                .Where(comparison => MatchesStratum(comparison.StratumValues, stratumValues))
                .ToDictionary(comparison => comparison.ComparedGroup, StringComparer.OrdinalIgnoreCase);
            var points = item.Points.Select(point =>
            {
                // Points with a blank category or no matching group summary keep their rendered
                // values.
                if (string.IsNullOrWhiteSpace(point.Category)
                    || !groupSummaries.TryGetValue(point.Category, out var summary))
                {
                    return point;
                }

                // The post-test annotation is set only when a control comparison exists for this
                // category; otherwise it stays null.
                comparisonResults.TryGetValue(point.Category, out var comparison);
                return point with
                {
                    Y = summary.Mean,
                    SampleCount = summary.Count,
                    ErrorBarLower = summary.ErrorBarLower,
                    ErrorBarUpper = summary.ErrorBarUpper,
                    StatisticalAnnotation = comparison is null ? null : FormatPostTest(comparison.AdjustedPValue)
                };
            }).ToArray();
            return item with { Points = points };
        }).ToArray();

        // Each series yields one label if an overall test matches its stratum and has a p-value.
        // Series without one are filtered out, and an empty result joins to an empty string.
        var overall = panel.Series
            .Select(item =>
            {
                var stratumValues = BuildExpectedStratum(configuration, panel.Label, item.Label);
                var testResult = result.OverallTests.FirstOrDefault(candidate =>
                    MatchesStratum(candidate.StratumValues, stratumValues));
                if (testResult?.PValue is not double stratumPValue)
                {
                    return null;
                }

                var testName = statistics.OverallTest == StatisticalOverallTest.KruskalWallis
                    ? "Kruskal-Wallis"
                    : "ANOVA";
                // The series label is prefixed only when the panel has several series, for example
                // "Treated: ANOVA p = 0.0123".
                var prefix = panel.Series.Count > 1 ? $"{item.Label}: " : string.Empty;
                return $"{prefix}{testName} p = {FormatPValue(stratumPValue)}";
            })
            .Where(static label => label is not null);

        return panel with
        {
            Series = series,
            StatisticalSummary = string.Join(" | ", overall)
        };
    }

    /// <summary>
    /// Control selection is chosen by priority: a selector column and value together give a
    /// metadata predicate, then non-empty per-panel controls, then a global control group. If none
    /// of these is set, a default selection is used.
    /// </summary>
    private static StatisticalControlSelection BuildControl(PlotStatisticsConfiguration statistics)
    {
        if (!string.IsNullOrWhiteSpace(statistics.ControlSelectorColumn)
            && !string.IsNullOrWhiteSpace(statistics.ControlSelectorValue))
        {
            return new StatisticalControlSelection
            {
                Mode = StatisticalControlSelectionMode.MetadataPredicate,
                SelectorColumn = statistics.ControlSelectorColumn,
                SelectorValue = statistics.ControlSelectorValue
            };
        }

        if (statistics.PanelControls.Count > 0)
        {
            return new StatisticalControlSelection
            {
                Mode = StatisticalControlSelectionMode.PerStratum,
                StratumControls = statistics.PanelControls
            };
        }

        return string.IsNullOrWhiteSpace(statistics.ControlGroupValue)
            ? new StatisticalControlSelection()
            : new StatisticalControlSelection
            {
                Mode = StatisticalControlSelectionMode.GlobalGroup,
                GlobalGroupValue = statistics.ControlGroupValue
            };
    }

    /// <summary>
    /// Maps the panel column to the panel label and the color column to the series label, using the
    /// same role rules as AddStratum. Color is left out when it is the same column as panel, so a
    /// single key carries the panel label.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildExpectedStratum(
        PlotConfiguration configuration,
        string panelLabel,
        string seriesLabel)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (IsConfiguredRole(configuration.PanelColumn))
        {
            values[configuration.PanelColumn!] = panelLabel;
        }
        if (IsConfiguredRole(configuration.ColorColumn)
            && !string.Equals(configuration.ColorColumn, configuration.PanelColumn, StringComparison.OrdinalIgnoreCase))
        {
            values[configuration.ColorColumn!] = seriesLabel;
        }
        return values;
    }

    private static bool MatchesStratum(
        IReadOnlyDictionary<string, string> actual,
        IReadOnlyDictionary<string, string> expected)
    {
        // Strata match only when both have the same key count and every expected key has a
        // case-insensitively equal value. An empty expected stratum therefore matches only an
        // empty actual one.
        return actual.Count == expected.Count && expected.All(item =>
            actual.TryGetValue(item.Key, out var value)
            && string.Equals(value, item.Value, StringComparison.OrdinalIgnoreCase));
    }

    private static void AddStratum(AnalysisTable table, ICollection<string> strata, string? column)
    {
        // A column becomes a stratum only if it is a configured role, exists in the table and is
        // not already listed, compared case-insensitively.
        if (IsConfiguredRole(column)
            && table.TryGetColumnIndex(column!, out _)
            && !strata.Contains(column!, StringComparer.OrdinalIgnoreCase))
        {
            strata.Add(column!);
        }
    }

    private static bool IsConfiguredRole(string? value)
    {
        // The literal "All data" is treated like an unset role, meaning no split by this column.
        return !string.IsNullOrWhiteSpace(value)
            && !string.Equals(value, "All data", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatPostTest(double pValue)
    {
        // Significance stars use the thresholds 0.001, 0.01 and 0.05. For example, 0.004 gives "**
        // p=0.004" and 0.2 gives "ns p=0.2".
        var label = pValue < 0.001 ? "***"
            : pValue < 0.01 ? "**"
                : pValue < 0.05 ? "*"
                    : "ns";
        return $"{label} p={FormatPValue(pValue)}";
    }

    private static string FormatPValue(double pValue)
    {
        // Values below 0.0001 use scientific notation, for example 0.0000123 becomes "1.23E-5".
        // Others keep up to four decimals, so 0.04567 becomes "0.0457". Both use the current
        // culture's number format.
        return pValue < 0.0001
            ? pValue.ToString("0.###E+0")
            : pValue.ToString("0.####");
    }
}
