/*
 * Immutable, display-ready rows for a per-class population bar. Each class bar carries its total
 * cell count and a list of coloured segments. Each segment works out its share of the total and a
 * text summary from the counts it was given.
 */
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PopulationClassBarViewModel
{
    public PopulationClassBarViewModel(
        string className,
        int totalCells,
        IReadOnlyList<PopulationSegmentViewModel> segments)
    {
        ClassName = className;
        TotalCells = totalCells;
        Segments = segments;
    }

    public string ClassName { get; }

    public int TotalCells { get; }

    public IReadOnlyList<PopulationSegmentViewModel> Segments { get; }
}

public sealed class PopulationSegmentViewModel
{
    public PopulationSegmentViewModel(string name, int cells, int totalCells, Color color)
    {
        Name = name;
        Cells = cells;
        TotalCells = totalCells;
        Color = color;
        // The brush is built once from the given colour, because the segment never changes.
        Brush = new SolidColorBrush(color);
    }

    public string Name { get; }

    public int Cells { get; }

    public int TotalCells { get; }

    /// <summary>
    /// A zero total gives a fraction of 0 and a Summary of just the name, so no division by zero
    /// happens.
    /// </summary>
    public double Fraction => TotalCells == 0 ? 0 : (double)Cells / TotalCells;

    public Color Color { get; }

    public IBrush Brush { get; }

    public string Summary => TotalCells == 0
        ? Name
        : $"{Name}: {Cells:N0} / {TotalCells:N0} ({Fraction:P1})";
}
