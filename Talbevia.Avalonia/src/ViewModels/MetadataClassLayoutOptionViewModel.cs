/*
 * Wraps a column name for a layout picker, styling derived columns with their own colour and a
 * semi-bold weight.
 */
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class MetadataClassLayoutOptionViewModel
{
    public MetadataClassLayoutOptionViewModel(string column, bool isDerived)
    {
        Column = column;
        IsDerived = isDerived;
    }

    public string Column { get; }

    public bool IsDerived { get; }

    /// <summary>
    /// Each read builds a new brush, and both styling properties depend only on IsDerived.
    /// </summary>
    public IBrush Foreground => IsDerived ? new SolidColorBrush(Color.Parse("#77D7C7")) : new SolidColorBrush(Color.Parse("#F3F5F7"));

    public FontWeight FontWeight => IsDerived ? FontWeight.SemiBold : FontWeight.Normal;
}
