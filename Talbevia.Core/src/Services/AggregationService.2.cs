/*
 * Aggregation turns a row-level AnalysisTable into one output row per group. Aggregate first
 * checks the grouping, metadata and selection columns, keeps the rows that pass the filter
 * clauses, and groups them by a length-prefixed key built from the grouping columns. Each output
 * row gets the grouping values from the group's first row, metadata values that must agree across
 * the group, a SourceRowCount, and the computed measures, all stored as strings. A single
 * diagnostics list is passed into the helpers and collects selection-measure and metadata-conflict
 * notes. The result is returned as a new dataset together with a summary. CreatePlan only hands
 * plan building to DataHierarchyInferenceService.
 */
using System.Globalization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Produces and applies aggregation plans using only grouping, metadata, selection, and feature columns.
/// </summary>
public sealed class AggregationService
{
    /// <summary>
    /// Creates a fresh inference service on each call and returns its proposed plan as is; nothing
    /// here checks the plan against the table.
    /// </summary>
    public AggregationPlan CreatePlan(
        AnalysisTable table,
        DatasetHierarchyLevel targetLevel,
        AnalysisSettings? settings = null,
        IEnumerable<string>? metadataColumns = null)
    {
        var inference = new DataHierarchyInferenceService();
        return inference.ProposeAggregation(table, targetLevel, settings, metadataColumns);
    }

