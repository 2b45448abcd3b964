/*
 * Checks how rows of a feature table will join to rows of a metadata table on a plate-plus-well
 * key, and reports counts, unmatched and duplicate keys, rows that yield no key, plate-handling
 * warnings and metadata columns that look like controlled vocabularies. Each public Analyze
 * overload validates the mapping and builds JoinStats for both sides, grouping rows by key. It
 * also builds plate warnings and vocabulary candidates, then hands everything to BuildDiagnostics
 * to compare keys. The table overload runs the four builders concurrently, and the dictionary-row
 * overload runs them in sequence. The builders only read their inputs and return new objects, so
 * the two paths differ in how cells are read, not in what is reported.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Holds no instance state: both Analyze methods call only static helpers, so one instance can
/// serve concurrent callers.
/// </summary>
public sealed class MetadataJoinDiagnosticsService
{
    /// <summary>
    /// Consulted only for a side whose mapping names no plate column, to spot a plate column that
    /// is present but unused. FindFirstColumn tries every entry with exact case before any entry
    /// ignoring case.
    /// </summary>
    private static readonly string[] PlateColumnCandidates = ["PlateID", "PLATE ID", "Plate ID", "Plate", "PLATE"];
    /// <summary>
    /// ScoreColumnName stops at the first entry contained in the normalized column name, so an
    /// earlier entry shadows any later entry that contains it. Changing the order changes both the
    /// reason text and, for the entries given 45 points, the score.
    /// </summary>
    private static readonly string[] ControlledVocabularyNameHints =
    [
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
    ];

    /// <summary>
    /// Validates first, then runs the four independent builders concurrently. Each lambda assigns
    /// only its own captured local, and Parallel.Invoke returns only after every action has
    /// finished, so the locals are all set when BuildDiagnostics reads them. If any builder throws,
    /// Parallel.Invoke throws an AggregateException and no result is returned.
    /// </summary>
    public MetadataJoinDiagnostics Analyze(AnalysisTable featureTable, AnalysisTable metadataTable, MetadataMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(featureTable);
        ArgumentNullException.ThrowIfNull(metadataTable);
        ValidateMapping(mapping);

        // The plate joins the key only when both sides map a plate column. Otherwise both sides
        // pass a null plate column, so every key becomes "::" plus the normalized well and the two
        // sides still compare like with like. Mapping a plate on just one side therefore leads to
        // well-only matching, and BuildPlateHandlingDiagnostics warns about that case.
        var hasPlateMapping = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn) && !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);
        var featurePlateColumn = hasPlateMapping ? mapping.FeaturePlateColumn : null;
        var metadataPlateColumn = hasPlateMapping ? mapping.MetadataPlateColumn : null;
        JoinStats? featureStats = null;
        JoinStats? metadataStats = null;
        IReadOnlyList<MetadataPlateHandlingDiagnostic>? plateDiagnostics = null;
        IReadOnlyList<MetadataControlledVocabularyCandidate>? vocabularyCandidates = null;

        // MaxDegreeOfParallelism is kept at 1 or more, and the runtime still decides how many of
        // the four actions actually overlap.
        Parallel.Invoke(
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) },
            () =>
            {
                // The feature side never passes row or column names, so BuildJoinStats falls back
                // to columns literally named "Row" and "Column" when the well cell is blank or
                // does not parse.
                featureStats = BuildJoinStats(
                    featureTable,
                    featurePlateColumn,
                    mapping.FeatureWellColumn,
                    null,
                    null);
            },
            () =>
            {
                metadataStats = BuildJoinStats(
                    metadataTable,
                    metadataPlateColumn,
                    mapping.MetadataWellColumn,
                    mapping.MetadataRowColumn,
                    mapping.MetadataColumnColumn);
            },
            () =>
            {
                plateDiagnostics = BuildPlateHandlingDiagnostics(
                    featureTable,
                    metadataTable,
                    mapping);
            },
            () =>
            {
                vocabularyCandidates = BuildControlledVocabularyCandidates(
                    metadataTable,
                    mapping);
            });

        // The null-forgiving operators rely on Parallel.Invoke having completed every action. Code
        // that lets an action skip its assignment would pass null into BuildDiagnostics.
        return BuildDiagnostics(mapping, featureStats!, metadataStats!, plateDiagnostics!, vocabularyCandidates!);
    }

    /// <summary>
    /// Does the same analysis over dictionary rows, in sequence. The inputs are turned into arrays
    /// once because every builder walks the rows, some of them more than once, and a lazy sequence
    /// would be enumerated again each time.
    /// </summary>
    public MetadataJoinDiagnostics Analyze(
        IEnumerable<IReadOnlyDictionary<string, string>> featureRows,
        IEnumerable<IReadOnlyDictionary<string, string>> metadataRows,
        MetadataMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(featureRows);
        ArgumentNullException.ThrowIfNull(metadataRows);
        ValidateMapping(mapping);

        var featureRowArray = featureRows.ToArray();
        var metadataRowArray = metadataRows.ToArray();
        // Rows may carry different keys, so the column list is the union of keys across all rows.
        // It is used to detect unmapped plate columns and to choose columns for vocabulary
        // scanning.
        var featureColumns = ResolveColumns(featureRowArray);
        var metadataColumns = ResolveColumns(metadataRowArray);

        var hasPlateMapping = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn) && !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);
        var featurePlateColumn = hasPlateMapping ? mapping.FeaturePlateColumn : null;
        var metadataPlateColumn = hasPlateMapping ? mapping.MetadataPlateColumn : null;
        var featureStats = BuildJoinStats(
            featureRowArray,
            featurePlateColumn,
            mapping.FeatureWellColumn,
            null,
            null);
        var metadataStats = BuildJoinStats(
            metadataRowArray,
            metadataPlateColumn,
            mapping.MetadataWellColumn,
            mapping.MetadataRowColumn,
            mapping.MetadataColumnColumn);
        var plateDiagnostics = BuildPlateHandlingDiagnostics(
            featureRowArray,
            metadataRowArray,
            featureColumns,
            metadataColumns,
            mapping);
        var vocabularyCandidates = BuildControlledVocabularyCandidates(
            metadataRowArray,
            metadataColumns,
            mapping);

        return BuildDiagnostics(mapping, featureStats, metadataStats, plateDiagnostics, vocabularyCandidates);
    }

    /// <summary>
    /// The feature side must name a well column. The metadata side must name either a well column
    /// or both a row and a column column. Mapping only one of row or column, with no well column,
    /// throws.
    /// </summary>
    private static void ValidateMapping(MetadataMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        ArgumentException.ThrowIfNullOrWhiteSpace(mapping.FeatureWellColumn);
        if (string.IsNullOrWhiteSpace(mapping.MetadataWellColumn) &&
            (string.IsNullOrWhiteSpace(mapping.MetadataRowColumn) || string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn)))
        {
            throw new ArgumentException("Metadata mapping needs either a well column or row/column columns.", nameof(mapping));
        }
    }

    /// <summary>
    /// Matches feature keys against metadata keys. A matched key adds all of its feature rows to
    /// the matched count, so for a key with 3 feature rows and 2 metadata rows the matched count
    /// grows by 3, and that metadata key is also listed as a duplicate. Rows without a key are
    /// counted separately and never enter the key lists.
    /// </summary>
    private static MetadataJoinDiagnostics BuildDiagnostics(
        MetadataMapping mapping,
        JoinStats featureStats,
        JoinStats metadataStats,
        IReadOnlyList<MetadataPlateHandlingDiagnostic> plateHandlingDiagnostics,
        IReadOnlyList<MetadataControlledVocabularyCandidate> controlledVocabularyCandidates)
    {
        var featureMissing = new List<MetadataJoinKeyDiagnostic>();
        var metadataAbsent = new List<MetadataJoinKeyDiagnostic>();
        var duplicateMetadata = new List<MetadataJoinKeyDiagnostic>();
        var matchedRows = 0;
        var featureMissingRows = 0;
        var metadataAbsentRows = 0;

        foreach (var feature in featureStats.Keys.Values)
        {
            // Both key dictionaries use case-insensitive ordinal comparison, so this lookup
            // ignores case as well, on top of the plate upper-casing done in BuildJoinStats.
            if (metadataStats.Keys.ContainsKey(feature.Key))
            {
                matchedRows += feature.RowIndexes.Count;
                continue;
            }

            var diagnostic = ToDiagnostic(feature);
            featureMissing.Add(diagnostic);
            featureMissingRows += diagnostic.RowCount;
        }

        foreach (var metadata in metadataStats.Keys.Values)
        {
            if (!featureStats.Keys.ContainsKey(metadata.Key))
            {
                var diagnostic = ToDiagnostic(metadata);
                metadataAbsent.Add(diagnostic);
                metadataAbsentRows += diagnostic.RowCount;
            }

            // Duplicate detection runs whether or not the key matches a feature key, so one
            // metadata key can appear both in the absent list and in the duplicate list.
            if (metadata.RowIndexes.Count > 1)
            {
                duplicateMetadata.Add(ToDiagnostic(metadata));
            }
        }

        // Sorting makes the output independent of dictionary enumeration order. Keys in each list
        // come from a case-insensitive dictionary and so never compare equal, so the unstable
        // List.Sort still gives one fixed order.
        featureMissing.Sort(CompareJoinKeyDiagnostics);
        metadataAbsent.Sort(CompareJoinKeyDiagnostics);
        duplicateMetadata.Sort(CompareJoinKeyDiagnostics);

        return new MetadataJoinDiagnostics
        {
            Mapping = mapping,
            FeatureRowCount = featureStats.RowCount,
            MetadataRowCount = metadataStats.RowCount,
            FeatureRowsWithJoinKey = featureStats.RowsWithJoinKey,
            MetadataRowsWithJoinKey = metadataStats.RowsWithJoinKey,
            FeatureRowsWithoutJoinKey = featureStats.InvalidRows.Count,
            MetadataRowsWithoutJoinKey = metadataStats.InvalidRows.Count,
            MatchedFeatureRowCount = matchedRows,
            FeatureRowsMissingMetadataCount = featureMissingRows,
            MetadataRowsAbsentFromFeaturesCount = metadataAbsentRows,
            DuplicateMetadataKeys = duplicateMetadata,
            FeatureKeysMissingMetadata = featureMissing,
            MetadataKeysAbsentFromFeatures = metadataAbsent,
            InvalidFeatureJoinRows = featureStats.InvalidRows,
            InvalidMetadataJoinRows = metadataStats.InvalidRows,
            PlateHandlingDiagnostics = plateHandlingDiagnostics,
            ControlledVocabularyCandidates = controlledVocabularyCandidates
        };
    }

    /// <summary>
    /// Orders key diagnostics by key, ignoring case, using ordinal comparison so the result does
    /// not depend on culture.
    /// </summary>
    private static int CompareJoinKeyDiagnostics(MetadataJoinKeyDiagnostic left, MetadataJoinKeyDiagnostic right)
    {
        return StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key);
    }

    /// <summary>
    /// Walks every table row once. A row whose address cannot be read becomes an invalid-row
    /// diagnostic. Every other row is added to the accumulator for its key, so RowCount always
    /// equals the keyed rows plus the invalid rows. Row indexes are positions in the table.
    /// </summary>
    private static JoinStats BuildJoinStats(
        AnalysisTable table,
        string? plateColumnName,
        string? wellColumnName,
        string? rowColumnName,
        string? columnColumnName)
    {
        var plateColumn = ResolveColumn(table, plateColumnName);
        var wellColumn = ResolveColumn(table, wellColumnName);
        // A missing row or column name defaults to "Row" or "Column". ResolveColumn returns null
        // when that column is absent, and a null column then reads as blank.
        var effectiveRowColumnName = string.IsNullOrWhiteSpace(rowColumnName) ? "Row" : rowColumnName!;
        var effectiveColumnColumnName = string.IsNullOrWhiteSpace(columnColumnName) ? "Column" : columnColumnName!;
        var rowColumn = ResolveColumn(table, effectiveRowColumnName);
        var columnColumn = ResolveColumn(table, effectiveColumnColumnName);
        var rows = new Dictionary<string, JoinKeyAccumulator>(StringComparer.OrdinalIgnoreCase);
        var invalidRows = new List<MetadataJoinRowDiagnostic>();

        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            // The raw plate is trimmed and is null when the plate column is unmapped, missing from
            // the table or blank in this row.
            var rawPlate = ReadTrimmed(plateColumn, rowIndex);
            var rawWell = ReadRawWell(wellColumn, rowColumn, columnColumn, rowIndex);
            // Whether the row is invalid depends only on the address. The reason text reflects
            // whether any raw well text existed, so row "B" with a blank column gives raw "B," and
            // the reason "Could not normalize well value".
            if (!TryReadAddress(wellColumn, rowColumn, columnColumn, rowIndex, out var address))
            {
                invalidRows.Add(new MetadataJoinRowDiagnostic
                {
                    RowIndex = rowIndex,
                    PlateColumn = plateColumnName,
                    WellColumn = wellColumnName ?? string.Empty,
                    RawPlateValue = rawPlate,
                    RawWellValue = rawWell,
                    Reason = string.IsNullOrWhiteSpace(rawWell) ? "Missing well value" : "Could not normalize well value"
                });
                continue;
            }

            // The plate is upper-cased with the invariant culture so that "p1" and "P1" build the
            // same key, for example " p1 " gives "P1::" plus the normalized well. A blank plate
            // gives an empty prefix, so the key starts with "::", and the accumulator stores a
            // null plate.
            var plate = string.IsNullOrWhiteSpace(rawPlate) ? string.Empty : rawPlate.ToUpperInvariant();
            var key = plate + "::" + address.NormalizedWell;
            if (!rows.TryGetValue(key, out var accumulator))
            {
                accumulator = new JoinKeyAccumulator(
                    key,
                    string.IsNullOrWhiteSpace(plate) ? null : plate,
                    address.NormalizedWell);
                rows.Add(key, accumulator);
            }

            // The untrimmed raw values go to the accumulator, which trims them and drops blanks
            // before storing them for display.
            accumulator.Add(rowIndex, rawPlate, rawWell);
        }

        return new JoinStats(table.RowCount, rows, invalidRows);
    }

    /// <summary>
    /// Returns null for a blank name or a name the table does not contain, and every reader below
    /// treats a null column as an empty cell.
    /// </summary>
    private static TableColumn? ResolveColumn(AnalysisTable table, string? columnName)
    {
        return string.IsNullOrWhiteSpace(columnName) || !table.TryGetColumn(columnName, out var column)
            ? null
            : column;
    }

    /// <summary>
    /// Returns null for a missing column, a null cell or a whitespace cell, and otherwise the
    /// trimmed text, so callers can test blankness with a single null check.
    /// </summary>
    private static string? ReadTrimmed(TableColumn? column, int rowIndex)
    {
        var raw = column?.GetStringUnchecked(rowIndex);
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Builds text for diagnostics only, and it is never parsed. A non-blank well cell is returned
    /// as is, untrimmed. Otherwise the row and column texts are joined with a comma, so row "C" and
    /// column "7" give "C,7". Null is returned only when both are blank.
    /// </summary>
    private static string? ReadRawWell(TableColumn? wellColumn, TableColumn? rowColumn, TableColumn? columnColumn, int rowIndex)
    {
        var raw = wellColumn?.GetStringUnchecked(rowIndex);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        var rowText = rowColumn?.GetStringUnchecked(rowIndex);
        var columnText = columnColumn?.GetStringUnchecked(rowIndex);
        return string.IsNullOrWhiteSpace(rowText) && string.IsNullOrWhiteSpace(columnText)
            ? null
            : $"{rowText},{columnText}";
    }

    /// <summary>
    /// Tries the well cell first. If that cell is blank or does not parse, the row and column cells
    /// are tried next, so a malformed well label can still produce an address when row and column
    /// are readable.
    /// </summary>
    private static bool TryReadAddress(TableColumn? wellColumn, TableColumn? rowColumn, TableColumn? columnColumn, int rowIndex, out WellAddress address)
    {
        var wellText = wellColumn?.GetStringUnchecked(rowIndex);
        if (!string.IsNullOrWhiteSpace(wellText) && WellLabelNormalizer.TryParseWell(wellText, out address))
        {
            return true;
        }

        var rowText = rowColumn?.GetStringUnchecked(rowIndex);
        var columnText = columnColumn?.GetStringUnchecked(rowIndex);
        if (WellLabelNormalizer.TryParseRowColumn(rowText, columnText, out address))
        {
            return true;
        }

        address = default;
        return false;
    }

    /// <summary>
    /// Mirrors the table overload for dictionary rows, using the row's position in the array as its
    /// index. Unlike the table overload, it passes row and column names through unchanged, and the
    /// defaults to "Row" and "Column" are applied inside the helpers it calls.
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

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // TryGetTrimmed fails for an unmapped plate, a missing key or a blank value, and every
            // such case becomes a null raw plate and a well-only key.
            var rawPlate = TryGetTrimmed(row, plateColumn, out var plateValue) ? plateValue : null;
            var rawWell = TryGetRawWellValue(row, wellColumn, rowColumn, columnColumn);
            if (!TryReadAddress(row, wellColumn, rowColumn, columnColumn, out var address))
            {
                invalidRows.Add(new MetadataJoinRowDiagnostic
                {
                    RowIndex = i,
                    PlateColumn = plateColumn,
                    WellColumn = wellColumn ?? string.Empty,
                    RawPlateValue = rawPlate,
                    RawWellValue = rawWell,
                    Reason = string.IsNullOrWhiteSpace(rawWell) ? "Missing well value" : "Could not normalize well value"
                });
                continue;
            }

            var plate = string.IsNullOrWhiteSpace(rawPlate) ? string.Empty : rawPlate.ToUpperInvariant();
            var normalizedWell = address.NormalizedWell;
            var key = plate + "::" + normalizedWell;
            if (!keys.TryGetValue(key, out var accumulator))
            {
                accumulator = new JoinKeyAccumulator(key, string.IsNullOrWhiteSpace(plate) ? null : plate, normalizedWell);
                // The key is known to be absent here, so assigning through the indexer has the
                // same effect as Add.
                keys[key] = accumulator;
            }

            accumulator.Add(i, rawPlate, rawWell);
        }

        return new JoinStats(rows.Count, keys, invalidRows);
    }

    /// <summary>
    /// Dictionary counterpart of ReadRawWell: a well value that is present and not blank wins, and
    /// otherwise the row and column values are joined with a comma. It returns null when neither is
    /// present or non-blank.
    /// </summary>
    private static string? TryGetRawWellValue(IReadOnlyDictionary<string, string> row, string? wellColumn, string? rowColumn, string? columnColumn)
    {
        if (!string.IsNullOrWhiteSpace(wellColumn) && RowValues.TryGetString(row, wellColumn, out var wellValue))
        {
            if (!string.IsNullOrWhiteSpace(wellValue))
            {
                return wellValue;
            }
        }

        var effectiveRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn!;
        var effectiveColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn!;
        var rowText = RowValues.TryGetString(row, effectiveRowColumn, out var rowValue) ? rowValue : null;
        var columnText = RowValues.TryGetString(row, effectiveColumnColumn, out var columnValue) ? columnValue : null;
        return string.IsNullOrWhiteSpace(rowText) && string.IsNullOrWhiteSpace(columnText)
            ? null
            : $"{rowText},{columnText}";
    }

    /// <summary>
    /// Dictionary counterpart of the table TryReadAddress. The row/column fallback is tried only
    /// when both keys exist in the row, whereas the table version passes null text to the parser
    /// when a column is missing.
    /// </summary>
    private static bool TryReadAddress(
        IReadOnlyDictionary<string, string> row,
        string? wellColumn,
        string? rowColumn,
        string? columnColumn,
        out WellAddress address)
    {
        if (!string.IsNullOrWhiteSpace(wellColumn) && RowValues.TryGetString(row, wellColumn, out var wellText) && WellLabelNormalizer.TryParseWell(wellText, out address))
        {
            return true;
        }

        var effectiveRowColumn = string.IsNullOrWhiteSpace(rowColumn) ? "Row" : rowColumn!;
        var effectiveColumnColumn = string.IsNullOrWhiteSpace(columnColumn) ? "Column" : columnColumn!;
        if (RowValues.TryGetString(row, effectiveRowColumn, out var rowText) && RowValues.TryGetString(row, effectiveColumnColumn, out var columnText) && WellLabelNormalizer.TryParseRowColumn(rowText, columnText, out address))
        {
            return true;
        }

        address = default;
        return false;
    }

    /// <summary>
    /// Converts an accumulator into its public form. Row indexes keep scan order, which is
    /// ascending, and raw plate and well values are listed in case-insensitive ordinal order.
    /// </summary>
    private static MetadataJoinKeyDiagnostic ToDiagnostic(JoinKeyAccumulator accumulator)
    {
        return new MetadataJoinKeyDiagnostic
        {
            Key = accumulator.Key,
            Plate = accumulator.Plate,
            NormalizedWell = accumulator.NormalizedWell,
            RowCount = accumulator.RowIndexes.Count,
            RowIndexes = [.. accumulator.RowIndexes],
            RawPlateValues = [.. accumulator.RawPlateValues.OrderBy(static item => item, StringComparer.OrdinalIgnoreCase)],
            RawWellValues = [.. accumulator.RawWellValues.OrderBy(static item => item, StringComparer.OrdinalIgnoreCase)]
        };
    }

    /// <summary>
    /// Collects warnings about how plates affect the join. A mismatch warning is raised when
    /// exactly one side maps a plate. For each side that maps a plate, warnings cover missing or
    /// blank plate values. For each side that maps none, it looks for a conventional plate column
    /// that holds several plates.
    /// </summary>
    private static IReadOnlyList<MetadataPlateHandlingDiagnostic> BuildPlateHandlingDiagnostics(
        AnalysisTable featureTable,
        AnalysisTable metadataTable,
        MetadataMapping mapping)
    {
        var diagnostics = new List<MetadataPlateHandlingDiagnostic>();
        var featurePlateConfigured = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn);
        var metadataPlateConfigured = !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);

        if (featurePlateConfigured && !metadataPlateConfigured)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = "FeaturePlateWithoutMetadataPlate",
                Column = mapping.FeaturePlateColumn,
                Message = "Feature keys include a plate column but metadata keys do not; Talbevia will match metadata by well only. Check duplicated wells if this is a multi-plate run.",
                ExamplePlateValues = GetDistinctValues(featureTable, mapping.FeaturePlateColumn, 5),
                ExampleWells = FindWellsWithMultiplePlates(featureTable, mapping.FeatureWellColumn, mapping.FeaturePlateColumn, 5)
            });
        }

        if (!featurePlateConfigured && metadataPlateConfigured)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = "MetadataPlateWithoutFeaturePlate",
                Column = mapping.MetadataPlateColumn,
                Message = "Metadata keys include a plate column but feature keys do not; Talbevia will match metadata by well only. Check duplicated wells if this is a multi-plate run.",
                ExamplePlateValues = GetDistinctValues(metadataTable, mapping.MetadataPlateColumn, 5),
                ExampleWells = FindWellsWithMultiplePlates(metadataTable, mapping.MetadataWellColumn, mapping.MetadataPlateColumn, 5)
            });
        }

        AddConfiguredPlateValueWarnings(diagnostics, featureTable, mapping.FeaturePlateColumn, "Feature");
        AddConfiguredPlateValueWarnings(diagnostics, metadataTable, mapping.MetadataPlateColumn, "Metadata");

        if (!featurePlateConfigured)
        {
            AddUnmappedPlateWarnings(diagnostics, featureTable, mapping.FeatureWellColumn, "Feature");
        }

        if (!metadataPlateConfigured)
        {
            AddUnmappedPlateWarnings(diagnostics, metadataTable, mapping.MetadataWellColumn, "Metadata");
        }

        // Each code can be added at most once, because the Feature and Metadata prefixes differ
        // and the no-values and blank-values checks exclude each other. So the unstable sort still
        // yields a fixed order.
        diagnostics.Sort(static (left, right) => StringComparer.OrdinalIgnoreCase.Compare(left.Code, right.Code));
        return diagnostics;
    }

    /// <summary>
    /// Does nothing when no plate column is mapped. A mapped column that is missing from the table
    /// yields no values, so a non-empty table then gets the no-values warning rather than an error.
    /// An empty table gets no warning.
    /// </summary>
    private static void AddConfiguredPlateValueWarnings(
        ICollection<MetadataPlateHandlingDiagnostic> diagnostics,
        AnalysisTable table,
        string? plateColumn,
        string sourceName)
    {
        if (string.IsNullOrWhiteSpace(plateColumn))
        {
            return;
        }

        var examples = GetDistinctValues(table, plateColumn, 5);
        if (examples.Count == 0 && table.RowCount > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "PlateColumnHasNoValues",
                Column = plateColumn,
                Message = sourceName + " plate mapping is configured, but no non-empty plate values were found."
            });
            return;
        }

        // The table is scanned again for blanks because GetDistinctValues keeps only up to five
        // samples and does not count empties. For example, with 10 rows of which 3 are blank, the
        // message reports 3 blank rows.
        var column = ResolveColumn(table, plateColumn);
        var blankCount = 0;
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (ReadTrimmed(column, rowIndex) is null)
            {
                blankCount++;
            }
        }

        if (blankCount > 0 && examples.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "PlateColumnHasBlankValues",
                Column = plateColumn,
                Message = $"{sourceName} plate mapping has {blankCount} blank row(s); those rows will use well-only keys.",
                ExamplePlateValues = examples
            });
        }
    }

    /// <summary>
    /// Runs only for a side with no mapped plate. It warns when a conventionally named plate column
    /// holds at least two distinct values, and again if some well appears under more than one of
    /// those plates.
    /// </summary>
    private static void AddUnmappedPlateWarnings(
        ICollection<MetadataPlateHandlingDiagnostic> diagnostics,
        AnalysisTable table,
        string? wellColumn,
        string sourceName)
    {
        var plateColumn = FindFirstColumn(table.Columns, PlateColumnCandidates);
        if (string.IsNullOrWhiteSpace(plateColumn))
        {
            return;
        }

        var plateValues = GetDistinctValues(table, plateColumn, 5);
        // Only whether a second distinct value exists matters here, so the five-value cap on
        // samples does not affect the check.
        if (plateValues.Count <= 1)
        {
            return;
        }

        diagnostics.Add(new MetadataPlateHandlingDiagnostic
        {
            Code = sourceName + "PlateColumnNotMapped",
            Column = plateColumn,
            Message = sourceName + " rows contain multiple plate values in '" + plateColumn + "', but the mapping uses well-only keys.",
            ExamplePlateValues = plateValues
        });

        // Uses only the mapped well column. When that side is mapped by row and column alone, the
        // well name is blank, no wells are found and only the not-mapped warning is emitted.
        var duplicateWells = FindWellsWithMultiplePlates(table, wellColumn, plateColumn, 5);
        if (duplicateWells.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "WellOnlyKeysCollapsePlates",
                Column = plateColumn,
                Message = sourceName + " well-only keys collapse the same normalized well across multiple plates.",
                ExamplePlateValues = plateValues,
                ExampleWells = duplicateWells
            });
        }
    }

    /// <summary>
    /// Mirrors the table overload over dictionary rows, using the union of keys to look for
    /// conventional plate columns. It returns a new array sorted by code with OrderBy, which keeps
    /// ties in insertion order.
    /// </summary>
    private static IReadOnlyList<MetadataPlateHandlingDiagnostic> BuildPlateHandlingDiagnostics(
        IReadOnlyList<IReadOnlyDictionary<string, string>> featureRows,
        IReadOnlyList<IReadOnlyDictionary<string, string>> metadataRows,
        IReadOnlyList<string> featureColumns,
        IReadOnlyList<string> metadataColumns,
        MetadataMapping mapping)
    {
        var diagnostics = new List<MetadataPlateHandlingDiagnostic>();
        var featurePlateConfigured = !string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn);
        var metadataPlateConfigured = !string.IsNullOrWhiteSpace(mapping.MetadataPlateColumn);

        if (featurePlateConfigured && !metadataPlateConfigured)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = "FeaturePlateWithoutMetadataPlate",
                Column = mapping.FeaturePlateColumn,
                Message = "Feature keys include a plate column but metadata keys do not; Talbevia will match metadata by well only. Check duplicated wells if this is a multi-plate run.",
                ExamplePlateValues = GetDistinctValues(featureRows, mapping.FeaturePlateColumn, 5),
                ExampleWells = FindWellsWithMultiplePlates(featureRows, mapping.FeatureWellColumn, mapping.FeaturePlateColumn, 5)
            });
        }

        if (!featurePlateConfigured && metadataPlateConfigured)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = "MetadataPlateWithoutFeaturePlate",
                Column = mapping.MetadataPlateColumn,
                Message = "Metadata keys include a plate column but feature keys do not; Talbevia will match metadata by well only. Check duplicated wells if this is a multi-plate run.",
                ExamplePlateValues = GetDistinctValues(metadataRows, mapping.MetadataPlateColumn, 5),
                ExampleWells = FindWellsWithMultiplePlates(metadataRows, mapping.MetadataWellColumn, mapping.MetadataPlateColumn, 5)
            });
        }

        AddConfiguredPlateValueWarnings(diagnostics, featureRows, mapping.FeaturePlateColumn, "Feature");
        AddConfiguredPlateValueWarnings(diagnostics, metadataRows, mapping.MetadataPlateColumn, "Metadata");

        if (!featurePlateConfigured)
        {
            AddUnmappedPlateWarnings(diagnostics, featureRows, featureColumns, mapping.FeatureWellColumn, "Feature");
        }

        if (!metadataPlateConfigured)
        {
            AddUnmappedPlateWarnings(diagnostics, metadataRows, metadataColumns, mapping.MetadataWellColumn, "Metadata");
        }

        return diagnostics.OrderBy(static item => item.Code, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Dictionary version of the configured-plate checks. A row lacking the plate key at all counts
    /// as blank, just like a row with a whitespace value.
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

        var examples = GetDistinctValues(rows, plateColumn, 5);
        if (examples.Count == 0 && rows.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "PlateColumnHasNoValues",
                Column = plateColumn,
                Message = sourceName + " plate mapping is configured, but no non-empty plate values were found."
            });
            return;
        }

        // The lambda runs TryGetTrimmed on every row, so this counts rows whose plate is missing,
        // null or whitespace.
        var blankCount = rows.Count(row => !TryGetTrimmed(row, plateColumn, out _));
        if (blankCount > 0 && examples.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "PlateColumnHasBlankValues",
                Column = plateColumn,
                Message = $"{sourceName} plate mapping has {blankCount} blank row(s); those rows will use well-only keys.",
                ExamplePlateValues = examples
            });
        }
    }

    /// <summary>
    /// Dictionary version of the unmapped-plate checks, reading column names from the union of keys
    /// gathered over all rows.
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

        var plateValues = GetDistinctValues(rows, plateColumn, 5);
        if (plateValues.Count <= 1)
        {
            return;
        }

        diagnostics.Add(new MetadataPlateHandlingDiagnostic
        {
            Code = sourceName + "PlateColumnNotMapped",
            Column = plateColumn,
            Message = sourceName + " rows contain multiple plate values in '" + plateColumn + "', but the mapping uses well-only keys.",
            ExamplePlateValues = plateValues
        });

        var duplicateWells = FindWellsWithMultiplePlates(rows, wellColumn, plateColumn, 5);
        if (duplicateWells.Count > 0)
        {
            diagnostics.Add(new MetadataPlateHandlingDiagnostic
            {
                Code = sourceName + "WellOnlyKeysCollapsePlates",
                Column = plateColumn,
                Message = sourceName + " well-only keys collapse the same normalized well across multiple plates.",
                ExamplePlateValues = plateValues,
                ExampleWells = duplicateWells
            });
        }
    }
    /// <summary>
    /// Scores every metadata column that is not part of the mapped join key. Grouping columns stay
    /// in the scan and earn a bonus there. Each parallel iteration writes only its own slot of the
    /// results array, and the array is read only after Parallel.For returns, so no locking is
    /// needed.
    /// </summary>
    private static IReadOnlyList<MetadataControlledVocabularyCandidate> BuildControlledVocabularyCandidates(
        IReadOnlyList<IReadOnlyDictionary<string, string>> metadataRows,
        IReadOnlyList<string> metadataColumns,
        MetadataMapping mapping)
    {
        var groupingColumns = mapping.GroupingColumns.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only names taken from the mapping are excluded. A column that the join reads only
        // through the "Row" or "Column" default is still scanned like any other.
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
        // Returns early when every column was excluded, which skips setting up the parallel loop.
        if (columnsToScan.Length == 0)
        {
            return [];
        }

        var results = new MetadataControlledVocabularyCandidate?[columnsToScan.Length];
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount)
        };

        Parallel.For(0, columnsToScan.Length, parallelOptions, columnIndex =>
        {
            results[columnIndex] = BuildControlledVocabularyCandidate(
                metadataRows,
                columnsToScan[columnIndex],
                groupingColumns);
        });

        // Null results are columns rejected by the scoring. The rest are ordered by score from
        // highest, ties broken by column name ignoring case, and cut to the first 20.
        return results
            .Where(candidate => candidate is not null)
            .Select(candidate => candidate!)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Column, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
    }

    /// <summary>
    /// Table counterpart of the dictionary version. It scans typed columns directly and compares
    /// each column's Name against the excluded mapping columns.
    /// </summary>
    private static IReadOnlyList<MetadataControlledVocabularyCandidate> BuildControlledVocabularyCandidates(
        AnalysisTable metadataTable,
        MetadataMapping mapping)
    {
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

        var columnsToScan = metadataTable.TableColumns.Where(column => !excludedColumns.Contains(column.Name)).ToArray();
        if (columnsToScan.Length == 0)
        {
            return [];
        }

        var results = new MetadataControlledVocabularyCandidate?[columnsToScan.Length];
        Parallel.For(
            0,
            columnsToScan.Length,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount) },
            columnIndex =>
            {
                results[columnIndex] = BuildControlledVocabularyCandidate(
                    columnsToScan[columnIndex],
                    metadataTable.RowCount,
                    groupingColumns);
            });

        return results
            .Where(candidate => candidate is not null)
            .Select(candidate => candidate!)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Column, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
    }

    /// <summary>
    /// Int and double columns count valid cells and distinct values directly, with no string
    /// conversion. Their total length stays 0, so the long-text penalty never applies to them.
    /// String columns go through AccumulateColumnValue. Examples are built through a delegate, so
    /// only columns that survive scoring pay for sorting.
    /// </summary>
    private static MetadataControlledVocabularyCandidate? BuildControlledVocabularyCandidate(
        TableColumn column,
        int rowCount,
        IReadOnlySet<string> groupingColumns)
    {
        if (column.Kind == TableColumnKind.Int)
        {
            // The initial capacity is capped at 1024, so a very large table does not preallocate a
            // set sized to every row.
            var distinctValues = new HashSet<int>(Math.Min(rowCount, 1024));
            var nonEmptyCount = 0;
            var totalLength = 0L;
            var values = column.IntValues;
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // A cell that is not valid is treated as empty. It lowers coverage and does not
                // count as a distinct value.
                if (!column.IsValidUnchecked(rowIndex))
                {
                    continue;
                }

                nonEmptyCount++;
                distinctValues.Add(values[rowIndex]);
            }

            return BuildControlledVocabularyCandidateResult(
                column.Name,
                rowCount,
                nonEmptyCount,
                distinctValues.Count,
                totalLength,
                groupingColumns,
                () => [.. distinctValues
                    .Order()
                    .Take(8)
                    .Select(static value => value.ToString(System.Globalization.CultureInfo.InvariantCulture))]);
        }

        if (column.Kind == TableColumnKind.Double)
        {
            var distinctValues = new HashSet<double>(Math.Min(rowCount, 1024));
            var nonEmptyCount = 0;
            var totalLength = 0L;
            var values = column.DoubleValues;
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                if (!column.IsValidUnchecked(rowIndex))
                {
                    continue;
                }

                nonEmptyCount++;
                distinctValues.Add(values[rowIndex]);
            }

            return BuildControlledVocabularyCandidateResult(
                column.Name,
                rowCount,
                nonEmptyCount,
                distinctValues.Count,
                totalLength,
                groupingColumns,
                () => [.. distinctValues
                    .Order()
                    .Take(8)
                    .Select(static value => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture))]);
        }

        // Distinct strings are counted ignoring case, so "DMSO" and "dmso" count once and the
        // spelling seen first is kept.
        var stringDistinctValues = new HashSet<string>(Math.Min(rowCount, 1024), StringComparer.OrdinalIgnoreCase);
        var stringNonEmptyCount = 0;
        var stringTotalLength = 0L;
        var stringValues = column.StringValues;
        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            AccumulateColumnValue(
                stringValues[rowIndex],
                stringDistinctValues,
                ref stringNonEmptyCount,
                ref stringTotalLength);
        }

        return BuildControlledVocabularyCandidateResult(
            column.Name,
            rowCount,
            stringNonEmptyCount,
            stringDistinctValues.Count,
            stringTotalLength,
            groupingColumns,
            () => TakeSortedExamples(stringDistinctValues, 8));
    }

    /// <summary>
    /// Fast path: when the first row is an IAnalysisTableRow and its table has this column, cells
    /// are read by column index from that table. A later row backed by another table, or by none,
    /// falls back to a name lookup. Otherwise every row uses RowValues.TryGetString.
    /// </summary>
    private static MetadataControlledVocabularyCandidate? BuildControlledVocabularyCandidate(
        IReadOnlyList<IReadOnlyDictionary<string, string>> metadataRows,
        string column,
        IReadOnlySet<string> groupingColumns)
    {
        var rowCount = metadataRows.Count;
        var distinctValues = new HashSet<string>(Math.Min(rowCount, 1024), StringComparer.OrdinalIgnoreCase);
        var nonEmptyCount = 0;
        var totalLength = 0L;
        if (rowCount > 0 &&
            metadataRows[0] is IAnalysisTableRow firstTableRow &&
            firstTableRow.Table.TryGetColumnIndex(column, out var columnIndex))
        {
            var table = firstTableRow.Table;
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // ReferenceEquals makes sure the cached column index is used only with rows from
                // the same table as the first row.
                var rawValue = metadataRows[rowIndex] is IAnalysisTableRow typedRow &&
                               ReferenceEquals(typedRow.Table, table)
                    ? table.GetString(typedRow.RowIndex, columnIndex)
                    : RowValues.TryGetString(metadataRows[rowIndex], column, out var legacyValue)
                        ? legacyValue
                        : null;
                AccumulateColumnValue(
                    rawValue,
                    distinctValues,
                    ref nonEmptyCount,
                    ref totalLength);
            }
        }
        else
        {
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                // The return value is not checked. Whatever lands in rawValue goes through the
                // same null-and-blank filter as every other value.
                RowValues.TryGetString(metadataRows[rowIndex], column, out var rawValue);
                AccumulateColumnValue(
                    rawValue,
                    distinctValues,
                    ref nonEmptyCount,
                    ref totalLength);
            }
        }

        return BuildControlledVocabularyCandidateResult(
            column,
            rowCount,
            nonEmptyCount,
            distinctValues.Count,
            totalLength,
            groupingColumns,
            () => TakeSortedExamples(distinctValues, 8));
    }

    /// <summary>
    /// Scores one column from its counts, and returns null when the column should not be offered.
    /// For example, "Treatment" with 96 rows, all filled, and 4 distinct values gets 45 for the
    /// name hint, 20 for few values, 20 for a ratio of 0.0417 and 10 for full coverage, so the
    /// score is 95.
    /// </summary>
    private static MetadataControlledVocabularyCandidate? BuildControlledVocabularyCandidateResult(
        string column,
        int rowCount,
        int nonEmptyCount,
        int distinctCount,
        long totalLength,
        IReadOnlySet<string> groupingColumns,
        Func<string[]> buildExamples)
    {
        // An all-empty column is never a candidate. Returning here also keeps the ratio below from
        // dividing by zero.
        if (nonEmptyCount == 0)
        {
            return null;
        }

        // Distinct over non-empty values, so lower means more repetition.
        var distinctRatio = distinctCount / (double)nonEmptyCount;
        var reasons = new List<string>(capacity: 4);
        var score = 0.0;

        var nameScore = ScoreColumnName(column, reasons);
        score += nameScore;

        var isConfiguredGrouping = groupingColumns.Contains(column);
        if (isConfiguredGrouping)
        {
            reasons.Add("configured grouping column");
            score += 35;
        }

        // A column whose non-empty values are all different, such as a per-row identifier, is
        // dropped unless its name has a hint or it is a configured grouping column. Requiring more
        // than one value keeps a single-row column from being dropped here.
        if (distinctCount == nonEmptyCount && nonEmptyCount > 1 && nameScore == 0 && !isConfiguredGrouping)
        {
            return null;
        }

        // The bands use the absolute distinct count: 5 or fewer earns 20, 6 to 20 earns 10, and
        // more earns nothing.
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

        // The ratio bands reward repetition. With 100 values, 50 or fewer distinct earn 20, 51 to
        // 75 distinct earn 8, and more earn nothing.
        if (distinctRatio <= 0.5)
        {
            reasons.Add("repeated labels");
            score += 20;
        }
        else if (distinctRatio <= 0.75)
        {
            score += 8;
        }

        // Coverage adds up to 10 points, in proportion to the share of rows that have a value.
        var coverageRatio = nonEmptyCount / (double)Math.Max(1, rowCount);
        score += coverageRatio * 10;

        // Long free text is penalized: when the average trimmed length is over 80 characters, 20
        // points are taken off.
        if (totalLength > 0 && totalLength / (double)nonEmptyCount > 80)
        {
            score -= 20;
        }

        // Candidates scoring under 20 are rejected. For example, a column with no name hint and 30
        // distinct values among 40 non-empty cells out of 100 rows scores only 8 for the ratio
        // plus 4 for coverage, which is 12.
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
            ExampleValues = buildExamples(),
            Reasons = [.. reasons]
        };
    }
    /// <summary>
    /// Counts one cell. Null and whitespace-only cells are skipped. The rest are trimmed, added to
    /// the length total and added to the set, so the set's comparer decides what counts as
    /// distinct.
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

        // Trimming a span avoids allocating a new string, and the original string is reused when
        // no whitespace was removed.
        var trimmed = raw.AsSpan().Trim();
        if (trimmed.IsEmpty)
        {
            return;
        }

        var value = trimmed.Length == raw.Length ? raw : trimmed.ToString();
        nonEmptyCount++;
        totalLength += value.Length;
        distinctValues.Add(value);
    }

    /// <summary>
    /// Returns up to maximumCount values in case-insensitive ordinal order without sorting the
    /// whole set. A small set is copied and sorted. A large set feeds a bounded sorted list that
    /// drops values too large to fit. With a limit of 3 and values d, b, e, a, c, the list goes
    /// [d], [b,d], [b,d,e], [a,b,d], [a,b,c].
    /// </summary>
    private static string[] TakeSortedExamples(HashSet<string> values, int maximumCount)
    {
        if (values.Count == 0 || maximumCount <= 0)
        {
            return [];
        }

        var comparer = StringComparer.OrdinalIgnoreCase;
        if (values.Count <= maximumCount)
        {
            var copy = new string[values.Count];
            values.CopyTo(copy);
            Array.Sort(copy, comparer);
            return copy;
        }

        var examples = new List<string>(maximumCount);
        foreach (var value in values)
        {
            // Once the list is full, a value that sorts at or after the current last entry could
            // never be kept, so it is skipped without a search.
            if (examples.Count == maximumCount && comparer.Compare(value, examples[^1]) >= 0)
            {
                continue;
            }

            // A non-negative result means an equal value under the same comparer is already
            // present, so the value is skipped to keep entries unique. A negative result is the
            // bitwise complement of the insertion point.
            var insertIndex = examples.BinarySearch(value, comparer);
            if (insertIndex >= 0)
            {
                continue;
            }

            examples.Insert(~insertIndex, value);
            if (examples.Count > maximumCount)
            {
                examples.RemoveAt(maximumCount);
            }
        }

        return [.. examples];
    }
    /// <summary>
    /// Scores a column name from the first hint found in its normalized form. The hints in the
    /// strong group earn 45 and the rest earn 25, and a single reason naming that hint is recorded.
    /// For example, "ML_Class Layout" becomes "mlclasslayout" and earns 45, while "Cell Name"
    /// becomes "cellname", first matches "name" and earns 25.
    /// </summary>
    private static double ScoreColumnName(string column, ICollection<string> reasons)
    {
        var normalized = NormalizeColumnName(column);
        foreach (var hint in ControlledVocabularyNameHints)
        {
            if (!normalized.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            reasons.Add("name hint: " + hint);
            return hint is "mlclasslayout" or "classlayout" or "class" or "condition" or "treatment" or "trcompoundname"
                ? 45
                : 25;
        }

        return 0;
    }

    /// <summary>
    /// Gathers every key seen across all rows, in first-seen order. Keys that differ only in case
    /// collapse to the spelling seen first, so a column missing from early rows is still found.
    /// </summary>
    private static IReadOnlyList<string> ResolveColumns(IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        var columns = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            foreach (var key in row.Keys)
            {
                columns.TryAdd(key, true);
            }
        }

        return columns.Keys;
    }

    /// <summary>
    /// Tries every candidate with exact case before any candidate ignoring case. For columns
    /// "plate" and "Plate ID", the exact pass returns "Plate ID", even though "plate" would have
    /// matched the earlier candidate "Plate" ignoring case.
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
            var insensitive = columns.FirstOrDefault(column => string.Equals(column, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(insensitive))
            {
                return insensitive;
            }
        }

        return null;
    }

    /// <summary>
    /// Scans the whole column even with a small limit, so the values returned are the first few in
    /// case-insensitive sorted order, not the first few met. The spelling seen first wins for
    /// values that differ only in case.
    /// </summary>
    private static IReadOnlyList<string> GetDistinctValues(AnalysisTable table, string? columnName, int limit)
    {
        var column = ResolveColumn(table, columnName);
        if (column is null || limit <= 0)
        {
            return [];
        }

        var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var value = ReadTrimmed(column, rowIndex);
            if (value is not null)
            {
                values.Add(value);
            }
        }

        return TakeFirst(values, limit);
    }

    /// <summary>
    /// For each row with a non-blank plate and a parseable well cell, records that plate under the
    /// well's normalized form. Wells with two or more plates, compared ignoring case, are returned
    /// sorted and cut to the limit. A01 on P1 and p1 is not reported, while A01 on P1 and P2 is.
    /// Only the well column is read, with no row/column fallback.
    /// </summary>
    private static IReadOnlyList<string> FindWellsWithMultiplePlates(AnalysisTable table, string? wellColumnName, string? plateColumnName, int limit)
    {
        var wellColumn = ResolveColumn(table, wellColumnName);
        var plateColumn = ResolveColumn(table, plateColumnName);
        if (wellColumn is null || plateColumn is null || limit <= 0)
        {
            return [];
        }

        var platesByWell = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var plate = ReadTrimmed(plateColumn, rowIndex);
            var wellValue = wellColumn.GetStringUnchecked(rowIndex);
            if (plate is null || !WellLabelNormalizer.TryParseWell(wellValue, out var address))
            {
                continue;
            }

            if (!platesByWell.TryGetValue(address.NormalizedWell, out var plates))
            {
                plates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                platesByWell.Add(address.NormalizedWell, plates);
            }

            plates.Add(plate);
        }

        var duplicateWells = new List<string>();
        foreach (var pair in platesByWell)
        {
            if (pair.Value.Count > 1)
            {
                duplicateWells.Add(pair.Key);
            }
        }

        duplicateWells.Sort(StringComparer.OrdinalIgnoreCase);
        if (duplicateWells.Count > limit)
        {
            duplicateWells.RemoveRange(limit, duplicateWells.Count - limit);
        }

        return duplicateWells;
    }

    /// <summary>
    /// Collects values in enumeration order until the limit is reached. The callers in this class
    /// pass a sorted set and a positive limit.
    /// </summary>
    private static IReadOnlyList<string> TakeFirst(IEnumerable<string> values, int limit)
    {
        var results = new List<string>(Math.Max(0, limit));
        foreach (var value in values)
        {
            if (results.Count == limit)
            {
                break;
            }

            results.Add(value);
        }

        return results;
    }

    /// <summary>
    /// Dictionary counterpart of the table GetDistinctValues. Rows lacking the column or holding
    /// only whitespace are skipped, and values are sorted ignoring case before the limit is
    /// applied.
    /// </summary>
    private static IReadOnlyList<string> GetDistinctValues(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string? column,
        int limit)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return [];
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
    /// Dictionary counterpart of the table FindWellsWithMultiplePlates. A row missing the plate or
    /// well key, or whose well does not parse, is skipped. Wells are keyed by their normalized
    /// form, so differently spelled labels for one well are merged.
    /// </summary>
    private static IReadOnlyList<string> FindWellsWithMultiplePlates(
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows,
        string? wellColumn,
        string? plateColumn,
        int limit)
    {
        var platesByWell = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (!TryGetTrimmed(row, plateColumn, out var plate) ||
                !RowValues.TryGetString(row, wellColumn, out var wellValue) ||
                !WellLabelNormalizer.TryParseWell(wellValue, out var address))
            {
                continue;
            }

            if (!platesByWell.TryGetValue(address.NormalizedWell, out var plates))
            {
                plates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                platesByWell[address.NormalizedWell] = plates;
            }

            plates.Add(plate);
        }

        return platesByWell
            .Where(static item => item.Value.Count > 1)
            .Select(static item => item.Key)
            .OrderBy(static item => item, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .ToArray();
    }

    /// <summary>
    /// On failure the out value is an empty string rather than null, so callers must check the
    /// return value. On success the value is trimmed and not blank.
    /// </summary>
    private static bool TryGetTrimmed(IReadOnlyDictionary<string, string> row, string? column, out string value)
    {
        value = string.Empty;
        if (string.IsNullOrWhiteSpace(column) || !RowValues.TryGetString(row, column, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        value = raw.Trim();
        return true;
    }

    /// <summary>
    /// Keeps only letters and digits and lower-cases them, so "Tr_Compound Name" becomes
    /// "trcompoundname" before hint matching.
    /// </summary>
    private static string NormalizeColumnName(string column)
    {
        return new string(column
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// Every row is either under exactly one key or in InvalidRows, so RowCount equals
    /// RowsWithJoinKey plus the number of invalid rows.
    /// </summary>
    private sealed record JoinStats(
        int RowCount,
        IReadOnlyDictionary<string, JoinKeyAccumulator> Keys,
        IReadOnlyList<MetadataJoinRowDiagnostic> InvalidRows)
    {
        /// <summary>
        /// Computed again on each access by summing the row counts of all keys.
        /// </summary>
        public int RowsWithJoinKey => Keys.Values.Sum(static item => item.RowIndexes.Count);
    }

    /// <summary>
    /// Collects the rows that share one join key. Row indexes are kept in the order added. Raw
    /// plate and well values are trimmed and deduplicated ignoring case, so the diagnostics can
    /// show every spelling that mapped to this key.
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

        public List<int> RowIndexes { get; } = [];

        public SortedSet<string> RawPlateValues { get; } = new(StringComparer.OrdinalIgnoreCase);

        public SortedSet<string> RawWellValues { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every call adds the row index, even when the raw plate or well is blank. Blank raw
        /// values are simply not listed, so a key can have rows but no raw plate values.
        /// </summary>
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
}
