namespace Talbevia.Core.Services;

using Talbevia.Core.Models;

public static class ManifestSummarizer
{
    public static ManifestSummary Summarize(FiveAnalysisManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Counts paths across all selected analyses but skips null, empty and whitespace-only
        // entries; two analyses each listing ["a", ""] give 2.
        var featureTableCount = manifest.SelectedAnalyses
            .SelectMany(item => item.FeatureTablePaths)
            .Count(path => !string.IsNullOrWhiteSpace(path));

        return new ManifestSummary(
            DisplayName: FirstNonBlank(
                manifest.DatasetName,
                manifest.AnalysisId,
                manifest.ProjectId,
                "Untitled Talbevia analysis"),
            SelectedAnalysisCount: manifest.SelectedAnalyses.Count,
            FeatureTableCount: featureTableCount,
            ChannelCount: manifest.Channels.Count,
            PlateWellFieldCount: manifest.PlateWellFields.Count,
            SuggestedOutputFolder: manifest.SuggestedOutputFolder);
    }

    /// <summary>
    /// Returns the first value that isn't null, empty or whitespace, trimmed.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }
}
