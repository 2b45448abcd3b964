namespace Talbevia.Core.Models;

/// <summary>
/// Tables and diagnostics of one analysis run (see AnalysisRunner). OutputFolder is empty and
/// ExportedFiles empty when the run was not exported.
/// </summary>
public sealed record AnalysisRunResult
{
    /// <summary>
    /// The requested settings with resolved columns, gates and thresholds filled in.
    /// </summary>
    public AnalysisSettings EffectiveSettings { get; init; } = new();

    public FeatureTableProfile FeatureTableProfile { get; init; } = new();
    public required AnalysisTable AnnotatedCells { get; init; }
    public required AnalysisTable WellSummary { get; init; }
    public required AnalysisTable ConditionSummary { get; init; }
    public MetadataJoinDiagnostics? MetadataJoinDiagnostics { get; init; }
    public FieldOfViewSpatialSummaryResult? FieldOfViewSpatialSummary { get; init; }
    public AnalysisSummary Summary { get; init; } = new();
    public string OutputFolder { get; init; } = string.Empty;
    public IReadOnlyList<string> ExportedFiles { get; init; } = [];
    public IReadOnlyList<AnalysisStageTiming> StageTimings { get; init; } = [];
}
