namespace Talbevia.Core.Models;

/// <summary>
/// Provenance for one source file feeding a <see cref="MlClassCompleteResult"/> &#8212; either the primary
/// snake table (<see cref="IsPrimary"/> = true) or a linked side-table (resight / visit, surveyor / item).
/// Active tables get their <see cref="FileSizeBytes"/>, <see cref="LastWriteTimeUtc"/> and
/// <see cref="Sha256"/> stamped at materialisation time so the class snapshot is reproducible.
/// </summary>
public sealed record MlClassCompleteSourceProvenance
{
    public string SourceId { get; init; } = string.Empty;
    public string Label { get; init; }
    public string Path { get; init; }
    public bool IsPrimary { get; init; }
    /// <summary>
    /// Defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> ColumnsUsed { get; init; } = Array.Empty<string>();
    public MlClassCompleteJoinColumns JoinColumns { get; init; } = new MlClassCompleteJoinColumns();
    /// <summary>
    /// Null unless stamped at materialisation; per the summary, only active tables get size, write
    /// time and checksum, so null means not recorded rather than zero.
    /// </summary>
    public long? FileSizeBytes { get; init; }
    public DateTimeOffset? LastWriteTimeUtc { get; init; }
    public string? Sha256 { get; init; }
    public int RowCount { get; init; }
}
