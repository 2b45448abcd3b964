/*
 * Immutable view models for density displays: a per-well tile with field counts and text labels,
 * one colored segment of a group bar with its share of cells, and a bar that holds those segments.
 * Counts are formatted with N0, so digit grouping follows the current culture.
 */
using Avalonia.Media;
using Talbevia.Avalonia.Mvvm;

namespace Talbevia.Avalonia.ViewModels;

public sealed class DensityWellTileViewModel
{
    public DensityWellTileViewModel(
        string well,
        int totalCells,
        int fieldCount,
        int includedFieldCount,
        int sparseFieldCount,
        int denseFieldCount,
        string category,
        string className,
        Color fillColor)
    {
        Well = well;
        TotalCells = totalCells;
        FieldCount = fieldCount;
        IncludedFieldCount = includedFieldCount;
        SparseFieldCount = sparseFieldCount;
        DenseFieldCount = denseFieldCount;
        Category = category;
        ClassName = className;
        FillColor = fillColor;
    }

    public string Well { get; }
    public int TotalCells { get; }
    public int FieldCount { get; }
    public int IncludedFieldCount { get; }
    public int SparseFieldCount { get; }
    public int DenseFieldCount { get; }
    public string Category { get; }
    public string ClassName { get; }
    public Color FillColor { get; }
    /// <summary>
    /// Empty when the well has no fields; e.g. 3 of 4 gives "3/4" above "FOV OK" on a second line.
    /// </summary>
    public string CountLabel => FieldCount == 0
        ? string.Empty
        : $"{IncludedFieldCount:N0}/{FieldCount:N0}\nFOV OK";
    /// <summary>
    /// Zero cells gives a one-line message, and otherwise three lines: fields in range, sparse and
    /// dense counts, and total cells.
    /// </summary>
    public string StateLabel => TotalCells == 0
        ? $"{Well}: no loaded density cells"
        : string.Join(
            "\n",
            $"{Well}: {IncludedFieldCount:N0}/{FieldCount:N0} FOV(s) in range",
            $"{SparseFieldCount:N0} sparse, {DenseFieldCount:N0} dense",
            $"{TotalCells:N0} scoped cell(s)");
    /// <summary>
    /// A new brush is built on every read.
    /// </summary>
    public IBrush FillBrush => new SolidColorBrush(FillColor);
}

public sealed class DensityGroupSegmentViewModel
{
    public DensityGroupSegmentViewModel(string name, int cells, int totalCells, Color color)
    {
        Name = name;
        Cells = cells;
        TotalCells = totalCells;
        Color = color;
        // Unlike the tile, the brush is built once here.
        Brush = new SolidColorBrush(color);
    }

    public string Name { get; }
    public int Cells { get; }
    public int TotalCells { get; }
    /// <summary>
    /// A zero total gives 0 instead of dividing; e.g. 25 of 200 gives 0.125.
    /// </summary>
    public double Fraction => TotalCells != 0 ? (double)Cells / TotalCells : 0;
    public Color Color { get; }
    public IBrush Brush { get; }
    /// <summary>
    /// With 25 of 200 this reads "Name: 25 / 200 (12.5 %)", with the percent layout taken from the
    /// current culture.
    /// </summary>
    public string Summary
        => TotalCells != 0
            ? $"{Name}: {Cells:N0} / {TotalCells:N0} ({Fraction:P1})"
            : Name;

    /// <summary>
    /// Category names must match exactly, including case; any other name gets the fallback color.
    /// </summary>
    public static Color ColorFor(string category) => category switch
    {
        "Sparse" => Color.Parse("#D7B85F"),
        "Dense" => Color.Parse("#F06C64"),
        "Normal" => Color.Parse("#62C7B4"),
        _ => Color.Parse("#4C565F")
    };
}

public sealed class DensityGroupBarViewModel
{
    public DensityGroupBarViewModel(
        string name,
        int totalCells,
        IReadOnlyList<DensityGroupSegmentViewModel> segments)
    {
        Name = name;
        TotalCells = totalCells;
        Segments = segments;
    }

    public string Name { get; }
    public int TotalCells { get; }
    public IReadOnlyList<DensityGroupSegmentViewModel> Segments { get; }
}
