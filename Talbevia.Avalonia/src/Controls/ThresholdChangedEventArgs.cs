/*
 * Carries the raw value that a click on the plot proposed as threshold.
 */
namespace Talbevia.Avalonia.Controls;

public sealed class ThresholdChangedEventArgs(double threshold) : EventArgs
{
    public double Threshold { get; } = threshold;
}
