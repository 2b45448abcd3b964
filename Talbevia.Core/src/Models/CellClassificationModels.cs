/*
 * Records that hold segmentation-settings manifest entries, a rectangular gate over two columns,
 * and logistic regression training options and progress. GateDefinition.Contains tests one point
 * against the gate's bounds, optionally after taking log10 of both coordinates. The training
 * options group the split, holdout, scope, threading, iteration, feature, class and normalization
 * settings.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Talbevia.Core.Models;

public sealed record SegmentationSettingsManifestItem
{
    public required string Name { get; init; }

    public required string Path { get; init; }

    /// <summary>
    /// The default dictionary matches keys ignoring case, but a dictionary given through init keeps
    /// its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The bounds default to infinities, so they are written as named floating-point literals whatever
/// the serializer options (the analysis fingerprint uses the defaults). This handling replaces the
/// options' own for these members, so it carries the flags of the settings and export services.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record GateDefinition
{
    public string Name { get; init; } = "NuclearGate";

    public string PopulationLabel { get; init; } = "Included";

    public string OutsideLabel { get; init; } = "Ungated";

    /// <summary>
    /// The interpolation uses a constant, so this is always "Population_NuclearGate" and does not
    /// follow a changed Name.
    /// </summary>
    public string OutputColumn { get; init; } = $"Population_{"NuclearGate"}";

    public string XColumn { get; init; } = string.Empty;

    public string YColumn { get; init; } = string.Empty;

    public double XMinimum { get; init; } = double.NegativeInfinity;

    public double XMaximum { get; init; } = double.PositiveInfinity;

    public double YMinimum { get; init; } = double.NegativeInfinity;

    public double YMaximum { get; init; } = double.PositiveInfinity;

    public bool UseLog10 { get; init; } = true;

    public bool IncludeBoundary { get; init; } = true;

    public string Version { get; init; } = "1";

    /// <summary>
    /// With the default infinite bounds, every point passes unless the log check rejects it; for
    /// example (100, 0.5) becomes (2, about -0.301) and is inside.
    /// </summary>
    public bool Contains(double xValue, double yValue)
    {
        if (UseLog10)
        {
            // Log10 is undefined for zero and negatives, so such points are outside whatever the
            // bounds.
            if (xValue <= 0 || yValue <= 0)
            {
                return false;
            }

            xValue = Math.Log10(xValue);
            yValue = Math.Log10(yValue);
        }

        // IncludeBoundary picks closed or open intervals: with XMaximum 3, an x of 1000 (log10
        // gives 3) is inside only when the boundary is included.
        return IncludeBoundary
            ? xValue >= XMinimum && xValue <= XMaximum && yValue >= YMinimum && yValue <= YMaximum
            : xValue > XMinimum && xValue < XMaximum && yValue > YMinimum && yValue < YMaximum;
    }
}

public sealed record LogisticRegressionTrainingOptions
{
    public double TestFraction { get; init; } = 0.3;

    public int SplitSeed { get; init; } = 17;

    public int MinimumRowsPerClass { get; init; } = 2;

    public IReadOnlyList<string> GroupColumns { get; init; } = Array.Empty<string>();

    public bool UseCellObjectHoldout { get; init; }

    public string OutcomeScopeColumn { get; init; } = string.Empty;

    public string OutcomeScopeValue { get; init; } = string.Empty;

    /// <summary>
    /// Leaves one processor free but never drops below one thread: one processor gives Max(1, 0) =
    /// 1.
    /// </summary>
    public int NumberOfThreads { get; init; } = Math.Max(1, Environment.ProcessorCount - 1);

    public int MaximumNumberOfIterations { get; init; } = 100;

    public PredictionFeatureSelectionResult? FeatureSelection { get; init; }

    public PredictionClassSelection ClassSelection { get; init; } = new();

    public PredictionNormalizationOptions Normalization { get; init; } = new();
}

public sealed record LogisticRegressionTrainingProgress
{
    public string Phase { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public double Fraction { get; init; }
}
