/*
 * Chooses whether a confusion display shows raw counts or row percentages.
 */
namespace Talbevia.Core.Models;

public enum ClassificationConfusionDisplayMode
{
    Counts = 0,
    RowPercent = 1
}
