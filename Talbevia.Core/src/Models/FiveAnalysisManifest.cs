/*
 * Immutable description of an analysis export: identifying strings, a creation time, lists of
 * selected analyses, channels, plate-well-field entries and segmentation settings, an optional
 * definition and a string property map.
 */
namespace Talbevia.Core.Models;

public sealed record FiveAnalysisManifest
{
    /// <summary>
    /// Each instance starts at "1" unless the initializer sets another value.
    /// </summary>
    public string ManifestVersion { get; init; } = "1";

    public string SourceApplication { get; init; } = "FiveAvalonia";

    public string? SourceVersion { get; init; }

    public string? ProjectId { get; init; }

    public string? AnalysisId { get; init; }

    public string? DatasetName { get; init; }

    public string? SuggestedOutputFolder { get; init; }

    /// <summary>
    /// The default is read when the instance is built, while a with-expression copy keeps the
    /// original time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// All four lists default to empty arrays, so they are null only if a caller assigns null.
    /// </summary>
    public IReadOnlyList<SelectedAnalysisManifestItem> SelectedAnalyses { get; init; } =
        Array.Empty<SelectedAnalysisManifestItem>();

    public IReadOnlyList<ChannelManifestItem> Channels { get; init; } =
        Array.Empty<ChannelManifestItem>();

    public IReadOnlyList<PlateWellFieldManifestItem> PlateWellFields { get; init; } =
        Array.Empty<PlateWellFieldManifestItem>();

    public IReadOnlyList<SegmentationSettingsManifestItem> SegmentationSettings { get; init; } =
        Array.Empty<SegmentationSettingsManifestItem>();

    public MlClassCompleteDefinition? MlClassComplete { get; init; }

    /// <summary>
    /// The default map matches keys regardless of case; an assigned dictionary keeps its own
    /// comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
