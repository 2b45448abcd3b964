/*
 * Enums for combining aggregation filter conditions and for each condition's comparison operator.
 */
namespace Talbevia.Core.Models;

public enum AggregationFilterCombination
{
    All = 0,
    Any = 1
}

public enum AggregationFilterOperator
{
    Equals = 0,
    NotEquals = 1,
    In = 2,
    NotIn = 3,
    IsTrue = 4,
    IsFalse = 5,
    IsMissing = 6,
    IsNotMissing = 7
}
