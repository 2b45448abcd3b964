/*
 * Decides which columns of a feature table are loaded by default. A column is skipped when any
 * token of its name matches an ignored statistic name, unless the caller lists it as required.
 * BuildRequiredColumnSet turns the caller's list into the set that ShouldLoadByDefault checks
 * first, so a required column overrides the token check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talbevia.Core.Services;

public static class FeatureColumnLoadPolicy
{
    private static readonly string[] IgnoredTokens =
    [
        "ACF",
        "AUTOCORRELATION",
        "HIST",
        "HISTOGRAM",
        "MIN",
        "MINIMUM"
    ];

    public static bool ShouldLoadByDefault(
        string column,
        IReadOnlySet<string>? requiredColumns = null)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return false;
        }

        // A match here wins even if the name holds an ignored token, such as a caller asking for
        // "pressure_min".
        if (requiredColumns is not null && requiredColumns.Contains(column))
        {
            return true;
        }

        return !ContainsIgnoredToken(column);
    }

    public static IReadOnlySet<string> BuildRequiredColumnSet(
        IEnumerable<string> columns) =>
        columns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Select(column => column.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matching is whole-token and case-insensitive: "pressure_min_1" splits into pressure, min and
    /// 1 and is ignored, while "Minute" stays one token and is kept.
    /// </summary>
    private static bool ContainsIgnoredToken(string column) =>
        column
            .Split(
                [' ', '_', '-', '/', '\\', '.', ':', ';', '(', ')', '[', ']', '{', '}', '+', '='],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(token => IgnoredTokens.Contains(token, StringComparer.OrdinalIgnoreCase));
}
