using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Labels a field's cell count with a density QC rule, using the same categories as the FOV
/// spatial summary.
/// </summary>
public sealed class DensityQcEngine
{
    public string CategorizeCellCount(int cellCount, DensityQcRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        return FieldOfViewSpatialSummarizer.LabelFor(FieldOfViewSpatialSummarizer.Categorize(cellCount, rule), rule);
    }
}
