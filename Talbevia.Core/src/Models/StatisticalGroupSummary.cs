namespace Talbevia.Core.Models;

/// <summary>
/// Summary statistics for one group in a comparison. When <see cref="StratumValues"/> is
/// non-empty, the summary describes one group within a stratum; for ordinary unadjusted
/// comparisons the stratum dictionary is empty.
/// </summary>
public sealed record StatisticalGroupSummary
{
    public string ComparisonId { get; init; } = string.Empty;

    public string MeasurementColumn { get; init; } = string.Empty;

    public string GroupColumn { get; init; } = string.Empty;

    public string GroupValue { get; init; } = string.Empty;

    /// <summary>
    /// The stratifying values held fixed for this group's summary, keyed by column name.
    /// Empty for unadjusted comparisons.
    /// </summary>
    public IReadOnlyDictionary<string, string> StratumValues { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public int Count { get; init; }

    public double Mean { get; init; }

    /// <summary>
    /// Nullable, so a group can carry a count and mean with no spread or interval.
    /// </summary>
    public double? StandardDeviation { get; init; }

    public double? StandardError { get; init; }

    public double? ConfidenceInterval95Lower { get; init; }

    public double? ConfidenceInterval95Upper { get; init; }

    /// <summary>
    /// ErrorBarType tells which spread the bounds below use; they are stored apart from the 95%
    /// interval and need not equal it.
    /// </summary>
    public StatisticalErrorBarType ErrorBarType { get; init; }

    public double? ErrorBarLower { get; init; }

    public double? ErrorBarUpper { get; init; }
}
