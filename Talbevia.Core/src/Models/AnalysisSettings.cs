namespace Talbevia.Core.Models;

/// <summary>
/// Everything one analysis run needs; saved and loaded as a JSON settings file.
/// </summary>
public sealed record AnalysisSettings
{
    public DatasetManifest Manifest { get; init; } = new();
    public FeatureColumnMapping FeatureColumns { get; init; } = new();
    public MetadataMapping Metadata { get; init; } = new();
    public IReadOnlyList<ManualMetadataColumnDefinition> ManualMetadataColumns { get; init; } = [];
    public IReadOnlyList<PopulationRulePipelineDefinition> PopulationRulePipelines { get; init; } = [];
    public IReadOnlyList<GateDefinition> Gates { get; init; } = [];
    public IReadOnlyList<PopulationGateDefinition> PopulationGates { get; init; } = [];

    /// <summary>
    /// When false, gates only label rows and every row stays included.
    /// </summary>
    public bool UseGatedAreaOnly { get; init; }

    public IReadOnlyList<DensityQcRule> DensityQcRules { get; init; } = [];
    public IReadOnlyList<ThresholdDefinition> Thresholds { get; init; } = [];
    public IReadOnlyList<string> SummaryGroupingColumns { get; init; } = [];
    public FieldOfViewSpatialSummaryOptions? FieldOfViewSpatialSummary { get; init; }

    /// <summary>
    /// UTC time of the export these settings were recorded for; null before any export.
    /// </summary>
    public DateTimeOffset? ExportTimestamp { get; init; }

    public IReadOnlyList<PlotConfiguration> PlotConfigurations { get; init; } = [];
    public AnalysisWorkspaceDefinition AnalysisWorkspace { get; init; } = new();
    public AnalysisWorkspaceDefinition AggregatedAnalysisWorkspace { get; init; } = new();
    public AggregationDefinition? Aggregation { get; init; }
}

/// <summary>
/// A metadata column typed in by hand: one value per plate and well.
/// </summary>
public sealed record ManualMetadataColumnDefinition
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<ManualMetadataValueDefinition> Values { get; init; } = [];
}
