/*
 * Profiles a delimited per-object feature table and reports its schema, inferred column mapping,
 * row counts and capped, sorted, distinct plate IDs, well labels, normalized wells and fields of
 * view. It works either from an already loaded AnalysisTable or by streaming the file line by
 * line. Both paths infer the mapping from the header, start the warning list with
 * BuildMappingWarnings, then scan up to a sample row limit and collect metadata values into
 * case-insensitive sorted sets. The streaming path resolves mapped columns to indexes once and
 * passes each non-empty line to AccumulateProfileLine. ReadSchemaAsync reads only the header line
 * and returns the same delimiter, columns and mapping without scanning any rows.
 */
using System.IO;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Builds a schema profile for large per-object CSV tables without materializing the complete
/// feature matrix.
/// </summary>
public sealed class FeatureTableProfiler
{
    /// <summary>
    /// Used as the default sample size by the two-argument ProfileAsync overload; a limit of zero
    /// or less is treated differently by each path, as noted there.
    /// </summary>
    private const int DefaultSampleRowLimit = 10_000;
    /// <summary>
    /// Caps on how many distinct values each profile list reports. The sets are sorted, so Take
    /// keeps the lowest values in sort order rather than the first ones seen.
    /// </summary>
    private const int MaximumReportedPlateIds = 50;
    private const int MaximumReportedWellLabels = 50;
    private const int MaximumReportedNormalizedWells = 384;
    private const int MaximumReportedFieldsOfView = 200;

    /// <summary>
    /// Builds a schema from the table's own columns and decides whether the row count counts as
    /// exact. For example, a limit of 10,000 on a 25,000-row table defers the exact count and adds
    /// a sampling warning. A limit of 0, or a table with fewer rows than the limit, keeps the count
    /// exact.
    /// </summary>
    public static FeatureTableProfile ProfileLoadedTable(
        string path,
        AnalysisTable table,
        char delimiter,
        int sampleRowLimit)
    {
        var deferExactRows = sampleRowLimit > 0 && table.RowCount >= sampleRowLimit;
        var schema = new FeatureTableSchema
        {
            Delimiter = delimiter,
            Columns = table.Columns,
            InferredMapping = FeatureTableSchemaInferer.Infer(table.Columns)
        };
        return ProfileLoadedTable(path, table, schema, sampleRowLimit, exactRowCount: !deferExactRows);
    }

    /// <summary>
    /// Scans the first sampled rows of a loaded table. DataRowCount is still the table's full
    /// RowCount, and exactRowCount only controls whether the sampling warning is added.
    /// </summary>
    public static FeatureTableProfile ProfileLoadedTable(
        string path,
        AnalysisTable table,
        FeatureTableSchema schema,
        int sampleRowLimit,
        bool exactRowCount)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(schema);

        // The file is used only for its size; a path that no longer exists reports a size of 0
        // instead of throwing.
        var info = new FileInfo(path);
        var mapping = schema.InferredMapping;
        var warnings = BuildMappingWarnings(mapping, schema.Columns);
        // A limit of zero or less scans every loaded row. Otherwise the scan is capped: a limit of
        // 10,000 on 3,500 rows scans 3,500.
        var sampledRows = sampleRowLimit <= 0 ? table.RowCount : Math.Min(table.RowCount, sampleRowLimit);
        if (!exactRowCount)
        {
            warnings.Add($"Feature table profiling sampled the first {sampledRows:N0} row(s); exact total row count was deferred.");
        }

        // Case-insensitive ordinal comparison merges values such as "P1" and "p1" into a single
        // entry, keeping whichever was added first.
        var plateIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var wellLabels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedWells = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var fieldsOfView = new SortedSet<int>();

        // The TryGetColumn results are not checked. An unmapped or absent column is left as null,
        // which TryGetTrimmed and the fieldColumn null check then skip.
        table.TryGetColumn(mapping.PlateColumn, out var plateColumn);
        table.TryGetColumn(mapping.WellColumn, out var wellColumn);
        table.TryGetColumn(mapping.RowColumn, out var rowColumn);
        table.TryGetColumn(mapping.ColumnColumn, out var columnColumn);
        table.TryGetColumn(mapping.FieldColumn, out var fieldColumn);