    /// <summary>
    /// Throws on a null table or plan, a missing definition, no usable grouping column, unknown
    /// columns, blank or duplicate output names, and metadata conflicts under the Error policy.
    /// Cancellation is checked once per source row and once per group.
    /// </summary>
    public AggregationResult Aggregate(
        AnalysisTable table,
        AggregationPlan plan,
        string? sourceDatasetId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(plan);

        AggregationDefinition definition = plan.Definition
                                           ?? throw new ArgumentException("Aggregation plan has no definition.", nameof(plan));
        // Names are trimmed, blanks are dropped, and case-insensitive duplicates are collapsed, so
        // [" Plate", "plate", ""] becomes ["Plate"]. An all-blank list counts as having no
        // grouping column.
        IReadOnlyList<string> groupingColumns = DistinctColumns(definition.GroupingColumns);
        if (groupingColumns.Count == 0)
        {
            throw new InvalidOperationException("Aggregation requires at least one grouping column.");
        }

        ValidateColumns(table, groupingColumns, "grouping");
        // Metadata columns that are also grouping columns are removed here, because
        // BuildOutputColumns would otherwise reject them as duplicated output names.
        IReadOnlyList<string> metadataColumns = DistinctColumns(definition.RetainedMetadataColumns)
            .Where(item => !groupingColumns.Contains(item, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        ValidateColumns(table, metadataColumns, "retained metadata");
        // A clause with a blank column is dropped entirely, so it neither keeps nor rejects any
        // row.
        AggregationFilterClause[] clauses = definition.RowSelection.Clauses
            .Where(item => !string.IsNullOrWhiteSpace(item.Column))
            .ToArray();
        ValidateColumns(table, clauses.Select(item => item.Column), "selection");

        var diagnostics = new List<AggregationDiagnostic>();
        var selectedRows = new List<int>(table.RowCount);
        for (int rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (MatchesSelection(table, rowIndex, clauses, definition.RowSelection.Combination))
            {
                selectedRows.Add(rowIndex);
            }
        }

        // Grouping compares keys ordinally, so keys that differ only in case form separate groups,
        // while the output order is case-insensitive. GroupBy keeps source order inside a group,
        // so index 0 is the earliest selected row.
        AggregationGroup[] groups = selectedRows
            .GroupBy(rowIndex => BuildGroupKey(table, rowIndex, groupingColumns), StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new AggregationGroup(group.Key, group.ToArray()))
            .ToArray();
        HashSet<string> selectedColumns = clauses.Select(item => item.Column).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Measures whose source column is also a filter column are collected whatever their
        // operation, Exclude included. They are reported in the diagnostics and in
        // MeasuresUsedForSelection.
        string[] selectionMeasures = definition.Measures
            .Where(item => selectedColumns.Contains(item.SourceColumn))
            .Select(item => item.SourceColumn)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Exclude measures never produce a column. A measure on a selection column is kept only
        // under IncludeAndFlag.
        AggregationMeasureDefinition[] activeMeasures = definition.Measures
            .Where(item => item.Operation != AggregationOperation.Exclude)
            .Where(item => definition.FilteredMeasureBehavior == FilteredMeasureBehavior.IncludeAndFlag
                           || !selectedColumns.Contains(item.SourceColumn))
            .ToArray();
        foreach (string selectionMeasure in selectionMeasures)
        {
            diagnostics.Add(new AggregationDiagnostic
            {
                Code = definition.FilteredMeasureBehavior == FilteredMeasureBehavior.OmitAndFlag
                    ? "MeasureOmittedBecauseUsedForSelection"
                    : "MeasureIncludedButUsedForSelection",
                Column = selectionMeasure,
                Message = definition.FilteredMeasureBehavior == FilteredMeasureBehavior.OmitAndFlag
                    ? $"Measure '{selectionMeasure}' was omitted because the same column selected the input rows."
                    : $"Measure '{selectionMeasure}' was retained but is also an input-row selection column."
            });
        }
        // Only active measures are checked, so an excluded or omitted measure may name a column
        // the table lacks.
        ValidateMeasures(table, activeMeasures);
        IReadOnlyList<string> outputColumns = BuildOutputColumns(groupingColumns, metadataColumns, activeMeasures);
        var outputRows = new List<IReadOnlyDictionary<string, string?>>(groups.Length);

        foreach (AggregationGroup group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // GroupBy produces no empty groups, so index 0 always exists.
            int representative = group.RowIndices[0];
            foreach (string groupingColumn in groupingColumns)
            {
                // Every row in a group has the same key, so the representative row's value stands
                // for the whole group. A row whose value cannot be read and a row holding an empty
                // string share a key, and the representative row decides which of the two is
                // shown.
                row[groupingColumn] = table.TryGetString(representative, groupingColumn, out string? value)
                    ? value
                    : null;
            }

            foreach (string metadataColumn in metadataColumns)
            {
                row[metadataColumn] = ReadConstantValue(
                    table,
                    group,
                    metadataColumn,
                    definition.MetadataConflictPolicy,
                    diagnostics);
            }

            // No measure can overwrite this cell, because BuildOutputColumns has already rejected
            // any measure output named SourceRowCount, whatever its case.
            row["SourceRowCount"] = group.RowIndices.Count.ToString(CultureInfo.InvariantCulture);
            foreach (AggregationMeasureDefinition measure in activeMeasures)
            {
                // The metadata conflict policy also governs FirstConstant measures, which go
                // through the same constant-value check.
                row[measure.OutputColumn] = AggregateMeasure(
                    table,
                    group,
                    measure,
                    definition.MetadataConflictPolicy,
                    diagnostics);
            }

            outputRows.Add(row);
        }

        var outputTable = new AnalysisTable(outputColumns, outputRows);
        IReadOnlyList<DataColumnDescriptor> descriptors = BuildOutputDescriptors(groupingColumns, metadataColumns, activeMeasures);
        int[] retainedRowCounts = groups.Select(item => item.RowIndices.Count).ToArray();
        // With no selected rows every per-group statistic is 0. Groups of 2, 3 and 7 rows give an
        // average of 4, a minimum of 2 and a maximum of 7.
        var summary = new AggregationSummary
        {
            TargetLevel = definition.TargetLevel,
            SourceRowCount = table.RowCount,
            SelectedRowCount = selectedRows.Count,
            ExcludedRowCount = table.RowCount - selectedRows.Count,
            AggregatedRowCount = groups.Length,
            AverageSourceRowsPerAggregatedRow = retainedRowCounts.Length == 0 ? 0 : retainedRowCounts.Average(),
            MinimumSourceRowsPerAggregatedRow = retainedRowCounts.Length == 0 ? 0 : retainedRowCounts.Min(),
            MaximumSourceRowsPerAggregatedRow = retainedRowCounts.Length == 0 ? 0 : retainedRowCounts.Max(),
            FeatureCount = activeMeasures.Length,
            MetadataColumnCount = metadataColumns.Count,
            PreviewRows = outputTable.Rows.Take(10).ToArray()
        };
        // The id is new on every call, so aggregating the same input twice yields two different
        // datasets.
        var outputDataset = new AnalysisDataset
        {
            Id = $"aggregate-{Guid.NewGuid():N}",
            ParentId = sourceDatasetId,
            Name = $"{definition.TargetLevel} aggregation",
            Level = definition.TargetLevel,
            Table = outputTable,
            Columns = descriptors
        };
        return new AggregationResult
        {
            Dataset = outputDataset,
            Summary = summary,
            Diagnostics = diagnostics,
            MeasuresUsedForSelection = selectionMeasures
        };
    }

    /// <summary>
    /// With no clauses every row is kept. Any combines the clauses with OR and anything else with
    /// AND, and both stop at the first deciding clause.
    /// </summary>
    private static bool MatchesSelection(
        AnalysisTable table,
        int rowIndex,
        IReadOnlyList<AggregationFilterClause> clauses,
        AggregationFilterCombination combination)
    {
        if (clauses.Count == 0)
        {
            return true;
        }

        return combination == AggregationFilterCombination.Any
            ? clauses.Any(item => MatchesClause(table, rowIndex, item))
            : clauses.All(item => MatchesClause(table, rowIndex, item));
    }

    /// <summary>
    /// The cell and the comparison values are trimmed and compared case-insensitively, and a
    /// missing cell compares as the empty string. Equals behaves exactly like In, so Equals with
    /// several values matches any of them. With no values, Equals matches no row and NotEquals
    /// matches every row.
    /// </summary>
    private static bool MatchesClause(AnalysisTable table, int rowIndex, AggregationFilterClause clause)
    {
        table.TryGetString(rowIndex, clause.Column, out string? actual);
        string? normalized = actual?.Trim();
        HashSet<string> comparisonValues = clause.Values
            .Where(item => item is not null)
            .Select(item => item.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return clause.Operator switch
        {
            AggregationFilterOperator.Equals => comparisonValues.Contains(normalized ?? string.Empty),
            AggregationFilterOperator.NotEquals => !comparisonValues.Contains(normalized ?? string.Empty),
            AggregationFilterOperator.In => comparisonValues.Contains(normalized ?? string.Empty),
            AggregationFilterOperator.NotIn => !comparisonValues.Contains(normalized ?? string.Empty),
            AggregationFilterOperator.IsTrue => IsTrue(normalized),
            AggregationFilterOperator.IsFalse => IsFalse(normalized),
            AggregationFilterOperator.IsMissing => string.IsNullOrWhiteSpace(normalized),
            AggregationFilterOperator.IsNotMissing => !string.IsNullOrWhiteSpace(normalized),
            _ => throw new ArgumentOutOfRangeException(nameof(clause.Operator), clause.Operator, "Unknown aggregation filter operator.")
        };
    }

    /// <summary>
    /// Count ignores the source column. Both fraction operations divide by the full group size, so
    /// rows with missing values count as not matching: one true row in a group of four gives 0.25.
    /// </summary>
    private static string? AggregateMeasure(
        AnalysisTable table,
        AggregationGroup group,
        AggregationMeasureDefinition measure,
        MetadataConflictPolicy conflictPolicy,
        ICollection<AggregationDiagnostic> diagnostics)
    {
        return measure.Operation switch
        {
            AggregationOperation.Count => group.RowIndices.Count.ToString(CultureInfo.InvariantCulture),
            AggregationOperation.FirstConstant => ReadConstantValue(table, group, measure.SourceColumn, conflictPolicy, diagnostics),
            AggregationOperation.FractionTrue => FormatNumber(group.RowIndices.Count(row =>
                table.TryGetString(row, measure.SourceColumn, out string? value) && IsTrue(value)) / (double)group.RowIndices.Count),
            AggregationOperation.FractionMatchingValue => FormatNumber(group.RowIndices.Count(row =>
                table.TryGetString(row, measure.SourceColumn, out string? value)
                && string.Equals(value?.Trim(), measure.MatchValue?.Trim(), StringComparison.OrdinalIgnoreCase)) / (double)group.RowIndices.Count),
            AggregationOperation.Mean => Mean(table, group, measure.SourceColumn),
            AggregationOperation.Exclude => null,
            _ => throw new ArgumentOutOfRangeException(nameof(measure.Operation), measure.Operation, "Unknown aggregation operation.")
        };
    }

    /// <summary>
    /// Unparsable and non-finite values are skipped. For "1", "3", "NaN" and "x" the mean is 2, and
    /// a group with no usable value gets a null cell rather than NaN.
    /// </summary>
    private static string? Mean(AnalysisTable table, AggregationGroup group, string column)
    {
        double[] values = group.RowIndices
            .Select(row => table.TryGetDouble(row, column, out double value) && double.IsFinite(value) ? value : (double?)null)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToArray();
        return values.Length == 0 ? null : FormatNumber(values.Average());
    }

    /// <summary>
    /// Blank values are ignored, and the rest are trimmed and compared case-insensitively. "A", "a"
    /// and " A" therefore count as one value, "A", and cause no conflict. With several distinct
    /// values, Error throws, WarnAndUseFirst records a diagnostic and returns the first value in
    /// row order, and any other policy records a diagnostic and returns null.
    /// </summary>
    private static string? ReadConstantValue(
        AnalysisTable table,
        AggregationGroup group,
        string column,
        MetadataConflictPolicy conflictPolicy,
        ICollection<AggregationDiagnostic> diagnostics)
    {
        string[] values = group.RowIndices
            .Select(row => table.TryGetString(row, column, out string? value) ? value?.Trim() : null)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
        if (values.Length <= 1)
        {
            return values.FirstOrDefault();
        }

        // The label is built only when there is a conflict to report, so groups without conflicts
        // pay nothing for it.
        string groupLabel = BuildReadableGroupLabel(table, group.RowIndices[0]);
        if (conflictPolicy == MetadataConflictPolicy.Error)
        {
            throw new InvalidOperationException(
                $"Metadata column '{column}' has {values.Length:N0} values in aggregate group '{groupLabel}'.");
        }

        diagnostics.Add(new AggregationDiagnostic
        {
            Code = "MetadataConflict",
            Column = column,
            Group = groupLabel,
            Message = $"Metadata column '{column}' has {values.Length:N0} values in aggregate group '{groupLabel}'."
        });
        return conflictPolicy == MetadataConflictPolicy.WarnAndUseFirst ? values[0] : null;
    }

    /// <summary>
    /// Produces the output column order: grouping columns, then metadata columns, then
    /// SourceRowCount, then measure outputs. A blank name throws, and so does any case-insensitive
    /// repeat, for example two measures both writing "Mean".
    /// </summary>
    private static IReadOnlyList<string> BuildOutputColumns(
        IReadOnlyList<string> groupingColumns,
        IReadOnlyList<string> metadataColumns,
        IReadOnlyList<AggregationMeasureDefinition> measures)
    {
        var output = new List<string>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string column in groupingColumns
                     .Concat(metadataColumns)
                     .Concat(new[] { "SourceRowCount" })
                     .Concat(measures.Select(item => item.OutputColumn)))
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                throw new InvalidOperationException("Aggregation output column names cannot be blank.");
            }

            if (!names.Add(column))
            {
                throw new InvalidOperationException($"Aggregation output column '{column}' is duplicated.");
            }

            output.Add(column);
        }

        return output;
    }

