/*
 * Immutable record describing one dataset run: its name, feature file paths, optional metadata and
 * output locations, class definition and tool version.
 */
namespace Talbevia.Core.Models;

/// <summary>Five Tools file paths and non-secret execution context.</summary>
public sealed record DatasetManifest
{
    public string DatasetName { get; init; } = string.Empty;

    public IReadOnlyList<string> FeatureFilePaths { get; init; } = [];

    public string? MetadataFilePath { get; init; }

    public MlClassCompleteDefinition? MlClassComplete { get; init; }

    public string? OutputRoot { get; init; }

    public string? FiveToolsVersion { get; init; }

    /// <summary>
    /// Captured in UTC when the record is created, unless an init assignment supplies another
    /// timestamp.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
