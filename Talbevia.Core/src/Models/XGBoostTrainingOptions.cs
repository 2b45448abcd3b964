/*
 * Immutable set of training settings with defaults, covering the test split, grouping, outcome
 * scoping, tree and thread settings, and feature, class and normalization choices; callers change
 * values with object initializers or `with` expressions.
 */
namespace Talbevia.Core.Models;

public sealed record XGBoostTrainingOptions
{
    public double TestFraction { get; init; } = 0.3;

    public int SplitSeed { get; init; } = 17;

    public int MinimumRowsPerClass { get; init; } = 2;

    public IReadOnlyList<string> GroupColumns { get; init; } = [];

    public bool UseCellObjectHoldout { get; init; }

    public string OutcomeScopeColumn { get; init; } = string.Empty;

    public string OutcomeScopeValue { get; init; } = string.Empty;

    /// <summary>
    /// Keeps one processor free but never drops below one, so 8 processors give 7 threads and 1
    /// processor gives 1.
    /// </summary>
    public int NumberOfThreads { get; init; } = Math.Max(1, Environment.ProcessorCount - 1);

    public int NumberOfTrees { get; init; } = 200;

    public int MaximumDepth { get; init; } = 6;

    public float LearningRate { get; init; } = 0.05f;

    public PredictionFeatureSelectionResult? FeatureSelection { get; init; }

    public PredictionClassSelection ClassSelection { get; init; } = new();

    public PredictionNormalizationOptions Normalization { get; init; } = new();
}
