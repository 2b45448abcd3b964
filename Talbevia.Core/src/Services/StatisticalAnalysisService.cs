/*
 * Runs each requested group comparison over a table's rows and returns per-group summaries,
 * overall tests, control-versus-group post-tests and warnings. For every comparison the selected
 * rows are split into strata, and within each stratum every measurement column is split into
 * groups of finite numbers keyed by the group column's label. Kruskal-Wallis or one-way ANOVA runs
 * on those groups. When one control group is resolved for the stratum and the overall test is
 * valid, every other group is compared with it using Dunn z tests or pooled-error t tests, and the
 * p-values are Holm-adjusted. The overall test must run before the post-tests, because they reuse
 * its mean ranks or within-group mean square.
 */
using Talbevia.Core.Models;
using MathNet.Numerics.Distributions;
using static MathNet.Numerics.SpecialFunctions;
using System.Text;

namespace Talbevia.Core.Services;

/// <summary>Calculates per-group descriptive statistics, overall tests and control comparisons.</summary>
public sealed class StatisticalAnalysisService
{
    /// <summary>
    /// Label given to blank or null category cells, so they form their own group or stratum. A cell
    /// that literally holds this text lands in the same bucket.
    /// </summary>
    private const string MissingValueLabel = "(missing)";

    /// <summary>
    /// Fills the four result lists in order: comparisons in request order, then strata, then
    /// measurements. When rowIndices is null the whole table is used.
    /// </summary>
    public StatisticalAnalysisResult Analyze(
        AnalysisTable table,
        StatisticalAnalysisRequest request,
        IReadOnlyList<int>? rowIndices = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(request);

        var warnings = new List<string>();
        var summaries = new List<StatisticalGroupSummary>();
        var overallTests = new List<StatisticalOverallTestResult>();
        var controlComparisons = new List<StatisticalControlComparisonResult>();
        // Turns the optional row list into distinct in-range indexes, so a row listed twice is not
        // counted twice.
        IReadOnlyList<int> rows = ResolveRows(table, rowIndices, warnings);

        foreach (StatisticalComparisonRequest comparison in request.Comparisons)
            AnalyzeComparison(table, comparison, rows, summaries, overallTests, controlComparisons, warnings);

        // The same warning text can be raised once per stratum or measurement. Ordinal
        // deduplication keeps only the first occurrence, in the order it was raised.
        var uniqueWarnings = new OrderedDictionary<string, bool>(StringComparer.Ordinal);
        foreach (string warning in warnings)
            uniqueWarnings.TryAdd(warning, true);

        return new StatisticalAnalysisResult
        {
            GroupSummaries = summaries,
            OverallTests = overallTests,
            ControlComparisons = controlComparisons,
            Warnings = uniqueWarnings.Keys
        };
    }

