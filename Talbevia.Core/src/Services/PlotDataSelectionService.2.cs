/*
 * Turns a table and plot configuration into row indices grouped into panels and, within each
 * panel, colour series. Select first resolves the active categorical subset filters and returns
 * one empty panel if any filter names an unknown column. Otherwise it keeps the rows that pass
 * every filter, groups them by the panel column, caps the panel count and hands each group to
 * BuildPanel to split by the colour column. Grouping and sorting ignore case throughout. Problems
 * are collected as warnings on the result instead of being thrown.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class PlotDataSelectionService
{
    /// <summary>
    /// Group key used when no panel or colour column applies, and the label of the fallback empty
    /// panel and series.
    /// </summary>
    public const string AllDataLabel = "All data";
    /// <summary>
    /// ReadCategory groups blank or whitespace-only cells under this label instead of an empty key.
    /// </summary>
    public const string MissingValueLabel = "(missing)";
    /// <summary>
    /// Used when the configured MaximumPanels is zero or negative.
    /// </summary>
    private const int DefaultMaximumPanels = 12;

    public PlotDataSelection Select(AnalysisTable table, PlotConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(configuration);

        var warnings = new List<string>();
        // A null Subset means no filters, so every row passes.
        var filters = configuration.Subset?.Filters ?? Array.Empty<PlotCategoricalFilterDefinition>();
        // Inactive filters are dropped before resolution, so they neither remove rows nor set
        // IsSubsetActive.
        var activeFilters = filters.Where(IsActive)
            .Select(filter => ResolveFilter(table, filter, warnings))
            .ToArray();
        bool isSubsetActive = activeFilters.Length > 0;
        // A filter on an unknown column empties the whole selection instead of being ignored, so
        // FilteredOutRowCount equals the table's row count.
        if (activeFilters.Any(filter => !filter.ColumnIndex.HasValue))
            return EmptySelection(table.RowCount, isSubsetActive, warnings);

        // Filters combine with AND; with no active filters All is true for every row, so all rows
        // are kept in ascending index order.
        int[] filteredRows = Enumerable.Range(0, table.RowCount)
            .Where(rowIndex => activeFilters.All(filter => Matches(table, rowIndex, filter)))
            .ToArray();

        int? colorColumnIndex = ResolveOptionalColumn(table, configuration.ColorColumn, "Color", warnings);
        int? panelColumnIndex = ResolveOptionalColumn(table, configuration.PanelColumn, "Panel", warnings);
        int maximumPanels = configuration.MaximumPanels > 0
            ? configuration.MaximumPanels
            : DefaultMaximumPanels;
        if (configuration.MaximumPanels <= 0)
            warnings.Add($"MaximumPanels must be positive; using {DefaultMaximumPanels}.");

        // Because keys compare ignoring case, "North" and "north" share one panel whose label is
        // the spelling from the lowest row index, since rows are grouped in index order.
        var allPanelGroups = filteredRows
            .GroupBy(
                rowIndex => panelColumnIndex.HasValue ? ReadCategory(table, rowIndex, panelColumnIndex.Value) : AllDataLabel,
                StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Example: with 15 categories and a limit of 12, the first 12 in sorted order become
        // panels and 3 are omitted; their rows stay in RowIndices but belong to no panel.
        var panelGroups = allPanelGroups.Take(maximumPanels).ToArray();
        var omittedPanelGroups = allPanelGroups.Skip(maximumPanels).ToArray();
        if (omittedPanelGroups.Length > 0)
            warnings.Add(
                $"Panel column '{configuration.PanelColumn}' has {allPanelGroups.Length:N0} categories; " +
                $"showing the first {maximumPanels:N0}. Increase MaximumPanels or narrow the subset to show more.");

        var panels = panelGroups.Select(group => BuildPanel(table, group.Key, group.ToArray(), colorColumnIndex))
            .ToArray();
        // When no row survives filtering, one empty panel is still built, so callers always
        // receive at least one panel.
        if (panels.Length == 0)
            panels = new[] { BuildPanel(table, AllDataLabel, Array.Empty<int>(), colorColumnIndex) };

        // Labels are merged across panels ignoring case, so every panel shares one sorted legend.
        var seriesLabels = panels
            .SelectMany(panel => panel.Series)
            .Select(series => series.Label)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // FilteredOutRowCount counts only rows removed by filters; rows in omitted panels are
        // reported separately through OmittedPanelRowCount.
        return new PlotDataSelection
        {
            RowIndices = filteredRows,
            Panels = panels,
            SeriesLabels = seriesLabels,
            IsSubsetActive = isSubsetActive,
            FilteredOutRowCount = table.RowCount - filteredRows.Length,
            OmittedPanelCount = omittedPanelGroups.Length,
            OmittedPanelRowCount = omittedPanelGroups.Sum(group => group.Count()),
            Warnings = warnings
        };
    }

    /// <summary>
    /// An unknown column resolves to a null ColumnIndex, which Select treats as "show nothing".
    /// Included values are trimmed, blanks are dropped, and the rest match ignoring case.
    /// </summary>
    private static ResolvedFilter ResolveFilter(
        AnalysisTable table,
        PlotCategoricalFilterDefinition filter,
        ICollection<string> warnings)
    {
        if (!table.TryGetColumnIndex(filter.Column, out int columnIndex))
        {
            warnings.Add($"Subset column '{filter.Column}' was not found; no rows are shown.");
            return new ResolvedFilter(null, new HashSet<string>(StringComparer.OrdinalIgnoreCase), filter.IncludeMissing);
        }

        var includedValues = filter.IncludedValues
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ResolvedFilter(columnIndex, includedValues, filter.IncludeMissing);
    }

    /// <summary>
    /// A blank request means no grouping and adds no warning, while an unknown name adds a warning
    /// and also falls back to one group.
    /// </summary>
    private static int? ResolveOptionalColumn(
        AnalysisTable table,
        string? requestedColumn,
        string role,
        ICollection<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(requestedColumn))
            return null;
        if (table.TryGetColumnIndex(requestedColumn, out int columnIndex))
            return columnIndex;
        warnings.Add($"{role} column '{requestedColumn}' was not found; using one '{AllDataLabel}' group.");
        return null;
    }

    /// <summary>
    /// A filter counts only if it names a column and either admits missing values or lists at least
    /// one non-blank value.
    /// </summary>
    private static bool IsActive(PlotCategoricalFilterDefinition filter) =>
        !string.IsNullOrWhiteSpace(filter.Column) &&
        (filter.IncludeMissing || filter.IncludedValues.Any(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Whitespace-only cells count as missing; other cells are trimmed before lookup, so " North "
    /// matches an included "north".
    /// </summary>
    private static bool Matches(AnalysisTable table, int rowIndex, ResolvedFilter filter)
    {
        if (!filter.ColumnIndex.HasValue)
            return false;
        string value = table.GetString(rowIndex, filter.ColumnIndex.Value);
        if (string.IsNullOrWhiteSpace(value))
            return filter.IncludeMissing;
        return filter.IncludedValues.Contains(value.Trim());
    }

    private static PlotPanelSelection BuildPanel(
        AnalysisTable table,
        string label,
        IReadOnlyList<int> rowIndices,
        int? colorColumnIndex)
    {
        // Rows keep their panel order inside each series, and series are sorted by label ignoring
        // case.
        var series = rowIndices.GroupBy(
                rowIndex => colorColumnIndex.HasValue ? ReadCategory(table, rowIndex, colorColumnIndex.Value) : AllDataLabel,
                StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new PlotSeriesSelection { Label = group.Key, RowIndices = group.ToArray() })
            .ToArray();
        // An empty panel still gets one empty series, so renderers can rely on each panel having a
        // series.
        if (series.Length == 0)
            series = new[] { new PlotSeriesSelection { Label = AllDataLabel, RowIndices = Array.Empty<int>() } };
        return new PlotPanelSelection { Label = label, RowIndices = rowIndices, Series = series };
    }

    private static string ReadCategory(AnalysisTable table, int rowIndex, int columnIndex)
    {
        string value = table.GetString(rowIndex, columnIndex);
        return string.IsNullOrWhiteSpace(value) ? MissingValueLabel : value.Trim();
    }

    /// <summary>
    /// One panel holding one series, both with the default label and no rows; the collected
    /// warnings pass through unchanged.
    /// </summary>
    private static PlotDataSelection EmptySelection(
        int sourceRowCount,
        bool isSubsetActive,
        IReadOnlyList<string> warnings) =>
        new()
        {
            RowIndices = Array.Empty<int>(),
            Panels = new[]
            {
                new PlotPanelSelection
                {
                    Label = AllDataLabel,
                    RowIndices = Array.Empty<int>(),
                    Series = new[]
                    {
                        new PlotSeriesSelection { Label = AllDataLabel, RowIndices = Array.Empty<int>() }
                    }
                }
            },
            SeriesLabels = new[] { AllDataLabel },
            IsSubsetActive = isSubsetActive,
            FilteredOutRowCount = sourceRowCount,
            Warnings = warnings
        };

    /// <summary>
    /// A null ColumnIndex marks a filter whose column was not found.
    /// </summary>
    private sealed record ResolvedFilter(
        int? ColumnIndex,
        IReadOnlySet<string> IncludedValues,
        bool IncludeMissing);
}
