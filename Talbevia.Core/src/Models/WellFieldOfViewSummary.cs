/*
 * Immutable per-well summary: field and cell totals, four category counts, optional coordinate
 * bounds with coordinate row counts, and per-field entries.
 */
namespace Talbevia.Core.Models;

public sealed record WellFieldOfViewSummary
{
    public string Plate { get; init; } = string.Empty;

    public string Well { get; init; } = string.Empty;

    public int FieldCount { get; init; }

    public int TotalCellCount { get; init; }

    public int SparseFieldCount { get; init; }

    public int AcceptableFieldCount { get; init; }

    public int DenseFieldCount { get; init; }

    public int AmbiguousFieldCount { get; init; }

    /// <summary>
    /// Null when no bounds were assigned.
    /// </summary>
    public CoordinateBounds? CoordinateBounds { get; init; }

    public int CoordinateRowCount { get; init; }

    public int MissingCoordinateRowCount { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<FieldOfViewSummary> Fields { get; init; } = Array.Empty<FieldOfViewSummary>();
}
