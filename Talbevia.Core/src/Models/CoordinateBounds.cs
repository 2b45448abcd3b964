/*
 * Immutable record holding minimum and maximum X and Y values as doubles, compared by value.
 */
namespace Talbevia.Core.Models;

public sealed record CoordinateBounds(
    double MinimumX,
    double MaximumX,
    double MinimumY,
    double MaximumY);
