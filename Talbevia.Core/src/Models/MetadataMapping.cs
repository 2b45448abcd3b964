namespace Talbevia.Core.Models;

/// <summary>
/// Deterministic pairing rule for a specific project before metadata can be joined
/// or used for train/test partitioning. This owns the generic mapping shape only;
/// per-project examples, pseudo-column permutations, and canonical generators live in
/// MetadataRegistry.
/// </summary>
public sealed record MetadataMapping
{
    /// <summary>
    /// Identifies this record shape when it is stored in logs or sidecars. A serialized mapping
    /// that omits the field gets this default.
    /// </summary>
    public string SchemaVersion { get; init; } = "talbevia.metadata_mapping.v1";
    /// <summary>
    /// Plate columns default to empty, so a mapping names no plate column until one is set. Only
    /// the well columns have a default ("Well").
    /// </summary>
    public string FeaturePlateColumn { get; init; } = string.Empty;
    public string FeatureWellColumn { get; init; } = "Well";
    public string MetadataPlateColumn { get; init; } = string.Empty;
    public string MetadataWellColumn { get; init; } = "Well";
    /// <summary>
    /// Empty by default, like the plate columns.
    /// </summary>
    public string MetadataRowColumn { get; init; } = string.Empty;
    public string MetadataColumnColumn { get; init; } = string.Empty;
    /// <summary>
    /// Preferred non-empty drug/label column for downstream MOA analysis. This is
    /// the documented PROJECT_DATA contract for metadata files.
    /// </summary>
    public string? MainMetadataColumn { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Derived columns that MUST exist after normalization and may feed deterministic partitioning
    /// or diagnostics (for example a lowercase drug column used by MOA DSet discovery).
    /// Registered generators fill names such as drug or MOA-variable parts.
    /// </summary>
    public IReadOnlyList<MetadataPseudoColumnDefinition> PseudoColumns { get; init; } =
            Array.Empty<MetadataPseudoColumnDefinition>();
}
