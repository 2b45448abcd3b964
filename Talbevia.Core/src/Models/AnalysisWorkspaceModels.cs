namespace Talbevia.Core.Models;

/// <summary>
/// Ordered, user-authored blocks of an analysis workspace, saved with the settings.
/// </summary>
public sealed record AnalysisWorkspaceDefinition
{
    public IReadOnlyList<AnalysisWorkspaceBlockDefinition> Blocks { get; init; } = [];
}

/// <summary>
/// A plot block carries Plot (and optionally Statistics); a text block carries Text.
/// </summary>
public sealed record AnalysisWorkspaceBlockDefinition
{
    public string Id { get; init; } = string.Empty;
    public AnalysisWorkspaceBlockType BlockType { get; init; }
    public PlotConfiguration? Plot { get; init; }
    public PlotStatisticsConfiguration? Statistics { get; init; }
    public AnalysisTextBlockDefinition? Text { get; init; }
}

public sealed record AnalysisTextBlockDefinition
{
    public string Title { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
}

/// <summary>
/// Drawable coordinates for one plot block (see AnalysisWorkspacePlotPreviewService).
/// </summary>
public sealed record AnalysisWorkspacePlotPreview
{
    public string PlotId { get; init; } = string.Empty;
    public PlotType PlotType { get; init; }
    public PlotFacetLayout Layout { get; init; } = new();
    public IReadOnlyList<AnalysisWorkspacePlotPanel> Panels { get; init; } = [];
    public IReadOnlyList<AnalysisWorkspacePlotPanel> VisiblePanels { get; init; } = [];
    public PlotAxisRange? XAxisRange { get; init; }
    public PlotAxisRange? YAxisRange { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Set when a scatter with a categorical X column was drawn as one summary point per category.
    /// </summary>
    public bool IsGroupedSummary { get; init; }

    public bool YDisplayAsPercentage { get; init; }
    public StatisticalAnalysisResult? Statistics { get; init; }
}

public sealed record AnalysisWorkspacePlotPanel
{
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<AnalysisWorkspacePlotSeries> Series { get; init; } = [];
    public string? StatisticalSummary { get; init; }
}
