using System.Text;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Writes an analysis table as comma-separated text with a header row, in the form
/// <see cref="FeatureTableLoader"/> reads back.
/// </summary>
public sealed class AnalysisTableCsvExporter
{
    public async Task ExportAsync(AnalysisTable table, string path)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        await using var writer = new StreamWriter(fullPath, false, new UTF8Encoding(false));
        await writer.WriteLineAsync(string.Join(",", table.Columns.Select(Csv))).ConfigureAwait(false);
        var line = new StringBuilder();
        for (var row = 0; row < table.RowCount; row++)
        {
            line.Clear();
            for (var column = 0; column < table.ColumnCount; column++)
            {
                if (column > 0) line.Append(',');
                // Numbers come back in invariant round-trip form; a missing cell stays empty.
                line.Append(Csv(table.GetString(row, column) ?? string.Empty));
            }
            await writer.WriteLineAsync(line.ToString()).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A field is quoted only if it holds a comma, quote, CR or LF, and inner quotes are doubled.
    /// </summary>
    internal static string Csv(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
