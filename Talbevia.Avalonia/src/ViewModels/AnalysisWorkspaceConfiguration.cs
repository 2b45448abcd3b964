/*
 * Immutable record that fixes which plot types, texts and statistics options the analysis block
 * editor offers, with two shared presets. CellLevel takes every default, which allows
 * cumulative-probability and histogram plots and leaves plot statistics off. AggregatedAnalysis
 * disallows those two plot types, enables statistics, marks the aggregated view and changes the
 * labels. Other variants can be built with init setters or a with expression.
 */
namespace Talbevia.Avalonia.ViewModels;

/// <summary>UI-level policy for the analysis block editor.</summary>
public sealed record AnalysisWorkspaceConfiguration
{
    public static AnalysisWorkspaceConfiguration CellLevel { get; } = new();

    public static AnalysisWorkspaceConfiguration AggregatedAnalysis { get; } = new()
    {
        ToolbarLabel = "Add aggregated analysis block",
        EmptyTitle = "Build an aggregated analysis workspace",
        EmptyDescription = "Add a scatter plot, bar chart, or notes block for the aggregated dataset. Blocks can be reordered, duplicated, removed, and restored from analysis settings.",
        AllowCumulativeProbability = false,
        AllowHistogram = false,
        EnablePlotStatistics = true,
        IsAggregatedAnalysis = true
    };

    public string ToolbarLabel { get; init; } = "Add block";
    public string EmptyTitle { get; init; } = "Build an analysis workspace";

    public string EmptyDescription { get; init; } =
        "Add a plot or notes block. Blocks can be reordered, duplicated, removed, and restored from analysis settings.";

    /// <summary>
    /// These two flags decide whether AnalysisWorkspaceViewModel adds these plot types to its
    /// available list; scatter and bar are added regardless.
    /// </summary>
    public bool AllowCumulativeProbability { get; init; } = true;
    public bool AllowHistogram { get; init; } = true;

    /// <summary>Whether the block editor may add and edit per-plot summary statistics.</summary>
    public bool EnablePlotStatistics { get; init; }

    /// <summary>True for the dedicated aggregated-analysis workspace view.</summary>
    public bool IsAggregatedAnalysis { get; init; }
}
