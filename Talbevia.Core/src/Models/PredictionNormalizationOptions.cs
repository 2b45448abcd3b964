namespace Talbevia.Core.Models;

/// <summary>Stores the normalization algorithm and, when fitted, its learned quantiles.</summary>
public sealed record PredictionNormalizationOptions
{
    /// <summary>Gets the normalization algorithm.</summary>
    public PredictionNormalizationKind Kind { get; init; } = PredictionNormalizationKind.None;

    /// <summary>Gets columns that delimit each fitted normalization group.</summary>
    public IReadOnlyList<string> GroupColumns { get; init; } = Array.Empty<string>();

    /// <summary>Gets the lower robust-normalization quantile retained for recipe serialization and diagnostics.</summary>
    public double LowerQuantile { get; init; } = 0.01;

    /// <summary>Gets the upper robust-normalization quantile retained for recipe serialization and diagnostics.</summary>
    public double UpperQuantile { get; init; } = 0.99;

    /// <summary>Gets the Tukey IQR multiplier retained for recipe serialization and diagnostics.</summary>
    public double RobustClipIqr { get; init; } = 5.0;

    /// <summary>Gets fitted per-feature parameters, empty for unfitted or <c>none</c> configurations.</summary>
    public IReadOnlyList<PredictionNormalizationFeatureParameters> FittedFeatureParameters { get; init; } =
        Array.Empty<PredictionNormalizationFeatureParameters>();
}