        for (var row = 0; row < sampledRows; row++)
        {
            if (TryGetTrimmed(plateColumn, row, out var plateText))
            {
                plateIds.Add(plateText);
            }

            // A non-blank well cell takes priority. The row and column pair is tried only when the
            // well cell is blank or missing, so a well label that fails to parse does not fall
            // back to row and column.
            if (TryGetTrimmed(wellColumn, row, out var wellText))
            {
                wellLabels.Add(wellText);
                if (WellLabelNormalizer.TryParseWell(wellText, out var parsedWell))
                {
                    normalizedWells.Add(parsedWell.NormalizedWell);
                }
            }
            else if (TryGetTrimmed(rowColumn, row, out var rowText)
                && TryGetTrimmed(columnColumn, row, out var columnText)
                && WellLabelNormalizer.TryParseRowColumn(rowText, columnText, out var derivedWell))
            {
                normalizedWells.Add(derivedWell.NormalizedWell);
            }

            // A typed integer read is tried first. If that fails, the trimmed text is parsed, so a
            // text cell such as "3" still counts as field 3.
            if (fieldColumn is not null
                && (fieldColumn.TryGetInt32(row, out var fieldValue)
                    || TryGetTrimmed(fieldColumn, row, out var fieldText) && int.TryParse(fieldText, out fieldValue)))
            {
                fieldsOfView.Add(fieldValue);
            }
        }

        return new FeatureTableProfile
        {
            Path = path,
            FileSizeBytes = info.Exists ? info.Length : 0,
            Delimiter = schema.Delimiter,
            ColumnCount = schema.Columns.Count,
            DataRowCount = table.RowCount,
            SampledRowCount = sampledRows,
            Columns = schema.Columns,
            InferredMapping = mapping,
            PlateIds = plateIds.Take(MaximumReportedPlateIds).ToArray(),
            WellLabels = wellLabels.Take(MaximumReportedWellLabels).ToArray(),
            NormalizedWells = normalizedWells.Take(MaximumReportedNormalizedWells).ToArray(),
            FieldsOfView = fieldsOfView.Take(MaximumReportedFieldsOfView).ToArray(),
            ChannelTokens = FeatureTableSchemaInferer.FindChannelTokens(schema.Columns),
            FeatureGroups = FeatureTableSchemaInferer.GroupColumns(schema.Columns),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Reads only the header line, detects the delimiter from it and infers the mapping. No data
    /// rows are read.
    /// </summary>
    public async Task<FeatureTableSchema> ReadSchemaAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Feature table was not found.", path);
        }

