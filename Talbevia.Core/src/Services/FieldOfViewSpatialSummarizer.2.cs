/*
 * Groups tabular feature rows into fields of view keyed by plate, well, field label and parsed
 * field index, then reports per-field and per-well cell counts, density categories and coordinate
 * bounds. Summarize validates the options, makes one pass over the rows filling a FieldAccumulator
 * per key, and turns each accumulator into a FieldOfViewSummary. Those summaries are sorted,
 * grouped into per-well summaries, and scanned for coordinate diagnostics. When a grid layout is
 * given, each row's centre is shifted by its field's grid offset before it widens the bounds.
 */
using System.Globalization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Deterministically normalises tabular feature rows into field-of-view spatial metadata.
/// </summary>
public sealed class FieldOfViewSpatialSummarizer
{
    /// <summary>
    /// Used when the well cell is absent or blank. The two reason strings below label the
    /// diagnostics built from the per-field counters.
    /// </summary>
    private const string UnknownWell = "Unknown";
    private const string UnknownFieldOfView = "Unknown";
    private const string MissingOrInvalidCoordinateReason = "MissingOrInvalidCoordinate";
    private const string FieldOutsideGridReason = "FieldOutsideGridLayout";

    /// <summary>
    /// Enumerates rows exactly once. Null rows or options throw before any row is read. Empty input
    /// gives InputRowCount 0 and empty field, well and diagnostic arrays.
    /// </summary>
    public FieldOfViewSpatialSummaryResult Summarize(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        FieldOfViewSpatialSummaryOptions options)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(options);
        ValidateOptions(options);

        // Spatial work runs only when both centre columns are named. ValidateOptions has already
        // rejected configuring just one of them.
        var includesSpatialColumns =
            !string.IsNullOrWhiteSpace(options.CenterXColumn) &&
            !string.IsNullOrWhiteSpace(options.CenterYColumn);
        var accumulators = new Dictionary<FieldKey, FieldAccumulator>();
        var inputRowCount = 0;

        foreach (var row in rows)
        {
            // Counts every row, including rows that fall back to the Unknown well or field.
            inputRowCount++;
            var plate = ReadOptional(row, options.PlateColumn);
            var well = ReadWell(row, options);
            var fieldOfView = ReadFieldOfView(row, options.FieldOfViewColumn, out var fieldIndex);
            // The key keeps the trimmed label text as well as the index. So "1" and "01" both
            // parse to index 1 but still form two separate fields.
            var key = new FieldKey(plate, well, fieldOfView, fieldIndex);

            if (!accumulators.TryGetValue(key, out var accumulator))
            {
                accumulator = new FieldAccumulator(key);
                accumulators[key] = accumulator;
            }

            // Each row counts as one observed cell. This is the fallback count when no valid
            // reported count exists.
            accumulator.ObservedCellCount++;

            // Only non-negative integer counts are kept. The SortedSet collapses repeats, so three
            // rows all reporting 40 leave a single entry.
            if (TryReadCellCount(row, options.CellCountColumn, out var reportedCellCount))
            {
                accumulator.ReportedCellCounts.Add(reportedCellCount);
            }

            if (!includesSpatialColumns)
            {
                continue;
            }

            // If either coordinate fails to parse, the row adds nothing to the bounds. It is
            // counted only as a missing-coordinate row.
            if (!RowValues.TryGetDouble(row, options.CenterXColumn, out var centerX) ||
                !RowValues.TryGetDouble(row, options.CenterYColumn, out var centerY))
            {
                accumulator.MissingCoordinateRowCount++;
                continue;
            }

            // With no layout this succeeds with zero offsets. With a layout, a field whose index
            // is non-numeric or outside the grid still has its unshifted point added to the
            // bounds, and is counted both as a coordinate row and as a grid miss.
            if (!TryGetGridOffset(fieldIndex, options.GridLayout, out var gridPosition))
            {
                accumulator.GridLayoutMissCount++;
                accumulator.Bounds.Add(centerX, centerY);
                accumulator.CoordinateRowCount++;
                continue;
            }

            // Every row of a key shares one index, so these writes store the same values each
            // time. Without a layout the offsets become 0 rather than null. They stay null only
            // when no spatial columns are configured.
            accumulator.GridColumn = gridPosition.GridColumn;
            accumulator.GridRow = gridPosition.GridRow;
            accumulator.XOffset = gridPosition.XOffset;
            accumulator.YOffset = gridPosition.YOffset;
            // Example: with Columns 3, FirstFieldIndex 1, FieldWidth 100 and FieldHeight 80, field
            // "5" lands in row 1, column 1 with offsets (100, 80). A centre of (10, 20) is then
            // recorded as (110, 100).
            accumulator.Bounds.Add(centerX + gridPosition.XOffset, centerY + gridPosition.YOffset);
            accumulator.CoordinateRowCount++;
        }

