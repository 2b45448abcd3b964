using Talbevia.Avalonia.ViewModels;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// The data point nearest to a click on the scatter plot.
/// </summary>
public sealed class ScatterPlotPointClickedEventArgs(ScatterPlotPoint point) : EventArgs
{
    public ScatterPlotPoint Point { get; } = point;
}
