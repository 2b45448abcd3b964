namespace Talbevia.Core.Models;

/// <summary>Schema-only summary of an uploaded feature table. Does not retain raw measurement rows.</summary>
public sealed record FeatureTableProfile
{
    /// <summary>Gets the source CSV or CSV.gz path.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>Gets the source file size in bytes, or zero when unavailable.</summary>
    public long FileSizeBytes { get; init; }

    /// <summary>Gets the inferred delimiter.</summary>
    public char Delimiter { get; init; }

    /// <summary>Gets the number of data columns detected in the header.</summary>
    public int ColumnCount { get; init; }

    /// <summary>Gets the number of data rows, or -1 when the convenience profile method skipped counting.</summary>
    public long DataRowCount { get; init; } = -1;

    /// <summary>Gets the number of rows sampled for unique metadata summaries.</summary>
    public int SampledRowCount { get; init; }

    /// <summary>Gets sanitized column names.</summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>Gets inferred canonical column mapping.</summary>
    public FeatureColumnMapping InferredMapping { get; init; } = new();

    /// <summary>Gets sampled unique plate identifiers, when available.</summary>
    public IReadOnlyList<string> PlateIds { get; init; } = Array.Empty<string>();

    /// <summary>Gets sampled unique well labels, when available.</summary>
    public IReadOnlyList<string> WellLabels { get; init; } = Array.Empty<string>();

    /// <summary>Gets sampled normalized well labels, when available.</summary>
    public IReadOnlyList<string> NormalizedWells { get; init; } = Array.Empty<string>();

    /// <summary>Gets sampled fields of view, when available.</summary>
    public IReadOnlyList<int> FieldsOfView { get; init; } = Array.Empty<int>();

    /// <summary>Gets channel tokens inferred from column names.</summary>
    public IReadOnlyList<string> ChannelTokens { get; init; } = Array.Empty<string>();

    /// <summary>Gets grouped non-coordinate numeric feature families.</summary>
    public IReadOnlyList<FeatureColumnGroup> FeatureGroups { get; init; } = Array.Empty<FeatureColumnGroup>();

    /// <summary>Gets schema warnings that are safe to show without raw row values.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>Feature columns grouped by family/channel token with examples.</summary>
public sealed record FeatureColumnGroup(
    string Family,
    string? Channel,
    int Count,
    IReadOnlyList<string> ExampleColumns);
