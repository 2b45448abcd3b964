namespace Talbevia.Core.Models;

/// <summary>
/// Describes how a prediction recipe was resolved against the analyzed data.
/// </summary>
public sealed record PredictionRecipeResolution
{
    /// <summary>
    /// Gets the recipe whose column mapping is being resolved.
    /// </summary>
    public required PredictionRecipe Recipe { get; init; }

    /// <summary>
    /// Gets the resolved prediction class column name.
    /// </summary>
    public string ClassColumn { get; init; } = string.Empty;

    /// <summary>
    /// Gets the feature columns that are present in the analyzed data.
    /// </summary>
    public IReadOnlyList<string> FeatureColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the grouping columns that remain in the analyzed data.
    /// </summary>
    public IReadOnlyList<string> GroupColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets a value indicating whether cell-object grouped holdout should still be used.
    /// </summary>
    public bool UseCellObjectHoldout { get; init; }

    /// <summary>
    /// Gets the explicit class selection, if one was configured.
    /// </summary>
    public PredictionClassSelection ClassSelection { get; init; } = new();

    /// <summary>
    /// Gets the effective normalization options.
    /// </summary>
    public PredictionNormalizationOptions Normalization { get; init; } = new();

    /// <summary>
    /// Gets recipe feature columns that are missing from the current data.
    /// </summary>
    public IReadOnlyList<string> MissingFeatureColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets warnings emitted while resolving the recipe.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Summarizes score-only applications per class.
/// </summary>
public sealed record PredictionScoreOnlyClassSummary
{
    /// <summary>
    /// Gets the user-facing class label.
    /// </summary>
    public string ClassLabel { get; init; } = string.Empty;

    /// <summary>
    /// Gets the number of prediction records.
    /// </summary>
    public int RowCount { get; init; }

    /// <summary>
    /// Gets predicted label counts.
    /// </summary>
    public IReadOnlyDictionary<string, int> PredictionCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);
}
