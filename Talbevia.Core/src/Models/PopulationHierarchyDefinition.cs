using System;
using System.Collections.Generic;
using System.Linq;

namespace Talbevia.Core.Models;

/// <summary>
/// Defines an ordered chain of increasingly specific named populations.
/// </summary>
/// <remarks>
/// Categories correspond to ordered population layers. In a typical cell-cycle
/// hierarchy these may be Health and Cell cycle.
/// </remarks>
public sealed record PopulationRulePipelineDefinition
{
    public string Name { get; init; } = "Health";
    /// <summary>
    /// Order matters: categories are population layers, each more specific than the one before.
    /// </summary>
    public IReadOnlyList<PopulationRuleCategoryDefinition> Categories { get; init; } = Array.Empty<PopulationRuleCategoryDefinition>();
    public string Version { get; init; } = "1";
}

public sealed record PopulationRuleCategoryDefinition
{
    public string Name { get; init; } = "Healthy";
    public string OutputColumn { get; init; } = string.Empty;
    public string DefaultLabel { get; init; } = "Keep";
    public string DefaultRuleName { get; init; } = "Default";
    public IReadOnlyList<PopulationRuleDefinition> Rules { get; init; } = Array.Empty<PopulationRuleDefinition>();
    public string Version { get; init; } = "1";

    public string GetOutputColumn()
    {
        if (!string.IsNullOrWhiteSpace(OutputColumn))
        {
            return OutputColumn;
        }

        // Other characters are dropped rather than replaced, and underscores are kept, so "G1 / S"
        // gives "Population_G1S" and collides with a category named "G1S".
        var normalized = new string(Name.Where(character => char.IsLetterOrDigit(character) || character == '_').ToArray());
        return string.IsNullOrWhiteSpace(normalized)
            ? "Population_Category"
            : "Population_" + normalized;
    }
}
