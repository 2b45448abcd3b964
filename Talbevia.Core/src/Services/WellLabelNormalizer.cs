/*
 * Turns well labels such as "a1" or "B-12" into an upper-case row of ASCII letters and a positive
 * column number, returned as a padded label string, as a WellAddress, or written into a caller's
 * buffer. Every whole-label entry point first runs TryScanWell, which checks the label, measures
 * the row and parses the column in one pass. It then walks the label again to copy the row
 * letters, skipping separators. Split row and column tokens go through TryParseRow and an integer
 * parse instead.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>Normalization and parsing for well and row/column labels (span-first, minimal steady-state allocation).</summary>
public static class WellLabelNormalizer
{
    /// <summary>
    /// This is the longest row, in chars, that CreateRowString builds with stackalloc; longer rows
    /// rent a pooled array instead.
    /// </summary>
    private const int StackallocThreshold = 128;

    /// <summary>Normalizes a well label such as <c>a1</c> -> <c>A01</c> (uppercase row letters, zero-padded columns).</summary>
    public static string NormalizeWellLabel(string value, int minimumColumnWidth = 2)
    {
        // A null label throws the same FormatException type as a malformed one.
        if (value is null)
        {
            throw new FormatException("Could not parse well label '<null>'.");
        }

        if (!TryScanWell(value.AsSpan(), out var rowLen, out var column))
        {
            throw new FormatException($"Could not parse well label '{value}'.");
        }

        // For "a1", column 1 gives rawCols 1 and cols = max(2, 2, 1) = 2, so the result is "A01";
        // "b 123" gives "B123"; with minimumColumnWidth 4, "c7" gives "C0007". rawCols is part of
        // the max, so the digits are never cut.
        var rawCols = DecimalDigitCount((uint)column);
        var cols = Math.Max(Math.Max(minimumColumnWidth, column >= 100 ? 3 : 2), rawCols);
        var maxLength = rowLen + cols;
        // The static lambda cannot capture locals, so everything it needs travels in this tuple.
        var state = (value, rowLen, column, rawCols, cols);

        return string.Create(maxLength, state, static (dest, state) =>
        {
            var (value, rowLen, column, rawCols, cols) = state;
            var ri = 0;
            // TryScanWell has accepted the label, so the non-separator chars before the first
            // digit are exactly rowLen ASCII letters; this loop fills dest[0..rowLen) and stops.
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                if (IsSeparator(c))
                {
                    continue;
                }

                if (IsDigit(c))
                {
                    break;
                }

                dest[ri++] = ToUpperAscii(c);
                if (ri == rowLen)
                {
                    break;
                }
            }

            // Left-pads with zeros, then puts the digits in the last rawCols slots, which fills
            // exactly maxLength chars.
            var zeros = cols - rawCols;
            dest.Slice(ri, zeros).Fill('0');
            ri += zeros;
            WriteUInt32Decimal((uint)column, dest.Slice(ri, rawCols));
        });
    }

    /// <summary>Tries to parse a well label into a normalized <see cref="WellAddress"/>.</summary>
    public static bool TryParseWell(string value, out WellAddress address)
    {
        address = default;
        // Null, empty or whitespace-only input returns false here, where NormalizeWellLabel
        // throws.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var span = value.AsSpan();
        if (!TryScanWell(span, out var rowLen, out var col))
        {
            return false;
        }

        var row = CreateRowString(span, rowLen);
        address = new WellAddress(row, col);
        return true;
    }

    /// <summary>Tries to parse separate row and column tokens into a normalized <see cref="WellAddress"/>.</summary>
    public static bool TryParseRowColumn(string rowValue, string columnValue, out WellAddress address)
    {
        address = default;
        if (string.IsNullOrWhiteSpace(rowValue) || string.IsNullOrWhiteSpace(columnValue))
        {
            return false;
        }

        // The row token may be bare letters or may start with a "row" word, so "Row C" gives "C".
        if (!TryParseRow(rowValue.AsSpan(), out var row))
        {
            return false;
        }

        // The column is parsed with NumberStyles.Integer under the current culture, so surrounding
        // whitespace and a leading sign are accepted; zero and negative columns are rejected.
        if (!int.TryParse(columnValue.AsSpan().Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var col) || col <= 0)
        {
            return false;
        }

        var rowUpper = CreateRowString(row);
        address = new WellAddress(rowUpper, col);
        return true;
    }

    /// <summary>Writes a normalized well label into <paramref name="destination"/>. Returns <c>false</c> on parse failure or if the buffer is too small.</summary>
    public static bool TryNormalizeWellLabel(
        ReadOnlySpan<char> value,
        Span<char> destination,
        out int charsWritten,
        int minimumColumnWidth = 2)
    {
        charsWritten = 0;
        if (!TryScanWell(value, out var rowLen, out var column))
        {
            return false;
        }

        var rawCols = DecimalDigitCount((uint)column);
        var cols = Math.Max(Math.Max(minimumColumnWidth, column >= 100 ? 3 : 2), rawCols);
        // The buffer must hold rowLen + cols chars; comparing cols with the remaining length
        // avoids adding the two. On false, charsWritten stays 0 and nothing is written.
        if ((uint)rowLen > (uint)destination.Length || cols > destination.Length - rowLen)
        {
            return false;
        }

        var ri = 0;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (IsSeparator(c))
            {
                continue;
            }

            if (IsDigit(c))
            {
                break;
            }

            destination[ri++] = ToUpperAscii(c);
            if (ri == rowLen)
            {
                break;
            }
        }

        var zeros = cols - rawCols;
        destination.Slice(ri, zeros).Fill('0');
        ri += zeros;
        WriteUInt32Decimal((uint)column, destination.Slice(ri, rawCols));
        ri += rawCols;
        charsWritten = ri;
        return true;
    }

    /// <summary>Span-first well parse: writes the upper-case row into <paramref name="rowDestination"/>.</summary>
    public static bool TryParseWell(
        ReadOnlySpan<char> value,
        Span<char> rowDestination,
        out int rowCharsWritten,
        out int column)
    {
        rowCharsWritten = 0;
        column = 0;
        if (!TryScanWell(value, out var rowLen, out var col))
        {
            return false;
        }

        // The buffer needs room for the row letters only; the column comes back as an unpadded
        // int.
        if (rowLen > rowDestination.Length)
        {
            return false;
        }

        var ri = 0;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (IsSeparator(c))
            {
                continue;
            }

            if (IsDigit(c))
            {
                break;
            }

            rowDestination[ri++] = ToUpperAscii(c);
            if (ri == rowLen)
            {
                break;
            }
        }

        rowCharsWritten = ri;
        column = col;
        return true;
    }

    /// <summary>
    /// Span form of the string TryParseRowColumn, with the same row and column rules, writing the
    /// upper-cased row into rowDestination instead of allocating. Whitespace-only tokens fail in
    /// the trim and parse steps.
    /// </summary>
    public static bool TryParseRowColumn(
        ReadOnlySpan<char> rowValue,
        ReadOnlySpan<char> columnValue,
        Span<char> rowDestination,
        out int rowCharsWritten,
        out int column)
    {
        rowCharsWritten = 0;
        column = 0;
        if (!TryParseRow(rowValue, out var row))
        {
            return false;
        }

        if (!int.TryParse(columnValue.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var col) || col <= 0)
        {
            return false;
        }

        // The size is checked only after both tokens parse, so a bad token and a too-small buffer
        // both return false with nothing written.
        if (row.Length > rowDestination.Length)
        {
            return false;
        }

        for (var i = 0; i < row.Length; i++)
        {
            rowDestination[i] = ToUpperAscii(row[i]);
        }

        rowCharsWritten = row.Length;
        column = col;
        return true;
    }

    /// <summary>
    /// Accepts letters, then digits, with separators allowed anywhere: "a1", " B-12 " and "A_B 3"
    /// pass. "1A", "A1B", "A", "A0" and any other character fail.
    /// </summary>
    private static bool TryScanWell(ReadOnlySpan<char> value, out int rowLength, out int column)
    {
        rowLength = 0;
        column = 0;
        uint colAccum = 0;
        var haveDigits = false;

        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (IsSeparator(c))
            {
                continue;
            }

            // Letters count toward the row only before the first digit; a letter after a digit
            // falls through to the rejection at the end of the loop.
            if (!haveDigits && IsAsciiLetter(c))
            {
                rowLength++;
                continue;
            }

            if (IsDigit(c))
            {
                if (rowLength == 0)
                {
                    return false;
                }

                haveDigits = true;
                var d = (uint)c - '0';
                // Stops before the accumulator passes int.MaxValue, so the later cast to int
                // cannot wrap. Leading zeros are fine: "A007" gives 7.
                if (colAccum > (int.MaxValue - d) / 10u)
                {
                    return false;
                }

                colAccum = colAccum * 10u + d;
                continue;
            }

            return false;
        }

        if (!haveDigits || colAccum == 0)
        {
            return false;
        }

        column = (int)colAccum;
        return true;
    }

    /// <summary>
    /// On success, row is a slice of the trimmed input that is not upper-cased; callers upper-case
    /// it while copying.
    /// </summary>
    private static bool TryParseRow(ReadOnlySpan<char> value, out ReadOnlySpan<char> row)
    {
        value = value.Trim();
        if (value.IsEmpty)
        {
            row = default;
            return false;
        }

        // A "row" prefix in any case is dropped when letters follow, so "ROW b" yields "b". If
        // nothing follows, as with "Row" alone, the whole token is tried as letters below.
        if (StartsWithRowPrefix(value))
        {
            var rest = value.Slice(3).TrimStart();
            if (!rest.IsEmpty && ContainsOnlyAsciiLetters(rest))
            {
                row = rest;
                return true;
            }
        }

        if (!ContainsOnlyAsciiLetters(value))
        {
            row = default;
            return false;
        }

        row = value;
        return true;
    }

    /// <summary>
    /// rowLen must come from TryScanWell on this same source, because the copy stops after that
    /// many letters.
    /// </summary>
    private static string CreateRowString(ReadOnlySpan<char> source, int rowLen)
    {
        if (rowLen <= StackallocThreshold)
        {
            Span<char> buffer = stackalloc char[rowLen];
            var ri = 0;
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                if (IsSeparator(c))
                {
                    continue;
                }

                if (IsDigit(c))
                {
                    break;
                }

                buffer[ri++] = ToUpperAscii(c);
                if (ri == rowLen)
                {
                    break;
                }
            }

            return new string(buffer);
        }

        // Rent can return a longer array, so the string is cut to rowLen. The array goes back to
        // the pool in finally.
        var rented = ArrayPool<char>.Shared.Rent(rowLen);
        try
        {
            var ri = 0;
            for (var i = 0; i < source.Length; i++)
            {
                var c = source[i];
                if (IsSeparator(c))
                {
                    continue;
                }

                if (IsDigit(c))
                {
                    break;
                }

                rented[ri++] = ToUpperAscii(c);
                if (ri == rowLen)
                {
                    break;
                }
            }

            return new string(rented, 0, rowLen);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(rented);
        }
    }

    private static string CreateRowString(ReadOnlySpan<char> row)
    {
        if (row.Length <= StackallocThreshold)
        {
            Span<char> buffer = stackalloc char[row.Length];
            for (var i = 0; i < row.Length; i++)
            {
                buffer[i] = ToUpperAscii(row[i]);
            }

            return new string(buffer);
        }

        var rented = ArrayPool<char>.Shared.Rent(row.Length);
        try
        {
            for (var i = 0; i < row.Length; i++)
            {
                rented[i] = ToUpperAscii(row[i]);
            }

            return new string(rented, 0, row.Length);
        }
        finally
        {
            ArrayPool<char>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Underscore, hyphen and any char.IsWhiteSpace character count as separators and are skipped
    /// in well labels.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsSeparator(char c) => c is '_' or '-' || char.IsWhiteSpace(c);

    /// <summary>
    /// OR-ing 0x20 folds 'A'-'Z' onto 'a'-'z', and the unsigned subtraction wraps anything below
    /// 'a' to a large value, so one compare checks the range.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsAsciiLetter(char c) => (uint)(c | 0x20) - 'a' <= 'z' - 'a';

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsDigit(char c) => (uint)(c - '0') <= 9u;

    /// <summary>
    /// Only 'a'-'z' change; every other char, including non-ASCII letters, is returned unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static char ToUpperAscii(char c) => (uint)(c - 'a') <= 'z' - 'a' ? (char)(c - 32) : c;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool StartsWithRowPrefix(ReadOnlySpan<char> s) =>
        s.Length >= 3 &&
        AsciiEqualsIgnoreCase(s[0], 'r') &&
        AsciiEqualsIgnoreCase(s[1], 'o') &&
        AsciiEqualsIgnoreCase(s[2], 'w');

    /// <summary>
    /// Only a is folded, so b must be a lower-case letter.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool AsciiEqualsIgnoreCase(char a, char b) =>
        (a | 0x20) == b;

    private static bool ContainsOnlyAsciiLetters(ReadOnlySpan<char> s)
    {
        if (s.IsEmpty)
        {
            return false;
        }

        foreach (var c in s)
        {
            if (!IsAsciiLetter(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Counts decimal digits: 100 gives 3 and 99 gives 2. The count sizes the slice passed to
    /// WriteUInt32Decimal.
    /// </summary>
    private static int DecimalDigitCount(uint value)
    {
        if (value >= 1000000000u) return 10;
        if (value >= 100000000u) return 9;
        if (value >= 10000000u) return 8;
        if (value >= 1000000u) return 7;
        if (value >= 100000u) return 6;
        if (value >= 10000u) return 5;
        if (value >= 1000u) return 4;
        if (value >= 100u) return 3;
        if (value >= 10u) return 2;
        return 1;
    }

    /// <summary>
    /// Writes digits right to left into exactly dest.Length slots, so dest must be sized by
    /// DecimalDigitCount; 42 into two slots gives "42".
    /// </summary>
    private static void WriteUInt32Decimal(uint value, Span<char> dest)
    {
        for (var i = dest.Length - 1; i >= 0; i--)
        {
            dest[i] = (char)('0' + value % 10u);
            value /= 10u;
        }
    }
}
