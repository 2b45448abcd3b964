/*
 * Picks one end of a density range: Minimum (0) or Maximum (1).
 */
namespace Talbevia.Avalonia.Controls;

public enum DensityRangeBound
{
    Minimum,
    Maximum
}
