namespace Talbevia.Avalonia.Controls;

/// <summary>
/// A rectangle gate drawn or moved on a scatter plot, in the plot's axis units (log10 when the plot
/// uses log scaling).
/// </summary>
public sealed class GateBoundsChangedEventArgs(double xMinimum, double xMaximum, double yMinimum, double yMaximum) : EventArgs
{
    public double XMinimum { get; } = xMinimum;
    public double XMaximum { get; } = xMaximum;
    public double YMinimum { get; } = yMinimum;
    public double YMaximum { get; } = yMaximum;
}
