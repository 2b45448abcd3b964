/*
 * Holds the outcome of a concentration-response fit for one response column as an immutable record
 * set through init-only properties; it computes nothing itself.
 */
namespace Talbevia.Core.Models;

/// <summary>
/// Immutable summary of a robust concentration-response fit for one valid-field
/// response column.
/// </summary>
public sealed record DoseResponseFitResult
{
    public string ResponseColumn { get; init; } = string.Empty;
    public string Wavelength { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Failed, so a result built without setting Status reads as a failed fit.
    /// </summary>
    public DoseResponseFitStatus Status { get; init; } = DoseResponseFitStatus.Failed;
    public DoseResponseFitModel? Model { get; init; }
    public string Message { get; init; } = string.Empty;
    public int ObservationCount { get; init; }
    public int DoseLevelCount { get; init; }
    public double? Floor { get; init; }
    public double? Ceiling { get; init; }
    public double? EC50 { get; init; }
    public double? LogEC50 { get; init; }
    public double? HillSlope { get; init; }
    public double? RSquared { get; init; }
    public double? RMSE { get; init; }
    public double QualityScore { get; init; }
    public double? MinimumDose { get; init; }
    public double? MaximumDose { get; init; }
    /// <summary>
    /// Defaults to an empty list, not null, so readers can enumerate points without a null check.
    /// </summary>
    public IReadOnlyList<DoseResponseObservedPoint> ObservedPoints { get; init; } = [];
    public IReadOnlyList<DoseResponseCurvePoint> CurvePoints { get; init; } = [];
}
