using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Result of evaluating a <see cref="StatisticalAnalysisRequest"/> on a measurement table.
/// </summary>
public sealed record StatisticalAnalysisResult
{
    /// <summary>
    /// Group summaries with requested error‑bar centers and spreads.
    /// </summary>
    public IReadOnlyList<StatisticalGroupSummary> GroupSummaries { get; init; } = Array.Empty<StatisticalGroupSummary>();

    /// <summary>
    /// Overall omnibus test rows.
    /// </summary>
    public IReadOnlyList<StatisticalOverallTestResult> OverallTests { get; init; } = Array.Empty<StatisticalOverallTestResult>();

    /// <summary>
    /// Comparison‑to‑control contrasts.
    /// </summary>
    public IReadOnlyList<StatisticalControlComparisonResult> ControlComparisons { get; init; } = Array.Empty<StatisticalControlComparisonResult>();

    /// <summary>
    /// Analyzer warnings.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
