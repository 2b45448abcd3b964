/*
 * Groups per-cell rows into fields of view, each keyed by plate, well, field label and parsed
 * field index, then rolls the fields up into per-well summaries and coordinate diagnostics. The
 * two Summarize overloads read either a typed column table or string-keyed dictionary rows. Both
 * fill the same map of FieldAccumulator objects and finish in BuildResult, so their paired reader
 * helpers must parse values the same way. Each row adds one to its field's observed count and may
 * add a non-negative reported cell count. When both center columns are configured, it also adds
 * either a point to the field's bounds, shifted by the grid offset when a layout is set, or a
 * missing-coordinate tally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Holds no instance state: every tally lives in locals of a single Summarize call, so one instance
/// can serve any number of calls.
/// </summary>
public sealed class FieldOfViewSpatialSummarizer
{
    /// <summary>
    /// A blank or absent well cell becomes this literal label, so all such rows pool into one real
    /// well group rather than being dropped.
    /// </summary>
    private const string UnknownWell = "Unknown";
    private const string UnknownFieldOfView = "Unknown";
    /// <summary>
    /// Reason text written on diagnostics for fields that had rows without parseable center
    /// coordinates.
    /// </summary>
    private const string MissingOrInvalidCoordinateReason = "MissingOrInvalidCoordinate";
    /// <summary>
    /// Reason text written on diagnostics for fields whose index could not be placed on the
    /// configured grid.
    /// </summary>
    private const string FieldOutsideGridReason = "FieldOutsideGridLayout";

    /// <summary>
    /// Column-backed path. Reads the configured plate, well, field-of-view, cell-count
    /// and center columns straight off a typed <see cref="AnalysisTable"/> via
    /// <see cref="AnalysisTable.TryGetColumn"/>, avoiding the per-row Dictionary
    /// allocation and string-keyed lookups of the dictionary-row path.
    /// </summary>
    public FieldOfViewSpatialSummaryResult Summarize(
        AnalysisTable table,
        FieldOfViewSpatialSummaryOptions options,
        bool includedRowsOnly = false,
        string includeColumn = "IncludeInAnalysis")
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);

        // Coordinates are handled only when both center column names are set; ValidateOptions has
        // already rejected a setup that names only one of them.
        var includeCoordinates = !string.IsNullOrWhiteSpace(options.CenterXColumn)
                                 && !string.IsNullOrWhiteSpace(options.CenterYColumn);

        // The Try results are ignored; every reader below accepts a null column, so an absent
        // column yields Unknown or null values instead of an exception.
        table.TryGetColumn(options.PlateColumn, out var plateColumn);
        table.TryGetColumn(options.WellColumn, out var wellColumn);
        table.TryGetColumn(options.FieldOfViewColumn, out var fovColumn);
        table.TryGetColumn(options.CellCountColumn, out var cellCountColumn);
        table.TryGetColumn(options.CenterXColumn, out var centerXColumn);
        table.TryGetColumn(options.CenterYColumn, out var centerYColumn);
        table.TryGetColumn(includeColumn, out var includeColumnRef);

        var rowCount = table.RowCount;
        var fieldsByKey = new Dictionary<FieldKey, FieldAccumulator>();
        var inputRowCount = 0;

        for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
        {
            // Keeps only rows whose include cell reads "true" in any letter case. If the include
            // column cannot be found, every row is skipped and InputRowCount is 0.
            if (includedRowsOnly)
            {
                var includeValue = includeColumnRef?.GetString(rowIndex);
                if (includeValue is null || !string.Equals(includeValue, "true", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            // Counts only rows that passed the include filter, so InputRowCount can be lower than
            // table.RowCount.
            inputRowCount++;

            var plate = ReadOptional(plateColumn, rowIndex);
            var well = ReadWell(wellColumn, rowIndex, options.NormalizeWellLabels);
            var fovLabel = ReadFieldOfView(fovColumn, rowIndex, out var fieldIndex);
            // The key holds both the trimmed label and the parsed index, so labels "1" and "01"
            // form two separate fields even though both parse to index 1.
            var key = new FieldKey(plate, well, fovLabel, fieldIndex);

            if (!fieldsByKey.TryGetValue(key, out var accumulator))
            {
                accumulator = new FieldAccumulator(key);
                fieldsByKey.Add(key, accumulator);
            }

            // Incremented for every row, whether or not its coordinates or cell count parse. It
            // becomes the fallback CellCount when no row reports a count.
            accumulator.ObservedCellCount++;
            if (TryReadCellCount(cellCountColumn, rowIndex, out var cellCount))
            {
                // The set collapses repeats, so three rows that all report 40 store one value.
                accumulator.ReportedCellCounts.Add(cellCount);
            }

            if (includeCoordinates)
            {
                // A center column missing from the table counts as a failed read here, so every
                // row of every field lands in MissingCoordinateRowCount.
                if (centerXColumn is null
                    || centerYColumn is null
                    || !centerXColumn.TryGetDouble(rowIndex, out var x)
                    || !centerYColumn.TryGetDouble(rowIndex, out var y))
                {
                    accumulator.MissingCoordinateRowCount++;
                    continue;
                }

                AccumulateCoordinates(accumulator, fieldIndex, x, y, options.GridLayout);
            }
        }

        return BuildResult(fieldsByKey, inputRowCount, options);
    }

    /// <summary>
    /// Dictionary-row path: it has no include filter, so every enumerated row counts toward
    /// InputRowCount. The sequence is enumerated once.
    /// </summary>
    public FieldOfViewSpatialSummaryResult Summarize(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        FieldOfViewSpatialSummaryOptions options)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);

        var includeCoordinates = !string.IsNullOrWhiteSpace(options.CenterXColumn)
                                 && !string.IsNullOrWhiteSpace(options.CenterYColumn);
        var fieldsByKey = new Dictionary<FieldKey, FieldAccumulator>();
        var inputRowCount = 0;

        foreach (var row in rows)
        {
            inputRowCount++;
            var plate = ReadOptional(row, options.PlateColumn);
            var well = ReadWell(row, options);
            var fieldLabel = ReadFieldOfView(row, options.FieldOfViewColumn, out var fieldIndex);
            var key = new FieldKey(plate, well, fieldLabel, fieldIndex);

            if (!fieldsByKey.TryGetValue(key, out var accumulator))
            {
                accumulator = new FieldAccumulator(key);
                fieldsByKey[key] = accumulator;
            }

            accumulator.ObservedCellCount++;
            if (TryReadCellCount(row, options.CellCountColumn, out var cellCount))
            {
                accumulator.ReportedCellCounts.Add(cellCount);
            }

            if (includeCoordinates)
            {
                // A failed read of either center value marks the row as missing; the row still
                // counted toward ObservedCellCount above.
                if (!RowValues.TryGetDouble(row, options.CenterXColumn, out var x)
                    || !RowValues.TryGetDouble(row, options.CenterYColumn, out var y))
                {
                    accumulator.MissingCoordinateRowCount++;
                    continue;
                }

                AccumulateCoordinates(accumulator, fieldIndex, x, y, options.GridLayout);
            }
        }

        return BuildResult(fieldsByKey, inputRowCount, options);
    }

    private static FieldOfViewSpatialSummaryResult BuildResult(
        IReadOnlyDictionary<FieldKey, FieldAccumulator> fieldsByKey,
        int inputRowCount,
        FieldOfViewSpatialSummaryOptions options)
    {
        // Fields without a plate sort first, because null becomes the empty string. Within a well,
        // numeric indexes come first in ascending order and non-numeric labels after them, since a
        // null index sorts as int.MaxValue; labels "10", "2" and "A" end up as 2, 10, A.
        var fields = fieldsByKey.Values
            .Select(accumulator => BuildFieldSummary(accumulator, options.DensityRule))
            .OrderBy(summary => summary.Plate ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(summary => summary.Well, StringComparer.OrdinalIgnoreCase)
            .ThenBy(summary => summary.FieldOfViewIndex ?? int.MaxValue)
            .ThenBy(summary => summary.FieldOfView, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return new FieldOfViewSpatialSummaryResult
        {
            InputRowCount = inputRowCount,
            Fields = fields,
            Wells = BuildWellSummaries(fields),
            MissingCoordinateDiagnostics = BuildMissingCoordinateDiagnostics(fields)
        };
    }

    /// <summary>
    /// With no layout, TryGetGridOffset succeeds with zero offsets and null grid cells, so raw
    /// points are stored. XOffset and YOffset then become 0 and stay null only for fields without
    /// any coordinate row.
    /// </summary>
    private static void AccumulateCoordinates(
        FieldAccumulator field,
        int? fieldIndex,
        double x,
        double y,
        FieldOfViewGridLayout? gridLayout)
    {
        if (!TryGetGridOffset(fieldIndex, gridLayout, out var gridPosition))
        {
            // An unplaceable row still widens the bounds, unshifted, and still counts in
            // CoordinateRowCount. Because the index is part of the key, all rows of one field
            // either all hit or all miss the grid.
            field.GridLayoutMissCount++;
            field.Bounds.Add(x, y);
            field.CoordinateRowCount++;
            return;
        }

        // The values are overwritten on each row, but every row of this accumulator shares one
        // field index and therefore gets the same grid position.
        field.GridColumn = gridPosition.GridColumn;
        field.GridRow = gridPosition.GridRow;
        field.XOffset = gridPosition.XOffset;
        field.YOffset = gridPosition.YOffset;
        field.Bounds.Add(x + gridPosition.XOffset, y + gridPosition.YOffset);
        field.CoordinateRowCount++;
    }

    private static void ValidateOptions(FieldOfViewSpatialSummaryOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(options.WellColumn);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.FieldOfViewColumn);
        ArgumentNullException.ThrowIfNull(options.DensityRule);

        var hasCenterX = !string.IsNullOrWhiteSpace(options.CenterXColumn);
        var hasCenterY = !string.IsNullOrWhiteSpace(options.CenterYColumn);
        if (hasCenterX != hasCenterY)
        {
            throw new ArgumentException("Center X and center Y columns must be configured together.", nameof(options));
        }

        if (options.GridLayout is null)
        {
            return;
        }

        // Columns is the divisor in TryGetGridOffset, so zero or a negative value is refused here.
        if (options.GridLayout.Columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Grid layout columns must be greater than zero.");
        }

        // A null Rows value leaves the grid unbounded downward; only a set value is range-checked.
        if (options.GridLayout.Rows is not null && options.GridLayout.Rows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Grid layout rows must be greater than zero.");
        }

        // Zero width or height is allowed and gives zero offsets along that axis.
        if (options.GridLayout.FieldWidth < 0 || options.GridLayout.FieldHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Grid field width and height cannot be negative.");
        }
    }

    private static FieldOfViewSummary BuildFieldSummary(FieldAccumulator accumulator, DensityQcRule rule)
    {
        // SortedSet enumerates in ascending order, so the array is sorted and its last element is
        // the maximum.
        var distinctReported = accumulator.ReportedCellCounts.ToArray();
        // With reports {40, 42} CellCount is 42 and the counts are flagged as inconsistent. With
        // no reports, a field of three rows gets CellCount 3.
        var cellCount = distinctReported.Length == 0
            ? accumulator.ObservedCellCount
            : distinctReported.Max();
        var category = Categorize(cellCount, rule);

        return new FieldOfViewSummary
        {
            Plate = accumulator.Key.Plate,
            Well = accumulator.Key.Well,
            FieldOfView = accumulator.Key.FieldOfView,
            FieldOfViewIndex = accumulator.Key.FieldOfViewIndex,
            ObservedCellCount = accumulator.ObservedCellCount,
            ReportedCellCount = distinctReported.Length == 0 ? null : distinctReported.Max(),
            CellCount = cellCount,
            HasInconsistentReportedCellCounts = distinctReported.Length > 1,
            DensityCategory = category,
            DensityLabel = LabelFor(category, rule),
            GridColumn = accumulator.GridColumn,
            GridRow = accumulator.GridRow,
            XOffset = accumulator.XOffset,
            YOffset = accumulator.YOffset,
            CoordinateBounds = accumulator.Bounds.ToBounds(),
            CoordinateRowCount = accumulator.CoordinateRowCount,
            MissingCoordinateRowCount = accumulator.MissingCoordinateRowCount,
            GridLayoutOutOfRangeRowCount = accumulator.GridLayoutMissCount
        };
    }

    private static IReadOnlyList<WellFieldOfViewSummary> BuildWellSummaries(
        IReadOnlyList<FieldOfViewSummary> fields)
    {
        // Fields are grouped by plate and well, then re-sorted inside the well by index and label.
        // The well bounds are the union of the field boxes, and fields with null bounds add
        // nothing.
        return fields
            .GroupBy(field => new WellKey(field.Plate, field.Well))
            .Select(group =>
            {
                var boundsAccumulator = new CoordinateBoundsAccumulator();
                var orderedFields = group
                    .OrderBy(field => field.FieldOfViewIndex ?? int.MaxValue)
                    .ThenBy(field => field.FieldOfView, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                foreach (var field in orderedFields)
                {
                    boundsAccumulator.Add(field.CoordinateBounds);
                }

                return new WellFieldOfViewSummary
                {
                    Plate = group.Key.Plate,
                    Well = group.Key.Well,
                    FieldCount = orderedFields.Length,
                    TotalCellCount = orderedFields.Sum(field => field.CellCount),
                    SparseFieldCount = orderedFields.Count(field => field.DensityCategory == FieldDensityCategory.Sparse),
                    AcceptableFieldCount = orderedFields.Count(field => field.DensityCategory == FieldDensityCategory.Acceptable),
                    DenseFieldCount = orderedFields.Count(field => field.DensityCategory == FieldDensityCategory.Dense),
                    AmbiguousFieldCount = orderedFields.Count(field => field.DensityCategory == FieldDensityCategory.Ambiguous),
                    CoordinateBounds = boundsAccumulator.ToBounds(),
                    CoordinateRowCount = orderedFields.Sum(field => field.CoordinateRowCount),
                    MissingCoordinateRowCount = orderedFields.Sum(field => field.MissingCoordinateRowCount),
                    Fields = orderedFields
                };
            })
            .OrderBy(summary => summary.Plate ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(summary => summary.Well, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<MissingCoordinateDiagnostic> BuildMissingCoordinateDiagnostics(
        IReadOnlyList<FieldOfViewSummary> fields)
    {
        // A field can add up to two entries, with the missing-coordinate entry placed before the
        // outside-grid entry.
        var diagnostics = new List<MissingCoordinateDiagnostic>();
        foreach (var field in fields)
        {
            if (field.MissingCoordinateRowCount > 0)
            {
                diagnostics.Add(new MissingCoordinateDiagnostic
                {
                    Plate = field.Plate,
                    Well = field.Well,
                    FieldOfView = field.FieldOfView,
                    FieldOfViewIndex = field.FieldOfViewIndex,
                    Reason = MissingOrInvalidCoordinateReason,
                    RowCount = field.MissingCoordinateRowCount
                });
            }

            if (field.GridLayoutOutOfRangeRowCount > 0)
            {
                diagnostics.Add(new MissingCoordinateDiagnostic
                {
                    Plate = field.Plate,
                    Well = field.Well,
                    FieldOfView = field.FieldOfView,
                    FieldOfViewIndex = field.FieldOfViewIndex,
                    Reason = FieldOutsideGridReason,
                    RowCount = field.GridLayoutOutOfRangeRowCount
                });
            }
        }

        return diagnostics.ToArray();
    }

    /// <summary>
    /// Bounds are inclusive on the acceptable side. With a minimum of 50 and a maximum of 500,
    /// counts 49, 50, 500 and 501 become Sparse, Acceptable, Acceptable and Dense. A null limit
    /// disables that check.
    /// </summary>
    internal static FieldDensityCategory Categorize(int cellCount, DensityQcRule rule)
    {
        // The summarizer's own counts are never negative, so only other internal callers can reach
        // Ambiguous.
        if (cellCount < 0)
        {
            return FieldDensityCategory.Ambiguous;
        }

        // The minimum is tested first, so if a rule's minimum exceeds its maximum, a count below
        // the minimum is reported as Sparse.
        if (rule.MinimumCellCount is not null && cellCount < rule.MinimumCellCount.Value)
        {
            return FieldDensityCategory.Sparse;
        }

        if (rule.MaximumCellCount is not null && cellCount > rule.MaximumCellCount.Value)
        {
            return FieldDensityCategory.Dense;
        }

        return FieldDensityCategory.Acceptable;
    }

    internal static string LabelFor(FieldDensityCategory category, DensityQcRule rule)
    {
        // Every category not matched here, including Acceptable, maps to the acceptable label.
        return category switch
        {
            FieldDensityCategory.Sparse => rule.TooSparseLabel,
            FieldDensityCategory.Dense => rule.TooDenseLabel,
            FieldDensityCategory.Ambiguous => rule.AmbiguousLabel,
            _ => rule.AcceptableLabel
        };
    }

    private static string? ReadOptional(
        IReadOnlyDictionary<string, string> row,
        string column)
    {
        // A blank column name makes the value optional: the plate becomes null instead of
        // triggering a lookup.
        if (string.IsNullOrWhiteSpace(column)
            || !RowValues.TryGetString(row, column, out var raw)
            || string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return raw.Trim();
    }

    private static string? ReadOptional(TableColumn? column, int rowIndex)
    {
        var raw = column?.GetString(rowIndex);
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    private static string ReadWell(
        IReadOnlyDictionary<string, string> row,
        FieldOfViewSpatialSummaryOptions options)
    {
        // Label normalization is applied only when enabled and only if parsing succeeds; otherwise
        // the trimmed raw text is used as the well label.
        if (!RowValues.TryGetString(row, options.WellColumn, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return UnknownWell;
        }

        if (options.NormalizeWellLabels && WellLabelNormalizer.TryParseWell(raw, out var wellAddress))
        {
            return wellAddress.NormalizedWell;
        }

        return raw.Trim();
    }

    /// <summary>
    /// Table counterpart of the dictionary ReadWell; it must keep the same fallbacks so both paths
    /// group wells identically.
    /// </summary>
    private static string ReadWell(TableColumn? column, int rowIndex, bool normalizeWellLabels)
    {
        var raw = column?.GetString(rowIndex);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return UnknownWell;
        }

        if (normalizeWellLabels && WellLabelNormalizer.TryParseWell(raw, out var wellAddress))
        {
            return wellAddress.NormalizedWell;
        }

        return raw.Trim();
    }

    /// <summary>
    /// Returns the trimmed label and sets the index whenever TryParseInteger accepts it, so "3.0"
    /// yields index 3 while keeping its own label.
    /// </summary>
    private static string ReadFieldOfView(
        IReadOnlyDictionary<string, string> row,
        string column,
        out int? fieldIndex)
    {
        fieldIndex = null;
        if (!RowValues.TryGetString(row, column, out var raw) || string.IsNullOrWhiteSpace(raw))
        {
            return UnknownFieldOfView;
        }

        var fieldLabel = raw.Trim();
        if (TryParseInteger(fieldLabel, out var parsed))
        {
            fieldIndex = parsed;
        }

        return fieldLabel;
    }

    /// <summary>
    /// Table counterpart of the dictionary ReadFieldOfView, with the same trimming and index rules.
    /// </summary>
    private static string ReadFieldOfView(TableColumn? column, int rowIndex, out int? fieldIndex)
    {
        fieldIndex = null;
        var raw = column?.GetString(rowIndex);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return UnknownFieldOfView;
        }

        var fieldLabel = raw.Trim();
        if (TryParseInteger(fieldLabel, out var parsed))
        {
            fieldIndex = parsed;
        }

        return fieldLabel;
    }

    private static bool TryReadCellCount(
        IReadOnlyDictionary<string, string> row,
        string column,
        out int cellCount)
    {
        cellCount = 0;
        if (string.IsNullOrWhiteSpace(column)
            || !RowValues.TryGetString(row, column, out var raw)
            || string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Negative counts are rejected, so a reported count of -5 adds nothing to
        // ReportedCellCounts.
        return TryParseInteger(raw.Trim(), out cellCount) && cellCount >= 0;
    }

    private static bool TryReadCellCount(TableColumn? column, int rowIndex, out int cellCount)
    {
        cellCount = 0;
        if (column is null)
        {
            return false;
        }

        // A typed integer read is tried first; text is parsed only when that read fails.
        if (column.TryGetInt32(rowIndex, out cellCount))
        {
            return cellCount >= 0;
        }

        var raw = column.GetString(rowIndex);
        if (!string.IsNullOrWhiteSpace(raw) && TryParseInteger(raw.Trim(), out cellCount))
        {
            return cellCount >= 0;
        }

        return false;
    }

    /// <summary>
    /// Starts with a strict integer parse. The fallback accepts table-style numbers such as "1,200"
    /// giving 1200 or "1.5e2" giving 150, but it rejects "12.5" because the value must lie within
    /// 1e-9 of a whole number.
    /// </summary>
    private static bool TryParseInteger(string raw, out int value)
    {
        if (int.TryParse(
                raw,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value))
        {
            return true;
        }

        value = 0;
        const NumberStyles tableNumericStyle = NumberStyles.AllowLeadingWhite
                                               | NumberStyles.AllowTrailingWhite
                                               | NumberStyles.AllowLeadingSign
                                               | NumberStyles.AllowDecimalPoint
                                               | NumberStyles.AllowThousands
                                               | NumberStyles.AllowExponent;
        if (!double.TryParse(raw, tableNumericStyle, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        // The range check runs before rounding; because int.MaxValue is itself whole, the rounded
        // value still fits in the cast below.
        if (parsed < int.MinValue || parsed > int.MaxValue)
        {
            return false;
        }

        var rounded = Math.Round(parsed);
        if (Math.Abs(parsed - rounded) > 0.000000001)
        {
            return false;
        }

        value = (int)rounded;
        return true;
    }

    /// <summary>
    /// Places fields in row-major order. With FirstFieldIndex 1, Columns 3, FieldWidth 100 and
    /// FieldHeight 80, index 5 gives zero-based 4, row 1, column 1 and offset (100, 80). With Rows
    /// set to 2, index 7 lands in row 2 and is rejected.
    /// </summary>
    private static bool TryGetGridOffset(
        int? fieldIndex,
        FieldOfViewGridLayout? layout,
        out GridPosition gridPosition)
    {
        // Assigned up front because every early false return must still set the out value.
        gridPosition = default;
        if (layout is null)
        {
            gridPosition = new GridPosition(null, null, 0, 0);
            return true;
        }

        // A layout is set but the label was not an integer, so the field cannot be placed.
        if (fieldIndex is null)
        {
            return false;
        }

        var zeroBased = fieldIndex.Value - layout.FirstFieldIndex;
        if (zeroBased < 0)
        {
            return false;
        }

        var gridRow = zeroBased / layout.Columns;
        var gridColumn = zeroBased % layout.Columns;

        if (layout.Rows is not null && gridRow >= layout.Rows.Value)
        {
            return false;
        }

        gridPosition = new GridPosition(
            gridColumn,
            gridRow,
            gridColumn * layout.FieldWidth,
            gridRow * layout.FieldHeight);
        return true;
    }

    /// <summary>
    /// Mutable tallies for one field key, created the first time a row with that key appears and
    /// read once by BuildFieldSummary.
    /// </summary>
    private sealed class FieldAccumulator(FieldKey key)
    {
        public FieldKey Key { get; } = key;
        public int ObservedCellCount { get; set; }
        public int CoordinateRowCount { get; set; }
        public int MissingCoordinateRowCount { get; set; }
        public int GridLayoutMissCount { get; set; }
        public int? GridColumn { get; set; }
        public int? GridRow { get; set; }
        public double? XOffset { get; set; }
        public double? YOffset { get; set; }
        public SortedSet<int> ReportedCellCounts { get; } = new();
        public CoordinateBoundsAccumulator Bounds { get; } = new();
    }

    /// <summary>
    /// Grows an axis-aligned box point by point; _hasValue tells an empty box apart from a real one
    /// at the origin.
    /// </summary>
    private sealed class CoordinateBoundsAccumulator
    {
        private double _minimumX;
        private double _maximumX;
        private double _minimumY;
        private double _maximumY;
        private bool _hasValue;

        public void Add(double x, double y)
        {
            if (!_hasValue)
            {
                _minimumX = x;
                _maximumX = x;
                _minimumY = y;
                _maximumY = y;
                _hasValue = true;
                return;
            }

            _minimumX = Math.Min(_minimumX, x);
            _maximumX = Math.Max(_maximumX, x);
            _minimumY = Math.Min(_minimumY, y);
            _maximumY = Math.Max(_maximumY, y);
        }

        /// <summary>
        /// Adding the two opposite corners is enough to union a whole box into this one; null boxes
        /// are ignored.
        /// </summary>
        public void Add(CoordinateBounds? bounds)
        {
            if (bounds is null)
            {
                return;
            }

            Add(bounds.MinimumX, bounds.MinimumY);
            Add(bounds.MaximumX, bounds.MaximumY);
        }

        /// <summary>
        /// Returns null when no point was ever added.
        /// </summary>
        public CoordinateBounds? ToBounds()
        {
            return _hasValue
                ? new CoordinateBounds(_minimumX, _maximumX, _minimumY, _maximumY)
                : null;
        }
    }

    /// <summary>
    /// Record-struct equality compares strings ordinally and case-sensitively, so "a1" and "A1" are
    /// separate fields unless normalization maps them to one label, even though sorting ignores
    /// case.
    /// </summary>
    private readonly record struct FieldKey(
        string? Plate,
        string Well,
        string FieldOfView,
        int? FieldOfViewIndex);

    /// <summary>
    /// Grouping key for wells, with the same case-sensitive equality as FieldKey.
    /// </summary>
    private readonly record struct WellKey(string? Plate, string Well);

    /// <summary>
    /// Grid cells are null when no layout is configured, while the offsets are then 0.
    /// </summary>
    private readonly record struct GridPosition(
        int? GridColumn,
        int? GridRow,
        double XOffset,
        double YOffset);
}
