namespace Talbevia.Core.Models;

/// <summary>
/// Class probabilities of one evaluated row. ClassProbabilities follows the order of the class
/// labels; Confidence is the probability of PredictedClass.
/// </summary>
public sealed record ClassificationProbabilityPrediction
{
    public int SourceRowIndex { get; init; }
    public string ActualClass { get; init; } = string.Empty;
    public string PredictedClass { get; init; } = string.Empty;
    public double Confidence { get; init; }
    public IReadOnlyList<double> ClassProbabilities { get; init; } = [];
}

/// <summary>
/// Histogram of the true-class probability for the rows of one actual class.
/// </summary>
public sealed record ClassificationProbabilitySeries
{
    public string ActualClass { get; init; } = string.Empty;
    public int RowCount { get; init; }
    public IReadOnlyList<ClassificationProbabilityBin> Bins { get; init; } = [];
}

public sealed record ClassificationProbabilityBin
{
    /// <summary>Bin centre on the 0-1 probability axis.</summary>
    public double Probability { get; init; }
    public double Density { get; init; }
    public double CumulativeFraction { get; init; }
    public int Count { get; init; }
}

/// <summary>
/// One reliability-curve bucket of prediction confidence.
/// </summary>
public sealed record ClassificationCalibrationBin
{
    public double LowerBound { get; init; }
    public double UpperBound { get; init; }
    public double MeanConfidence { get; init; }
    public double ObservedAccuracy { get; init; }
    public double RowFraction { get; init; }
    public int Count { get; init; }
}

public sealed record ClassificationConfusionMatrixCell
{
    public string ActualClass { get; init; } = string.Empty;
    public string PredictedClass { get; init; } = string.Empty;
    public int Count { get; init; }
}

/// <summary>
/// A data row left out of the evaluation, and why.
/// </summary>
public sealed record ClassificationSkippedRowDiagnostic
{
    public int SourceRowIndex { get; init; }
    public ClassificationRowSkipReason Reason { get; init; }
}

/// <summary>
/// A requested feature column left out of the evaluation, and why.
/// </summary>
public sealed record ClassificationSkippedFeatureDiagnostic
{
    public string FeatureColumn { get; init; } = string.Empty;
    public ClassificationFeatureSkipReason Reason { get; init; }
}
