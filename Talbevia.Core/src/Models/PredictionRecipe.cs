using System.Text.Json.Serialization;

namespace Talbevia.Core.Models;

/// <summary>Versioned, portable description of a trained classifier and its prediction preprocessing contract.</summary>
public sealed record PredictionRecipe
{
    /// <summary>The current schema revision.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Gets the schema revision.</summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Gets a human-readable recipe name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; init; } = "Talbevia prediction recipe";

    /// <summary>Gets the classifier backend recorded by the recipe.</summary>
    [JsonPropertyName("backend")]
    public string Backend { get; init; } = BackendRegistry.Xgboost;

    /// <summary>Gets the required feature columns in model order.</summary>
    [JsonPropertyName("features")]
    public IReadOnlyList<string> FeatureColumns { get; init; } = Array.Empty<string>();

    /// <summary>Gets the optional label column used to compare predictions.</summary>
    [JsonPropertyName("classColumn")]
    public string ClassColumn { get; init; } = string.Empty;

    /// <summary>Gets labels used for model fitting and selection.</summary>
    [JsonPropertyName("trainingClasses")]
    public IReadOnlyList<string> TrainingClassLabels { get; init; } = Array.Empty<string>();

    /// <summary>Gets labels present for score-only external evaluation.</summary>
    [JsonPropertyName("controlClasses")]
    public IReadOnlyList<string> ScoreOnlyClassLabels { get; init; } = Array.Empty<string>();

    /// <summary>Gets the fitted normalization contract.</summary>
    [JsonPropertyName("normalization")]
    public PredictionRecipeNormalization Normalization { get; init; } = new();

    /// <summary>Gets the training holdout fraction used for probability calibration and threshold selection.</summary>
    [JsonPropertyName("holdoutFraction")]
    public double HoldoutFraction { get; init; } = PredictionTrainer.DefaultHoldoutFraction;

    /// <summary>Gets grouping columns used for cell/object-aware splitting.</summary>
    [JsonPropertyName("groupColumns")]
    public IReadOnlyList<string> GroupColumns { get; init; } = Array.Empty<string>();

    /// <summary>Gets whether object hygiene enforced cell-level splitting.</summary>
    [JsonPropertyName("cellObjectHoldout")]
    public bool UseCellObjectHoldout { get; init; }

    /// <summary>Gets the optional column retained as metadata for post-prediction outcome analysis.</summary>
    [JsonPropertyName("outcomeScopeColumn")]
    public string OutcomeScopeColumn { get; init; } = string.Empty;

    /// <summary>Gets the selected outcome value from <see cref="OutcomeScopeColumn"/>.</summary>
    [JsonPropertyName("outcomeScopeValue")]
    public string OutcomeScopeValue { get; init; } = string.Empty;

    /// <summary>Gets additional cleaned labels consulted when resolving explicit profile roles.</summary>
    [JsonPropertyName("columnAliases")]
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ColumnAliases { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets a value indicating whether model metadata supplied the recipe instead of an inference-recipe JSON file.</summary>
    [JsonIgnore]
    public bool IsDerivedFromModelMetadata { get; init; }
}

/// <summary>Describes fit-time normalization without storing instance-specific statistics in the model.</summary>
public sealed record PredictionRecipeNormalization
{
    /// <summary>Gets the normalization method.</summary>
    [JsonPropertyName("method")]
    public string Method { get; init; } = PredictionRecipeServiceNames.NoNormalization;

    /// <summary>Gets resource/group columns that are fit independently.</summary>
    [JsonPropertyName("groupColumns")]
    public IReadOnlyList<string> GroupColumns { get; init; } = Array.Empty<string>();

    /// <summary>Gets the lower quantile for robust minimum-maximum normalization.</summary>
    [JsonPropertyName("lowerQuantile")]
    public double LowerQuantile { get; init; } = PredictionTrainer.DefaultLowerQuantile;

    /// <summary>Gets the upper quantile for robust minimum-maximum normalization.</summary>
    [JsonPropertyName("upperQuantile")]
    public double UpperQuantile { get; init; } = PredictionTrainer.DefaultUpperQuantile;

    /// <summary>Gets the upper Tukey IQR fence multiplier.</summary>
    [JsonPropertyName("clipIqr")]
    public double RobustClipIqr { get; init; } = PredictionTrainer.DefaultClipIqr;
}
