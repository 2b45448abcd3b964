/*
 * Flattens a feature column group into a display name, its count and a short sample of column
 * names, all fixed at construction.
 */
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class FeatureGroupViewModel
{
    public FeatureGroupViewModel(FeatureColumnGroup group)
    {
        // A blank or whitespace-only channel leaves the family alone as the name.
        Name = string.IsNullOrWhiteSpace(group.Channel) ? group.Family : $"{group.Family} {group.Channel}";
        Count = group.Count;
        Examples = string.Join(", ", group.ExampleColumns.Take(2));
    }

    public string Name { get; }
    public int Count { get; }
    public string Examples { get; }
}
