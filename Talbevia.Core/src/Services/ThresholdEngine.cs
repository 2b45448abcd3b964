using System.Globalization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Applies one or more thresholds to parsed rows, adding binary classification columns and versioned metadata.
/// </summary>
public sealed class ThresholdEngine
{
    /// <summary>
    /// Convenience wrapper for the common single-threshold case.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyThreshold(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        ThresholdDefinition threshold)
        => ApplyThresholds(rows, [threshold]);

    /// <summary>
    /// Adds threshold columns to each row based on numeric comparisons against the configured marker columns.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> ApplyThresholds(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IReadOnlyList<ThresholdDefinition> thresholds)
    {
        // Validate every definition before touching any row, so a bad threshold fails the whole
        // call instead of leaving rows half processed.
        foreach (var threshold in thresholds)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(threshold.SourceColumn);
        }

        var processed = new List<Dictionary<string, string>>();

        foreach (var row in rows)
        {
            // Each output row is a new mutable copy; the input rows are only read.
            var copy = RowValues.MutableCopy(row);

            foreach (var threshold in thresholds)
            {
                var outputColumn = threshold.GetOutputColumn();
                // A missing or non-numeric source value yields "0", so negative and unmeasured
                // cells look the same in the output column.
                var isPositive = RowValues.TryGetDouble(row, threshold.SourceColumn, out var numeric)
                    && threshold.IsPositive(numeric);

                copy[outputColumn] = isPositive ? "1" : "0";
                // Invariant culture keeps the recorded threshold as "0.5" rather than "0,5"
                // whatever the current culture is.
                copy[$"{outputColumn}_Threshold"] =
                    threshold.Threshold.ToString(CultureInfo.InvariantCulture);
                copy[$"{outputColumn}_ThresholdGroup"] = threshold.ThresholdGroup;
                // When two thresholds share an output column, the later one in the list overwrites
                // the earlier one's value and metadata.
                copy[$"{outputColumn}_ThresholdVersion"] = threshold.Version;
            }

            processed.Add(copy);
        }

        return processed;
    }

    /// <summary>
    /// Table form of <see cref="ApplyThresholds(IEnumerable{IReadOnlyDictionary{string, string}}, IReadOnlyList{ThresholdDefinition})"/>:
    /// adds the same four columns per threshold and keeps every row.
    /// </summary>
    public AnalysisTable ApplyThresholds(
        AnalysisTable table,
        IReadOnlyList<ThresholdDefinition> thresholds)
    {
        foreach (var threshold in thresholds)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(threshold.SourceColumn);
        }

        // Columns are added in threshold order; a later threshold with the same output column
        // replaces the earlier one's columns, as in the row form.
        var columns = new List<TableColumn>(thresholds.Count * 4);
        foreach (var threshold in thresholds)
        {
            var outputColumn = threshold.GetOutputColumn();
            table.TryGetColumn(threshold.SourceColumn, out var sourceColumn);
            var calls = new string?[table.RowCount];
            for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
            {
                var isPositive = sourceColumn is not null
                    && sourceColumn.TryGetDouble(rowIndex, out var numeric)
                    && threshold.IsPositive(numeric);
                calls[rowIndex] = isPositive ? "1" : "0";
            }

            columns.Add(TableColumn.FromString(outputColumn, calls));
            columns.Add(Constant($"{outputColumn}_Threshold", threshold.Threshold.ToString(CultureInfo.InvariantCulture), table.RowCount));
            columns.Add(Constant($"{outputColumn}_ThresholdGroup", threshold.ThresholdGroup, table.RowCount));
            columns.Add(Constant($"{outputColumn}_ThresholdVersion", threshold.Version, table.RowCount));
        }

        return table.WithColumns(columns.ToArray());
    }

    private static TableColumn Constant(string name, string? value, int rowCount)
    {
        var values = new string?[rowCount];
        Array.Fill(values, value);
        return TableColumn.FromString(name, values);
    }
}
