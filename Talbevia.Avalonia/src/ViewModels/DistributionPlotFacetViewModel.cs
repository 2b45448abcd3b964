/*
 * Immutable record holding one distribution facet's label, values, density series and optional
 * x-axis bounds.
 */
using System.Collections.Generic;

namespace Talbevia.Avalonia.ViewModels;

public sealed record DistributionPlotFacetViewModel(
    string? Label,
    IReadOnlyList<double> Values,
    IReadOnlyList<DensityDistributionSeriesViewModel> Series,
    double? XMinimum,
    double? XMaximum);
