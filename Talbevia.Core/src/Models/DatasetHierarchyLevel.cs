/*
 * Dataset hierarchy levels from Cell at zero up to Plate at three, plus Custom.
 */
using System.Collections.Immutable;

namespace Talbevia.Core.Models;

public enum DatasetHierarchyLevel
{
    Cell = 0,
    FieldOfView = 1,
    Well = 2,
    Plate = 3,
    Custom = 4
}
