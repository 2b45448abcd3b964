/*
 * Reads a metadata file into an AnalysisTable. Files ending in .xlsx go through a workbook reader,
 * and every other file is read as delimited text. Both readers gather raw rows and score up to the
 * first 50 of them to pick the header row. A row scores well when it holds plate, well, row/column
 * or class-like names. Header values pass through DelimitedText.MakeUniqueColumns to form the
 * column list. Only rows after the header that have at least one non-blank cell are kept, with
 * values trimmed and blanks stored as null. The workbook reader opens the zip package directly,
 * resolving shared strings and the first visible worksheet through the workbook relationships.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Loads class-layout, flat-table, and tabular XLSX metadata into a normalized analysis table.
/// </summary>
public sealed class MetadataLoader
{
    /// <summary>
    /// Pairs the delimiter detected for one line with that line split by it, so the header line's
    /// own delimiter can be reused for every data line.
    /// </summary>
    private readonly record struct DelimitedPreviewRow(char Delimiter, IReadOnlyList<string> Values);

    /// <summary>
    /// Loads metadata from a supported delimited text file or XLSX workbook.
    /// </summary>
    /// <param name="path">The path to the metadata file.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    /// <returns>The normalized metadata table.</returns>
    public async Task<AnalysisTable> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();

        // The extension test ignores case, so "Plate.XLSX" is read as a workbook, while .csv,
        // .tsv, .txt or no extension all take the delimited path.
        return string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase)
            ? await LoadXlsxAsync(path, cancellationToken).ConfigureAwait(false)
            : await LoadDelimitedAsync(path, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<AnalysisTable> LoadDelimitedAsync(string path, CancellationToken cancellationToken)
    {
        var lines = new List<string>();
        await using (var stream = File.OpenRead(path))
        using (var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true))
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line == null)
                {
                    break;
                }

                // Whitespace-only lines are dropped here, so the header index chosen later counts
                // non-blank lines only.
                if (!string.IsNullOrWhiteSpace(line))
                {
                    lines.Add(line);
                }
            }
        }

        if (lines.Count == 0)
        {
            throw new InvalidDataException($"Metadata table '{path}' is empty.");
        }

        // Only the first 50 lines are split for the preview, matching the 50-row cap in
        // ResolveHeaderRowIndex; each line detects its own delimiter.
        var delimitedPreviewRows = lines
            .Take(50)
            .Select(line =>
            {
                var delimiter = DelimitedText.DetectDelimiter(line);
                return new DelimitedPreviewRow(delimiter, DelimitedText.ParseLine(line, delimiter));
            })
            .ToArray();
        var headerRowIndex = ResolveHeaderRowIndex(delimitedPreviewRows
            .Select(row => row.Values)
            .ToArray());
        // Data lines are all split with the header's delimiter, not their own, so column positions
        // stay consistent with the header.
        var dataDelimiter = delimitedPreviewRows[headerRowIndex].Delimiter;
        var delimitedColumns = DelimitedText.MakeUniqueColumns(delimitedPreviewRows[headerRowIndex].Values);

        // Capacity assumes every line after the header becomes a full row; all-blank rows are
        // trimmed back out below.
        var parsedCellValues = new List<string>(Math.Max(0, (lines.Count - headerRowIndex - 1) * delimitedColumns.Count));
        var dataRowCount = 0;
        foreach (var line in lines.Skip(headerRowIndex + 1))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var values = DelimitedText.ParseLine(line, dataDelimiter);
            var hasData = false;

            // Each row is fitted to the header width: short lines are padded and extra values are
            // ignored, e.g. with three columns the line "A1,x" yields "A1", "x", null.
            for (var columnIndex = 0; columnIndex < delimitedColumns.Count; columnIndex++)
            {
                var rawValue = columnIndex < values.Count ? values[columnIndex] : string.Empty;
                hasData |= !string.IsNullOrWhiteSpace(rawValue);
                parsedCellValues.Add(string.IsNullOrWhiteSpace(rawValue) ? null : rawValue.Trim());
            }

            if (!hasData)
            {
                // Cells are appended before the row is known to hold data, so an all-blank row's
                // cells are removed from the tail to keep exactly one column-count block per kept
                // row.
                parsedCellValues.RemoveRange(parsedCellValues.Count - delimitedColumns.Count, delimitedColumns.Count);
                continue;
            }

            dataRowCount++;
        }

        // The flat array is row-major, holding dataRowCount times the column count values.
        return AnalysisTable.FromCells(delimitedColumns, parsedCellValues.ToArray(), dataRowCount);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; the archive and worksheet stream are
    /// disposed before the result is returned.
    /// </summary>
    private static Task<AnalysisTable> LoadXlsxAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var archive = ZipFile.OpenRead(path);
        var sharedStrings = LoadSharedStrings(archive);
        var worksheetEntry = ResolveFirstWorksheetEntry(archive)
            ?? throw new InvalidDataException($"Workbook '{path}' does not contain a worksheet.");
        using var worksheetStream = worksheetEntry.Open();
        var document = XDocument.Load(worksheetStream);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var rowValues = new List<Dictionary<int, string>>();
        foreach (var rowElement in document.Descendants(ns + "row"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var values = new Dictionary<int, string>();
            foreach (var cell in rowElement.Elements(ns + "c"))
            {
                // Column letters from the "r" reference give the index; without a parsable
                // reference the cell takes the count of cells already seen in the row, and a later
                // cell with the same index replaces the earlier value.
                var columnIndex = TryParseColumnIndex((string?)cell.Attribute("r"), out var parsedIndex) ? parsedIndex : values.Count;
                values[columnIndex] = ReadCellValue(cell, ns, sharedStrings);
            }

            // Rows with no cell elements are skipped, but rows whose cells are all empty stay in
            // the list and can still be scored as headers.
            if (values.Count > 0)
            {
                rowValues.Add(values);
            }
        }

        if (rowValues.Count == 0)
        {
            throw new InvalidDataException($"Workbook '{path}' does not contain tabular data.");
        }

        var headerRowIndex = ResolveHeaderRowIndex(rowValues);
        var dataRows = rowValues.Skip(headerRowIndex + 1).ToArray();
        var headerRow = rowValues[headerRowIndex];

        // Both terms are the highest zero-based index rather than a count, hence the + 1 below;
        // header cells in A to C plus a data cell in E give five columns, with D and E named from
        // empty strings.
        var columnCount = Math.Max(
            headerRow.Keys.DefaultIfEmpty(0).Max(),
            dataRows.SelectMany(row => row.Keys).DefaultIfEmpty(0).Max());
        var columns = DelimitedText.MakeUniqueColumns(Enumerable.Range(0, columnCount + 1)
            .Select(index => headerRow.TryGetValue(index, out var header) ? header ?? string.Empty : string.Empty)
            .ToArray());

        var normalizedRows = new List<IReadOnlyDictionary<string, string?>>();
        foreach (var sourceRow in dataRows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalizedRow = new Dictionary<string, string?>(StringComparer.Ordinal);
            var hasData = false;
            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                // Missing cells leave value null, which then stays null like a blank cell.
                sourceRow.TryGetValue(columnIndex, out var value);
                value = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                normalizedRow[columns[columnIndex]] = value;
                hasData |= !string.IsNullOrWhiteSpace(value);
            }

            if (hasData)
            {
                normalizedRows.Add(normalizedRow);
            }
        }

        return Task.FromResult(new AnalysisTable(columns, normalizedRows));
    }

    private static int ResolveHeaderRowIndex(IReadOnlyList<Dictionary<int, string>> rowValues)
    {
        return ResolveHeaderRowIndex(rowValues
            .Select(row => row.Values.ToArray())
            .ToArray());
    }

    /// <summary>
    /// Strict greater-than keeps the earliest of tied rows, and when no row scores above zero the
    /// first row is used; for example "Plate, Well, Class" scores 3 + 10 + 40 + 10 = 63.
    /// </summary>
    private static int ResolveHeaderRowIndex(IReadOnlyList<IReadOnlyList<string>> rowValues)
    {
        var bestIndex = 0;
        // Starting at int.MinValue means an all-blank row, which scores int.MinValue, never
        // displaces the initial index 0.
        var bestScore = int.MinValue;
        var candidateCount = Math.Min(rowValues.Count, 50);
        for (var index = 0; index < candidateCount; index++)
        {
            var score = ScoreHeaderRow(rowValues[index]);
            if (score > bestScore)
            {
                bestIndex = index;
                bestScore = score;
            }
        }

        return bestScore > 0 ? bestIndex : 0;
    }

    private static int ScoreHeaderRow(IReadOnlyDictionary<int, string> row)
    {
        return ScoreHeaderValues(row.Values);
    }

    private static int ScoreHeaderRow(IReadOnlyList<string> row)
    {
        return ScoreHeaderValues(row);
    }

    private static int ScoreHeaderValues(IEnumerable<string> row)
    {
        var values = row
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .ToArray();
        if (values.Length == 0)
        {
            return int.MinValue;
        }

        // The base score is the number of non-blank values, capped at 8 so a wide row of data
        // cannot outscore a row with recognised header names.
        var score = Math.Min(values.Length, 8);
        var hasPlate = values.Any(IsPlateHeader);
        var hasWell = values.Any(IsWellHeader);
        var hasRow = values.Any(IsRowHeader);
        var hasColumn = values.Any(IsColumnHeader);
        var hasClassLike = values.Any(IsClassHeader);

        if (hasPlate)
        {
            score += 10;
        }

        if (hasWell)
        {
            score += 40;
        }

        // The row/column bonus needs both names present; a row header alone adds nothing.
        if (hasRow && hasColumn)
        {
            score += 30;
        }

        if (hasClassLike)
        {
            score += 10;
        }

        // A lone value is penalised, so a single title cell such as "Experiment 1" scores 1 - 8 =
        // -7, while a lone "Well" still scores 1 + 40 - 8 = 33.
        if (values.Length == 1)
        {
            score -= 8;
        }

        return score;
    }

    private static bool IsPlateHeader(string value)
    {
        var normalized = NormalizeHeaderKey(value);
        return normalized is "plate" or "plateid" or "plateindex";
    }

    private static bool IsWellHeader(string value)
    {
        var normalized = NormalizeHeaderKey(value);
        return normalized is "well" or "welllabel" or "wellproper" or "wellid";
    }

    private static bool IsRowHeader(string value)
    {
        var normalized = NormalizeHeaderKey(value);
        return normalized is "row" or "platerow" or "wellrow" or "rownumber";
    }

    private static bool IsColumnHeader(string value)
    {
        var normalized = NormalizeHeaderKey(value);
        return normalized is "column" or "col" or "platecolumn" or "wellcolumn" or "columnnumber";
    }

    private static bool IsClassHeader(string value)
    {
        var normalized = NormalizeHeaderKey(value);
        return normalized is "mlclasslayout" or "mlclasscomplete" or "classlayout" or "name" or "class" or "group" or "stage" or "condition" or "treatment" or "trcompoundname";
    }

    /// <summary>
    /// Drops every character that is not a letter or digit and lowercases the rest, so "Plate ID",
    /// "plate_id" and "PLATEID" all compare as "plateid".
    /// </summary>
    private static string NormalizeHeaderKey(string value)
    {
        return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    /// <summary>
    /// Each si item joins all of its t descendants, so rich-text runs form one string; with no
    /// shared-strings part the list is empty and "s" cells fall back to their raw index text.
    /// </summary>
    private static IReadOnlyList<string> LoadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            return [];
        }

        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        return document
            .Descendants(ns + "si")
            .Select(item => string.Concat(item.Descendants(ns + "t").Select(text => text.Value)))
            .ToArray();
    }

    /// <summary>
    /// Picks the first sheet in workbook order that is not marked hidden, or else the first sheet.
    /// It falls back to xl/worksheets/sheet1.xml when the workbook or relationships part, the
    /// sheet's relationship id or its target is missing.
    /// </summary>
    private static ZipArchiveEntry? ResolveFirstWorksheetEntry(ZipArchive archive)
    {
        var workbookEntry = archive.GetEntry("xl/workbook.xml");
        var workbookRelsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
        if (workbookEntry is null || workbookRelsEntry is null)
        {
            return archive.GetEntry("xl/worksheets/sheet1.xml");
        }

        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        XNamespace relsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        XNamespace pkgRels = "http://schemas.openxmlformats.org/package/2006/relationships";

        using var workbookStream = workbookEntry.Open();
        using var relsStream = workbookRelsEntry.Open();
        var workbook = XDocument.Load(workbookStream);
        var workbookRels = XDocument.Load(relsStream);

        var firstSheet = workbook
            .Descendants(main + "sheet")
            .FirstOrDefault(sheet => !string.Equals((string?)sheet.Attribute("state"), "hidden", StringComparison.OrdinalIgnoreCase))
            ?? workbook.Descendants(main + "sheet").FirstOrDefault();
        var relationshipId = firstSheet?.Attribute(relsNs + "id")?.Value;
        if (string.IsNullOrWhiteSpace(relationshipId))
        {
            return archive.GetEntry("xl/worksheets/sheet1.xml");
        }

        var target = workbookRels
            .Descendants(pkgRels + "Relationship")
            .FirstOrDefault(rel => string.Equals((string?)rel.Attribute("Id"), relationshipId, StringComparison.Ordinal))
            ?.Attribute("Target")
            ?.Value;
        if (string.IsNullOrWhiteSpace(target))
        {
            return archive.GetEntry("xl/worksheets/sheet1.xml");
        }

        // Targets are resolved against "xl/" unless they start with "/", so
        // "worksheets/sheet2.xml" and "/xl/worksheets/sheet2.xml" both become
        // "xl/worksheets/sheet2.xml".
        var entryPath = target.StartsWith("/", StringComparison.Ordinal)
            ? target.TrimStart('/')
            : "xl/" + target;

        entryPath = entryPath.Replace('\\', '/');
        return archive.GetEntry(entryPath);
    }

    private static string? ReadCellValue(XElement cell, XNamespace ns, IReadOnlyList<string> sharedStrings)
    {
        var type = (string?)cell.Attribute("t");
        // Inline strings keep their text in t elements rather than in v, so they are read before
        // the v lookup.
        if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
        {
            return string.Concat(cell.Descendants(ns + "t").Select(text => text.Value));
        }

        var valueElement = cell.Element(ns + "v");
        var value = valueElement?.Value;
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        // A shared-string index that is non-numeric or out of range falls through to the raw v
        // text, as do numbers, booleans and other cell types, which are returned unformatted.
        if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sharedIndex)
            && sharedIndex >= 0
            && sharedIndex < sharedStrings.Count)
        {
            return sharedStrings[sharedIndex];
        }

        return value;
    }

    private static bool TryParseColumnIndex(string? cellReference, out int columnIndex)
    {
        columnIndex = 0;
        if (string.IsNullOrWhiteSpace(cellReference))
        {
            return false;
        }

        var value = 0;
        foreach (var character in cellReference)
        {
            if (!char.IsLetter(character))
            {
                break;
            }

            // Letters are read as base-26 digits with A = 1, stopping at the first non-letter:
            // "AB12" gives 1 * 26 + 2 = 28, stored as index 27.
            value = value * 26 + (char.ToUpperInvariant(character) - 'A' + 1);
        }

        // A reference with no leading letters yields 0 and is reported as unparsable, so the
        // caller uses its position fallback.
        if (value == 0)
        {
            return false;
        }

        columnIndex = value - 1;
        return true;
    }
}
