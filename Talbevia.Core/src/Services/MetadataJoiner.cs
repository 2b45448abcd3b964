/*
 * Joins per-well feature rows to metadata rows by a key made from an optional plate value and a
 * normalized well address. It has a columnar AnalysisTable form and a dictionary-row form, and
 * both follow the same steps. First, metadata rows are indexed by key, with keys seen more than
 * once marked as duplicates. Next, each feature row is looked up and gets MetadataMatched and
 * MetadataJoinIssue values. Finally, metadata columns and configured pseudo-columns are added from
 * the matched row. The table form writes into per-row or per-column arrays, so its passes can run
 * under Parallel.For once the feature table has 4096 rows.
 */
using System.Text.RegularExpressions;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class MetadataJoiner
{
    /// <summary>
    /// Stored in the metadata index in place of a row number when a key appears on more than one
    /// metadata row. Real row indexes are never negative, so this cannot be mistaken for one.
    /// </summary>
    private const int DuplicateMetadataRowIndex = -1;
    /// <summary>
    /// Feature row count at or above which row and column passes may run in parallel. Below it, the
    /// scheduling cost is not worth paying.
    /// </summary>
    private const int MinimumParallelJoinRowCount = 4096;
    /// <summary>
    /// Matches a number with an optional decimal part followed by a concentration or percent unit,
    /// optionally wrapped in parentheses or brackets. The i and x options make it case-insensitive
    /// and let the layout whitespace be ignored. The (?!\w) stops a unit from matching the start of
    /// a longer word, so "5 percentage" is left alone.
    /// </summary>
    private static readonly Regex DilutionTokenRegex = new(
        @"(?ix)
        (?:\(|\[)?\s*
        \b\d+(?:\.\d+)?\s*
        (?:uM|nM|mM|pM|ug\/mL|mg\/mL|ng\/mL|percent|%)(?!\w)
        \s*(?:\)|\])?",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns the feature table with its rows and order kept. Columns are added in this order: the
    /// metadata columns, then the pseudo-columns, then the two status columns.
    /// </summary>
    public AnalysisTable JoinByMapping(
        AnalysisTable featureTable,
        AnalysisTable metadataTable,
        MetadataMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(featureTable);
        ArgumentNullException.ThrowIfNull(metadataTable);
        ValidateMapping(mapping);

        // The plate is used only when both sides name a plate column. Otherwise both keys have an
        // empty plate part, so rows match on well alone.
        var hasPlateColumns = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn)
            && !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);
        var featurePlateColumn = hasPlateColumns ? mapping.FeaturePlateColumn : null;
        var metadataPlateColumn = hasPlateColumns ? mapping.MetadataPlateColumn : null;

        // The feature side passes no row or column names, but ResolveJoinColumns falls back to
        // "Row" and "Column". A feature table with those columns can therefore still give an
        // address when its well value is blank or cannot be parsed.
        var featureColumns = ResolveJoinColumns(
            featureTable,
            featurePlateColumn,
            mapping.FeatureWellColumn,
            rowColumn: null,
            columnColumn: null);
        var metadataColumns = ResolveJoinColumns(
            metadataTable,
            metadataPlateColumn,
            mapping.MetadataWellColumn,
            mapping.MetadataRowColumn,
            mapping.MetadataColumnColumn);

        // Keys compare without regard to case, on top of the upper-casing TryBuildKey already
        // applies to the plate part.
        var metadataIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var metadataIndexInTable = 0; metadataIndexInTable < metadataTable.RowCount; metadataIndexInTable++)
        {
            // Metadata rows with no readable address are left out of the index, so no feature row
            // can match them.
            if (!TryBuildKey(
                    metadataColumns,
                    metadataIndexInTable,
                    out var metadataKey))
            {
                continue;
            }

            // A second occurrence replaces the row number with the sentinel. Later occurrences
            // also fail TryAdd and write the sentinel again, so the key stays marked as a
            // duplicate.
            if (!metadataIndex.TryAdd(metadataKey, metadataIndexInTable))
            {
                metadataIndex[metadataKey] = DuplicateMetadataRowIndex;
            }
        }

        // A value of -1 means no matched metadata row. The projection and pseudo-column passes
        // below both skip such rows.
        var matchedMetadataRows = new int[featureTable.RowCount];
        Array.Fill(matchedMetadataRows, -1);
        var matchedValues = new string[featureTable.RowCount];
        var issueValues = new string[featureTable.RowCount];

        // Each iteration writes only its own index in the three arrays and only reads the finished
        // index. No two iterations touch the same slot, which is what allows the parallel run.
        RunIndependentRows(featureTable.RowCount, featureRowIndex =>
        {
            if (!TryBuildKey(
                    featureColumns,
                    featureRowIndex,
                    out var featureKey))
            {
                matchedValues[featureRowIndex] = "false";
                issueValues[featureRowIndex] = "MissingFeatureJoinKey";
                return;
            }

            if (!metadataIndex.TryGetValue(
                    featureKey,
                    out var matchedMetadataRow))
            {
                matchedValues[featureRowIndex] = "false";
                issueValues[featureRowIndex] = "MetadataNotFound";
                return;
            }

            if (matchedMetadataRow == DuplicateMetadataRowIndex)
            {
                matchedValues[featureRowIndex] = "false";
                issueValues[featureRowIndex] = "DuplicateMetadataKey";
                return;
            }

            matchedMetadataRows[featureRowIndex] = matchedMetadataRow;
            matchedValues[featureRowIndex] = "true";
            issueValues[featureRowIndex] = string.Empty;
        });

        // Builds one column per metadata column, each as long as the feature table, from the
        // matched row numbers. Each slot is filled by a separate work item.
        var projectedMetadataColumns = new TableColumn[metadataTable.ColumnCount];
        RunIndependentWork(
            metadataTable.ColumnCount,
            featureTable.RowCount >= MinimumParallelJoinRowCount,
            columnIndex =>
            {
                var sourceColumn = metadataTable.TableColumns[columnIndex];
                // A metadata column whose name already exists in the feature table is renamed with
                // a "Metadata_" prefix, so it does not clash with the feature column.
                var targetName = featureTable.TryGetColumn(sourceColumn.Name, out _)
                    ? $"Metadata_{sourceColumn.Name}"
                    : sourceColumn.Name;
                projectedMetadataColumns[columnIndex] = ProjectMatchedColumn(
                    sourceColumn,
                    targetName,
                    matchedMetadataRows);
            });

        // Pseudo-columns with a blank name are dropped here, before the parallel pass, so array
        // positions line up with the projected columns.
        var activePseudoColumns = new List<MetadataPseudoColumnDefinition>(mapping.PseudoColumns.Count);
        foreach (var column in mapping.PseudoColumns)
        {
            if (!string.IsNullOrWhiteSpace(column.Name))
            {
                activePseudoColumns.Add(column);
            }
        }

        var projectedPseudoColumns = new TableColumn[activePseudoColumns.Count];
        RunIndependentWork(
            activePseudoColumns.Count,
            featureTable.RowCount >= MinimumParallelJoinRowCount,
            columnIndex =>
            {
                var column = activePseudoColumns[columnIndex];
                // Unmatched feature rows keep a null value in every pseudo-column.
                var values = new string[featureTable.RowCount];
                for (var featureRowIndex = 0; featureRowIndex < featureTable.RowCount; featureRowIndex++)
                {
                    var metadataRowIndex = matchedMetadataRows[featureRowIndex];
                    if (metadataRowIndex < 0)
                    {
                        continue;
                    }

                    values[featureRowIndex] = ResolvePseudoColumnValue(
                        metadataTable,
                        metadataRowIndex,
                        mapping,
                        column);
                }

                projectedPseudoColumns[columnIndex] = TableColumn.FromString(column.Name.Trim(), values);
            });

        // The extra two slots are for MetadataMatched and MetadataJoinIssue, which always come
        // last.
        var projectedColumns = new List<TableColumn>(metadataTable.ColumnCount + activePseudoColumns.Count + 2);
        projectedColumns.AddRange(projectedMetadataColumns);
        projectedColumns.AddRange(projectedPseudoColumns);
        projectedColumns.Add(TableColumn.FromString("MetadataMatched", matchedValues));
        projectedColumns.Add(TableColumn.FromString("MetadataJoinIssue", issueValues));
        return featureTable.WithColumns(projectedColumns.ToArray());
    }

    /// <summary>
    /// Applies the same key, duplicate and naming rules as the table overload, but one dictionary
    /// at a time and without parallelism. It returns one dictionary per feature row, in input
    /// order.
    /// </summary>
    public IReadOnlyList<Dictionary<string, string>> JoinByMapping(
        IEnumerable<IReadOnlyDictionary<string, string>> featureRows,
        IEnumerable<IReadOnlyDictionary<string, string>> metadataRows,
        MetadataMapping mapping)
    {
        ValidateMapping(mapping);

        var hasPlateColumns = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn)
            && !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);
        var featurePlateColumn = hasPlateColumns ? mapping.FeaturePlateColumn : null;
        var metadataPlateColumn = hasPlateColumns ? mapping.MetadataPlateColumn : null;

        // A null value marks a key found on more than one metadata row.
        var metadataIndex = new Dictionary<string, IReadOnlyDictionary<string, string>?>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in metadataRows)
        {
            // The metadata side uses the mapping's own row and column names as the fallback when a
            // well value is missing.
            if (!TryBuildKey(
                    row,
                    metadataPlateColumn,
                    mapping.MetadataWellColumn,
                    mapping.MetadataRowColumn,
                    mapping.MetadataColumnColumn,
                    out var metadataKey))
            {
                continue;
            }

            if (!metadataIndex.TryAdd(metadataKey, row))
            {
                metadataIndex[metadataKey] = null;
            }
        }

        var output = new List<Dictionary<string, string>>();
        foreach (var row in featureRows)
        {
            var mergedRow = RowValues.MutableCopy(row);
            // The feature side passes no row or column names, so TryReadAddress falls back to
            // "Row" and "Column".
            if (!TryBuildKey(
                    row,
                    featurePlateColumn,
                    mapping.FeatureWellColumn,
                    null,
                    null,
                    out var featureKey))
            {
                mergedRow["MetadataMatched"] = "false";
                mergedRow["MetadataJoinIssue"] = "MissingFeatureJoinKey";
                output.Add(mergedRow);
                continue;
            }

            if (!metadataIndex.TryGetValue(featureKey, out var matchedMetadata))
            {
                mergedRow["MetadataMatched"] = "false";
                mergedRow["MetadataJoinIssue"] = "MetadataNotFound";
                output.Add(mergedRow);
                continue;
            }

            if (matchedMetadata is null)
            {
                mergedRow["MetadataMatched"] = "false";
                mergedRow["MetadataJoinIssue"] = "DuplicateMetadataKey";
                output.Add(mergedRow);
                continue;
            }

            // Metadata is added before pseudo-columns, so a pseudo-column with the same name
            // replaces that metadata value. The two status fields are written last and overwrite
            // any field of the same name.
            AppendMetadata(mergedRow, matchedMetadata);
            AppendPseudoColumns(mergedRow, matchedMetadata, mapping);
            mergedRow["MetadataMatched"] = "true";
            mergedRow["MetadataJoinIssue"] = string.Empty;
            output.Add(mergedRow);
        }

        return output;
    }

    /// <summary>
    /// Prefixes a metadata key with "Metadata_" when the target already holds that key, including
    /// keys written earlier in this loop. If the prefixed name also exists, its value is replaced.
    /// For example, a feature row with "Compound" and "Metadata_Compound" gets its
    /// "Metadata_Compound" value replaced by the metadata "Compound".
    /// </summary>
    private static void AppendMetadata(Dictionary<string, string> target, IReadOnlyDictionary<string, string> metadataRow)
    {
        foreach (var pair in metadataRow)
        {
            var targetKey = target.ContainsKey(pair.Key) ? $"Metadata_{pair.Key}" : pair.Key;
            target[targetKey] = pair.Value;
        }
    }

    /// <summary>
    /// Pseudo-columns with blank names are skipped. Names are trimmed, so two definitions that trim
    /// to the same name leave the later value.
    /// </summary>
    private static void AppendPseudoColumns(
        IDictionary<string, string> target,
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataMapping mapping)
    {
        foreach (var column in mapping.PseudoColumns)
        {
            if (string.IsNullOrWhiteSpace(column.Name))
            {
                continue;
            }

            target[column.Name.Trim()] = ResolvePseudoColumnValue(metadataRow, mapping, column);
        }
    }

    /// <summary>
    /// The feature side must name a well column. The metadata side needs either a well column or
    /// both a row and a column column.
    /// </summary>
    private static void ValidateMapping(MetadataMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentException.ThrowIfNullOrWhiteSpace(mapping.FeatureWellColumn);
        if (string.IsNullOrWhiteSpace(mapping.MetadataWellColumn)
            && (string.IsNullOrWhiteSpace(mapping.MetadataRowColumn)
                || string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn)))
        {
            throw new ArgumentException(
                "Metadata mapping needs either a well column or row/column columns.",
                nameof(mapping));
        }
    }

    /// <summary>
    /// Kind is compared case-insensitively, and any unknown kind copies the trimmed SourceColumn
    /// value. "normalized_plate" returns the trimmed plate text without the upper-casing used in
    /// keys. The well, row and column kinds read the well first and fall back to row/column.
    /// </summary>
    private static string? ResolvePseudoColumnValue(
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataMapping mapping,
        MetadataPseudoColumnDefinition column)
    {
        var value = column.Kind.ToLowerInvariant() switch
        {
            "concatenate" => BuildConcatenatedValue(metadataRow, column),
            "normalized_plate" => TryReadTrimmed(metadataRow, mapping.MetadataPlateColumn),
            "normalized_well" => TryReadMetadataAddress(metadataRow, mapping, out var address)
                ? address.NormalizedWell
                : null,
            "row" => TryReadMetadataAddress(metadataRow, mapping, out var rowAddress)
                ? rowAddress.Row
                : null,
            "column" => TryReadMetadataAddress(metadataRow, mapping, out var columnAddress)
                ? columnAddress.Column.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null,
            _ => TryReadTrimmed(metadataRow, column.SourceColumn),
        };

        // The transform runs on the result of every kind, including null, which it passes through
        // unchanged.
        return ApplyTransform(value, column.Transform);
    }

    /// <summary>
    /// Table counterpart of the dictionary overload, with the same kinds and fallbacks. Each
    /// address lookup here resolves the metadata columns again for every row and pseudo-column.
    /// </summary>
    private static string? ResolvePseudoColumnValue(
        AnalysisTable metadataTable,
        int metadataRowIndex,
        MetadataMapping mapping,
        MetadataPseudoColumnDefinition column)
    {
        var value = column.Kind.ToLowerInvariant() switch
        {
            "concatenate" => BuildConcatenatedValue(metadataTable, metadataRowIndex, column),
            "normalized_plate" => TryReadTrimmed(metadataTable, metadataRowIndex, mapping.MetadataPlateColumn),
            "normalized_well" => TryReadMetadataAddress(metadataTable, metadataRowIndex, mapping, out var address)
                ? address.NormalizedWell
                : null,
            "row" => TryReadMetadataAddress(metadataTable, metadataRowIndex, mapping, out var rowAddress)
                ? rowAddress.Row
                : null,
            "column" => TryReadMetadataAddress(metadataTable, metadataRowIndex, mapping, out var columnAddress)
                ? columnAddress.Column.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null,
            _ => TryReadTrimmed(metadataTable, metadataRowIndex, column.SourceColumn),
        };

        return ApplyTransform(value, column.Transform);
    }

    /// <summary>
    /// Sources are SourceColumns when that list is non-empty, otherwise the single SourceColumn,
    /// otherwise none, which gives null. Blank values are skipped, so separators never double up.
    /// For example, "DMSO", "" and "0.1%" with separator "_" give "DMSO_0.1%".
    /// </summary>
    private static string? BuildConcatenatedValue(
        IReadOnlyDictionary<string, string> metadataRow,
        MetadataPseudoColumnDefinition column)
    {
        IReadOnlyList<string> sourceColumns = column.SourceColumns.Count > 0
            ? column.SourceColumns
            : !string.IsNullOrWhiteSpace(column.SourceColumn)
                ? [column.SourceColumn]
                : Array.Empty<string>();

        var values = new List<string>(sourceColumns.Count);
        foreach (var sourceColumn in sourceColumns)
        {
            var value = TryReadTrimmed(metadataRow, sourceColumn);
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value);
            }
        }

        if (values.Count == 0)
        {
            return null;
        }

        // A whitespace-only separator, such as a tab, is also replaced by a single space.
        var separator = string.IsNullOrWhiteSpace(column.Separator) ? " " : column.Separator;
        return string.Join(separator, values);
    }

    /// <summary>
    /// Table counterpart of the dictionary version. It returns null early when there are no source
    /// columns.
    /// </summary>
    private static string? BuildConcatenatedValue(
        AnalysisTable metadataTable,
        int metadataRowIndex,
        MetadataPseudoColumnDefinition column)
    {
        IReadOnlyList<string>? sourceColumns = column.SourceColumns.Count > 0
            ? column.SourceColumns
            : !string.IsNullOrWhiteSpace(column.SourceColumn)
                ? [column.SourceColumn]
                : null;

        if (sourceColumns is null || sourceColumns.Count == 0)
        {
            return null;
        }

        var values = new List<string>(sourceColumns.Count);
        foreach (var sourceColumn in sourceColumns)
        {
            var value = TryReadTrimmed(metadataTable, metadataRowIndex, sourceColumn);
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value);
            }
        }

        if (values.Count == 0)
        {
            return null;
        }

        var separator = string.IsNullOrWhiteSpace(column.Separator) ? " " : column.Separator;
        return string.Join(separator, values);
    }

    /// <summary>
    /// Builds a column as long as matchedSourceRows, where slot i holds source row
    /// matchedSourceRows[i]. Double and Int columns keep their type and record missing slots in a
    /// validity bitmap. Any other kind becomes a string column with null for missing slots.
    /// </summary>
    private static TableColumn ProjectMatchedColumn(
        TableColumn source,
        string targetName,
        IReadOnlyList<int> matchedSourceRows)
    {
        switch (source.Kind)
        {
            case TableColumnKind.Double:
            {
                var values = new double[matchedSourceRows.Count];
                // One bit per row, packed into 64-bit words and rounded up. For example, 100 rows
                // need (100 + 63) / 64 = 2 words.
                var validity = new ulong[(matchedSourceRows.Count + sizeof(ulong) * 8 - 1) / (sizeof(ulong) * 8)];
                var validCount = 0;
                for (var index = 0; index < matchedSourceRows.Count; index++)
                {
                    var sourceRow = matchedSourceRows[index];
                    // An unmatched row, or a value TryGetDouble rejects, leaves 0 in the slot with
                    // its validity bit clear.
                    if (sourceRow < 0 || !source.TryGetDouble(sourceRow, out var value))
                    {
                        continue;
                    }

                    values[index] = value;
                    MarkValid(validity, index);
                    validCount++;
                }

                // No bitmap is passed when every slot is valid. This includes an empty feature
                // table, where 0 equals 0.
                return TableColumn.FromDouble(targetName, values, validCount == matchedSourceRows.Count ? null : validity);
            }

            case TableColumnKind.Int:
            {
                var values = new int[matchedSourceRows.Count];
                var validity = new ulong[(matchedSourceRows.Count + sizeof(ulong) * 8 - 1) / (sizeof(ulong) * 8)];
                var validCount = 0;
                for (var index = 0; index < matchedSourceRows.Count; index++)
                {
                    var sourceRow = matchedSourceRows[index];
                    if (sourceRow < 0 || !source.TryGetInt32(sourceRow, out var value))
                    {
                        continue;
                    }

                    values[index] = value;
                    MarkValid(validity, index);
                    validCount++;
                }

                return TableColumn.FromInt(targetName, values, validCount == matchedSourceRows.Count ? null : validity);
            }

            default:
            {
                var values = new string?[matchedSourceRows.Count];
                for (var index = 0; index < matchedSourceRows.Count; index++)
                {
                    var sourceRow = matchedSourceRows[index];
                    if (sourceRow >= 0)
                    {
                        values[index] = source.GetString(sourceRow);
                    }
                }

                return TableColumn.FromString(targetName, values);
            }
        }
    }

    /// <summary>
    /// Sets bit rowIndex % 64 in word rowIndex / 64. For example, row 70 sets bit 6 of word 1.
    /// </summary>
    private static void MarkValid(ulong[] validity, int rowIndex)
    {
        validity[rowIndex >> 6] |= 1UL << (rowIndex & 63);
    }

    /// <summary>
    /// Rows run in parallel only from MinimumParallelJoinRowCount upward.
    /// </summary>
    private static void RunIndependentRows(int rowCount, Action<int> action)
    {
        RunIndependentWork(rowCount, rowCount >= MinimumParallelJoinRowCount, action);
    }

    /// <summary>
    /// Runs serially when parallelism is off, when there is at most one item, or when the machine
    /// has one processor. Otherwise it uses Parallel.For capped at the processor count. Each action
    /// must write only to its own index's outputs.
    /// </summary>
    private static void RunIndependentWork(int workItemCount, bool useParallelism, Action<int> action)
    {
        if (!useParallelism || workItemCount <= 1 || Environment.ProcessorCount <= 1)
        {
            for (var index = 0; index < workItemCount; index++)
            {
                action(index);
            }

            return;
        }

        Parallel.For(
            0,
            workItemCount,
            new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
            action);
    }

    /// <summary>
    /// A blank value or blank transform returns the value as is, so null stays null and whitespace
    /// stays whitespace. The transform name is trimmed and lowercased, and only "remove_dilution"
    /// changes anything; other names pass the value through.
    /// </summary>
    private static string? ApplyTransform(string? value, string? transform)
    {
        if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(transform))
        {
            return value;
        }

        var normalizedTransform = transform.Trim().ToLowerInvariant();
        return normalizedTransform switch
        {
            "remove_dilution" => RemoveDilution(value),
            _ => value,
        };
    }

    /// <summary>
    /// Replaces each dilution token with a space, collapses runs of whitespace, trims, then strips
    /// leading and trailing separator punctuation. For example, "DrugA (10 uM)" becomes "DrugA". A
    /// value that is only a dose, such as "10 uM", ends up as an empty string, not null.
    /// </summary>
    private static string RemoveDilution(string value)
    {
        var cleaned = DilutionTokenRegex.Replace(value, " ");
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ").Trim();
        return cleaned.Trim('-', ',', ';', ':', '/', '\\').Trim();
    }

    /// <summary>
    /// Builds the key as the trimmed, upper-cased plate, then "::", then the normalized well. A
    /// missing or blank plate gives an empty plate part, so that row matches only rows that also
    /// lack a plate value.
    /// </summary>
    private static bool TryBuildKey(
        IReadOnlyDictionary<string, string> row,
        string? plateColumn,
        string wellColumn,
        string? rowColumn,
        string? columnColumn,
        out string key)
    {
        key = string.Empty;
        if (!TryReadAddress(row, wellColumn, rowColumn, columnColumn, out var address))
        {
            return false;
        }

        var plateValue = string.Empty;
        if (!string.IsNullOrWhiteSpace(plateColumn)
            && RowValues.TryGetString(row, plateColumn, out var rawPlate)
            && !string.IsNullOrWhiteSpace(rawPlate))
        {
            plateValue = rawPlate.Trim().ToUpperInvariant();
        }

        key = $"{plateValue}::{address.NormalizedWell}";
        return true;
    }

    /// <summary>
    /// Table counterpart: reads the address and plate by row index from columns resolved once per
    /// table.
    /// </summary>
    private static bool TryBuildKey(
        ResolvedJoinColumns columns,
        int rowIndex,
        out string key)
    {
        key = string.Empty;
        if (!TryReadAddress(
                columns.Well,
                columns.Row,
                columns.Column,
                rowIndex,
                out var address))
        {
            return false;
        }

        // Plate is null when no plate column was requested or the table lacks it, which yields an
        // empty plate part.
        var plateValue = columns.Plate?.GetStringUnchecked(rowIndex);
        var normalizedPlate = string.IsNullOrWhiteSpace(plateValue)
            ? string.Empty
            : plateValue.Trim().ToUpperInvariant();

        key = $"{normalizedPlate}::{address.NormalizedWell}";
        return true;
    }

    /// <summary>
    /// Row and column names default to "Row" and "Column". Any name the table does not contain
    /// resolves to null rather than throwing.
    /// </summary>
    private static ResolvedJoinColumns ResolveJoinColumns(
        AnalysisTable table,
        string? plateColumn,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn)
    {
        var resolvedRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn;
        var resolvedColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn;
        return new ResolvedJoinColumns(
            ResolveColumn(table, plateColumn),
            ResolveColumn(table, wellColumn),
            ResolveColumn(table, resolvedRowColumn),
            ResolveColumn(table, resolvedColumnColumn));
    }

    private static TableColumn? ResolveColumn(AnalysisTable table, string? name)
    {
        return string.IsNullOrWhiteSpace(name) || !table.TryGetColumn(name, out var column)
            ? null
            : column;
    }

    private static bool TryReadMetadataAddress(
        IReadOnlyDictionary<string, string> row,
        MetadataMapping mapping,
        out WellAddress address)
    {
        return TryReadAddress(
            row,
            mapping.MetadataWellColumn,
            mapping.MetadataRowColumn,
            mapping.MetadataColumnColumn,
            out address);
    }

    /// <summary>
    /// Resolves the address columns on every call, without a plate, because this path is used per
    /// row for pseudo-columns.
    /// </summary>
    private static bool TryReadMetadataAddress(
        AnalysisTable table,
        int rowIndex,
        MetadataMapping mapping,
        out WellAddress address)
    {
        var columns = ResolveJoinColumns(
            table,
            null,
            mapping.MetadataWellColumn,
            mapping.MetadataRowColumn,
            mapping.MetadataColumnColumn);
        return TryReadAddress(columns.Well, columns.Row, columns.Column, rowIndex, out address);
    }

    /// <summary>
    /// Tries the well column first. If it is absent or does not parse, it falls back to the
    /// row/column pair, whose names default to "Row" and "Column".
    /// </summary>
    private static bool TryReadAddress(
        IReadOnlyDictionary<string, string> row,
        string wellColumn,
        string? rowColumn,
        string? columnColumn,
        out WellAddress address)
    {
        if (!string.IsNullOrWhiteSpace(wellColumn)
            && RowValues.TryGetString(row, wellColumn, out var rawWell)
            && WellLabelNormalizer.TryParseWell(rawWell, out address))
        {
            return true;
        }

        var resolvedRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn;
        var resolvedColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn;
        if (RowValues.TryGetString(row, resolvedRowColumn, out var rawRow)
            && RowValues.TryGetString(row, resolvedColumnColumn, out var rawColumn)
            && WellLabelNormalizer.TryParseRowColumn(rawRow, rawColumn, out address))
        {
            return true;
        }

        address = default;
        return false;
    }

    /// <summary>
    /// Same order as the dictionary overload: the well value first, then the row and column values
    /// from the same row index.
    /// </summary>
    private static bool TryReadAddress(
        TableColumn? wellColumn,
        TableColumn? rowColumn,
        TableColumn? columnColumn,
        int rowIndex,
        out WellAddress address)
    {
        var rawWell = wellColumn?.GetStringUnchecked(rowIndex);
        if (!string.IsNullOrWhiteSpace(rawWell)
            && WellLabelNormalizer.TryParseWell(rawWell, out address))
        {
            return true;
        }

        var rawRow = rowColumn?.GetStringUnchecked(rowIndex);
        var rawColumn = columnColumn?.GetStringUnchecked(rowIndex);
        if (WellLabelNormalizer.TryParseRowColumn(rawRow, rawColumn, out address))
        {
            return true;
        }

        address = default;
        return false;
    }

    /// <summary>
    /// Returns null for a blank column name, a missing column or a blank value, so callers only
    /// ever see trimmed, non-blank text or null.
    /// </summary>
    private static string? TryReadTrimmed(
        IReadOnlyDictionary<string, string> row,
        string? column)
    {
        if (string.IsNullOrWhiteSpace(column)
            || !RowValues.TryGetString(row, column, out var value)
            || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    private static string? TryReadTrimmed(AnalysisTable table, int rowIndex, string? column)
    {
        if (string.IsNullOrWhiteSpace(column)
            || !table.TryGetString(rowIndex, column, out var value)
            || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// Join columns resolved once per table. Each is null when that column was not requested or is
    /// absent.
    /// </summary>
    private readonly record struct ResolvedJoinColumns(
        TableColumn? Plate,
        TableColumn? Well,
        TableColumn? Row,
        TableColumn? Column);
}
