/*
 * Immutable counts and statistics describing one aggregation, plus a few preview rows; every
 * property is set through an init accessor.
 */
namespace Talbevia.Core.Models;

public sealed record AggregationSummary
{
    public DatasetHierarchyLevel TargetLevel { get; init; }

    public long SourceRowCount { get; init; }

    public long SelectedRowCount { get; init; }

    public long ExcludedRowCount { get; init; }

    /// <summary>
    /// Holds the number of aggregated rows, while the source, selected and excluded counts are held
    /// as long.
    /// </summary>
    public int AggregatedRowCount { get; init; }

    public double AverageSourceRowsPerAggregatedRow { get; init; }

    public int MinimumSourceRowsPerAggregatedRow { get; init; }

    public int MaximumSourceRowsPerAggregatedRow { get; init; }

    public int FeatureCount { get; init; }

    public int MetadataColumnCount { get; init; }

    /// <summary>
    /// Defaults to an empty array when no preview rows are given.
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string?>> PreviewRows { get; init; } =
        Array.Empty<IReadOnlyDictionary<string, string?>>();
}
