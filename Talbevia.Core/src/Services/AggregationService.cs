/*
 * Aggregate turns a flat table into one row per group. It first checks the plan's columns and
 * keeps only the rows that pass the plan's filter clauses. It then buckets those rows by their
 * grouping-column values and fills each output row with the grouping values, single-valued
 * metadata, a SourceRowCount and the chosen measures. Metadata conflicts and measures that share a
 * column with a filter are reported through one diagnostics list, which ReadConstantValue and
 * Aggregate both append to. The result also carries a summary of row counts and a preview.
 * CreatePlan only hands plan inference to DataHierarchyInferenceService; no plan is checked there.
 */
using System.Globalization;
using System.Text;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Aggregates retained FOV-level feature rows to a recognized super-ordinate hierarchy level.
/// </summary>
public sealed class AggregationService
{
    /// <summary>
    /// Pairs a filter clause with its values, trimmed once and compared ignoring case, so matching
    /// a row needs no repeated trimming.
    /// </summary>
    private sealed record ResolvedFilterClause(AggregationFilterClause Definition, IReadOnlySet<string> Values);

    /// <summary>
    /// RowIndices are source-table row indices in selection order and are never empty. The first
    /// one is the row that supplies the group's grouping values and its readable label.
    /// </summary>
    private sealed record AggregationGroup(string Key, IReadOnlyList<int> RowIndices);

    /// <summary>
    /// FirstSelectedIndex is a position in the selected-row list, not a table row index. It only
    /// breaks ties when two keys sort as equal.
    /// </summary>
    private sealed class AggregationGroupBuilder(string key, int firstSelectedIndex)
    {
        public string Key { get; } = key;

        public int FirstSelectedIndex { get; } = firstSelectedIndex;

        public List<int> RowIndices { get; } = [];
    }

    /// <summary>
    /// Creates an inferred aggregation plan using the current hierarchy-discovery policy.
    /// </summary>
    public AggregationPlan CreatePlan(
        AnalysisTable table,
        DatasetHierarchyLevel targetLevel,
        AnalysisSettings? settings = null,
        IEnumerable<string>? metadataColumns = null)
    {
        // A new inference service is created on every call and its proposal is returned unchanged.
        return new DataHierarchyInferenceService().ProposeAggregation(table, targetLevel, settings, metadataColumns);
    }

    /// <summary>
    /// Applies the supplied aggregation plan and returns a derived plate, well, or field-of-view table.
    /// </summary>
    public AggregationResult Aggregate(
        AnalysisTable table,
        AggregationPlan plan,
        string? sourceDatasetId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(plan);
        // A plan without a definition is rejected before any column work starts.
        var definition = plan.Definition ?? throw new ArgumentException("Aggregation plan has no definition.", nameof(plan));
        // Grouping names are trimmed, blank names are dropped and case-insensitive duplicates are
        // merged, so a list that holds only blanks still ends up empty and throws below.
        var groupingColumns = DistinctColumns(definition.GroupingColumns);
        if (groupingColumns.Count == 0) throw new InvalidOperationException("Aggregation requires at least one grouping column.");
        ValidateColumns(table, groupingColumns, "grouping");

        // The first DistinctColumns call here only sizes the list.
        var metadataColumns = new List<string>(DistinctColumns(definition.RetainedMetadataColumns).Count);
        foreach (var column in DistinctColumns(definition.RetainedMetadataColumns))
        {
            // A metadata column that matches a grouping column, ignoring case, is left out. It is
            // already in the output as a grouping value, and BuildOutputColumns would otherwise
            // reject it as a duplicate.
            if (!ContainsColumn(groupingColumns, column)) metadataColumns.Add(column);
        }
        ValidateColumns(table, metadataColumns, "retained metadata");

        // Clauses with a blank column were dropped during resolution, so only named columns need
        // to exist in the table.
        var resolvedClauses = ResolveFilterClauses(definition.RowSelection.Clauses);
        foreach (var resolvedClause in resolvedClauses)
        {
            if (!table.TryGetColumnIndex(resolvedClause.Definition.Column, out _))
            {
                throw new InvalidOperationException($"Aggregation selection column '{resolvedClause.Definition.Column}' was not found.");
            }
        }
        var diagnostics = new List<AggregationDiagnostic>();
        var selectedRowIndices = new List<int>(table.RowCount);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            // Cancellation is checked once per source row, so a large table can be stopped partway
            // through selection.
            cancellationToken.ThrowIfCancellationRequested();
            if (MatchesSelection(table, rowIndex, resolvedClauses, definition.RowSelection.Combination))
            {
                selectedRowIndices.Add(rowIndex);
            }
        }
        // Groups come back sorted by key, which fixes the order of the output rows.
        var groups = BuildGroups(table, selectedRowIndices, groupingColumns);

