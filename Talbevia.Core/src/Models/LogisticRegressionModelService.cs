/*
 * Plain immutable records describe a tabular classifier: its saved metadata, what a training run
 * returns, and what applying the model to new rows returns. They hold no logic. Both result
 * records carry the metadata record alongside an evaluation, and defaults fill every property that
 * is not marked required.
 */
using System.Text.Json;
using Microsoft.ML;
using Microsoft.ML.Calibrators;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;

namespace Talbevia.Core.Models;

public sealed record LogisticRegressionModelMetadata
{
    /// <summary>
    /// SchemaVersion takes this value by default, so metadata built without setting it is stamped
    /// as version 4.
    /// </summary>
    public const int CurrentSchemaVersion = 4;
    public const string CurrentModelKind = "talbevia-tabular-logistic-regression";
    /// <summary>
    /// ModelKind defaults to CurrentModelKind, so this second kind string appears only when a
    /// caller sets it explicitly.
    /// </summary>
    public const string GenericOnnxModelKind = "talbevia-tabular-onnx";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string ModelKind { get; init; } = CurrentModelKind;
    public string ModelFamily { get; init; } = "multinomial-logistic-regression";
    public string InputName { get; init; } = "Features";
    public string ScoreOutputName { get; init; } = "Score.output";
    public string ClassColumn { get; init; } = "";
    public IReadOnlyList<string> FeatureColumns { get; init; } = [];
    public IReadOnlyList<float> FeatureImputationValues { get; init; } = [];
    public IReadOnlyList<string> ClassLabels { get; init; } = [];
    public IReadOnlyList<string> GroupColumns { get; init; } = [];
    public bool UseCellObjectHoldout { get; init; }
    public string OutcomeScopeColumn { get; init; } = "";
    public string OutcomeScopeValue { get; init; } = "";
    public PredictionFeatureSelectionResult? FeatureSelection { get; init; }
    public PredictionClassSelection ClassSelection { get; init; } = new();
    public PredictionNormalizationOptions Normalization { get; init; } = new();
    public int TrainingRowCount { get; init; }
    public int ValidationRowCount { get; init; }
    public double ValidationAccuracy { get; init; }
    public double ValidationMacroF1 { get; init; }
    public IReadOnlyList<ClassificationClassMetrics> ValidationClassMetrics { get; init; } = [];
    public ClassificationConfusionMatrix? ValidationConfusionMatrix { get; init; }
    public ClassificationVisualizationData? ValidationVisualizations { get; init; }
    public int SplitSeed { get; init; }
    public double TestFraction { get; init; }
    /// <summary>
    /// Kept as a string rather than a date type, and empty by default until a caller fills it.
    /// </summary>
    public string CreatedUtc { get; init; } = "";
    public string Producer { get; init; } = "Talbevia";
}

/// <summary>
/// Evaluation and Metadata are required, so an object initializer must set both; the two paths stay
/// empty strings unless assigned.
/// </summary>
public sealed record LogisticRegressionTrainingResult
{
    public required ClassificationEvaluationResult Evaluation { get; init; }
    public required LogisticRegressionModelMetadata Metadata { get; init; }
    public string ModelPath { get; init; } = "";
    public string MetadataPath { get; init; } = "";
}

public sealed record LogisticRegressionApplicationResult
{
    public required ClassificationEvaluationResult Evaluation { get; init; }
    public required LogisticRegressionModelMetadata Metadata { get; init; }
    public int PredictionRowCount { get; init; }
    public int SkippedRowCount { get; init; }
    /// <summary>
    /// The default empty dictionary uses an ordinal comparer, so class-label keys match only on
    /// exact, case-sensitive characters.
    /// </summary>
    public IReadOnlyDictionary<string, int> PredictionCounts { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);
    public IReadOnlyList<PredictionScoreOnlyClassSummary> ScoreOnlyClassSummaries { get; init; } = [];
}
