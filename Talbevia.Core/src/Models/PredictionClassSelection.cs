namespace Talbevia.Core.Models;

/// <summary>Separates labels used for supervised training from labels retained for unbiased score-only evaluation.</summary>
public sealed record PredictionClassSelection
{
    /// <summary>Gets the class labels that may enter model fitting and hyperparameter selection.</summary>
    public IReadOnlyList<string> TrainingClassLabels { get; init; } = Array.Empty<string>();

    /// <summary>Gets class labels excluded from fitting and used only for label-free score distributions and diagnostics.</summary>
    public IReadOnlyList<string> ScoreOnlyClassLabels { get; init; } = Array.Empty<string>();
}
