/*
 * Rewrites well, row and column labels into a normalized form, either over the columns of an
 * AnalysisTable or over a sequence of string dictionaries. Both paths use the same order for each
 * row: parse the well label first, and if that fails, parse the row and column labels as a pair. A
 * successful parse writes all three values from the same WellAddress. A row that cannot be parsed
 * keeps its original labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Normalizes well, row and column labels in metadata; values that cannot be parsed
/// as well positions are kept as they are.
/// </summary>
public sealed class MetadataNormalizer
{
    /// <summary>
    /// Builds new row, column and optionally well columns with one entry for each table row, so the
    /// output has the same row count as the input.
    /// </summary>
    public AnalysisTable NormalizeFlatTable(
        AnalysisTable table,
        string wellColumn = "Well",
        string rowColumn = "Row",
        string columnColumn = "Column")
    {
        ArgumentNullException.ThrowIfNull(table);
        // A blank well column name means no well column is rebuilt, and only two columns are
        // passed to WithColumns.
        var wellBuilder = string.IsNullOrWhiteSpace(wellColumn) ? null : new TableColumnBuilder(wellColumn, table.RowCount);
        var rowBuilder = new TableColumnBuilder(rowColumn, table.RowCount);
        var colBuilder = new TableColumnBuilder(columnColumn, table.RowCount);

        for (int r = 0; r < table.RowCount; r++)
        {
            table.TryGetString(r, wellColumn, out var well);
            table.TryGetString(r, rowColumn, out var rowLabel);
            table.TryGetString(r, columnColumn, out var colLabel);

            // Starts at default because the short-circuit can skip TryParseWell, and parsed must
            // be assigned before the fallback.
            var parsed = default(WellAddress);
            var ok = !string.IsNullOrWhiteSpace(well) && WellLabelNormalizer.TryParseWell(well, out parsed);
            if (!ok)
            {
                ok = WellLabelNormalizer.TryParseRowColumn(rowLabel, colLabel, out parsed);
            }

            if (ok)
            {
                wellBuilder?.Append(parsed.NormalizedWell);
                rowBuilder.Append(parsed.Row);
                // The column number is formatted with the invariant culture.
                colBuilder.Append(parsed.Column.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Keeps the raw labels so an unparsed row stays aligned with the rebuilt columns.
                wellBuilder?.Append(well);
                rowBuilder.Append(rowLabel);
                colBuilder.Append(colLabel);
            }
        }

        var columns = new List<TableColumn>(3);
        if (wellBuilder != null)
        {
            columns.Add(wellBuilder.Build());
        }

        columns.Add(rowBuilder.Build());
        columns.Add(colBuilder.Build());
        return table.WithColumns(columns.ToArray());
    }

    public IReadOnlyList<Dictionary<string, string>> NormalizeFlatRows(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        string wellColumn = "Well",
        string rowColumn = "Row",
        string columnColumn = "Column")
    {
        var normalized = new List<Dictionary<string, string>>();
        foreach (var row in rows)
        {
            var copy = RowValues.Copy(row);
            if (RowValues.TryGetString(copy, wellColumn, out var well) && WellLabelNormalizer.TryParseWell(well, out var address))
            {
                copy[wellColumn] = address.NormalizedWell;
                copy[rowColumn] = address.Row;
                copy[columnColumn] = address.Column.ToString();
            }
            else if (RowValues.TryGetString(copy, rowColumn, out var rowLabel)
                  && RowValues.TryGetString(copy, columnColumn, out var colLabel)
                  && WellLabelNormalizer.TryParseRowColumn(rowLabel, colLabel, out address))
            {
                // The row/column fallback also writes the well key, which adds it to the row when
                // it was absent.
                copy[wellColumn] = address.NormalizedWell;
                copy[rowColumn] = address.Row;
                copy[columnColumn] = address.Column.ToString();
            }

            // Every row is added, parsed or not, so the result has one entry for each input row.
            normalized.Add(copy);
        }

        return normalized;
    }
}
