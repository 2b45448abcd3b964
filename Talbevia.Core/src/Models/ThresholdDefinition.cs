/*
 * Describes one marker threshold: a source column value is compared with Threshold in the chosen
 * direction to decide positivity, and the output column name is resolved with fallbacks.
 */
#nullable enable
using System;

namespace Talbevia.Core.Models;

public sealed record ThresholdDefinition
{
    public string MarkerName { get; init; } = "Marker";
    public string SourceColumn { get; init; } = string.Empty;
    public double Threshold { get; init; }
    public ThresholdDirection Direction { get; init; }
    public string? OutputColumn { get; init; }
    public string ThresholdGroup { get; init; } = "Global";
    public string? Version { get; init; } = "1";

    /// <summary>
    /// Prefers OutputColumn, then MarkerName, both trimmed, and falls back to "Marker" when both
    /// are blank.
    /// </summary>
    public string GetOutputColumn()
    {
        if (!string.IsNullOrWhiteSpace(OutputColumn))
        {
            return OutputColumn!.Trim();
        }

        if (!string.IsNullOrWhiteSpace(MarkerName))
        {
            return MarkerName!.Trim();
        }

        return "Marker";
    }

    /// <summary>
    /// A NaN value fails every comparison, so it is never positive. An undefined enum value throws.
    /// </summary>
    public bool IsPositive(double value)
    {
        return Direction switch
        {
            ThresholdDirection.GreaterThanOrEqual => value >= Threshold,
            ThresholdDirection.GreaterThan => value > Threshold,
            ThresholdDirection.LessThanOrEqual => value <= Threshold,
            ThresholdDirection.LessThan => value < Threshold,
            _ => throw new ArgumentOutOfRangeException(nameof(Direction), Direction, "Unknown threshold direction.")
        };
    }
}
