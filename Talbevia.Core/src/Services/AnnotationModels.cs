using System.Runtime.CompilerServices;

namespace Talbevia.Core.Services;

/// <summary>
/// Precomputed per-row feature-column projection: parsed well-coordinates and
/// plate/FOV/cell-count columns, resolved once per dataset instead of through a string
/// dictionary per row.
/// </summary>
public sealed class ResolvedFeatureColumns
{
    /// <summary>
    /// Matched case-insensitively or not depending on the table lookup. The list order is the
    /// priority used by ReadCellCount.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultCellCountColumns =
        ["CELLSPERFIELD", "Objects", "ObjectCount", "Object Count", "CellsPerField", "Cells Per Field"];

    private readonly Models.AnalysisTable _table;
    private readonly int _wellColumn;
    private readonly int _rowColumn;
    private readonly int _columnColumn;
    private readonly int _plateColumn;
    private readonly int _fovColumn;
    private readonly Models.AnalysisNumericColumn[] _cellCountColumns;

    // Well-label / row-column normalization is highly repetitive (many rows per well), so
    // per-instance caches of the resulting normalized well keep WellLabelNormalizer's
    // TryParse* off the per-row path after the first occurrence. Null when caching is disabled.
    private readonly Dictionary<string, string>? _wellCache;
    private readonly Dictionary<(string Row, string Column), string>? _rowColumnCache;

    private ResolvedFeatureColumns(
        Models.AnalysisTable table,
        int wellColumn,
        int rowColumn,
        int columnColumn,
        int plateColumn,
        int fovColumn,
        Models.AnalysisNumericColumn[] cellCountColumns,
        bool cacheNormalizedWells)
    {
        _table = table;
        _wellColumn = wellColumn;
        _rowColumn = rowColumn;
        _columnColumn = columnColumn;
        _plateColumn = plateColumn;
        _fovColumn = fovColumn;
        _cellCountColumns = cellCountColumns;
        // Ordinal keys mean raw labels that differ only in case or spacing get separate cache
        // entries, even when they normalize to the same well.
        _wellCache = cacheNormalizedWells ? new Dictionary<string, string>(StringComparer.Ordinal) : null;
        _rowColumnCache = cacheNormalizedWells ? new Dictionary<(string Row, string Column), string>() : null;
    }

    public int RowCount => _table.RowCount;

    // True when any probable cell-count column (CELLSPERFIELD, Objects/ObjectCount/etc.) was
    // resolved with at least one valid value.
    public bool HasCellCountColumn => _cellCountColumns.Length != 0;

    public static ResolvedFeatureColumns Create(
        Models.AnalysisTable table,
        Models.FeatureColumnMapping mapping,
        IReadOnlyList<string>? cellCountColumns = null,
        bool cacheNormalizedWells = true)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(mapping);

        var resolvedCellCount = new List<Models.AnalysisNumericColumn>();
        foreach (var name in cellCountColumns ?? DefaultCellCountColumns)
        {
            // Columns that are missing or have no valid values are dropped here, so
            // HasCellCountColumn is true only when at least one column can yield a count.
            if (!table.TryGetNumericColumn(name, out var column) || column.ValidCount <= 0)
            {
                continue;
            }

            resolvedCellCount.Add(column);
        }