        // A null plate sorts as an empty string, so it comes first. Fields with no numeric index
        // sort after all indexed fields, and ties between them are broken by label.
        var fields = accumulators.Values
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
    /// Rows may be left unset, meaning the grid has no row limit. A zero field width or height is
    /// allowed and yields zero offsets on that axis.
    /// </summary>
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

        if (options.GridLayout.Columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Grid layout columns must be greater than zero.");
        }

        if (options.GridLayout.Rows.HasValue && options.GridLayout.Rows.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Grid layout rows must be greater than zero.");
        }

        if (options.GridLayout.FieldWidth < 0 || options.GridLayout.FieldHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Grid field width and height cannot be negative.");
        }
    }

    /// <summary>
    /// The cell count is the largest distinct reported value, or the observed row count when none
    /// was reported. Example: rows reporting 40 and 42 give 42 with
    /// HasInconsistentReportedCellCounts true. A field with no reported counts over 37 rows gives
    /// 37.
    /// </summary>
    private static FieldOfViewSummary BuildFieldSummary(FieldAccumulator accumulator, DensityQcRule rule)
    {
        var reportedCounts = accumulator.ReportedCellCounts.ToArray();
        int? reportedCellCount = reportedCounts.Length == 0 ? null : reportedCounts.Max();
        var cellCount = reportedCellCount ?? accumulator.ObservedCellCount;
        var category = Categorize(cellCount, rule);

        return new FieldOfViewSummary
        {
            Plate = accumulator.Key.Plate,
            Well = accumulator.Key.Well,
            FieldOfView = accumulator.Key.FieldOfView,
            FieldOfViewIndex = accumulator.Key.FieldOfViewIndex,
            ObservedCellCount = accumulator.ObservedCellCount,
            ReportedCellCount = reportedCellCount,
            CellCount = cellCount,
            HasInconsistentReportedCellCounts = reportedCounts.Length > 1,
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

    /// <summary>
    /// Groups by plate and well using the record struct's case-sensitive equality. Each well's
    /// fields are ordered by index, then by label. TotalCellCount sums each field's chosen count,
    /// reported or observed.
    /// </summary>
    private static IReadOnlyList<WellFieldOfViewSummary> BuildWellSummaries(IReadOnlyList<FieldOfViewSummary> fields)
    {
        return fields
            .GroupBy(
                field => new WellKey(field.Plate, field.Well),
                field => field)
            .Select(group =>
            {
                // A fresh accumulator per well, so bounds never leak between wells.
                var accumulator = new CoordinateBoundsAccumulator();
                var orderedFields = group
                    .OrderBy(field => field.FieldOfViewIndex ?? int.MaxValue)
                    .ThenBy(field => field.FieldOfView, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                foreach (var field in orderedFields)
                {
                    // Adding each field's minimum and maximum corners reproduces the union of the
                    // field rectangles. Fields with null bounds contribute nothing, and a well
                    // where every field has null bounds gets null.
                    accumulator.Add(field.CoordinateBounds);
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
                    CoordinateBounds = accumulator.ToBounds(),
                    CoordinateRowCount = orderedFields.Sum(field => field.CoordinateRowCount),
                    MissingCoordinateRowCount = orderedFields.Sum(field => field.MissingCoordinateRowCount),
                    Fields = orderedFields
                };
            })
            .OrderBy(summary => summary.Plate ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(summary => summary.Well, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Emits up to two entries per field, the missing-coordinate entry before the grid entry.
    /// Entries follow the already sorted field order.
    /// </summary>
    private static IReadOnlyList<MissingCoordinateDiagnostic> BuildMissingCoordinateDiagnostics(
        IReadOnlyList<FieldOfViewSummary> fields)
    {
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
    /// Both limits are inclusive, and the minimum is checked first. Example with minimum 50 and
    /// maximum 500: 49 is Sparse, 50 and 500 are Acceptable, 501 is Dense. A missing limit disables
    /// that side, and negative counts are Ambiguous.
    /// </summary>
    private static FieldDensityCategory Categorize(int cellCount, DensityQcRule rule)
    {
        if (cellCount < 0)
        {
            return FieldDensityCategory.Ambiguous;
        }

        if (rule.MinimumCellCount.HasValue && cellCount < rule.MinimumCellCount.Value)
        {
            return FieldDensityCategory.Sparse;
        }

        if (rule.MaximumCellCount.HasValue && cellCount > rule.MaximumCellCount.Value)
        {
            return FieldDensityCategory.Dense;
        }

        return FieldDensityCategory.Acceptable;
    }

    /// <summary>
    /// Any category other than the three listed maps to the acceptable label. A label is returned
    /// as it stands on the rule and may be null.
    /// </summary>
    private static string? LabelFor(FieldDensityCategory category, DensityQcRule rule)
    {
        return category switch
        {
            FieldDensityCategory.Sparse => rule.TooSparseLabel,
            FieldDensityCategory.Dense => rule.TooDenseLabel,
            FieldDensityCategory.Ambiguous => rule.AmbiguousLabel,
            _ => rule.AcceptableLabel
        };
    }

    /// <summary>
    /// Returns null when the column is unnamed, absent from the row, or blank; otherwise the
    /// trimmed text.
    /// </summary>
    private static string? ReadOptional(IReadOnlyDictionary<string, string> row, string? column)
    {
        return string.IsNullOrWhiteSpace(column) ||
               !RowValues.TryGetString(row, column, out var value) ||
               string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Normalisation applies only when enabled and the parse succeeds. Otherwise the trimmed raw
    /// text is used, so an unparsable label still forms its own group.
    /// </summary>
    private static string ReadWell(
        IReadOnlyDictionary<string, string> row,
        FieldOfViewSpatialSummaryOptions options)
    {
        if (!RowValues.TryGetString(row, options.WellColumn, out var raw) ||
            string.IsNullOrWhiteSpace(raw))
        {
            return UnknownWell;
        }

        if (options.NormalizeWellLabels &&
            WellLabelNormalizer.TryParseWell(raw, out var well))
        {
            return well.NormalizedWell;
        }

        return raw.Trim();
    }

    /// <summary>
    /// The label is returned trimmed. The index is set only when that text is integral, so "3.0"
    /// yields index 3 with label "3.0", and "A" yields a null index.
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

        var fieldOfView = raw.Trim();
        if (TryParseInteger(fieldOfView, out var parsed))
        {
            fieldIndex = parsed;
        }

        return fieldOfView;
    }

    /// <summary>
    /// A row counts as having a reported value only when the column is named, present, non-blank,
    /// integral and non-negative.
    /// </summary>
    private static bool TryReadCellCount(
        IReadOnlyDictionary<string, string> row,
        string? column,
        out int cellCount)
    {
        cellCount = 0;
        if (string.IsNullOrWhiteSpace(column) ||
            !RowValues.TryGetString(row, column, out var raw) ||
            string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        return TryParseInteger(raw.Trim(), out cellCount) && cellCount >= 0;
    }

    /// <summary>
    /// First tries a strict integer parse, then a floating-point parse in the invariant culture
    /// that allows decimals, thousands separators and exponents. Example: "1,200" gives 1200 and
    /// "2.5E1" gives 25, while "2.5" is rejected.
    /// </summary>
    private static bool TryParseInteger(string raw, out int value)
    {
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // Reset so that every failing path below reports zero.
        value = 0;
        if (!double.TryParse(
                raw,
                NumberStyles.AllowLeadingWhite |
                NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint |
                NumberStyles.AllowThousands |
                NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out var parsed) ||
            parsed < int.MinValue ||
            parsed > int.MaxValue)
        {
            return false;
        }

        var rounded = Math.Round(parsed);
        // The tolerance absorbs tiny representation error, so "3.0000000001" is accepted as 3.
        if (Math.Abs(parsed - rounded) > 0.000000001)
        {
            return false;
        }

        value = (int)rounded;
        return true;
    }

    /// <summary>
    /// Maps an index row-major: indices fill the columns left to right, then move to the next row.
    /// ValidateOptions guarantees Columns is positive, so the division and modulo below are
    /// defined.
    /// </summary>
    private static bool TryGetGridOffset(
        int? fieldIndex,
        FieldOfViewGridLayout? layout,
        out GridPosition gridPosition)
    {
        // Assigned up front so the out parameter has a value on every early false return.
        gridPosition = default;

        if (layout is null)
        {
            gridPosition = new GridPosition(null, null, 0, 0);
            return true;
        }

        if (!fieldIndex.HasValue)
        {
            return false;
        }

        // Indices below FirstFieldIndex fall before the grid and are treated as misses.
        var zeroBased = fieldIndex.Value - layout.FirstFieldIndex;
        if (zeroBased < 0)
        {
            return false;
        }

        var row = zeroBased / layout.Columns;
        var column = zeroBased % layout.Columns;
        if (layout.Rows.HasValue && row >= layout.Rows.Value)
        {
            return false;
        }

        gridPosition = new GridPosition(
            column,
            row,
            column * layout.FieldWidth,
            row * layout.FieldHeight);

        return true;
    }

    /// <summary>
    /// Mutable state for one key, filled only during the Summarize loop and read once by
    /// BuildFieldSummary.
    /// </summary>
    private sealed class FieldAccumulator
    {
        public FieldAccumulator(FieldKey key)
        {
            Key = key;
        }

        public FieldKey Key { get; }

        public int ObservedCellCount { get; set; }

        public SortedSet<int> ReportedCellCounts { get; } = new();

        public CoordinateBoundsAccumulator Bounds { get; } = new();

        public int CoordinateRowCount { get; set; }

        public int MissingCoordinateRowCount { get; set; }

        public int GridLayoutMissCount { get; set; }

        public int? GridColumn { get; set; }

        public int? GridRow { get; set; }

        public double? XOffset { get; set; }

        public double? YOffset { get; set; }
    }

    /// <summary>
    /// Tracks a running minimum and maximum on each axis.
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
            // The first point seeds all four extremes instead of being compared against
            // uninitialised fields.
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
        /// Adding two opposite corners is enough to widen the box to cover a whole rectangle.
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
        /// Null when no point was ever added, letting callers tell "no coordinates" apart from a
        /// real box.
        /// </summary>
        public CoordinateBounds? ToBounds()
        {
            return _hasValue
                ? new CoordinateBounds(_minimumX, _maximumX, _minimumY, _maximumY)
                : null;
        }
    }

    /// <summary>
    /// Value equality with case-sensitive ordinal string comparison. So "a1" and "A1" stay separate
    /// fields unless well normalisation maps them to one label.
    /// </summary>
    private readonly record struct FieldKey(
        string? Plate,
        string Well,
        string FieldOfView,
        int? FieldOfViewIndex);

    private readonly record struct WellKey(string? Plate, string Well);

    /// <summary>
    /// The grid cell is null and the offsets zero when no layout is configured.
    /// </summary>
    private readonly record struct GridPosition(
        int? GridColumn,
        int? GridRow,
        double XOffset,
        double YOffset);
}
