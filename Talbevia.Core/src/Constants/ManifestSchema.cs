namespace Talbevia.Core.Constants;

/// <summary>
/// Fixed values of the launch manifest (<c>manifest.json</c>).
/// </summary>
public static class ManifestSchema
{
    /// <summary>Analysis type of a selected analysis that names none.</summary>
    public const string SegmentationAnalysisType = "Segmentation";
}
