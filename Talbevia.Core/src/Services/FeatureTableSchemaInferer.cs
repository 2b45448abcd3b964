/*
 * Maps the column headers of a feature table to roles: plate, well, row, column, field, image,
 * nuclear area and intensity, and one intensity column per channel token. Lookups try known names
 * first, with an exact-case pass before a case-insensitive one, and then fall back to predicates.
 * For the nuclear pair, mask families are ranked by how many distinct geometry markers their
 * columns carry, and area/intensity pairs are scored within them. One generated regex finds the
 * WV-prefixed channel tokens that drive marker lookup, pair matching and GroupColumns, and no
 * state is kept between calls.
 */
using System.Text.RegularExpressions;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public static partial class FeatureTableSchemaInferer
{
    /// <summary>
    /// Each marker starts with a space, so the index of a match is where the family prefix ends.
    /// For "CELL MAJOR AXIS", "CELL" is taken as the family.
    /// </summary>
    private static readonly string[] PrimaryMaskGeometryMarkers =
    [
        " CENTER OF GRAVITY X",
        " CENTER OF GRAVITY Y",
        " GYRATION RADIUS",
        " RADIUS OF GYRATION",
        " MAJOR MINOR RATIO",
        " MAJOR/MINOR RATIO",
        " MAJOR TO MINOR RATIO",
        " MAJOR AXIS",
        " MINOR AXIS",
    ];

    /// <summary>
    /// Only WellColumn always has a value, and it defaults to "Well" even when no such header
    /// exists. The other roles are null when nothing matches.
    /// </summary>
    public static FeatureColumnMapping Infer(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

        var nuclearMeasurements = InferSegmentedMaskMeasurements(columns);
        var markerColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Tokens arrive uppercased and sorted, so the map is filled in token order. Collar and
        // nuclei intensity names are tried first. After that, any intensity column that carries
        // the same whole-word token is accepted, except a column naming both NUCLEI and AREA.
        foreach (var channel in FindChannelTokens(columns))
        {
            var markerColumn = FindFirst(
                columns,
                "COLLAR MAX INTENSITY " + channel,
                "COLLAR MEAN INTENSITY " + channel,
                "NUCLEI MEAN INTENSITY " + channel,
                "NUCLEI TOTAL INTENSITY " + channel) ??
                FindByPredicate(
                    columns,
                    column => ChannelRegex().Matches(column).Any(match => match.Value.Equals(channel, StringComparison.OrdinalIgnoreCase)) &&
                              column.Contains("INTENSITY", StringComparison.OrdinalIgnoreCase) &&
                              !ContainsAll(column, "NUCLEI", "AREA"));

            // A channel with no matching intensity column is left out of the map rather than
            // mapped to null.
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
            ImageColumn = FindFirst(
                columns,
                "CROPIMAGENAME",
                "CropImageName",
                "Crop Image Name",
                "CROPPEDIMAGE",
                "CroppedImage",
                "Cropped Image",
                "IMAGE",
                "IMAGE ID",
                "Image",
                "ImageId",
                "IMAGENAME",
                "ImageName",
                "Image Name"),
            NuclearAreaColumn = nuclearMeasurements.AreaColumn,
            NuclearIntensityColumn = nuclearMeasurements.IntensityColumn,
            MarkerIntensityColumns = markerColumns,
        };
    }

    /// <summary>
    /// Works in three tiers: the ranked geometry families, then fixed nuclei names, then a
    /// best-scoring pair drawn from every column.
    /// </summary>
    private static SegmentedMaskMeasurements InferSegmentedMaskMeasurements(IReadOnlyList<string> columns)
    {
        // The first family in rank order that yields any pair wins, even if a lower-ranked family
        // would score higher. Within a family, the stable sort keeps the earlier column on equal
        // scores.
        var bestPrimaryMask = InferPrimaryMaskFamilies(columns)
            .Select(family => columns
                .Where(column => column.StartsWith(family.Name + " AREA", StringComparison.OrdinalIgnoreCase))
                .Select(areaColumn => TryBuildSegmentedMaskMeasurements(columns, areaColumn))
                .OfType<RankedSegmentedMaskMeasurements>()
                .OrderByDescending(candidate => candidate.Score)
                .FirstOrDefault())
            .FirstOrDefault(candidate => candidate is not null);

        if (bestPrimaryMask is not null)
        {
            return bestPrimaryMask.Measurements;
        }

        // Whitespace-only matches count as not found, because both columns must be non-blank
        // before this pair is used.
        var nuclearAreaColumn = FindFirst(columns, "NUCLEI AREA WVH")
            ?? FindByPredicate(columns, column => StartsWithIgnoreCase(column, "NUCLEI AREA "))
            ?? FindByPredicate(columns, column => ContainsAll(column, "NUCLEI", "AREA"));

        var nuclearIntensityColumn = FindFirst(columns, "NUCLEI MEAN INTENSITY WVH", "NUCLEI TOTAL INTENSITY WVH")
            ?? FindByPredicate(columns, column => StartsWithIgnoreCase(column, "NUCLEI MEAN INTENSITY "))
            ?? FindByPredicate(columns, column => ContainsAll(column, "NUCLEI", "INTENSITY"));

        if (!string.IsNullOrWhiteSpace(nuclearAreaColumn) && !string.IsNullOrWhiteSpace(nuclearIntensityColumn))
        {
            return new SegmentedMaskMeasurements(nuclearAreaColumn, nuclearIntensityColumn);
        }

        // Only columns with " AREA" after a non-empty prefix can build a pair. Ties are broken
        // alphabetically by area column. If no column builds a pair, the nuclear lookups are
        // returned as they stand, and either may be null.
        return columns
            .Select(areaColumn => TryBuildSegmentedMaskMeasurements(columns, areaColumn))
            .Where(candidate => candidate is not null)
            .OrderByDescending(candidate => candidate!.Score)
            .ThenBy(candidate => candidate!.Measurements.AreaColumn, StringComparer.OrdinalIgnoreCase)
            .Cast<RankedSegmentedMaskMeasurements>()
            .FirstOrDefault()
            ?.Measurements
            ?? new SegmentedMaskMeasurements(nuclearAreaColumn!, nuclearIntensityColumn!);
    }

    /// <summary>
    /// A column "NUC MAJOR AXIS WV1" adds marker index 7 to family NUC. Repeats of the same marker
    /// across channels count once, through Distinct. Families with more distinct markers come
    /// first, and ties go to the family seen earliest.
    /// </summary>
    private static IReadOnlyList<RankedMaskFamily> InferPrimaryMaskFamilies(IReadOnlyList<string> columns)
    {
        return columns
            .SelectMany((column, columnIndex) => PrimaryMaskGeometryMarkers.Select(
                (marker, markerIndex) => new
                {
                    Column = column,
                    ColumnIndex = columnIndex,
                    MarkerIndex = markerIndex,
                    MatchIndex = column.IndexOf(marker, StringComparison.OrdinalIgnoreCase),
                }))
            .Where(match => match.MatchIndex > 0)
            .Select(match => new
            {
                Family = match.Column[..match.MatchIndex].Trim(),
                match.ColumnIndex,
                match.MarkerIndex,
            })
            .Where(match => !string.IsNullOrWhiteSpace(match.Family))
            .GroupBy(match => match.Family, StringComparer.OrdinalIgnoreCase)
            .Select(group => new RankedMaskFamily(
                group.Key,
                group.Select(match => match.MarkerIndex).Distinct().Count(),
                group.Min(match => match.ColumnIndex)))
            .OrderByDescending(family => family.GeometryMeasurementCount)
            .ThenBy(family => family.FirstColumnIndex)
            .ToArray();
    }

    /// <summary>
    /// Returns null when the column has no family prefix before its first " AREA", when the family
    /// ends in " TOTAL", or when the family has no usable intensity column.
    /// </summary>
    private static RankedSegmentedMaskMeasurements? TryBuildSegmentedMaskMeasurements(
        IReadOnlyList<string> columns,
        string areaColumn)
    {
        var areaIndex = areaColumn.IndexOf(" AREA", StringComparison.OrdinalIgnoreCase);
        if (areaIndex <= 0)
        {
            return null;
        }

        var family = areaColumn[..areaIndex].Trim();
        if (string.IsNullOrWhiteSpace(family) ||
            family.EndsWith(" TOTAL", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The channel is read only from the text after the family. If there is none, any intensity
        // column of the family qualifies.
        var channelMatch = ChannelRegex().Match(areaColumn[areaIndex..]);
        var channel = channelMatch.Success ? channelMatch.Value : string.Empty;

        // Mean intensity is preferred, then total intensity, then the name ordered
        // case-insensitively. The first entry becomes the pair's intensity column.
        var intensityCandidates = columns
            .Where(column => column.StartsWith(family + " ", StringComparison.OrdinalIgnoreCase) &&
                             column.Contains("INTENSITY", StringComparison.OrdinalIgnoreCase) &&
                             (string.IsNullOrWhiteSpace(channel) || ChannelRegex().Matches(column).Any(match => match.Value.Equals(channel, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(column => column.Contains("MEAN INTENSITY", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(column => column.Contains("TOTAL INTENSITY", StringComparison.OrdinalIgnoreCase))
            .ThenBy(column => column, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (intensityCandidates.Length == 0)
        {
            return null;
        }

        var intensityColumn = intensityCandidates[0];
        var familyPrefix = family + " ";
        // This count is broader than the marker list: a family column containing GYRATION, MAJOR,
        // MINOR or FORMFACTOR counts once, even if it contains several of these words.
        var geometryScore = columns.Count(column =>
            column.StartsWith(familyPrefix, StringComparison.OrdinalIgnoreCase) &&
            (column.Contains("GYRATION", StringComparison.OrdinalIgnoreCase) ||
             column.Contains("MAJOR", StringComparison.OrdinalIgnoreCase) ||
             column.Contains("MINOR", StringComparison.OrdinalIgnoreCase) ||
             column.Contains("FORMFACTOR", StringComparison.OrdinalIgnoreCase)));
        // With three geometry columns, channel WVH and a mean intensity column, the score is 30 +
        // 20 + 5 = 55. With no channel and a total intensity column, it is 30.
        var score = geometryScore * 10 +
                    (channel.Equals("WVH", StringComparison.OrdinalIgnoreCase) ? 20 : 0) +
                    (intensityColumn.Contains("MEAN INTENSITY", StringComparison.OrdinalIgnoreCase) ? 5 : 0);

        return new RankedSegmentedMaskMeasurements(
            new SegmentedMaskMeasurements(areaColumn, intensityColumn),
            score);
    }

    /// <summary>
    /// Tokens are uppercased and deduplicated case-insensitively, so "wv1" and "WV1" yield one
    /// "WV1". The result comes back sorted.
    /// </summary>
    public static IReadOnlyList<string> FindChannelTokens(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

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

    /// <summary>
    /// Columns that have neither a channel token nor an ACF prefix are dropped. Each group reports
    /// its full count and at most the first five of its columns, in input order. Groups with a null
    /// channel sort before named channels.
    /// </summary>
    public static IReadOnlyList<FeatureColumnGroup> GroupColumns(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);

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

    /// <summary>
    /// The channel branch runs first, so an ACF column that carries a WV token is grouped by
    /// channel. The family is the first word before the token, or "WV" when the token opens the
    /// name. That word is not uppercased here, so a group's key keeps the casing of the first
    /// column seen.
    /// </summary>
    private static ColumnGroupKey? InferColumnGroupKey(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return null;
        }

        var wvMatch = ChannelRegex().Match(column);
        if (wvMatch.Success)
        {
            var family = column[..wvMatch.Index].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(family))
            {
                family = "WV";
            }

            return new ColumnGroupKey(family, wvMatch.Value.ToUpperInvariant(), column);
        }

        var acfMatch = AcfRegex().Match(column);
        if (acfMatch.Success)
        {
            return new ColumnGroupKey(acfMatch.Groups["family"].Value.ToUpperInvariant(), null, column);
        }

        return null;
    }

    /// <summary>
    /// Both passes run over the candidate list in order. An exact match on a later candidate
    /// therefore beats a case-insensitive match on an earlier one: with columns ["PLATE", "Plate"]
    /// and candidates "PlateID", "PLATE ID", "Plate", the result is "Plate".
    /// </summary>
    private static string? FindFirst(IReadOnlyList<string> columns, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            var column = columns.FirstOrDefault(value => string.Equals(value, candidate, StringComparison.Ordinal));
            if (!string.IsNullOrWhiteSpace(column))
            {
                return column;
            }
        }

        foreach (var candidate in candidates)
        {
            var column = columns.FirstOrDefault(value => string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(column))
            {
                return column;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first column in input order that passes, or null.
    /// </summary>
    private static string? FindByPredicate(IReadOnlyList<string> columns, Func<string, bool> predicate)
    {
        return columns.FirstOrDefault(predicate);
    }

    private static bool ContainsAll(string value, params string[] fragments)
    {
        return fragments.All(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool StartsWithIgnoreCase(string value, string prefix)
    {
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The token must stand as a whole word. "WV1_X" does not match, because the underscore is a
    /// word character and leaves no boundary after the digits.
    /// </summary>
    [GeneratedRegex(@"\bWV[A-Z0-9]+\b", RegexOptions.IgnoreCase)]
    private static partial Regex ChannelRegex();

    /// <summary>
    /// Anchored at the start: either a single letter followed by "_ACF_INT", or "ACF_MASK", and in
    /// both cases an underscore must come next.
    /// </summary>
    [GeneratedRegex(@"^(?<family>[A-Z]_ACF_INT|ACF_MASK)_", RegexOptions.IgnoreCase)]
    private static partial Regex AcfRegex();

    private sealed record ColumnGroupKey(string Family, string? Channel, string Column);
    private sealed record SegmentedMaskMeasurements(string AreaColumn, string IntensityColumn);
    private sealed record RankedSegmentedMaskMeasurements(SegmentedMaskMeasurements Measurements, int Score);
    private sealed record RankedMaskFamily(string Name, int GeometryMeasurementCount, int FirstColumnIndex);

    /// <summary>
    /// Compares both parts of the key case-insensitively. A null channel equals only another null
    /// channel and hashes as 0, which keeps hashing consistent with Equals.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string Family, string? Channel)>
    {
        public static readonly StringTupleComparer OrdinalIgnoreCase = new();

        public bool Equals((string Family, string? Channel) x, (string Family, string? Channel) y)
        {
            return string.Equals(x.Family, y.Family, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode((string Family, string? Channel) obj)
        {
            return HashCode.Combine(
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Family),
                obj.Item2 is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
        }
    }
}
