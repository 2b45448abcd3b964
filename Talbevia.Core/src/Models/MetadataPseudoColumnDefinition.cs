namespace Talbevia.Core.Models;

/// <summary>
/// Declarative rule for a derived metadata column (for example lowercase drug, or
/// splitting a multi-variable MOA cell into named parts). Implementations live in
/// MetadataJoiner; names and separators are project configuration, not domain constants
/// in the pipeline.
/// </summary>
public sealed record MetadataPseudoColumnDefinition
{
    /// <summary>Target column name after normalization.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Logical operation identifier.</summary>
    public string Kind { get; init; } = "source";

    /// <summary>Legacy single-input name. Prefer <see cref="SourceColumns"/> for multi-column kinds.</summary>
    public string? SourceColumn { get; init; }

    /// <summary>
    /// Empty by default. A single-input definition may set SourceColumn instead, so an empty list
    /// alone does not mean the rule has no input.
    /// </summary>
    public IReadOnlyList<string> SourceColumns { get; init; } = Array.Empty<string>();

    /// <summary>Separator for <c>split_part</c> (for example D2_D3).</summary>
    public string Separator { get; init; } = " ";

    /// <summary>
    /// Transform applied to the source value (for example <c>lower</c> on a drug cell).
    /// </summary>
    public string Transform { get; init; } = string.Empty;

    public bool IsSystem { get; init; }
}
