namespace Talbevia.Core.Models;

/// <summary>
/// One committed plot: its type, column roles, viewing subset, paneling and export choices.
/// </summary>
public sealed record PlotConfiguration
{
    public string Id { get; init; } = string.Empty;
    public string? Title { get; init; }
    public PlotType PlotType { get; init; }
    public string? XColumn { get; init; }
    public string? YColumn { get; init; }
    public string? ColorColumn { get; init; }
    public string? PanelColumn { get; init; }
    public PlotSubsetDefinition Subset { get; init; } = new();

    /// <summary>
    /// 12 is the limit the selection services fall back to for a non-positive value.
    /// </summary>
    public int MaximumPanels { get; init; } = 12;

    public bool UseSharedPanelAxes { get; init; } = true;

    /// <summary>
    /// 30 is the bin count the preview falls back to for a non-positive value.
    /// </summary>
    public int HistogramBinCount { get; init; } = 30;

    public PlotExportConfiguration Export { get; init; } = new();
}

/// <summary>
/// Viewing subset of a plot; every active filter must match for a row to be shown.
/// </summary>
public sealed record PlotSubsetDefinition
{
    public IReadOnlyList<PlotCategoricalFilterDefinition> Filters { get; init; } = [];
}

/// <summary>
/// Keeps rows whose trimmed value in Column is one of IncludedValues (ignoring case), and rows with
/// a blank value when IncludeMissing is set.
/// </summary>
public sealed record PlotCategoricalFilterDefinition
{
    public string Column { get; init; } = string.Empty;
    public IReadOnlyList<string> IncludedValues { get; init; } = [];
    public bool IncludeMissing { get; init; }
}

public sealed record PlotExportConfiguration
{
    public string? FileNameStem { get; init; }
    public IReadOnlyList<PlotExportFormat> Formats { get; init; } = [];
    public bool IncludeInFigureDeck { get; init; } = true;
}

/// <summary>
/// Rows selected for a plot, grouped into panels and series (see PlotDataSelectionService).
/// </summary>
public sealed record PlotDataSelection
{
    public IReadOnlyList<int> RowIndices { get; init; } = [];
    public IReadOnlyList<PlotPanelSelection> Panels { get; init; } = [];
    public IReadOnlyList<string> SeriesLabels { get; init; } = [];
    public bool IsSubsetActive { get; init; }
    public int FilteredOutRowCount { get; init; }
    public int OmittedPanelCount { get; init; }
    public int OmittedPanelRowCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record PlotPanelSelection
{
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<int> RowIndices { get; init; } = [];
    public IReadOnlyList<PlotSeriesSelection> Series { get; init; } = [];
}

public sealed record PlotSeriesSelection
{
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<int> RowIndices { get; init; } = [];
}

/// <summary>
/// One page of plot panels (see PlotFacetLayoutService). Panels holds every available panel,
/// VisiblePanels only those on the current page.
/// </summary>
public sealed record PlotFacetLayout
{
    public IReadOnlyList<int> RowIndices { get; init; } = [];
    public IReadOnlyList<int> RenderableRowIndices { get; init; } = [];
    public IReadOnlyList<int> VisibleRowIndices { get; init; } = [];
    public IReadOnlyList<PlotPanelSelection> Panels { get; init; } = [];
    public IReadOnlyList<PlotPanelSelection> VisiblePanels { get; init; } = [];
    public IReadOnlyList<string> SeriesLabels { get; init; } = [];
    public int TotalPanelCount { get; init; }
    public int AvailablePanelCount { get; init; }
    public int OmittedPanelCount { get; init; }
    public int OmittedPanelRowCount { get; init; }

    /// <summary>Zero-based.</summary>
    public int PageIndex { get; init; }

    /// <summary>At least one, like every layout the service builds.</summary>
    public int PageCount { get; init; } = 1;

    public int PanelsPerPage { get; init; } = 4;
    public bool UseSharedAxes { get; init; }
    public PlotAxisRange? XAxisRange { get; init; }
    public PlotAxisRange? YAxisRange { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    public bool CanGoToPreviousPage => PageIndex > 0;

    public bool CanGoToNextPage => PageIndex + 1 < PageCount;
}

/// <summary>
/// 4 panels per page is the size the layout service falls back to for a non-positive value.
/// </summary>
public sealed record PlotFacetPageRequest
{
    public int PageIndex { get; init; }
    public int PanelsPerPage { get; init; } = 4;
}

public sealed record PlotAxisRange
{
    public double Minimum { get; init; }
    public double Maximum { get; init; }
}