    /// <summary>
    /// Descriptors follow the same order as BuildOutputColumns. A measure shown as a percentage
    /// gets the Percentage role, and every other measure is a Feature.
    /// </summary>
    private static IReadOnlyList<DataColumnDescriptor> BuildOutputDescriptors(
        IReadOnlyList<string> groupingColumns,
        IReadOnlyList<string> metadataColumns,
        IReadOnlyList<AggregationMeasureDefinition> measures)
    {
        var descriptors = groupingColumns.Select(item => new DataColumnDescriptor
        {
            Name = item,
            Role = DataColumnRole.Identity
        }).Concat(metadataColumns.Select(item => new DataColumnDescriptor
        {
            Name = item,
            Role = DataColumnRole.Metadata
        })).Append(new DataColumnDescriptor
        {
            Name = "SourceRowCount",
            Role = DataColumnRole.Technical,
            DisplaySemantic = DataColumnDisplaySemantic.Number,
            IsDerived = true,
            SourceDefinition = "aggregation"
        });
        return descriptors.Concat(measures.Select(item => new DataColumnDescriptor
        {
            Name = item.OutputColumn,
            Role = item.DisplaySemantic == DataColumnDisplaySemantic.Percentage
                ? DataColumnRole.Percentage
                : DataColumnRole.Feature,
            DisplaySemantic = item.DisplaySemantic,
            IsDerived = true,
            SourceDefinition = item.Operation.ToString()
        })).ToArray();
    }

