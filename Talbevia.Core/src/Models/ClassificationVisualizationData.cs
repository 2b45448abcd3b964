namespace Talbevia.Core.Models;

/// <summary>
/// Bundles classification visualization series with the fallback metadata required by the UI contract.
/// </summary>
/// <param name="Source">Identifies the source family of the data.</param>
/// <param name="ConfidenceMethod">
/// Confidence method associated with <see cref="CalibrationBins"/>.
/// </param>
/// <param name="RowCount">Number of prediction rows contributing to the emitted arrays.</param>
/// <param name="ProbabilitySeries">One histogram series per class on a shared threshold axis.</param>
/// <param name="CalibrationBins">Reliability curve buckets derived from prediction probabilities.</param>
public sealed record ClassificationVisualizationData
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ClassificationVisualizationData"/> class.
    /// </summary>
    public ClassificationVisualizationData()
    {
        // These defaults keep the non-nullable properties populated when an object initializer
        // omits them. Source and RowCount are left at the enum's zero value and 0.
        ConfidenceMethod = string.Empty;
        // Empty arrays let consumers enumerate the series and bins without null checks.
        // Array.Empty hands out a shared cached instance, so no record allocates its own.
        ProbabilitySeries = Array.Empty<ClassificationProbabilitySeries>();
        CalibrationBins = Array.Empty<ClassificationCalibrationBin>();
    }

    /// <summary>
    /// Gets the source family of the visualization data.
    /// </summary>
    public ClassificationVisualizationSource Source { get; init; }

    /// <summary>
    /// Gets the confidence method associated with <see cref="CalibrationBins"/>.
    /// </summary>
    public string ConfidenceMethod { get; init; }

    /// <summary>
    /// Gets the number of prediction rows contributing to the emitted arrays.
    /// </summary>
    public int RowCount { get; init; }

    /// <summary>
    /// Gets the class-specific probability histogram series.
    /// </summary>
    public IReadOnlyList<ClassificationProbabilitySeries> ProbabilitySeries { get; init; }

    /// <summary>
    /// Gets the reliability curve buckets.
    /// </summary>
    public IReadOnlyList<ClassificationCalibrationBin> CalibrationBins { get; init; }
}

/// <summary>
/// Captures the model-selection visualization payload written by the configuration experiment pipeline.
/// </summary>
/// <param name="DatasetName">Original dataset file name.</param>
/// <param name="ModelName">Model name linked back to the experiment output.</param>
/// <param name="ClassColumn">Class column used for the visualization.</param>
/// <param name="Visualizations">Probability-distribution and calibration data.</param>
/// <param name="ConfusionMatrix">Confusion matrix for the predicted classes.</param>
public sealed record PredictionVisualizationExportRequest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PredictionVisualizationExportRequest"/> class.
    /// </summary>
    public PredictionVisualizationExportRequest()
    {
        // Each string starts empty rather than null to match its non-nullable declaration when an
        // initializer skips it.
        DatasetName = string.Empty;
        ModelName = string.Empty;
        ClassColumn = string.Empty;
        // Each request gets a fresh nested instance, so Visualizations is non-null by default and
        // no two requests share one object.
        Visualizations = new ClassificationVisualizationData();
        // The same holds for ConfusionMatrix, which relies on ClassificationConfusionMatrix having
        // a parameterless constructor.
        ConfusionMatrix = new ClassificationConfusionMatrix();
    }

    /// <summary>Gets the dataset file name.</summary>
    public string DatasetName { get; init; }

    /// <summary>Gets the backing model name.</summary>
    public string ModelName { get; init; }

    /// <summary>Gets the predicted class column name.</summary>
    public string ClassColumn { get; init; }

    /// <summary>Gets the classification visualization series.</summary>
    public ClassificationVisualizationData Visualizations { get; init; }

    /// <summary>Gets the full confusion matrix payload.</summary>
    public ClassificationConfusionMatrix ConfusionMatrix { get; init; }
}

/// <summary>
/// Captures the output folder and files produced by prediction-visualization JSON export.
/// </summary>
/// <param name="OutputFolder">Directory that received the emitted files.</param>
/// <param name="Files">Full paths of the emitted JSON files.</param>
public sealed record PredictionVisualizationExportResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PredictionVisualizationExportResult"/> class.
    /// </summary>
    public PredictionVisualizationExportResult()
    {
        // An unset result reports no folder and zero files rather than null, so callers can
        // iterate Files directly.
        OutputFolder = string.Empty;
        Files = Array.Empty<string>();
    }

    /// <summary>Gets the output folder that contains the exported files.</summary>
    public string OutputFolder { get; init; }

    /// <summary>Gets the full paths of the emitted JSON files.</summary>
    public IReadOnlyList<string> Files { get; init; }
}
