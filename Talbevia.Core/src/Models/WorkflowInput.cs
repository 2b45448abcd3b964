using Talbevia.Core.Constants;

namespace Talbevia.Core.Models;

/// <summary>
/// Selected analysis metadata from <c>manifest.json</c>.
/// </summary>
public sealed record SelectedAnalysisManifestItem
{
    /// <summary>Gets the selected analysis type.</summary>
    public string AnalysisType { get; init; } = ManifestSchema.SegmentationAnalysisType;

    /// <summary>Gets the manifest project identifier.</summary>
    public string? ProjectId { get; init; }

    /// <summary>Gets the manifest analysis identifier.</summary>
    public string? AnalysisId { get; init; }

    /// <summary>Gets the manifest scan identifier.</summary>
    public string? ScanId { get; init; }

    /// <summary>Gets the manifest plate identifier.</summary>
    public string? PlateId { get; init; }

    /// <summary>Gets the selected manifest plate path.</summary>
    public string? PlatePath { get; init; }

    /// <summary>Gets the selected analysis folder.</summary>
    public string? AnalysisFolder { get; init; }

    /// <summary>Gets the selected feature table paths.</summary>
    public IReadOnlyList<string> FeatureTablePaths { get; init; } = Array.Empty<string>();

    /// <summary>Gets additional analysis metadata attributes.</summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Plate channel name metadata from <c>manifest.json</c>.
/// </summary>
public sealed record ChannelManifestItem
{
    /// <summary>Gets the channel index declared by the manifest.</summary>
    public int? Index { get; init; }

    /// <summary>Gets the channel wavelength or source label.</summary>
    public string? Wavelength { get; init; }

    /// <summary>Gets the descriptive channel name.</summary>
    public string? Name { get; init; }

    /// <summary>Gets the channel abbreviation.</summary>
    public string? Abbreviation { get; init; }

    /// <summary>Gets the role assigned to the channel.</summary>
    public string? Role { get; init; }
}

/// <summary>
/// Plate well/field metadata from <c>manifest.json</c>.
/// </summary>
public sealed record PlateWellFieldManifestItem
{
    /// <summary>Gets the parent manifest plate identifier.</summary>
    public string? PlateId { get; init; }

    /// <summary>Gets the well identifier.</summary>
    public string? Well { get; init; }

    /// <summary>Gets the field-of-view index when declared by the manifest.</summary>
    public int? FieldOfView { get; init; }

    /// <summary>Gets the timepoint label when declared by the manifest.</summary>
    public string? Timepoint { get; init; }

    /// <summary>Gets the data scope label.</summary>
    public string? Scope { get; init; }

    /// <summary>Gets the row-data columns supplied inline by manifest.json.</summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>Gets optional per-column scopes.</summary>
    public IReadOnlyDictionary<string, string> ColumnScopes { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets the grouping columns declared by manifest.json.</summary>
    public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();

    /// <summary>Gets the supplied plate/well/field rows.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows { get; init; } =
        Array.Empty<IReadOnlyDictionary<string, string>>();

    /// <summary>Gets the external reference data for this plate metadata.</summary>
    public PlateWellReferenceManifestItem? Reference { get; init; }

    /// <summary>Gets additional plate/well/field metadata attributes.</summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// External plate/well/field reference data described by manifest.json.
/// </summary>
public sealed record PlateWellReferenceManifestItem
{
    /// <summary>Gets the reference file path.</summary>
    public string? FilePath { get; init; }

    /// <summary>Gets the declared file format.</summary>
    public string Format { get; init; } = "tab";

    /// <summary>Gets the plate-name column in the reference file.</summary>
    public string? PlateColumn { get; init; }

    /// <summary>Gets the combined well column in the reference file.</summary>
    public string? WellColumn { get; init; }

    /// <summary>Gets the separate row column, when present.</summary>
    public string? RowColumn { get; init; }

    /// <summary>Gets the separate column column, when present.</summary>
    public string? ColumnColumn { get; init; }

    /// <summary>Gets the class/treatment column, when present.</summary>
    public string? ClassColumn { get; init; }

    /// <summary>Gets the grouping columns in the reference file.</summary>
    public IReadOnlyList<string> GroupingColumns { get; init; } = Array.Empty<string>();

    /// <summary>Gets the plates covered by the reference data.</summary>
    public IReadOnlyList<string> Plates { get; init; } = Array.Empty<string>();
}
