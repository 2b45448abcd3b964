/*
 * Holds the figures from one comparison of a group against a control group in an immutable record
 * whose properties are set at construction. Unset text fields default to empty strings rather than
 * null.
 */
using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// One pairwise comparison against a stratified-analysis control group.
/// </summary>
public sealed record StatisticalControlComparisonResult
{
    public string ComparisonId { get; init; } = string.Empty;

    public string MeasurementColumn { get; init; } = string.Empty;

    public string GroupColumn { get; init; } = string.Empty;

    /// <summary>
    /// The default dictionary matches stratum keys ignoring case. A dictionary supplied by the
    /// caller keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> StratumValues { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public StatisticalPostTestMethod Method { get; init; }

    public StatisticalMultipleComparisonAdjustment Adjustment { get; init; }

    public string ControlGroup { get; init; } = string.Empty;

    public string ComparedGroup { get; init; } = string.Empty;

    public int ControlCount { get; init; }

    public int ComparedCount { get; init; }

    public double ControlMean { get; init; }

    public double ComparedMean { get; init; }

    public double MeanDifference { get; init; }

    /// <summary>
    /// Nullable, so null means no rank difference was set for this comparison.
    /// </summary>
    public double? MeanRankDifference { get; init; }

    public double Statistic { get; init; }

    public double? DegreesOfFreedom { get; init; }

    public double RawPValue { get; init; }

    public double AdjustedPValue { get; init; }
}
