using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

/// <summary>Single equality clause option within an explicit AND list.</summary>
public sealed record AggregationPopulationFilterOptionViewModel(
    string Label,
    AggregationFilterClause Clause)
{
    /// <summary>
    /// List controls that fall back to ToString display the label, not the clause.
    /// </summary>
    public override string ToString() => Label;
}