    /// <summary>
    /// Checks the comparison's columns, then walks strata and measurements and appends to the
    /// shared lists. A missing group column, no named measurement, or any missing stratum column
    /// stops the whole comparison. A missing measurement column only drops that measurement.
    /// </summary>
    private static void AnalyzeComparison(
        AnalysisTable table,
        StatisticalComparisonRequest comparison,
        IReadOnlyList<int> rows,
        ICollection<StatisticalGroupSummary> summaries,
        ICollection<StatisticalOverallTestResult> overallTests,
        ICollection<StatisticalControlComparisonResult> controlComparisons,
        ICollection<string> warnings)
    {
        // Gives warnings a readable name when the id is blank. The result records still carry the
        // raw id.
        string comparisonLabel = string.IsNullOrWhiteSpace(comparison.Id) ? "(unnamed)" : comparison.Id;
        if (string.IsNullOrWhiteSpace(comparison.GroupColumn) ||
            !table.TryGetColumnIndex(comparison.GroupColumn, out _))
        {
            warnings.Add($"Comparison '{comparisonLabel}' group column '{comparison.GroupColumn}' was not found.");
            return;
        }

        // Blank names are dropped and names that differ only in case are merged, keeping the first
        // spelling.
        IReadOnlyList<string> measurements = ResolveUniqueColumnNames(comparison.MeasurementColumns);
        if (measurements.Count == 0)
        {
            warnings.Add($"Comparison '{comparisonLabel}' has no measurement columns.");
            return;
        }

        var availableMeasurements = new List<string>();
        foreach (string measurement in measurements)
        {
            if (table.TryGetColumnIndex(measurement, out _))
                availableMeasurements.Add(measurement);
            else
                warnings.Add($"Comparison '{comparisonLabel}' measurement column '{measurement}' was not found.");
        }

        // Every missing stratum column gets its own warning before the comparison is abandoned, so
        // all of them are reported at once.
        IReadOnlyList<string> stratumColumns = ResolveUniqueColumnNames(comparison.StratumColumns);
        bool stratumsUsable = true;
        foreach (string column in stratumColumns)
        {
            if (!table.TryGetColumnIndex(column, out _))
            {
                warnings.Add($"Comparison '{comparisonLabel}' stratum column '{column}' was not found.");
                stratumsUsable = false;
            }
        }

        if (!stratumsUsable)
            return;

        // This only warns. Overall tests still run for this comparison, and ResolveControlGroup
        // later returns null without a second warning, so no post-tests are produced.
        if (comparison.Control.Mode == StatisticalControlSelectionMode.MetadataPredicate &&
            (string.IsNullOrWhiteSpace(comparison.Control.SelectorColumn) ||
             !table.TryGetColumnIndex(comparison.Control.SelectorColumn, out _)))
        {
            warnings.Add(
                $"Comparison '{comparisonLabel}' control selector column " +
                $"'{comparison.Control.SelectorColumn}' was not found; post-tests are unavailable.");
        }

        // With no stratum columns this yields a single stratum that holds all the selected rows.
        IReadOnlyList<StratumData> strata = BuildStrata(table, rows, stratumColumns);
        foreach (StratumData stratum in strata)
        {
            // Resolved once per stratum and shared by every measurement in it.
            string? controlGroup = ResolveControlGroup(
                table,
                comparison,
                stratum,
                comparisonLabel,
                warnings);

            foreach (string measurement in availableMeasurements)
            {
                // Groups are sorted by name, and their positions are the indexes used by the rank
                // sums, the mean ranks and controlIndex.
                GroupData[] groups = BuildGroups(
                    table,
                    stratum.RowIndices,
                    comparison.GroupColumn,
                    measurement);

                // Each group found for the measurement gets a summary, whether or not the overall
                // test turns out valid.
                foreach (GroupData group in groups)
                    summaries.Add(BuildSummary(comparison, measurement, stratum.Values, group));

                // Any other test value throws here, before a result for this stratum and
                // measurement is recorded.
                TestCalculation calculation = comparison.OverallTest switch
                {
                    StatisticalOverallTest.KruskalWallis => CalculateKruskalWallis(
                        comparison.Id,
                        measurement,
                        comparison.GroupColumn,
                        stratum.Values,
                        groups),
                    StatisticalOverallTest.OneWayAnova => CalculateAnova(
                        comparison.Id,
                        measurement,
                        comparison.GroupColumn,
                        stratum.Values,
                        groups),
                    _ => throw new ArgumentOutOfRangeException(nameof(comparison.OverallTest))
                };

                // Invalid results are recorded too, carrying their diagnostic, so callers can see
                // why a stratum gave no test.
                overallTests.Add(calculation.Result);

                // Post-tests need the details of a valid test. They run whatever the overall
                // p-value is.
                if (controlGroup is null || !calculation.Result.IsValid)
                    continue;

                // Groups only exist for labels with at least one finite value of this measurement,
                // so the control can be present for one measurement and absent for another.
                int controlIndex = Array.FindIndex(
                    groups,
                    group => string.Equals(group.Name, controlGroup, StringComparison.OrdinalIgnoreCase));
                if (controlIndex < 0)
                {
                    warnings.Add(
                        $"Comparison '{comparisonLabel}', measurement '{measurement}', " +
                        $"stratum {FormatStratum(stratum.Values)} has no numeric values " +
                        $"for control group '{controlGroup}'.");
                    continue;
                }

                // The null-forgiving operators hold because valid Kruskal-Wallis results always
                // carry RankDetails and valid ANOVA results always carry AnovaDetails.
                IReadOnlyList<StatisticalControlComparisonResult> rawComparisons =
                    comparison.OverallTest switch
                    {
                        StatisticalOverallTest.KruskalWallis => BuildDunnComparisons(
                            comparison.Id,
                            measurement,
                            comparison.GroupColumn,
                            stratum.Values,
                            groups,
                            controlIndex,
                            calculation.RankDetails!),
                        StatisticalOverallTest.OneWayAnova => BuildPooledErrorComparisons(
                            comparison.Id,
                            measurement,
                            comparison.GroupColumn,
                            stratum.Values,
                            groups,
                            controlIndex,
                            calculation.AnovaDetails!),
                        _ => Array.Empty<StatisticalControlComparisonResult>()
                    };

                // Holm adjustment is applied per stratum and measurement, so each family holds the
                // k-1 comparisons against one control.
                foreach (StatisticalControlComparisonResult result in ApplyHolmAdjustment(rawComparisons))
                    controlComparisons.Add(result);
            }
        }
    }

    /// <summary>
    /// Returns the rows the analysis will use, as table indexes.
    /// </summary>
    private static IReadOnlyList<int> ResolveRows(
        AnalysisTable table,
        IReadOnlyList<int>? requestedRows,
        ICollection<string> warnings)
    {
        // No list means every row, 0 through RowCount-1.
        if (requestedRows is null)
        {
            var allRows = new int[table.RowCount];
            for (int i = 0; i < allRows.Length; i++)
                allRows[i] = i;
            return allRows;
        }

        // Keeps the first-seen order of the requested rows while dropping repeats.
        var uniqueRows = new OrderedDictionary<int, bool>(requestedRows.Count);
        int invalidCount = 0;
        foreach (int row in requestedRows)
        {
            // The unsigned cast also rejects negatives in the same test, since -1 becomes
            // 4294967295, which is never below RowCount.
            if ((uint)row >= (uint)table.RowCount)
            {
                invalidCount++;
                continue;
            }

            uniqueRows.TryAdd(row, true);
        }

        // Out-of-range entries are reported as a single counted warning, not one warning per
        // value.
        if (invalidCount > 0)
            warnings.Add($"Ignored {invalidCount:N0} statistical row index value(s) outside the analysis table.");

        return uniqueRows.Keys;
    }

    /// <summary>
    /// Partitions the rows by the combined values of the stratum columns. Each stratum keeps its
    /// rows in input order.
    /// </summary>
    private static IReadOnlyList<StratumData> BuildStrata(
        AnalysisTable table,
        IReadOnlyList<int> rows,
        IReadOnlyList<string> stratumColumns)
    {
        // An empty value map makes FormatStratum print "(all data)" and matches only per-stratum
        // mappings that also have no values.
        if (stratumColumns.Count == 0)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return [new StratumData(values, rows)];
        }