    /// <summary>
    /// Count needs no source column, so its source is not looked up. FractionMatchingValue also
    /// needs a non-blank match value, because otherwise it could only compare against empty cells.
    /// </summary>
    private static void ValidateMeasures(AnalysisTable table, IEnumerable<AggregationMeasureDefinition> measures)
    {
        foreach (AggregationMeasureDefinition measure in measures)
        {
            if (string.IsNullOrWhiteSpace(measure.OutputColumn))
            {
                throw new InvalidOperationException("Aggregation measure output columns cannot be blank.");
            }

            if (measure.Operation != AggregationOperation.Count
                && !table.TryGetColumnIndex(measure.SourceColumn, out _))
            {
                throw new InvalidOperationException(
                    $"Aggregation measure source column '{measure.SourceColumn}' was not found.");
            }

            if (measure.Operation == AggregationOperation.FractionMatchingValue
                && string.IsNullOrWhiteSpace(measure.MatchValue))
            {
                throw new InvalidOperationException(
                    $"Aggregation measure '{measure.OutputColumn}' requires a match value.");
            }
        }
    }

    /// <summary>
    /// Stops at the first unknown column, and the role text tells the caller which part of the
    /// definition named it.
    /// </summary>
    private static void ValidateColumns(AnalysisTable table, IEnumerable<string> columns, string role)
    {
        foreach (string column in columns)
        {
            if (!table.TryGetColumnIndex(column, out _))
            {
                throw new InvalidOperationException($"Aggregation {role} column '{column}' was not found.");
            }
        }
    }

