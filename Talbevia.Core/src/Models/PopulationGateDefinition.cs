using System;
using System.Collections.Generic;

using System.Linq;
using System.Text.Json.Serialization;

namespace Talbevia.Core.Models;

/// <summary>
/// Defines a minimal 1D or 2D population definition with containment semantics.
/// </summary>
/// <remarks>
/// This is the population-definition contract. It represents a reusable gate
/// specification; all rows that satisfy the same specification form one
/// population, even if they are not contiguous in the data.
/// </remarks>
// A cleared bound is an infinity; it is written as a named literal, as GateDefinition's bounds are.
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed record PopulationGateDefinition
{
    public string Name { get; init; } = "Population";

    /// <summary>
    /// Preferred review color as a hexadecimal RGB value.
    /// </summary>
    public string ColorHex { get; init; } = "#62C7B4";

    /// <summary>
    /// Optional saved output column. When empty, <see cref="GetOutputColumn"/>
    /// derives the output column from the population name.
    /// </summary>
    public string OutputColumn { get; init; } = string.Empty;

    public string AssignmentColumn { get; init; } = "Population_Assignment";
    public string SourceColumn { get; init; } = "Population_NuclearGate";
    public string SourceValue { get; init; } = "Keep";
    public string SourceName { get; init; } = "Health gate";
    public string OutsideSourceLabel { get; init; } = "Debris";
    public string UnassignedSourceLabel { get; init; } = "Healthy";
    public string XColumn { get; init; } = string.Empty;
    public string YColumn { get; init; } = string.Empty;
    public PopulationGateShape Shape { get; init; }
    public double XMinimum { get; init; }
    public double XMaximum { get; init; } = 1;
    public double YMinimum { get; init; }
    public double YMaximum { get; init; } = 1;
    public IReadOnlyList<PopulationGatePoint> PolygonPoints { get; init; } = Array.Empty<PopulationGatePoint>();
    public bool UseLog10 { get; init; } = true;
    public bool IncludeBoundary { get; init; } = true;
    public int Priority { get; init; }
    public string Version { get; init; } = "1";

    /// <summary>
    /// Returns the configured output column or a deterministic generated
    /// column name when the configured value is empty.
    /// </summary>
    public string GetOutputColumn()
    {
        if (!string.IsNullOrWhiteSpace(OutputColumn))
        {
            return OutputColumn;
        }

        // Each character that is not a letter or digit becomes an underscore, then runs collapse
        // and ends are trimmed: "CD4+ / Live" gives "CD4____Live", then "Population_CD4_Live".
        var normalized = new string(Name.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        while (normalized.Contains("__", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("__", "_", StringComparison.Ordinal);
        }

        normalized = normalized.Trim('_');
        // A name with no letters or digits falls back to one fixed column, so several such gates
        // share that output column.
        return string.IsNullOrWhiteSpace(normalized)
            ? "Population_Gate"
            : "Population_" + normalized;
    }

    public bool Contains(double xValue, double yValue)
    {
        if (!TryTransform(xValue, yValue, out var x, out var y))
        {
            return false;
        }

        return Shape switch
        {
            PopulationGateShape.Rectangle => ContainsRectangle(x, y),
            PopulationGateShape.Polygon => ContainsPolygon(x, y),
            _ => false
        };
    }

    private bool TryTransform(double rawX, double rawY, out double x, out double y)
    {
        x = rawX;
        y = rawY;

        if (!UseLog10)
        {
            return double.IsFinite(x) && double.IsFinite(y);
        }

        // In log mode, zero, negative and non-finite values are never contained, and bounds and
        // polygon points are in log10 units, so XMinimum 2 means a raw value of 100.
        if (rawX <= 0 || rawY <= 0 || !double.IsFinite(rawX) || !double.IsFinite(rawY))
        {
            return false;
        }

        x = Math.Log10(rawX);
        y = Math.Log10(rawY);
        return true;
    }

    private bool ContainsRectangle(double x, double y)
    {
        return IncludeBoundary
            ? x >= XMinimum && x <= XMaximum && y >= YMinimum && y <= YMaximum
            : x > XMinimum && x < XMaximum && y > YMinimum && y < YMaximum;
    }

    private bool ContainsPolygon(double x, double y)
    {
        if (PolygonPoints.Count < 3)
        {
            return false;
        }

        var inside = false;
        // Starting from the last vertex closes the polygon, so the first edge runs from the last
        // point back to the first.
        var previous = PolygonPoints[^1];
        foreach (var current in PolygonPoints)
        {
            // Edge points are accepted before the parity test; without IncludeBoundary they are
            // left to the crossing count and may fall on either side.
            if (IncludeBoundary && IsOnSegment(previous, current, x, y))
            {
                return true;
            }

            // Only edges straddling y are counted, so their Y values always differ and the
            // division below never divides by zero.
            var crosses = (current.Y > y) != (previous.Y > y);
            if (crosses)
            {
                var boundaryX = (previous.X - current.X) * (y - current.Y) / (previous.Y - current.Y) + current.X;
                if (x < boundaryX)
                {
                    inside = !inside;
                }
            }

            previous = current;
        }

        return inside;
    }

    private static bool IsOnSegment(PopulationGatePoint start, PopulationGatePoint end, double x, double y)
    {
        // The cross product is not divided by the edge length, so the 1e-9 tolerance allows less
        // distance from longer edges.
        var cross = (x - start.X) * (end.Y - start.Y) - (y - start.Y) * (end.X - start.X);
        if (Math.Abs(cross) > 1e-9)
        {
            return false;
        }

        return x >= Math.Min(start.X, end.X) - 1e-9
            && x <= Math.Max(start.X, end.X) + 1e-9
            && y >= Math.Min(start.Y, end.Y) - 1e-9
            && y <= Math.Max(start.Y, end.Y) + 1e-9;
    }
}

public sealed record PopulationGatePoint(double X, double Y);
