/*
 * Holds one plate-map legend entry and turns the given colour into a fill brush once, at
 * construction.
 */
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PlateMapLegendItemViewModel
{
    public PlateMapLegendItemViewModel(string label, Color color)
    {
        Label = label;
        FillBrush = new SolidColorBrush(color);
    }

    public string Label { get; }

    public IBrush FillBrush { get; }
}
