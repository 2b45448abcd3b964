/*
 * Density categories for a field, with Ambiguous alongside sparse, acceptable and dense.
 */
namespace Talbevia.Core.Models;

public enum FieldDensityCategory
{
    Sparse = 0,
    Acceptable = 1,
    Dense = 2,
    Ambiguous = 3
}