        var selectionColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resolvedClause in resolvedClauses) selectionColumns.Add(resolvedClause.Definition.Column);
        // Keeps each filter column once, in the order measures first name it. This gives one
        // diagnostic per column even when several measures read it.
        var selectionColumnsUsedAsMeasure = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var retainedMeasures = new List<AggregationMeasureDefinition>(definition.Measures.Count);
        foreach (var measure in definition.Measures)
        {
            var measureUsesSelectionColumn = selectionColumns.Contains(measure.SourceColumn);
            // The column is recorded before the Exclude check, so a measure marked Exclude still
            // produces a diagnostic and appears in MeasuresUsedForSelection.
            if (measureUsesSelectionColumn) selectionColumnsUsedAsMeasure.TryAdd(measure.SourceColumn, true);
            if (measure.Operation == AggregationOperation.Exclude) continue;
            // Only IncludeAndFlag keeps a measure whose source column is also a filter column.
            // Example: rows filtered on "Valid" with a Mean of "Valid" keep that measure under
            // IncludeAndFlag and lose it under Omit.
            if (definition.FilteredMeasureBehavior == FilteredMeasureBehavior.IncludeAndFlag || !measureUsesSelectionColumn)
            {
                retainedMeasures.Add(measure);
            }
        }
        var featureMeasures = retainedMeasures.ToArray();
        foreach (var selectionColumn in selectionColumnsUsedAsMeasure.Keys)
        {
            diagnostics.Add(new AggregationDiagnostic
            {
                Code = definition.FilteredMeasureBehavior == FilteredMeasureBehavior.Omit
                    ? "MeasureOmittedBecauseUsedForSelection"
                    : "MeasureIncludedButUsedForSelection",
                Column = selectionColumn,
                Message = definition.FilteredMeasureBehavior == FilteredMeasureBehavior.Omit
                    ? $"Measure '{selectionColumn}' was omitted because the same column selected the input rows."
                    : $"Measure '{selectionColumn}' was retained but is also an input-row selection column."
            });
        }
        // Validation runs after filtering, so a measure that was dropped or excluded is never
        // checked against the table.
        ValidateMeasures(table, featureMeasures);
        // Throws if any two output names collide ignoring case, for example a measure whose output
        // is named "SourceRowCount" or matches a grouping column.
        var outputColumns = BuildOutputColumns(groupingColumns, metadataColumns, featureMeasures);

        var rows = new List<IReadOnlyDictionary<string, string?>>(groups.Length);
        foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var row = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            // Every row in a group has the same key, so the first row's grouping values stand for
            // all of them. A missing cell and an empty cell share a key, so the row chosen can
            // decide between null and "".
            var groupRow = group.RowIndices[0];
            foreach (var groupingColumn in groupingColumns)
            {
                row[groupingColumn] = table.TryGetString(groupRow, groupingColumn, out var value) ? value : null;
            }
            foreach (var metadataColumn in metadataColumns)
            {
                row[metadataColumn] = ReadConstantValue(table, group, metadataColumn, definition.MetadataConflictPolicy, diagnostics);
            }
            row["SourceRowCount"] = group.RowIndices.Count.ToString(CultureInfo.InvariantCulture);
            foreach (var measure in featureMeasures)
            {
                // The same conflict policy and diagnostics apply to FirstConstant measures as to
                // metadata columns.
                row[measure.OutputColumn] = AggregateMeasure(table, group, measure, definition.MetadataConflictPolicy, diagnostics);
            }
            rows.Add(row);
        }

        var aggregatedTable = new AnalysisTable(outputColumns, rows);
        var finalColumns = BuildOutputDescriptors(groupingColumns, metadataColumns, featureMeasures);
        // With no groups the minimum and maximum stay 0. The minimum starts at int.MaxValue only
        // once at least one group exists.
        var minimumSourceRowsPerAggregatedRow = 0;
        var maximumSourceRowsPerAggregatedRow = 0;
        long totalSourceRows = 0;
        if (groups.Length > 0)
        {
            minimumSourceRowsPerAggregatedRow = int.MaxValue;
            foreach (var group in groups)
            {
                var rowsInGroup = group.RowIndices.Count;
                // Each selected row falls in exactly one group, so this total equals the number of
                // selected rows.
                totalSourceRows += rowsInGroup;
                minimumSourceRowsPerAggregatedRow = Math.Min(minimumSourceRowsPerAggregatedRow, rowsInGroup);
                maximumSourceRowsPerAggregatedRow = Math.Max(maximumSourceRowsPerAggregatedRow, rowsInGroup);
            }
        }
        // The preview holds at most the first ten aggregated rows, taken in sorted group order.
        var previewRowCount = Math.Min(10, aggregatedTable.RowCount);
        var previewRows = new IReadOnlyDictionary<string, string?>[previewRowCount];
        for (var rowIndex = 0; rowIndex < previewRowCount; rowIndex++)
        {
            previewRows[rowIndex] = aggregatedTable.Rows[rowIndex];
        }
        // Example: two groups of 3 and 5 source rows give an average of 4.0, a minimum of 3 and a
        // maximum of 5. ExcludedRowCount counts the rows the filter rejected.
        var summary = new AggregationSummary
        {
            TargetLevel = definition.TargetLevel,
            SourceRowCount = table.RowCount,
            SelectedRowCount = selectedRowIndices.Count,
            ExcludedRowCount = table.RowCount - selectedRowIndices.Count,
            AggregatedRowCount = groups.Length,
            AverageSourceRowsPerAggregatedRow = groups.Length == 0 ? 0 : totalSourceRows / (double)groups.Length,
            MinimumSourceRowsPerAggregatedRow = minimumSourceRowsPerAggregatedRow,
            MaximumSourceRowsPerAggregatedRow = maximumSourceRowsPerAggregatedRow,
            FeatureCount = featureMeasures.Length,
            MetadataColumnCount = metadataColumns.Count,
            PreviewRows = previewRows
        };
        // The "N" format writes the GUID as 32 hex digits with no hyphens. ParentId links the new
        // dataset to the caller's source id, which may be null.
        var dataset = new AnalysisDataset
        {
            Id = $"aggregate-{Guid.NewGuid():N}",
            ParentId = sourceDatasetId,
            Name = $"{definition.TargetLevel} aggregation",
            Level = definition.TargetLevel,
            Table = aggregatedTable,
            Columns = finalColumns
        };
        // The diagnostics list holds both the filter-column notices and any metadata conflicts
        // found while rows were built.
        return new AggregationResult
        {
            Dataset = dataset,
            Summary = summary,
            Diagnostics = diagnostics,
            MeasuresUsedForSelection = selectionColumnsUsedAsMeasure.Keys
        };
    }

    /// <summary>
    /// An empty clause list selects every row. Any stops at the first clause that passes; every
    /// other combination value needs all clauses to pass and stops at the first one that fails.
    /// </summary>
    private static bool MatchesSelection(
        AnalysisTable table,
        int rowIndex,
        IReadOnlyList<ResolvedFilterClause> clauses,
        AggregationFilterCombination combination)
    {
        if (clauses.Count == 0) return true;
        if (combination == AggregationFilterCombination.Any)
        {
            foreach (var clause in clauses)
            {
                if (MatchesClause(table, rowIndex, clause)) return true;
            }
            return false;
        }

        foreach (var clause in clauses)
        {
            if (!MatchesClause(table, rowIndex, clause)) return false;
        }
        return true;
    }

    private static bool MatchesClause(
        AnalysisTable table,
        int rowIndex,
        ResolvedFilterClause resolvedClause)
    {
        var clause = resolvedClause.Definition;
        // The TryGetString result is ignored, and a null cell is treated as an empty string for
        // membership tests.
        table.TryGetString(rowIndex, clause.Column, out var cell);
        var value = cell?.Trim();
        // Equals and In work the same way, as a membership test in the value set ignoring case,
        // and NotEquals and NotIn likewise. Example: a clause value of "  " trims to "", which
        // then matches a missing cell. IsMissing counts whitespace-only cells as missing.
        return clause.Operator switch
        {
            AggregationFilterOperator.Equals => resolvedClause.Values.Contains(value ?? string.Empty),
            AggregationFilterOperator.NotEquals => !resolvedClause.Values.Contains(value ?? string.Empty),
            AggregationFilterOperator.In => resolvedClause.Values.Contains(value ?? string.Empty),
            AggregationFilterOperator.NotIn => !resolvedClause.Values.Contains(value ?? string.Empty),
            AggregationFilterOperator.IsTrue => IsTrue(value),
            AggregationFilterOperator.IsFalse => IsFalse(value),
            AggregationFilterOperator.IsMissing => string.IsNullOrWhiteSpace(value),
            AggregationFilterOperator.IsNotMissing => !string.IsNullOrWhiteSpace(value),
            _ => throw new ArgumentOutOfRangeException(nameof(clause.Operator), clause.Operator, "Unknown aggregation filter operator.")
        };
    }

    /// <summary>
    /// Clauses with a blank column are dropped without an error. Null values are skipped, and the
    /// rest are trimmed before they go into a case-insensitive set.
    /// </summary>
    private static List<ResolvedFilterClause> ResolveFilterClauses(
        IReadOnlyList<AggregationFilterClause> clauses)
    {
        var resolved = new List<ResolvedFilterClause>(clauses.Count);
        foreach (var clause in clauses)
        {
            if (string.IsNullOrWhiteSpace(clause.Column)) continue;
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var value in clause.Values)
            {
                if (value is not null) values.Add(value.Trim());
            }
            resolved.Add(new ResolvedFilterClause(clause, values));
        }
        return resolved;
    }

    private static AggregationGroup[] BuildGroups(
        AnalysisTable table,
        IReadOnlyList<int> selectedRows,
        IReadOnlyList<string> groupingColumns)
    {
        // Keys are compared ordinally, so grouping values that differ only in case or spacing form
        // separate groups.
        var lookup = new Dictionary<string, AggregationGroupBuilder>(StringComparer.Ordinal);
        for (var selectedPosition = 0; selectedPosition < selectedRows.Count; selectedPosition++)
        {
            var rowIndex = selectedRows[selectedPosition];
            var key = BuildGroupKey(table, rowIndex, groupingColumns);
            if (!lookup.TryGetValue(key, out var builder))
            {
                builder = new AggregationGroupBuilder(key, selectedPosition);
                lookup.Add(key, builder);
            }
            builder.RowIndices.Add(rowIndex);
        }

        var builders = new AggregationGroupBuilder[lookup.Count];
        var insertionIndex = 0;
        foreach (var builder in lookup.Values) builders[insertionIndex++] = builder;
        // Sorting uses the raw key, and that key starts with a length prefix. Example: "B2" has
        // key "2:B2|" and "A10" has key "3:A10|", so B2 sorts first. Keys equal ignoring case,
        // such as those for "a1" and "A1", keep the order in which they were first selected.
        Array.Sort(builders, static (left, right) =>
        {
            var comparison = StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key);
            return comparison == 0 ? left.FirstSelectedIndex.CompareTo(right.FirstSelectedIndex) : comparison;
        });

        var groups = new AggregationGroup[builders.Length];
        for (var groupIndex = 0; groupIndex < builders.Length; groupIndex++)
        {
            var builder = builders[groupIndex];
            groups[groupIndex] = new AggregationGroup(builder.Key, builder.RowIndices.ToArray());
        }
        return groups;
    }

    /// <summary>
    /// Linear, case-insensitive scan; used to keep grouping columns out of the metadata list.
    /// </summary>
    private static bool ContainsColumn(IReadOnlyList<string> columns, string candidate)
    {
        foreach (var column in columns)
        {
            if (string.Equals(column, candidate, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Every group has at least one row, so the fraction divisions below never divide by zero.
    /// </summary>
    private static string? AggregateMeasure(
        AnalysisTable table,
        AggregationGroup group,
        AggregationMeasureDefinition measure,
        MetadataConflictPolicy conflictPolicy,
        ICollection<AggregationDiagnostic> diagnostics)
    {
        switch (measure.Operation)
        {
            case AggregationOperation.Count:
            {
                // Count uses the group's row count and ignores the source column, which is why
                // ValidateMeasures does not require one.
                return group.RowIndices.Count.ToString(CultureInfo.InvariantCulture);
            }
            case AggregationOperation.FirstConstant:
                return ReadConstantValue(table, group, measure.SourceColumn, conflictPolicy, diagnostics);
            case AggregationOperation.FractionTrue:
            {
                // The denominator counts all rows in the group, including missing or unreadable
                // cells. Example: 2 true cells among 4 rows gives 0.5.
                var trueCount = 0;
                foreach (var rowIndex in group.RowIndices)
                {
                    if (table.TryGetString(rowIndex, measure.SourceColumn, out var value) && IsTrue(value))
                        trueCount++;
                }
                return FormatNumber(trueCount / (double)group.RowIndices.Count);
            }
            case AggregationOperation.FractionMatchingValue:
            {
                var matchingCount = 0;
                // The match value and each cell are trimmed and then compared ignoring case.
                var expected = measure.MatchValue?.Trim();
                foreach (var rowIndex in group.RowIndices)
                {
                    if (table.TryGetString(rowIndex, measure.SourceColumn, out var value)
                        && string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingCount++;
                    }
                }
                return FormatNumber(matchingCount / (double)group.RowIndices.Count);
            }
            case AggregationOperation.Mean:
            {
                double sum = 0;
                var observed = 0;
                // Cells that cannot be read as a number, or that are NaN or infinite, are skipped
                // in both the sum and the count. Example: 1, NaN and 3 give 2. With no usable cell
                // the result is null rather than 0.
                foreach (var rowIndex in group.RowIndices)
                {
                    if (table.TryGetDouble(rowIndex, measure.SourceColumn, out var value) && double.IsFinite(value))
                    {
                        sum += value;
                        observed++;
                    }
                }
                return observed == 0 ? null : FormatNumber(sum / observed);
            }
            case AggregationOperation.Exclude:
                // Aggregate filters out Exclude measures beforehand, so it never reaches this
                // case.
                return null;
            default:
                throw new ArgumentOutOfRangeException(nameof(measure.Operation), measure.Operation, "Unknown aggregation operation.");
        }
    }

    /// <summary>
    /// Skips missing or blank cells, trims the rest and merges values that are equal ignoring case,
    /// keeping the first spelling seen. Example: "Ctrl" and "ctrl " count as one value, "Ctrl". No
    /// value gives null and one value gives that value.
    /// </summary>
    private static string? ReadConstantValue(
        AnalysisTable table,
        AggregationGroup group,
        string column,
        MetadataConflictPolicy conflictPolicy,
        ICollection<AggregationDiagnostic> diagnostics)
    {
        var observedValues = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var rowIndex in group.RowIndices)
        {
            if (!table.TryGetString(rowIndex, column, out var value) || string.IsNullOrWhiteSpace(value)) continue;
            var trimmed = value.Trim();
            observedValues.TryAdd(trimmed, true);
        }
        if (observedValues.Count <= 1) return observedValues.Count == 0 ? null : observedValues.GetAt(0).Key;

        var groupLabel = BuildReadableGroupLabel(table, group.RowIndices[0]);
        // Under Error the whole aggregation stops. Any other policy records a MetadataConflict
        // diagnostic. WarnAndUseFirst then returns the first value seen, and every other policy
        // returns null.
        if (conflictPolicy == MetadataConflictPolicy.Error)
        {
            throw new InvalidOperationException($"Metadata column '{column}' has {observedValues.Count:N0} values in aggregate group '{groupLabel}'.");
        }
        diagnostics.Add(new AggregationDiagnostic
        {
            Code = "MetadataConflict",
            Column = column,
            Group = groupLabel,
            Message = $"Metadata column '{column}' has {observedValues.Count:N0} values in aggregate group '{groupLabel}'."
        });
        return conflictPolicy == MetadataConflictPolicy.WarnAndUseFirst ? observedValues.GetAt(0).Key : null;
    }

    /// <summary>
    /// Output order is grouping columns, then metadata, then SourceRowCount, then measures. Names
    /// that repeat ignoring case throw instead of overwriting each other.
    /// </summary>
    private static IReadOnlyList<string> BuildOutputColumns(
        IReadOnlyList<string> groupingColumns,
        IReadOnlyList<string> metadataColumns,
        IReadOnlyList<AggregationMeasureDefinition> measures)
    {
        var result = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        void AddOutputColumn(string column)
        {
            if (string.IsNullOrWhiteSpace(column)) throw new InvalidOperationException("Aggregation output column names cannot be blank.");
            if (!result.TryAdd(column, true)) throw new InvalidOperationException($"Aggregation output column '{column}' is duplicated.");
        }

        foreach (var grouping in groupingColumns) AddOutputColumn(grouping);
        foreach (var metadata in metadataColumns) AddOutputColumn(metadata);
        AddOutputColumn("SourceRowCount");
        foreach (var measure in measures) AddOutputColumn(measure.OutputColumn);
        return result.Keys;
    }

    /// <summary>
    /// Builds descriptors in the same order as BuildOutputColumns, one per output column. The +1 in
    /// the capacity is for SourceRowCount.
    /// </summary>
    private static IReadOnlyList<DataColumnDescriptor> BuildOutputDescriptors(
        IReadOnlyList<string> groupingColumns,
        IReadOnlyList<string> metadataColumns,
        IReadOnlyList<AggregationMeasureDefinition> measures)
    {
        var columns = new List<DataColumnDescriptor>(groupingColumns.Count + metadataColumns.Count + measures.Count + 1);
        foreach (var grouping in groupingColumns)
        {
            columns.Add(new DataColumnDescriptor { Name = grouping, Role = DataColumnRole.Identity });
        }
        foreach (var metadata in metadataColumns)
        {
            columns.Add(new DataColumnDescriptor { Name = metadata, Role = DataColumnRole.Metadata });
        }
        columns.Add(new DataColumnDescriptor
        {
            Name = "SourceRowCount",
            Role = DataColumnRole.Technical,
            DisplaySemantic = DataColumnDisplaySemantic.Number,
            IsDerived = true,
            SourceDefinition = "aggregation"
        });
        foreach (var measure in measures)
        {
            columns.Add(new DataColumnDescriptor
            {
                Name = measure.OutputColumn,
                Role = DataColumnRole.Measurement,
                DisplaySemantic = measure.DisplaySemantic,
                IsDerived = true,
                SourceDefinition = measure.Operation.ToString()
            });
        }
        return columns;
    }

    /// <summary>
    /// Every measure needs a non-blank output name. Every operation except Count needs an existing
    /// source column, and FractionMatchingValue also needs a non-blank match value.
    /// </summary>
    private static void ValidateMeasures(
        AnalysisTable table,
        IEnumerable<AggregationMeasureDefinition> measures)
    {
        foreach (var measure in measures)
        {
            if (string.IsNullOrWhiteSpace(measure.OutputColumn)) throw new InvalidOperationException("Aggregation measure output columns cannot be blank.");
            if (measure.Operation != AggregationOperation.Count
                && !table.TryGetColumnIndex(measure.SourceColumn, out _))
            {
                throw new InvalidOperationException($"Aggregation measure source column '{measure.SourceColumn}' was not found.");
            }
            if (measure.Operation == AggregationOperation.FractionMatchingValue
                && string.IsNullOrWhiteSpace(measure.MatchValue))
            {
                throw new InvalidOperationException($"Aggregation measure '{measure.OutputColumn}' requires a match value.");
            }
        }
    }

    /// <summary>
    /// The role word only fills in the error message, for example "grouping" or "retained
    /// metadata".
    /// </summary>
    private static void ValidateColumns(
        AnalysisTable table,
        IEnumerable<string> columns,
        string role)
    {
        foreach (var column in columns)
        {
            if (!table.TryGetColumnIndex(column, out _))
            {
                throw new InvalidOperationException($"Aggregation {role} column '{column}' was not found.");
            }
        }
    }

    /// <summary>
    /// Trims names, drops blank ones and merges duplicates ignoring case. The first spelling and
    /// the input order are kept.
    /// </summary>
    private static IReadOnlyList<string> DistinctColumns(IEnumerable<string> columns)
    {
        var distinct = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            if (string.IsNullOrWhiteSpace(column)) continue;
            var trimmed = column.Trim();
            distinct.TryAdd(trimmed, true);
        }
        return distinct.Keys;
    }

    /// <summary>
    /// Length-prefixing each value keeps keys unambiguous when values contain the separator.
    /// Example: ("a|b","c") gives "3:a|b|1:c|" and ("a","b|c") gives "1:a|3:b|c|". A missing cell
    /// reads as "0:|", the same as an empty cell.
    /// </summary>
    private static string BuildGroupKey(AnalysisTable table, int rowIndex, IReadOnlyList<string> columns)
    {
        var builder = new StringBuilder();
        foreach (var column in columns)
        {
            table.TryGetString(rowIndex, column, out var value);
            value ??= string.Empty;
            builder.Append(value.Length).Append(':').Append(value).Append('|');
        }
        return builder.ToString();
    }

    private static string BuildReadableGroupLabel(AnalysisTable table, int rowIndex)
    {
        // The "Talbevia_"-prefixed columns are preferred. The plain names are tried only when none of
        // those has a value.
        foreach (var hierarchy in new[] { new[] { "Talbevia_Plate", "Talbevia_Well", "Talbevia_FOV" }, new[] { "Plate", "Well", "FOV" } })
        {
            var values = new List<string>();
            foreach (var column in hierarchy)
            {
                if (table.TryGetString(rowIndex, column, out var value) && !string.IsNullOrWhiteSpace(value)) values.Add(value);
            }
            // Values found within one set are joined with " / ", for example "P1 / A01 / 3".
            // Columns that are missing or blank are simply left out.
            if (values.Count > 0) return string.Join(" / ", values);
        }
        // Falls back to a 1-based row number, formatted with the current culture's group
        // separators.
        return $"row {rowIndex + 1:N0}";
    }

    /// <summary>
    /// Trims the value and accepts "true", "1" or "yes", ignoring case. Null or any other text is
    /// not true.
    /// </summary>
    private static bool IsTrue(string? value) =>
        string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value?.Trim(), "1", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value?.Trim(), "yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The same rule with "false", "0" or "no". A value that fits neither rule fails both IsTrue
    /// and IsFalse clauses.
    /// </summary>
    private static bool IsFalse(string? value) =>
        string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value?.Trim(), "0", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value?.Trim(), "no", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// G17 with invariant culture gives a round-trippable text that always uses "." as the decimal
    /// point. 0.1, for example, comes out as "0.10000000000000001".
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString("G17", CultureInfo.InvariantCulture);
}
