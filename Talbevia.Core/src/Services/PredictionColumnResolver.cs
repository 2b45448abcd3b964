namespace Talbevia.Core.Services;

/// <summary>
/// Resolves a requested column name against the actual / saved feature schema, falling back
/// to a small built-in alias map for casing and singular/plural mismatches that have
/// historically existed between training data, prediction CSVs, and the saved model's
/// feature schema. Callers can supply their own <paramref name="extraAliases"/> on top of
/// the built-in ones.
/// </summary>
internal static class PredictionColumnResolver
{
    /// <summary>
    /// Built-in alias groups. Each value is a list of variants of the same key. Add to this
    /// dictionary if a new model & dataset pair drifts apart on a column that should be
    /// considered the same.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> BuiltInAliases =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLLAR INTENSITY CV WVL"] = new[] { "COLLAR CV INTENSITY WVL" },
            ["COLLAR INTENSITY SD WVL"] = new[] { "COLLAR SD INTENSITY WVL" },
            ["COLLAR KURTOSIS WVL"] = new[] { "COLLAR KURTOSIS INTENSITY WVL" },
            ["COLLAR ENTROPY WVL"] = new[] { "COLLAR ENTROPY INTENSITY WVL" },
            ["COLLAR ENERGY WVL"] = new[] { "COLLAR ENERGY INTENSITY WVL" },
            ["NUCLEI INTENSITY CV WVL"] = new[] { "NUCLEI CV INTENSITY WVL" },
            ["NUCLEI INTENSITY SD WVL"] = new[] { "NUCLEI SD INTENSITY WVL" },
            ["NUCLEI KURTOSIS WVL"] = new[] { "NUCLEI KURTOSIS INTENSITY WVL" },
            ["NUCLEI ENTROPY WVL"] = new[] { "NUCLEI ENTROPY INTENSITY WVL" },
            ["NUCLEI ENERGY WVL"] = new[] { "NUCLEI ENERGY INTENSITY WVL" }
        };

    /// <summary>
    /// Resolves <paramref name="requested"/> against <paramref name="available"/> using,
    /// in priority order, an exact match, any caller-supplied alias, the built-in aliases,
    /// then a reverse-direction built-in lookup. Returns the matched canonical column from
    /// <paramref name="available"/>, or null if no candidate is available.
    /// </summary>
    public static string? Resolve(
        string requested,
        IReadOnlyDictionary<string, string> available,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? extraAliases = null)
    {
        // The stored value is returned, so the result keeps the spelling found in available.
        // Whether matching ignores case depends on available's comparer; BuildAvailableIndex uses
        // OrdinalIgnoreCase.
        if (available.TryGetValue(requested, out var match))
            return match;

        // Candidates are produced lazily, so the search stops at the first one present in
        // available, and later lookups never run.
        foreach (var candidate in EnumerateAliases(requested, extraAliases))
        {
            if (available.TryGetValue(candidate, out match))
                return match;
        }

        return null;
    }

    /// <summary>
    /// Builds a case-insensitive lookup of available column names: the key and the value are
    /// the same string. Used to wrap an arbitrary <c>IEnumerable&lt;string&gt;</c> of columns
    /// into the form <see cref="Resolve"/> expects.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildAvailableIndex(
        IEnumerable<string> columns)
    {
        var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            // Blank names are skipped. Names differing only by case collapse to one entry, and the
            // last one seen wins.
            if (!string.IsNullOrWhiteSpace(column))
                index[column] = column;
        }

        return index;
    }

    /// <summary>
    /// Looking up requested in extraAliases uses that dictionary's own comparer, which may be
    /// case-sensitive, unlike the built-in table.
    /// </summary>
    private static IEnumerable<string> EnumerateAliases(
        string requested,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? extraAliases)
    {
        // Caller-supplied aliases get first crack: a project can rename a column without
        // overriding the built-ins for unrelated terms.
        if (extraAliases is not null && extraAliases.TryGetValue(requested, out var extras))
        {
            foreach (var alias in extras)
                yield return alias;
        }

        // Built-in keys match regardless of case because the table uses OrdinalIgnoreCase.
        if (BuiltInAliases.TryGetValue(requested, out var builtIn))
        {
            foreach (var alias in builtIn)
                yield return alias;
        }

        // Reverse direction: scan the built-in table for any group that lists `requested`
        // as a variant and yield the canonical key for it.
        foreach (var pair in BuiltInAliases)
        {
            var (key, variants) = pair;
            // Only variant-to-key is added, not variant-to-other-variants. If several groups
            // listed the same variant, every such key would be yielded in the dictionary's
            // enumeration order.
            if (variants.Contains(requested, StringComparer.OrdinalIgnoreCase))
                yield return key;
        }
    }
}
