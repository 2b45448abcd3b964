namespace Talbevia.Core.Models;

/// <summary>
/// Configuration for turning cell-level feature rows into field-of-view spatial summaries.
/// </summary>
public sealed record FieldOfViewSpatialSummaryOptions
{
    /// <summary>Gets the column containing a stable plate identifier.</summary>
    public string PlateColumn { get; init; } = "Plate";

    /// <summary>Gets the column containing the well label.</summary>
    public string WellColumn { get; init; } = "Well";

    /// <summary>Gets the column containing a field-of-view identifier.</summary>
    public string FieldOfViewColumn { get; init; } = "FOV";

    /// <summary>Gets the column containing the number of quantified cells in the field of view.</summary>
    public string CellCountColumn { get; init; } = "CELLSPERFIELD";

    /// <summary>Gets an optional X center column used for spatial coordinates.</summary>
    public string? CenterXColumn { get; init; }

    /// <summary>Gets an optional Y center column used for spatial coordinates.</summary>
    public string? CenterYColumn { get; init; }

    /// <summary>Gets a value indicating whether to emit normalized well labels.</summary>
    public bool NormalizeWellLabels { get; init; } = true;

    /// <summary>Gets density QC thresholds embedded in the spatial summary.</summary>
    public DensityQcRule DensityRule { get; init; } = new();

    /// <summary>Gets the active-region grid layout used for spatial QC.</summary>
    public FieldOfViewGridLayout GridLayout { get; init; } = new();
}
