using System;
using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Declarative request for statistical analysis of a measurement table.
/// </summary>
public sealed record StatisticalAnalysisRequest
{
    /// <summary>
    /// Statistical comparison families to evaluate.
    /// </summary>
    public IReadOnlyList<StatisticalComparisonRequest> Comparisons { get; init; } = Array.Empty<StatisticalComparisonRequest>();
}
