/*
 * Result of an aggregation run: the aggregated dataset, its summary, diagnostics and the measures
 * used for selection.
 */
namespace Talbevia.Core.Models;

public sealed record AggregationResult
{
    public AnalysisDataset Dataset { get; init; } = new();
    public AggregationSummary Summary { get; init; } = new();
    public IReadOnlyList<AggregationDiagnostic> Diagnostics { get; init; } = [];
    public IReadOnlyList<string> MeasuresUsedForSelection { get; init; } = [];
}
