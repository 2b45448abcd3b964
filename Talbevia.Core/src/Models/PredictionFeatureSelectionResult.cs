namespace Talbevia.Core.Models;

/// <summary>
/// Captures inferred raw features, included predictors, and validation coverage.
/// </summary>
public sealed record PredictionFeatureSelectionResult
{
    /// <summary>
    /// Gets the inspection and pruning options used to produce the result.
    /// </summary>
    public PredictionFeatureSelectionOptions Options { get; init; } = new();

    /// <summary>
    /// Gets the resolved outcome column.
    /// </summary>
    public string OutcomeColumn { get; init; } = string.Empty;

    /// <summary>
    /// Gets the resolved grouping columns.
    /// </summary>
    public IReadOnlyList<string> GroupColumns { get; init; } = [];

    /// <summary>
    /// Gets all inferred raw feature descriptors, including predictor flags.
    /// </summary>
    public IReadOnlyList<PredictionFeatureDescriptor> Features { get; init; } = [];

    /// <summary>
    /// Gets the raw feature names selected for training and prediction.
    /// </summary>
    public IReadOnlyList<string> IncludedFeatureColumns { get; init; } = [];

    /// <summary>
    /// Gets the number of labeled training rows considered during pruning.
    /// </summary>
    public int LabeledRowCount { get; init; }

    /// <summary>
    /// Gets the number of independent training groups in the labeled rows.
    /// </summary>
    public int IndependentGroupCount { get; init; }

    /// <summary>
    /// Gets the number of groups used for ranking.
    /// </summary>
    public int RankingGroupCount { get; init; }

    /// <summary>
    /// Gets the group keys reserved for calibration validation windows.
    /// </summary>
    public IReadOnlyList<string> ReservedValidationGroupKeys { get; init; } = [];

    /// <summary>
    /// Gets human-readable warnings emitted during feature discovery.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
