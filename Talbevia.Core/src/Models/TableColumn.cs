using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Talbevia.Core.Models;

/// <summary>
/// One immutable typed column in an <see cref="AnalysisTable"/>.
/// </summary>
public sealed class TableColumn
{
    /// <summary>
    /// Exactly one value array is non-null, chosen by Kind. The bitmap is used only by numeric
    /// kinds.
    /// </summary>
    private readonly double[]? _doubleValues;
    private readonly int[]? _intValues;
    private readonly string?[]? _stringValues;
    private readonly ulong[]? _validityBits;

    private TableColumn(
        string name,
        TableColumnKind kind,
        int count,
        double[]? doubleValues,
        int[]? intValues,
        string?[]? stringValues,
        ulong[]? validityBits)
    {
        Name = name;
        Kind = kind;
        Count = count;
        _doubleValues = doubleValues;
        _intValues = intValues;
        _stringValues = stringValues;
        _validityBits = validityBits;
    }

    /// <summary>
    /// Gets the column name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the typed column kind.
    /// </summary>
    public TableColumnKind Kind { get; }

    /// <summary>
    /// Gets the number of rows in the column.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Gets a zero-copy view of double values. The memory implementation aliases the column storage.
    /// </summary>
    public ReadOnlyMemory<double> DoubleData => _doubleValues is null
        ? ReadOnlyMemory<double>.Empty
        : _doubleValues;

    /// <summary>
    /// Gets a zero-copy view of integer values. The memory implementation aliases the column storage.
    /// </summary>
    public ReadOnlyMemory<int> IntData => _intValues is null
        ? ReadOnlyMemory<int>.Empty
        : _intValues;

    /// <summary>
    /// Gets a zero-copy view of string values. The memory implementation aliases the column storage.
    /// </summary>
    public ReadOnlyMemory<string?> StringData => _stringValues is null
        ? ReadOnlyMemory<string?>.Empty
        : _stringValues;

    /// <summary>
    /// Gets a string representation for inspection and diagnostics. Native analyzers should use typed data directly.
    /// </summary>
    public string? GetString(int rowIndex)
    {
        ValidateRowIndex(rowIndex);
        return GetStringUnchecked(rowIndex);
    }

    /// <summary>
    /// Returns true when the typed value is null or missing.
    /// </summary>
    public bool IsNull(int rowIndex)
    {
        ValidateRowIndex(rowIndex);
        if (Kind == TableColumnKind.String)
        {
            // String columns mark missing rows with null entries instead of a bitmap.
            return _stringValues![rowIndex] is null;
        }

        return !IsValidUnchecked(rowIndex);
    }

    /// <summary>
    /// Attempts to get a row as a double without creating a string.
    /// </summary>
    public bool TryGetDouble(int rowIndex, out double value)
    {
        ValidateRowIndex(rowIndex);
        // The out value is 0 whenever the method returns false.
        value = 0;
        if (!IsValidUnchecked(rowIndex))
        {
            return false;
        }

        switch (Kind)
        {
            case TableColumnKind.Double:
                value = _doubleValues![rowIndex];
                return true;
            case TableColumnKind.Int:
                value = _intValues![rowIndex];
                return true;
            case TableColumnKind.String:
                // The validity check above guarantees a non-null string here. Invariant culture
                // with AllowThousands means "1,234.5" parses as 1234.5 whatever the current
                // culture.
                return double.TryParse(
                    _stringValues![rowIndex]!,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture,
                    out value);
            default:
                return false;
        }
    }

    /// <summary>
    /// Attempts to get an integer row without string allocation or double rounding.
    /// </summary>
    public bool TryGetInt32(int rowIndex, out int value)
    {
        ValidateRowIndex(rowIndex);
        value = 0;
        // Double columns are never converted, so callers get no silent rounding or truncation.
        if (Kind != TableColumnKind.Int || !IsValidUnchecked(rowIndex))
        {
            return false;
        }

        value = _intValues![rowIndex];
        return true;
    }

    /// <summary>
    /// These return the stored arrays themselves, which the public Data views also alias; writing
    /// to them changes the column.
    /// </summary>
    internal double[]? DoubleValues => _doubleValues;

    internal int[]? IntValues => _intValues;

    internal string?[]? StringValues => _stringValues;

    internal ulong[]? ValidityBits => _validityBits;

    /// <summary>
    /// This skips ValidateRowIndex, so callers must pass an index below Count.
    /// </summary>
    internal string? GetStringUnchecked(int rowIndex)
    {
        switch (Kind)
        {
            case TableColumnKind.String:
                return _stringValues![rowIndex];
            case TableColumnKind.Double:
                // The "R" format round-trips, so parsing the text gives back the same double.
                return IsValidUnchecked(rowIndex)
                    ? _doubleValues![rowIndex].ToString("R", CultureInfo.InvariantCulture)
                    : null;
            case TableColumnKind.Int:
                return IsValidUnchecked(rowIndex)
                    ? _intValues![rowIndex].ToString(CultureInfo.InvariantCulture)
                    : null;
            default:
                return null;
        }
    }

    internal bool IsValidUnchecked(int rowIndex)
    {
        if (Kind == TableColumnKind.String)
        {
            return _stringValues![rowIndex] is not null;
        }

        // A null bitmap means every row is valid. Row 70 reads word 1 (70 >> 6), bit 6 (70 & 63).
        return _validityBits is null ||
               (_validityBits[rowIndex >> 6] & (1UL << (rowIndex & 63))) != 0UL;
    }

    /// <summary>
    /// The array is stored without a copy, so the caller must not change it afterward.
    /// </summary>
    internal static TableColumn FromDouble(
        string name,
        double[] values,
        ulong[]? validityBits = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ValidateValidity(values.Length, validityBits);
        return new TableColumn(
            name,
            TableColumnKind.Double,
            values.Length,
            values,
            null,
            null,
            validityBits);
    }

    internal static TableColumn FromInt(
        string name,
        int[] values,
        ulong[]? validityBits = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        ValidateValidity(values.Length, validityBits);
        return new TableColumn(
            name,
            TableColumnKind.Int,
            values.Length,
            null,
            values,
            null,
            validityBits);
    }

    /// <summary>
    /// String columns take no bitmap; null entries are their only missing-value marker.
    /// </summary>
    internal static TableColumn FromString(string name, string?[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        return new TableColumn(
            name,
            TableColumnKind.String,
            values.Length,
            null,
            null,
            values,
            null);
    }

    private static void ValidateValidity(int count, ulong[]? validityBits)
    {
        // One ulong covers 64 rows, rounded up: 65 rows need 2 words and 0 rows need 0. Bits past
        // Count are not checked.
        if (validityBits is not null && validityBits.Length != (count + 63) / 64)
        {
            throw new ArgumentException(
                "The numeric validity bitmap length does not match the column length.",
                nameof(validityBits));
        }
    }

    private void ValidateRowIndex(int rowIndex)
    {
        // The unsigned cast turns a negative index into a large value, so one comparison rejects
        // both ends.
        if ((uint)rowIndex >= (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(rowIndex));
        }
    }
}
