/*
 * Holds one labelled count for a metadata QA list, with the count formatted for display and a
 * brush that separates zero from nonzero counts.
 */
using System.Globalization;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class MetadataQaItemViewModel
{
    public MetadataQaItemViewModel(string label, int count, string detail)
    {
        Label = label;
        Count = count;
        Detail = detail;
    }

    public string Label { get; }

    public int Count { get; }

    /// <summary>
    /// N0 with the invariant culture always groups by commas, so 12345 becomes "12,345" on any
    /// machine.
    /// </summary>
    public string CountLabel => Count.ToString("N0", CultureInfo.InvariantCulture);

    public string Detail { get; }

    public IBrush CountBrush => Count == 0 ? new SolidColorBrush(Color.Parse("#62C7B4")) : new SolidColorBrush(Color.Parse("#D7B85F"));
}
