/*
 * Lists aggregation operations, each pinned to an explicit integer value.
 */
namespace Talbevia.Core.Models;

public enum AggregationOperation
{
    Mean = 0,
    Count = 1,
    FirstConstant = 2,
    FractionTrue = 3,
    FractionMatchingValue = 4,
    Exclude = 5
}
