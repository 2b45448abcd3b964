/*
 * Immutable record reporting a well, an optional plate and field of view, a reason text and a row
 * count; Well and Reason default to empty strings.
 */
namespace Talbevia.Core.Models;

public sealed record MissingCoordinateDiagnostic
{
    public string? Plate { get; init; }

    public string Well { get; init; } = string.Empty;

    public string? FieldOfView { get; init; }

    public int? FieldOfViewIndex { get; init; }

    public string Reason { get; init; } = string.Empty;

    public int RowCount { get; init; }
}
