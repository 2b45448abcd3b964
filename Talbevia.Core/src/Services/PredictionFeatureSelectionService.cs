/*
 * Ranks candidate predictor columns against an outcome column and picks a feature subset for model
 * training. Rank first gathers labelled rows and splits them with ClassificationEngine.Split into
 * ranking and validation parts, then describes each resolved column. Next it optionally normalizes
 * the eligible columns, prunes by missingness and variance, and scores the survivors with one of
 * six methods. Those scores can be blended with a grouped cross-validation score, and the ordering
 * ends with correlation pruning and a top-N cut. The rows, classes and group keys are all indexed
 * by a row's position in the labelled list, and split.Train and split.Test hold such positions.
 * Keyword tables and a regex set the descriptive family, compartment and wavelength of each
 * column.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers.FastTree;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Inspects candidate predictor columns, ranks them against the outcome by the chosen method on
/// the ranking (training-side) groups only, and keeps the top features after automatic pruning.
/// The validation groups the model trainer will hold out (same split seed and fraction) are left
/// out of ranking.
/// </summary>
public sealed partial class PredictionFeatureSelectionService
{
    /// <summary>
    /// Throws when the outcome column is missing or fewer than two classes have labelled rows.
    /// Apart from that, problems are collected as warnings in the result rather than thrown.
    /// </summary>
    public PredictionFeatureSelectionResult Rank(
        AnalysisTable table,
        string classColumn,
        IReadOnlyList<string>? candidates,
        PredictionFeatureSelectionOptions options,
        IProgress<LogisticRegressionTrainingProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        Report(progress, "Inspecting", "Reading labelled rows.", 0.02);
        if (!table.TryGetColumn(classColumn, out TableColumn? outcome))
        {
            throw new InvalidOperationException($"Outcome column '{classColumn}' was not found.");
        }

        var warnings = new List<string>();
        // With cell/object holdout no group columns are used. Otherwise, group names that do not
        // resolve are dropped without a warning and duplicates are removed.
        TableColumn[] groups = options.UseCellObjectHoldout
            ? []
            : options.GroupColumns.Select(column => table.TryGetColumn(column, out TableColumn? value) ? value : null).OfType<TableColumn>().Distinct().ToArray();
        // An empty training-class list accepts every non-empty label. Labels are trimmed and
        // compared ordinally.
        var training = new HashSet<string>(options.ClassSelection.TrainingClassLabels, StringComparer.Ordinal);
        var labelledRows = new List<int>();
        var labels = new List<string>();
        for (int row = 0; row < table.RowCount; row++)
        {
            string? label = outcome!.GetString(row)?.Trim();
            if (!string.IsNullOrEmpty(label) && (training.Count == 0 || training.Contains(label)))
            {
                labelledRows.Add(row);
                labels.Add(label);
            }
        }

        // A class index is its position in this ordinal sort. For example, labels B, A, B give
        // classLabels [A, B] and class indices 1, 0, 1.
        string[] classLabels = labels.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        if (classLabels.Length < 2)
        {
            throw new InvalidOperationException("Ranking needs at least two outcome classes with labelled rows.");
        }

        var data = new ClassificationRows(outcome!.Name, [], labelledRows.ToArray(), labels.ToArray(), classLabels, [], [], []);
        // Uses the same validation fraction, seed, group columns and holdout mode as the trainer,
        // so the groups reserved here are the ones training will hold out.
        HoldoutSplit split = ClassificationEngine.Split(table, data, options.ValidationFraction, options.SplitSeed, groups.Select(column => column.Name).ToArray(), options.UseCellObjectHoldout);
        warnings.AddRange(split.Warnings);
        // Each labelled row gets a key. Without groups a row is its own unit; with groups the
        // trimmed group values are joined, so plate P1 and well A01 give "P1 | A01".
        string[] keys = labelledRows.Select(row => groups.Length == 0 ? row.ToString(CultureInfo.InvariantCulture) : string.Join(" | ", groups.Select(column => column.GetString(row)?.Trim() ?? string.Empty))).ToArray();
        // Maps ranking positions back to table rows and class indices, keeping the two arrays
        // aligned.
        int[] rankingRows = split.Train.Select(position => labelledRows[position]).ToArray();
        int[] rankingClasses = split.Train.Select(position => Array.IndexOf(classLabels, labels[position])).ToArray();

        // Outcome, group and metadata columns are excluded case-insensitively.
        var excluded = new HashSet<string>(options.MetadataColumns.Append(outcome.Name).Concat(groups.Select(column => column.Name)), StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, string> available = PredictionColumnResolver.BuildAvailableIndex(table.Columns);
        var columns = new List<string>();
        // A null candidate list means every table column. Unresolved names produce a warning, and
        // a name that resolves to a column already listed is ignored.
        foreach (string requested in candidates ?? table.Columns)
        {
            string? actual = PredictionColumnResolver.Resolve(requested.Trim(), available);
            if (actual is null)
            {
                warnings.Add($"Candidate feature '{requested}' was not found.");
            }
            else if (!columns.Contains(actual, StringComparer.OrdinalIgnoreCase))
            {
                columns.Add(actual);
            }
        }

        Report(progress, "Inspecting", $"Inspecting {columns.Count:N0} column(s) over {labelledRows.Count:N0} labelled row(s).", 0.05);
        // The missing fraction is measured over all labelled rows, while the variance uses the
        // ranking rows only and the raw, unnormalized values.
        var descriptors = columns.Select(name => Describe(table, name, excluded.Contains(name) || IsIdentifier(name), labelledRows, rankingRows)).ToList();
        // Normalization is fitted only on eligible columns with a finite variance, which means at
        // least two finite ranking values.
        string[] eligible = descriptors.Where(descriptor => descriptor.IsEligible && double.IsFinite(descriptor.Variance)).Select(descriptor => descriptor.ColumnName).ToArray();
        AnalysisTable normalized = table;
        if (options.Normalization.Kind != PredictionNormalizationKind.None && eligible.Length > 0)
        {
            var normalizer = new PredictionFeatureNormalizationService();
            // Fitting on the ranking rows alone keeps validation rows out of the normalization
            // parameters. The fitted values are then applied to the whole table.
            PredictionNormalizationOptions fitted = normalizer.Fit(table, eligible, options.Normalization, rankingRows, out IReadOnlyList<string> fitWarnings);
            normalized = normalizer.Apply(table, eligible, fitted, out IReadOnlyList<string> applyWarnings);
            warnings.AddRange(fitWarnings.Concat(applyWarnings));
        }

        // Pruning before ranking: too many missing values or no spread. Without automatic pruning a
        // feature only needs two finite values to be ranked.
        var ranked = new List<int>();
        for (int i = 0; i < descriptors.Count; i++)
        {
            PredictionFeatureDescriptor descriptor = descriptors[i];
            if (!descriptor.IsEligible)
            {
                continue;
            }

            var reasons = new List<string>();
            if (options.AutomaticPruning && descriptor.MissingFraction > options.MaximumMissingFraction)
            {
                reasons.Add($"Missing in {descriptor.MissingFraction:P1} of labelled rows (limit {options.MaximumMissingFraction:P0}).");
            }

            if (options.AutomaticPruning ? descriptor.Variance <= options.NearZeroVarianceTolerance : !double.IsFinite(descriptor.Variance))
            {
                reasons.Add("Near-zero variance.");
            }

            if (reasons.Count > 0)
            {
                // A pruned descriptor keeps its reasons and never enters ranked, so it gets no
                // score or rank.
                descriptors[i] = descriptor with { IsAutoPruned = true, PruningReasons = reasons };
            }
            else
            {
                ranked.Add(i);
            }
        }

        // values is rows by features over the ranking rows, and byFeature is its transpose. Index
        // j refers to a position in ranked, not in descriptors.
        double[][] values = ClassificationEngine.ReadFeatures(normalized, ranked.Select(i => descriptors[i].ColumnName).ToArray(), rankingRows);
        double[][] byFeature = ranked.Select((_, j) => values.Select(row => row[j]).ToArray()).ToArray();
        Report(progress, "Ranking", $"Scoring {ranked.Count:N0} feature(s) by {options.RankingMethod} on {rankingRows.Length:N0} row(s).", 0.1);
        double[] methodScores = ranked.Count == 0 ? [] : ScoreFeatures(options.RankingMethod, byFeature, values, rankingClasses, classLabels.Length, options.SplitSeed, progress);
        // Non-finite scores are ignored when finding the maximum, which falls back to 0 when no
        // score is finite.
        double maximum = methodScores.Where(double.IsFinite).DefaultIfEmpty(0.0).Max();
        // The keys are restricted to ranking positions so they line up with rankingClasses and the
        // byFeature columns.
        double[] pipelineScores = options.IncludePipelineScoring && ranked.Count > 0
            ? ScoreGroupedCrossValidation(byFeature, rankingClasses, classLabels.Length, split.Train.Select(position => keys[position]).ToArray(), options, progress)
            : new double[ranked.Count];
        for (int j = 0; j < ranked.Count; j++)
        {
            // Method scores are scaled by the best one. For example, 8, 4 and NaN become 1, 0.5
            // and 0. With a grouped CV score of 0.6, the first feature combines to 0.75 × 1 + 0.25
            // × 0.6 = 0.9.
            double methodScore = maximum > 0.0 && double.IsFinite(methodScores[j]) ? methodScores[j] / maximum : 0.0;
            double combined = options.IncludePipelineScoring ? 0.75 * methodScore + 0.25 * pipelineScores[j] : methodScore;
            descriptors[ranked[j]] = descriptors[ranked[j]] with
            {
                RankingScore = methodScores[j],
                PipelineScore = pipelineScores[j],
                CombinedScore = combined,
                RankingDetails = options.IncludePipelineScoring
                    ? $"{options.RankingMethod} {methodScores[j]:G4} (scaled {methodScore:0.###}); grouped CV {pipelineScores[j]:0.###}; combined {combined:0.###}."
                    : $"{options.RankingMethod} {methodScores[j]:G4} (scaled {methodScore:0.###}).",
            };
        }

        // Rank order, then correlation pruning and the top-N cut.
        Report(progress, "Pruning", "Selecting the top features.", 0.95);
        // Ties in the combined score are broken by ordinal column name, so the order is
        // deterministic.
        int[] order = Enumerable.Range(0, ranked.Count)
            .OrderByDescending(j => descriptors[ranked[j]].CombinedScore)
            .ThenBy(j => descriptors[ranked[j]].ColumnName, StringComparer.Ordinal)
            .ToArray();
        var kept = new List<int>();
        // Every ranked feature receives a rank, including those that end up excluded.
        for (int r = 0; r < order.Length; r++)
        {
            int j = order[r];
            PredictionFeatureDescriptor descriptor = descriptors[ranked[j]] with { Rank = r + 1 };
            string? reason = null;
            // Once the top count is reached, later features get a reason only under automatic
            // pruning. Without it they are left out with no reason.
            if (kept.Count >= options.TopFeatureCount)
            {
                reason = options.AutomaticPruning ? $"Ranked below the top {options.TopFeatureCount:N0}." : null;
            }
            else if (options.AutomaticPruning)
            {
                // Each candidate is compared only with features already kept, which all rank
                // higher, using the normalized ranking values. For example, with a limit of 0.9 an
                // |r| of 0.95 against a kept feature drops the candidate.
                foreach (int other in kept)
                {
                    double correlation = Math.Abs(Correlation(byFeature[j], byFeature[other]));
                    if (correlation > options.MaximumAbsoluteCorrelation)
                    {
                        reason = $"Correlated with '{descriptors[ranked[other]].ColumnName}' (|r| = {correlation:0.###}).";
                        break;
                    }
                }
            }

            bool include = reason is null && kept.Count < options.TopFeatureCount;
            if (include)
            {
                kept.Add(j);
            }

            // For ranked features, IsAutoPruned and the reasons are rewritten here from this step
            // alone.
            descriptors[ranked[j]] = descriptor with
            {
                IsIncluded = include,
                IsAutoPruned = reason is not null,
                PruningReasons = reason is null ? [] : [reason],
            };
        }

        Report(progress, "Complete", $"Ranked {ranked.Count:N0} feature(s); included {kept.Count:N0}.", 1.0);
        // IndependentGroupCount covers all labelled rows and RankingGroupCount covers the ranking
        // side only. Validation group keys are reported only when group columns are in use.
        return new PredictionFeatureSelectionResult
        {
            Options = options,
            OutcomeColumn = outcome.Name,
            GroupColumns = groups.Select(column => column.Name).ToArray(),
            Features = descriptors,
            IncludedFeatureColumns = kept.Select(j => descriptors[ranked[j]].ColumnName).ToArray(),
            LabeledRowCount = labelledRows.Count,
            IndependentGroupCount = keys.Distinct(StringComparer.Ordinal).Count(),
            RankingGroupCount = split.Train.Select(position => keys[position]).Distinct(StringComparer.Ordinal).Count(),
            ReservedValidationGroupKeys = groups.Length == 0 ? [] : split.Test.Select(position => keys[position]).Distinct(StringComparer.Ordinal).ToArray(),
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Describes every column of the table as Rank does before ranking, over all rows: data type,
    /// family, facets and eligibility. The excluded columns and identifiers are metadata.
    /// </summary>
    public IReadOnlyList<PredictionFeatureDescriptor> Describe(AnalysisTable table, IEnumerable<string> excludedColumns)
    {
        // Unlike Rank, both missing fraction and variance use every table row, and no outcome is
        // required.
        ArgumentNullException.ThrowIfNull(table);
        var excluded = new HashSet<string>(excludedColumns, StringComparer.OrdinalIgnoreCase);
        int[] rows = Enumerable.Range(0, table.RowCount).ToArray();
        return table.Columns.Select(name => Describe(table, name, excluded.Contains(name) || IsIdentifier(name), rows, rows)).ToArray();
    }

    private static double[] ScoreFeatures(
        PredictionFeatureRankingMethod method,
        double[][] byFeature,
        double[][] rows,
        int[] classes,
        int classCount,
        int seed,
        IProgress<LogisticRegressionTrainingProgress>? progress)
    {
        // The univariate methods score each feature on its own values with NaNs left in, and each
        // skips missing values itself.
        switch (method)
        {
            case PredictionFeatureRankingMethod.Anova:
                return byFeature.Select(values => AnovaF(values, classes, classCount)).ToArray();
            case PredictionFeatureRankingMethod.ChiSquare:
                return byFeature.Select(values => ChiSquare(values, classes, classCount)).ToArray();
            case PredictionFeatureRankingMethod.KruskalWallis:
                return byFeature.Select(values => KruskalWallisH(values, classes, classCount)).ToArray();
        }

        // The multivariate methods see standardized features with missing values set to the median.
        double[][] standardized = Standardize(byFeature);
        // Turns the standardized feature-major arrays back into one row per ranking row.
        double[][] matrix = rows.Select((_, i) => standardized.Select(feature => feature[i]).ToArray()).ToArray();
        switch (method)
        {
            case PredictionFeatureRankingMethod.Lasso:
                // L1-penalized multinomial logistic regression: sum of absolute class weights.
                float[][] weights = LogisticRegressionOnnxService.FitWeights(matrix, classes, classCount, seed, l1Regularization: 1f);
                // Fit scales the features again by mean and variance. The score is the sum over
                // classes of absolute weights, so a feature that moves any class scores high.
                return Enumerable.Range(0, byFeature.Length).Select(j => (double)weights.Sum(classWeights => Math.Abs(classWeights[j]))).ToArray();
            case PredictionFeatureRankingMethod.LinearRegression:
                return LeastSquaresScores(matrix, classes, classCount);
            default:
                return RandomForestImportance(matrix, classes, classCount, seed, progress);
        }
    }

    /// <summary>One-way ANOVA F statistic of the feature across classes.</summary>
    private static double AnovaF(double[] values, int[] classes, int classCount)
    {
        // Only finite values count toward the class tallies.
        var count = new int[classCount];
        var sum = new double[classCount];
        for (int i = 0; i < values.Length; i++)
        {
            if (double.IsFinite(values[i]))
            {
                count[classes[i]]++;
                sum[classes[i]] += values[i];
            }
        }

        int n = count.Sum();
        int groups = count.Count(value => value > 0);
        // Returns 0 with fewer than two non-empty classes or no within-group degrees of freedom.
        if (groups < 2 || n <= groups)
        {
            return 0.0;
        }

        double mean = sum.Sum() / n;
        double between = Enumerable.Range(0, classCount).Where(k => count[k] > 0).Sum(k => count[k] * Math.Pow(sum[k] / count[k] - mean, 2));
        double within = 0.0;
        for (int i = 0; i < values.Length; i++)
        {
            if (double.IsFinite(values[i]))
            {
                within += Math.Pow(values[i] - sum[classes[i]] / count[classes[i]], 2);
            }
        }

        // For example, class A {1, 2} and class B {4, 5} give between 9 and within 1, so F = (9 /
        // 1) / (1 / 2) = 18. A zero within-sum with a nonzero between-sum gives the cap of 1e12.
        return within <= 1e-300 ? (between > 0.0 ? 1e12 : 0.0) : between / (groups - 1) / (within / (n - groups));
    }

    /// <summary>Kruskal-Wallis H with the tie correction.</summary>
    private static double KruskalWallisH(double[] values, int[] classes, int classCount)
    {
        // Finite values are sorted by value, and classes are looked up through the original row
        // index.
        int[] rows = Enumerable.Range(0, values.Length).Where(i => double.IsFinite(values[i])).OrderBy(i => values[i]).ToArray();
        int n = rows.Length;
        if (n < 3)
        {
            return 0.0;
        }

        var rankSum = new double[classCount];
        var count = new int[classCount];
        double ties = 0.0;
        for (int start = 0; start < n;)
        {
            int end = start;
            while (end + 1 < n && values[rows[end + 1]] == values[rows[start]])
            {
                end++;
            }

            // Tied values share their average 1-based rank. For example, values 1, 2, 2, 3 get
            // ranks 1, 2.5, 2.5 and 4.
            double rank = (start + end) / 2.0 + 1.0;
            for (int i = start; i <= end; i++)
            {
                rankSum[classes[rows[i]]] += rank;
                count[classes[rows[i]]]++;
            }

            double t = end - start + 1;
            // Each tie block adds t³ − t. In the example above the pair adds 6, so the correction
            // is 1 − 6 / (64 − 4) = 0.9.
            ties += t * t * t - t;
            start = end + 1;
        }

        double h = 12.0 / (n * (n + 1.0)) * Enumerable.Range(0, classCount).Where(k => count[k] > 0).Sum(k => rankSum[k] * rankSum[k] / count[k]) - 3.0 * (n + 1.0);
        double correction = 1.0 - ties / ((double)n * n * n - n);
        // A zero correction, when all values are equal, gives 0.
        return correction > 0.0 ? h / correction : 0.0;
    }

    /// <summary>Chi-square statistic of the class against the feature cut into ten quantile bins.</summary>
    private static double ChiSquare(double[] values, int[] classes, int classCount)
    {
        int[] rows = Enumerable.Range(0, values.Length).Where(i => double.IsFinite(values[i])).ToArray();
        if (rows.Length < 2)
        {
            return 0.0;
        }

        double[] sorted = rows.Select(i => values[i]).Order().ToArray();
        const int BinCount = 10;
        // Cut points sit at positions b·n/10 of the sorted values, using integer division.
        // Repeated cut values collapse, so heavily tied features get fewer bins.
        double[] cuts = Enumerable.Range(1, BinCount - 1).Select(b => sorted[b * sorted.Length / BinCount]).Distinct().ToArray();
        var observed = new double[cuts.Length + 1, classCount];
        foreach (int i in rows)
        {
            // The bin is the number of cuts at or below the value, so a value equal to a cut goes
            // into the upper bin.
            int bin = cuts.Count(cut => values[i] >= cut);
            observed[bin, classes[i]]++;
        }

        double total = rows.Length;
        double chi = 0.0;
        for (int b = 0; b <= cuts.Length; b++)
        {
            double binTotal = Enumerable.Range(0, classCount).Sum(k => observed[b, k]);
            for (int k = 0; k < classCount; k++)
            {
                double classTotal = Enumerable.Range(0, cuts.Length + 1).Sum(other => observed[other, k]);
                double expected = binTotal * classTotal / total;
                // Cells with zero expected count add nothing.
                chi += expected > 0.0 ? Math.Pow(observed[b, k] - expected, 2) / expected : 0.0;
            }
        }

        return chi;
    }

    /// <summary>
    /// Ridge-stabilized least squares of the centred one-hot classes on all standardized features;
    /// each feature scores the norm of its coefficients across classes.
    /// </summary>
    private static double[] LeastSquaresScores(double[][] matrix, int[] classes, int classCount)
    {
        Matrix<double> x = Matrix<double>.Build.DenseOfRowArrays(matrix);
        // Builds the one-hot class matrix, which is centred per class on the next lines so no
        // intercept column is needed.
        Matrix<double> y = Matrix<double>.Build.Dense(matrix.Length, classCount, (i, k) => classes[i] == k ? 1.0 : 0.0);
        Vector<double> means = y.ColumnSums() / matrix.Length;
        y = Matrix<double>.Build.Dense(matrix.Length, classCount, (i, k) => y[i, k] - means[k]);
        // The ridge term is 0.001·n on the diagonal, for example 0.5 for 500 rows. It keeps the
        // Gram matrix positive definite so Cholesky succeeds even with collinear features.
        Matrix<double> gram = x.TransposeThisAndMultiply(x) + Matrix<double>.Build.DenseIdentity(x.ColumnCount) * (1e-3 * matrix.Length);
        Matrix<double> beta = gram.Cholesky().Solve(x.TransposeThisAndMultiply(y));
        return Enumerable.Range(0, x.ColumnCount).Select(j => beta.Row(j).L2Norm()).ToArray();
    }

    /// <summary>Split-gain importance of a FastForest per class (that class against the rest), summed over classes.</summary>
    private static double[] RandomForestImportance(double[][] matrix, int[] classes, int classCount, int seed, IProgress<LogisticRegressionTrainingProgress>? progress)
    {
        var ml = new MLContext(seed);
        // Reuses the binary row type of XGBoostModelService, with the label set true for class k
        // and false for the rest.
        SchemaDefinition schema = SchemaDefinition.Create(typeof(XGBoostModelService.BinaryRow));
        schema[nameof(XGBoostModelService.BinaryRow.Features)].ColumnType = new VectorDataViewType(NumberDataViewType.Single, matrix[0].Length);
        var importance = new double[matrix[0].Length];
        // With two classes the forests of both sides are the same problem, so one is enough.
        for (int k = 0; k < (classCount == 2 ? 1 : classCount); k++)
        {
            // Progress runs from 0.1 toward 0.7 across the class forests.
            Report(progress, "Ranking", $"Growing a random forest for class {k + 1:N0} of {classCount:N0}.", 0.1 + 0.6 * k / classCount);
            IDataView data = ml.Data.LoadFromEnumerable(
                matrix.Select((row, i) => new XGBoostModelService.BinaryRow { Features = row.Select(value => (float)value).ToArray(), Label = classes[i] == k }),
                schema);
            FastForestBinaryModelParameters model = ml.BinaryClassification.Trainers.FastForest(numberOfTrees: 100).Fit(data).Model;
            VBuffer<float> weights = default;
            model.GetFeatureWeights(ref weights);
            float[] dense = weights.DenseValues().ToArray();
            for (int j = 0; j < importance.Length; j++)
            {
                // Assumes the forest reports one weight per feature column.
                importance[j] += dense[j];
            }
        }

        return importance;
    }

    /// <summary>
    /// Group-aware cross-validation of each feature alone: the ranking groups are dealt into folds,
    /// a one-feature nearest-class-mean rule is fitted on the other folds, and the balanced
    /// accuracy on the fold is rescaled so chance is 0 and perfect is 1.
    /// </summary>
    private static double[] ScoreGroupedCrossValidation(double[][] byFeature, int[] classes, int classCount, string[] keys, PredictionFeatureSelectionOptions options, IProgress<LogisticRegressionTrainingProgress>? progress)
    {
        // Units are sorted before the seeded shuffle, so the same keys and seed always give the
        // same folds.
        string[] units = keys.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        new Random(options.SplitSeed).Shuffle(units);
        // Units are dealt round-robin into at least two folds and no more than the unit count
        // (minimum two). For example, 7 units in 5 folds give fold sizes 2, 2, 1, 1 and 1.
        int folds = Math.Clamp(options.CrossValidationFoldCount, 2, Math.Max(2, units.Length));
        Dictionary<string, int> foldOfUnit = units.Select((unit, index) => (unit, index)).ToDictionary(pair => pair.unit, pair => pair.index % folds, StringComparer.Ordinal);
        int[] fold = keys.Select(key => foldOfUnit[key]).ToArray();
        var scores = new double[byFeature.Length];
        for (int j = 0; j < byFeature.Length; j++)
        {
            // Progress is reported about once per tenth of the features, between 0.8 and 0.95.
            if (j % Math.Max(1, byFeature.Length / 10) == 0)
            {
                Report(progress, "Pipeline scoring", $"Grouped cross-validation of feature {j + 1:N0} of {byFeature.Length:N0}.", 0.8 + 0.15 * j / byFeature.Length);
            }

            double[] values = byFeature[j];
            var recall = new List<double>();
            for (int f = 0; f < folds; f++)
            {
                // A class absent from the training folds gets a NaN mean, which NearestMean skips.
                double[] means = Enumerable.Range(0, classCount)
                    .Select(k => Enumerable.Range(0, values.Length).Where(i => fold[i] != f && classes[i] == k && double.IsFinite(values[i])).Select(i => values[i]).DefaultIfEmpty(double.NaN).Average())
                    .ToArray();
                for (int k = 0; k < classCount; k++)
                {
                    int[] members = Enumerable.Range(0, values.Length).Where(i => fold[i] == f && classes[i] == k && double.IsFinite(values[i])).ToArray();
                    if (members.Length > 0)
                    {
                        // Each pair of fold and class with members adds one recall. Averaging
                        // these gives balanced accuracy across folds.
                        recall.Add((double)members.Count(i => NearestMean(values[i], means) == k) / members.Length);
                    }
                }
            }

            double chance = 1.0 / classCount;
            // For example, with 3 classes and a mean recall of 0.6, the score is (0.6 − 1/3) /
            // (2/3) = 0.4. Below-chance results are clamped to 0.
            scores[j] = recall.Count == 0 ? 0.0 : Math.Max(0.0, (recall.Average() - chance) / (1.0 - chance));
        }

        return scores;
    }

    /// <summary>
    /// Returns −1 when no mean is finite, which never equals a class and so counts as a miss. On
    /// equal distance the lower class index wins.
    /// </summary>
    private static int NearestMean(double value, double[] means)
    {
        int best = -1;
        for (int k = 0; k < means.Length; k++)
        {
            if (double.IsFinite(means[k]) && (best < 0 || Math.Abs(value - means[k]) < Math.Abs(value - means[best])))
            {
                best = k;
            }
        }

        return best;
    }

    /// <summary>
    /// Missing values become the median, which is the upper median for even counts, before centring
    /// on the mean of the finite values. A standard deviation at or below 1e-12 divides by 1
    /// instead.
    /// </summary>
    private static double[][] Standardize(double[][] byFeature) => byFeature.Select(values =>
    {
        double[] finite = values.Where(double.IsFinite).Order().ToArray();
        double median = finite.Length == 0 ? 0.0 : finite[finite.Length / 2];
        double mean = finite.Length == 0 ? 0.0 : finite.Average();
        double sd = finite.Length < 2 ? 0.0 : Math.Sqrt(finite.Sum(value => (value - mean) * (value - mean)) / (finite.Length - 1));
        return values.Select(value => ((double.IsFinite(value) ? value : median) - mean) / (sd > 1e-12 ? sd : 1.0)).ToArray();
    }).ToArray();

    /// <summary>
    /// Uses only rows where both values are finite. Fewer than two such rows, or no spread, gives
    /// 0.
    /// </summary>
    private static double Correlation(double[] a, double[] b)
    {
        double sumA = 0, sumB = 0, sumAA = 0, sumBB = 0, sumAB = 0;
        int n = 0;
        for (int i = 0; i < a.Length; i++)
        {
            if (double.IsFinite(a[i]) && double.IsFinite(b[i]))
            {
                n++;
                sumA += a[i];
                sumB += b[i];
                sumAA += a[i] * a[i];
                sumBB += b[i] * b[i];
                sumAB += a[i] * b[i];
            }
        }

        double covariance = sumAB - sumA * sumB / n;
        double scale = Math.Sqrt((sumAA - sumA * sumA / n) * (sumBB - sumB * sumB / n));
        return n < 2 || scale <= 0.0 ? 0.0 : covariance / scale;
    }

    /// <summary>
    /// Data type, family, compartment and wavelength from the column and its name; missing
    /// fraction over the labelled rows and variance over the ranking rows.
    /// </summary>
    private static PredictionFeatureDescriptor Describe(AnalysisTable table, string name, bool isMetadata, IReadOnlyList<int> labelledRows, IReadOnlyList<int> rankingRows)
    {
        // The name is expected to exist in the table, since callers pass table or resolver names.
        table.TryGetColumn(name, out TableColumn? column);
        int present = labelledRows.Count(row => !column!.IsNull(row));
        int numeric = labelledRows.Count(row => column!.TryGetDouble(row, out double value) && double.IsFinite(value));
        // Int and Double columns keep their kind. Other columns are Unknown with no present
        // values, FloatingPoint when every present value parses as a finite number, and String
        // otherwise.
        PredictionFeatureDataType type = column!.Kind switch
        {
            TableColumnKind.Int => PredictionFeatureDataType.Integer,
            TableColumnKind.Double => PredictionFeatureDataType.FloatingPoint,
            _ when present == 0 => PredictionFeatureDataType.Unknown,
            _ when numeric == present => PredictionFeatureDataType.FloatingPoint,
            _ => PredictionFeatureDataType.String,
        };
        double[] values = rankingRows.Select(row => column.TryGetDouble(row, out double value) ? value : double.NaN).Where(double.IsFinite).ToArray();
        double mean = values.Length == 0 ? 0.0 : values.Average();
        string lower = name.ToLowerInvariant();
        Match wavelength = WavelengthPattern().Match(name);
        // The pattern reads as type is (Integer or FloatingPoint), so metadata columns are never
        // eligible whatever their type.
        bool eligible = !isMetadata && type is PredictionFeatureDataType.Integer or PredictionFeatureDataType.FloatingPoint;
        return new PredictionFeatureDescriptor
        {
            ColumnName = name,
            Family = isMetadata ? PredictionFeatureFamily.MetadataIdentifiers : FamilyKeywords.FirstOrDefault(entry => entry.Keywords.Any(lower.Contains)).Family,
            DataType = type,
            Compartment = CompartmentKeywords.FirstOrDefault(entry => entry.Keywords.Any(keyword => Regex.IsMatch(lower, $@"\b{keyword}"))).Compartment ?? string.Empty,
            Wavelength = wavelength.Success ? "wv" + wavelength.Groups[1].Value : string.Empty,
            IsEligible = eligible,
            PruningReasons = eligible ? [] : [isMetadata ? "Outcome, grouping, metadata or identifier column." : "Not numeric."],
            MissingFraction = labelledRows.Count == 0 ? 0.0 : 1.0 - (double)numeric / labelledRows.Count,
            Variance = values.Length < 2 ? double.NaN : values.Sum(value => (value - mean) * (value - mean)) / (values.Length - 1),
        };
    }

    /// <summary>Plate/well/field/object identifiers and positions on the plate, by whole name.</summary>
    private static bool IsIdentifier(string name) =>
        new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()) is
            "plate" or "platebarcode" or "barcode" or "well" or "wellname" or "row" or "column" or "col" or "field" or "fov"
            or "fieldofview" or "site" or "image" or "id" or "index" or "cell" or "cellid" or "object" or "objectid" or "objectnumber";

    /// <summary>First match wins; Unknown (the last) when no keyword occurs in the lower-case name.</summary>
    private static readonly (PredictionFeatureFamily Family, string[] Keywords)[] FamilyKeywords =
    [
        (PredictionFeatureFamily.Autocorrelation, ["autocorr"]),
        (PredictionFeatureFamily.ColocalizationPearson, ["pearson", "coloc", "manders", "correlation", "overlap"]),
        (PredictionFeatureFamily.RunLengthMatrix, ["run length", "runlength", "run_length", "glrlm", "rlm"]),
        (PredictionFeatureFamily.Histogram, ["histogram", "hist"]),
        (PredictionFeatureFamily.Texture, ["texture", "haralick", "glcm", "entropy", "energy", "contrast", "homogeneity", "granularity"]),
        (PredictionFeatureFamily.Spatial, ["position", "centroid", "center", "distance", "neighbo", "location", "coord"]),
        (PredictionFeatureFamily.CountsDensity, ["count", "density", "number"]),
        (PredictionFeatureFamily.Area, ["area", "size", "volume"]),
        (PredictionFeatureFamily.Shape, ["shape", "form factor", "formfactor", "eccentric", "elongation", "perimeter", "circular", "roundness", "solidity", "compact", "convex", "diameter", "axis", "aspect"]),
        (PredictionFeatureFamily.Intensity, ["intensity", "intens", "kurtosis", "skew", "brightness", "signal"]),
        (PredictionFeatureFamily.Unknown, [""]),
    ];

    /// <summary>
    /// The regex adds \b only before the keyword, and an underscore counts as a word character. So
    /// "Cytoplasm Intensity" matches Cytoplasm, but "mean_cell_area" does not match Cell. No match
    /// gives an empty compartment.
    /// </summary>
    private static readonly (string Compartment, string[] Keywords)[] CompartmentKeywords =
    [
        ("Nuclei", ["nuclei", "nucleus", "nuclear", "nuc"]),
        ("Cytoplasm", ["cytoplasm", "cyto"]),
        ("Collar", ["collar"]),
        ("Membrane", ["membrane"]),
        ("Cell", ["cell"]),
    ];

    /// <summary>
    /// Case-insensitive prefix, optional separator, then digits. For example, "Mean Intensity Ch 2"
    /// yields "wv2" through the first group.
    /// </summary>
    [GeneratedRegex(@"\b(?:wv|wvl|wavelength|ch|channel)\s*[_-]?\s*(\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex WavelengthPattern();

    /// <summary>
    /// A null progress sink is allowed and simply receives nothing.
    /// </summary>
    private static void Report(IProgress<LogisticRegressionTrainingProgress>? progress, string phase, string message, double fraction) =>
        progress?.Report(new LogisticRegressionTrainingProgress { Phase = phase, Message = message, Fraction = fraction });
}
