namespace Talbevia.Core.Models;

/// <summary>
/// Deterministic diagnostic for a non-null source column whose cells could form a
/// controlled vocabulary. It is not a plate mapping and makes no claim that any metadata
/// convention is correct; callers serialize these facts beside failure detail.
/// </summary>
public sealed record MetadataControlledVocabularyCandidate
{
    public string Column { get; init; } = string.Empty;
    public int NonEmptyRowCount { get; init; }
    public int EmptyRowCount { get; init; }
    public int DistinctValueCount { get; init; }
    public double DistinctRatio { get; init; }
    public double Score { get; init; }
    /// <summary>
    /// Both lists default to empty arrays rather than null, so a candidate built without them still
    /// serializes as lists.
    /// </summary>
    public IReadOnlyList<string> ExampleValues { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
}
