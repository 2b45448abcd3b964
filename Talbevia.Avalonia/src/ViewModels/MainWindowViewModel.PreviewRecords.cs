/*
 * Private immutable records nested in the view model, so only its other partial files can use
 * them. They bundle scoring candidates, ranked threshold values, rendered series with a color,
 * gate bounds, numeric ranges and density statistics into single values.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using OpenCvSharp;
using Velopack;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private sealed record DoseResponseFeatureCandidateScore(
        string ResponseColumn,
        string Wavelength,
        double Score,
        double Preference);

    private sealed record RankedThresholdValue(string Group, double Value);

    private sealed record RenderedThresholdSeries(string Name, IReadOnlyList<double> Values, global::Avalonia.Media.Color Color);

    /// <summary>
    /// The four bounds are kept as strings, not numbers, so any parsing happens wherever they are
    /// read.
    /// </summary>
    private sealed record GateBounds(
        string XMinimum,
        string XMaximum,
        string YMinimum,
        string YMaximum);

    /// <summary>
    /// Readonly record structs are value types that compare equal when all their fields match.
    /// </summary>
    private readonly record struct NumericRange(
        double Minimum,
        double Maximum);

    /// <summary>
    /// Field counts by kind are paired with a text category label.
    /// </summary>
    private readonly record struct DensityFieldStats(
        int TotalFields,
        int IncludedFields,
        int SparseFields,
        int DenseFields,
        string Category);

    private readonly record struct DensityPreviewCell(
        string Plate,
        string Well,
        string FieldOfView,
        int CellCount);
}
