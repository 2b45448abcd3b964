namespace Talbevia.Core.Models;

/// <summary>
/// Describes a raw prediction feature, its predictor flags, and automatic-pruning metadata.
/// </summary>
public sealed record PredictionFeatureDescriptor
{
    /// <summary>
    /// Gets the exported column name.
    /// </summary>
    public required string ColumnName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the raw prediction-feature family.
    /// </summary>
    public required PredictionFeatureFamily Family { get; init; }

    /// <summary>
    /// Gets the logical data type used during inspection.
    /// </summary>
    public required PredictionFeatureDataType DataType { get; init; }

    /// <summary>
    /// Gets the cellular compartment when inferred.
    /// </summary>
    public string Compartment { get; init; } = string.Empty;

    /// <summary>
    /// Gets the wavelength when inferred.
    /// </summary>
    public string Wavelength { get; init; } = string.Empty;

    /// <summary>
    /// Gets the segmentation mask when inferred.
    /// </summary>
    public string SegmentationMask { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether the column is eligible as a raw predictor.
    /// </summary>
    public bool IsEligible { get; init; }

    /// <summary>
    /// Gets whether the column is selected as a predictor after automatic pruning.
    /// </summary>
    public bool IsIncluded { get; init; }

    /// <summary>
    /// Gets whether the column was removed by automatic selection.
    /// </summary>
    public bool IsAutoPruned { get; init; }

    /// <summary>
    /// Gets the automatic-pruning reasons for the column.
    /// </summary>
    public IReadOnlyList<string> PruningReasons { get; init; } = [];

    /// <summary>
    /// Gets the observed missing fraction.
    /// </summary>
    public double MissingFraction { get; init; }

    /// <summary>
    /// Gets the observed variance.
    /// </summary>
    public double Variance { get; init; }

    /// <summary>
    /// Gets the least-squares ranking score.
    /// </summary>
    public double RankingScore { get; init; }

    /// <summary>
    /// Gets the pipeline ranking score.
    /// </summary>
    public double PipelineScore { get; init; }

    /// <summary>
    /// Gets the combined ranking score used by automatic pruning.
    /// </summary>
    public double CombinedScore { get; init; }

    /// <summary>
    /// Gets the 1-based rank within the raw feature inventory.
    /// </summary>
    public int Rank { get; init; }

    /// <summary>
    /// Gets a compact explanation of the ranking scores.
    /// </summary>
    public string RankingDetails { get; init; } = string.Empty;
}
