/*
 * Tallies rows in one pass: every row adds to the total, a row adds to the included count only
 * when its include column reads "true" in any letter case, and each row adds one to the count of
 * its population value. The table overload hands its row views to this same loop.
 */
using System.Text.Json.Nodes;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Core.Services;

/// <summary>
/// Computes lightweight summaries of parsed rows.
/// </summary>
public sealed class SummaryEngine
{
    /// <summary>
    /// Table form: the same counts, read through the table's row views.
    /// </summary>
    public AnalysisSummary SummarizePopulationColumn(
        AnalysisTable table,
        string populationColumn,
        string includeColumn = "IncludeInAnalysis")
        => SummarizePopulationColumn(table.Rows, populationColumn, includeColumn);

    /// <summary>
    /// Counts total cells, included cells, and population breakdowns from in-memory rows.
    /// </summary>
    public AnalysisSummary SummarizePopulationColumn(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        string populationColumn,
        string includeColumn = "IncludeInAnalysis")
    {
        long total = 0;
        long included = 0;
        // Keys compare without case, so "CD4" and "cd4" share one count.
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in rows)
        {
            total++;

            if (RowValues.TryGetString(row, includeColumn, out var includeValue)
                && string.Equals(includeValue, "true", StringComparison.OrdinalIgnoreCase))
            {
                included++;
            }

            // A missing or blank population value is counted under "Unknown", so the population
            // counts always sum to the total.
            if (!RowValues.TryGetString(row, populationColumn, out var population) || string.IsNullOrWhiteSpace(population))
            {
                population = "Unknown";
            }

            counts[population] = counts.TryGetValue(population, out var currentCount)
                ? currentCount + 1
                : 1;
        }

        return new AnalysisSummary
        {
            TotalCellCount = total,
            IncludedCellCount = included,
            PopulationCounts = counts
        };
    }
}
