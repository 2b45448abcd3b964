/*
 * Builds a FeatureTableProfile summarising a feature table: delimiter, columns, inferred column
 * mapping, distinct plates, well labels, normalized wells, fields of view, channel tokens, column
 * groups and warnings. ProfileLoadedTable works from an AnalysisTable already in memory, reading
 * rows as dictionaries keyed by column name. ProfileAsync streams the file itself: it parses the
 * header for delimiter and columns, then reads data lines one at a time. It collects values only
 * from the first sampleRowLimit non-empty lines and can go on counting the rest. Both paths share
 * the private helpers for mapping warnings, column lookup and value extraction, and cap each
 * reported list at a fixed length.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class FeatureTableProfiler
{
    /// <summary>
    /// Used by the ProfileAsync overload that takes no limit; that overload also counts every row.
    /// </summary>
    private const int DefaultSampleRowLimit = 10_000;

    /// <summary>
    /// The delimiter is passed in rather than detected. sampleRowLimit only decides the truncation
    /// warning: with limit 10000, a table of 10000 rows warns and one of 9999 does not, and a limit
    /// of 0 never warns.
    /// </summary>
    public static FeatureTableProfile ProfileLoadedTable(string path, AnalysisTable table, char delimiter, int sampleRowLimit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(table);

        var mapping = FeatureTableSchemaInferer.Infer(table.Columns);
        // A missing file does not throw here; its size is reported as 0 below.
        var file = new FileInfo(path);
        var warnings = BuildMappingWarnings(mapping, table.Columns);
        if (sampleRowLimit > 0 && table.Rows.Count >= sampleRowLimit)
        {
            warnings.Add($"Feature table profiling sampled the first {table.Rows.Count:N0} row(s); exact total row count was deferred.");
        }

        var plates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var wellLabels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedWells = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var fieldsOfView = new SortedSet<int>();
        foreach (var row in table.Rows)
        {
            AddStringValue(row, mapping.PlateColumn, plates);
            // The well column wins. The row/column pair is tried only when the well column is
            // unmapped or blank in this row, so a present but unparsable well label gives no
            // normalized well for that row.
            if (!string.IsNullOrWhiteSpace(mapping.WellColumn) && RowValues.TryGetString(row, mapping.WellColumn, out var wellLabel) && !string.IsNullOrWhiteSpace(wellLabel))
            {
                wellLabels.Add(wellLabel.Trim());
                if (WellLabelNormalizer.TryParseWell(wellLabel, out var parsedWell))
                {
                    normalizedWells.Add(parsedWell.NormalizedWell);
                }
            }
            else if (!string.IsNullOrWhiteSpace(mapping.RowColumn)
                     && !string.IsNullOrWhiteSpace(mapping.ColumnColumn)
                     && RowValues.TryGetString(row, mapping.RowColumn, out var rowLabel)
                     && RowValues.TryGetString(row, mapping.ColumnColumn, out var columnLabel)
                     && WellLabelNormalizer.TryParseRowColumn(rowLabel, columnLabel, out var parsedRowColumn))
            {
                normalizedWells.Add(parsedRowColumn.NormalizedWell);
            }

            // Field values that do not parse as an int are skipped silently.
            if (!string.IsNullOrWhiteSpace(mapping.FieldColumn)
                && RowValues.TryGetString(row, mapping.FieldColumn, out var fieldText)
                && int.TryParse(fieldText, out var fieldIndex))
            {
                fieldsOfView.Add(fieldIndex);
            }
        }

        return new FeatureTableProfile
        {
            Path = path,
            FileSizeBytes = file.Exists ? file.Length : 0,
            Delimiter = delimiter,
            ColumnCount = table.Columns.Count,
            DataRowCount = table.Rows.Count,
            SampledRowCount = table.Rows.Count,
            Columns = table.Columns,
            InferredMapping = mapping,
            PlateIds = plates.Take(50).ToArray(),
            WellLabels = wellLabels.Take(50).ToArray(),
            NormalizedWells = normalizedWells.Take(384).ToArray(),
            FieldsOfView = fieldsOfView.Take(200).ToArray(),
            ChannelTokens = FeatureTableSchemaInferer.FindChannelTokens(table.Columns),
            FeatureGroups = FeatureTableSchemaInferer.GroupColumns(table.Columns),
            Warnings = warnings
        };
    }

    public async Task<FeatureTableProfile> ProfileAsync(string path, int sampleRowLimit = DefaultSampleRowLimit, CancellationToken cancellationToken = default)
    {
        return await ProfileAsync(path, sampleRowLimit, true, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FeatureTableProfile> ProfileAsync(string path, int sampleRowLimit, bool countAllRows, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Zero is allowed and means no line is parsed; see the sampling branch below.
        if (sampleRowLimit < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRowLimit), "Sample row limit must be zero or greater.");
        }

        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("Feature table was not found.", path);
        }

        // This constructor defaults to UTF-8 with byte order mark detection, matching
        // DetectDelimiterAsync.
        using var reader = new StreamReader(path);
        var headerLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (headerLine is null)
        {
            throw new InvalidDataException($"Feature table '{path}' is empty.");
        }

        var delimiter = DelimitedText.DetectDelimiter(headerLine);
        // Header fields go through MakeUniqueColumns before the mapping is inferred, so every
        // index found below refers to this list.
        var columns = DelimitedText.MakeUniqueColumns(DelimitedText.ParseLine(headerLine, delimiter));
        var mapping = FeatureTableSchemaInferer.Infer(columns);
        var warnings = BuildMappingWarnings(mapping, columns);

        // Indexes are resolved once. A role that is unmapped or absent from the header gets -1,
        // which TryGetValue treats as missing for every row.
        var plateIndex = FindColumnIndex(columns, mapping.PlateColumn);
        var wellIndex = FindColumnIndex(columns, mapping.WellColumn);
        var rowIndex = FindColumnIndex(columns, mapping.RowColumn);
        var columnIndex = FindColumnIndex(columns, mapping.ColumnColumn);
        var fieldIndex = FindColumnIndex(columns, mapping.FieldColumn);

        var plateIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var wellLabels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedWells = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var fieldsOfView = new SortedSet<int>();
        // Held as a long because counting can continue well past the sample.
        long rowCount = 0;
        var sampledRowCount = 0;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            // Only zero-length lines are skipped; a line of spaces still counts as a row.
            if (line.Length == 0)
            {
                continue;
            }

            // Once the sample is full, lines are counted without parsing, or reading stops when
            // countAllRows is false. Example: limit 3 and 5 non-empty lines give rowCount 5 and
            // sampled 3 when counting, or rowCount 3 and sampled 3 when not.
            if (sampledRowCount >= sampleRowLimit)
            {
                if (!countAllRows)
                {
                    break;
                }

                rowCount++;
                continue;
            }

            rowCount++;
            sampledRowCount++;
            var values = DelimitedText.ParseLine(line, delimiter);
            AddStringValue(values, plateIndex, plateIds);
            if (TryGetValue(values, wellIndex, out var wellLabel))
            {
                wellLabels.Add(wellLabel);
                if (WellLabelNormalizer.TryParseWell(wellLabel, out var parsedWell))
                {
                    normalizedWells.Add(parsedWell.NormalizedWell);
                }
            }
            else if (TryGetValue(values, rowIndex, out var rowLabel)
                     && TryGetValue(values, columnIndex, out var columnLabel)
                     && WellLabelNormalizer.TryParseRowColumn(rowLabel, columnLabel, out var parsedRowColumn))
            {
                normalizedWells.Add(parsedRowColumn.NormalizedWell);
            }

            if (TryGetValue(values, fieldIndex, out var fieldText)
                && int.TryParse(fieldText, out var fieldValue))
            {
                fieldsOfView.Add(fieldValue);
            }
        }

        // Only the stopped-early path warns, and there rowCount equals sampledRowCount. Example:
        // limit 3 with exactly 3 data lines still warns, since the loop never read past the limit.
        // Limit 0 with countAllRows false always warns.
        if (!countAllRows && rowCount >= sampleRowLimit)
        {
            warnings.Add($"Feature table profiling sampled the first {sampledRowCount:N0} row(s); exact total row count was deferred.");
        }

        return new FeatureTableProfile
        {
            Path = path,
            FileSizeBytes = file.Length,
            Delimiter = delimiter,
            ColumnCount = columns.Count,
            DataRowCount = rowCount,
            SampledRowCount = sampledRowCount,
            Columns = columns,
            InferredMapping = mapping,
            PlateIds = plateIds.Take(50).ToArray(),
            WellLabels = wellLabels.Take(50).ToArray(),
            NormalizedWells = normalizedWells.Take(384).ToArray(),
            FieldsOfView = fieldsOfView.Take(200).ToArray(),
            ChannelTokens = FeatureTableSchemaInferer.FindChannelTokens(columns),
            FeatureGroups = FeatureTableSchemaInferer.GroupColumns(columns),
            Warnings = warnings
        };
    }

    /// <summary>
    /// Warns for the well, nuclear area and nuclear intensity roles, and for an empty marker
    /// intensity list. A role counts as missing both when no name was mapped and when the mapped
    /// name is absent from the columns.
    /// </summary>
    private static List<string> BuildMappingWarnings(FeatureColumnMapping mapping, IReadOnlyList<string> columns)
    {
        var warnings = new List<string>();
        AddMissingWarning(warnings, columns, mapping.WellColumn, "well");
        AddMissingWarning(warnings, columns, mapping.NuclearAreaColumn, "nuclear area");
        AddMissingWarning(warnings, columns, mapping.NuclearIntensityColumn, "nuclear intensity");
        if (mapping.MarkerIntensityColumns.Count == 0)
        {
            warnings.Add("No marker intensity columns were inferred.");
        }

        return warnings;
    }

    private static void AddMissingWarning(ICollection<string> warnings, IReadOnlyList<string> columns, string column, string role)
    {
        if (string.IsNullOrWhiteSpace(column) || FindColumnIndex(columns, column) < 0)
        {
            warnings.Add($"No {role} column was inferred.");
        }
    }

    /// <summary>
    /// An exact ordinal match is tried across all columns before a case-insensitive one. Example:
    /// with columns ["well", "Well"], looking up "Well" returns 1, not 0.
    /// </summary>
    private static int FindColumnIndex(IReadOnlyList<string> columns, string column)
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
    /// Positional variant used by ProfileAsync on parsed lines.
    /// </summary>
    private static void AddStringValue(IReadOnlyList<string> values, int index, ISet<string> target)
    {
        if (TryGetValue(values, index, out var value))
        {
            target.Add(value);
        }
    }

    /// <summary>
    /// Dictionary variant used by ProfileLoadedTable. It trims values and skips blank ones, as
    /// TryGetValue does.
    /// </summary>
    private static void AddStringValue(IReadOnlyDictionary<string, string> row, string column, ISet<string> target)
    {
        if (!string.IsNullOrWhiteSpace(column) && RowValues.TryGetString(row, column, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            target.Add(value.Trim());
        }
    }

    /// <summary>
    /// Returns false for a negative index, an index past the end of a short row, or a blank value.
    /// On false, value is left as an empty string. On true, value is the trimmed field.
    /// </summary>
    private static bool TryGetValue(IReadOnlyList<string> values, int index, out string value)
    {
        value = string.Empty;
        if (index < 0 || index >= values.Count)
        {
            return false;
        }

        value = values[index].Trim();
        return !string.IsNullOrWhiteSpace(value);
    }
}
