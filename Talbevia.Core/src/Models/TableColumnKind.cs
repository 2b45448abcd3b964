/*
 * Byte-backed table column kinds: double, int or string.
 */
using System.Runtime.CompilerServices;

namespace Talbevia.Core.Models;

#pragma warning disable 1591

public enum TableColumnKind : byte
{
    Double = 0,
    Int = 1,
    String = 2
}
