/*
 * Computes per-group descriptive statistics, an omnibus test and control-versus-group post-tests
 * for each requested comparison over a table. Analyze picks the rows, then for each comparison
 * checks its columns and splits the rows into strata. Within each stratum and measurement, finite
 * numeric values are grouped by the group column. From these groups it builds the summaries, then
 * either a Kruskal-Wallis or a one-way ANOVA result. When a control group resolves and the test is
 * valid, it adds Dunn or pooled-error t comparisons against the control, Holm-adjusted per family.
 * All steps append to shared result and warning lists, in comparison, stratum, measurement and
 * group order.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Computes stratified group summaries and overall tests for fully selected
/// table columns.
/// </summary>
public sealed class StatisticalAnalysisService
{
    /// <summary>
    /// ReadCategory returns this label for blank or unreadable category cells, so such rows form
    /// their own group or stratum instead of being dropped.
    /// </summary>
    private const string MissingValueLabel = "(missing)";

    /// <summary>
    /// Analyzes a table, optionally restricting the calculation to one
    /// committed subset.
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
        // Every comparison works on this same row list, so one subset applies to all comparisons
        // in the request.
        var analysisRows = ResolveRows(table, rowIndices, warnings);
        // A comparison that fails validation only adds warnings and returns, so the remaining
        // comparisons still run.
        foreach (var comparison in request.Comparisons)
        {
            AnalyzeComparison(
                table,
                comparison,
                analysisRows,
                summaries,
                overallTests,
                controlComparisons,
                warnings);
        }

        // Per-stratum warnings such as a missing global control value repeat once per stratum and
        // measurement loop; Distinct keeps the first occurrence of each text in its original
        // order.
        return new StatisticalAnalysisResult
        {
            GroupSummaries = summaries,
            OverallTests = overallTests,
            ControlComparisons = controlComparisons,
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Validation runs in a fixed order. A missing group column, an empty measurement list or any
    /// missing stratum column ends the comparison. Missing measurement columns are skipped one by
    /// one. A missing control selector column only disables post-tests.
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
        // The placeholder is used only in warning text; results keep the raw comparison Id.
        var label = string.IsNullOrWhiteSpace(comparison.Id)
            ? "(unnamed)"
            : comparison.Id;
        if (string.IsNullOrWhiteSpace(comparison.GroupColumn) ||
            !table.TryGetColumnIndex(comparison.GroupColumn, out _))
        {
            warnings.Add($"Comparison '{label}' group column '{comparison.GroupColumn}' was not found.");
            return;
        }

        // Blank names are dropped and names differing only by case collapse to the first spelling,
        // so "Weight" and "weight" are analysed once.
        var measurementColumns = comparison.MeasurementColumns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (measurementColumns.Length == 0)
        {
            warnings.Add($"Comparison '{label}' has no measurement columns.");
            return;
        }

        // If every measurement column is missing, this list stays empty; strata are still built
        // and control resolution can still warn, but no results are produced.
        var availableMeasurements = new List<string>();
        foreach (var measurement in measurementColumns)
        {
            if (table.TryGetColumnIndex(measurement, out _))
            {
                availableMeasurements.Add(measurement);
            }
            else
            {
                warnings.Add($"Comparison '{label}' measurement column '{measurement}' was not found.");
            }
        }

        var stratumColumns = comparison.StratumColumns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Any unknown stratum column stops the comparison, since strata cannot be formed without
        // it; each missing name gets its own warning.
        if (stratumColumns.Any(column => !table.TryGetColumnIndex(column, out _)))
        {
            foreach (var column in stratumColumns.Where(column => !table.TryGetColumnIndex(column, out _)))
            {
                warnings.Add($"Comparison '{label}' stratum column '{column}' was not found.");
            }

            return;
        }

        // ResolveControlGroup returns null silently in this case, so this is the only warning for
        // it, emitted once per comparison rather than per stratum.
        if (comparison.Control.Mode == StatisticalControlSelectionMode.MetadataPredicate &&
            (string.IsNullOrWhiteSpace(comparison.Control.SelectorColumn) ||
             !table.TryGetColumnIndex(comparison.Control.SelectorColumn, out _)))
        {
            warnings.Add(
                $"Comparison '{label}' control selector column " +
                $"'{comparison.Control.SelectorColumn}' was not found; post-tests are unavailable.");
        }

        // The control group is resolved once per stratum and shared by every measurement in it.
        foreach (var stratum in BuildStrata(table, rows, stratumColumns))
        {
            var controlGroup = ResolveControlGroup(table, comparison, stratum, label, warnings);
            foreach (var measurement in availableMeasurements)
            {
                // Groups are rebuilt per measurement because rows with non-numeric values differ
                // between columns, so the set of groups, their counts and the control's presence
                // can vary by measurement.
                var groups = BuildGroups(table, stratum.RowIndices, comparison.GroupColumn, measurement);
                foreach (var group in groups)
                {
                    summaries.Add(BuildSummary(comparison, measurement, stratum.Values, group));
                }

                // Besides the public result, each calculation returns the detail record its
                // matching post-test needs: rank details for Kruskal-Wallis, pooled error for
                // ANOVA.
                var calculation = comparison.OverallTest switch
                {
                    StatisticalOverallTest.KruskalWallis =>
                        CalculateKruskalWallis(
                            comparison.Id,
                            measurement,
                            comparison.GroupColumn,
                            stratum.Values,
                            groups),
                    StatisticalOverallTest.OneWayAnova =>
                        CalculateAnova(
                            comparison.Id,
                            measurement,
                            comparison.GroupColumn,
                            stratum.Values,
                            groups),
                    _ => throw new ArgumentOutOfRangeException(nameof(comparison.OverallTest))
                };

                overallTests.Add(calculation.Result);
                // The overall result is always recorded; post-tests need both a resolved control
                // and a valid test.
                if (controlGroup is null || !calculation.Result.IsValid)
                {
                    continue;
                }

                // Group names and resolved control names are both trimmed, and matching ignores
                // case. The control is absent here when none of its rows has a finite value for
                // this measurement.
                var controlIndex = Array.FindIndex(
                    groups,
                    group => string.Equals(group.Name, controlGroup, StringComparison.OrdinalIgnoreCase));
                if (controlIndex < 0)
                {
                    warnings.Add(
                        $"Comparison '{label}', measurement '{measurement}', " +
                        $"stratum {FormatStratum(stratum.Values)} has no numeric values for control group '{controlGroup}'.");
                    continue;
                }

                // A valid Kruskal-Wallis calculation always carries RankDetails and a valid ANOVA
                // always carries AnovaDetails, which the null-forgiving operators rely on.
                var comparisons = comparison.OverallTest switch
                {
                    StatisticalOverallTest.KruskalWallis =>
                        BuildDunnComparisons(
                            comparison.Id,
                            measurement,
                            comparison.GroupColumn,
                            stratum.Values,
                            groups,
                            controlIndex,
                            calculation.RankDetails!),
                    StatisticalOverallTest.OneWayAnova =>
                        BuildPooledErrorComparisons(
                            comparison.Id,
                            measurement,
                            comparison.GroupColumn,
                            stratum.Values,
                            groups,
                            controlIndex,
                            calculation.AnovaDetails!),
                    _ => Array.Empty<StatisticalControlComparisonResult>()
                };
                // Holm adjustment covers only the comparisons of one measurement in one stratum
                // against one control, not the whole request.
                foreach (var controlComparison in ApplyHolmAdjustment(comparisons))
                {
                    controlComparisons.Add(controlComparison);
                }
            }
        }
    }

    /// <summary>
    /// Null means every table row. Otherwise out-of-range indices are dropped and counted, while
    /// duplicates are dropped without being counted. Example: [0, 0, 5, -1] with three rows gives
    /// [0] and reports 2 ignored values.
    /// </summary>
    private static IReadOnlyList<int> ResolveRows(
        AnalysisTable table,
        IReadOnlyList<int>? requestedRows,
        ICollection<string> warnings)
    {
        if (requestedRows is null)
        {
            return Enumerable.Range(0, table.RowCount).ToArray();
        }

        var valid = requestedRows
            .Where(index => index >= 0 && index < table.RowCount)
            .Distinct()
            .ToArray();
        var ignored = requestedRows.Count - requestedRows.Count(
            index => index >= 0 && index < table.RowCount);
        if (ignored > 0)
        {
            warnings.Add($"Ignored {ignored:N0} statistical row index value(s) outside the analysis table.");
        }

        return valid;
    }

    /// <summary>
    /// With no stratum columns, a single stratum holds all rows under an empty value map, which
    /// FormatStratum shows as "(all data)".
    /// </summary>
    private static IReadOnlyList<StratumData> BuildStrata(
        AnalysisTable table,
        IReadOnlyList<int> rows,
        IReadOnlyList<string> stratumColumns)
    {
        if (stratumColumns.Count == 0)
        {
            return [new StratumData(
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                rows)];
        }

        // Strata are ordered by the length-prefixed key, not by the raw values. For values "B" and
        // "AA" the keys are "1:B;" and "2:AA;", so "B" comes first.
        return rows
            .GroupBy(
                rowIndex => BuildCompositeKey(table, rowIndex, stratumColumns),
                StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Grouping ignores case, so the spelling stored for the stratum is the one from
                // its first row.
                var first = group.First();
                return new StratumData(
                    stratumColumns.ToDictionary(
                        column => column,
                        column => ReadCategory(table, first, column),
                        StringComparer.OrdinalIgnoreCase),
                    group.ToArray());
            })
            .ToArray();
    }

    /// <summary>
    /// Rows whose measurement cannot be read as a double or is NaN or infinite are dropped before
    /// grouping. Every returned group therefore has at least one value, and groups with no numeric
    /// data never appear. Groups are sorted by name ignoring case, and each name keeps the spelling
    /// of its first row.
    /// </summary>
    private static GroupData[] BuildGroups(
        AnalysisTable table,
        IReadOnlyList<int> rows,
        string groupColumn,
        string measurementColumn)
    {
        return rows
            .Select(rowIndex =>
            {
                if (!table.TryGetDouble(rowIndex, measurementColumn, out var value) ||
                    !double.IsFinite(value))
                {
                    return null;
                }

                return new NumericRow(
                    ReadCategory(table, rowIndex, groupColumn),
                    value);
            })
            .Where(row => row is not null)
            .Cast<NumericRow>()
            .GroupBy(row => row.Group, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new GroupData(
                group.Key,
                group.Select(row => row.Value).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Each group has at least one value. Example: values 2, 4, 6 give mean 4, M2 8, SD 2, SE 2/√3
    /// ≈ 1.155. The t quantile with 2 degrees of freedom is ≈ 4.303, so the confidence interval is
    /// about 4 ± 4.97.
    /// </summary>
    private static StatisticalGroupSummary BuildSummary(
        StatisticalComparisonRequest comparison,
        string measurement,
        IReadOnlyDictionary<string, string> stratumValues,
        GroupData group)
    {
        var accumulator = Accumulator.From(group.Values);
        double? standardDeviation = accumulator.Count > 1
            ? Math.Sqrt(accumulator.M2 / (accumulator.Count - 1))
            : null;
        // Lifted division leaves SE null whenever SD is null, which is the single-value case, so
        // the confidence interval also stays null.
        var standardError = standardDeviation / Math.Sqrt(accumulator.Count);
        double? confidenceLower = null;
        double? confidenceUpper = null;
        if (standardError is { } sem)
        {
            // This is the two-sided 95% Student t multiplier with n - 1 degrees of freedom, taken
            // from the standard t distribution.
            var multiplier = MathNet.Numerics.Distributions.StudentT.InvCDF(
                0,
                1,
                accumulator.Count - 1,
                0.975);
            confidenceLower = accumulator.Mean - multiplier * sem;
            confidenceUpper = accumulator.Mean + multiplier * sem;
        }

        // An unknown error bar type throws here, and the exception leaves Analyze, ending the
        // whole analysis.
        var errorBar = comparison.ErrorBarType switch
        {
            StatisticalErrorBarType.ConfidenceInterval95 => (
                confidenceLower,
                confidenceUpper),
            StatisticalErrorBarType.StandardError =>
                standardError is { } se
                    ? (accumulator.Mean - se, accumulator.Mean + se)
                    : ((double?)null, (double?)null),
            StatisticalErrorBarType.StandardDeviation =>
                standardDeviation is { } sd
                    ? (accumulator.Mean - sd, accumulator.Mean + sd)
                    : ((double?)null, (double?)null),
            _ => throw new ArgumentOutOfRangeException(nameof(comparison.ErrorBarType))
        };
        return new StatisticalGroupSummary
        {
            ComparisonId = comparison.Id,
            MeasurementColumn = measurement,
            GroupColumn = comparison.GroupColumn,
            GroupValue = group.Name,
            StratumValues = CopyStratum(stratumValues),
            Count = accumulator.Count,
            Mean = accumulator.Mean,
            StandardDeviation = standardDeviation,
            StandardError = standardError,
            ConfidenceInterval95Lower = confidenceLower,
            ConfidenceInterval95Upper = confidenceUpper,
            ErrorBarType = comparison.ErrorBarType,
            ErrorBarLower = errorBar.Item1,
            ErrorBarUpper = errorBar.Item2
        };
    }

    /// <summary>
    /// Ranks all pooled values, averages the ranks of tied values and applies the tie-corrected H
    /// statistic. Example: groups {1, 2} and {3, 4} give rank sums 3 and 7. H = 12/20 × (9/2 +
    /// 49/2) − 15 = 2.4, and with one degree of freedom p ≈ 0.121.
    /// </summary>
    private static TestCalculation CalculateKruskalWallis(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        GroupData[] groups)
    {
        var total = groups.Sum(group => group.Values.Length);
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

        // Values are pooled with their group index and sorted ascending, so equal values sit next
        // to each other for tie detection.
        var ranked = groups
            .SelectMany((group, groupIndex) =>
                group.Values.Select(value => new RankedValue(groupIndex, value)))
            .OrderBy(item => item.Value)
            .ToArray();
        var rankSums = new double[groups.Length];
        var tieTerm = 0.0;
        // Each pass takes one block of equal values from index up to end and gives every member
        // the average of ranks index+1 through end. Example: sorted 3, 5, 5, 7 gives the two 5s
        // rank (2 + 3) / 2 = 2.5, and the tie term gains 2³ − 2 = 6.
        for (var index = 0; index < ranked.Length;)
        {
            var end = index + 1;
            while (end < ranked.Length && ranked[end].Value == ranked[index].Value)
            {
                end++;
            }

            var tieSize = end - index;
            var averageRank = (index + 1 + end) / 2.0;
            for (var cursor = index; cursor < end; cursor++)
            {
                rankSums[ranked[cursor].GroupIndex] += averageRank;
            }

            if (tieSize > 1)
            {
                tieTerm += (double)tieSize * tieSize * tieSize - tieSize;
            }

            index = end;
        }

        // This computes H = 12 / (N(N+1)) × Σ Rᵢ²/nᵢ − 3(N+1), where Rᵢ is a group's rank sum and
        // nᵢ its size.
        var h = (12.0 / (total * (total + 1.0))) *
            groups.Select((group, groupIndex) =>
                rankSums[groupIndex] * rankSums[groupIndex] / group.Values.Length).Sum() -
            3.0 * (total + 1.0);
        // The correction is 1 − Σ(t³ − t)/(N³ − N). When every value is equal it reaches 0, and
        // then H is reported as 0 with p = 1 instead of dividing by zero; Max(0, …) removes small
        // negative results from rounding.
        var tieCorrection = 1.0 - tieTerm / (((double)total * total * total) - total);
        h = tieCorrection <= 0 ? 0 : Math.Max(0, h / tieCorrection);
        var df = groups.Length - 1.0;
        // The p-value is the chi-square upper tail with k − 1 degrees of freedom, computed as the
        // regularized upper incomplete gamma Q(df/2, H/2).
        var p = tieCorrection <= 0
            ? 1.0
            : ClampProbability(
                MathNet.Numerics.SpecialFunctions.GammaUpperRegularized(df / 2.0, h / 2.0));
        // Mean ranks and the tie term are kept for the Dunn post-test, which reuses this ranking.
        var meanRanks = rankSums
            .Select((sum, groupIndex) => sum / groups[groupIndex].Values.Length)
            .ToArray();
        return new TestCalculation(
            new StatisticalOverallTestResult
            {
                ComparisonId = comparisonId,
                MeasurementColumn = measurement,
                GroupColumn = groupColumn,
                StratumValues = CopyStratum(stratum),
                Test = StatisticalOverallTest.KruskalWallis,
                GroupCount = groups.Length,
                TotalCount = total,
                IsValid = true,
                Statistic = h,
                NumeratorDegreesOfFreedom = df,
                PValue = p
            },
            new RankDetails(meanRanks, tieTerm, total),
            null);
    }

    /// <summary>
    /// Computes the classic F test from per-group accumulators. Example: groups {1, 2} and {3, 4}
    /// give grand mean 2.5, SS between 4, SS within 1, residual df 2 and F = 8. With x = 2/(2 + 8)
    /// = 0.2, p = I₀.₂(1, 0.5) ≈ 0.106.
    /// </summary>
    private static TestCalculation CalculateAnova(
        string comparisonId,
        string measurement,
        string groupColumn,
        IReadOnlyDictionary<string, string> stratum,
        GroupData[] groups)
    {
        var accumulators = groups
            .Select(group => Accumulator.From(group.Values))
            .ToArray();
        var total = accumulators.Sum(item => item.Count);
        var residualDf = total - groups.Length;
        // Residual df is N − k, so at least one group must have two or more values; two
        // single-value groups give 0 and an invalid test.
        if (groups.Length < 2 || residualDf <= 0)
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

        var grandMean = accumulators.Sum(item => item.Mean * item.Count) / total;
        var ssBetween = accumulators.Sum(
            item => item.Count * Math.Pow(item.Mean - grandMean, 2));
        // Each accumulator's M2 is its sum of squared deviations from the group mean, so their sum
        // is the within-group sum of squares.
        var ssWithin = accumulators.Sum(item => item.M2);
        var numeratorDf = groups.Length - 1.0;
        var msWithin = ssWithin / residualDf;
        double f;
        double p;
        // With no spread inside any group, F is infinite with p 0 if the group means differ, and 0
        // with p 1 if all values are equal.
        if (msWithin == 0)
        {
            f = ssBetween == 0 ? 0 : double.PositiveInfinity;
            p = ssBetween == 0 ? 1 : 0;
        }
        else
        {
            f = (ssBetween / numeratorDf) / msWithin;
            // The F upper tail equals the regularized incomplete beta I_x(df₂/2, df₁/2) with x =
            // df₂/(df₂ + df₁·F).
            var x = residualDf / (residualDf + numeratorDf * f);
            p = ClampProbability(
                MathNet.Numerics.SpecialFunctions.BetaRegularized(
                    residualDf / 2.0,
                    numeratorDf / 2.0,
                    x));
        }

        // The pooled mean square and residual df are passed on so the post-tests use the same
        // error estimate as the omnibus test.
        return new TestCalculation(
            new StatisticalOverallTestResult
            {
                ComparisonId = comparisonId,
                MeasurementColumn = measurement,
                GroupColumn = groupColumn,
                StratumValues = CopyStratum(stratum),
                Test = StatisticalOverallTest.OneWayAnova,
                GroupCount = groups.Length,
                TotalCount = total,
                IsValid = true,
                Statistic = f,
                NumeratorDegreesOfFreedom = numeratorDf,
                DenominatorDegreesOfFreedom = residualDf,
                PValue = p
            },
            null,
            new AnovaDetails(msWithin, residualDf));
    }

    /// <summary>
    /// Statistic, degrees of freedom and p-value are left unset, and IsValid false stops
    /// AnalyzeComparison from running post-tests.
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
        return new TestCalculation(
            new StatisticalOverallTestResult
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
            },
            null,
            null);
    }

    /// <summary>
    /// Compares each group's mean rank with the control's mean rank. The standardError variable
    /// holds a variance, N(N+1)/12 − tieTerm/(12(N−1)), which is scaled by 1/nᵢ + 1/n_c before the
    /// square root. Example: control {1, 2} against {3, 4} gives a rank difference of 2, variance
    /// 20/12 and denominator ≈ 1.291. This yields z ≈ 1.549 and a two-sided p ≈ 0.121.
    /// </summary>
    private static IReadOnlyList<StatisticalControlComparisonResult>
        BuildDunnComparisons(
            string comparisonId,
            string measurement,
            string groupColumn,
            IReadOnlyDictionary<string, string> stratum,
            GroupData[] groups,
            int controlIndex,
            RankDetails details)
    {
        var standardError = details.TotalCount * (details.TotalCount + 1.0) / 12.0 -
            details.TieTerm / (12.0 * (details.TotalCount - 1.0));
        var results = new List<StatisticalControlComparisonResult>();
        for (var comparedIndex = 0; comparedIndex < groups.Length; comparedIndex++)
        {
            if (comparedIndex == controlIndex)
            {
                continue;
            }

            var difference = details.MeanRanks[comparedIndex] -
                details.MeanRanks[controlIndex];
            var denominator = Math.Sqrt(
                standardError *
                (1.0 / groups[comparedIndex].Values.Length +
                 1.0 / groups[controlIndex].Values.Length));
            // A zero denominator only arises when every pooled value is tied. Then an equal mean
            // rank gives z = 0 and p = 1, and any other difference gives a signed infinite z with
            // p = 0.
            var z = denominator == 0
                ? (difference == 0 ? 0 : Math.CopySign(double.PositiveInfinity, difference))
                : difference / denominator;
            // erfc(|z|/√2) is the two-sided standard normal tail probability.
            var p = double.IsInfinity(z)
                ? 0.0
                : ClampProbability(
                    MathNet.Numerics.SpecialFunctions.Erfc(Math.Abs(z) / Math.Sqrt(2)));
            results.Add(CreateControlComparison(
                comparisonId,
                measurement,
                groupColumn,
                stratum,
                StatisticalPostTestMethod.Dunn,
                groups[controlIndex],
                groups[comparedIndex],
                z,
                null,
                p,
                difference));
        }

        return results;
    }

    /// <summary>
    /// Runs a t test for each group against the control, using the ANOVA's pooled within-group mean
    /// square and residual df. Example: control {1, 2} against {3, 4} gives a difference of 2,
    /// denominator √(0.5 × 1) ≈ 0.707 and t ≈ 2.83. With x = 2/(2 + 8) = 0.2, p = I₀.₂(1, 0.5) ≈
    /// 0.106.
    /// </summary>
    private static IReadOnlyList<StatisticalControlComparisonResult>
        BuildPooledErrorComparisons(
            string comparisonId,
            string measurement,
            string groupColumn,
            IReadOnlyDictionary<string, string> stratum,
            GroupData[] groups,
            int controlIndex,
            AnovaDetails details)
    {
        var results = new List<StatisticalControlComparisonResult>();
        for (var comparedIndex = 0; comparedIndex < groups.Length; comparedIndex++)
        {
            if (comparedIndex == controlIndex)
            {
                continue;
            }

            var control = Accumulator.From(groups[controlIndex].Values);
            var compared = Accumulator.From(groups[comparedIndex].Values);
            var difference = compared.Mean - control.Mean;
            var denominator = Math.Sqrt(
                details.MeanSquareWithin * (1.0 / control.Count + 1.0 / compared.Count));
            // A zero denominator means the pooled error is zero; equal means then give 0 and any
            // other difference gives a signed infinite statistic with p = 0.
            var statistic = denominator == 0
                ? (difference == 0 ? 0 : Math.CopySign(double.PositiveInfinity, difference))
                : difference / denominator;
            double p;
            if (double.IsInfinity(statistic))
            {
                p = 0;
            }
            else
            {
                // The two-sided t tail probability equals I_x(df/2, 1/2) with x = df/(df + t²).
                var x = details.DegreesOfFreedom / (
                    details.DegreesOfFreedom + statistic * statistic);
                p = ClampProbability(
                    MathNet.Numerics.SpecialFunctions.BetaRegularized(
                        details.DegreesOfFreedom / 2.0,
                        0.5,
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
                p,
                null));
        }

        return results;
    }

    /// <summary>
    /// AdjustedPValue starts equal to the raw value, and ApplyHolmAdjustment replaces it later. The
    /// rank difference is set only by the Dunn path.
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
        var controlMean = control.Values.Average();
        var comparedMean = compared.Values.Average();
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
    /// Holm step-down: sort by raw p, with ties kept in input order, then multiply the p at rank r
    /// by (m − r) and cap at 1. A running maximum keeps adjusted values monotone. Example: raw
    /// 0.01, 0.04, 0.03 become 0.03, 0.06, 0.06 in their original positions.
    /// </summary>
    private static IReadOnlyList<StatisticalControlComparisonResult> ApplyHolmAdjustment(
        IReadOnlyList<StatisticalControlComparisonResult> comparisons)
    {
        if (comparisons.Count == 0)
        {
            return comparisons;
        }

        var ordered = comparisons
            .Select((result, index) => (Result: result, Index: index))
            .OrderBy(item => item.Result.RawPValue)
            .ThenBy(item => item.Index)
            .ToArray();
        var adjusted = new double[comparisons.Count];
        var cumulativeMaximum = 0.0;
        for (var rank = 0; rank < ordered.Length; rank++)
        {
            var raw = ordered[rank].Result.RawPValue;
            var value = Math.Min(1.0, (ordered.Length - rank) * raw);
            cumulativeMaximum = Math.Max(cumulativeMaximum, value);
            adjusted[ordered[rank].Index] = cumulativeMaximum;
        }

        // Results are returned in input order as new record copies made with the with expression.
        return comparisons
            .Select((result, index) => result with { AdjustedPValue = adjusted[index] })
            .ToArray();
    }

    /// <summary>
    /// Returns a trimmed control group name, or null when post-tests should be skipped for this
    /// stratum; most null paths also add a warning.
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
            case StatisticalControlSelectionMode.GlobalGroup:
                if (!string.IsNullOrWhiteSpace(comparison.Control.GlobalGroupValue))
                {
                    return comparison.Control.GlobalGroupValue.Trim();
                }

                warnings.Add($"Comparison '{comparisonLabel}' has no global control group value.");
                return null;
            case StatisticalControlSelectionMode.PerStratum:
            {
                // Only mappings whose stratum values match this stratum exactly are used, and
                // group names differing only by case count as one, so exactly one distinct name
                // must remain.
                var matches = comparison.Control.StratumControls
                    .Where(item => StratumMatches(item.StratumValues, stratum.Values))
                    .Select(item => item.GroupValue)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (matches.Length == 1)
                {
                    return matches[0]!.Trim();
                }

                warnings.Add(
                    $"Comparison '{comparisonLabel}' has {(matches.Length == 0 ? "no" : "multiple")} control " +
                    $"mapping(s) for stratum {FormatStratum(stratum.Values)}.");
                return null;
            }
            case StatisticalControlSelectionMode.MetadataPredicate:
            {
                // A missing selector column was already warned about once per comparison; a blank
                // selector value returns null here without any warning.
                if (string.IsNullOrWhiteSpace(comparison.Control.SelectorColumn) ||
                    string.IsNullOrWhiteSpace(comparison.Control.SelectorValue) ||
                    !table.TryGetColumnIndex(comparison.Control.SelectorColumn, out _))
                {
                    return null;
                }

                // Every row of the stratum is checked, even rows without a numeric measurement, so
                // the chosen group may still be absent from a measurement's groups. A blank group
                // cell yields the "(missing)" label, which can become the control.
                var matchingGroups = stratum.RowIndices
                    .Where(rowIndex =>
                        table.TryGetString(
                            rowIndex,
                            comparison.Control.SelectorColumn,
                            out var actual) &&
                        string.Equals(
                            actual?.Trim(),
                            comparison.Control.SelectorValue.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    .Select(rowIndex => ReadCategory(
                        table,
                        rowIndex,
                        comparison.GroupColumn))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (matchingGroups.Length == 1)
                {
                    return matchingGroups[0];
                }

                warnings.Add(
                    $"Comparison '{comparisonLabel}' control predicate identified {matchingGroups.Length:N0} group(s) " +
                    $"in stratum {FormatStratum(stratum.Values)}; exactly one is required.");
                return null;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(comparison.Control.Mode));
        }
    }

    /// <summary>
    /// Both maps must have the same number of keys, and each requested key must exist with a value
    /// equal after trimming, ignoring case. Key lookup ignores case because stratum maps are built
    /// with a case-insensitive comparer.
    /// </summary>
    private static bool StratumMatches(
        IReadOnlyDictionary<string, string> requested,
        IReadOnlyDictionary<string, string> actual)
    {
        return requested.Count == actual.Count &&
            requested.All(item => actual.TryGetValue(item.Key, out var value) &&
                string.Equals(item.Value?.Trim(), value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null, blank and unreadable cells all map to the shared missing label, and other values are
    /// trimmed, so " A" and "A" fall in the same group.
    /// </summary>
    private static string ReadCategory(AnalysisTable table, int rowIndex, string column)
    {
        return table.TryGetString(rowIndex, column, out var text) &&
            !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : MissingValueLabel;
    }

    /// <summary>
    /// Each value is prefixed with its length so separators inside values cannot merge keys. For
    /// example "a;" plus "b" gives "2:a;;1:b;", while "a" plus ";b" gives "1:a;2:;b;".
    /// </summary>
    private static string BuildCompositeKey(
        AnalysisTable table,
        int rowIndex,
        IReadOnlyList<string> columns)
    {
        return string.Concat(columns.Select(column =>
        {
            var value = ReadCategory(table, rowIndex, column);
            return $"{value.Length}:{value};";
        }));
    }

    /// <summary>
    /// Each result gets its own case-insensitive dictionary rather than sharing the stratum's map.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CopyStratum(
        IReadOnlyDictionary<string, string> values)
    {
        return new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
    }

    private static string FormatStratum(IReadOnlyDictionary<string, string> values)
    {
        if (values.Count == 0)
        {
            return "(all data)";
        }

        // Keys appear in the map's enumeration order, and the text is used only inside warnings.
        return string.Join(
            ", ",
            values.Select(item => $"{item.Key}={item.Value}"));
    }

    /// <summary>
    /// Rounding in the special functions can land just outside [0, 1]; clamping pulls the value
    /// back, and NaN is returned unchanged.
    /// </summary>
    private static double ClampProbability(double value)
    {
        return double.IsNaN(value) ? double.NaN : Math.Clamp(value, 0, 1);
    }

    private sealed record NumericRow(string Group, double Value);

    private sealed record GroupData(string Name, double[] Values);

    private sealed record StratumData(
        IReadOnlyDictionary<string, string> Values,
        IReadOnlyList<int> RowIndices);

    private sealed record RankedValue(int GroupIndex, double Value);

    private sealed record RankDetails(double[] MeanRanks, double TieTerm, int TotalCount);

    private sealed record AnovaDetails(double MeanSquareWithin, double DegreesOfFreedom);

    private sealed record TestCalculation(
        StatisticalOverallTestResult Result,
        RankDetails? RankDetails,
        AnovaDetails? AnovaDetails);

    /// <summary>
    /// Welford's running algorithm gives count, mean and sum of squared deviations in one pass.
    /// Example for 2, 4, 6: the mean steps 2, 3, 4 and M2 steps 0, 2, 8. An empty sequence gives
    /// zeros for all three.
    /// </summary>
    private readonly record struct Accumulator(int Count, double Mean, double M2)
    {
        public static Accumulator From(IEnumerable<double> values)
        {
            var count = 0;
            var mean = 0.0;
            var m2 = 0.0;
            foreach (var value in values)
            {
                count++;
                var delta = value - mean;
                mean += delta / count;
                m2 += delta * (value - mean);
            }

            return new Accumulator(count, mean, m2);
        }
    }
}
