using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Normalizes common metadata shapes before primary table parsing.
/// </summary>
public sealed class MetadataNormalizer
{
    /// <summary>
    /// Normalizes a flat metadata row collection and ensures a Well column exists in normalized form.
    /// </summary>
    /// <param name="rows">The raw metadata rows.</param>
    /// <param name="wellColumn">The explicit well column, when present.</param>
    /// <param name="rowColumn">The explicit row column.</param>
    /// <param name="columnColumn">The explicit column column.</param>
    /// <returns>The normalized metadata rows.</returns>
    public IReadOnlyList<Dictionary<string, string?>> NormalizeFlatRows(
        IEnumerable<IReadOnlyDictionary<string, string?>> rows,
        string wellColumn = "Well",
        string rowColumn = "Row",
        string columnColumn = "Column")
    {
        var result = new List<Dictionary<string, string?>>();
        foreach (var row in rows)
        {
            // Each row is copied, so the caller's rows are never modified.
            var copy = RowValues.Copy(row);
            // A parsable well label takes priority, and row and column are rewritten from it so
            // all three columns agree.
            if (RowValues.TryGetString(copy, wellColumn, out var wellLabel)
                && WellLabelNormalizer.TryParseWell(wellLabel, out var address))
            {
                copy[wellColumn] = address.NormalizedWell;
                copy[rowColumn] = address.Row;
                copy[columnColumn] = address.Column.ToString();
            }
            else if (RowValues.TryGetString(copy, rowColumn, out var rowLabel)
                     && RowValues.TryGetString(copy, columnColumn, out var columnLabel)
                     && WellLabelNormalizer.TryParseRowColumn(rowLabel, columnLabel, out var plateAddress))
            {
                copy[wellColumn] = plateAddress.NormalizedWell;
                copy[rowColumn] = plateAddress.Row;
                copy[columnColumn] = plateAddress.Column.ToString();
            }

            // Rows where neither form parses are still returned, unchanged apart from being
            // copied.
            result.Add(copy);
        }

        return result;
    }
}
