/*
 * Formats a well as its upper-cased row plus column: row "b", column 3 gives "B03" or "B3".
 */
#nullable enable
namespace Talbevia.Core.Models;

public readonly record struct WellAddress(string Row, int Column)
{
    public string NormalizedWell => $"{Row.ToUpperInvariant()}{Column:00}";
    public string CompactWell => $"{Row.ToUpperInvariant()}{Column}";
}
