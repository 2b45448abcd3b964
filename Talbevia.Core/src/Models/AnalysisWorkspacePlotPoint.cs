/*
 * Immutable value for one plotted point with optional error-bar bounds, a category, a sample count
 * defaulting to 1, and an annotation string.
 */
namespace Talbevia.Core.Models;

public sealed record AnalysisWorkspacePlotPoint
{
    public double X { get; init; }
    public double Y { get; init; }
    public string Category { get; init; } = string.Empty;
    public int SampleCount { get; init; } = 1;
    public double? ErrorBarLower { get; init; }
    public double? ErrorBarUpper { get; init; }
    public string StatisticalAnnotation { get; init; } = string.Empty;
}
