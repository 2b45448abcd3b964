namespace Talbevia.Core.Models;

/// <summary>
/// Stores complete classification evaluation outputs for dashboards and diagnostics.
/// </summary>
public sealed record ClassificationEvaluationResult
{
    /// <summary>
    /// Gets a value indicating whether model training and evaluation completed successfully.
    /// </summary>
    public bool IsTrained { get; init; }

    /// <summary>
    /// Gets classifier family used to train decision logic.
    /// </summary>
    public ClassificationModelFamily ModelFamily { get; init; }

    /// <summary>
    /// Gets source dataset physical layout.
    /// </summary>
    public ClassificationLayoutKind LayoutKind { get; init; }

    /// <summary>
    /// Gets selected class or target column.
    /// </summary>
    public string ClassColumn { get; init; } = string.Empty;

    /// <summary>
    /// Gets requested feature columns.
    /// </summary>
    public IReadOnlyList<string> RequestedFeatureColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets feature columns actually used.
    /// </summary>
    public IReadOnlyList<string> FeatureColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets class labels discovered in evaluation data.
    /// </summary>
    public IReadOnlyList<string> ClassLabels { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets total input row count.
    /// </summary>
    public int InputRowCount { get; init; }

    /// <summary>
    /// Gets row count after removing rows with missing values.
    /// </summary>
    public int UsableRowCount { get; init; }

    /// <summary>
    /// Gets row count used for training.
    /// </summary>
    public int TrainingRowCount { get; init; }

    /// <summary>
    /// Gets row count used for held-out metrics.
    /// </summary>
    public int TestRowCount { get; init; }

    /// <summary>
    /// Gets overall accuracy in percent.
    /// </summary>
    public double Accuracy { get; init; }

    /// <summary>
    /// Gets mean F1 score across classes.
    /// </summary>
    public double MacroF1 { get; init; }

    /// <summary>
    /// Gets a value indicating whether metrics were calculated on unseen rows.
    /// </summary>
    public bool MetricsAreHeldOut { get; init; }

    /// <summary>
    /// Gets confusion matrix.
    /// </summary>
    public ClassificationConfusionMatrix ConfusionMatrix { get; init; } = new();

    /// <summary>
    /// Gets per-class evaluation metrics.
    /// </summary>
    public IReadOnlyList<ClassificationClassMetrics> ClassMetrics { get; init; } = Array.Empty<ClassificationClassMetrics>();

    /// <summary>
    /// Gets numeric feature distributions used by dashboard charts.
    /// </summary>
    public IReadOnlyList<ClassificationFeatureStatistics> FeatureStatistics { get; init; } = Array.Empty<ClassificationFeatureStatistics>();

    /// <summary>
    /// Gets prepared visualization data for dashboards.
    /// </summary>
    public ClassificationVisualizationData Visualizations { get; init; } = new();

    /// <summary>
    /// Gets rows skipped while reading scientist data.
    /// </summary>
    public IReadOnlyList<ClassificationSkippedRowDiagnostic> SkippedRows { get; init; } = Array.Empty<ClassificationSkippedRowDiagnostic>();

    /// <summary>
    /// Gets features skipped by auto-selection or ranking.
    /// </summary>
    public IReadOnlyList<ClassificationSkippedFeatureDiagnostic> SkippedFeatures { get; init; } = Array.Empty<ClassificationSkippedFeatureDiagnostic>();

    /// <summary>
    /// Gets user-facing warnings.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
