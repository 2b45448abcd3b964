using System.Diagnostics;
using System.Globalization;
using System.Text;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Reads comma-, tab-, semicolon- or pipe-delimited text. The first line is the header; every later
/// non-empty line is one row. Quoted fields may hold the delimiter and doubled quotes, but not line
/// breaks.
/// </summary>
internal static class DelimitedText
{
    /// <summary>
    /// Candidates in tie-break order: with as many tabs as commas, tab wins.
    /// </summary>
    private static readonly char[] CandidateDelimiters = ['\t', ',', ';', '|'];

    private const int InitialBufferSize = 1 << 20;

    /// <summary>
    /// Picks the candidate that occurs most often outside quotes. A line with none of them is read
    /// as a single comma-separated column.
    /// </summary>
    public static char DetectDelimiter(string headerLine)
    {
        ArgumentNullException.ThrowIfNull(headerLine);
        Span<int> counts = stackalloc int[CandidateDelimiters.Length];
        var inQuotes = false;
        foreach (var character in headerLine)
        {
            if (character == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (inQuotes)
            {
                continue;
            }

            var index = Array.IndexOf(CandidateDelimiters, character);
            if (index >= 0)
            {
                counts[index]++;
            }
        }

        var best = 1;
        for (var index = 0; index < counts.Length; index++)
        {
            if (counts[index] > counts[best])
            {
                best = index;
            }
        }

        return CandidateDelimiters[best];
    }

    /// <summary>
    /// Splits one line. A field that starts with a quote runs to the matching closing quote, and a
    /// doubled quote inside it stands for one quote. Quotes elsewhere are kept as text. Values are
    /// not trimmed, and a trailing delimiter yields a final empty field.
    /// </summary>
    public static IReadOnlyList<string> ParseLine(string line, char delimiter)
    {
        ArgumentNullException.ThrowIfNull(line);
        var values = new List<string>();
        var builder = new StringBuilder();
        var index = 0;
        while (true)
        {
            builder.Clear();
            if (index < line.Length && line[index] == '"')
            {
                index++;
                while (index < line.Length)
                {
                    if (line[index] == '"')
                    {
                        if (index + 1 < line.Length && line[index + 1] == '"')
                        {
                            builder.Append('"');
                            index += 2;
                            continue;
                        }

                        index++;
                        break;
                    }

                    builder.Append(line[index++]);
                }
            }

            // Unquoted text, or anything between a closing quote and the next delimiter.
            var end = line.IndexOf(delimiter, index);
            if (end < 0)
            {
                end = line.Length;
            }

            builder.Append(line, index, end - index);
            values.Add(builder.ToString());
            if (end >= line.Length)
            {
                return values;
            }

            index = end + 1;
        }
    }

    /// <summary>
    /// Trims names, names a blank one "Column{position}" and suffixes repeats "_2", "_3", ...,
    /// comparing names case-insensitively as the table lookups do.
    /// </summary>
    public static IReadOnlyList<string> MakeUniqueColumns(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unique = new string[columns.Count];
        for (var index = 0; index < columns.Count; index++)
        {
            var baseName = string.IsNullOrWhiteSpace(columns[index])
                ? "Column" + (index + 1).ToString(CultureInfo.InvariantCulture)
                : columns[index].Trim();
            var candidate = baseName;
            var suffix = 1;
            while (!used.Add(candidate))
            {
                suffix++;
                candidate = $"{baseName}_{suffix}";
            }

            unique[index] = candidate;
        }

        return unique;
    }

    public static Task<AnalysisTable> LoadAsync(
        string path,
        int? rowLimit,
        Func<string, bool>? includeColumn,
        CancellationToken cancellationToken) =>
        LoadWithMetricsAsync(path, rowLimit, includeColumn, new DelimitedTextLoadMetricsAccumulator(), cancellationToken);

    /// <summary>
    /// Loads the columns that includeColumn accepts (all when it is null), up to rowLimit data rows.
    /// UTF-8 input is parsed straight from bytes in batches; a line holding a quote, and a whole
    /// UTF-16 or UTF-32 file (by its byte order mark), go through the text parser instead and are
    /// timed as text fallback. Short rows are padded with missing cells, extra fields are dropped.
    /// </summary>
    public static async Task<AnalysisTable> LoadWithMetricsAsync(
        string path,
        int? rowLimit,
        Func<string, bool>? includeColumn,
        DelimitedTextLoadMetricsAccumulator metrics,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(metrics);
        var started = Stopwatch.GetTimestamp();
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
        metrics.AddOpen(Stopwatch.GetElapsedTime(started));

        var loader = new Loader(path, rowLimit, includeColumn, metrics);
        var buffer = new byte[InitialBufferSize];
        var filled = 0;
        var firstBatch = true;
        while (!loader.IsFull)
        {
            cancellationToken.ThrowIfCancellationRequested();
            started = Stopwatch.GetTimestamp();
            if (filled == buffer.Length)
            {
                // A single line longer than the buffer: grow it and keep reading.
                Array.Resize(ref buffer, checked(buffer.Length * 2));
            }

            var read = await stream.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);
            filled += read;
            var complete = read == 0 ? filled : buffer.AsSpan(0, filled).LastIndexOf((byte)'\n') + 1;
            metrics.AddBatchReadAndNewlineScan(Stopwatch.GetElapsedTime(started), read);

            if (firstBatch && HasWideTextByteOrderMark(buffer.AsSpan(0, filled)))
            {
                stream.Position = 0;
                return await LoadTextFallbackAsync(stream, loader, metrics, cancellationToken).ConfigureAwait(false);
            }

            firstBatch = false;
            loader.ProcessLines(buffer, complete);
            if (read == 0)
            {
                break;
            }

            // Keep the unfinished last line for the next batch.
            Buffer.BlockCopy(buffer, complete, buffer, 0, filled - complete);
            filled -= complete;
        }

        return loader.Complete();
    }

