namespace Talbevia.Core.Models;

/// <summary>
/// Field-of-view summary for embryo metadata rows.
/// </summary>
/// <remarks>
/// <para>
/// The model is organized as plate -> well -> field-of-view. The source schema does not
/// currently include explicit plate or well identifiers, so the values are derived from the
/// available leaf embryo identifier where possible. Row counting is the fallback source of truth
/// when a reported FOV cell count disagrees with deterministic well FOV count.
/// </para>
/// <para>
/// <see cref="XOffset"/> and <see cref="YOffset"/> match the fields of the
/// same names in <see cref="AnnotationTableEntry"/> and are the raw recorded
/// stage positions (microns, stage frame).
/// <see cref="GridColumn"/> and <see cref="GridRow"/>, when present, are
/// baked-layout hints read from a snapshot embedded in the parquet's file-level
/// key-value metadata under the <c>talbevia-spatial</c> key. They are NOT derived automatically
/// from <see cref="XOffset"/>/<see cref="YOffset"/> -- callers that need an
/// FOV-aligned grid coordinate must convert the raw offsets themselves.
/// Alternatively, call <see cref="FieldOfViewSpatialSummary.WithComputedGridLayout"/> to
/// populate these fields by dividing offsets by an estimated spacing derived from the data.
/// </para>
/// </remarks>
public sealed record FieldOfViewSummary
{
    /// <summary>
    /// Plate identifier derived from the category segment of the embryo identifier.
    /// </summary>
    public string? Plate { get; init; }

    /// <summary>
    /// Well identifier derived from the well label segment of the embryo identifier.
    /// </summary>
    public string Well { get; init; } = string.Empty;

    /// <summary>
    /// Field-of-view identifier, in the source form (for example "f07").
    /// </summary>
    public string FieldOfView { get; init; } = string.Empty;

    /// <summary>
    /// Deterministic zero-based field-of-view index within the well.
    /// </summary>
    public int? FieldOfViewIndex { get; init; }

    /// <summary>
    /// Observed row/cell count for this FOV.
    /// </summary>
    public int ObservedCellCount { get; init; }

    /// <summary>
    /// Number of cells reported by the sibling metadata column, if any.
    /// Null when rows disagree about the reported count or the column is unavailable.
    /// </summary>
    public int? ReportedCellCount { get; init; }

    /// <summary>
    /// Preferred cell count. This is the observed row count, which is deterministic even when
    /// the generator's reported count drifts.
    /// </summary>
    public int CellCount { get; init; }

    /// <summary>
    /// True when non-null reported cell counts disagree within the FOV.
    /// </summary>
    public bool HasInconsistentReportedCellCounts { get; init; }

    /// <summary>
    /// Density category derived from <see cref="CellCount"/>.
    /// </summary>
    public FieldDensityCategory DensityCategory { get; init; }

    /// <summary>
    /// Human-readable density label.
    /// </summary>
    public string DensityLabel { get; init; } = string.Empty;

    /// <summary>
    /// Optional zero-based grid column from the baked-layout snapshot.
    /// </summary>
    public int? GridColumn { get; init; }

    /// <summary>
    /// Optional zero-based grid row from the baked-layout snapshot.
    /// </summary>
    public int? GridRow { get; init; }

    /// <summary>
    /// Raw recorded stage X position in microns, matching
    /// <see cref="AnnotationTableEntry.XOffset"/> and
    /// <see cref="FieldOfViewGridMapping.XOffsetMicrons"/>.
    /// </summary>
    public double? XOffset { get; init; }

    /// <summary>
    /// Raw recorded stage Y position in microns, matching
    /// <see cref="AnnotationTableEntry.YOffset"/> and
    /// <see cref="FieldOfViewGridMapping.YOffsetMicrons"/>.
    /// </summary>
    public double? YOffset { get; init; }

    /// <summary>
    /// Bounding box covering the raw stage offsets in this FOV.
    /// </summary>
    public CoordinateBounds? CoordinateBounds { get; init; }

    /// <summary>
    /// Number of rows with both raw X and Y coordinates for this FOV.
    /// </summary>
    public int CoordinateRowCount { get; init; }

    /// <summary>
    /// Number of rows with either raw coordinate missing for this FOV.
    /// </summary>
    public int MissingCoordinateRowCount { get; init; }

    /// <summary>
    /// Number of rows whose non-negative <see cref="AnnotationTableEntry.GridColumn"/> /
    /// <see cref="AnnotationTableEntry.GridRow"/> snapshot falls outside this FOV's planned bounds.
    /// </summary>
    public int GridLayoutOutOfRangeRowCount { get; init; }
}
