/*
 * Enums for population gating rules: comparison operators, how conditions combine, and an optional
 * log10 value transform.
 */
namespace Talbevia.Core.Models;

public enum PopulationRuleComparison
{
    GreaterThan = 0,
    GreaterThanOrEqual = 1,
    LessThan = 2,
    LessThanOrEqual = 3,
    Equal = 4,
    NotEqual = 5,
    BetweenInclusive = 6,
    BetweenExclusive = 7,
    OutsideInclusive = 8,
    OutsideExclusive = 9
}

public enum PopulationRuleConditionMode
{
    All = 0,
    Any = 1
}

public enum PopulationRuleValueTransform
{
    None = 0,
    Log10 = 1
}
