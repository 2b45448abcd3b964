namespace Talbevia.Core.Models;

/// <summary>
/// The omnibus comparison between more than two groups. When <see cref="StratumValues"/> is
/// non-empty, the result applies within that stratum.
/// </summary>
public sealed record StatisticalOverallTestResult
{
    public string ComparisonId { get; init; } = string.Empty;

    public string MeasurementColumn { get; init; } = string.Empty;

    public string GroupColumn { get; init; } = string.Empty;

    /// <summary>
    /// The default ignores key case; a dictionary set at init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> StratumValues { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public StatisticalOverallTest Test { get; init; }

    public int GroupCount { get; init; }

    public int TotalCount { get; init; }

    public bool IsValid { get; init; }

    public string? Diagnostic { get; init; }

    /// <summary>
    /// Statistic and the values below are nullable and may be absent; read them together with
    /// IsValid and Diagnostic.
    /// </summary>
    public double? Statistic { get; init; }

    public double? NumeratorDegreesOfFreedom { get; init; }

    public double? DenominatorDegreesOfFreedom { get; init; }

    public double? PValue { get; init; }
}
