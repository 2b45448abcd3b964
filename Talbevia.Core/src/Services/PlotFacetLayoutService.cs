/*
 * Pages the panels of a plot. It asks PlotDataSelectionService for every panel with no limit,
 * keeps the first MaximumPanels of them as available, and slices those into pages of
 * PanelsPerPage. Out-of-range settings and page requests are corrected with a warning, and the
 * selection's warnings are merged into the same list. When shared axes are requested and more than
 * one panel is available, X and Y ranges are computed over the rows of all available panels, so
 * they stay the same from page to page.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Arranges selected analytical rows into panel pages.
/// </summary>
public sealed class PlotFacetLayoutService
{
    /// <summary>
    /// Same text as the selection service's label, which marks placeholder panels and series.
    /// </summary>
    public const string AllDataLabel = PlotDataSelectionService.AllDataLabel;

    private readonly PlotDataSelectionService _selectionService;

    /// <summary>
    /// Builds its own selection service when none is supplied.
    /// </summary>
    public PlotFacetLayoutService()
        : this(new PlotDataSelectionService())
    {
    }

    public PlotFacetLayoutService(PlotDataSelectionService selectionService)
    {
        _selectionService = selectionService
            ?? throw new ArgumentNullException(nameof(selectionService));
    }

    public PlotFacetLayout Create(
        AnalysisTable table,
        PlotConfiguration configuration,
        PlotFacetPageRequest? request = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(configuration);

        // A null request uses PlotFacetPageRequest's defaults.
        request ??= new PlotFacetPageRequest();
        List<string> warnings = [];
        // Same fallback of 12 as the selection service; the warning is raised here because
        // selection is called below with a positive limit and never sees the bad value.
        int configuredPanelLimit = configuration.MaximumPanels > 0
            ? configuration.MaximumPanels
            : 12;
        if (configuration.MaximumPanels <= 0)
        {
            warnings.Add("MaximumPanels must be positive; using 12.");
        }

        int configuredPanelsPerPage = request.PanelsPerPage > 0
            ? request.PanelsPerPage
            : 4;
        if (request.PanelsPerPage <= 0)
        {
            warnings.Add("PanelsPerPage must be positive; using 4.");
        }

        // The ordinary selection path owns filtering, colour grouping, stable category ordering, and
        // warnings. Panel omission is re-reported below for the configured panel limit.
        PlotDataSelection fullSelection = _selectionService.Select(
            table,
            configuration with { MaximumPanels = int.MaxValue });
        // With int.MaxValue as the limit, the selection adds no MaximumPanels warning of its own,
        // so merging its warnings does not repeat the checks above.
        warnings.AddRange(fullSelection.Warnings);

        // Selection always returns at least one panel, so this is 1 even for an empty subset.
        int totalPanelCount = fullSelection.Panels.Count;
        PlotPanelSelection[] availablePanels = fullSelection.Panels
            .Take(configuredPanelLimit)
            .ToArray();
        PlotPanelSelection[] omittedPanels = fullSelection.Panels
            .Skip(configuredPanelLimit)
            .ToArray();
        if (omittedPanels.Length > 0)
        {
            warnings.Add(
                $"Panel column '{configuration.PanelColumn}' has {totalPanelCount:N0} categories; " +
                $"the MaximumPanels limit allows {availablePanels.Length:N0} and omits " +
                $"{omittedPanels.Length:N0}. Increase MaximumPanels or narrow the subset " +
                "to make more panels available.");
        }

        // Example: 10 available panels at 4 per page give 3 pages; Math.Max keeps the count at
        // least 1.
        int pageCount = Math.Max(1, (int)Math.Ceiling(
            availablePanels.Length / (double)configuredPanelsPerPage));
        // A request for page index 7 of 3 pages shows index 2 and warns; a negative index shows
        // the first page.
        int pageIndex = Math.Clamp(request.PageIndex, 0, pageCount - 1);
        if (pageIndex != request.PageIndex)
        {
            warnings.Add(
                $"Panel page {request.PageIndex + 1:N0} is unavailable; showing page " +
                $"{pageIndex + 1:N0} of {pageCount:N0}.");
        }

        PlotPanelSelection[] visiblePanels = availablePanels
            .Skip(pageIndex * configuredPanelsPerPage)
            .Take(configuredPanelsPerPage)
            .ToArray();
        if (pageCount > 1)
        {
            // On the last of those 3 pages the slice skips 8 and takes the remaining 2, reported
            // as panels 9-10.
            int firstPanelNumber = pageIndex * configuredPanelsPerPage + 1;
            int lastPanelNumber = firstPanelNumber + visiblePanels.Length - 1;
            warnings.Add(
                $"Showing panels {firstPanelNumber:N0}-{lastPanelNumber:N0} of " +
                $"{availablePanels.Length:N0}; use Previous and Next to view other panels.");
        }

        // Rows of every page in panel order, used for axis ranges; unlike RowIndices, these
        // exclude rows of panels beyond MaximumPanels.
        int[] renderableRowIndices = availablePanels
            .SelectMany(panel => panel.RowIndices)
            .ToArray();
        int[] visibleRowIndices = visiblePanels
            .SelectMany(panel => panel.RowIndices)
            .ToArray();
        // Labels come from all available panels, not only the visible page, so the set does not
        // change while paging.
        string[] seriesLabels = availablePanels
            .SelectMany(panel => panel.Series)
            .Select(series => series.Label)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A single panel has nothing to share an axis with, so both ranges stay null.
        bool useSharedAxes = configuration.UseSharedPanelAxes && availablePanels.Length > 1;
        PlotAxisRange? xAxisRange = useSharedAxes
            ? ResolveAxisRange(
                table,
                configuration.XColumn,
                renderableRowIndices,
                "X",
                warnings)
            : null;
        PlotAxisRange? yAxisRange = useSharedAxes
            ? ResolveAxisRange(
                table,
                configuration.YColumn,
                renderableRowIndices,
                "Y",
                warnings)
            : null;

        return new PlotFacetLayout
        {
            RowIndices = fullSelection.RowIndices,
            RenderableRowIndices = renderableRowIndices,
            VisibleRowIndices = visibleRowIndices,
            Panels = availablePanels,
            VisiblePanels = visiblePanels,
            SeriesLabels = seriesLabels,
            TotalPanelCount = totalPanelCount,
            AvailablePanelCount = availablePanels.Length,
            OmittedPanelCount = omittedPanels.Length,
            OmittedPanelRowCount = omittedPanels.Sum(panel => panel.RowIndices.Count),
            PageIndex = pageIndex,
            PageCount = pageCount,
            PanelsPerPage = configuredPanelsPerPage,
            UseSharedAxes = useSharedAxes,
            XAxisRange = xAxisRange,
            YAxisRange = yAxisRange,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Returns the minimum and maximum of the column over the given rows, skipping rows flagged
    /// invalid and NaN or infinite values. A blank column gives null quietly, a failed numeric
    /// lookup gives null with a warning, and rows with no finite value give null. Example: values
    /// 3, NaN and -1 give Minimum -1 and Maximum 3.
    /// </summary>
    private static PlotAxisRange? ResolveAxisRange(
        AnalysisTable table,
        string? column,
        IReadOnlyList<int> rowIndices,
        string role,
        ICollection<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return null;
        }

        if (!table.TryGetNumericColumn(column, out AnalysisNumericColumn? values))
        {
            warnings.Add(
                $"{role} column '{column}' was not found; a shared {role} axis range is unavailable.");
            return null;
        }

        bool foundFiniteValue = false;
        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;
        foreach (int rowIndex in rowIndices)
        {
            if (!values.IsValid[rowIndex])
            {
                continue;
            }

            double value = values.Values[rowIndex];
            if (!double.IsFinite(value))
            {
                continue;
            }

            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
            foundFiniteValue = true;
        }

        return foundFiniteValue
            ? new PlotAxisRange
            {
                Minimum = minimum,
                Maximum = maximum
            }
            : null;
    }
}
