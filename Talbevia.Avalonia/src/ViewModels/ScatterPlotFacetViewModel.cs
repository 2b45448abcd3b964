/*
 * Immutable record holding one scatter facet's label, points and explicit axis bounds.
 */
using System.Collections.Generic;

namespace Talbevia.Avalonia.ViewModels;

public sealed record ScatterPlotFacetViewModel(
    string? Label,
    IReadOnlyList<ScatterPlotPoint> Points,
    double XMinimum,
    double XMaximum,
    double YMinimum,
    double YMaximum);
