/*
 * Immutable result records for a tabular XGBoost classifier. One metadata record holds the
 * columns, class labels, split and tree settings and validation scores, and both the training
 * result and the application result embed it next to a ClassificationEvaluationResult. Every
 * property is init-only, so values are fixed in object initializers or with-expressions.
 */
namespace Talbevia.Core.Models;

public sealed record XGBoostModelMetadata
{
    public const int CurrentSchemaVersion = 3;

    public const string CurrentModelKind = "talbevia-tabular-xgboost";

    /// <summary>
    /// These default to the constants above, so any instance built without setting them reports
    /// schema 3 and the current model kind.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string ModelKind { get; init; } = CurrentModelKind;

    public string ModelFamily { get; init; } = "xgboost";

    public string ClassColumn { get; init; } = string.Empty;

    public IReadOnlyList<string> FeatureColumns { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> ClassLabels { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> GroupColumns { get; init; } = Array.Empty<string>();

    public bool UseCellObjectHoldout { get; init; }

    public string OutcomeScopeColumn { get; init; } = string.Empty;

    public string OutcomeScopeValue { get; init; } = string.Empty;

    public PredictionFeatureSelectionResult? FeatureSelection { get; init; }

    public PredictionClassSelection ClassSelection { get; init; } = new();

    public PredictionNormalizationOptions Normalization { get; init; } = new();

    public int TrainingRowCount { get; init; }

    public int ValidationRowCount { get; init; }

    public double ValidationAccuracy { get; init; }

    public double ValidationMacroF1 { get; init; }

    public IReadOnlyList<ClassificationClassMetrics> ValidationClassMetrics { get; init; } =
        Array.Empty<ClassificationClassMetrics>();

    /// <summary>
    /// Left null when no confusion matrix or visualizations are attached, unlike the list
    /// properties, which default to empty arrays instead of null.
    /// </summary>
    public ClassificationConfusionMatrix? ValidationConfusionMatrix { get; init; }

    public ClassificationVisualizationData? ValidationVisualizations { get; init; }

    public int SplitSeed { get; init; }

    public double TestFraction { get; init; }

    public int NumberOfTrees { get; init; }

    public int MaximumDepth { get; init; }

    public float LearningRate { get; init; }

    /// <summary>
    /// Held as a string rather than a DateTime, and stays empty unless set.
    /// </summary>
    public string CreatedUtc { get; init; } = string.Empty;

    public string Producer { get; init; } = "Talbevia";
}

public sealed record XGBoostTrainingResult
{
    /// <summary>
    /// The required modifier makes callers set Evaluation and Metadata in the object initializer,
    /// and code that omits either does not compile.
    /// </summary>
    public required ClassificationEvaluationResult Evaluation { get; init; }

    public required XGBoostModelMetadata Metadata { get; init; }

    public string ModelPath { get; init; } = string.Empty;

    public string MetadataPath { get; init; } = string.Empty;
}

public sealed record XGBoostApplicationResult
{
    public required ClassificationEvaluationResult Evaluation { get; init; }

    public required XGBoostModelMetadata Metadata { get; init; }

    public int PredictionRowCount { get; init; }

    public int SkippedRowCount { get; init; }

    /// <summary>
    /// The default dictionary compares keys ordinally, so labels that differ only in case are
    /// counted separately; a dictionary supplied by the caller keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, int> PredictionCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    public IReadOnlyList<PredictionScoreOnlyClassSummary> ScoreOnlyClassSummaries { get; init; } =
        Array.Empty<PredictionScoreOnlyClassSummary>();
}
