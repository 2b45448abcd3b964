/*
 * Holds one numeric table column as doubles with a per-row validity flag, and keeps the original
 * ints when the source was Int32. FromInt and FromDouble turn a nullable value array and an
 * optional packed validity bitmap into this form. Empty is one shared zero-row instance.
 */
namespace Talbevia.Core.Models;

/// <summary>
/// The arrays are exposed directly and shared by every caller of the cached column, so writing to
/// them changes what later lookups return.
/// </summary>
public sealed class AnalysisNumericColumn
{
    public AnalysisNumericColumn(
        string name,
        double[] values,
        bool[] isValid,
        int[]? intValues,
        int validCount)
    {
        Name = name;
        Values = values;
        IsValid = isValid;
        IntValues = intValues;
        ValidCount = validCount;
    }

    public string Name { get; }
    public double[] Values { get; }
    public bool[] IsValid { get; }
    public int[]? IntValues { get; }
    public bool IsInt32 => IntValues is not null;
    public int ValidCount { get; }

    /// <summary>
    /// Empty's arrays have zero length, so sharing the one instance cannot leak writes between
    /// callers.
    /// </summary>
    public static readonly AnalysisNumericColumn Empty =
        new(string.Empty, Array.Empty<double>(), Array.Empty<bool>(), null, 0);


    /// <summary>
    /// Each int is widened to a double row by row. A null values array gives a zero-row column, but
    /// validCount is still stored exactly as passed in, without recounting.
    /// </summary>
    public static AnalysisNumericColumn FromInt(string name, int[]? values, ulong[]? validityBits, int validCount)
    {
        int[] ints = values ?? Array.Empty<int>();
        double[] doubles = new double[ints.Length];
        for (int row = 0; row < ints.Length; row++)
            doubles[row] = ints[row];
        return new AnalysisNumericColumn(name, doubles, ExpandValidity(ints.Length, validityBits), ints, validCount);
    }

    public static AnalysisNumericColumn FromDouble(string name, double[]? values, ulong[]? validityBits, int validCount)
    {
        double[] doubles = values ?? Array.Empty<double>();
        return new AnalysisNumericColumn(name, doubles, ExpandValidity(doubles.Length, validityBits), null, validCount);
    }

    /// <summary>
    /// Row r is valid when bit (r &amp; 63) of word (r &gt;&gt; 6) is set, so row 70 reads bit 6 of
    /// word 1. A null bitmap marks every row valid.
    /// </summary>
    private static bool[] ExpandValidity(int count, ulong[]? validityBits)
    {
        bool[] valid = new bool[count];
        for (int row = 0; row < count; row++)
            valid[row] = validityBits is null || (validityBits[row >> 6] & (1UL << (row & 63))) != 0UL;
        return valid;
    }
}
