using Avalonia.Media;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using System.Collections.Generic;

namespace Talbevia.Avalonia.ViewModels;

/// <summary>
/// A line in the threshold test results chart, with one value per group.
/// </summary>
public sealed class ThresholdCphSeriesViewModel
{
    /// <summary>
    /// Values holds one entry per group, so the chart draws one point for each group.
    /// </summary>
    public ThresholdCphSeriesViewModel(string name, IReadOnlyList<double> values, Color color)
    {
        Name = name;
        Values = values;
        Color = color;
    }

    /// <summary>Display name shown in the legend / tooltip (e.g. "Plate 3").</summary>
    public string Name { get; }

    /// <summary>Value per group.</summary>
    public IReadOnlyList<double> Values { get; }

    public Color Color { get; }
}

/// <summary>
/// One bar of the per-group comparison chart: total and positive cell counts.
/// </summary>
public sealed class ThresholdGroupBarViewModel
{
    public ThresholdGroupBarViewModel(string name, int totalCells, int positiveCells, Color color)
    {
        Name = name;
        TotalCells = totalCells;
        PositiveCells = positiveCells;
        Color = color;
    }

    public string Name { get; }

    public int TotalCells { get; }

    public int PositiveCells { get; }

    /// <summary>
    /// A group with no cells reports 0 rather than dividing by zero. Example: 250 positive of 1,000
    /// total gives 0.25, which Summary shows as 25.0%.
    /// </summary>
    public double PositiveFraction => TotalCells == 0 ? 0 : (double)PositiveCells / TotalCells;

    /// <summary>"12,345 / 67,890 (18.2%)" — formatted in-line for easy labelling.</summary>
    public string Summary => $"{PositiveCells:N0} / {TotalCells:N0} ({PositiveFraction:P1})";

    public Color Color { get; }
}