    private static IReadOnlyList<string> DistinctColumns(IEnumerable<string> columns)
    {
        return columns.Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Prefixing each value with its length keeps distinct tuples apart. ("a|b", "c") gives
    /// "3:a|b|1:c|", but ("a", "b|c") gives "1:a|3:b|c|", whereas a bare separator would turn both
    /// into "a|b|c|". An unreadable value counts as empty.
    /// </summary>
    private static string BuildGroupKey(AnalysisTable table, int rowIndex, IEnumerable<string> columns)
    {
        return string.Concat(columns.Select(column =>
        {
            table.TryGetString(rowIndex, column, out string? value);
            value ??= string.Empty;
            return $"{value.Length}:{value}|";
        }));
    }

    private static string BuildReadableGroupLabel(AnalysisTable table, int rowIndex)
    {
        // The "Talbevia_" columns are tried first and the plain names second. The first set that
        // yields any non-blank value becomes the label, and this label is used only in messages.
        foreach (string[] wellColumns in new[]
                 {
                     new[] { "Talbevia_Plate", "Talbevia_Well", "Talbevia_FOV" },
                     new[] { "Plate", "Well", "FOV" }
                 })
        {
            string[] values = wellColumns.Select(column => table.TryGetString(rowIndex, column, out string? value) ? value : null)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToArray()!;
            if (values.Length > 0)
            {
                return string.Join(" / ", values);
            }
        }

        // With no plate or well values, the label is the one-based row number, formatted with the
        // current culture's digit grouping.
        return $"row {rowIndex + 1:N0}";
    }

    /// <summary>
    /// Only "true", "1" and "yes" count as true, after trimming and ignoring case. IsFalse below
    /// accepts the matching "false", "0" and "no".
    /// </summary>
    private static bool IsTrue(string? value)
    {
        return string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value?.Trim(), "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFalse(string? value)
    {
        return string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value?.Trim(), "0", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value?.Trim(), "no", StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatNumber(double value)
    {
        // G17 keeps enough digits to read back the exact double, and the invariant culture always
        // uses "." as the decimal point. For example, 0.1 is written as "0.10000000000000001".
        return value.ToString("G17", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RowIndices holds source row positions in ascending order and is never empty. Key is the
    /// length-prefixed key built by BuildGroupKey.
    /// </summary>
    private sealed record AggregationGroup(string Key, IReadOnlyList<int> RowIndices);
}
