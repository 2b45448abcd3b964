using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// One declarative statistical comparison family.
/// </summary>
public sealed record StatisticalComparisonRequest
{
    /// <summary>
    /// Stable comparison identifier copied to results.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Column containing treatment or condition labels.
    /// </summary>
    public string GroupColumn { get; init; } = string.Empty;

    /// <summary>
    /// Numeric measurement columns to compare.
    /// </summary>
    public IReadOnlyList<string> MeasurementColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional columns defining strata such as marker or replicate.
    /// </summary>
    public IReadOnlyList<string> StratumColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Overall significance test to report.
    /// </summary>
    public StatisticalOverallTest OverallTest { get; init; }

    /// <summary>
    /// Error‑bar statistic family for group summaries.
    /// </summary>
    public StatisticalErrorBarType ErrorBarType { get; init; }

    /// <summary>
    /// Control or reference group selection.
    /// </summary>
    public StatisticalControlSelection Control { get; init; } = new();
}
