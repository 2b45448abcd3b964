/*
 * Looks up the table columns named by a FeatureColumnMapping once and keeps their indexes, then
 * reads a normalized well, plate, field and cell count for any row index. Instances come only from
 * Create. An index of -1 marks a mapping that was blank or not found, and the well, plate and
 * field readers return their own defaults in that case. Well labels can be parsed through a
 * per-instance cache that fills as rows are read.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class ResolvedFeatureColumns
{
    /// <summary>
    /// Tried in this order, and the order also sets which column ReadCellCount prefers when several
    /// are present.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultCellCountColumns =
    [
        "CELLSPERFIELD",
        "Objects",
        "ObjectCount",
        "Object Count",
        "CellsPerField",
        "Cells Per Field"
    ];

    private readonly AnalysisTable _table;
    private readonly int _wellColumn;
    private readonly int _rowColumn;
    private readonly int _columnColumn;
    private readonly int _plateColumn;
    private readonly int _fovColumn;
    private readonly AnalysisNumericColumn[] _cellCountColumns;
    /// <summary>
    /// Null when caching is off. Keys are raw labels compared ordinally, and values are the
    /// normalized well, or empty for labels that failed to parse, so failures are cached too.
    /// </summary>
    private readonly Dictionary<string, string>? _wellCache;

    private ResolvedFeatureColumns(
        AnalysisTable table,
        int wellColumn,
        int rowColumn,
        int columnColumn,
        int plateColumn,
        int fovColumn,
        AnalysisNumericColumn[] cellCountColumns,
        bool cacheNormalizedWells)
    {
        _table = table;
        _wellColumn = wellColumn;
        _rowColumn = rowColumn;
        _columnColumn = columnColumn;
        _plateColumn = plateColumn;
        _fovColumn = fovColumn;
        _cellCountColumns = cellCountColumns;
        _wellCache = cacheNormalizedWells
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : null;
    }

    public int RowCount => _table.RowCount;
    public bool HasCellCountColumn => _cellCountColumns.Length > 0;

    public static ResolvedFeatureColumns Create(
        AnalysisTable table,
        FeatureColumnMapping mapping,
        IReadOnlyList<string>? cellCountColumns = null,
        bool cacheNormalizedWells = true)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(mapping);

        var resolvedCounts = new List<AnalysisNumericColumn>();
        // Passing null uses the defaults, while an empty list disables cell counts. Columns that
        // are absent, non-numeric or have no valid entries are skipped.
        foreach (var column in cellCountColumns ?? DefaultCellCountColumns)
        {
            if (table.TryGetNumericColumn(column, out var analysisColumn) && analysisColumn.ValidCount > 0)
            {
                resolvedCounts.Add(analysisColumn);
            }
        }

        return new ResolvedFeatureColumns(
            table,
            ResolveColumn(table, mapping.WellColumn),
            ResolveColumn(table, mapping.RowColumn),
            ResolveColumn(table, mapping.ColumnColumn),
            ResolveColumn(table, mapping.PlateColumn),
            ResolveColumn(table, mapping.FieldColumn),
            resolvedCounts.ToArray(),
            cacheNormalizedWells);
    }

    /// <summary>
    /// A non-blank well label that parses wins. Otherwise the row and column fields are combined,
    /// and empty is returned when neither yields a well.
    /// </summary>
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

        if (_rowColumn >= 0 &&
            _columnColumn >= 0 &&
            WellLabelNormalizer.TryParseRowColumn(
                _table.GetString(rowIndex, _rowColumn),
                _table.GetString(rowIndex, _columnColumn),
                out var address))
        {
            return address.NormalizedWell;
        }

        return string.Empty;
    }

    private string NormalizeWell(string raw)
    {
        if (_wellCache is null)
        {
            return WellLabelNormalizer.TryParseWell(raw, out var address) ? address.NormalizedWell : string.Empty;
        }

        // Each distinct raw label is parsed once. The cache grows with the number of distinct
        // labels and is written during reads.
        if (!_wellCache.TryGetValue(raw, out var cached))
        {
            cached = WellLabelNormalizer.TryParseWell(raw, out var address) ? address.NormalizedWell : string.Empty;
            _wellCache[raw] = cached;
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

    /// <summary>
    /// Rows without a field value are grouped under "All", the same label used when no field column
    /// is mapped.
    /// </summary>
    public string ReadFov(int rowIndex)
    {
        if (_fovColumn < 0)
        {
            return "All";
        }

        var raw = _table.GetString(rowIndex, _fovColumn);
        return string.IsNullOrWhiteSpace(raw) ? "All" : raw.Trim();
    }

    /// <summary>
    /// The first count column that is valid at this row and holds a finite value supplies the
    /// count. Non-integer columns round half away from zero, so 2.5 gives 3, and negatives clamp to
    /// zero, so -2.5 gives 0. Returns null when no column yields a value.
    /// </summary>
    public int? ReadCellCount(int rowIndex)
    {
        foreach (var column in _cellCountColumns)
        {
            if (!column.IsValid[rowIndex])
            {
                continue;
            }

            var value = column.IntValues is not null
                ? column.IntValues[rowIndex]
                : Math.Round(column.Values[rowIndex], MidpointRounding.AwayFromZero);
            if (double.IsFinite(value))
            {
                return Math.Max(0, (int)value);
            }
        }

        return null;
    }

    /// <summary>
    /// -1 covers both a blank mapping and a name the table lacks.
    /// </summary>
    private static int ResolveColumn(AnalysisTable table, string? column) =>
        string.IsNullOrWhiteSpace(column) || !table.TryGetColumnIndex(column, out var index) ? -1 : index;
}
