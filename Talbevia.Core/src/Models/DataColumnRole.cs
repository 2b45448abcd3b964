/*
 * Roles a data column can take; Identity is zero and thus the default.
 */
namespace Talbevia.Core.Models;

public enum DataColumnRole
{
    Identity = 0,
    Metadata = 1,
    Measurement = 2,
    BinaryIndicator = 3,
    PopulationCategory = 4,
    Technical = 5,
    LowerLevelIdentifier = 6
}
