using System.Collections.Generic;

namespace Talbevia.Core.Models;

/// <summary>
/// Record equality calls each member's own Equals, so lists, the mapping and the table usually
/// match only when they are the same instances.
/// </summary>
public sealed record ScanLayoutMetadataResult
{
    /// <summary>
    /// Original source path selected by the caller.
    /// May be a well, folder, staging folder, or parent containing wells.
    /// </summary>
    public required string SourcePath { get; init; }

    /// <summary>
    /// Tells which kind of location SourcePath points to.
    /// </summary>
    public required ScanLayoutMetadataSourceKind SourceKind { get; init; }

    /// <summary>
    /// Derived from folder name, file name, or first well/staging token.
    /// Example: W01-LB -> W01.
    /// </summary>
    public required string PlateId { get; init; }

    /// <summary>
    /// Includes Well or Position.
    /// </summary>
    public required IReadOnlyList<string> Columns { get; init; }

    /// <summary>
    /// Columns used for EnSURF/Ensemble style aggregation after Well/Position is ignored.
    /// </summary>
    public required IReadOnlyList<string> GroupingColumns { get; init; }

    /// <summary>
    /// CSV/TSV/XLS/XLSX file path used for metadata, if known.
    /// </summary>
    public string? MetadataFilePath { get; init; }

    /// <summary>
    /// Speclib-backed metadata mapping loaded from the metadata file, if present.
    /// </summary>
    public required MetadataMapping MetadataMapping { get; init; }

    /// <summary>
    /// Raw metadata table loaded from the matched metadata file, if present.
    /// </summary>
    public AnalysisTable? MetadataTable { get; init; }

    /// <summary>
    /// Required still forces callers to set this, so the empty default never applies; pass an empty
    /// list when no manual columns exist.
    /// </summary>
    public required IReadOnlyList<ManualMetadataColumnDefinition> ManualMetadataColumns { get; init; } = [];
}
