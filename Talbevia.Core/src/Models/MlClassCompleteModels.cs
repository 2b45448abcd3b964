/*
 * Immutable records that describe a tabular merge job and its provenance. A definition lists the
 * input sources, each with a path, the columns to keep and the columns used to match rows, plus
 * derived columns and a conflict strategy. A provenance record embeds a definition together with
 * the output's row count, columns and warnings.
 */
namespace Talbevia.Core.Models;

public sealed record MlClassCompleteDefinition
{
    public string SchemaVersion { get; init; } = "talbevia.ml_class_complete.v1";
    public string OutputFilePath { get; init; } = string.Empty;
    public string ProvenanceFilePath { get; init; } = string.Empty;
    /// <summary>
    /// Empty by default. Each source has an IsPrimary flag, but nothing here requires exactly one
    /// source to set it.
    /// </summary>
    public IReadOnlyList<MlClassCompleteSource> Sources { get; init; } = [];
    public IReadOnlyList<MlClassCompleteDerivedColumn> DerivedColumns { get; init; } = [];
    /// <summary>
    /// Held as free text, so any code that reads it must match the exact spelling of this default.
    /// </summary>
    public string ConflictStrategy { get; init; } = "prefix_conflicting_columns";
    public DateTimeOffset? GeneratedAt { get; init; }
    public string? InputSignature { get; init; }
}

public sealed record MlClassCompleteSource
{
    public string SourceId { get; init; } = string.Empty;
    public string? Label { get; init; }
    public string Path { get; init; } = string.Empty;
    public bool IsPrimary { get; init; }
    public IReadOnlyList<string> ColumnsToInclude { get; init; } = [];
    /// <summary>
    /// new() fills in the default plate, well, row and column names taken from
    /// MlDatasetCleanInference.
    /// </summary>
    public MlClassCompleteJoinColumns JoinColumns { get; init; } = new();
}

public sealed record MlClassCompleteJoinColumns
{
    public string PlateColumn { get; init; } = MlDatasetCleanInference.DefaultPlateColumn;
    public string WellColumn { get; init; } = MlDatasetCleanInference.DefaultWellColumn;
    public string RowColumn { get; init; } = MlDatasetCleanInference.DefaultRowColumn;
    public string ColumnColumn { get; init; } = MlDatasetCleanInference.DefaultColumnColumn;
    public IReadOnlyList<string> OtherColumns { get; init; } = [];
}

public sealed record MlClassCompleteDerivedColumn
{
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string? SourceColumn { get; init; }
}

public sealed record MlClassCompleteProvenance
{
    public string SchemaVersion { get; init; } = "talbevia.ml_class_complete.provenance.v1";
    public string OutputFilePath { get; init; } = string.Empty;
    /// <summary>
    /// Set to the UTC time of construction unless an initializer supplies a value.
    /// </summary>
    public DateTimeOffset GeneratedAt { get; init; } = DateTimeOffset.UtcNow;
    public MlClassCompleteDefinition Definition { get; init; } = new();
    public IReadOnlyList<MlClassCompleteSourceProvenance> Sources { get; init; } = [];
    public int OutputRowCount { get; init; }
    public IReadOnlyList<string> OutputColumns { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
