using Talbevia.Avalonia.ViewModels;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// Point is null when the pointer leaves the last hovered point.
/// </summary>
public sealed class ScatterPlotPointHoveredEventArgs(ScatterPlotPoint? point) : EventArgs
{
    public ScatterPlotPoint? Point { get; } = point;
}
