/*
 * Supplies the display records and view models behind a scatter plot and its threshold tools:
 * plotted points with optional image metadata, gate overlays, a selected cell's details, direction
 * choices, editable threshold schemes and per-well tiles. SelectedCellViewModel is built from a
 * ScatterPlotPoint, and ThresholdSchemeViewModel takes its direction symbol from
 * ThresholdDirectionDisplay. Colors are made on read: overlay brushes come from a hex string with
 * a fallback, and tile brushes blend three fixed colors by positive fraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Avalonia;
using Avalonia.Controls;

namespace Talbevia.Avalonia.ViewModels;

/// <summary>
/// Only X, Y and Included are required. The metadata fields default to null and are read by
/// SelectedCellViewModel.
/// </summary>
public sealed record ScatterPlotPoint(
  double X,
  double Y,
  bool Included,
  string ImageReference = null,
  string Well = null,
  string FieldOfView = null,
  string Label = null,
  string ColorHex = null);

public sealed record ScatterGateOverlayViewModel(
  string Name,
  string ColorHex,
  string XColumn,
  string YColumn,
  double XMinimum,
  double XMaximum,
  double YMinimum,
  double YMaximum,
  PopulationGateShape Shape,
  System.Collections.Generic.IReadOnlyList<PopulationGatePoint> PolygonPoints,
  bool UseLog10,
  bool IsPrimary,
  bool IsVisible)
{
  /// <summary>
  /// A new brush is built from the parsed ColorHex on every read.
  /// </summary>
  public global::Avalonia.Media.IBrush ColorBrush => new global::Avalonia.Media.SolidColorBrush(ParseOverlayColor(ColorHex));

  /// <summary>
  /// Any shape other than Polygon is described as a rectangle.
  /// </summary>
  public string Summary => Shape == PopulationGateShape.Polygon
    ? $"polygon; {(UseLog10 ? "log10" : "raw")}; {XColumn} x {YColumn}"
    : $"rectangle; {(UseLog10 ? "log10" : "raw")}; {XColumn} x {YColumn}";

  /// <summary>
  /// Blank text and text that Color.Parse rejects with a FormatException both fall back to the same
  /// default color, so a bad hex string still yields a usable color.
  /// </summary>
  private static global::Avalonia.Media.Color ParseOverlayColor(string value)
  {
    try
    {
      return string.IsNullOrWhiteSpace(value)
        ? global::Avalonia.Media.Color.Parse("#62C7B4")
        : global::Avalonia.Media.Color.Parse(value);
    }
    catch (FormatException)
    {
      return global::Avalonia.Media.Color.Parse("#62C7B4");
    }
  }
}

public sealed class SelectedCellViewModel
{
  public SelectedCellViewModel(ScatterPlotPoint point, string key)
  {
    Key = key;
    Title = string.IsNullOrWhiteSpace(point.Well) ? "Cell" : point.Well;
    // Blank field-of-view and image parts become null and are filtered out before joining. The
    // image path is cut to its file name, and coordinates use four significant digits, giving for
    // example FOV 3 | a.tif | X 1235 | Y 0.5.
    Detail = string.Join(" | ", new[]
    {
      string.IsNullOrWhiteSpace(point.FieldOfView) ? null : $"FOV {point.FieldOfView}",
      string.IsNullOrWhiteSpace(point.ImageReference) ? null : Path.GetFileName(point.ImageReference),
      $"X {point.X:G4}",
      $"Y {point.Y:G4}"
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
    // Stored as empty rather than null when the point has no image.
    ImageReference = point.ImageReference ?? string.Empty;
  }

  public string Key { get; }
  public string Title { get; }
  public string Detail { get; }
  public string ImageReference { get; }
}

public sealed class ThresholdDirectionOptionViewModel
{
  public ThresholdDirectionOptionViewModel(ThresholdDirection direction, string label)
  {
    Direction = direction;
    Label = label;
  }

  public ThresholdDirection Direction { get; }

  public string Label { get; }

  /// <summary>
  /// Returning Label lets list controls that fall back to ToString show the readable text.
  /// </summary>
  public override string ToString() => Label;
}

internal static class ThresholdDirectionDisplay
{
  public static string Format(ThresholdDirection direction) => direction switch
  {
    ThresholdDirection.GreaterThanOrEqual => ">=",
    ThresholdDirection.GreaterThan => ">",
    ThresholdDirection.LessThanOrEqual => "<=",
    ThresholdDirection.LessThan => "<",
    _ => direction.ToString()
  };
}

public sealed class ThresholdSchemeViewModel : ObservableObject
{
  private string _name;
  private string _wavelength;
  private string _sourceColumn;
  private string _thresholdValue;
  private ThresholdDirection _direction;

  public ThresholdSchemeViewModel(string name, string wavelength, string sourceColumn, string thresholdValue, ThresholdDirection direction = ThresholdDirection.GreaterThanOrEqual)
  {
    _name = name;
    _wavelength = wavelength;
    _sourceColumn = sourceColumn;
    _thresholdValue = thresholdValue;
    _direction = direction;
  }

  public string Name
  {
    get => _name;
    set
    {
      if (SetProperty(ref _name, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  public string Wavelength
  {
    get => _wavelength;
    set
    {
      if (SetProperty(ref _wavelength, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  public string SourceColumn
  {
    get => _sourceColumn;
    set
    {
      if (SetProperty(ref _sourceColumn, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  public string ThresholdValue
  {
    get => _thresholdValue;
    set
    {
      if (SetProperty(ref _thresholdValue, value))
        OnPropertyChanged(nameof(Summary));
    }
  }

  public ThresholdDirection Direction
  {
    get => _direction;
    set
    {
      if (SetProperty(ref _direction, value))
      {
        OnPropertyChanged(nameof(DirectionSymbol));
        OnPropertyChanged(nameof(Summary));
      }
    }
  }

  public string DirectionSymbol => ThresholdDirectionDisplay.Format(Direction);

  public string Summary
  {
    get
    {
      if (!string.IsNullOrWhiteSpace(SourceColumn))
      {
        // With a source column set, a blank wavelength shows as Marker, giving for example 488 |
        // >= 1200 | Nuclei. Without a source column, only the wavelength or No source column is
        // shown.
        var left = FirstNonBlank(Wavelength, "Marker");
        return $"{left} | {DirectionSymbol} {ThresholdValue} | {SourceColumn}";
      }

      return FirstNonBlank(Wavelength, "No source column");
    }
  }

  /// <summary>
  /// Returns the first argument that is not blank, trimmed, or an empty string when every argument
  /// is blank.
  /// </summary>
  private static string FirstNonBlank(params string[] values)
  {
    foreach (var value in values)
    {
      if (!string.IsNullOrWhiteSpace(value))
        return value.Trim();
    }

    return string.Empty;
  }
}

public sealed class ThresholdWellTileViewModel
{
  public ThresholdWellTileViewModel(string well, int totalCells, int positiveCells)
  {
    Well = well;
    TotalCells = totalCells;
    PositiveCells = positiveCells;
  }

  public string Well { get; }

  public int TotalCells { get; }

  public int PositiveCells { get; }

  public double PositiveFraction => TotalCells == 0 ? 0d : PositiveCells / (double)TotalCells;

  /// <summary>
  /// The invariant culture keeps the percentage text the same in every locale. A well with no cells
  /// gets an empty label rather than 0 percent.
  /// </summary>
  public string PositiveLabel => TotalCells == 0 ? "" : PositiveFraction.ToString("P0", System.Globalization.CultureInfo.InvariantCulture);

  public string StateLabel => TotalCells == 0
    ? $"{Well}: no sampled cells"
    : $"{Well}: {PositiveCells:N0} / {TotalCells:N0} positive";

  public global::Avalonia.Media.IBrush FillBrush => new global::Avalonia.Media.SolidColorBrush(InterpolateColor(PositiveFraction));

  /// <summary>
  /// Blends low to mid over fractions 0 to 0.5, then mid to high over 0.5 to 1. A fraction of 0.25
  /// gives the halfway mix of low and mid, and exactly 0.5 gives mid.
  /// </summary>
  private static global::Avalonia.Media.Color InterpolateColor(double fraction)
  {
    fraction = Math.Clamp(fraction, 0d, 1d);
    var low = global::Avalonia.Media.Color.Parse("#3C4751");
    var mid = global::Avalonia.Media.Color.Parse("#D7B85F");
    var high = global::Avalonia.Media.Color.Parse("#62C7B4");
    return fraction < 0.5
      ? Mix(low, mid, fraction / 0.5)
      : Mix(mid, high, (fraction - 0.5) / 0.5);
  }

  /// <summary>
  /// Each channel is interpolated linearly and rounded. Because t is clamped, every result lies
  /// between the two source channels and fits in a byte, and FromRgb makes the color opaque.
  /// </summary>
  private static global::Avalonia.Media.Color Mix(global::Avalonia.Media.Color a, global::Avalonia.Media.Color b, double t)
  {
    t = Math.Clamp(t, 0d, 1d);
    return global::Avalonia.Media.Color.FromRgb(
      (byte)Math.Round(a.R + ((b.R - a.R) * t)),
      (byte)Math.Round(a.G + ((b.G - a.G) * t)),
      (byte)Math.Round(a.B + ((b.B - a.B) * t)));
  }
}