    private static async Task<AnalysisTable> LoadTextFallbackAsync(
        Stream stream,
        Loader loader,
        DelimitedTextLoadMetricsAccumulator metrics,
        CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        while (!loader.IsFull)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                break;
            }

            loader.ProcessTextLine(line);
        }

        metrics.AddTextFallback(Stopwatch.GetElapsedTime(started));
        return loader.Complete();
    }

    private static bool HasWideTextByteOrderMark(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) || bytes.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])
        || bytes.StartsWith((ReadOnlySpan<byte>)[0x00, 0x00, 0xFE, 0xFF]);

    /// <summary>
    /// Holds the header state and the column builders while lines arrive.
    /// </summary>
    private sealed class Loader
    {
        private readonly string _path;
        private readonly int? _rowLimit;
        private readonly Func<string, bool>? _includeColumn;
        private readonly DelimitedTextLoadMetricsAccumulator _metrics;
        private readonly List<(int Start, int Length)> _lineRanges = new();
        private bool _hasHeader;
        private char _delimiter;
        private byte _delimiterByte;
        /// <summary>Builder slot for each source field, or -1 when the column is not loaded.</summary>
        private int[] _builderIndexBySourceField = [];
        private int _lastLoadedField = -1;
        private TableColumnBuilder[] _builders = [];
        private int[] _fieldStarts = [];
        private int[] _fieldEnds = [];
        private int _rowCount;

        public Loader(string path, int? rowLimit, Func<string, bool>? includeColumn, DelimitedTextLoadMetricsAccumulator metrics)
        {
            _path = path;
            _rowLimit = rowLimit;
            _includeColumn = includeColumn;
            _metrics = metrics;
        }

        public bool IsFull => _hasHeader && _rowLimit.HasValue && _rowCount >= _rowLimit.Value;

        public void ProcessLines(byte[] buffer, int length)
        {
            var started = Stopwatch.GetTimestamp();
            _lineRanges.Clear();
            var start = 0;
            while (start < length)
            {
                var newline = buffer.AsSpan(start, length - start).IndexOf((byte)'\n');
                var end = newline < 0 ? length : start + newline;
                _lineRanges.Add((start, end - start));
                start = end + 1;
            }

            _metrics.AddLineRangeDiscovery(Stopwatch.GetElapsedTime(started));
            started = Stopwatch.GetTimestamp();
            foreach (var (lineStart, lineLength) in _lineRanges)
            {
                if (IsFull)
                {
                    break;
                }

                ProcessByteLine(buffer.AsSpan(lineStart, lineLength));
            }

            _metrics.AddTokenizationAndColumnBuild(Stopwatch.GetElapsedTime(started));
        }

        public void ProcessTextLine(string line)
        {
            if (!_hasHeader)
            {
                SetHeader(line);
                return;
            }

            if (line.Length > 0)
            {
                AppendParsedRow(line);
            }
        }

        public AnalysisTable Complete()
        {
            if (!_hasHeader)
            {
                throw new InvalidDataException($"Delimited text file '{_path}' is empty.");
            }

            var started = Stopwatch.GetTimestamp();
            var table = AnalysisTable.FromColumnBuilders(_builders, _rowCount);
            _metrics.AddFinalization(Stopwatch.GetElapsedTime(started));
            return table;
        }

        private void ProcessByteLine(ReadOnlySpan<byte> line)
        {
            var started = Stopwatch.GetTimestamp();
            if (!_hasHeader)
            {
                if (line.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
                {
                    line = line[3..];
                }

                SetHeader(Encoding.UTF8.GetString(line.TrimEnd((byte)'\r')));
                return;
            }

            line = line.TrimEnd((byte)'\r');
            // Empty lines are skipped, as the profiler skips them when counting rows.
            if (line.IsEmpty)
            {
                _metrics.AddRowPreparation(Stopwatch.GetElapsedTime(started));
                return;
            }

            if (line.Contains((byte)'"'))
            {
                _metrics.AddRowPreparation(Stopwatch.GetElapsedTime(started));
                started = Stopwatch.GetTimestamp();
                AppendParsedRow(Encoding.UTF8.GetString(line));
                _metrics.AddTextFallback(Stopwatch.GetElapsedTime(started));
                return;
            }

            _metrics.AddRowPreparation(Stopwatch.GetElapsedTime(started));
            started = Stopwatch.GetTimestamp();
            // Fields past the last loaded column are never located.
            var fieldCount = 0;
            var fieldStart = 0;
            while (fieldCount <= _lastLoadedField)
            {
                var offset = line[fieldStart..].IndexOf(_delimiterByte);
                var fieldEnd = offset < 0 ? line.Length : fieldStart + offset;
                _fieldStarts[fieldCount] = fieldStart;
                _fieldEnds[fieldCount] = fieldEnd;
                fieldCount++;
                if (offset < 0)
                {
                    break;
                }

                fieldStart = fieldEnd + 1;
            }

            _metrics.AddTokenBoundaryDiscovery(Stopwatch.GetElapsedTime(started));
            started = Stopwatch.GetTimestamp();
            for (var field = 0; field <= _lastLoadedField; field++)
            {
                var builderIndex = _builderIndexBySourceField[field];
                if (builderIndex < 0)
                {
                    continue;
                }

                _builders[builderIndex].AppendUtf8(field < fieldCount
                    ? line[_fieldStarts[field].._fieldEnds[field]]
                    : ReadOnlySpan<byte>.Empty);
            }

            _rowCount++;
            _metrics.AddTypedValueAppend(Stopwatch.GetElapsedTime(started));
        }

        private void AppendParsedRow(string line)
        {
            var values = ParseLine(line, _delimiter);
            for (var field = 0; field <= _lastLoadedField; field++)
            {
                var builderIndex = _builderIndexBySourceField[field];
                if (builderIndex >= 0)
                {
                    _builders[builderIndex].Append(field < values.Count ? values[field].AsSpan() : ReadOnlySpan<char>.Empty);
                }
            }

            _rowCount++;
        }

        private void SetHeader(string headerLine)
        {
            var started = Stopwatch.GetTimestamp();
            _delimiter = DetectDelimiter(headerLine);
            _delimiterByte = (byte)_delimiter;
            _metrics.SetDelimiter(_delimiter);
            var columns = MakeUniqueColumns(ParseLine(headerLine, _delimiter));
            var loaded = new List<string>(columns.Count);
            _builderIndexBySourceField = new int[columns.Count];
            for (var field = 0; field < columns.Count; field++)
            {
                if (_includeColumn is null || _includeColumn(columns[field]))
                {
                    _builderIndexBySourceField[field] = loaded.Count;
                    _lastLoadedField = field;
                    loaded.Add(columns[field]);
                }
                else
                {
                    _builderIndexBySourceField[field] = -1;
                }
            }

            _builders = AnalysisTable.CreateColumnBuilders(loaded);
            _fieldStarts = new int[columns.Count];
            _fieldEnds = new int[columns.Count];
            _hasHeader = true;
            _metrics.AddHeaderAndColumnSetup(Stopwatch.GetElapsedTime(started));
        }
    }
}
