using Avalonia.Controls;

namespace Talbevia.Avalonia;

/// <summary>
/// Small helpers for building controls in object initializers.
/// </summary>
internal static class ControlExtensions
{
    public static T SetGridColumn<T>(this T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>
    /// Runs the action on the value and returns the value, for configuring a new object inline.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
