/*
 * An immutable record that holds one named series of values and its color for a density
 * distribution plot.
 */
namespace Talbevia.Avalonia.ViewModels;

public sealed record DensityDistributionSeriesViewModel(
    string Name,
    IReadOnlyList<double> Values,
    global::Avalonia.Media.Color Color);
