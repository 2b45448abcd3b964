namespace Talbevia.Core.Models;

/// <summary>
/// Diagnostic detail for a row whose plate/well mapping cannot form a join key.
/// </summary>
public sealed record MetadataJoinRowDiagnostic
{
    /// <summary>
    /// Zero-based source row index.
    /// </summary>
    public int RowIndex { get; init; }

    /// <summary>
    /// Configured plate column.
    /// </summary>
    public string PlateColumn { get; init; }

    /// <summary>
    /// Configured well column.
    /// </summary>
    public string WellColumn { get; init; } = string.Empty;

    /// <summary>
    /// Raw plate value.
    /// </summary>
    public string RawPlateValue { get; init; }

    /// <summary>
    /// Raw well value.
    /// </summary>
    public string RawWellValue { get; init; }

    /// <summary>
    /// Reason the row cannot form a usable join key.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}
