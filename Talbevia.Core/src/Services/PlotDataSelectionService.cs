/*
 * Turns one plot configuration into a PlotDataSelection. Categorical subset filters are resolved
 * against the table and combined, so a row must pass every active filter. The surviving rows are
 * then split into panels by the panel column, and each panel into series by the colour column.
 * Grouping trims values, compares them ignoring case, labels blank cells '(missing)' and sorts
 * groups by label, so the same input always gives the same order. Missing columns and a
 * non-positive panel limit become warnings in the result rather than exceptions, and the result
 * always holds at least one panel with at least one series.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Filters analytical rows and groups them into deterministic plot panels and series.
/// </summary>
public sealed class PlotDataSelectionService
{
    /// <summary>
    /// Label for the single group used when no panel or colour column applies, and for the
    /// placeholder panel and series of an empty result.
    /// </summary>
    public const string AllDataLabel = "All data";
    /// <summary>
    /// Group label for cells that are null, empty or whitespace; under ordinal comparison it sorts
    /// before labels that start with a letter or digit.
    /// </summary>
    public const string MissingValueLabel = "(missing)";

    /// <summary>
    /// Selects the analytical rows and plot series for one committed plot configuration.
    /// Missing optional columns or an invalid panel limit are reported as warnings instead of being
    /// reinterpreted, and the effect of the viewing subset remains visible in both counters.
    /// </summary>
    public PlotDataSelection Select(AnalysisTable table, PlotConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(configuration);

        // Collects warnings from every step; the same list is handed to the result, including on
        // the early empty return.
        List<string> warnings = [];
        // A null subset behaves like an empty filter list, so every row is kept.
        IReadOnlyList<PlotCategoricalFilterDefinition> definitions =
            configuration.Subset?.Filters ?? [];
        List<ResolvedFilter> resolvedFilters = new(definitions.Count);
        bool hasMissingFilterColumn = false;
        foreach (PlotCategoricalFilterDefinition definition in definitions)
        {
            // Filters with a blank column, or with no non-blank value and IncludeMissing off, are
            // skipped and do not count toward IsSubsetActive.
            if (IsActive(definition))
            {
                ResolvedFilter filter = ResolveFilter(table, definition, warnings);
                resolvedFilters.Add(filter);
                // A filter whose column was not found keeps a null index, and one such filter is
                // enough to empty the whole result.
                hasMissingFilterColumn |= filter.ColumnIndex is null;
            }
        }

        bool isSubsetActive = resolvedFilters.Count > 0;
        if (hasMissingFilterColumn)
        {
            // Every table row counts as filtered out; colour and panel columns are not looked up
            // on this path, so their warnings never appear.
            return EmptySelection(table.RowCount, isSubsetActive, warnings);
        }

        // Row indices come back in ascending table order, which decides the first-seen spelling of
        // each group label below.
        int[] rowIndices = SelectRows(table, resolvedFilters);
        int? colorColumnIndex = ResolveOptionalColumn(
            table,
            configuration.ColorColumn,
            "Color",
            warnings);
        int? panelColumnIndex = ResolveOptionalColumn(
            table,
            configuration.PanelColumn,
            "Panel",
            warnings);
        // A zero or negative limit falls back to 12 panels rather than hiding all of them.
        int displayPanelLimit = configuration.MaximumPanels > 0
            ? configuration.MaximumPanels
            : 12;
        if (configuration.MaximumPanels <= 0)
        {
            warnings.Add("MaximumPanels must be positive; using 12.");
        }

        List<RowGroup> allPanels = GroupRows(table, rowIndices, panelColumnIndex);
        // Example: 15 panel categories with a limit of 12 keep the first 12 in sorted order, set
        // omittedPanelCount to 3, and sum the rows of the last three groups into
        // omittedPanelRowCount.
        int visiblePanelCount = Math.Min(allPanels.Count, displayPanelLimit);
        int omittedPanelCount = allPanels.Count - visiblePanelCount;
        int omittedPanelRowCount = 0;
        for (int index = visiblePanelCount; index < allPanels.Count; index++)
        {
            omittedPanelRowCount += allPanels[index].Rows.Count;
        }

        if (omittedPanelCount > 0)
        {
            warnings.Add(
                $"Panel column '{configuration.PanelColumn}' has {allPanels.Count:N0} categories; " +
                $"showing the first {displayPanelLimit:N0}. " +
                "Increase MaximumPanels or narrow the subset to show more.");
        }

        PlotPanelSelection[] panels = new PlotPanelSelection[visiblePanelCount];
        for (int index = 0; index < visiblePanelCount; index++)
        {
            RowGroup panel = allPanels[index];
            panels[index] = BuildPanel(table, panel.Label, panel.Rows.ToArray(), colorColumnIndex);
        }

        // With no selected rows there are no groups, so a placeholder 'All data' panel with no
        // rows and one empty series keeps Panels non-empty.
        if (panels.Length == 0)
        {
            panels = [
                BuildPanel(table, AllDataLabel, [], colorColumnIndex)
            ];
        }

        // Labels are gathered only from visible panels, so colours that occur only in omitted
        // panels are left out.
        string[] seriesLabels = CollectSeriesLabels(panels);
        return new PlotDataSelection
        {
            RowIndices = rowIndices,
            Panels = panels,
            SeriesLabels = seriesLabels,
            IsSubsetActive = isSubsetActive,
            FilteredOutRowCount = table.RowCount - rowIndices.Length,
            OmittedPanelCount = omittedPanelCount,
            OmittedPanelRowCount = omittedPanelRowCount,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Keeps a row only when it matches every filter, stopping at the first that fails; with no
    /// filters, every index from 0 to RowCount-1 is returned.
    /// </summary>
    private static int[] SelectRows(
        AnalysisTable table,
        IReadOnlyList<ResolvedFilter> activeFilters)
    {
        List<int> rows = new(table.RowCount);
        for (int rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            bool selected = true;
            for (int filterIndex = 0; filterIndex < activeFilters.Count; filterIndex++)
            {
                if (!Matches(table, rowIndex, activeFilters[filterIndex]))
                {
                    selected = false;
                    break;
                }
            }

            if (selected)
            {
                rows.Add(rowIndex);
            }
        }

        return rows.ToArray();
    }

    /// <summary>
    /// Buckets rows by normalised category, or into one 'All data' bucket when no column is given;
    /// each bucket keeps its rows in input order.
    /// </summary>
    private static List<RowGroup> GroupRows(
        AnalysisTable table,
        IReadOnlyList<int> rowIndices,
        int? categoryColumnIndex)
    {
        // Case-insensitive keys merge 'North' and 'north' into one group, and the label kept is
        // the spelling of the first row met.
        Dictionary<string, List<int>> rowsByCategory = new(StringComparer.OrdinalIgnoreCase);
        foreach (int rowIndex in rowIndices)
        {
            string category = categoryColumnIndex is int columnIndex
                ? ReadCategory(table, rowIndex, columnIndex)
                : AllDataLabel;
            if (!rowsByCategory.TryGetValue(category, out List<int>? rows))
            {
                rows = [];
                rowsByCategory.Add(category, rows);
            }

            rows.Add(rowIndex);
        }

        List<RowGroup> groups = new(rowsByCategory.Count);
        foreach (KeyValuePair<string, List<int>> pair in rowsByCategory)
        {
            groups.Add(new RowGroup(pair.Key, pair.Value));
        }

        // Keys are distinct under this comparer, so no two labels tie and the unstable List.Sort
        // still yields one fixed order.
        groups.Sort((left, right) =>
            StringComparer.OrdinalIgnoreCase.Compare(left.Label, right.Label));
        return groups;
    }

    /// <summary>
    /// Unions series labels across panels ignoring case, keeping the first spelling seen, and
    /// returns them sorted the same way.
    /// </summary>
    private static string[] CollectSeriesLabels(IReadOnlyList<PlotPanelSelection> panels)
    {
        HashSet<string> labels = new(StringComparer.OrdinalIgnoreCase);
        foreach (PlotPanelSelection panel in panels)
        {
            foreach (PlotSeriesSelection series in panel.Series)
            {
                labels.Add(series.Label);
            }
        }

        string[] result = new string[labels.Count];
        labels.CopyTo(result);
        Array.Sort(result, StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Looks up the filter column and normalises its values: blank entries are dropped and the rest
    /// are trimmed into a case-insensitive set, matching how Matches trims cell text.
    /// </summary>
    private static ResolvedFilter ResolveFilter(
        AnalysisTable table,
        PlotCategoricalFilterDefinition filter,
        ICollection<string> warnings)
    {
        if (!table.TryGetColumnIndex(filter.Column, out int columnIndex))
        {
            warnings.Add($"Subset column '{filter.Column}' was not found; no rows are shown.");
            // The null index and empty set make Matches reject every row for this filter.
            return new ResolvedFilter(
                null,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                filter.IncludeMissing);
        }

        HashSet<string> included = new(StringComparer.OrdinalIgnoreCase);
        foreach (string value in filter.IncludedValues)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                included.Add(value.Trim());
            }
        }

        return new ResolvedFilter(columnIndex, included, filter.IncludeMissing);
    }

    /// <summary>
    /// A blank request returns null quietly, and a name that is not found returns null with a
    /// warning; either way grouping falls back to one 'All data' group.
    /// </summary>
    private static int? ResolveOptionalColumn(
        AnalysisTable table,
        string? requestedColumn,
        string role,
        ICollection<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(requestedColumn))
        {
            return null;
        }

        if (table.TryGetColumnIndex(requestedColumn, out int columnIndex))
        {
            return columnIndex;
        }

        warnings.Add(
            $"{role} column '{requestedColumn}' was not found; using one " +
            $"'{AllDataLabel}' group.");
        return null;
    }

    /// <summary>
    /// IncludeMissing alone makes a filter active, even with no listed values.
    /// </summary>
    private static bool IsActive(PlotCategoricalFilterDefinition filter)
    {
        if (string.IsNullOrWhiteSpace(filter.Column))
        {
            return false;
        }

        if (filter.IncludeMissing)
        {
            return true;
        }

        foreach (string value in filter.IncludedValues)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blank cells pass only when IncludeMissing is set; other cells pass when their trimmed text
    /// is in the included set, ignoring case.
    /// </summary>
    private static bool Matches(
        AnalysisTable table,
        int rowIndex,
        ResolvedFilter filter)
    {
        if (filter.ColumnIndex is not int columnIndex)
        {
            return false;
        }

        string value = table.GetString(rowIndex, columnIndex);
        if (string.IsNullOrWhiteSpace(value))
        {
            return filter.IncludeMissing;
        }

        return filter.IncludedValues.Contains(value.Trim());
    }

    /// <summary>
    /// Splits one panel's rows into series by the colour column; an empty row list gets a single
    /// empty 'All data' series, so every panel has at least one series.
    /// </summary>
    private static PlotPanelSelection BuildPanel(
        AnalysisTable table,
        string label,
        IReadOnlyList<int> rowIndices,
        int? colorColumnIndex)
    {
        List<RowGroup> seriesGroups = GroupRows(table, rowIndices, colorColumnIndex);
        PlotSeriesSelection[] series = new PlotSeriesSelection[seriesGroups.Count];
        for (int index = 0; index < seriesGroups.Count; index++)
        {
            RowGroup group = seriesGroups[index];
            series[index] = new PlotSeriesSelection
            {
                Label = group.Label,
                RowIndices = group.Rows.ToArray()
            };
        }

        if (series.Length == 0)
        {
            series = [
                new PlotSeriesSelection { Label = AllDataLabel, RowIndices = [] }
            ];
        }

        return new PlotPanelSelection
        {
            Label = label,
            RowIndices = rowIndices,
            Series = series
        };
    }

    /// <summary>
    /// Maps blank cells to '(missing)' and trims the rest, the same normalisation that filtering
    /// applies.
    /// </summary>
    private static string ReadCategory(
        AnalysisTable table,
        int rowIndex,
        int columnIndex)
    {
        string value = table.GetString(rowIndex, columnIndex);
        return string.IsNullOrWhiteSpace(value)
            ? MissingValueLabel
            : value.Trim();
    }

    /// <summary>
    /// Result for a subset that names an absent column: no rows, one empty 'All data' panel and
    /// series, and all source rows reported as filtered out.
    /// </summary>
    private static PlotDataSelection EmptySelection(
        int sourceRowCount,
        bool isSubsetActive,
        IReadOnlyList<string> warnings)
    {
        return new PlotDataSelection
        {
            RowIndices = [],
            Panels =
            [
                new PlotPanelSelection
                {
                    Label = AllDataLabel,
                    RowIndices = [],
                    Series =
                    [
                        new PlotSeriesSelection
                        {
                            Label = AllDataLabel,
                            RowIndices = []
                        }
                    ]
                }
            ],
            SeriesLabels = [AllDataLabel],
            IsSubsetActive = isSubsetActive,
            FilteredOutRowCount = sourceRowCount,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Filter after column lookup; a null ColumnIndex marks a column that was not found.
    /// </summary>
    private sealed record ResolvedFilter(
        int? ColumnIndex,
        IReadOnlySet<string> IncludedValues,
        bool IncludeMissing);

    /// <summary>
    /// One panel or series bucket: its label and the table row indices it holds.
    /// </summary>
    private sealed record RowGroup(string Label, List<int> Rows);
}
