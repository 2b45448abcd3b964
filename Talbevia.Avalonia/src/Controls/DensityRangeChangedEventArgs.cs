namespace Talbevia.Avalonia.Controls;

/// <summary>
/// Cells-per-FOV limits picked on the density distribution. A null limit is open. IsFinal is false
/// while a limit is still being dragged and true once the pointer is released.
/// </summary>
public sealed class DensityRangeChangedEventArgs(double? minimumThreshold, double? maximumThreshold, bool isFinal) : EventArgs
{
    public double? MinimumThreshold { get; } = minimumThreshold;
    public double? MaximumThreshold { get; } = maximumThreshold;
    public bool IsFinal { get; } = isFinal;
}
