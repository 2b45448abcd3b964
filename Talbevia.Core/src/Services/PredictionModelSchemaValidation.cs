/*
 * Maps each feature a model requires onto a column of the analysis table, matching through the
 * canonical-key index that PredictionColumnResolver builds and any supplied aliases. Every
 * unresolved feature is collected before failing, so a single exception names all of them rather
 * than only the first.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

internal static class PredictionModelSchemaValidation
{
    public static TableColumn[] ResolveRequiredModelFeatures(
        AnalysisTable table,
        IReadOnlyList<string> requiredFeatures,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? columnAliases = null)
    {
        var availableColumnsByCanonicalKey = PredictionColumnResolver.BuildAvailableIndex(table.Columns);
        var resolvedColumns = new TableColumn[requiredFeatures.Count];
        var missingColumns = new List<string>();

        for (var index = 0; index < requiredFeatures.Count; index++)
        {
            var requiredFeature = requiredFeatures[index];
            var resolvedName = PredictionColumnResolver.Resolve(requiredFeature, availableColumnsByCanonicalKey, columnAliases);
            // A feature counts as missing either when no name resolves or when the resolved name
            // fails the table lookup; the array is returned only when nothing is missing.
            if (resolvedName is null || !table.TryGetColumn(resolvedName, out resolvedColumns[index]))
            {
                missingColumns.Add(requiredFeature);
            }
        }

        if (missingColumns.Count > 0)
        {
            var noun = missingColumns.Count == 1 ? "column" : "columns";
            throw new InvalidOperationException(
                $"The dataset is missing {missingColumns.Count:N0} required model feature {noun}: {string.Join(", ", missingColumns)}. " +
                "Feature names must match the .meta.json sidecar (exact name or a known alias).");
        }

        return resolvedColumns;
    }
}