        return new ResolvedFeatureColumns(
            table,
            ResolveColumn(table, mapping.WellColumn),
            ResolveColumn(table, mapping.RowColumn),
            ResolveColumn(table, mapping.ColumnColumn),
            ResolveColumn(table, mapping.PlateColumn),
            ResolveColumn(table, mapping.FieldColumn),
            resolvedCellCount.ToArray(),
            cacheNormalizedWells);
    }

    // A valid Well label is authoritative (falling through to Row/Column only when the Well
    // raw text normalizes to empty); otherwise Row+Column label/number are combined.
    public string ReadWell(int rowIndex)
    {
        if (_wellColumn >= 0)
        {
            var raw = _table.GetString(rowIndex, _wellColumn);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var normalized = NormalizeWell(raw);
                if (normalized.Length > 0)
                {
                    return normalized;
                }
            }
        }

        if (_rowColumn >= 0 && _columnColumn >= 0)
        {
            return NormalizeRowColumn(_table.GetString(rowIndex, _rowColumn), _table.GetString(rowIndex, _columnColumn));
        }

        // Neither a usable Well column nor both Row and Column are mapped.
        return string.Empty;
    }

    private string NormalizeWell(string raw)
    {
        if (_wellCache is null)
        {
            return WellLabelNormalizer.TryParseWell(raw, out var address)
                ? address.NormalizedWell
                : string.Empty;
        }

        // Failed parses are cached as empty too, so a repeated bad label is parsed once, and
        // ReadWell then falls through to Row/Column each time.
        if (!_wellCache.TryGetValue(raw, out var cached))
        {
            cached = WellLabelNormalizer.TryParseWell(raw, out var address) ? address.NormalizedWell : string.Empty;
            _wellCache[raw] = cached;
        }

        return cached;
    }

    private string NormalizeRowColumn(string? row, string? column)
    {
        if (_rowColumnCache is null)
        {
            return WellLabelNormalizer.TryParseRowColumn(row, column, out var address)
                ? address.NormalizedWell
                : string.Empty;
        }

        // The null-forgiving operators only silence the compiler. Null parts stay in the tuple
        // key, so null row/column pairs are cached like any other pair.
        var key = (row!, column!);
        if (!_rowColumnCache.TryGetValue(key, out var cached))
        {
            cached = WellLabelNormalizer.TryParseRowColumn(row, column, out var address) ? address.NormalizedWell : string.Empty;
            // Add cannot collide here, because the key was just found absent.
            _rowColumnCache.Add(key, cached);
        }

        return cached;
    }

    public string ReadPlate(int rowIndex)
    {
        if (_plateColumn < 0)
        {
            return string.Empty;
        }

        var raw = _table.GetString(rowIndex, _plateColumn);
        return string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim();
    }

    // Default "All" when the FOV column is absent — this is the per-well aggregation key.
    public string ReadFov(int rowIndex)
    {
        if (_fovColumn < 0)
        {
            return "All";
        }

        var raw = _table.GetString(rowIndex, _fovColumn);
        return string.IsNullOrWhiteSpace(raw) ? "All" : raw.Trim();
    }

    public int? ReadCellCount(int rowIndex)
    {
        // Columns are tried in resolution order and the first valid, finite value wins, so the
        // order of the name list sets priority between cell-count columns.
        foreach (var column in _cellCountColumns)
        {
            if (!column.IsValid[rowIndex])
            {
                continue;
            }

            // The conditional yields a double either way. Midpoints round away from zero, so 12.5
            // becomes 13, and a negative count such as -3.2 rounds to -3 and is clamped to 0.
            var value = column.IntValues is not null ? column.IntValues[rowIndex] : Math.Round(column.Values[rowIndex], MidpointRounding.AwayFromZero);
            if (double.IsFinite(value))
            {
                return Math.Max(0, (int)value);
            }
        }

        return null;
    }

    /// <summary>
    /// -1 marks an absent or blank mapping, and every Read method checks for it before indexing the
    /// table.
    /// </summary>
    private static int ResolveColumn(Models.AnalysisTable table, string? column) =>
        string.IsNullOrWhiteSpace(column) || !table.TryGetColumnIndex(column, out var index) ? -1 : index;
}

/// <summary>
/// Row-access helpers shared by the plate-analysis and phenotype-cluster-annotation workflows.
/// </summary>
internal static class RowValues
{
    // When the row is the IAnalysisTableRow adapter, the lookup is delegated to it; otherwise an
    // exact key lookup is tried first, then a case-insensitive scan.
    public static bool TryGetString(IReadOnlyDictionary<string, string?> row, string column, out string? value)
    {
        if (row is Models.IAnalysisTableRow adapter)
        {
            return adapter.TryGetString(column, out value);
        }

        if (row.TryGetValue(column, out value))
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

        value = null;
        return false;
    }

    public static bool TryGetDouble(IReadOnlyDictionary<string, string?> row, string column, out double value)
    {
        // Assigned up front so the out value is 0 on every failing path.
        value = 0.0;
        if (row is Models.IAnalysisTableRow adapter)
        {
            return adapter.TryGetDouble(column, out value);
        }

        // Invariant culture with thousands separators, so "1,234.5" parses to 1234.5. A missing
        // column or null text returns false with value 0.
        return TryGetString(row, column, out var raw) &&
            double.TryParse(raw, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    public static System.Collections.Generic.Dictionary<string, string?> Copy(IReadOnlyDictionary<string, string?> row)
    {
        // Keys that differ only in case collapse into one entry, and the last value enumerated
        // wins.
        var copied = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in row)
        {
            copied[pair.Key] = pair.Value;
        }

        return copied;
    }

    // Returns the row itself when it already is a Dictionary<string,string?> using the
    // OrdinalIgnoreCase comparer; otherwise a case-insensitive mutable copy of every column.
    public static Dictionary<string, string?> MutableCopy(IReadOnlyDictionary<string, string?> row)
        => row is Dictionary<string, string?> dictionary && ReferenceEquals(dictionary.Comparer, StringComparer.OrdinalIgnoreCase)
            ? dictionary
            : Copy(row);
}
