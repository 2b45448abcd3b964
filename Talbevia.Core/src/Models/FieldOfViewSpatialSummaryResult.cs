namespace Talbevia.Core.Models;

/// <summary>
/// Spatial/FOV summaries over an in-memory embryo metadata subset.
/// </summary>
/// <remarks>
/// The result is intentionally read-only and independent of Datashader. Callers can feed
/// <see cref="Fields"/> or <see cref="Wells"/> to plotting helpers like
/// <c>DensityContourPointSource.FromFields</c>, or use the per-FOV counts for acquisition QA.
/// <para>
/// <see cref="MissingCoordinateDiagnostics"/> records rows whose raw stage coordinates
/// (<see cref="AnnotationTableEntry.XOffset"/> / <see cref="AnnotationTableEntry.YOffset"/>) are
/// missing -- metadata present but stage coordinates not.
/// </para>
/// </remarks>
public sealed record FieldOfViewSpatialSummaryResult
{
    /// <summary>
    /// Number of rows passed to the aggregator before identifier filtering.
    /// </summary>
    public int InputRowCount { get; init; }

    /// <summary>
    /// FOV summaries sorted by plate, well, and numeric FOV.
    /// </summary>
    public IReadOnlyList<FieldOfViewSummary> Fields { get; init; }
        = Array.Empty<FieldOfViewSummary>();

    /// <summary>
    /// Well-level summaries sorted by plate and well.
    /// </summary>
    public IReadOnlyList<WellFieldOfViewSummary> Wells { get; init; }
        = Array.Empty<WellFieldOfViewSummary>();

    /// <summary>
    /// Rows that could not be rolled up into useful spatial summaries.
    /// </summary>
    public IReadOnlyList<MissingCoordinateDiagnostic> MissingCoordinateDiagnostics { get; init; }
        = Array.Empty<MissingCoordinateDiagnostic>();
}
