/*
 * Immutable records that carry chart data for each facet of a plot (a label with values, series or
 * bars) and the plot's legend entries; legend items turn their stored color into a brush for
 * binding.
 */
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed record ThresholdCphFacetViewModel(
    string Label,
    IReadOnlyList<double> Values,
    IReadOnlyList<ThresholdCphSeriesViewModel> Series,
    double? XMinimum,
    double? XMaximum);
public sealed record ThresholdBarFacetViewModel(string Label, IReadOnlyList<ThresholdGroupBarViewModel> Bars);

public sealed record DensityBarFacetViewModel(string Label, IReadOnlyList<DensityGroupBarViewModel> Bars);

public sealed record PopulationBarFacetViewModel(
    string Label,
    IReadOnlyList<PopulationClassBarViewModel> Bars);

public sealed record PlotLegendItemViewModel(
    string Label,
    Color Color)
{
    /// <summary>
    /// A new SolidColorBrush is built on every read, so callers do not share a brush instance.
    /// </summary>
    public IBrush Brush => new SolidColorBrush(Color);
}
