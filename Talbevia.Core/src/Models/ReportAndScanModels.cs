namespace Talbevia.Core.Models;

/// <summary>
/// Text report package written alongside plots and denormalized predictions.
/// </summary>
public sealed record ReportPackage
{
    /// <summary>
    /// Gets the report title.
    /// </summary>
    public string Title { get; init; } = "Talbevia Analysis";

    /// <summary>
    /// Gets the analysis settings used to generate the package.
    /// </summary>
    public AnalysisSettings Settings { get; init; } = new();

    /// <summary>
    /// Gets the numerical summary included in the package.
    /// </summary>
    public AnalysisSummary Summary { get; init; } = new();

    /// <summary>
    /// Gets paths to plots included in the package.
    /// </summary>
    public IReadOnlyList<string> PlotPaths { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Result of applying ordered scan-layout metadata to an analysis frame.
/// </summary>
public sealed record ScanLayoutMetadataResult
{
    /// <summary>
    /// Gets the first resolved scan directory, when any scans were resolved.
    /// </summary>
    public string SourcePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets all ordered scan directories that contributed metadata rows.
    /// </summary>
    public IReadOnlyList<string> SourcePaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets scan selections that could not be resolved to directories.
    /// </summary>
    public IReadOnlyList<string> UnresolvedScanFolders { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets which scan source type supplied the metadata rows.
    /// </summary>
    public ScanLayoutMetadataSourceKind SourceKind { get; init; }

    /// <summary>
    /// Gets the number of resolved scan directories that contributed metadata rows.
    /// </summary>
    public int ResolvedScanCount { get; init; } = 1;

    /// <summary>
    /// Gets a value indicating whether the legacy whole-plate fallback was used.
    /// </summary>
    public bool UsedLegacyFallback { get; init; }

    /// <summary>
    /// Gets the Cell Painting plate identifier, if present.
    /// </summary>
    public string PlateId { get; init; } = string.Empty;

    /// <summary>
    /// Gets all metadata columns after applying scan layout.
    /// </summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets columns that identify comparison units after applying scan layout.
    /// </summary>
    public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets a column-name to source-scope map for review and export.
    /// </summary>
    public IReadOnlyDictionary<string, string> ColumnScopes { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets warnings emitted while applying metadata.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Gets the source metadata file path reported by the preview.
    /// </summary>
    public string MetadataFilePath { get; init; }

    /// <summary>
    /// Gets the column mapping used to align metadata with specimen rows.
    /// </summary>
    public MetadataMapping MetadataMapping { get; init; } = new();

    /// <summary>
    /// Gets the aligned metadata table.
    /// </summary>
    public AnalysisTable MetadataTable { get; init; } =
        new AnalysisTable(Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>());

    /// <summary>
    /// Gets optional review-first manual column definitions.
    /// </summary>
    public IReadOnlyList<ManualMetadataColumnDefinition> ManualMetadataColumns { get; init; } = Array.Empty<ManualMetadataColumnDefinition>();
}
