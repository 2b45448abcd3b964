/*
 * Decides which columns of a feature table load by default. A column is skipped when its name,
 * split on whitespace, punctuation and brackets, has a token equal to an ignored word, ignoring
 * case, unless the caller's required set names that column.
 */
namespace Talbevia.Core.Services;

public static class FeatureColumnLoadPolicy
{
    /// <summary>
    /// Only whole tokens match, so "MINUTES" is not ignored, while "Nuclei_Intensity_Min" is,
    /// because its "Min" token equals "MIN" ignoring case.
    /// </summary>
    private static readonly string[] IgnoredTokens =
    [
        "ACF",
        "AUTOCORRELATION",
        "HIST",
        "HISTOGRAM",
        "MIN",
        "MINIMUM"
    ];

    public static bool ShouldLoadByDefault(string column, IReadOnlySet<string>? requiredColumns = null)
    {
        if (string.IsNullOrWhiteSpace(column))
        {
            return false;
        }

        // A required column loads even when it holds an ignored token. A null set leaves only the
        // token rule.
        return requiredColumns?.Contains(column) == true || !ContainsIgnoredToken(column);
    }

    public static IReadOnlySet<string> BuildRequiredColumnSet(IEnumerable<string> columns)
    {
        // Blank names are dropped and the rest trimmed; the set ignores case, so "Well" and " well
        // " count as one entry.
        return columns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Select(column => column.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static bool ContainsIgnoredToken(string column)
    {
        // Repeated separators such as "__" would give empty tokens; RemoveEmptyEntries drops them
        // before the comparison.
        var tokens = column.Split([' ', '_', '-', '/', '\\', '.', ':', ';', '(', ')', '[', ']', '{', '}', '+', '='],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return tokens.Any(static token => IgnoredTokens.Contains(token, StringComparer.OrdinalIgnoreCase));
    }
}
