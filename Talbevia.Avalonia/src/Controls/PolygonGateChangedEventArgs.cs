using Talbevia.Core.Models;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// A polygon gate drawn, reshaped or moved on a scatter plot; at least three vertices.
/// </summary>
public sealed class PolygonGateChangedEventArgs(PopulationGatePoint[] points) : EventArgs
{
    public PopulationGatePoint[] Points { get; } = points;
}
