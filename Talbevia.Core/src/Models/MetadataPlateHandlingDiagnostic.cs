namespace Talbevia.Core.Models;

/// <summary>
/// Serializable answer to "why did or why did not plate handling apply?".
/// Details are structured so logs and sidecars do not have to parse human sentences.
/// </summary>
public sealed record MetadataPlateHandlingDiagnostic
{
    /// <summary>Stable id such as PH001 (missing plate) or PH100 (N plate strings).</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Informational, warning, or error.</summary>
    public string Severity { get; init; } = "warning";

    /// <summary>
    /// Human-readable text only. Logs and sidecars should read Code and the structured fields
    /// rather than parse this.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so consumers must handle a diagnostic that names no column.
    /// </summary>
    public string? Column { get; init; }

    /// <summary>A few example plate strings, for logs.</summary>
    public IReadOnlyList<string> ExamplePlateValues { get; init; } = Array.Empty<string>();

    /// <summary>A few example wells, for spot checks.</summary>
    public IReadOnlyList<string> ExampleWells { get; init; } = Array.Empty<string>();
}
