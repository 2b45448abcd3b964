/*
 * Supported plot kinds; Scatter is zero and thus the default.
 */
namespace Talbevia.Core.Models;

public enum PlotType
{
    Scatter = 0,
    Bar = 1,
    CumulativeProbability = 2,
    Histogram = 3
}