        using var reader = new StreamReader(path);
        // A file with no lines at all is rejected as empty rather than returning a schema with no
        // columns.
        var header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Feature table '{path}' is empty.");
        var delimiter = DelimitedText.DetectDelimiter(header);
        var columns = DelimitedText.MakeUniqueColumns(DelimitedText.ParseLine(header, delimiter));
        return new FeatureTableSchema
        {
            Delimiter = delimiter,
            Columns = columns,
            InferredMapping = FeatureTableSchemaInferer.Infer(columns)
        };
    }

    /// <summary>
    /// Convenience overload that always counts every row after the sample.
    /// </summary>
    public async Task<FeatureTableProfile> ProfileAsync(
        string path,
        int sampleRowLimit = DefaultSampleRowLimit,
        CancellationToken cancellationToken = default)
    {
        return await ProfileAsync(path, sampleRowLimit, countAllRows: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the file once. The first sampleRowLimit non-empty lines are profiled; the remaining
    /// lines are either only counted or, when countAllRows is false, not read at all.
    /// </summary>
    public async Task<FeatureTableProfile> ProfileAsync(
        string path,
        int sampleRowLimit,
        bool countAllRows,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Zero is allowed. With a zero limit no row is profiled, and rows are only counted when
        // countAllRows is true.
        if (sampleRowLimit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRowLimit), "Sample row limit must be zero or greater.");
        }

        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("Feature table was not found.", path);
        }

        using var reader = new StreamReader(path);
        var header = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException($"Feature table '{path}' is empty.");
        var delimiter = DelimitedText.DetectDelimiter(header);
        var columns = DelimitedText.MakeUniqueColumns(DelimitedText.ParseLine(header, delimiter));
        var mapping = FeatureTableSchemaInferer.Infer(columns);
        var warnings = BuildMappingWarnings(mapping, columns);

        var plateColumnIndex = FindColumnIndex(columns, mapping.PlateColumn);
        var wellColumnIndex = FindColumnIndex(columns, mapping.WellColumn);
        var rowColumnIndex = FindColumnIndex(columns, mapping.RowColumn);
        var columnColumnIndex = FindColumnIndex(columns, mapping.ColumnColumn);
        var fieldColumnIndex = FindColumnIndex(columns, mapping.FieldColumn);

        var plateIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var wellLabels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedWells = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var fieldsOfView = new SortedSet<int>();
        // Held as a long because a full count of a very large file can exceed the int range used
        // for the sample.
        long dataRows = 0;
        var sampledRows = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            // Only truly empty lines are skipped and left uncounted. A line holding just spaces or
            // delimiters is still counted and profiled.
            if (line.Length == 0)
            {
                continue;
            }

            // Sampled lines increase both counters, so dataRows equals sampledRows until the
            // sample is full.
            if (sampledRows < sampleRowLimit)
            {
                dataRows++;
                sampledRows++;
                AccumulateProfileLine(
                    line,
                    delimiter,
                    plateColumnIndex,
                    wellColumnIndex,
                    rowColumnIndex,
                    columnColumnIndex,
                    fieldColumnIndex,
                    plateIds,
                    wellLabels,
                    normalizedWells,
                    fieldsOfView);
                continue;
            }

            // Without a full count, the first non-empty line after the sample stops reading.
            // DataRowCount then equals the sample size.
            if (!countAllRows)
            {
                break;
            }

            dataRows++;
        }

        if (!countAllRows && dataRows >= sampleRowLimit)
        {
            warnings.Add($"Feature table profiling sampled the first {sampledRows:N0} row(s); exact total row count was deferred.");
        }

        return new FeatureTableProfile
        {
            Path = path,
            FileSizeBytes = info.Length,
            Delimiter = delimiter,
            ColumnCount = columns.Count,
            DataRowCount = dataRows,
            SampledRowCount = sampledRows,
            Columns = columns,
            InferredMapping = mapping,
            PlateIds = plateIds.Take(MaximumReportedPlateIds).ToArray(),
            WellLabels = wellLabels.Take(MaximumReportedWellLabels).ToArray(),
            NormalizedWells = normalizedWells.Take(MaximumReportedNormalizedWells).ToArray(),
            FieldsOfView = fieldsOfView.Take(MaximumReportedFieldsOfView).ToArray(),
            ChannelTokens = FeatureTableSchemaInferer.FindChannelTokens(columns),
            FeatureGroups = FeatureTableSchemaInferer.GroupColumns(columns),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Warns only about the well, segmented-mask area and intensity columns and an empty marker
    /// list. Plate, row, column and field columns are optional and produce no warning.
    /// </summary>
    private static List<string> BuildMappingWarnings(FeatureColumnMapping mapping, IReadOnlyList<string> columns)
    {
        var warnings = new List<string>();
        AddMissingWarning(warnings, columns, mapping.WellColumn, "well");
        AddMissingWarning(warnings, columns, mapping.NuclearAreaColumn, "segmented-mask area");
        AddMissingWarning(warnings, columns, mapping.NuclearIntensityColumn, "segmented-mask intensity");
        if (mapping.MarkerIntensityColumns.Count == 0)
        {
            warnings.Add("No marker intensity columns were inferred.");
        }

        return warnings;
    }

    private static void AddMissingWarning(
        ICollection<string> warnings,
        IReadOnlyList<string> columns,
        string? column,
        string role)
    {
        // A mapping that is blank, or that names a column not found in the header even
        // case-insensitively, counts as missing.
        if (string.IsNullOrWhiteSpace(column) || FindColumnIndex(columns, column) < 0)
        {
            warnings.Add($"No {role} column was inferred.");
        }
    }

    /// <summary>
    /// Returns -1 for a blank name. An exact ordinal match is preferred over a case-insensitive
    /// one: with columns "WELL" and "Well", looking up "Well" returns 1, not 0.
    /// </summary>
    private static int FindColumnIndex(IReadOnlyList<string> columns, string? column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return -1;
        }

        for (var index = 0; index < columns.Count; index++)
        {
            if (string.Equals(columns[index], column, StringComparison.Ordinal))
            {
                return index;
            }
        }

        for (var index = 0; index < columns.Count; index++)
        {
            if (string.Equals(columns[index], column, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Splits one raw line and adds its metadata cells to the shared sets. An index of -1 means
    /// that role is unmapped and never matches a cell.
    /// </summary>
    private static void AccumulateProfileLine(
        string line,
        char delimiter,
        int plateColumnIndex,
        int wellColumnIndex,
        int rowColumnIndex,
        int columnColumnIndex,
        int fieldColumnIndex,
        ISet<string> plateIds,
        ISet<string> wellLabels,
        ISet<string> normalizedWells,
        ISet<int> fieldsOfView)
    {
        // Profiling only needs metadata columns. The common unquoted row therefore stays
        // span-based, avoiding a heap allocation for every column in the high-dimensional
        // feature table. Quoted rows use the full line parser so embedded delimiters
        // are handled.
        if (line.Contains('"'))
        {
            // Values from the full parser are trimmed by TryGetValue, and blank cells are ignored,
            // the same as on the span path.
            var quotedValues = DelimitedText.ParseLine(line, delimiter);
            AddStringValue(quotedValues, plateColumnIndex, plateIds);
            if (TryGetValue(quotedValues, wellColumnIndex, out var quotedWellText))
            {
                wellLabels.Add(quotedWellText);
                AddNormalizedWell(quotedWellText, normalizedWells);
            }
            else if (TryGetValue(quotedValues, rowColumnIndex, out var quotedRowText)
                && TryGetValue(quotedValues, columnColumnIndex, out var quotedColumnText)
                && WellLabelNormalizer.TryParseRowColumn(quotedRowText, quotedColumnText, out var quotedWell))
            {
                normalizedWells.Add(quotedWell.NormalizedWell);
            }

            // Unlike the loaded-table path, there is no typed read here; the field value must
            // parse as an int from its text.
            if (TryGetValue(quotedValues, fieldColumnIndex, out var quotedFieldText) && int.TryParse(quotedFieldText, out var quotedFieldValue))
            {
                fieldsOfView.Add(quotedFieldValue);
            }

            return;
        }

        string? rowTextForWell = null;
        string? columnTextForWell = null;
        var wellSeen = false;
        // Splitting stops after the rightmost mapped column. For example, with plate at 0, well at
        // 2 and field at 5, a 2,000-column line is scanned only through column 5. If every index
        // is -1, the loop does not run.
        var lastMappedColumnIndex = Math.Max(
            Math.Max(plateColumnIndex, wellColumnIndex),
            Math.Max(Math.Max(rowColumnIndex, columnColumnIndex), fieldColumnIndex));
        ReadOnlySpan<char> lineSpan = line.AsSpan();
        var currentIndex = 0;
        var start = 0;
        // Allowing start to equal the length lets a trailing delimiter produce one final empty
        // cell. The loop otherwise ends through the break when no delimiter remains.
        while (currentIndex <= lastMappedColumnIndex && start <= lineSpan.Length)
        {
            var slice = lineSpan[start..];
            var delimiterOffset = slice.IndexOf(delimiter);
            // Cells are trimmed before use. An empty result adds nothing and leaves the row and
            // column captures null.
            var value = (delimiterOffset < 0 ? slice : slice[..delimiterOffset]).Trim();
            if (!value.IsEmpty)
            {
                AddSpanValue(value, currentIndex, plateColumnIndex, plateIds);
                // Row and column texts are only captured here, because both are needed together
                // after the loop before a well can be derived.
                AddSpanValue(value, currentIndex, rowColumnIndex, ref rowTextForWell);
                AddSpanValue(value, currentIndex, columnColumnIndex, ref columnTextForWell);
                if (currentIndex == wellColumnIndex)
                {
                    wellLabels.Add(value.ToString());
                    AddNormalizedWell(value, normalizedWells);
                    wellSeen = true;
                }

                if (currentIndex == fieldColumnIndex && int.TryParse(value, out var fieldValue))
                {
                    fieldsOfView.Add(fieldValue);
                }
            }

            // No delimiter remains, so this was the last cell on the line.
            if (delimiterOffset < 0)
            {
                break;
            }

            currentIndex++;
            // Moves past the delimiter. For "A,B", the offset is 1 and the next cell starts at 2.
            start += delimiterOffset + 1;
        }

        // Mirrors the loaded-table rule: a derived row and column well is added only when no
        // non-empty well cell was seen.
        if (!wellSeen
            && rowTextForWell is not null
            && columnTextForWell is not null
            && WellLabelNormalizer.TryParseRowColumn(rowTextForWell, columnTextForWell, out var rowColumnWell))
        {
            normalizedWells.Add(rowColumnWell.NormalizedWell);
        }
    }

    private static void AddStringValue(
        IReadOnlyList<string> values,
        int index,
        ISet<string> target)
    {
        if (TryGetValue(values, index, out var value))
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Tries an allocation-free normalization into a 32-character stack buffer first. Only if that
    /// fails does it allocate a string for the slower TryParseWell.
    /// </summary>
    private static void AddNormalizedWell(ReadOnlySpan<char> value, ISet<string> normalizedWells)
    {
        Span<char> normalizedBuffer = stackalloc char[32];
        if (WellLabelNormalizer.TryNormalizeWellLabel(value, normalizedBuffer, out var length, 2))
        {
            normalizedWells.Add(normalizedBuffer[..length].ToString());
            return;
        }

        if (WellLabelNormalizer.TryParseWell(value.ToString(), out var metadataWell))
        {
            normalizedWells.Add(metadataWell.NormalizedWell);
        }
    }

    /// <summary>
    /// Null and whitespace-only cells report false and leave value empty, so callers never add
    /// blank entries.
    /// </summary>
    private static bool TryGetTrimmed(TableColumn? column, int rowIndex, out string value)
    {
        value = string.Empty;
        if (column is null)
        {
            return false;
        }

        var raw = column.GetString(rowIndex);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        value = raw.Trim();
        return true;
    }

    /// <summary>
    /// Out-of-range indexes, including the -1 used for unmapped columns, and whitespace-only cells
    /// report false.
    /// </summary>
    private static bool TryGetValue(
        IReadOnlyList<string> values,
        int index,
        out string value)
    {
        value = string.Empty;
        if (index < 0 || index >= values.Count)
        {
            return false;
        }

        value = values[index].Trim();
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Allocates a string only when the cell is the target column, keeping unrelated cells on the
    /// span path allocation-free.
    /// </summary>
    private static void AddSpanValue(
        ReadOnlySpan<char> value,
        int currentIndex,
        int targetIndex,
        ISet<string> target)
    {
        if (currentIndex == targetIndex)
        {
            target.Add(value.ToString());
        }
    }

    /// <summary>
    /// Overwrites the captured text with the cell's value when the indexes match, leaving it
    /// unchanged otherwise.
    /// </summary>
    private static void AddSpanValue(
        ReadOnlySpan<char> value,
        int currentIndex,
        int targetIndex,
        ref string? target)
    {
        if (currentIndex == targetIndex)
        {
            target = value.ToString();
        }
    }
}
