/*
 * Builds one typed table column from raw cell text, one cell per append. A cell may arrive as a
 * string, a char span or UTF-8 bytes. The column type is inferred on the fly: it starts as int, is
 * promoted to double when a cell needs it, and is promoted to string when any cell fails numeric
 * parsing. Earlier rows are converted at each promotion. Empty cells become default slots. In
 * numeric columns, a per-row validity bitmap marks which rows held real values, and Build hands
 * that bitmap to TableColumn together with the finished array. Text in columns with certain names
 * is interned through a StringPool.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using CommunityToolkit.HighPerformance.Buffers;

namespace Talbevia.Core.Models;

internal sealed class TableColumnBuilder
{
    private readonly string _name;
    private readonly int _initialCapacity;
    private readonly bool _poolStringValues;
    /// <summary>
    /// At most one of these three buffers is non-null at a time, and it matches _kind; each
    /// promotion nulls the buffers it replaces.
    /// </summary>
    private ColumnBuffer<double>? _doubleValues;
    private ColumnBuffer<int>? _intValues;
    private ColumnBuffer<string>? _stringValues;
    private StringPool? _stringPool;
    private BuilderKind _kind;
    /// <summary>
    /// Number of rows that held a parsed numeric value; Build compares it with Count to decide
    /// whether a validity bitmap is needed at all.
    /// </summary>
    private int _validCount;
    /// <summary>
    /// One bit per row, 64 rows per ulong, set only for rows with a real numeric value. It is kept
    /// only while the column is numeric and is cleared on promotion to string, where null marks
    /// missing instead.
    /// </summary>
    private readonly List<ulong> _validityBits = new();

    public TableColumnBuilder(string name, int initialCapacity = 0)
    {
        _name = name;
        _initialCapacity = Math.Max(0, initialCapacity);
        _poolStringValues = ShouldPoolStringValues(name);
    }

    public int Count { get; private set; }

    /// <summary>
    /// Only null or empty counts as missing here; the string itself is not trimmed, unlike the span
    /// overload. Every path must end by incrementing Count, because MarkValid and the promotions
    /// use Count as the index of the row being added.
    /// </summary>
    public void Append(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            AppendMissing();
            Count++;
            return;
        }

        switch (_kind)
        {
            case BuilderKind.Unknown:
                InitializeFor(raw);
                break;
            case BuilderKind.Int:
                // A cell that fails int parsing but passes double parsing switches the whole
                // column to double. For example, "1,234" fails int parsing (no thousands
                // separators allowed) but parses as 1234.0. "3000000000" overflows int but parses
                // as a double.
                if (TryParseInt(raw, out var intValue))
                {
                    _intValues!.Add(intValue);
                    MarkValid(Count);
                    _validCount++;
                }
                else if (TryParseStoredDouble(raw, out var promotedDouble))
                {
                    PromoteIntToDouble();
                    _doubleValues!.Add(promotedDouble);
                    MarkValid(Count);
                    _validCount++;
                }
                else
                {
                    // Any non-numeric cell turns every earlier row into text before this cell is
                    // stored.
                    PromoteNumericToString();
                    AddString(raw);
                }

                break;
            case BuilderKind.Double:
                if (TryParseStoredDouble(raw, out var doubleValue))
                {
                    _doubleValues!.Add(doubleValue);
                    MarkValid(Count);
                    _validCount++;
                }
                else
                {
                    PromoteNumericToString();
                    AddString(raw);
                }

                break;
            case BuilderKind.String:
                AddString(raw);
                break;
            default:
                throw new InvalidOperationException($"Unsupported column builder kind '{_kind}'.");
        }

        Count++;
    }

    public void Append(ReadOnlySpan<char> raw)
    {
        // Surrounding whitespace is removed first, so a whitespace-only span is treated as
        // missing.
        raw = raw.Trim();
        if (raw.IsEmpty)
        {
            AppendMissing();
            Count++;
            return;
        }

        switch (_kind)
        {
            case BuilderKind.Unknown:
                InitializeFor(raw);
                break;
            case BuilderKind.Int:
                if (TryParseInt(raw, out var intValue))
                {
                    _intValues!.Add(intValue);
                    MarkValid(Count);
                    _validCount++;
                }
                else if (TryParseStoredDouble(raw, out var promotedDouble))
                {
                    PromoteIntToDouble();
                    _doubleValues!.Add(promotedDouble);
                    MarkValid(Count);
                    _validCount++;
                }
                else
                {
                    PromoteNumericToString();
                    AddString(raw);
                }

                break;
            case BuilderKind.Double:
                if (TryParseStoredDouble(raw, out var doubleValue))
                {
                    _doubleValues!.Add(doubleValue);
                    MarkValid(Count);
                    _validCount++;
                }
                else
                {
                    PromoteNumericToString();
                    AddString(raw);
                }

                break;
            case BuilderKind.String:
                AddString(raw);
                break;
            default:
                throw new InvalidOperationException($"Unsupported column builder kind '{_kind}'.");
        }

        Count++;
    }

    public void AppendUtf8(ReadOnlySpan<byte> raw)
    {
        // A byte of 0x80 or above at either end may belong to non-ASCII whitespace that the ASCII
        // trim below cannot see. Such cells are decoded and trimmed as text and then routed
        // through the string overload.
        if (!raw.IsEmpty && (raw[0] >= 0x80 || raw[^1] >= 0x80))
        {
            Append(DecodeUtf8(raw));
            return;
        }

        // For ASCII-bounded input, parsing works directly on the bytes without allocating a
        // string.
        raw = TrimAsciiWhitespace(raw);
        if (raw.IsEmpty)
        {
            AppendMissing();
            Count++;
            return;
        }

        switch (_kind)
        {
            case BuilderKind.Unknown:
                InitializeForUtf8(raw);
                break;
            case BuilderKind.Int:
                if (TryParseIntUtf8(raw, out var intValue))
                {
                    _intValues!.Add(intValue);
                    MarkValid(Count);
                    _validCount++;
                }
                else if (TryParseStoredDoubleUtf8(raw, out var promotedDouble))
                {
                    PromoteIntToDouble();
                    _doubleValues!.Add(promotedDouble);
                    MarkValid(Count);
                    _validCount++;
                }
                else
                {
                    PromoteNumericToString();
                    AddUtf8String(raw);
                }

                break;
            case BuilderKind.Double:
                if (TryParseStoredDoubleUtf8(raw, out var doubleValue))
                {
                    _doubleValues!.Add(doubleValue);
                    MarkValid(Count);
                    _validCount++;
                }
                else
                {
                    PromoteNumericToString();
                    AddUtf8String(raw);
                }

                break;
            case BuilderKind.String:
                AddUtf8String(raw);
                break;
            default:
                throw new InvalidOperationException($"Unsupported column builder kind '{_kind}'.");
        }

        Count++;
    }

    /// <summary>
    /// Each buffer's backing array is handed over, so the builder should not be appended to after
    /// Build. For numeric kinds, the bitmap is null when every row was valid.
    /// </summary>
    public TableColumn Build()
    {
        return _kind switch
        {
            BuilderKind.Int => TableColumn.FromInt(_name, _intValues!.MoveToArray(), BuildValidityBits()),
            BuilderKind.Double => TableColumn.FromDouble(_name, _doubleValues!.MoveToArray(), BuildValidityBits()),
            BuilderKind.String => TableColumn.FromString(_name, _stringValues!.MoveToArray()),
            _ => TableColumn.FromString(_name, new string[Count])
        };
    }

    /// <summary>
    /// Int is tried before double so that whole numbers stay integral; text is the fallback.
    /// </summary>
    private void InitializeFor(string raw)
    {
        if (TryParseInt(raw, out var intValue))
        {
            _kind = BuilderKind.Int;
            // Rows appended while the kind was Unknown were all missing and left no slot.
            // Prefilling Count default slots aligns the new value with its row. For example, after
            // two empty cells and then "5", the buffer is [0, 0, 5] and bit 2 is set.
            _intValues = CreatePrefilledBuffer<int>();
            _intValues.Add(intValue);
            MarkValid(Count);
            _validCount++;
            return;
        }

        if (TryParseStoredDouble(raw, out var doubleValue))
        {
            _kind = BuilderKind.Double;
            _doubleValues = CreatePrefilledBuffer<double>();
            _doubleValues.Add(doubleValue);
            MarkValid(Count);
            _validCount++;
            return;
        }

        _kind = BuilderKind.String;
        _stringValues = CreatePrefilledBuffer<string>();
        AddString(raw);
    }

    private void InitializeFor(ReadOnlySpan<char> raw)
    {
        if (TryParseInt(raw, out var intValue))
        {
            _kind = BuilderKind.Int;
            _intValues = CreatePrefilledBuffer<int>();
            _intValues.Add(intValue);
            MarkValid(Count);
            _validCount++;
            return;
        }

        if (TryParseStoredDouble(raw, out var doubleValue))
        {
            _kind = BuilderKind.Double;
            _doubleValues = CreatePrefilledBuffer<double>();
            _doubleValues.Add(doubleValue);
            MarkValid(Count);
            _validCount++;
            return;
        }

        _kind = BuilderKind.String;
        _stringValues = CreatePrefilledBuffer<string>();
        AddString(raw);
    }

    private void InitializeForUtf8(ReadOnlySpan<byte> raw)
    {
        if (TryParseIntUtf8(raw, out var intValue))
        {
            _kind = BuilderKind.Int;
            _intValues = CreatePrefilledBuffer<int>();
            _intValues.Add(intValue);
            MarkValid(Count);
            _validCount++;
            return;
        }

        if (TryParseStoredDoubleUtf8(raw, out var doubleValue))
        {
            _kind = BuilderKind.Double;
            _doubleValues = CreatePrefilledBuffer<double>();
            _doubleValues.Add(doubleValue);
            MarkValid(Count);
            _validCount++;
            return;
        }

        _kind = BuilderKind.String;
        _stringValues = CreatePrefilledBuffer<string>();
        AddUtf8String(raw);
    }

    /// <summary>
    /// Missing numeric rows get 0 and no validity bit; missing text rows get null. While the kind
    /// is Unknown nothing is stored, because CreatePrefilledBuffer or Build fills those rows later.
    /// </summary>
    private void AppendMissing()
    {
        switch (_kind)
        {
            case BuilderKind.Int:
                _intValues!.Add(0);
                break;
            case BuilderKind.Double:
                _doubleValues!.Add(0);
                break;
            case BuilderKind.String:
                _stringValues!.Add(null);
                break;
        }
    }

    /// <summary>
    /// Row indices do not change, so the validity bits stay as they are. The capacity leaves room
    /// for the value the caller adds next.
    /// </summary>
    private void PromoteIntToDouble()
    {
        _doubleValues = new ColumnBuffer<double>(Math.Max(_initialCapacity, Count + 1));
        for (var index = 0; index < _intValues!.Count; index++)
        {
            _doubleValues.Add(_intValues[index]);
        }

        _intValues = null;
        _kind = BuilderKind.Double;
    }

    /// <summary>
    /// Rebuilds all Count rows as text. For example, an int column with "12" and an empty cell,
    /// followed by "abc", ends as ["12", null, "abc"].
    /// </summary>
    private void PromoteNumericToString()
    {
        _stringValues = new ColumnBuffer<string>(Math.Max(_initialCapacity, Count + 1));
        for (var index = 0; index < Count; index++)
        {
            if (!IsValid(index))
            {
                _stringValues.Add(null);
                continue;
            }

            // Invariant formatting keeps the text independent of the current culture; "R" keeps
            // enough digits for the double to round-trip.
            _stringValues.Add(_kind == BuilderKind.Int
                ? _intValues![index].ToString(CultureInfo.InvariantCulture)
                : _doubleValues![index].ToString("R", CultureInfo.InvariantCulture));
        }

        _intValues = null;
        _doubleValues = null;
        _validityBits.Clear();
        _kind = BuilderKind.String;
    }

    /// <summary>
    /// Reserves room for the existing rows plus the value about to be added, then fills the earlier
    /// rows with default(T).
    /// </summary>
    private ColumnBuffer<T> CreatePrefilledBuffer<T>()
    {
        var buffer = new ColumnBuffer<T>(Math.Max(_initialCapacity, Count + 1));
        buffer.AddDefaults(Count);
        return buffer;
    }

    private ulong[]? BuildValidityBits()
    {
        if (_validCount == Count)
        {
            return null;
        }

        // Rounds up to whole 64-row words; for example, 130 rows need 3 words. Words never touched
        // by MarkValid stay zero, which covers trailing missing rows.
        var capacity = (Count + 63) / 64;
        var bits = new ulong[capacity];
        for (var index = 0; index < Math.Min(capacity, _validityBits.Count); index++)
        {
            bits[index] = _validityBits[index];
        }

        return bits;
    }

    /// <summary>
    /// For example, row 70 goes to word 1 (70 &gt;&gt; 6), bit 6 (70 &amp; 63). Zero words are
    /// appended as needed, so skipped missing rows read as invalid.
    /// </summary>
    private void MarkValid(int rowIndex)
    {
        var blockIndex = rowIndex >> 6;
        while (_validityBits.Count <= blockIndex)
        {
            _validityBits.Add(0);
        }

        _validityBits[blockIndex] |= 1UL << (rowIndex & 63);
    }

    /// <summary>
    /// Rows past the last allocated word read as invalid.
    /// </summary>
    private bool IsValid(int rowIndex)
    {
        var blockIndex = rowIndex >> 6;
        return blockIndex < _validityBits.Count && (_validityBits[blockIndex] & (1UL << (rowIndex & 63))) != 0;
    }

    /// <summary>
    /// A number with a leading zero followed by another digit is kept as text so its digits are not
    /// lost, for example "007" or "-012". "0" and "0.5" still parse.
    /// </summary>
    private static bool TryParseInt(string raw, out int value)
    {
        value = 0;
        return !HasSignificantLeadingZero(raw)
               && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseInt(ReadOnlySpan<char> raw, out int value)
    {
        value = 0;
        return !HasSignificantLeadingZero(raw)
               && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The styles allow exponents, but any 'e' or 'E' makes the cell text here, so "1e5" is stored
    /// as a string.
    /// </summary>
    private static bool TryParseStoredDouble(string raw, out double value)
    {
        value = 0;
        return !HasSignificantLeadingZero(raw)
               && raw.IndexOfAny(['e', 'E']) < 0
               && double.TryParse(raw, NumericStyles, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseStoredDouble(ReadOnlySpan<char> raw, out double value)
    {
        value = 0;
        return !HasSignificantLeadingZero(raw)
               && raw.IndexOfAny('e', 'E') < 0
               && double.TryParse(raw, NumericStyles, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseIntUtf8(ReadOnlySpan<byte> raw, out int value)
    {
        value = 0;
        return !HasSignificantLeadingZero(raw)
               && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseStoredDoubleUtf8(ReadOnlySpan<byte> raw, out double value)
    {
        value = 0;
        return !HasSignificantLeadingZero(raw)
               && raw.IndexOfAny((byte)'e', (byte)'E') < 0
               && double.TryParse(raw, NumericStyles, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The sign, if any, is skipped first. For "-012", start is 1, two characters follow, raw[1] is
    /// '0' and raw[2] is a digit, so the result is true.
    /// </summary>
    private static bool HasSignificantLeadingZero(string raw)
    {
        var start = raw.Length > 0 && (raw[0] == '+' || raw[0] == '-') ? 1 : 0;
        return raw.Length - start > 1 && raw[start] == '0' && char.IsDigit(raw[start + 1]);
    }

    private static bool HasSignificantLeadingZero(ReadOnlySpan<char> raw)
    {
        var start = raw.Length > 0 && (raw[0] == '+' || raw[0] == '-') ? 1 : 0;
        return raw.Length - start > 1 && raw[start] == '0' && char.IsDigit(raw[start + 1]);
    }

    private static bool HasSignificantLeadingZero(ReadOnlySpan<byte> raw)
    {
        var start = raw.Length > 0 && (raw[0] == (byte)'+' || raw[0] == (byte)'-') ? 1 : 0;
        return raw.Length - start > 1
               && raw[start] == (byte)'0'
               && raw[start + 1] >= (byte)'0'
               && raw[start + 1] <= (byte)'9';
    }

    /// <summary>
    /// Trims only the six ASCII whitespace bytes and returns a slice of the input, with no copy.
    /// </summary>
    private static ReadOnlySpan<byte> TrimAsciiWhitespace(ReadOnlySpan<byte> raw)
    {
        var start = 0;
        while (start < raw.Length && IsAsciiWhitespace(raw[start]))
        {
            start++;
        }

        var end = raw.Length;
        while (end > start && IsAsciiWhitespace(raw[end - 1]))
        {
            end--;
        }

        return raw[start..end];
    }

    private static bool IsAsciiWhitespace(byte value)
    {
        return value is (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)'\f' or (byte)'\v';
    }

    private static string DecodeUtf8(ReadOnlySpan<byte> raw)
    {
        return Encoding.UTF8.GetString(raw).Trim();
    }

    private void AddString(string? value)
    {
        _stringValues!.Add(GetStoredString(value));
    }

    /// <summary>
    /// Non-pooled columns allocate a new string per cell; pooled columns reuse the pool's instance
    /// for equal text.
    /// </summary>
    private void AddString(ReadOnlySpan<char> value)
    {
        _stringValues!.Add(_poolStringValues
            ? GetStringPool().GetOrAdd(value)
            : value.ToString());
    }

    /// <summary>
    /// The pool decodes UTF-8 itself. The non-pooled path decodes and trims, although the bytes are
    /// already ASCII-trimmed.
    /// </summary>
    private void AddUtf8String(ReadOnlySpan<byte> value)
    {
        _stringValues!.Add(_poolStringValues
            ? GetStringPool().GetOrAdd(value, Encoding.UTF8)
            : DecodeUtf8(value));
    }

    /// <summary>
    /// Thousands separators are allowed, so "1,234.5" parses as 1234.5 in the double parsers.
    /// </summary>
    private static readonly NumberStyles NumericStyles = NumberStyles.AllowLeadingWhite
                                                         | NumberStyles.AllowTrailingWhite
                                                         | NumberStyles.AllowLeadingSign
                                                         | NumberStyles.AllowDecimalPoint
                                                         | NumberStyles.AllowThousands
                                                         | NumberStyles.AllowExponent;

    /// <summary>
    /// StringPool.GetOrAdd returns one shared instance for equal content, so repeated values such
    /// as group labels are stored once.
    /// </summary>
    private string? GetStoredString(string? value)
    {
        if (!_poolStringValues)
        {
            return value;
        }

        return GetStringPool().GetOrAdd(value!);
    }

    /// <summary>
    /// Created on first use, so unpooled columns never allocate a pool.
    /// </summary>
    private StringPool GetStringPool()
    {
        return _stringPool ??= new StringPool();
    }

    /// <summary>
    /// The header is matched after trimming and ignoring case, either as an exact name, by an "IS "
    /// prefix, or by a contained word. For example, "Plate ID" and " well " are pooled, while
    /// "Intensity" is not.
    /// </summary>
    private static bool ShouldPoolStringValues(string columnName)
    {
        var normalized = columnName.Trim();
        return normalized.Equals("ROW", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("IMAGENAME", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("IMAGE NAME", StringComparison.OrdinalIgnoreCase)
               || normalized.Equals("RESULTSID", StringComparison.OrdinalIgnoreCase)
               || normalized.StartsWith("IS ", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("PLATE", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("WELL", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("VERSION", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CLASS", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("GROUP", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CONDITION", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("TREATMENT", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("GENOTYPE", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("COMPOUND", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CELL TYPE", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("LAYOUT", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("POPULATION", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CATEGORY", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("CHANNEL", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("WAVELENGTHS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Growable array with a separate Count. Slots past Count are never written, so they stay
    /// default(T), which AddDefaults relies on.
    /// </summary>
    private sealed class ColumnBuffer<T>
    {
        private T[] _values;

        public ColumnBuffer(int initialCapacity)
        {
            _values = initialCapacity > 0 ? new T[initialCapacity] : Array.Empty<T>();
        }

        public int Count { get; private set; }

        public T this[int index] => _values[index];

        public void Add(T value)
        {
            EnsureCapacity(Count + 1);
            _values[Count++] = value;
        }

        /// <summary>
        /// Advances Count over slots that are already default. A checked sum turns an overflowing
        /// size into an OverflowException.
        /// </summary>
        public void AddDefaults(int count)
        {
            if (count <= 0)
            {
                return;
            }

            EnsureCapacity(checked(Count + count));
            Count += count;
        }

        /// <summary>
        /// Shrinks the backing array to Count when needed and returns that array itself, not a
        /// copy.
        /// </summary>
        public T[] MoveToArray()
        {
            if (_values.Length != Count)
            {
                Array.Resize(ref _values, Count);
            }

            return _values;
        }

        private void EnsureCapacity(int capacity)
        {
            if (_values.Length >= capacity)
            {
                return;
            }

            // Grows from 4 slots, then doubles, and jumps straight to the requested size when
            // doubling is not enough.
            var desired = _values.Length == 0 ? 4 : checked(_values.Length * 2);
            if (desired < capacity)
            {
                desired = capacity;
            }

            Array.Resize(ref _values, desired);
        }
    }

    /// <summary>
    /// The kind only moves forward: from Unknown to Int, Double or String, from Int to Double or
    /// String, and from Double to String.
    /// </summary>
    private enum BuilderKind : byte
    {
        Unknown = 0,
        Int = 1,
        Double = 2,
        String = 3
    }
}
