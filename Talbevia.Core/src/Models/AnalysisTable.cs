/*
 * Holds a table of equally long named columns, each stored as a typed buffer (int, double or
 * string), and serves both column access and string-keyed row dictionaries over the same storage.
 * Construction from row dictionaries, a row-major flat string array or column builders all ends in
 * the private constructor, which checks that lengths agree and builds an exact and a
 * case-insensitive name index. Projection, row selection, concatenation and column replacement
 * each return a new table, or the same instance when nothing changes, instead of mutating this
 * one. Row views are created lazily once, and numeric views are built on first request and cached
 * per column position, possibly from several threads. Name lookups try an exact match first, then
 * a case-insensitive one.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Frozen;

namespace Talbevia.Core.Models;

/// <summary>
/// Columnar result table. Existing row/cell accessors remain available, but new
/// kernels can use numeric or string columns directly.
/// </summary>
public sealed class AnalysisTable
{
    /// <summary>
    /// Cell count (columns times rows) at or above which Concatenate and BuildTableColumns process
    /// columns with Parallel.For; e.g. 5 columns of 50,000 rows gives 250,000 and goes parallel,
    /// while a single column never does, whatever its length.
    /// </summary>
    private const long ParallelColumnThreshold = 250_000;

    /// <summary>
    /// Built only on first access to Rows; each entry is a thin view that reads back through the
    /// table, so no cell is copied into a dictionary.
    /// </summary>
    private readonly Lazy<IReadOnlyList<IReadOnlyDictionary<string, string>>> _rows;
    private readonly TableColumn[] _tableColumns;
    /// <summary>
    /// Numeric views keyed by column position; entries stay valid for the table's life because
    /// _tableColumns is only assigned in the constructor.
    /// </summary>
    private readonly ConcurrentDictionary<int, AnalysisNumericColumn> _numericColumns = new();

    /// <summary>
    /// Rows are turned into columns by BuildTableColumns; a row lacking a column, even under a
    /// case-insensitive search, contributes a null cell for it.
    /// </summary>
    public AnalysisTable(
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
        : this(BuildTableColumns(columns, rows), rows.Count)
    {
    }

    private AnalysisTable(IReadOnlyList<TableColumn> columns, int rowCount)
    {
        // Copying to an array means later changes to the caller's list do not reach this table.
        ArgumentNullException.ThrowIfNull(columns);
        if (rowCount < 0)
            throw new ArgumentOutOfRangeException(nameof(rowCount), "Row count cannot be negative.");
        _tableColumns = columns.ToArray();
        // Every column must match rowCount; e.g. lengths 3, 3, 2 with rowCount 3 throw.
        if (_tableColumns.Any(column => column.Count != rowCount))
            throw new ArgumentException("Every table column must have the same row count.", nameof(columns));
        Columns = _tableColumns.Select(column => column.Name).ToArray();
        TableColumns = _tableColumns;
        // Blank names are left out of both indexes and only the first of duplicate names is
        // indexed, so such columns are reachable only by position.
        ColumnIndex = BuildColumnIndex(Columns, StringComparer.Ordinal);
        CaseInsensitiveColumnIndex = BuildColumnIndex(Columns, StringComparer.OrdinalIgnoreCase);
        RowCount = rowCount;
        ColumnCount = Columns.Count;
        // ExecutionAndPublication makes concurrent first readers of Rows share one built list.
        _rows = new Lazy<IReadOnlyList<IReadOnlyDictionary<string, string>>>(BuildRows, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<string> Columns { get; }
    public IReadOnlyList<TableColumn> TableColumns { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows => _rows.Value;
    public IReadOnlyDictionary<string, int> ColumnIndex { get; }
    public IReadOnlyDictionary<string, int> CaseInsensitiveColumnIndex { get; }
    public int RowCount { get; }
    public int ColumnCount { get; }

    /// <summary>
    /// Creates a table from a row-major string cache.
    /// </summary>
    public static AnalysisTable FromCells(
        IReadOnlyList<string> columns,
        string?[] cells,
        int rowCount)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(cells);
        if (rowCount < 0)
            throw new ArgumentOutOfRangeException(nameof(rowCount), "Row count cannot be negative.");
        // Checked so an overflowing product throws instead of wrapping to a small length that
        // might match the array.
        int expectedLength = checked(rowCount * columns.Count);
        if (cells.Length != expectedLength)
            throw new ArgumentException(
                $"Flat cell array length {cells.Length:N0} does not match {rowCount:N0} row(s) x {columns.Count:N0} column(s).",
                nameof(cells));

        // Cells are read row-major: cell (row, col) sits at row * columns.Count + col, so with 3
        // columns row 2, column 1 is index 7.
        TableColumnBuilder[] builders = CreateColumnBuilders(columns, rowCount);
        for (int row = 0; row < rowCount; row++)
            for (int col = 0; col < columns.Count; col++)
                builders[col].Append(cells[checked((row * columns.Count) + col)]);
        return FromColumnBuilders(builders, rowCount);
    }

    internal static AnalysisTable FromColumnBuilders(
        IReadOnlyList<TableColumnBuilder> builders,
        int rowCount)
    {
        ArgumentNullException.ThrowIfNull(builders);
        // Checked before any Build call so a ragged set fails without building columns.
        if (builders.Any(builder => builder.Count != rowCount))
            throw new ArgumentException("Every table column builder must have the same row count.", nameof(builders));
        return new AnalysisTable(builders.Select(builder => builder.Build()).ToArray(), rowCount);
    }

    internal static AnalysisTable FromTableColumns(
        IReadOnlyList<TableColumn> columns,
        int rowCount) => new(columns, rowCount);

    /// <summary>
    /// Shares the source column objects and reorders their immutable column-level
    /// index. No row dictionary or per-cell reallocation occurs.
    /// </summary>
    public AnalysisTable SelectColumns(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        TableColumn[] selected = new TableColumn[columns.Count];
        // sameSchema stays true only when the request has the same count and each position
        // resolves to the very column object already at that position; then this instance is
        // returned.
        bool sameSchema = columns.Count == ColumnCount;
        for (int index = 0; index < columns.Count; index++)
        {
            string column = columns[index] ?? throw new ArgumentException(
                "Projected column names cannot be null.", nameof(columns));
            // Resolution goes exact then case-insensitive, and the same source column may be
            // picked more than once.
            if (!TryGetColumn(column, out TableColumn? source))
                throw new ArgumentException($"Column '{column}' was not found.", nameof(columns));
            selected[index] = source!;
            sameSchema = sameSchema && ReferenceEquals(source, _tableColumns[index]);
        }
        return sameSchema ? this : new AnalysisTable(selected, RowCount);
    }

    /// <summary>Copies typed column buffers for the requested rows.</summary>
    public AnalysisTable SelectRows(IReadOnlyList<int> rowIndices)
    {
        ArgumentNullException.ThrowIfNull(rowIndices);
        bool sameRows = rowIndices.Count == RowCount;
        for (int index = 0; index < rowIndices.Count; index++)
        {
            int row = rowIndices[index];
            // The unsigned cast turns negative indices into huge values, so one comparison rejects
            // both -1 and RowCount.
            if ((uint)row >= (uint)RowCount)
                throw new ArgumentOutOfRangeException(nameof(rowIndices), row,
                    $"Selected row index must be between 0 and {Math.Max(0, RowCount - 1):N0}.");
            // sameRows survives only for the identity order 0, 1, ..., RowCount-1; reordered or
            // repeated indices build a copy.
            sameRows &= row == index;
        }
        if (sameRows)
            return this;

        TableColumn[] selectedColumns = new TableColumn[ColumnCount];
        // Each iteration writes only its own slot, so no locking is needed; unlike Concatenate
        // this runs in parallel at any size.
        Parallel.For(0, ColumnCount, columnIndex =>
        {
            selectedColumns[columnIndex] = SelectRows(_tableColumns[columnIndex], rowIndices);
        });
        return new AnalysisTable(selectedColumns, rowIndices.Count);
    }

    private static TableColumn SelectRows(TableColumn source, IReadOnlyList<int> rowIndices)
    {
        // String columns copy references; numeric columns copy values and rebuild the validity
        // bitmap for the new row order.
        if (source.Kind == TableColumnKind.String)
        {
            string?[] values = new string?[rowIndices.Count];
            ReadOnlySpan<string?> sourceStrings = source.StringData.Span;
            for (int outputRow = 0; outputRow < rowIndices.Count; outputRow++)
                values[outputRow] = sourceStrings[rowIndices[outputRow]];
            return TableColumn.FromString(source.Name, values);
        }

        // One bit per output row packed into 64-bit words, rounded up: 65 rows need 2 words.
        ulong[] validity = new ulong[(rowIndices.Count + 63) / 64];
        int validCount = 0;
        if (source.Kind == TableColumnKind.Int)
        {
            int[] values = new int[rowIndices.Count];
            ReadOnlySpan<int> sourceInts = source.IntData.Span;
            for (int outputRow = 0; outputRow < rowIndices.Count; outputRow++)
            {
                int sourceRow = rowIndices[outputRow];
                values[outputRow] = sourceInts[sourceRow];
                if (source.IsValidUnchecked(sourceRow))
                {
                    MarkValid(validity, outputRow);
                    validCount++;
                }
            }
            // CountValid reads a null bitmap as every row valid, so the bitmap is dropped when all
            // selected rows are valid.
            return TableColumn.FromInt(source.Name, values,
                validCount == rowIndices.Count ? null : validity);
        }

        // Any kind other than String and Int takes the double path.
        double[] doubles = new double[rowIndices.Count];
        ReadOnlySpan<double> sourceDoubles = source.DoubleData.Span;
        for (int outputRow = 0; outputRow < rowIndices.Count; outputRow++)
        {
            int sourceRow = rowIndices[outputRow];
            doubles[outputRow] = sourceDoubles[sourceRow];
            if (source.IsValidUnchecked(sourceRow))
            {
                MarkValid(validity, outputRow);
                validCount++;
            }
        }
        return TableColumn.FromDouble(source.Name, doubles,
            validCount == rowIndices.Count ? null : validity);
    }

    public static AnalysisTable Concatenate(IReadOnlyList<AnalysisTable> tables)
    {
        ArgumentNullException.ThrowIfNull(tables);
        // No tables gives an empty table; a single table is returned itself, not copied.
        if (tables.Count == 0) return new AnalysisTable(Array.Empty<TableColumn>(), 0);
        if (tables.Count == 1) return tables[0];

        // Keeps first-seen order and merges names differing only in case under the first spelling
        // seen; e.g. "Age" in the first table and "age" in the second become one column "Age".
        OrderedDictionary<string, bool> columns = new(StringComparer.OrdinalIgnoreCase);
        int rowCount = 0;
        foreach (AnalysisTable table in tables)
        {
            ArgumentNullException.ThrowIfNull(table);
            // Checked so a total above int.MaxValue throws.
            rowCount = checked(rowCount + table.RowCount);
            foreach (string column in table.Columns)
                columns.TryAdd(column, true);
        }

        TableColumn[] mergedColumns = new TableColumn[columns.Count];
        void ConcatenateColumn(int columnIndex)
        {
            string columnName = columns.GetAt(columnIndex).Key;
            TableColumn?[] sources = new TableColumn?[tables.Count];
            // Kind only widens: it starts at Int, a Double source lifts it to Double and any
            // String source forces String; Int plus Double gives Double, Int plus String gives
            // String.
            TableColumnKind kind = TableColumnKind.Int;
            for (int tableIndex = 0; tableIndex < tables.Count; tableIndex++)
            {
                // TryGetColumn also falls back to case-insensitive matching, consistent with how
                // names were merged above.
                if (!tables[tableIndex].TryGetColumn(columnName, out TableColumn? column))
                    continue;
                sources[tableIndex] = column;
                if (column!.Kind == TableColumnKind.String)
                    kind = TableColumnKind.String;
                else if (column.Kind == TableColumnKind.Double && kind == TableColumnKind.Int)
                    kind = TableColumnKind.Double;
            }

            mergedColumns[columnIndex] = kind switch
            {
                TableColumnKind.Int => ConcatenateIntColumn(columnName, tables, sources, rowCount),
                TableColumnKind.Double => ConcatenateDoubleColumn(columnName, tables, sources, rowCount),
                _ => ConcatenateStringColumn(columnName, tables, sources, rowCount),
            };
        }

        // The long cast keeps the size test from overflowing before the comparison.
        if ((long)columns.Count * rowCount >= ParallelColumnThreshold && columns.Count > 1)
            Parallel.For(0, columns.Count, ConcatenateColumn);
        else
            for (int index = 0; index < columns.Count; index++)
                ConcatenateColumn(index);
        return new AnalysisTable(mergedColumns, rowCount);
    }

    private static TableColumn ConcatenateIntColumn(
        string name, IReadOnlyList<AnalysisTable> tables, IReadOnlyList<TableColumn?> sources, int rowCount)
    {
        // Rows from tables lacking the column stay 0 with no validity bit, so they read as
        // missing.
        int[] values = new int[rowCount];
        ulong[] validity = new ulong[(rowCount + 63) / 64];
        int offset = 0, validCount = 0;
        for (int tableIndex = 0; tableIndex < tables.Count; tableIndex++)
        {
            TableColumn? source = sources[tableIndex];
            if (source is not null)
            {
                // source.Count equals that table's RowCount, since every table enforces equal
                // column lengths.
                source.IntData.Span.CopyTo(values.AsSpan(offset, source.Count));
                for (int row = 0; row < source.Count; row++)
                    if (source.IsValidUnchecked(row)) { MarkValid(validity, offset + row); validCount++; }
            }
            // Advances even when the column is absent, keeping rows aligned across all merged
            // columns.
            offset += tables[tableIndex].RowCount;
        }
        return TableColumn.FromInt(name, values, validCount == rowCount ? null : validity);
    }

    private static TableColumn ConcatenateDoubleColumn(
        string name, IReadOnlyList<AnalysisTable> tables, IReadOnlyList<TableColumn?> sources, int rowCount)
    {
        double[] values = new double[rowCount];
        ulong[] validity = new ulong[(rowCount + 63) / 64];
        int offset = 0, validCount = 0;
        for (int tableIndex = 0; tableIndex < tables.Count; tableIndex++)
        {
            TableColumn? source = sources[tableIndex];
            if (source is not null)
            {
                if (source.Kind == TableColumnKind.Double)
                    source.DoubleData.Span.CopyTo(values.AsSpan(offset, source.Count));
                else
                {
                    // Int sources are widened element by element; every int is exact as a double.
                    ReadOnlySpan<int> ints = source.IntData.Span;
                    for (int row = 0; row < source.Count; row++)
                        values[offset + row] = ints[row];
                }
                for (int row = 0; row < source.Count; row++)
                    if (source.IsValidUnchecked(row)) { MarkValid(validity, offset + row); validCount++; }
            }
            offset += tables[tableIndex].RowCount;
        }
        return TableColumn.FromDouble(name, values, validCount == rowCount ? null : validity);
    }

    private static TableColumn ConcatenateStringColumn(
        string name, IReadOnlyList<AnalysisTable> tables, IReadOnlyList<TableColumn?> sources, int rowCount)
    {
        // Tables lacking the column leave null cells; string columns carry no bitmap.
        string?[] values = new string?[rowCount];
        int offset = 0;
        for (int tableIndex = 0; tableIndex < tables.Count; tableIndex++)
        {
            TableColumn? source = sources[tableIndex];
            if (source is not null)
            {
                if (source.Kind == TableColumnKind.String)
                    source.StringData.Span.CopyTo(values.AsSpan(offset, source.Count));
                else
                    for (int row = 0; row < source.Count; row++)
                        values[offset + row] = source.GetStringUnchecked(row);
            }
            offset += tables[tableIndex].RowCount;
        }
        return TableColumn.FromString(name, values);
    }

    /// <summary>
    /// rowIndex &gt;&gt; 6 picks the word and rowIndex &amp; 63 the bit; row 70 sets bit 6 of word
    /// 1.
    /// </summary>
    private static void MarkValid(ulong[] validity, int rowIndex) =>
        validity[rowIndex >> 6] |= 1UL << (rowIndex & 63);

    /// <summary>
    /// Adds or replaces already-materialized columns in a new table view. Existing
    /// column buffers are shared; only the column index and the given columns
    /// change.
    /// </summary>
    public AnalysisTable WithColumns(params TableColumn[] columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        if (columns.Length == 0)
            return this;

        // A copy, so this table's column array is never touched.
        List<TableColumn> mergedColumns = _tableColumns.ToList();
        Dictionary<string, int> ordinalIndex = new(StringComparer.Ordinal);
        Dictionary<string, int> caseInsensitiveIndex = new(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < mergedColumns.Count; index++)
        {
            // TryAdd keeps the first position of duplicate names.
            ordinalIndex.TryAdd(mergedColumns[index].Name, index);
            caseInsensitiveIndex.TryAdd(mergedColumns[index].Name, index);
        }

        foreach (TableColumn column in columns)
        {
            ArgumentNullException.ThrowIfNull(column);
            if (column.Count != RowCount)
                throw new ArgumentException(
                    $"Column '{column.Name}' has {column.Count:N0} row(s); expected {RowCount:N0}.", nameof(columns));
            // Exact match first, then case-insensitive: a new "AGE" replaces an existing "Age" in
            // place, keeping its position but taking the new name.
            if (ordinalIndex.TryGetValue(column.Name, out int existingIndex)
                || caseInsensitiveIndex.TryGetValue(column.Name, out existingIndex))
            {
                mergedColumns[existingIndex] = column;
                // Both indexes now point at the new column, so a later item in the same call with
                // the same name replaces it rather than appending; e.g. new columns "X" then "x"
                // yield one column "x".
                ordinalIndex[column.Name] = existingIndex;
                caseInsensitiveIndex[column.Name] = existingIndex;
            }
            else
            {
                // Unmatched names are appended after all existing columns.
                ordinalIndex[column.Name] = mergedColumns.Count;
                caseInsensitiveIndex.TryAdd(column.Name, mergedColumns.Count);
                mergedColumns.Add(column);
            }
        }
        return new AnalysisTable(mergedColumns, RowCount);
    }

    internal static TableColumnBuilder[] CreateColumnBuilders(
        IReadOnlyList<string> columns,
        int initialCapacity = 0)
    {
        ArgumentNullException.ThrowIfNull(columns);
        return columns.Select(column => new TableColumnBuilder(column, initialCapacity)).ToArray();
    }

    public bool TryGetColumnIndex(string column, out int columnIndex)
    {
        columnIndex = -1;
        // Blank names never match, in line with BuildColumnIndex never indexing them.
        if (string.IsNullOrWhiteSpace(column))
            return false;
        // Exact wins over case-insensitive: with columns "id" and "ID", "ID" finds the second,
        // while "Id" finds the first because the case-insensitive index kept the first.
        return ColumnIndex.TryGetValue(column, out columnIndex)
            || CaseInsensitiveColumnIndex.TryGetValue(column, out columnIndex);
    }

    /// <summary>Returns a typed column view. The view is cheap and shares storage with the table.</summary>
    public bool TryGetColumn(string column, out TableColumn? tableColumn)
    {
        if (TryGetColumnIndex(column, out int columnIndex))
        {
            tableColumn = _tableColumns[columnIndex];
            return true;
        }
        tableColumn = null;
        return false;
    }

    /// <summary>Returns the materialized cell. This keeps compatibility with string-first kernels.</summary>
    public string? GetString(int rowIndex, int columnIndex)
    {
        // Throws on bad indices, whereas TryGetString returns false.
        ValidateRowIndex(rowIndex);
        ValidateColumnIndex(columnIndex);
        return _tableColumns[columnIndex].GetStringUnchecked(rowIndex);
    }

    /// <summary>Returns a cell from pre-validated matching-table coordinates.</summary>
    internal string? GetStringUnchecked(int rowIndex, int columnIndex) =>
        _tableColumns[columnIndex].GetStringUnchecked(rowIndex);

    public bool TryGetString(int rowIndex, string column, out string? value)
    {
        value = null;
        if (!TryGetColumnIndex(column, out int columnIndex)
            || rowIndex < 0 || rowIndex >= RowCount)
        {
            return false;
        }
        value = _tableColumns[columnIndex].GetStringUnchecked(rowIndex);
        return true;
    }

    public bool TryGetDouble(int rowIndex, string column, out double value)
    {
        value = 0.0;
        // Uses only the column's own conversion and never the parsed numeric cache that
        // TryGetInt32 falls back to.
        return TryGetColumnIndex(column, out int columnIndex)
               && rowIndex >= 0 && rowIndex < RowCount
               && _tableColumns[columnIndex].TryGetDouble(rowIndex, out value);
    }

    public bool TryGetInt32(int rowIndex, string column, out int value)
    {
        value = 0;
        if (!TryGetColumnIndex(column, out int columnIndex)
            || rowIndex < 0 || rowIndex >= RowCount)
            return false;
        // Falls back to the cached numeric view, which parses string columns; the value is
        // returned only when that view carries an int array and the row parsed.
        if (_tableColumns[columnIndex].TryGetInt32(rowIndex, out value))
            return true;
        AnalysisNumericColumn numeric = GetNumericColumn(columnIndex);
        int[]? ints = numeric.IntValues;
        if (ints is null || !numeric.IsValid[rowIndex])
            return false;
        value = ints[rowIndex];
        return true;
    }

    public bool TryGetNumericColumn(string column, out AnalysisNumericColumn numericColumn)
    {
        if (!TryGetColumnIndex(column, out int columnIndex))
        {
            // Unknown names yield the shared Empty view together with false.
            numericColumn = AnalysisNumericColumn.Empty;
            return false;
        }
        numericColumn = GetNumericColumn(columnIndex);
        return true;
    }

    internal string? GetRowValue(int rowIndex, string column, out bool found)
    {
        // found separates an absent column or row from a present null cell.
        found = TryGetString(rowIndex, column, out string? value);
        return value;
    }

    private AnalysisNumericColumn GetNumericColumn(int columnIndex)
    {
        ValidateColumnIndex(columnIndex);
        // GetOrAdd may run BuildNumericColumn more than once when threads race, but all callers
        // get the one stored result.
        return _numericColumns.GetOrAdd(columnIndex, BuildNumericColumn);
    }

    /// <summary>
    /// With the invariant culture these styles accept input such as " -1.5e3 " and "1,234.5" (read
    /// as 1234.5), but not currency symbols, hex or parenthesised negatives.
    /// </summary>
    private const System.Globalization.NumberStyles NumericStyles =
        System.Globalization.NumberStyles.AllowLeadingWhite
        | System.Globalization.NumberStyles.AllowTrailingWhite
        | System.Globalization.NumberStyles.AllowLeadingSign
        | System.Globalization.NumberStyles.AllowDecimalPoint
        | System.Globalization.NumberStyles.AllowThousands
        | System.Globalization.NumberStyles.AllowExponent;

    private AnalysisNumericColumn BuildNumericColumn(int columnIndex)
    {
        TableColumn column = _tableColumns[columnIndex];
        // Int and Double columns wrap their existing buffers and bitmap; only string columns are
        // parsed.
        if (column.Kind == TableColumnKind.Int)
            return AnalysisNumericColumn.FromInt(column.Name, column.IntValues, column.ValidityBits, CountValid(column));
        if (column.Kind == TableColumnKind.Double)
            return AnalysisNumericColumn.FromDouble(column.Name, column.DoubleValues, column.ValidityBits, CountValid(column));

        double[] values = new double[RowCount];
        bool[] valid = new bool[RowCount];
        int[] ints = new int[RowCount];
        bool allInt = true;
        int validCount = 0;
        for (int row = 0; row < RowCount; row++)
        {
            string? text = column.StringValues[row];
            // Blank or unparsable cells stay 0 and invalid and do not affect allInt.
            if (string.IsNullOrWhiteSpace(text)
                || !double.TryParse(text, NumericStyles,
                    System.Globalization.CultureInfo.InvariantCulture, out double value))
                continue;
            values[row] = value;
            valid[row] = true;
            validCount++;
            // "42.0" stores 42 in ints, while "2.5" or "3e10" clears allInt, so the whole column
            // then gets no int array.
            double rounded = Math.Round(value);
            if (double.IsFinite(value) && value == rounded
                && rounded is >= int.MinValue and <= int.MaxValue)
                ints[row] = (int)rounded;
            else
                allInt = false;
        }
        // A column with no parsable cell keeps allInt true and still gets an int array, with
        // validCount 0.
        return new AnalysisNumericColumn(column.Name, values, valid, allInt ? ints : null, validCount);
    }

    private static int CountValid(TableColumn column)
    {
        // A null bitmap means every row is valid.
        if (column.ValidityBits is null)
            return column.Count;
        int valid = 0;
        for (int row = 0; row < column.Count; row++)
            if (column.IsValidUnchecked(row))
                valid++;
        return valid;
    }

    private IReadOnlyList<IReadOnlyDictionary<string, string>> BuildRows()
    {
        var rows = new IReadOnlyDictionary<string, string>[RowCount];
        for (int i = 0; i < rows.Length; i++)
            rows[i] = new AnalysisTableRow(this, i);
        return rows;
    }

    /// <summary>
    /// Dictionary view of one row that reads live from the table; Count and Keys include blank and
    /// duplicate names, but key lookups go through the name indexes, so blank names and later
    /// duplicates are never reached by key.
    /// </summary>
    private sealed class AnalysisTableRow : IAnalysisTableRow
    {
        private readonly AnalysisTable _table;

        public AnalysisTableRow(AnalysisTable table, int rowIndex)
        {
            _table = table;
            RowIndex = rowIndex;
        }

        public AnalysisTable Table => _table;
        public int RowIndex { get; }
        public int Count => _table.ColumnCount;
        public IEnumerable<string> Keys => _table.Columns;
        public IEnumerable<string?> Values
        {
            get
            {
                for (int i = 0; i < _table.ColumnCount; i++)
                    yield return _table.GetStringUnchecked(RowIndex, i);
            }
        }

        public string? this[string key]
        {
            get
            {
                if (TryGetValue(key, out string? value))
                    return value;
                // An absent column throws, while a present column with a null cell returns null.
                throw new KeyNotFoundException($"Column '{key}' was not found.");
            }
        }

        public bool ContainsKey(string key) => _table.TryGetColumnIndex(key, out _);
        /// <summary>
        /// A found value can still be null when the cell itself is null.
        /// </summary>
        public bool TryGetValue(string key, [MaybeNullWhen(false)] out string? value) => TryGetString(key, out value);
        public bool TryGetString(string column, out string? value) => _table.TryGetString(RowIndex, column, out value);
        public bool TryGetDouble(string column, out double value) => _table.TryGetDouble(RowIndex, column, out value);
        public bool TryGetInt32(string column, out int value) => _table.TryGetInt32(RowIndex, column, out value);

        public IEnumerator<KeyValuePair<string, string?>> GetEnumerator()
        {
            for (int i = 0; i < _table.ColumnCount; i++)
                yield return new KeyValuePair<string, string?>(_table.Columns[i], _table.GetStringUnchecked(RowIndex, i));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private static TableColumn[] BuildTableColumns(
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(rows);
        var builtColumns = new TableColumn[columns.Count];
        // Each call reads every row for one column and writes only its own slot, so parallel calls
        // need no locking.
        void BuildColumn(int columnIndex)
        {
            string column = columns[columnIndex];
            var builder = new TableColumnBuilder(column, rows.Count);
            foreach (IReadOnlyDictionary<string, string> row in rows)
                builder.Append(TryReadSourceCell(row, column, out string? value) ? value : null);
            builtColumns[columnIndex] = builder.Build();
        }

        if ((long)columns.Count * rows.Count >= ParallelColumnThreshold && columns.Count > 1)
            Parallel.For(0, columns.Count, BuildColumn);
        else
            for (int index = 0; index < columns.Count; index++)
                BuildColumn(index);
        return builtColumns;
    }

    private static System.Collections.Frozen.FrozenDictionary<string, int> BuildColumnIndex(
        IReadOnlyList<string> columns, StringComparer comparer)
    {
        var index = new Dictionary<string, int>(columns.Count, comparer);
        for (int i = 0; i < columns.Count; i++)
        {
            string column = columns[i];
            if (!string.IsNullOrWhiteSpace(column) && !index.ContainsKey(column))
                index[column] = i;
        }
        return index.ToFrozenDictionary(comparer);
    }

    private static bool TryReadSourceCell(
        IReadOnlyDictionary<string, string> row, string column, out string? value)
    {
        // Row views of another table answer with their own exact-then-case-insensitive lookup.
        if (row is IAnalysisTableRow materialized)
            return materialized.TryGetString(column, out value);
        if (row.TryGetValue(column, out value))
            return true;
        // After the dictionary's own lookup fails, a linear scan takes the first key equal
        // ignoring case, in enumeration order.
        foreach (var item in row)
        {
            if (string.Equals(item.Key, column, StringComparison.OrdinalIgnoreCase))
            {
                value = item.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    private void ValidateRowIndex(int rowIndex)
    {
        // Same unsigned trick as in SelectRows: one comparison rejects negatives and values at or
        // past RowCount.
        if ((uint)rowIndex >= (uint)RowCount)
            throw new ArgumentOutOfRangeException(nameof(rowIndex));
    }

    private void ValidateColumnIndex(int columnIndex)
    {
        if ((uint)columnIndex >= (uint)ColumnCount)
            throw new ArgumentOutOfRangeException(nameof(columnIndex));
    }
}
