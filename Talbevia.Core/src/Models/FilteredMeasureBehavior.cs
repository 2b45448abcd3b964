/*
 * Whether filtered measures are omitted or included with a flag; Omit is the default.
 */
namespace Talbevia.Core.Models;

public enum FilteredMeasureBehavior
{
    Omit = 0,
    IncludeAndFlag = 1
}
