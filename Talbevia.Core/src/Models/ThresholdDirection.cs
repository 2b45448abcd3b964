/*
 * Threshold comparison directions, inclusive or strict, above or below.
 */
namespace Talbevia.Core.Models;

public enum ThresholdDirection
{
    GreaterThanOrEqual = 0,
    GreaterThan = 1,
    LessThanOrEqual = 2,
    LessThan = 3
}
