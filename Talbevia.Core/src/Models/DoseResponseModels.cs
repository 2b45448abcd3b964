namespace Talbevia.Core.Models;

/// <summary>Execution contract for a multi-curve dose-response run.</summary>
public sealed record DoseResponseOptions
{
    /// <summary>Column holding the treatment/dose value for each row (e.g. "Dosage").</summary>
    public string DoseColumn { get; init; } = string.Empty;

    /// <summary>Recognized assay-response column names to evaluate as separate curves.</summary>
    public IReadOnlyList<string> ResponseColumns { get; init; } = [];

    /// <summary>
    /// Null leaves the floor unset; FixedCeiling follows the same rule.
    /// </summary>
    public double? FixedFloor { get; init; }

    public double? FixedCeiling { get; init; }

    /// <summary>
    /// On by default, so callers must set false to opt out.
    /// </summary>
    public bool AllowThreeParameterFallback { get; init; } = true;

    /// <summary>
    /// Defaults of 4 observations and 80 curve points apply unless the caller overrides them.
    /// </summary>
    public int MinimumObservations { get; init; } = 4;

    public int CurvePointCount { get; init; } = 80;
}

/// <summary>One enabled feature channel available for dose-response fitting.</summary>
public sealed record DoseResponseFeatureCandidate(
    string ResponseColumn,
    string Wavelength);

/// <summary>One observed mean value on a curve.</summary>
public sealed record DoseResponseObservedPoint(
    double Dose,
    double MeanResponse,
    int Count);

/// <summary>One predicted point on a dense fitted dose-response curve.</summary>
public sealed record DoseResponseCurvePoint(
    double Dose,
    double PredictedResponse);
