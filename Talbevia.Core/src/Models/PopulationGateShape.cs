/*
 * Shape of a population gate, rectangle or polygon; Rectangle is the default.
 */
namespace Talbevia.Core.Models;

public enum PopulationGateShape
{
    Rectangle = 0,
    Polygon = 1
}
