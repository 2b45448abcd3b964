/*
 * Immutable record holding a density rule's name, optional lower and upper cell-count bounds, four
 * result label strings and a version string, each with a default value.
 */
namespace Talbevia.Core.Models;

/// <summary>Labels a per-FieldID FieldDensity value against configured min/max cell-count bounds.</summary>
public sealed record DensityQcRule
{
    public string Name { get; init; } = "FieldDensity";

    /// <summary>
    /// Both bounds are nullable and default to null, so either one may be left unset.
    /// </summary>
    public int? MinimumCellCount { get; init; }

    public int? MaximumCellCount { get; init; }

    public string TooSparseLabel { get; init; } = "Too sparse";

    public string AcceptableLabel { get; init; } = "Acceptable";

    public string TooDenseLabel { get; init; } = "Too dense";

    public string AmbiguousLabel { get; init; } = "Ambiguous";

    public string Version { get; init; } = "1";
}
