/*
 * Reads cells from row dictionaries by column name, matching names case-insensitively and parsing
 * numbers with the invariant culture, and produces the case-insensitive mutable rows that the
 * population engines write into.
 */
using System.Globalization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

internal static class RowValues
{
    public static bool TryGetString(
        IReadOnlyDictionary<string, string> row,
        string column,
        out string? value)
    {
        if (row is IAnalysisTableRow analysisRow)
        {
            return analysisRow.TryGetString(column, out value);
        }

        // The exact lookup under the dictionary's own comparer comes first. The linear
        // case-insensitive scan runs only on a miss and returns the first key met in enumeration
        // order.
        if (row.TryGetValue(column, out value))
        {
            return true;
        }

        foreach (var item in row)
        {
            if (string.Equals(item.Key, column, StringComparison.OrdinalIgnoreCase))
            {
                value = item.Value;
                return true;
            }
        }

        value = null;
        return false;
    }

    public static bool TryGetDouble(
        IReadOnlyDictionary<string, string> row,
        string column,
        out double value)
    {
        value = 0;
        if (row is IAnalysisTableRow analysisRow)
        {
            return analysisRow.TryGetDouble(column, out value);
        }

        // Accepts exponents and thousands separators, with "." as the decimal point, so "1,234.5"
        // gives 1234.5. For plain dictionaries, value is 0 on failure.
        return TryGetString(row, column, out var raw) &&
            double.TryParse(
                raw,
                NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out value);
    }

    public static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string> row)
    {
        // Keys that differ only in case collapse into one entry, and the last enumerated value
        // wins.
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in row)
        {
            copy[item.Key] = item.Value;
        }

        return copy;
    }

    /// <summary>
    /// Returns the input itself, not a copy, when it is already a Dictionary using
    /// StringComparer.OrdinalIgnoreCase, so callers writing to the result modify that row.
    /// </summary>
    public static Dictionary<string, string> MutableCopy(IReadOnlyDictionary<string, string> row) =>
        row is Dictionary<string, string> { Comparer: StringComparer comparer } mutable &&
        ReferenceEquals(comparer, StringComparer.OrdinalIgnoreCase)
            ? mutable
            : Copy(row);
}
