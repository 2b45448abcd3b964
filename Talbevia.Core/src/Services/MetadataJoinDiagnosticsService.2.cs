/*
 * Checks how well feature rows and metadata rows will join on a plate-plus-well key, and returns a
 * report of matches, gaps, duplicates, plate-handling warnings and columns that look like category
 * labels. Both public `Analyze` overloads lead into one private `Analyze`, which copies the rows
 * into arrays, builds a key index for each side with `BuildJoinStats`, and compares the two key
 * sets. Plate warnings and vocabulary candidates are worked out separately from the same arrays.
 * All state is local to each call: the nested `JoinStats` and `JoinKeyAccumulator` types hold
 * per-side results only while a report is being built.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class MetadataJoinDiagnosticsService
{
    /// <summary>
    /// Table entry point: passes the table's own column lists, so plate-column detection and
    /// vocabulary scanning use the header order instead of column names gathered from the rows.
    /// </summary>
    public MetadataJoinDiagnostics Analyze(
        AnalysisTable featureTable,
        AnalysisTable metadataTable,
        MetadataMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(featureTable);
        ArgumentNullException.ThrowIfNull(metadataTable);

        return Analyze(
            featureTable.Rows,
            metadataTable.Rows,
            mapping,
            featureTable.Columns,
            metadataTable.Columns);
    }

    /// <summary>
    /// Row-only entry point: with no column lists given, `ResolveColumns` builds them from the keys
    /// seen across the rows.
    /// </summary>
    public MetadataJoinDiagnostics Analyze(
        IEnumerable<IReadOnlyDictionary<string, string>> featureRows,
        IEnumerable<IReadOnlyDictionary<string, string>> metadataRows,
        MetadataMapping mapping)
    {
        return Analyze(featureRows, metadataRows, mapping, featureColumns: null, metadataColumns: null);
    }

    /// <summary>
    /// Shared worker. A join key is the upper-cased plate plus "::" plus the normalized well. The
    /// plate part is used only when both sides map a plate column; otherwise every key has an empty
    /// plate part and wells match across plates.
    /// </summary>
    private static MetadataJoinDiagnostics Analyze(
        IEnumerable<IReadOnlyDictionary<string, string>> featureRows,
        IEnumerable<IReadOnlyDictionary<string, string>> metadataRows,
        MetadataMapping mapping,
        IReadOnlyList<string>? featureColumns,
        IReadOnlyList<string>? metadataColumns)
    {
        ArgumentNullException.ThrowIfNull(featureRows);
        ArgumentNullException.ThrowIfNull(metadataRows);
        ArgumentNullException.ThrowIfNull(mapping);
        // The feature side must always name a well column; it never falls back to row/column
        // columns from the mapping.
        ArgumentException.ThrowIfNullOrWhiteSpace(mapping.FeatureWellColumn);

        // Metadata rows can be addressed by a well column, or by a row column and a column column
        // together; a mapping with only one of the pair and no well column is rejected.
        if (string.IsNullOrWhiteSpace(mapping.MetadataWellColumn) &&
            (string.IsNullOrWhiteSpace(mapping.MetadataRowColumn) || string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn)))
        {
            throw new ArgumentException(
                "Metadata mapping needs either a well column or row/column columns.",
                nameof(mapping));
        }

        // The inputs are copied into arrays once because each side is scanned several times below,
        // and indexed access gives stable row indexes for the diagnostics.
        var featureRowArray = featureRows.ToArray();
        var metadataRowArray = metadataRows.ToArray();
        var resolvedFeatureColumns = ResolveColumns(featureColumns, featureRowArray);
        var resolvedMetadataColumns = ResolveColumns(metadataColumns, metadataRowArray);
        // Plate is part of the key only when both plate columns are set. A one-sided plate mapping
        // is ignored for keying and reported by `BuildPlateHandlingDiagnostics` instead.
        var includePlate = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn) &&
                           !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);
        var featurePlateColumn = includePlate ? mapping.FeaturePlateColumn : null;
        var metadataPlateColumn = includePlate ? mapping.MetadataPlateColumn : null;

        // Feature rows pass null row/column names, so `TryReadAddress` falls back to columns
        // literally named "Row" and "Column" when the well value does not parse.
        var featureStats = BuildJoinStats(featureRowArray, featurePlateColumn, mapping.FeatureWellColumn, rowColumn: null, columnColumn: null);
        var metadataStats = BuildJoinStats(
            metadataRowArray,
            metadataPlateColumn,
            mapping.MetadataWellColumn,
            mapping.MetadataRowColumn,
            mapping.MetadataColumnColumn);

        // Key lookups are case-insensitive, matching the comparer of the dictionaries built in
        // `BuildJoinStats`.
        var metadataKeys = metadataStats.Keys.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var featureKeys = featureStats.Keys.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var featureMissingMetadata = featureStats.Keys.Values
            .Where(item => !metadataKeys.Contains(item.Key))
            .Select(ToDiagnostic)
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var metadataAbsentFromFeatures = metadataStats.Keys.Values
            .Where(item => !featureKeys.Contains(item.Key))
            .Select(ToDiagnostic)
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A metadata key with more than one row means a feature row matching it could pick up
        // conflicting metadata.
        var duplicateMetadataKeys = metadataStats.Keys.Values
            .Where(item => item.RowIndexes.Count > 1)
            .Select(ToDiagnostic)
            .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new MetadataJoinDiagnostics
        {
            Mapping = mapping,
            FeatureRowCount = featureStats.RowCount,
            MetadataRowCount = metadataStats.RowCount,
            FeatureRowsWithJoinKey = featureStats.RowsWithJoinKey,
            MetadataRowsWithJoinKey = metadataStats.RowsWithJoinKey,
            FeatureRowsWithoutJoinKey = featureStats.InvalidRows.Count,
            MetadataRowsWithoutJoinKey = metadataStats.InvalidRows.Count,
            MatchedFeatureRowCount = featureStats.Keys.Values
                .Where(item => metadataKeys.Contains(item.Key))
                .Sum(item => item.RowIndexes.Count),
            FeatureRowsMissingMetadataCount = featureMissingMetadata.Sum(item => item.RowCount),
            MetadataRowsAbsentFromFeaturesCount = metadataAbsentFromFeatures.Sum(item => item.RowCount),
            DuplicateMetadataKeys = duplicateMetadataKeys,
            FeatureKeysMissingMetadata = featureMissingMetadata,
            MetadataKeysAbsentFromFeatures = metadataAbsentFromFeatures,
            InvalidFeatureJoinRows = featureStats.InvalidRows,
            InvalidMetadataJoinRows = metadataStats.InvalidRows,
            PlateHandlingDiagnostics = BuildPlateHandlingDiagnostics(
                featureRowArray,
                metadataRowArray,
                resolvedFeatureColumns,
                resolvedMetadataColumns,
                mapping),
            ControlledVocabularyCandidates = BuildControlledVocabularyCandidates(
                metadataRowArray,
                resolvedMetadataColumns,
                mapping)
        };
    }

    /// <summary>
    /// Groups rows by join key and returns per-key row indexes and raw values, plus a diagnostic
    /// for each row whose address cannot be read. Rows are visited in order, so each key's
    /// `RowIndexes` list is in ascending order.
    /// </summary>
    private static JoinStats BuildJoinStats(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string? plateColumn,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn)
    {
        var keys = new Dictionary<string, JoinKeyAccumulator>(StringComparer.OrdinalIgnoreCase);
        var invalidRows = new List<MetadataJoinRowDiagnostic>();

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // The plate value is trimmed here, and a blank or missing plate becomes null, so those
            // rows get a well-only key such as "::" plus the well.
            var plate = TryGetTrimmed(row, plateColumn, out var plateValue) ? plateValue : null;
            // The raw text is read only for reporting; whether the row has a valid address is
            // decided by `TryReadAddress`.
            var rawWell = TryGetRawWellValue(row, wellColumn, rowColumn, columnColumn);

            if (!TryReadAddress(row, wellColumn, rowColumn, columnColumn, out var address))
            {
                invalidRows.Add(new MetadataJoinRowDiagnostic
                {
                    RowIndex = rowIndex,
                    PlateColumn = plateColumn,
                    WellColumn = wellColumn ?? string.Empty,
                    RawPlateValue = plate,
                    RawWellValue = rawWell,
                    Reason = string.IsNullOrWhiteSpace(rawWell)
                        ? "Missing well value"
                        : "Could not normalize well value"
                });
                continue;
            }

            // Upper-casing makes plate "p1 " and "P1" produce the same key prefix "P1".
            var normalizedPlate = string.IsNullOrWhiteSpace(plate) ? string.Empty : plate.ToUpperInvariant();
            var key = normalizedPlate + "::" + address.NormalizedWell;
            if (!keys.TryGetValue(key, out var accumulator))
            {
                // The accumulator stores a null plate for well-only keys so diagnostics show no
                // plate rather than an empty string.
                accumulator = new JoinKeyAccumulator(key, string.IsNullOrWhiteSpace(normalizedPlate) ? null : normalizedPlate, address.NormalizedWell);
                keys[key] = accumulator;
            }

            accumulator.Add(rowIndex, plate, rawWell);
        }

        return new JoinStats(rows.Count, keys, invalidRows);
    }

    /// <summary>
    /// Returns the text a row gives for its well, for display only. The well column is preferred
    /// when it holds a non-blank value. Otherwise the row and column values are joined with a
    /// comma, so row "B" with no column value gives "B,".
    /// </summary>
    private static string? TryGetRawWellValue(
        IReadOnlyDictionary<string, string> row,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn)
    {
        if (!string.IsNullOrWhiteSpace(wellColumn) &&
            RowValues.TryGetString(row, wellColumn, out var wellValue) &&
            !string.IsNullOrWhiteSpace(wellValue))
        {
            return wellValue;
        }

        // Default column names "Row" and "Column" apply when the mapping leaves these blank, the
        // same defaults `TryReadAddress` uses.
        var effectiveRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn!;
        var effectiveColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn!;
        var rowValue = RowValues.TryGetString(row, effectiveRowColumn, out var rawRow) ? rawRow : null;
        var columnValue = RowValues.TryGetString(row, effectiveColumnColumn, out var rawColumn) ? rawColumn : null;

        // Null is returned only when both parts are blank; `BuildJoinStats` uses that to choose
        // the "Missing well value" reason.
        return string.IsNullOrWhiteSpace(rowValue) && string.IsNullOrWhiteSpace(columnValue)
            ? null
            : rowValue + "," + columnValue;
    }

    /// <summary>
    /// Tries to parse an address from the well column first, then from the row/column pair. A well
    /// value that is present but cannot be parsed still gets the second attempt.
    /// </summary>
    private static bool TryReadAddress(
        IReadOnlyDictionary<string, string> row,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn,
        out WellAddress address)
    {
        if (!string.IsNullOrWhiteSpace(wellColumn) &&
            RowValues.TryGetString(row, wellColumn, out var rawWell) &&
            WellLabelNormalizer.TryParseWell(rawWell, out address))
        {
            return true;
        }

        var effectiveRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn!;
        var effectiveColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn!;

        if (RowValues.TryGetString(row, effectiveRowColumn, out var rawRow) &&
            RowValues.TryGetString(row, effectiveColumnColumn, out var rawColumn) &&
            WellLabelNormalizer.TryParseRowColumn(rawRow, rawColumn, out address))
        {
            return true;
        }

        // Both attempts failed; the out value is reset so callers never see a partly set address.
        address = default;
        return false;
    }

    /// <summary>
    /// Copies an accumulator into its public diagnostic form, with row indexes in first-seen order
    /// and raw plate and well values sorted case-insensitively.
    /// </summary>
    private static MetadataJoinKeyDiagnostic ToDiagnostic(JoinKeyAccumulator accumulator)
    {
        return new MetadataJoinKeyDiagnostic
        {
            Key = accumulator.Key,
            Plate = accumulator.Plate,
            NormalizedWell = accumulator.NormalizedWell,
            RowCount = accumulator.RowIndexes.Count,
            RowIndexes = accumulator.RowIndexes.ToArray(),
            RawPlateValues = accumulator.RawPlateValues.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray(),
            RawWellValues = accumulator.RawWellValues.OrderBy(item => item, StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    /// <summary>
    /// Builds warnings about plate columns. It reads the mapping directly rather than the
    /// `includePlate` decision, so a plate column mapped on only one side is still reported. The
    /// results are sorted by code so the report order does not depend on the order of the checks.
    /// </summary>
    private static IReadOnlyList<MetadataPlateHandlingDiagnostic> BuildPlateHandlingDiagnostics(
        IReadOnlyList<IReadOnlyDictionary<string, string>> featureRows,
        IReadOnlyList<IReadOnlyDictionary<string, string>> metadataRows,
        IReadOnlyList<string> featureColumns,
        IReadOnlyList<string> metadataColumns,
        MetadataMapping mapping)
    {
        var diagnostics = new List<MetadataPlateHandlingDiagnostic>();
        var hasFeaturePlate = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn);
        var hasMetadataPlate = !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);

        // Only the feature side maps a plate, so keys ignore plates; example wells are ones whose
        // normalized well occurs under more than one feature plate and would share one metadata
        // row.
        if (hasFeaturePlate && !hasMetadataPlate)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = "FeaturePlateWithoutMetadataPlate",
                Column = mapping.FeaturePlateColumn,
                Message = "Feature keys include a plate column but metadata keys do not; Talbevia will match metadata by well only. Check duplicated wells if this is a multi-plate run.",
                ExamplePlateValues = GetDistinctValues(featureRows, mapping.FeaturePlateColumn!, limit: 5),
                ExampleWells = FindWellsWithMultiplePlates(featureRows, mapping.FeatureWellColumn, mapping.FeaturePlateColumn, limit: 5)
            });
        }

        // Mirror case: only metadata maps a plate, so metadata rows for the same well on different
        // plates all match every feature row with that well.
        if (!hasFeaturePlate && hasMetadataPlate)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = "MetadataPlateWithoutFeaturePlate",
                Column = mapping.MetadataPlateColumn,
                Message = "Metadata keys include a plate column but feature keys do not; Talbevia will match metadata by well only. Check duplicated wells if this is a multi-plate run.",
                ExamplePlateValues = GetDistinctValues(metadataRows, mapping.MetadataPlateColumn!, limit: 5),
                ExampleWells = FindWellsWithMultiplePlates(metadataRows, mapping.MetadataWellColumn, mapping.MetadataPlateColumn, limit: 5)
            });
        }

        AddConfiguredPlateValueWarnings(diagnostics, featureRows, mapping.FeaturePlateColumn, "Feature");
        AddConfiguredPlateValueWarnings(diagnostics, metadataRows, mapping.MetadataPlateColumn, "Metadata");

        // When a side has no mapped plate column, its columns are searched for a common plate
        // header that the mapping may have missed.
        if (!hasFeaturePlate)
        {
            AddUnmappedPlateWarnings(diagnostics, featureRows, featureColumns, mapping.FeatureWellColumn, "Feature");
        }

        if (!hasMetadataPlate)
        {
            AddUnmappedPlateWarnings(diagnostics, metadataRows, metadataColumns, mapping.MetadataWellColumn, "Metadata");
        }

        return diagnostics.OrderBy(item => item.Code, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// For a mapped plate column, reports either that it holds no values at all, or that some rows
    /// are blank and will fall back to well-only keys.
    /// </summary>
    private static void AddConfiguredPlateValueWarnings(
        ICollection<MetadataPlateHandlingDiagnostic> diagnostics,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string? plateColumn,
        string sourceName)
    {
        if (string.IsNullOrWhiteSpace(plateColumn))
        {
            return;
        }

        var values = GetDistinctValues(rows, plateColumn, limit: 5);
        // An empty row set produces no warning: zero values with zero rows is not a data problem.
        if (values.Count == 0 && rows.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "PlateColumnHasNoValues",
                Column = plateColumn,
                Message = sourceName + " plate mapping is configured, but no non-empty plate values were found."
            });
            return;
        }

        // Blank here means missing, null or whitespace, the same test `BuildJoinStats` applies
        // when it drops the plate from a key.
        var blankCount = rows.Count(row => !TryGetTrimmed(row, plateColumn, out _));
        if (blankCount > 0 && values.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "PlateColumnHasBlankValues",
                Column = plateColumn,
                Message = string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} plate mapping has {1} blank row(s); those rows will use well-only keys.",
                    sourceName,
                    blankCount),
                ExamplePlateValues = values
            });
        }
    }

    /// <summary>
    /// Looks for an unmapped plate-like column. It warns only when that column holds at least two
    /// distinct plate values, and again when some well actually occurs on more than one of those
    /// plates.
    /// </summary>
    private static void AddUnmappedPlateWarnings(
        ICollection<MetadataPlateHandlingDiagnostic> diagnostics,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        IReadOnlyList<string> columns,
        string? wellColumn,
        string sourceName)
    {
        var plateColumn = FindFirstColumn(columns, PlateColumnCandidates);
        if (string.IsNullOrWhiteSpace(plateColumn))
        {
            return;
        }

        var values = GetDistinctValues(rows, plateColumn, limit: 5);
        // A single plate value means well-only keys lose nothing, so no warning is raised.
        if (values.Count <= 1)
        {
            return;
        }

        diagnostics.Add(new MetadataPlateHandlingDiagnostic
        {
            Code = sourceName + "PlateColumnNotMapped",
            Column = plateColumn,
            Message = sourceName + " rows contain multiple plate values in '" + plateColumn + "', but the mapping uses well-only keys.",
            ExamplePlateValues = values
        });

        var wells = FindWellsWithMultiplePlates(rows, wellColumn, plateColumn, limit: 5);
        if (wells.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "WellOnlyKeysCollapsePlates",
                Column = plateColumn,
                Message = sourceName + " well-only keys collapse the same normalized well across multiple plates.",
                ExamplePlateValues = values,
                ExampleWells = wells
            });
        }
    }

    /// <summary>
    /// Ranks metadata columns that look like category labels. Join columns are excluded, each
    /// remaining column is scored on its own thread, and the 20 best are kept.
    /// </summary>
    private static IReadOnlyList<MetadataControlledVocabularyCandidate> BuildControlledVocabularyCandidates(
        IReadOnlyList<IReadOnlyDictionary<string, string>> metadataRows,
        IReadOnlyList<string> metadataColumns,
        MetadataMapping mapping)
    {
        // Configured grouping columns are not skipped; they get a score bonus in
        // `BuildControlledVocabularyCandidate`.
        var groupingColumns = mapping.GroupingColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var excludedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            mapping.MetadataWellColumn
        };

        if (!string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn))
        {
            excludedColumns.Add(mapping.MetadataPlateColumn);
        }

        if (!string.IsNullOrWhiteSpace(mapping.MetadataRowColumn))
        {
            excludedColumns.Add(mapping.MetadataRowColumn);
        }

        if (!string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn))
        {
            excludedColumns.Add(mapping.MetadataColumnColumn);
        }

        var columnsToScan = metadataColumns
            .Where(column => !excludedColumns.Contains(column))
            .ToArray();
        if (columnsToScan.Length == 0)
        {
            return Array.Empty<MetadataControlledVocabularyCandidate>();
        }

        var results = new MetadataControlledVocabularyCandidate?[columnsToScan.Length];
        // Runs at most one worker per column and no more than the processor count, with at least
        // one.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Math.Min(columnsToScan.Length, Environment.ProcessorCount))
        };

        // Each iteration writes only its own slot of `results`, so no locking is needed, and the
        // slot index keeps each result tied to its column.
        Parallel.For(0, columnsToScan.Length, options, columnIndex =>
        {
            results[columnIndex] = BuildControlledVocabularyCandidate(
                metadataRows,
                columnsToScan[columnIndex],
                groupingColumns);
        });

        // Null slots are columns that were rejected. Ties in score are broken by column name so
        // the output order is repeatable.
        return results
            .Where(candidate => candidate is not null)
            .Select(candidate => candidate!)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Column, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
    }

    /// <summary>
    /// Scores one column as a label-like candidate, or returns null if it has no non-empty values,
    /// looks like a unique identifier, or scores below 20. Example: "Treatment" over 100 rows with
    /// 90 non-empty values and 3 distinct values scores 45 (name) + 20 (few values) + 20 (ratio
    /// 0.033) + 9 (non-empty 0.9 × 10) = 94.
    /// </summary>
    private static MetadataControlledVocabularyCandidate? BuildControlledVocabularyCandidate(
        IReadOnlyList<IReadOnlyDictionary<string, string>> metadataRows,
        string column,
        IReadOnlySet<string> groupingColumns)
    {
        var rowCount = metadataRows.Count;
        // The capacity cap avoids large up-front allocations for big tables; the set still grows
        // as needed.
        var distinctValues = new HashSet<string>(Math.Min(rowCount, 1024), StringComparer.OrdinalIgnoreCase);
        var nonEmptyCount = 0;
        long totalLength = 0;

        // Fast path: when the rows come from an analysis table, the column index is looked up once
        // and cells are read by index instead of by dictionary lookup for every row.
        if (rowCount > 0 &&
            metadataRows[0] is IAnalysisTableRow firstRow &&
            firstRow.Table.TryGetColumnIndex(column, out var tableColumnIndex))
        {
            var table = firstRow.Table;
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // Rows from a different table, or rows that are not table rows, fall back to
                // dictionary lookup, so mixed inputs are still counted.
                var value = metadataRows[rowIndex] is IAnalysisTableRow row && ReferenceEquals(row.Table, table)
                    ? table.GetString(row.RowIndex, tableColumnIndex)
                    : RowValues.TryGetString(metadataRows[rowIndex], column, out var rawValue)
                        ? rawValue
                        : null;

                AccumulateColumnValue(value, distinctValues, ref nonEmptyCount, ref totalLength);
            }
        }
        else
        {
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                RowValues.TryGetString(metadataRows[rowIndex], column, out var value);
                AccumulateColumnValue(value, distinctValues, ref nonEmptyCount, ref totalLength);
            }
        }

        if (nonEmptyCount == 0)
        {
            return null;
        }

        var distinctCount = distinctValues.Count;
        var distinctRatio = distinctCount / (double)nonEmptyCount;
        var reasons = new List<string>(capacity: 4);
        var score = 0d;
        var nameScore = ScoreColumnName(column, reasons);
        score += nameScore;

        var isGroupingColumn = groupingColumns.Contains(column);
        if (isGroupingColumn)
        {
            reasons.Add("configured grouping column");
            score += 35;
        }

        // Every value differs and nothing else points to a category, so the column is treated as
        // an identifier. A single non-empty value is exempt because it trivially equals its
        // distinct count.
        if (distinctCount == nonEmptyCount && nonEmptyCount > 1 && nameScore == 0 && !isGroupingColumn)
        {
            return null;
        }

        // Worked case with no name hint: 10 rows all filled with 4 distinct values score 20 + 20
        // (ratio 0.4) + 10 = 50; with 8 distinct values they score 10 + 0 (ratio 0.8) + 10 = 20,
        // which just passes the cutoff.
        if (distinctCount <= 5)
        {
            reasons.Add("few distinct values");
            score += 20;
        }
        else if (distinctCount <= 20)
        {
            reasons.Add("moderate distinct values");
            score += 10;
        }

        if (distinctRatio <= 0.5)
        {
            reasons.Add("repeated labels");
            score += 20;
        }
        else if (distinctRatio <= 0.75)
        {
            score += 8;
        }

        var nonEmptyRatio = nonEmptyCount / (double)Math.Max(1, rowCount);
        score += nonEmptyRatio * 10;
        // Long average text, over 80 characters, suggests free-form notes rather than labels, so
        // it costs 20 points.
        var averageLength = totalLength / (double)nonEmptyCount;
        if (averageLength > 80)
        {
            score -= 20;
        }

        if (score < 20)
        {
            return null;
        }

        return new MetadataControlledVocabularyCandidate
        {
            Column = column,
            NonEmptyRowCount = nonEmptyCount,
            EmptyRowCount = rowCount - nonEmptyCount,
            DistinctValueCount = distinctCount,
            DistinctRatio = Math.Round(distinctRatio, 4),
            Score = Math.Round(score, 2),
            ExampleValues = TakeSortedExamples(distinctValues, maximumCount: 8),
            Reasons = reasons.ToArray()
        };
    }

    /// <summary>
    /// Adds one cell to the running totals. Null and whitespace-only cells are ignored, and others
    /// are counted by their trimmed length. Because the set is case-insensitive, "DMSO" and "dmso"
    /// count as one distinct value.
    /// </summary>
    private static void AccumulateColumnValue(
        string? raw,
        HashSet<string> distinctValues,
        ref int nonEmptyCount,
        ref long totalLength)
    {
        if (raw is null)
        {
            return;
        }

        var trimmed = raw.AsSpan().Trim();
        if (trimmed.IsEmpty)
        {
            return;
        }

        // A new string is allocated only when trimming actually removed characters.
        var value = trimmed.Length == raw.Length ? raw : trimmed.ToString();
        nonEmptyCount++;
        totalLength += value.Length;
        distinctValues.Add(value);
    }

    /// <summary>
    /// Returns up to `maximumCount` values that sort first case-insensitively, without sorting the
    /// whole set. It keeps a sorted buffer and skips any value not smaller than the current last
    /// entry once the buffer is full. Example with a maximum of 2 and input c, a, b: [c], then [a,
    /// c], then b is inserted to give [a, b, c], and the overflow is trimmed to [a, b].
    /// </summary>
    private static string[] TakeSortedExamples(HashSet<string> values, int maximumCount)
    {
        if (values.Count == 0 || maximumCount <= 0)
        {
            return Array.Empty<string>();
        }

        var comparer = StringComparer.OrdinalIgnoreCase;
        if (values.Count <= maximumCount)
        {
            var allValues = new string[values.Count];
            values.CopyTo(allValues);
            Array.Sort(allValues, comparer);
            return allValues;
        }

        var examples = new List<string>(maximumCount);
        foreach (var value in values)
        {
            if (examples.Count == maximumCount && comparer.Compare(value, examples[^1]) >= 0)
            {
                continue;
            }

            // A negative result is the bitwise complement of the insertion point. A non-negative
            // result means an equal value is already kept, so it is skipped.
            var insertionIndex = examples.BinarySearch(value, comparer);
            if (insertionIndex < 0)
            {
                examples.Insert(~insertionIndex, value);
                if (examples.Count > maximumCount)
                {
                    examples.RemoveAt(maximumCount);
                }
            }
        }

        return examples.ToArray();
    }

    /// <summary>
    /// Matches the column name, reduced to lowercase letters and digits, against the hint list in
    /// order. The first hint found decides the score, 45 or 25, and records the reason; no hint
    /// gives 0. For example, "ML Class Layout" becomes "mlclasslayout".
    /// </summary>
    private static double ScoreColumnName(string column, ICollection<string> reasons)
    {
        var normalized = NormalizeColumnName(column);
        foreach (var hint in ControlledVocabularyNameHints)
        {
            if (normalized.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                reasons.Add("name hint: " + hint);
                return hint is "mlclasslayout" or "classlayout" or "class" or "condition" or "treatment" or "trcompoundname"
                    ? 45
                    : 25;
            }
        }

        return 0;
    }

    /// <summary>
    /// Given column lists are returned as they are. Otherwise the union of row keys is built in
    /// first-seen order, and keys differing only by case are kept once under their first spelling.
    /// </summary>
    private static IReadOnlyList<string> ResolveColumns(
        IReadOnlyList<string>? configuredColumns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        if (configuredColumns is not null)
        {
            return configuredColumns;
        }

        var columns = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            foreach (var column in row.Keys)
            {
                if (seen.Add(column))
                {
                    columns.Add(column);
                }
            }
        }

        return columns;
    }

    /// <summary>
    /// Two passes, so an exact-case match on any candidate wins over a case-insensitive match on an
    /// earlier one. With columns "plate" and "PLATE", the first pass finds the candidate "PLATE"
    /// exactly and returns it.
    /// </summary>
    private static string? FindFirstColumn(IReadOnlyList<string> columns, IReadOnlyList<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            var exact = columns.FirstOrDefault(column => string.Equals(column, candidate, StringComparison.Ordinal));
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }
        }

        foreach (var candidate in candidates)
        {
            var caseInsensitive = columns.FirstOrDefault(column => string.Equals(column, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(caseInsensitive))
            {
                return caseInsensitive;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns trimmed, non-blank values, unique case-insensitively, sorted, and cut to the first
    /// `limit`. Callers therefore see at most `limit` values, which is enough for the "more than
    /// one" test in `AddUnmappedPlateWarnings`.
    /// </summary>
    private static IReadOnlyList<string> GetDistinctValues(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string column,
        int limit)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return Array.Empty<string>();
        }

        var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (TryGetTrimmed(row, column, out var value))
            {
                values.Add(value);
            }
        }

        return values.Take(limit).ToArray();
    }

    /// <summary>
    /// Finds normalized wells that occur under two or more distinct plates. Rows without a plate or
    /// with a well value that does not parse are skipped; row/column addressing is not tried here.
    /// </summary>
    private static IReadOnlyList<string> FindWellsWithMultiplePlates(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string? wellColumn,
        string? plateColumn,
        int limit)
    {
        var wellPlates = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (!TryGetTrimmed(row, plateColumn, out var plate) ||
                !RowValues.TryGetString(row, wellColumn, out var wellValue) ||
                !WellLabelNormalizer.TryParseWell(wellValue, out var address))
            {
                continue;
            }

            if (!wellPlates.TryGetValue(address.NormalizedWell, out var plates))
            {
                plates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                wellPlates[address.NormalizedWell] = plates;
            }

            plates.Add(plate!);
        }

        return wellPlates
            .Where(item => item.Value.Count > 1)
            .Select(item => item.Key)
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToArray();
    }

    /// <summary>
    /// Succeeds only for a non-blank value and returns it trimmed. On failure `value` is the empty
    /// string, never null.
    /// </summary>
    private static bool TryGetTrimmed(IReadOnlyDictionary<string, string> row, string? column, out string value)
    {
        value = string.Empty;

        if (string.IsNullOrWhiteSpace(column) ||
            !RowValues.TryGetString(row, column, out var rawValue) ||
            string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        value = rawValue.Trim();
        return true;
    }

    private static string NormalizeColumnName(string column)
    {
        return new string(column.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// `RowsWithJoinKey` is recomputed on every read by summing row counts over all keys.
    /// </summary>
    private sealed record JoinStats(
        int RowCount,
        IReadOnlyDictionary<string, JoinKeyAccumulator> Keys,
        IReadOnlyList<MetadataJoinRowDiagnostic> InvalidRows)
    {
        public int RowsWithJoinKey => Keys.Values.Sum(item => item.RowIndexes.Count);
    }

    /// <summary>
    /// Collects every row that shares one join key. Raw plate and well spellings are trimmed and
    /// kept in case-insensitive sorted sets, so "a1" and "A1" appear once, under whichever spelling
    /// came first.
    /// </summary>
    private sealed class JoinKeyAccumulator
    {
        public JoinKeyAccumulator(string key, string? plate, string normalizedWell)
        {
            Key = key;
            Plate = plate;
            NormalizedWell = normalizedWell;
        }

        public string Key { get; }

        public string? Plate { get; }

        public string NormalizedWell { get; }

        public List<int> RowIndexes { get; } = new();

        public SortedSet<string> RawPlateValues { get; } = new(StringComparer.OrdinalIgnoreCase);

        public SortedSet<string> RawWellValues { get; } = new(StringComparer.OrdinalIgnoreCase);

        public void Add(int rowIndex, string? rawPlate, string? rawWell)
        {
            RowIndexes.Add(rowIndex);
            if (!string.IsNullOrWhiteSpace(rawPlate))
            {
                RawPlateValues.Add(rawPlate.Trim());
            }

            if (!string.IsNullOrWhiteSpace(rawWell))
            {
                RawWellValues.Add(rawWell.Trim());
            }
        }
    }

    /// <summary>
    /// Searched in this order by `FindFirstColumn` when a side has no mapped plate column.
    /// </summary>
    private static readonly string[] PlateColumnCandidates =
    {
        "PlateID",
        "PLATE ID",
        "Plate ID",
        "Plate",
        "PLATE"
    };

    /// <summary>
    /// Order matters: `ScoreColumnName` stops at the first hint contained in the name, so longer
    /// hints placed before their substrings, such as "mlclasslayout" before "class", win.
    /// </summary>
    private static readonly string[] ControlledVocabularyNameHints =
    {
        "mlclasslayout",
        "classlayout",
        "class",
        "layout",
        "condition",
        "group",
        "treatment",
        "compound",
        "trcompoundname",
        "phenotype",
        "control",
        "name"
    };
}
