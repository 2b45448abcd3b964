/*
 * Stores a table of string cells in one row-major flat array, filled either by copying values out
 * of row dictionaries or by adopting a ready flat array. Column names resolve through an exact
 * ordinal map first and a case-insensitive map second, and every name-based reader goes through
 * that lookup. A column's numeric view is parsed with invariant culture on first request and then
 * cached by column index. Each entry in Rows is a small dictionary view that reads the shared
 * array and holds no cells of its own.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;

namespace Talbevia.Core.Models;

public sealed class AnalysisTable
{
    /// <summary>
    /// With invariant culture these styles accept input like " -1,234.5e2 " as -123450, but reject
    /// currency symbols, parentheses and hex.
    /// </summary>
    private static readonly NumberStyles NumericStyles =
        NumberStyles.AllowLeadingWhite |
        NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowLeadingSign |
        NumberStyles.AllowDecimalPoint |
        NumberStyles.AllowThousands |
        NumberStyles.AllowExponent;

    /// <summary>
    /// Row-major: cell (r, c) sits at r * ColumnCount + c, and cells missing from a source row stay
    /// null.
    /// </summary>
    private readonly string[] _cells;
    private readonly IReadOnlyList<IReadOnlyDictionary<string, string>> _rows;
    /// <summary>
    /// Keyed by column index. GetOrAdd may run the builder twice under a race, but only one result
    /// is stored and every later call sees it.
    /// </summary>
    private readonly ConcurrentDictionary<int, AnalysisNumericColumn> _numericColumns = new();

    public AnalysisTable(
        IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(rows);

        // Copies the caller's list, so later edits to it cannot shift the indices held in the two
        // maps.
        Columns = [.. columns];
        ColumnIndex = BuildColumnIndex(Columns, StringComparer.Ordinal);
        CaseInsensitiveColumnIndex = BuildColumnIndex(Columns, StringComparer.OrdinalIgnoreCase);
        RowCount = rows.Count;
        ColumnCount = Columns.Count;

        _cells = new string[Math.Max(0, RowCount * ColumnCount)];
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            for (var colIndex = 0; colIndex < Columns.Count; colIndex++)
            {
                // A column the source row lacks leaves that cell null, which GetString and
                // TryGetString then return as is.
                if (TryReadSourceCell(row, Columns[colIndex], out var value))
                {
                    _cells[GetFlatIndex(rowIndex, colIndex)] = value;
                }
            }
        }

        // Runs after _cells is filled, since each row view reads its values through this table.
        _rows = BuildRows();
    }

    private AnalysisTable(
        IReadOnlyList<string> columns,
        string[] cells,
        int rowCount)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(cells);

        if (rowCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowCount), "Row count cannot be negative.");
        }

        Columns = [.. columns];
        ColumnIndex = BuildColumnIndex(Columns, StringComparer.Ordinal);
        CaseInsensitiveColumnIndex = BuildColumnIndex(Columns, StringComparer.OrdinalIgnoreCase);
        RowCount = rowCount;
        ColumnCount = Columns.Count;

        // checked makes an overflowing product throw. For example, 3 rows by 4 columns needs
        // exactly 12 cells.
        var expectedLength = checked(rowCount * ColumnCount);
        if (cells.Length != expectedLength)
        {
            throw new ArgumentException(
                $"Flat cell array length {cells.Length:N0} does not match {rowCount:N0} row(s) x {ColumnCount:N0} column(s).",
                nameof(cells));
        }

        // The array is adopted, not copied, so it must already be laid out row-major by the
        // caller.
        _cells = cells;
        _rows = BuildRows();
    }

    public IReadOnlyList<string> Columns { get; }
    public IReadOnlyList<IReadOnlyDictionary<string, string>> Rows => _rows;
    public IReadOnlyDictionary<string, int> ColumnIndex { get; }
    public IReadOnlyDictionary<string, int> CaseInsensitiveColumnIndex { get; }
    public int RowCount { get; }
    public int ColumnCount { get; }

    public static AnalysisTable FromCells(
        IReadOnlyList<string> columns,
        string[] cells,
        int rowCount)
    {
        return new AnalysisTable(columns, cells, rowCount);
    }

    /// <summary>
    /// Blank names always miss, as BuildColumnIndex skips them. An exact match wins over a
    /// case-insensitive one. With columns "Age" and "age", "age" gives index 1 and "AGE" gives
    /// index 0, the first case-insensitive occurrence.
    /// </summary>
    public bool TryGetColumnIndex(string column, out int columnIndex)
    {
        columnIndex = -1;
        if (string.IsNullOrWhiteSpace(column))
        {
            return false;
        }

        return ColumnIndex.TryGetValue(column, out columnIndex)
            || CaseInsensitiveColumnIndex.TryGetValue(column, out columnIndex);
    }

    public string GetString(int rowIndex, int columnIndex)
    {
        ValidateRowIndex(rowIndex);
        ValidateColumnIndex(columnIndex);
        return _cells[GetFlatIndex(rowIndex, columnIndex)];
    }

    /// <summary>
    /// No bounds checks. A column index at or past ColumnCount lands in the next row's cells, so
    /// callers must keep both indices in range.
    /// </summary>
    internal string GetStringUnchecked(int rowIndex, int columnIndex)
    {
        return _cells[GetFlatIndex(rowIndex, columnIndex)];
    }

    /// <summary>
    /// Returns false instead of throwing for an unknown column or out-of-range row. A true result
    /// can still carry a null value when the cell was absent.
    /// </summary>
    public bool TryGetString(int rowIndex, string column, out string value)
    {
        value = null!;
        if (!TryGetColumnIndex(column, out var columnIndex)
            || rowIndex < 0
            || rowIndex >= RowCount)
        {
            return false;
        }

        value = _cells[GetFlatIndex(rowIndex, columnIndex)];
        return true;
    }

    public bool TryGetDouble(int rowIndex, string column, out double value)
    {
        value = 0;
        if (!TryGetColumnIndex(column, out var columnIndex)
            || rowIndex < 0
            || rowIndex >= RowCount)
        {
            return false;
        }

        // The first call for a column parses every row of it. Later calls reuse the cached arrays.
        var numericColumn = GetNumericColumn(columnIndex);
        if (!numericColumn.IsValid[rowIndex])
        {
            return false;
        }

        value = numericColumn.Values[rowIndex];
        return true;
    }

    public bool TryGetInt32(int rowIndex, string column, out int value)
    {
        value = 0;
        if (!TryGetColumnIndex(column, out var columnIndex)
            || rowIndex < 0
            || rowIndex >= RowCount)
        {
            return false;
        }

        var numericColumn = GetNumericColumn(columnIndex);
        // IntValues is null once any parsed cell in the column is non-integral. With cells "1" and
        // "2.5", row 0 also returns false.
        if (numericColumn.IntValues is null || !numericColumn.IsValid[rowIndex])
        {
            return false;
        }

        value = numericColumn.IntValues[rowIndex];
        return true;
    }

    /// <summary>
    /// Only an unknown column fails. A column where no cell parsed still returns true, with all
    /// rows invalid.
    /// </summary>
    public bool TryGetNumericColumn(string column, out AnalysisNumericColumn numericColumn)
    {
        if (!TryGetColumnIndex(column, out var columnIndex))
        {
            numericColumn = AnalysisNumericColumn.Empty;
            return false;
        }

        numericColumn = GetNumericColumn(columnIndex);
        return true;
    }

    internal string? GetRowValue(int rowIndex, string column, out bool found)
    {
        // When found is false, the returned value is null.
        found = TryGetString(rowIndex, column, out var value);
        return value;
    }

    private AnalysisNumericColumn GetNumericColumn(int columnIndex)
    {
        ValidateColumnIndex(columnIndex);
        return _numericColumns.GetOrAdd(columnIndex, BuildNumericColumn);
    }

    private AnalysisNumericColumn BuildNumericColumn(int columnIndex)
    {
        var values = new double[RowCount];
        var valid = new bool[RowCount];
        // Aligned with rows. Rows that did not parse hold 0 here and in values, so callers must
        // check valid first.
        var intValues = new int[RowCount];
        var allIntValid = true;
        var validCount = 0;

        for (var rowIndex = 0; rowIndex < RowCount; rowIndex++)
        {
            var cell = _cells[GetFlatIndex(rowIndex, columnIndex)];
            // Blank or unparsable cells are marked invalid, are not counted, and leave allIntValid
            // untouched.
            if (string.IsNullOrWhiteSpace(cell)
                || !double.TryParse(cell, NumericStyles, CultureInfo.InvariantCulture, out var parsed))
            {
                continue;
            }

            values[rowIndex] = parsed;
            valid[rowIndex] = true;
            validCount++;

            // An epsilon this small means only exact integers pass. 3.0 becomes 3, 2.5 fails, 3e9
            // is out of int range, and 1e400 parses as infinity and fails the finite test.
            var rounded = Math.Round(parsed);
            if (double.IsFinite(parsed)
                && Math.Abs(parsed - rounded) <= double.Epsilon
                && rounded is >= int.MinValue and <= int.MaxValue)
            {
                intValues[rowIndex] = (int)rounded;
            }
            else
            {
                allIntValid = false;
            }
        }

        // validCount saves callers from scanning valid to learn how many rows parsed.
        return new AnalysisNumericColumn(
            Columns[columnIndex],
            values,
            valid,
            allIntValid ? intValues : null,
            validCount);
    }

    private IReadOnlyList<IReadOnlyDictionary<string, string>> BuildRows()
    {
        // One view per row is created eagerly. Each holds only the table and its index.
        var rows = new IReadOnlyDictionary<string, string>[RowCount];
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i] = new AnalysisTableRow(this, i);
        }

        return rows;
    }

    /// <summary>
    /// Blank names are skipped. Among names the comparer treats as equal, the first index is kept,
    /// so the case-insensitive map keeps the earliest spelling.
    /// </summary>
    private static FrozenDictionary<string, int> BuildColumnIndex(
        IReadOnlyList<string> columns,
        StringComparer comparer)
    {
        var map = new Dictionary<string, int>(columns.Count, comparer);
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            if (string.IsNullOrWhiteSpace(column))
            {
                continue;
            }

            // Keep the first matching column.
            if (!map.ContainsKey(column))
            {
                map[column] = i;
            }
        }

        return map.ToFrozenDictionary(comparer);
    }

    /// <summary>
    /// Tries three lookups in order. A row view answers with its own table's
    /// exact-then-case-insensitive rules. Any other dictionary is tried by exact key, then by a
    /// linear case-insensitive scan that takes the first match in enumeration order.
    /// </summary>
    private static bool TryReadSourceCell(
        IReadOnlyDictionary<string, string> row,
        string column,
        out string value)
    {
        if (row is IAnalysisTableRow tableRow)
        {
            return tableRow.TryGetString(column, out value);
        }

        if (row.TryGetValue(column, out value!))
        {
            return true;
        }

        foreach (var pair in row)
        {
            if (string.Equals(pair.Key, column, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        value = null!;
        return false;
    }

    private int GetFlatIndex(int rowIndex, int columnIndex)
    {
        // checked makes an overflowing index throw, so it cannot wrap into a wrong cell.
        return checked(rowIndex * ColumnCount + columnIndex);
    }

    private void ValidateRowIndex(int rowIndex)
    {
        // The uint cast folds the negative check into one comparison. -1 becomes 4294967295, which
        // is never below a valid count.
        if ((uint)rowIndex >= (uint)RowCount)
        {
            throw new ArgumentOutOfRangeException(nameof(rowIndex));
        }
    }

    private void ValidateColumnIndex(int columnIndex)
    {
        if ((uint)columnIndex >= (uint)ColumnCount)
        {
            throw new ArgumentOutOfRangeException(nameof(columnIndex));
        }
    }

    /// <summary>
    /// Read-only dictionary over one row of the table. Values are read on demand, so the view holds
    /// no copy of the cells.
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
        /// <summary>
        /// Values and enumeration list every column, including blank and duplicate names, while key
        /// lookup always resolves a duplicate to its first index.
        /// </summary>
        public IEnumerable<string> Values

        {
            get
            {
                for (var i = 0; i < _table.ColumnCount; i++)
                {
                    yield return _table.GetString(RowIndex, i);
                }
            }
        }

        /// <summary>
        /// Uses the table's lookup rules, so row["AGE"] finds a column named "Age".
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (TryGetValue(key, out var value))
                {
                    return value;
                }

                throw new KeyNotFoundException($"Column '{key}' was not found.");
            }
        }

        /// <summary>
        /// True for any resolvable column, even when that row's cell is null.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return _table.TryGetColumnIndex(key, out _);
        }

        public bool TryGetValue(string key, out string value)
        {
            return TryGetString(key, out value);
        }

        public bool TryGetString(string column, out string value)
        {
            return _table.TryGetString(RowIndex, column, out value);
        }

        public bool TryGetDouble(string column, out double value)
        {
            return _table.TryGetDouble(RowIndex, column, out value);
        }

        public bool TryGetInt32(string column, out int value)
        {
            return _table.TryGetInt32(RowIndex, column, out value);
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            for (var i = 0; i < _table.ColumnCount; i++)
            {
                yield return new KeyValuePair<string, string>(
                    _table.Columns[i],
                    _table.GetString(RowIndex, i));
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