        // The columns were already checked in AnalyzeComparison, so every lookup here succeeds.
        var columns = new TableColumn[stratumColumns.Count];
        for (int i = 0; i < stratumColumns.Count; i++)
            table.TryGetColumn(stratumColumns[i], out columns[i]);

        // Case-insensitive keys put "Male" and "male" into one stratum.
        var rowsByStratum = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        foreach (int row in rows)
        {
            // Builds one string key from all the stratum columns for this row.
            string key = BuildCompositeKey(columns, row);
            if (!rowsByStratum.TryGetValue(key, out List<int>? membership))
            {
                membership = [];
                rowsByStratum.Add(key, membership);
            }

            membership.Add(row);
        }

        // Strata are ordered by their composite key string. Because the key starts with a length
        // prefix, "10:…" sorts before "9:…", so the order is not plain alphabetical by value.
        string[] orderedKeys = new string[rowsByStratum.Count];
        rowsByStratum.Keys.CopyTo(orderedKeys, 0);
        Array.Sort(orderedKeys, StringComparer.OrdinalIgnoreCase);

        var strata = new StratumData[orderedKeys.Length];
        for (int i = 0; i < orderedKeys.Length; i++)
        {
            List<int> membership = rowsByStratum[orderedKeys[i]];
            // The stratum's shown values come from its first row, so case variants merged by the
            // key show the spelling seen first.
            int representative = membership[0];
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int column = 0; column < stratumColumns.Count; column++)
                values.Add(stratumColumns[column], ReadCategory(columns[column], representative));
            strata[i] = new StratumData(values, membership);
        }

        return strata;
    }

    /// <summary>
    /// Collects the finite numbers of one measurement column for each group label among the given
    /// rows, as groups sorted by name.
    /// </summary>
    private static GroupData[] BuildGroups(
        AnalysisTable table,
        IReadOnlyList<int> rows,
        string groupColumn,
        string measurementColumn)
    {
        // Both columns are known to exist: the group column was checked in AnalyzeComparison, and
        // the measurement came from the available list.
        table.TryGetColumn(groupColumn, out TableColumn? group);
        table.TryGetColumn(measurementColumn, out TableColumn? measurement);

        var valuesByGroup = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        foreach (int row in rows)
        {
            // Cells that do not read as a double, and NaN or infinite values, are skipped. A row
            // only counts toward a group when it has a usable number.
            if (!measurement!.TryGetDouble(row, out double value) || !double.IsFinite(value))
                continue;

            // Labels are trimmed, and blank cells become "(missing)". Case variants merge under
            // the spelling seen first.
            string groupName = ReadCategory(group!, row);
            if (!valuesByGroup.TryGetValue(groupName, out List<double>? values))
            {
                values = [];
                valuesByGroup.Add(groupName, values);
            }

            values.Add(value);
        }

        // Sorting the names gives a fixed group order for the rank sums, the post-tests and the
        // output.
        string[] groupNames = new string[valuesByGroup.Count];
        valuesByGroup.Keys.CopyTo(groupNames, 0);
        Array.Sort(groupNames, StringComparer.OrdinalIgnoreCase);

        var groups = new GroupData[groupNames.Length];
        for (int i = 0; i < groupNames.Length; i++)
        {
            string name = groupNames[i];
            groups[i] = new GroupData(name, valuesByGroup[name].ToArray());
        }

        return groups;
    }

    /// <summary>
    /// Builds one group's descriptive row: count, mean, sample SD and SE, a 95% t interval, and the
    /// error bar chosen by the comparison.
    /// </summary>
    private static StatisticalGroupSummary BuildSummary(
        StatisticalComparisonRequest comparison,
        string measurement,
        IReadOnlyDictionary<string, string> stratumValues,
        GroupData group)
    {
        // Groups are never empty, so Count is at least 1. With one value, the SD, SE and interval
        // all stay null.
        Accumulator accumulator = Accumulator.From(group.Values);
        // Sample SD divides M2 by n-1. For 2, 4, 6 the accumulator gives M2 = 8, so the SD is
        // sqrt(8/2) = 2.
        double? sampleSd = accumulator.Count > 1
            ? Math.Sqrt(accumulator.M2 / (accumulator.Count - 1))
            : null;
        double? sampleSe = sampleSd is null
            ? null
            : sampleSd.Value / Math.Sqrt(accumulator.Count);
        double? ciLower = null;
        double? ciUpper = null;
        if (sampleSe is not null)
        {
            // Two-sided 95% uses the 0.975 quantile of Student's t with n-1 degrees of freedom.
            // For n = 2 that is about 12.706, so the interval is the mean ± 12.706·SE.
            double tCritical = StudentT.InvCDF(0d, 1d, accumulator.Count - 1, 0.975d);
            double semiWidth = tCritical * sampleSe.Value;
            ciLower = accumulator.Mean - semiWidth;
            ciUpper = accumulator.Mean + semiWidth;
        }

        (double? lower, double? upper) = comparison.ErrorBarType switch
        {
            StatisticalErrorBarType.ConfidenceInterval95 => (ciLower, ciUpper),
            StatisticalErrorBarType.StandardError => sampleSe is null
                ? (null, null)
                : (accumulator.Mean - sampleSe.Value, accumulator.Mean + sampleSe.Value),
            StatisticalErrorBarType.StandardDeviation => sampleSd is null
                ? (null, null)
                : (accumulator.Mean - sampleSd.Value, accumulator.Mean + sampleSd.Value),
            _ => throw new ArgumentOutOfRangeException(nameof(comparison.ErrorBarType))
        };

        // The 95% interval fields are filled whatever error bar type was chosen, while
        // ErrorBarLower and ErrorBarUpper follow that type.
        return new StatisticalGroupSummary
        {
            ComparisonId = comparison.Id,
            MeasurementColumn = measurement,
            GroupColumn = comparison.GroupColumn,
            GroupValue = group.Name,
            StratumValues = CopyStratum(stratumValues),
            Count = accumulator.Count,
            Mean = accumulator.Mean,
            StandardDeviation = sampleSd,
            StandardError = sampleSe,
            ConfidenceInterval95Lower = ciLower,
            ConfidenceInterval95Upper = ciUpper,
            ErrorBarType = comparison.ErrorBarType,
            ErrorBarLower = lower,
            ErrorBarUpper = upper
        };
    }

    /// <summary>
    /// Kruskal-Wallis H on midranks of the pooled values, with a tie correction and a chi-square
    /// p-value on k-1 degrees of freedom. Mean ranks and the tie term are kept for Dunn tests.
    /// </summary>
    private static TestCalculation CalculateKruskalWallis(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        GroupData[] groups)
    {
        int total = 0;
        foreach (GroupData group in groups)
            total += group.Values.Length;

        // Each group holds at least one value, so this fails when fewer than two groups have data.
        if (groups.Length < 2 || total < 2)
        {
            return InvalidTest(
                comparisonId,
                measurement,
                groupColumn,
                stratum,
                StatisticalOverallTest.KruskalWallis,
                groups,
                total,
                "Kruskal-Wallis requires at least two non-empty groups.");
        }

        // Each value is tagged with the index of its group so rank sums can be credited back after
        // sorting.
        var ranked = new RankedValue[total];
        int cursor = 0;
        for (int group = 0; group < groups.Length; group++)
        {
            foreach (double value in groups[group].Values)
                ranked[cursor++] = new RankedValue(group, value);
        }

        // The sort need not be stable, because tied values all receive the same midrank.
        Array.Sort(ranked, (left, right) => left.Value.CompareTo(right.Value));

        var rankSums = new double[groups.Length];
        double tieCorrectionNumerator = 0;
        // Walks runs of equal values. start is the first 0-based position of a run and next is one
        // past its end.
        for (int start = 0; start < ranked.Length;)
        {
            int next = start + 1;
            while (next < ranked.Length && ranked[next].Value == ranked[start].Value)
                next++;

            int tieCount = next - start;
            // The run takes 1-based ranks start+1 through next, so it averages (start+1+next)/2.
            // For values 1, 2, 2, 3 the run of 2s has start 1 and next 3, giving rank (1+1+3)/2 =
            // 2.5 each.
            double averageRank = (start + 1 + next) / 2d;
            for (int index = start; index < next; index++)
                rankSums[ranked[index].GroupIndex] += averageRank;

            // Adds t³−t for each run of t ties. The run of two 2s above adds 8−2 = 6.
            if (tieCount > 1)
                tieCorrectionNumerator += (double)tieCount * tieCount * tieCount - tieCount;

            start = next;
        }

        double rawNumerator = 0;
        var meanRanks = new double[groups.Length];
        for (int group = 0; group < groups.Length; group++)
        {
            // Σ Rᵢ²/nᵢ for H, and the mean rank Rᵢ/nᵢ that Dunn tests compare.
            rawNumerator += rankSums[group] * rankSums[group] / groups[group].Values.Length;
            meanRanks[group] = rankSums[group] / groups[group].Values.Length;
        }

        // H = 12/(N(N+1))·Σ Rᵢ²/nᵢ − 3(N+1).
        double rawStatistic = 12d / (total * (total + 1d)) * rawNumerator - 3d * (total + 1d);
        // Tie factor 1 − Σ(t³−t)/(N³−N). For N = 4 with one pair tied it is 1 − 6/60 = 0.9. It
        // reaches 0 when every value is equal.
        double tieFactor = 1d - tieCorrectionNumerator / ((double)total * total * total - total);
        // When every value is tied, the statistic is 0 and the p-value 1, so nothing is divided by
        // zero. Max(0, …) keeps small negative rounding results at 0.
        double statistic = tieFactor <= 0 ? 0 : Math.Max(0, rawStatistic / tieFactor);
        double numeratorDf = groups.Length - 1d;
        // The upper regularized gamma Q(df/2, H/2) is the chi-square survival function.
        double pValue = tieFactor <= 0
            ? 1d
            : ClampProbability(GammaUpperRegularized(numeratorDf / 2d, statistic / 2d));

        var result = new StatisticalOverallTestResult
        {
            ComparisonId = comparisonId,
            MeasurementColumn = measurement,
            GroupColumn = groupColumn,
            StratumValues = CopyStratum(stratum),
            Test = StatisticalOverallTest.KruskalWallis,
            GroupCount = groups.Length,
            TotalCount = total,
            IsValid = true,
            Statistic = statistic,
            NumeratorDegreesOfFreedom = numeratorDf,
            PValue = pValue
        };

        // The tie term and total let Dunn tests rebuild the tie-corrected rank variance without
        // ranking again.
        var details = new RankDetails(meanRanks, tieCorrectionNumerator, total);
        return new TestCalculation(result, details, null);
    }

    /// <summary>
    /// One-way ANOVA F test from each group's count, mean and M2, with the p-value from the F
    /// distribution's upper tail.
    /// </summary>
    private static TestCalculation CalculateAnova(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        GroupData[] groups)
    {
        var accumulators = new Accumulator[groups.Length];
        int total = 0;
        double weightedMeanTotal = 0;
        for (int i = 0; i < groups.Length; i++)
        {
            Accumulator accumulator = Accumulator.From(groups[i].Values);
            accumulators[i] = accumulator;
            total += accumulator.Count;
            weightedMeanTotal += accumulator.Mean * accumulator.Count;
        }

        // Residual degrees of freedom are N − k. They are positive only if at least one group
        // holds two or more values.
        int denominatorDf = total - groups.Length;
        if (groups.Length < 2 || denominatorDf <= 0)
        {
            return InvalidTest(
                comparisonId,
                measurement,
                groupColumn,
                stratum,
                StatisticalOverallTest.OneWayAnova,
                groups,
                total,
                "One-way ANOVA requires at least two groups and positive residual degrees of freedom.");
        }

        // Grand mean is weighted by group size, so it equals the mean of all pooled values.
        double grandMean = weightedMeanTotal / total;
        double betweenSumSquares = 0;
        double withinSumSquares = 0;
        foreach (Accumulator accumulator in accumulators)
        {
            // Between SS is Σ nᵢ(meanᵢ − grand)². Within SS is the sum of each group's M2.
            betweenSumSquares += accumulator.Count * Math.Pow(accumulator.Mean - grandMean, 2);
            withinSumSquares += accumulator.M2;
        }

        double betweenDf = groups.Length - 1d;
        double meanSquareWithin = withinSumSquares / denominatorDf;
        double statistic;
        double pValue;
        // Zero within-group spread means each group is constant. Then F is 0 with p = 1 when the
        // means also agree, and +∞ with p = 0 when they differ.
        if (meanSquareWithin == 0)
        {
            statistic = betweenSumSquares == 0 ? 0 : double.PositiveInfinity;
            pValue = betweenSumSquares == 0 ? 1 : 0;
        }
        else
        {
            // F = (SSB/(k−1))/MSW. For k = 3, N = 12, SSB = 20 and SSW = 18, MSW = 18/9 = 2 and F
            // = 10/2 = 5.
            statistic = betweenSumSquares / betweenDf / meanSquareWithin;
            // I_x(df2/2, df1/2) with x = df2/(df2 + df1·F) equals the probability that an F
            // variable exceeds the observed F.
            double x = denominatorDf / (denominatorDf + betweenDf * statistic);
            pValue = ClampProbability(BetaRegularized(
                denominatorDf / 2d,
                betweenDf / 2d,
                x));
        }

        var result = new StatisticalOverallTestResult
        {
            ComparisonId = comparisonId,
            MeasurementColumn = measurement,
            GroupColumn = groupColumn,
            StratumValues = CopyStratum(stratum),
            Test = StatisticalOverallTest.OneWayAnova,
            GroupCount = groups.Length,
            TotalCount = total,
            IsValid = true,
            Statistic = statistic,
            NumeratorDegreesOfFreedom = betweenDf,
            DenominatorDegreesOfFreedom = denominatorDf,
            PValue = pValue
        };

        // The pooled-error post-tests reuse MSW and its degrees of freedom.
        return new TestCalculation(result, null, new AnovaDetails(meanSquareWithin, denominatorDf));
    }

    /// <summary>
    /// Builds a result flagged invalid, with the diagnostic and no details. AnalyzeComparison skips
    /// post-tests for it.
    /// </summary>
    private static TestCalculation InvalidTest(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        StatisticalOverallTest test,
        IReadOnlyCollection<GroupData> groups,
        int total,
        string diagnostic)
    {
        var result = new StatisticalOverallTestResult
        {
            ComparisonId = comparisonId,
            MeasurementColumn = measurement,
            GroupColumn = groupColumn,
            StratumValues = CopyStratum(stratum),
            Test = test,
            GroupCount = groups.Count,
            TotalCount = total,
            IsValid = false,
            Diagnostic = diagnostic
        };
        return new TestCalculation(result, null, null);
    }

    /// <summary>
    /// Dunn z tests of each non-control group's mean rank against the control's, using the
    /// tie-corrected rank variance from the Kruskal-Wallis ranking.
    /// </summary>
    private static IReadOnlyList<StatisticalControlComparisonResult> BuildDunnComparisons(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        GroupData[] groups,
        int controlIndex,
        RankDetails details)
    {
        // Variance N(N+1)/12 − Σ(t³−t)/(12(N−1)). For N = 4 with one tied pair it is 20/12 − 6/36
        // = 1.5. It becomes 0 when all values are tied.
        double rankVariance = details.TotalCount * (details.TotalCount + 1d) / 12d -
                         details.TieTerm / (12d * (details.TotalCount - 1d));
        var results = new List<StatisticalControlComparisonResult>();

        for (int comparedIndex = 0; comparedIndex < groups.Length; comparedIndex++)
        {
            if (comparedIndex == controlIndex)
                continue;

            // The sign is compared minus control, so a positive z means the compared group ranks
            // higher.
            double rankDifference = details.MeanRanks[comparedIndex] - details.MeanRanks[controlIndex];
            // Standard error of the mean-rank difference: sqrt(variance·(1/nᵢ + 1/n_c)).
            double denominator = Math.Sqrt(
                rankVariance * (1d / groups[comparedIndex].Values.Length +
                           1d / groups[controlIndex].Values.Length));
            // A zero denominator gives z = 0 when the mean ranks agree, and otherwise a signed
            // infinity.
            double zScore = denominator == 0
                ? rankDifference == 0 ? 0 : Math.CopySign(double.PositiveInfinity, rankDifference)
                : rankDifference / denominator;
            // Two-sided normal p-value: erfc(|z|/√2) = 2(1 − Φ(|z|)). An infinite z gets p = 0
            // directly.
            double rawPValue = double.IsInfinity(zScore)
                ? 0d
                : ClampProbability(Erfc(Math.Abs(zScore) / Math.Sqrt(2d)));

            results.Add(CreateControlComparison(
                comparisonId,
                measurement,
                groupColumn,
                stratum,
                StatisticalPostTestMethod.Dunn,
                groups[controlIndex],
                groups[comparedIndex],
                zScore,
                null,
                rawPValue,
                rankDifference));
        }

        return results;
    }

    /// <summary>
    /// t tests of each group's mean against the control's, using the ANOVA's pooled within-group
    /// mean square and its N − k degrees of freedom, not only the two groups' variances.
    /// </summary>
    private static IReadOnlyList<StatisticalControlComparisonResult> BuildPooledErrorComparisons(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        GroupData[] groups,
        int controlIndex,
        AnovaDetails details)
    {
        var results = new List<StatisticalControlComparisonResult>();

        for (int comparedIndex = 0; comparedIndex < groups.Length; comparedIndex++)
        {
            if (comparedIndex == controlIndex)
                continue;

            Accumulator control = Accumulator.From(groups[controlIndex].Values);
            Accumulator compared = Accumulator.From(groups[comparedIndex].Values);
            // Compared minus control, matching the sign used in the Dunn tests.
            double meanDifference = compared.Mean - control.Mean;
            // Standard error sqrt(MSW·(1/n_c + 1/nᵢ)).
            double denominator = Math.Sqrt(
                details.MeanSquareWithin * (1d / control.Count + 1d / compared.Count));
            // A zero denominator, which needs MSW = 0, gives t = 0 for equal means and otherwise a
            // signed infinity with p = 0.
            double statistic = denominator == 0
                ? meanDifference == 0 ? 0 : Math.CopySign(double.PositiveInfinity, meanDifference)
                : meanDifference / denominator;

            double rawPValue;
            if (double.IsInfinity(statistic))
            {
                rawPValue = 0;
            }
            else
            {
                // I_x(df/2, 1/2) with x = df/(df + t²) is the two-sided Student t p-value.
                double x = details.DegreesOfFreedom /
                           (details.DegreesOfFreedom + statistic * statistic);
                rawPValue = ClampProbability(BetaRegularized(
                    details.DegreesOfFreedom / 2d,
                    0.5d,
                    x));
            }

            results.Add(CreateControlComparison(
                comparisonId,
                measurement,
                groupColumn,
                stratum,
                StatisticalPostTestMethod.PooledErrorT,
                groups[controlIndex],
                groups[comparedIndex],
                statistic,
                details.DegreesOfFreedom,
                rawPValue,
                null));
        }

        return results;
    }

    /// <summary>
    /// Packs one post-test row. AdjustedPValue starts equal to the raw p-value until
    /// ApplyHolmAdjustment replaces it.
    /// </summary>
    private static StatisticalControlComparisonResult CreateControlComparison(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        StatisticalPostTestMethod method,
        GroupData control,
        GroupData compared,
        double statistic,
        double? degreesOfFreedom,
        double rawP,
        double? rankDifference)
    {
        // Means are taken again from the raw values. Groups are never empty, so Average does not
        // throw.
        double controlMean = control.Values.Average();
        double comparedMean = compared.Values.Average();
        return new StatisticalControlComparisonResult
        {
            ComparisonId = comparisonId,
            MeasurementColumn = measurement,
            GroupColumn = groupColumn,
            StratumValues = CopyStratum(stratum),
            Method = method,
            ControlGroup = control.Name,
            ComparedGroup = compared.Name,
            ControlCount = control.Values.Length,
            ComparedCount = compared.Values.Length,
            ControlMean = controlMean,
            ComparedMean = comparedMean,
            MeanDifference = comparedMean - controlMean,
            MeanRankDifference = rankDifference,
            Statistic = statistic,
            DegreesOfFreedom = degreesOfFreedom,
            RawPValue = rawP,
            AdjustedPValue = rawP
        };
    }

    /// <summary>
    /// Holm step-down adjustment. Returns new records in the input order, with AdjustedPValue set.
    /// </summary>
    private static IReadOnlyList<StatisticalControlComparisonResult> ApplyHolmAdjustment(
        IReadOnlyList<StatisticalControlComparisonResult> comparisons)
    {
        // An empty family returns the same empty list.
        if (comparisons.Count == 0)
            return comparisons;

        var ordered = new IndexedComparison[comparisons.Count];
        for (int i = 0; i < comparisons.Count; i++)
            ordered[i] = new IndexedComparison(comparisons[i], i);

        // Sorted by raw p-value ascending. Equal p-values keep their input order through the
        // index, which makes the ranks stable.
        Array.Sort(
            ordered,
            (left, right) =>
            {
                int byP = left.Result.RawPValue.CompareTo(right.Result.RawPValue);
                return byP == 0 ? left.Index.CompareTo(right.Index) : byP;
            });

        // Written back by original index so the output keeps the input order.
        var adjusted = new double[comparisons.Count];
        double runningMaximum = 0;
        for (int rank = 0; rank < ordered.Length; rank++)
        {
            // The i-th smallest p (0-based rank) is multiplied by m − rank and capped at 1. For p
            // = 0.01, 0.04, 0.03 the sorted candidates are 0.03, 0.06 and 0.04.
            double candidate = Math.Min(
                1d,
                (ordered.Length - rank) * ordered[rank].Result.RawPValue);
            // The running maximum keeps adjusted values non-decreasing along the sorted order. In
            // the example, the last candidate of 0.04 becomes 0.06.
            runningMaximum = Math.Max(runningMaximum, candidate);
            adjusted[ordered[rank].Index] = runningMaximum;
        }

        // Records are copied with with-expressions, and every other field carries over unchanged.
        var output = new StatisticalControlComparisonResult[comparisons.Count];
        for (int i = 0; i < comparisons.Count; i++)
            output[i] = comparisons[i] with { AdjustedPValue = adjusted[i] };
        return output;
    }

    /// <summary>
    /// Chooses the control group label for one stratum, or returns null so post-tests are skipped.
    /// A warning is added only where the cause is not already reported elsewhere.
    /// </summary>
    private static string? ResolveControlGroup(
        AnalysisTable table,
        StatisticalComparisonRequest comparison,
        StratumData stratum,
        string comparisonLabel,
        ICollection<string> warnings)
    {
        switch (comparison.Control.Mode)
        {
            case StatisticalControlSelectionMode.None:
                return null;

            // The global value is trimmed and used in every stratum. Whether the group exists is
            // checked later, per measurement, against the groups that hold data.
            case StatisticalControlSelectionMode.GlobalGroup:
                if (!string.IsNullOrWhiteSpace(comparison.Control.GlobalGroupValue))
                    return comparison.Control.GlobalGroupValue.Trim();

                warnings.Add($"Comparison '{comparisonLabel}' has no global control group value.");
                return null;

            // Collects the distinct group values of every mapping whose stratum matches this one
            // exactly. Exactly one is required, and a repeat of the same value counts once.
            case StatisticalControlSelectionMode.PerStratum:
                var mappedGroups = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (StatisticalStratumControl mapping in comparison.Control.StratumControls)
                {
                    // Mappings must name every stratum column with equal values. A stratum with no
                    // columns matches a mapping with an empty value set.
                    if (!StratumMatches(mapping.StratumValues, stratum.Values))
                        continue;

                    if (!string.IsNullOrWhiteSpace(mapping.GroupValue))
                        mappedGroups.TryAdd(mapping.GroupValue, true);
                }

                if (mappedGroups.Count == 1)
                {
                    (string groupValue, _) = mappedGroups.GetAt(0);
                    return groupValue.Trim();
                }

                // Zero matching mappings and conflicting ones are told apart in the same message.
                warnings.Add(
                    $"Comparison '{comparisonLabel}' has {(mappedGroups.Count == 0 ? "no" : "multiple")} control " +
                    $"mapping(s) for stratum {FormatStratum(stratum.Values)}.");
                return null;

            // Picks the control as the single group label found on rows where the selector column
            // equals the selector value, compared trimmed and case-insensitive.
            case StatisticalControlSelectionMode.MetadataPredicate:
            {
                // A missing selector column was already reported in AnalyzeComparison. A blank
                // selector value also returns null here without a warning.
                if (string.IsNullOrWhiteSpace(comparison.Control.SelectorColumn) ||
                    string.IsNullOrWhiteSpace(comparison.Control.SelectorValue) ||
                    !table.TryGetColumnIndex(comparison.Control.SelectorColumn, out _))
                {
                    return null;
                }

                table.TryGetColumn(comparison.Control.SelectorColumn, out TableColumn? selector);
                table.TryGetColumn(comparison.GroupColumn, out TableColumn? group);
                string requiredSelector = comparison.Control.SelectorValue.Trim();
                var matchingGroups = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // Only this stratum's rows are searched, so different strata can resolve to
                // different control groups.
                foreach (int row in stratum.RowIndices)
                {
                    string? selectorValue = selector!.GetString(row)?.Trim();
                    if (!string.Equals(selectorValue, requiredSelector, StringComparison.OrdinalIgnoreCase))
                        continue;

                    string groupValue = ReadCategory(group!, row);
                    matchingGroups.TryAdd(groupValue, true);
                }

                // The matching rows must all carry one group label. Zero or several labels produce
                // a warning giving the count.
                if (matchingGroups.Count == 1)
                {
                    (string groupValue, _) = matchingGroups.GetAt(0);
                    return groupValue;
                }

                warnings.Add(
                    $"Comparison '{comparisonLabel}' control predicate identified {matchingGroups.Count:N0} group(s) " +
                    $"in stratum {FormatStratum(stratum.Values)}; exactly one is required.");
                return null;
            }

            default:
                throw new ArgumentOutOfRangeException(nameof(comparison.Control.Mode));
        }
    }

    /// <summary>
    /// True when both maps have the same number of entries and each requested key exists in the
    /// actual map with an equal value. Requested values are trimmed and compared ignoring case.
    /// </summary>
    private static bool StratumMatches(
        IReadOnlyDictionary<string, string> requested,
        IReadOnlyDictionary<string, string> actual)
    {
        if (requested.Count != actual.Count)
            return false;

        foreach (KeyValuePair<string, string> value in requested)
        {
            // Key lookup uses the actual map's comparer, which is case-insensitive for strata
            // built here. A null requested value never equals an actual value, because those are
            // never null.
            if (!actual.TryGetValue(value.Key, out string? actualValue) ||
                !string.Equals(value.Value?.Trim(), actualValue, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    private static string ReadCategory(AnalysisTable table, int rowIndex, string column)
    {
        return table.TryGetString(rowIndex, column, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : MissingValueLabel;
    }

    /// <summary>
    /// Reads a cell as a trimmed category label, with blank or null cells mapped to the missing
    /// label.
    /// </summary>
    private static string ReadCategory(TableColumn column, int rowIndex)
    {
        string? value = column.GetString(rowIndex);
        return string.IsNullOrWhiteSpace(value) ? MissingValueLabel : value.Trim();
    }

    /// <summary>
    /// Returns non-blank names, deduplicated ignoring case, in first-seen order. Names are not
    /// trimmed.
    /// </summary>
    private static IReadOnlyList<string> ResolveUniqueColumnNames(IEnumerable<string> columns)
    {
        var unique = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (string column in columns)
        {
            if (!string.IsNullOrWhiteSpace(column))
                unique.TryAdd(column, true);
        }

        return unique.Keys;
    }

    /// <summary>
    /// Joins the row's category values for the given columns into one key string.
    /// </summary>
    private static string BuildCompositeKey(IReadOnlyList<TableColumn> columns, int rowIndex)
    {
        var builder = new StringBuilder();
        foreach (TableColumn column in columns)
        {
            string value = ReadCategory(column, rowIndex);
            // Length-prefixing each part keeps keys distinct even when values contain ':' or ';'.
            // ("a;b", "c") gives "3:a;b;1:c;", while ("a", "b;c") gives "1:a;3:b;c;".
            builder.Append(value.Length)
                .Append(':')
                .Append(value)
                .Append(';');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each result gets its own case-insensitive copy instead of sharing the stratum's dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CopyStratum(
        IReadOnlyDictionary<string, string> values)
        => new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Renders stratum values as "Key=Value" pairs joined by ", " for warning text.
    /// </summary>
    private static string FormatStratum(IReadOnlyDictionary<string, string> values)
    {
        if (values.Count == 0)
            return "(all data)";

        var builder = new StringBuilder();
        foreach (KeyValuePair<string, string> value in values)
        {
            if (builder.Length > 0)
                builder.Append(", ");
            builder.Append(value.Key).Append('=').Append(value.Value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keeps NaN as NaN and pulls values that rounding pushed slightly outside [0, 1] back inside.
    /// </summary>
    private static double ClampProbability(double value)
        => double.IsNaN(value) ? double.NaN : Math.Clamp(value, 0d, 1d);

    /// <summary>
    /// Running count, mean and sum of squared deviations from the mean (M2), computed in a single
    /// pass. No input gives 0, 0, 0.
    /// </summary>
    private readonly record struct Accumulator(int Count, double Mean, double M2)
    {
        public static Accumulator From(IEnumerable<double> values)
        {
            int count = 0;
            double mean = 0;
            double m2 = 0;
            foreach (double value in values)
            {
                count++;
                // Welford's update: delta is taken against the old mean and multiplied by the
                // deviation from the new mean. For 2, 4, 6, M2 goes 0, 2, 8 while the mean goes 2,
                // 3, 4.
                double delta = value - mean;
                mean += delta / count;
                m2 += delta * (value - mean);
            }

            return new Accumulator(count, mean, m2);
        }
    }

    /// <summary>
    /// A group label and its finite measurement values. BuildGroups never creates one with an empty
    /// array.
    /// </summary>
    private sealed record GroupData(string Name, double[] Values);

    /// <summary>
    /// One stratum's column values, which are empty when no stratum columns are used, and the table
    /// rows it holds.
    /// </summary>
    private sealed record StratumData(
        IReadOnlyDictionary<string, string> Values,
        IReadOnlyList<int> RowIndices);

    /// <summary>
    /// A pooled value tagged with the index of its group, used for ranking.
    /// </summary>
    private sealed record RankedValue(int GroupIndex, double Value);

    /// <summary>
    /// Per-group mean ranks in group order, the tie sum Σ(t³−t) and the total value count, as
    /// needed by the Dunn tests.
    /// </summary>
    private sealed record RankDetails(
        double[] MeanRanks,
        double TieTerm,
        int TotalCount);

    /// <summary>
    /// Within-group mean square and residual degrees of freedom N − k, as needed by the
    /// pooled-error t tests.
    /// </summary>
    private sealed record AnovaDetails(
        double MeanSquareWithin,
        double DegreesOfFreedom);

    /// <summary>
    /// An overall test result with the details its post-tests need. Valid Kruskal-Wallis results
    /// carry RankDetails, valid ANOVA results carry AnovaDetails, and invalid ones carry neither.
    /// </summary>
    private sealed record TestCalculation(
        StatisticalOverallTestResult Result,
        RankDetails? RankDetails,
        AnovaDetails? AnovaDetails);

    /// <summary>
    /// A post-test result paired with its position in the input, used to break ties and to write
    /// adjusted p-values back in order.
    /// </summary>
    private sealed record IndexedComparison(
        StatisticalControlComparisonResult Result,
        int Index);
}
