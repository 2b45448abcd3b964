/*
 * Option objects that population input pickers bind to: sources keyed by a string, gate shapes,
 * and named color choices. Each class overrides ToString to return its label or name, so a list
 * control with no template still shows readable text. A color choice parses its hex once, in its
 * constructor, into a swatch brush and a text brush chosen for contrast.
 */
using Avalonia.Media;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PopulationSourceOptionViewModel
{
    public PopulationSourceOptionViewModel(string key, string label, string detail)
    {
        Key = key;
        Label = label;
        Detail = detail;
    }

    public string Key { get; }
    public string Label { get; }
    public string Detail { get; }
    /// <summary>
    /// Detail is appended only when it has non-whitespace content, e.g. "Lab" and "run 2" give "Lab
    /// | run 2".
    /// </summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(Detail) ? Label : $"{Label} | {Detail}";

    public override string ToString() => Label;
}

public sealed class PopulationShapeOptionViewModel
{
    public PopulationShapeOptionViewModel(PopulationGateShape shape, string label)
    {
        Shape = shape;
        Label = label;
    }

    public PopulationGateShape Shape { get; }
    public string Label { get; }

    public override string ToString() => Label;
}

public sealed class PopulationColorChoiceViewModel
{
    public const string DefaultHex = "#62C7B4";

    public PopulationColorChoiceViewModel(string name, string hex)
    {
        Name = name;
        Hex = hex;
        // The hex is parsed here, so a value Color.Parse cannot read stops construction.
        var color = Color.Parse(hex);
        Swatch = new SolidColorBrush(color);
        TextBrush = GetContrastingTextBrush(color);
    }

    public string Name { get; }
    public string Hex { get; }
    public IBrush Swatch { get; }
    public IBrush TextBrush { get; }

    public override string ToString() => Name;

    private static IBrush GetContrastingTextBrush(Color color)
    {
        // Weighted brightness scaled to 0–1, e.g. white (255,255,255) gives 1.0 and black text,
        // while pure red (255,0,0) gives 0.299 and white text.
        var luminance = ((0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B)) / 255.0;
        return luminance > 0.6 ? Brushes.Black : Brushes.White;
    }
}
