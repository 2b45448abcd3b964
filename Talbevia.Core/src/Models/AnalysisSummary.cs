/*
 * Immutable record of total and included cell counts, per-name population and marker-positive
 * counts, and warning messages, each collection starting empty.
 */
namespace Talbevia.Core.Models;

public sealed record AnalysisSummary
{
    public long TotalCellCount { get; init; }
    public long IncludedCellCount { get; init; }

    /// <summary>
    /// The default dictionary ignores key case, but a dictionary assigned through init keeps its
    /// own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, long> PopulationCounts { get; init; } =
        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, long> MarkerPositiveCounts { get; init; } =
        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
