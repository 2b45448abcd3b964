namespace Talbevia.Avalonia.Controls;

/// <summary>
/// Named visualisation of prediction evaluation results.
/// </summary>
public enum PredictionEvaluationChartKind
{
    /// <summary>Class probability distribution.</summary>
    ProbabilityDistribution,

    /// <summary>Actual-by-predicted confusion heatmap.</summary>
    ConfusionHeatmap,

    /// <summary>Confidence calibration curve.</summary>
    Calibration,
}
