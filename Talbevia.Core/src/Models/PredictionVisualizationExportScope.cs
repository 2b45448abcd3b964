/*
 * Which prediction visualizations to export: all, or one of three plots.
 */
namespace Talbevia.Core.Models;

public enum PredictionVisualizationExportScope
{
    All = 0,
    Probability = 1,
    Confusion = 2,
    Calibration = 3
}
