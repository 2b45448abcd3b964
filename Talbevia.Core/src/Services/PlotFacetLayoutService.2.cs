/*
 * Builds a paged facet layout on top of PlotDataSelectionService. Create asks the selection for
 * every panel by overriding MaximumPanels with int.MaxValue, then applies the real cap itself, so
 * it can report the total, available and omitted counts. It then splits the available panels into
 * pages, clamps the requested page and, when enabled, computes shared X and Y axis ranges. The
 * selection's warnings are merged with its own.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class PlotFacetLayoutService
{
    private const int DefaultMaximumPanels = 12;
    private const int DefaultPanelsPerPage = 4;

    private readonly PlotDataSelectionService _selectionService;

    /// <summary>
    /// Creates its own selection service when none is supplied.
    /// </summary>
    public PlotFacetLayoutService() : this(new PlotDataSelectionService())
    {
    }

    public PlotFacetLayoutService(PlotDataSelectionService selectionService) =>
        _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));

    public PlotFacetLayout Create(
        AnalysisTable table,
        PlotConfiguration configuration,
        PlotFacetPageRequest? request = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(configuration);
        // A null request is replaced by a default one, whose PanelsPerPage and PageIndex are then
        // checked below like any other.
        request ??= new PlotFacetPageRequest();

        var warnings = new List<string>();
        int maximumPanels = configuration.MaximumPanels > 0
            ? configuration.MaximumPanels
            : DefaultMaximumPanels;
        if (configuration.MaximumPanels <= 0)
            warnings.Add($"MaximumPanels must be positive; using {DefaultMaximumPanels}.");
        int panelsPerPage = request.PanelsPerPage > 0 ? request.PanelsPerPage : DefaultPanelsPerPage;
        if (request.PanelsPerPage <= 0)
            warnings.Add($"PanelsPerPage must be positive; using {DefaultPanelsPerPage}.");

        // The with expression copies the configuration, so the caller's MaximumPanels is
        // untouched. Because the selection never reaches its own cap or MaximumPanels warning,
        // each warning is added here only once.
        var unlimitedSelection = _selectionService.Select(
            table,
            configuration with { MaximumPanels = int.MaxValue });
        warnings.AddRange(unlimitedSelection.Warnings);

        // The selection always returns at least one panel, so this count is at least 1.
        int totalPanelCount = unlimitedSelection.Panels.Count;
        var availablePanels = unlimitedSelection.Panels.Take(maximumPanels).ToArray();
        var omittedPanels = unlimitedSelection.Panels.Skip(maximumPanels).ToArray();
        if (omittedPanels.Length > 0)
            warnings.Add(
                $"Panel column '{configuration.PanelColumn}' has {totalPanelCount:N0} categories; " +
                $"the MaximumPanels limit allows {availablePanels.Length:N0} and omits {omittedPanels.Length:N0}. " +
                "Increase MaximumPanels or narrow the subset to make more panels available.");

        // Example: 10 available panels at 4 per page give ceiling(2.5) = 3 pages; the minimum is
        // 1.
        int pageCount = Math.Max(1, (int)Math.Ceiling(availablePanels.Length / (double)panelsPerPage));
        // Any out-of-range index, negatives included, is clamped; PageIndex 5 with 3 pages shows
        // index 2, reported as "page 3 of 3".
        int pageIndex = Math.Clamp(request.PageIndex, 0, pageCount - 1);
        if (pageIndex != request.PageIndex)
            warnings.Add(
                $"Panel page {request.PageIndex + 1:N0} is unavailable; " +
                $"showing page {pageIndex + 1:N0} of {pageCount:N0}.");
        // The last page may be partial: index 2 of the example above holds panels 9 and 10.
        var visiblePanels = availablePanels.Skip(pageIndex * panelsPerPage).Take(panelsPerPage).ToArray();
        if (pageCount > 1)
        {
            // Panel numbers are 1-based for display, giving "Showing panels 9-10 of 10".
            int firstPanel = pageIndex * panelsPerPage + 1;
            int lastPanel = firstPanel + visiblePanels.Length - 1;
            warnings.Add($"Showing panels {firstPanel:N0}-{lastPanel:N0} of {availablePanels.Length:N0}; " +
                "use Previous and Next to view other panels.");
        }

        // Rows of all available pages feed the shared axes and series labels, so ranges and legend
        // stay fixed while paging; visibleRows covers only the current page.
        int[] renderableRows = availablePanels.SelectMany(panel => panel.RowIndices).ToArray();
        int[] visibleRows = visiblePanels.SelectMany(panel => panel.RowIndices).ToArray();
        string[] seriesLabels = availablePanels.SelectMany(panel => panel.Series)
            .Select(series => series.Label)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Shared axes are used only when more than one panel is available.
        bool useSharedAxes = configuration.UseSharedPanelAxes && availablePanels.Length > 1;
        PlotAxisRange? sharedXAxis = useSharedAxes
            ? ResolveAxisRange(table, configuration.XColumn, renderableRows, "X", warnings)
            : null;
        PlotAxisRange? sharedYAxis = useSharedAxes
            ? ResolveAxisRange(table, configuration.YColumn, renderableRows, "Y", warnings)
            : null;

        // RowIndices holds every filtered row, including rows of panels omitted by the cap.
        return new PlotFacetLayout
        {
            RowIndices = unlimitedSelection.RowIndices,
            RenderableRowIndices = renderableRows,
            VisibleRowIndices = visibleRows,
            Panels = availablePanels,
            VisiblePanels = visiblePanels,
            SeriesLabels = seriesLabels,
            TotalPanelCount = totalPanelCount,
            AvailablePanelCount = availablePanels.Length,
            OmittedPanelCount = omittedPanels.Length,
            OmittedPanelRowCount = omittedPanels.Sum(panel => panel.RowIndices.Count),
            PageIndex = pageIndex,
            PageCount = pageCount,
            PanelsPerPage = panelsPerPage,
            UseSharedAxes = useSharedAxes,
            XAxisRange = sharedXAxis,
            YAxisRange = sharedYAxis,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Scans only the given rows, skipping entries flagged invalid and NaN or infinite values.
    /// Values 3, NaN and -1 give the range -1 to 3, and no usable value gives null.
    /// </summary>
    private static PlotAxisRange? ResolveAxisRange(
        AnalysisTable table,
        string? column,
        IReadOnlyList<int> rowIndices,
        string role,
        ICollection<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(column))
            return null;
        // A failed TryGetNumericColumn adds a warning and yields no range for that axis.
        if (!table.TryGetNumericColumn(column, out var numericColumn))
        {
            warnings.Add($"{role} column '{column}' was not found; a shared {role} axis range is unavailable.");
            return null;
        }

        bool hasValue = false;
        // Infinite seeds let the first usable value set both bounds.
        double minimum = double.PositiveInfinity;
        double maximum = double.NegativeInfinity;
        foreach (int rowIndex in rowIndices)
        {
            if (!numericColumn.IsValid[rowIndex])
                continue;
            double value = numericColumn.Values[rowIndex];
            if (!double.IsFinite(value))
                continue;
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
            hasValue = true;
        }
        return hasValue ? new PlotAxisRange { Minimum = minimum, Maximum = maximum } : null;
    }
}
