/*
 * Maps the column headers of a feature table to roles and groups related headers. Infer fills a
 * FeatureColumnMapping: fixed roles come from lists of known header names, and nuclear and
 * per-channel marker columns fall back to looser matching. Channels are whole words that start
 * with "WV", found by ChannelRegex. GroupColumns sorts headers into buckets by family and channel,
 * or by an ACF prefix, with a count and up to five sample names per bucket. All members are static
 * and keep no state between calls.
 */
using System.Text.RegularExpressions;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public static partial class FeatureTableSchemaInferer
{
    public static FeatureColumnMapping Infer(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        // Keys ignore case. A channel with no matching column gets no entry.
        var markerColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var channel in FindChannelTokens(columns))
        {
            // The named headers are tried first. Otherwise the first column that contains
            // INTENSITY, has a whole-word match for this channel and is not a nuclear area column
            // is taken. The match is on the whole word, so for channel WV2 a column naming WV23
            // does not count.
            var markerColumn = FindFirst(columns,
                                   $"COLLAR MAX INTENSITY {channel}",
                                   $"COLLAR MEAN INTENSITY {channel}",
                                   $"NUCLEI MEAN INTENSITY {channel}",
                                   $"NUCLEI TOTAL INTENSITY {channel}")
                               ?? FindByPredicate(columns, column =>
                                   ContainsAll(column, "INTENSITY") &&
                                   ChannelRegex().Matches(column).Any(match => string.Equals(match.Value, channel, StringComparison.OrdinalIgnoreCase)) &&
                                   !ContainsAll(column, "NUCLEI", "AREA"));
            if (!string.IsNullOrWhiteSpace(markerColumn))
            {
                markerColumns[channel] = markerColumn;
            }
        }

        return new FeatureColumnMapping
        {
            PlateColumn = FindFirst(columns, "PlateID", "PLATE ID", "Plate ID", "Plate", "PLATE"),
            WellColumn = FindFirst(columns, "WELL LABEL", "Well", "WELL", "WellLabel", "Well Label") ?? "Well",
            RowColumn = FindFirst(columns, "ROW", "Row"),
            ColumnColumn = FindFirst(columns, "COLUMN", "Column", "COL"),
            FieldColumn = FindFirst(columns, "FOV", "FIELD", "FIELD ID", "Field", "FieldOfView"),
            ImageColumn = FindFirst(columns, "CROPIMAGENAME", "CropImageName", "Crop Image Name", "CROPPEDIMAGE", "CroppedImage", "Cropped Image", "IMAGE", "IMAGE ID", "Image", "ImageId", "IMAGENAME", "ImageName", "Image Name"),
            NuclearAreaColumn = FindFirst(columns, "NUCLEI AREA WVH")
                                ?? FindByPredicate(columns, column => StartsWithIgnoreCase(column, "NUCLEI AREA "))
                                ?? FindByPredicate(columns, column => ContainsAll(column, "NUCLEI", "AREA")),
            NuclearIntensityColumn = FindFirst(columns, "NUCLEI MEAN INTENSITY WVH", "NUCLEI TOTAL INTENSITY WVH")
                                     ?? FindByPredicate(columns, column => StartsWithIgnoreCase(column, "NUCLEI MEAN INTENSITY "))
                                     ?? FindByPredicate(columns, column => ContainsAll(column, "NUCLEI", "INTENSITY")),
            MarkerIntensityColumns = markerColumns
        };
    }

    public static IReadOnlyList<string> FindChannelTokens(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        // Ignoring case removes duplicates such as wv1 and WV1. The tokens are also stored in
        // upper case, so the returned array is sorted and upper case.
        var channels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            foreach (Match match in ChannelRegex().Matches(column))
            {
                channels.Add(match.Value.ToUpperInvariant());
            }
        }

        return channels.ToArray();
    }

    public static IReadOnlyList<FeatureColumnGroup> GroupColumns(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        // Headers with no group key are dropped. Groups follow each other by family and then by
        // channel, and the five samples keep the input order.
        return columns
            .Select(InferColumnGroupKey)
            .Where(item => item is not null)
            .Cast<ColumnGroupKey>()
            .GroupBy(item => (item.Family, item.Channel), StringTupleComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key.Family, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Channel, StringComparer.OrdinalIgnoreCase)
            .Select(group => new FeatureColumnGroup(
                group.Key.Family,
                group.Key.Channel,
                group.Count(),
                group.Select(item => item.Column).Take(5).ToArray()))
            .ToArray();
    }

    private static ColumnGroupKey? InferColumnGroupKey(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return null;
        }

        // Only the first channel token is used. The family is the first word before it, with its
        // case kept. For example, "COLLAR MAX INTENSITY WV2" gives family COLLAR and channel WV2.
        var channelMatch = ChannelRegex().Match(column);
        if (channelMatch.Success)
        {
            var prefix = column[..channelMatch.Index].Trim();
            var family = prefix.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            // A header that starts with its channel token, such as "WV2 Mean", has no prefix and
            // goes to family "WV".
            if (string.IsNullOrWhiteSpace(family))
            {
                family = "WV";
            }

            return new ColumnGroupKey(family, channelMatch.Value.ToUpperInvariant(), column);
        }

        // Only checked when there is no channel token. "C_ACF_INT_x" gives family C_ACF_INT, and
        // "ACF_MASK_x" gives ACF_MASK. The channel stays null.
        var acfMatch = AcfRegex().Match(column);
        if (acfMatch.Success)
        {
            return new ColumnGroupKey(acfMatch.Groups["family"].Value.ToUpperInvariant(), null, column);
        }

        return null;
    }

    /// <summary>
    /// An exact match for any candidate beats a case-insensitive match for an earlier candidate.
    /// With headers "well" and "Well Label", the second pass is never reached, because "Well Label"
    /// matches exactly in the first pass. The result keeps the header's own spelling.
    /// </summary>
    private static string? FindFirst(IReadOnlyList<string> columns, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var exact = columns.FirstOrDefault(c => string.Equals(c, candidate, StringComparison.Ordinal));
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }
        }

        foreach (var candidate in candidates)
        {
            var ordinalIgnoreCase = columns.FirstOrDefault(c => string.Equals(c, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(ordinalIgnoreCase))
            {
                return ordinalIgnoreCase;
            }
        }

        return null;
    }

    private static string? FindByPredicate(IReadOnlyList<string> columns, Func<string, bool> predicate)
    {
        return columns.FirstOrDefault(predicate);
    }

    /// <summary>
    /// With no fragments, this returns true.
    /// </summary>
    private static bool ContainsAll(string value, params string[] fragments)
    {
        return fragments.All(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool StartsWithIgnoreCase(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The pattern needs at least one character after WV, and the \b boundaries stop a match inside
    /// a longer word.
    /// </summary>
    [GeneratedRegex(@"\bWV[A-Z0-9]+\b", RegexOptions.IgnoreCase)]
    private static partial Regex ChannelRegex();

    [GeneratedRegex(@"^(?<family>[A-Z]_ACF_INT|ACF_MASK)_", RegexOptions.IgnoreCase)]
    private static partial Regex AcfRegex();

    private sealed record ColumnGroupKey(string Family, string? Channel, string Column);

    /// <summary>
    /// Default tuple equality is case-sensitive, so grouping needs this comparer. Its hash ignores
    /// case the same way its equality does, and a null channel hashes as 0.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string Family, string? Channel)>
    {
        public static readonly StringTupleComparer OrdinalIgnoreCase = new();

        public bool Equals((string Family, string? Channel) x, (string Family, string? Channel) y)
        {
            return string.Equals(x.Family, y.Family, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(x.Channel, y.Channel, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((string Family, string? Channel) obj)
        {
            return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Family),
                obj.Channel is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Channel));
        }
    }
}
