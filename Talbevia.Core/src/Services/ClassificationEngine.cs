/*
 * Trains and scores classifiers on labelled table rows and turns scored rows into metrics. Prepare
 * picks usable rows and numeric features, Split assigns whole units to train or test class by
 * class, ReadFeatures builds the row-by-feature matrix, and BuildEvaluation computes the confusion
 * matrix and the per-class and macro metrics. Evaluate chains these steps with a nearest-centroid
 * scorer or the model services. TrainingSet adds a normalization fitted on training rows only, and
 * ModelApplication scores a whole table with a saved model, reporting score-only classes
 * separately.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Evaluates a classifier on a labelled table: splits rows (whole groups) into train and test,
/// trains the family the options name and scores the held-out rows. The row preparation, split and
/// metrics are shared with the logistic-regression and boosted-tree model services.
/// </summary>
public sealed class ClassificationEngine
{
    public ClassificationEvaluationResult Evaluate(
        AnalysisTable table,
        string classColumn,
        IReadOnlyList<string> features,
        ClassificationEvaluationOptions options)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(options);
        // A missing class column gives an untrained result here, because Prepare would throw for
        // it.
        if (!table.TryGetColumnIndex(classColumn, out _))
        {
            return NotTrained(options.ModelFamily, classColumn, features, table.RowCount, null, $"Class column '{classColumn}' was not found.");
        }

        // The empty list means no training-class restriction, so every labelled class that meets
        // the minimum takes part.
        ClassificationRows data = Prepare(table, classColumn, features, options.MinimumRowsPerClass, []);
        // The feature check comes first, so when no feature is usable the warning says that rather
        // than naming the class count.
        if (data.FeatureColumns.Length == 0)
        {
            return NotTrained(options.ModelFamily, classColumn, features, table.RowCount, data, "No requested feature column holds numeric values.");
        }

        if (data.ClassLabels.Length < 2)
        {
            return NotTrained(options.ModelFamily, classColumn, features, table.RowCount, data, "At least two classes with enough usable rows are needed.");
        }

        // The app trains only these three families; a neural network comes in as a loaded ONNX model.
        if (options.ModelFamily == ClassificationModelFamily.NeuralNetwork)
        {
            return NotTrained(options.ModelFamily, classColumn, features, table.RowCount, data, "A neural network is not trained here; load its ONNX model and metadata to apply it.");
        }

        // Split and the arrays below work with positions into data.SourceRows and data.Labels, not
        // with table row numbers.
        HoldoutSplit split = Split(table, data, options.TestFraction, options.SplitSeed, options.GroupColumns, options.UseCellObjectHoldout);
        // Values are read unnormalized; Prepare has already kept only rows whose chosen features
        // are all finite.
        double[][] values = ReadFeatures(table, data.FeatureColumns, data.SourceRows);
        // A class index is the label's position in the ordinally sorted ClassLabels. With labels
        // "Control" and "Treated", Control is 0 and Treated is 1.
        int[] classIndices = data.Labels.Select(label => Array.IndexOf(data.ClassLabels, label)).ToArray();
        double[][] trainValues = split.Train.Select(position => values[position]).ToArray();
        int[] trainClasses = split.Train.Select(position => classIndices[position]).ToArray();
        double[][] testValues = split.Test.Select(position => values[position]).ToArray();
        // Each scorer returns one row per test row, with one score per class in ClassLabels order.
        // NeuralNetwork has already returned above, so the default arm covers
        // StandardizedNearestCentroid.
        double[][] scores = options.ModelFamily switch
        {
            ClassificationModelFamily.LogisticRegression => LogisticRegressionOnnxService.ScoreInMemory(
                trainValues, trainClasses, data.ClassLabels.Length, testValues, new LogisticRegressionTrainingOptions(), options.SplitSeed),
            ClassificationModelFamily.XGBoost => XGBoostModelService.Score(
                XGBoostModelService.Fit(trainValues, trainClasses, data.ClassLabels, data.FeatureColumns, new XGBoostTrainingOptions(), options.SplitSeed, null),
                testValues),
            _ => ScoreNearestCentroid(trainValues, trainClasses, data.ClassLabels.Length, testValues),
        };

        // predictions[i] pairs test position split.Test[i] with scores[i], so the two must stay in
        // the same order.
        var predictions = new ClassificationProbabilityPrediction[split.Test.Length];
        for (int i = 0; i < predictions.Length; i++)
        {
            int position = split.Test[i];
            predictions[i] = ClassificationVisualizationService.CreatePrediction(data.SourceRows[position], data.Labels[position], data.ClassLabels, scores[i]);
        }

        // heldOut is true because none of the scored rows were used for training.
        return BuildEvaluation(options.ModelFamily, classColumn, features, data, data.ClassLabels, predictions, heldOut: true,
            table.RowCount, split.Train.Length, trainValues, split.Warnings);
    }

    /// <summary>
    /// Reads labelled rows with finite values in every feature. Rows without a class, rows with a
    /// missing feature value and classes under the minimum row count are left out with a
    /// diagnostic; rows of classes outside a non-empty <paramref name="trainingClassLabels"/> are
    /// left out silently (they are score-only controls).
    /// </summary>
    internal static ClassificationRows Prepare(
        AnalysisTable table,
        string classColumn,
        IReadOnlyList<string> features,
        int minimumRowsPerClass,
        IReadOnlyList<string> trainingClassLabels)
    {
        // This throws instead of returning a diagnostic; Evaluate checks for the column before
        // calling.
        if (!table.TryGetColumn(classColumn, out TableColumn? classValues))
        {
            throw new InvalidOperationException($"Class column '{classColumn}' was not found.");
        }

        var skippedFeatures = new List<ClassificationSkippedFeatureDiagnostic>();
        var featureColumns = new List<TableColumn>();
        IReadOnlyDictionary<string, string> available = PredictionColumnResolver.BuildAvailableIndex(table.Columns);
        // Blank requests are dropped and the rest are trimmed before being resolved.
        foreach (string requested in features.Where(feature => !string.IsNullOrWhiteSpace(feature)).Select(feature => feature.Trim()))
        {
            // Each name is resolved through PredictionColumnResolver against an index of the
            // table's columns. A name that does not resolve is recorded as ColumnNotFound.
            string? actual = PredictionColumnResolver.Resolve(requested, available);
            if (actual is null || !table.TryGetColumn(actual, out TableColumn? column))
            {
                skippedFeatures.Add(new ClassificationSkippedFeatureDiagnostic { FeatureColumn = requested, Reason = ClassificationFeatureSkipReason.ColumnNotFound });
                continue;
            }

            // The class column itself, and a request that resolves to a column already chosen, are
            // skipped with no diagnostic.
            if (ReferenceEquals(column, classValues) || featureColumns.Contains(column!))
            {
                continue;
            }

            bool numeric = false;
            // A column counts as numeric as soon as one row holds a finite double; the loop stops
            // at that row.
            for (int row = 0; row < column!.Count && !numeric; row++)
            {
                numeric = column.TryGetDouble(row, out double value) && double.IsFinite(value);
            }

            if (numeric)
            {
                featureColumns.Add(column);
            }
            else
            {
                skippedFeatures.Add(new ClassificationSkippedFeatureDiagnostic { FeatureColumn = requested, Reason = ClassificationFeatureSkipReason.NoNumericValues });
            }
        }

        // An empty trainingClassLabels gives an empty set, which switches off the class filter
        // below.
        var training = new HashSet<string>(trainingClassLabels, StringComparer.Ordinal);
        var skippedRows = new List<ClassificationSkippedRowDiagnostic>();
        var rows = new List<int>();
        var labels = new List<string>();
        for (int row = 0; row < table.RowCount; row++)
        {
            // Labels are trimmed, so a whitespace-only label counts as missing and " A" matches
            // "A".
            string? label = classValues!.GetString(row)?.Trim();
            if (string.IsNullOrEmpty(label))
            {
                skippedRows.Add(new ClassificationSkippedRowDiagnostic { SourceRowIndex = row, Reason = ClassificationRowSkipReason.MissingClassValue });
                continue;
            }

            // Matching is ordinal, so "dmso" and "DMSO" are different classes.
            if (training.Count > 0 && !training.Contains(label))
            {
                continue;
            }

            // One unreadable or non-finite value in any chosen feature drops the whole row.
            if (featureColumns.Any(column => !column.TryGetDouble(row, out double value) || !double.IsFinite(value)))
            {
                skippedRows.Add(new ClassificationSkippedRowDiagnostic { SourceRowIndex = row, Reason = ClassificationRowSkipReason.InvalidFeatureValue });
                continue;
            }

            rows.Add(row);
            labels.Add(label);
        }

        var warnings = new List<string>();
        Dictionary<string, int> counts = labels.CountBy(label => label, StringComparer.Ordinal).ToDictionary(StringComparer.Ordinal);
        // Small classes are sorted ordinally so their warnings come out in a stable order.
        // Example: with a minimum of 10, class "B" with 4 rows has all 4 rows marked
        // ClassBelowMinimumRows and gets one warning, while "A" with 25 rows stays.
        string[] small = counts.Where(pair => pair.Value < minimumRowsPerClass).Select(pair => pair.Key).Order(StringComparer.Ordinal).ToArray();
        if (small.Length > 0)
        {
            var smallSet = new HashSet<string>(small, StringComparer.Ordinal);
            for (int i = 0; i < rows.Count; i++)
            {
                if (smallSet.Contains(labels[i]))
                {
                    skippedRows.Add(new ClassificationSkippedRowDiagnostic { SourceRowIndex = rows[i], Reason = ClassificationRowSkipReason.ClassBelowMinimumRows });
                }
            }

            // keep lists the surviving indices in ascending order, so rows and labels stay aligned
            // and in table order.
            int[] keep = Enumerable.Range(0, rows.Count).Where(i => !smallSet.Contains(labels[i])).ToArray();
            rows = keep.Select(i => rows[i]).ToList();
            labels = keep.Select(i => labels[i]).ToList();
            warnings.AddRange(small.Select(label =>
                $"Class '{label}' has {counts[label]:N0} usable row(s), fewer than the minimum of {minimumRowsPerClass:N0}, and was skipped."));
        }

        // ClassLabels are the remaining distinct labels in ordinal order, which fixes the class
        // indices every scorer uses. In ordinal order, "B" comes before "a".
        return new ClassificationRows(
            classValues!.Name,
            featureColumns.Select(column => column.Name).ToArray(),
            rows.ToArray(),
            labels.ToArray(),
            labels.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
            skippedRows,
            skippedFeatures,
            warnings);
    }

    /// <summary>
    /// Splits the prepared rows into train and test positions. Without group columns (or with
    /// cell-object holdout) each row is its own unit; otherwise rows sharing the group values form
    /// one unit that lands wholly on one side. Units are assigned per class (by their most frequent
    /// class), so each class with two or more units has some on both sides.
    /// </summary>
    internal static HoldoutSplit Split(
        AnalysisTable table,
        ClassificationRows data,
        double testFraction,
        int seed,
        IReadOnlyList<string> groupColumns,
        bool useCellObjectHoldout)
    {
        // Cell-object holdout ignores the group columns. Group names missing from the table are
        // dropped silently, and repeated columns are removed.
        TableColumn[] groups = useCellObjectHoldout
            ? []
            : groupColumns
                .Select(column => table.TryGetColumn(column, out TableColumn? value) ? value : null)
                .OfType<TableColumn>()
                .Distinct()
                .ToArray();
        var unitIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var units = new List<List<int>>();
        var unitKeys = new List<string>();
        for (int position = 0; position < data.SourceRows.Length; position++)
        {
            if (groups.Length == 0)
            {
                // Without groups, every position is its own unit with an empty key.
                units.Add([position]);
                unitKeys.Add(string.Empty);
                continue;
            }

            // The trimmed group values are joined with the U+001F separator. A null value becomes
            // empty, so missing and blank values fall into the same unit.
            string key = string.Join("\u001f", groups.Select(column => column.GetString(data.SourceRows[position])?.Trim() ?? string.Empty));
            if (!unitIds.TryGetValue(key, out int unit))
            {
                unit = units.Count;
                unitIds.Add(key, unit);
                units.Add([]);
                unitKeys.Add(key);
            }

            units[unit].Add(position);
        }

        // A seeded Random makes the split repeatable for the same seed, rows and group values.
        var random = new Random(seed);
        var warnings = new List<string>();
        var testUnits = new HashSet<int>();
        // A unit's class is its most frequent label, with ties going to the ordinally smaller
        // label, so a unit with three "A" and three "B" rows counts as "A". All of the unit's rows
        // still move together, minority labels included.
        ILookup<string, int> unitsByClass = Enumerable.Range(0, units.Count).ToLookup(unit => units[unit]
            .Select(position => data.Labels[position])
            .CountBy(label => label, StringComparer.Ordinal)
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .First().Key, StringComparer.Ordinal);
        foreach (string label in data.ClassLabels)
        {
            // Candidates are put in key order, then unit order, before the shuffle, so the shuffle
            // always starts from a fixed order.
            int[] candidates = unitsByClass[label].OrderBy(unit => unitKeys[unit], StringComparer.Ordinal).ThenBy(unit => unit).ToArray();
            // A class with a single unit stays wholly in training and gets no test rows.
            if (candidates.Length < 2)
            {
                warnings.Add($"Class '{label}' has fewer than two holdout units and has no held-out rows.");
                continue;
            }

            random.Shuffle(candidates);
            // Example: a fraction of 0.25 of 10 units is 2.5, which rounds away from zero to 3. A
            // fraction of 0.9 of 2 units rounds to 2 and is clamped to 1, so at least one unit
            // always stays in training.
            int count = Math.Clamp((int)Math.Round(testFraction * candidates.Length, MidpointRounding.AwayFromZero), 1, candidates.Length - 1);
            testUnits.UnionWith(candidates.Take(count));
        }

        // Test positions are sorted ascending; train is every other position, also ascending.
        int[] test = testUnits.SelectMany(unit => units[unit]).Order().ToArray();
        var testSet = new HashSet<int>(test);
        int[] train = Enumerable.Range(0, data.SourceRows.Length).Where(position => !testSet.Contains(position)).ToArray();
        // Only the group columns actually used are reported, so the list is empty under
        // cell-object holdout.
        return new HoldoutSplit(train, test, groups.Select(column => column.Name).ToArray(), warnings);
    }

    /// <summary>Reads the feature values of the given rows, NaN where a cell is missing.</summary>
    internal static double[][] ReadFeatures(AnalysisTable table, IReadOnlyList<string> featureColumns, IReadOnlyList<int> rows)
    {
        // Columns are resolved in featureColumns order, which fixes the order of values within
        // each row array.
        TableColumn[] columns = PredictionModelSchemaValidation.ResolveRequiredModelFeatures(table, featureColumns);
        var values = new double[rows.Count][];
        for (int i = 0; i < rows.Count; i++)
        {
            var row = new double[columns.Length];
            for (int j = 0; j < columns.Length; j++)
            {
                // Unreadable and infinite values both become NaN.
                row[j] = columns[j].TryGetDouble(rows[i], out double value) && double.IsFinite(value) ? value : double.NaN;
            }

            values[i] = row;
        }

        return values;
    }

    /// <summary>
    /// Builds the metrics, confusion matrix, feature statistics and visualization data of scored
    /// rows. Rows whose actual class is not one of <paramref name="classLabels"/> are not counted.
    /// </summary>
    internal static ClassificationEvaluationResult BuildEvaluation(
        ClassificationModelFamily family,
        string classColumn,
        IReadOnlyList<string> requestedFeatures,
        ClassificationRows data,
        IReadOnlyList<string> classLabels,
        IReadOnlyList<ClassificationProbabilityPrediction> scored,
        bool heldOut,
        int inputRowCount,
        int trainingRowCount,
        double[][] trainingValues,
        IEnumerable<string> warnings)
    {
        var known = new HashSet<string>(classLabels, StringComparer.Ordinal);
        // Rows whose actual class is outside classLabels, such as score-only controls or rows with
        // an empty class, are dropped before anything is counted.
        ClassificationProbabilityPrediction[] predictions = scored.Where(prediction => known.Contains(prediction.ActualClass)).ToArray();
        var cells = new List<ClassificationConfusionMatrixCell>();
        var metrics = new List<ClassificationClassMetrics>();
        foreach (string actual in classLabels)
        {
            foreach (string predicted in classLabels)
            {
                // Only non-zero cells are stored; an absent cell means a count of zero.
                int count = predictions.Count(prediction => prediction.ActualClass == actual && prediction.PredictedClass == predicted);
                if (count > 0)
                {
                    cells.Add(new ClassificationConfusionMatrixCell { ActualClass = actual, PredictedClass = predicted, Count = count });
                }
            }

            int support = predictions.Count(prediction => prediction.ActualClass == actual);
            int predictedCount = predictions.Count(prediction => prediction.PredictedClass == actual);
            int truePositives = predictions.Count(prediction => prediction.ActualClass == actual && prediction.PredictedClass == actual);
            // Example: class A with support 10, predicted 8 times and 6 of them correct, gives
            // precision 0.75, recall 0.6 and F1 2*0.45/1.35, about 0.667. A class that is never
            // predicted gets precision 0 instead of dividing by zero.
            double precision = predictedCount == 0 ? 0.0 : (double)truePositives / predictedCount;
            double recall = support == 0 ? 0.0 : (double)truePositives / support;
            metrics.Add(new ClassificationClassMetrics
            {
                ClassLabel = actual,
                Support = support,
                PredictedCount = predictedCount,
                Precision = precision,
                Recall = recall,
                F1 = precision + recall == 0.0 ? 0.0 : 2.0 * precision * recall / (precision + recall),
            });
        }

        // Macro F1 averages only classes that occur as actual or predicted, so a class absent from
        // the scored rows does not pull it down. The layout is binary only for exactly two labels,
        // and accuracy is 0 when nothing was scored. Feature statistics without any finite
        // training value are left out, which drops all of them when trainingValues is empty.
        ClassificationClassMetrics[] present = metrics.Where(metric => metric.Support > 0 || metric.PredictedCount > 0).ToArray();
        return new ClassificationEvaluationResult
        {
            IsTrained = true,
            ModelFamily = family,
            LayoutKind = classLabels.Count == 2 ? ClassificationLayoutKind.Binary : ClassificationLayoutKind.Multiclass,
            ClassColumn = classColumn,
            RequestedFeatureColumns = requestedFeatures.ToArray(),
            FeatureColumns = data.FeatureColumns,
            ClassLabels = classLabels.ToArray(),
            InputRowCount = inputRowCount,
            UsableRowCount = data.SourceRows.Length,
            TrainingRowCount = trainingRowCount,
            TestRowCount = predictions.Length,
            Accuracy = predictions.Length == 0 ? 0.0 : (double)predictions.Count(prediction => prediction.ActualClass == prediction.PredictedClass) / predictions.Length,
            MacroF1 = present.Length == 0 ? 0.0 : present.Average(metric => metric.F1),
            MetricsAreHeldOut = heldOut,
            ConfusionMatrix = new ClassificationConfusionMatrix { ClassLabels = classLabels.ToArray(), Cells = cells },
            ClassMetrics = metrics,
            FeatureStatistics = data.FeatureColumns.Select((feature, j) => BuildStatistics(feature, trainingValues.Select(row => row[j]))).Where(statistic => statistic.TrainingValueCount > 0).ToArray(),
            Visualizations = new ClassificationVisualizationService().Build(
                classLabels,
                predictions,
                heldOut ? ClassificationVisualizationSource.HeldOutValidation : ClassificationVisualizationSource.CurrentDataset),
            SkippedRows = data.SkippedRows,
            SkippedFeatures = data.SkippedFeatures,
            Warnings = data.Warnings.Concat(warnings).ToArray(),
        };
    }

    /// <summary>
    /// Non-finite values are ignored. The standard deviation uses the n-1 sample variance and is 0
    /// with fewer than two values. Example: 2, 4 and 6 give mean 4, variance (4+0+4)/2 = 4 and
    /// deviation 2.
    /// </summary>
    private static ClassificationFeatureStatistics BuildStatistics(string feature, IEnumerable<double> values)
    {
        double[] finite = values.Where(double.IsFinite).ToArray();
        double mean = finite.Length == 0 ? 0.0 : finite.Average();
        double variance = finite.Length < 2 ? 0.0 : finite.Sum(value => (value - mean) * (value - mean)) / (finite.Length - 1);
        return new ClassificationFeatureStatistics { FeatureColumn = feature, Mean = mean, StandardDeviation = Math.Sqrt(variance), TrainingValueCount = finite.Length };
    }

    /// <summary>
    /// Standardizes features with the training mean and standard deviation and scores each class
    /// by the negative squared distance to its standardized training centroid.
    /// </summary>
    private static double[][] ScoreNearestCentroid(double[][] train, int[] classes, int classCount, double[][] test)
    {
        // The feature count comes from the first training row; with no training rows it is 0, and
        // every score is then 0.
        int featureCount = train.Length == 0 ? 0 : train[0].Length;
        var mean = new double[featureCount];
        var scale = new double[featureCount];
        for (int j = 0; j < featureCount; j++)
        {
            ClassificationFeatureStatistics statistics = BuildStatistics(string.Empty, train.Select(row => row[j]));
            mean[j] = statistics.Mean;
            // A near-constant feature, with deviation at or below 1e-12, keeps scale 1 so nothing
            // is divided by zero.
            scale[j] = statistics.StandardDeviation > 1e-12 ? statistics.StandardDeviation : 1.0;
        }

        var centroids = new double[classCount][];
        for (int k = 0; k < classCount; k++)
        {
            // A class with no training rows gets an all-zero centroid, which is the training mean
            // in standardized units.
            double[][] members = train.Where((_, i) => classes[i] == k).ToArray();
            centroids[k] = Enumerable.Range(0, featureCount)
                .Select(j => members.Length == 0 ? 0.0 : members.Average(row => (row[j] - mean[j]) / scale[j]))
                .ToArray();
        }

        // The score is the negated squared distance, so the nearest centroid scores highest. A
        // standardized row (1, 0) against centroids (0, 0) and (3, 0) scores -1 and -4.
        return test.Select(row => centroids.Select(centroid =>
        {
            double distance = 0.0;
            for (int j = 0; j < featureCount; j++)
            {
                double delta = (row[j] - mean[j]) / scale[j] - centroid[j];
                distance += delta * delta;
            }

            return -distance;
        }).ToArray()).ToArray();
    }

    /// <summary>
    /// Carries over whatever Prepare found and appends the reason as the last warning. With no
    /// prepared data, the lists are empty and the usable count is 0.
    /// </summary>
    private static ClassificationEvaluationResult NotTrained(
        ClassificationModelFamily family,
        string classColumn,
        IReadOnlyList<string> features,
        int inputRowCount,
        ClassificationRows? data,
        string warning) => new()
        {
            ModelFamily = family,
            ClassColumn = classColumn,
            RequestedFeatureColumns = features.ToArray(),
            FeatureColumns = data?.FeatureColumns ?? [],
            ClassLabels = data?.ClassLabels ?? [],
            InputRowCount = inputRowCount,
            UsableRowCount = data?.SourceRows.Length ?? 0,
            SkippedRows = data?.SkippedRows ?? [],
            SkippedFeatures = data?.SkippedFeatures ?? [],
            Warnings = [.. data?.Warnings ?? [], warning],
        };
}

/// <summary>Labelled rows ready for training: table row, class label, resolved features.</summary>
internal sealed record ClassificationRows(
    string ClassColumn,
    string[] FeatureColumns,
    int[] SourceRows,
    string[] Labels,
    string[] ClassLabels,
    IReadOnlyList<ClassificationSkippedRowDiagnostic> SkippedRows,
    IReadOnlyList<ClassificationSkippedFeatureDiagnostic> SkippedFeatures,
    IReadOnlyList<string> Warnings);

/// <summary>Train and test positions into <see cref="ClassificationRows"/>, and the group columns used.</summary>
internal sealed record HoldoutSplit(int[] Train, int[] Test, string[] GroupColumns, IReadOnlyList<string> Warnings);

/// <summary>
/// Prepared, split and normalized rows for the model services: the normalization is fitted on the
/// training rows only and then applied to every row.
/// </summary>
internal sealed record TrainingSet(
    ClassificationRows Data,
    HoldoutSplit Split,
    PredictionNormalizationOptions Normalization,
    IReadOnlyList<string> NormalizationWarnings,
    double[][] TrainValues,
    int[] TrainClasses,
    double[][] TestValues,
    int InputRowCount)
{
    public static TrainingSet Create(
        AnalysisTable table,
        string classColumn,
        IReadOnlyList<string> features,
        int minimumRowsPerClass,
        PredictionClassSelection classSelection,
        double testFraction,
        int seed,
        IReadOnlyList<string> groupColumns,
        bool useCellObjectHoldout,
        PredictionNormalizationOptions normalization)
    {
        // Only the selection's training classes are read; rows of other classes drop out silently.
        ClassificationRows data = ClassificationEngine.Prepare(table, classColumn, features, minimumRowsPerClass, classSelection.TrainingClassLabels);
        // Where Evaluate would return an untrained result, this throws instead, putting Prepare's
        // warnings and then the reason into one message.
        if (data.FeatureColumns.Length == 0 || data.ClassLabels.Length < 2)
        {
            throw new InvalidOperationException(string.Join(" ", data.Warnings.Append(data.FeatureColumns.Length == 0
                ? "No requested feature column holds numeric values."
                : "At least two training classes with enough usable rows are needed.")));
        }

        // Uses the same Split as Evaluate, so equal seeds, groups and fractions give the same
        // holdout.
        HoldoutSplit split = ClassificationEngine.Split(table, data, testFraction, seed, groupColumns, useCellObjectHoldout);
        var normalizer = new PredictionFeatureNormalizationService();
        // The normalization is fitted on the table rows of the training positions only, so test
        // rows cannot shape its parameters.
        PredictionNormalizationOptions fitted = normalizer.Fit(table, data.FeatureColumns, normalization, split.Train.Select(position => data.SourceRows[position]).ToArray(), out IReadOnlyList<string> fitWarnings);
        // The fitted transform is applied to the whole table, and feature values are then read
        // from that normalized table.
        AnalysisTable normalized = normalizer.Apply(table, data.FeatureColumns, fitted, out IReadOnlyList<string> applyWarnings);
        double[][] values = ClassificationEngine.ReadFeatures(normalized, data.FeatureColumns, data.SourceRows);
        // TrainClasses holds indices into Data.ClassLabels, matching TrainValues row by row.
        return new TrainingSet(
            data,
            split,
            fitted,
            [.. fitWarnings, .. applyWarnings],
            split.Train.Select(position => values[position]).ToArray(),
            split.Train.Select(position => Array.IndexOf(data.ClassLabels, data.Labels[position])).ToArray(),
            split.Test.Select(position => values[position]).ToArray(),
            table.RowCount);
    }

    /// <summary>Held-out metrics from the class scores of the test rows.</summary>
    public ClassificationEvaluationResult Evaluate(ClassificationModelFamily family, IReadOnlyList<string> requestedFeatures, double[][] testScores)
    {
        // testScores[i] must score Split.Test[i], which is TestValues[i], with one value per class
        // in ClassLabels order.
        ClassificationProbabilityPrediction[] predictions = Split.Test
            .Select((position, i) => ClassificationVisualizationService.CreatePrediction(Data.SourceRows[position], Data.Labels[position], Data.ClassLabels, testScores[i]))
            .ToArray();
        // Split warnings are placed before normalization warnings, and both come after Prepare's
        // warnings.
        return ClassificationEngine.BuildEvaluation(family, Data.ClassColumn, requestedFeatures, Data, Data.ClassLabels, predictions, heldOut: true,
            InputRowCount, Split.Train.Length, TrainValues, Split.Warnings.Concat(NormalizationWarnings));
    }
}

/// <summary>
/// A saved model applied to a table: every row with finite feature values is scored; rows whose
/// class is one of the model's classes give in-sample metrics, rows of score-only classes give
/// per-class prediction counts.
/// </summary>
internal sealed record ModelApplication(
    ClassificationEvaluationResult Evaluation,
    int PredictionRowCount,
    int SkippedRowCount,
    IReadOnlyDictionary<string, int> PredictionCounts,
    IReadOnlyList<PredictionScoreOnlyClassSummary> ScoreOnlyClassSummaries)
{
    public static ModelApplication Create(
        AnalysisTable table,
        double[][] values,
        string classColumn,
        IReadOnlyList<string> classLabels,
        IReadOnlyList<string> scoreOnlyClassLabels,
        IReadOnlyList<string> featureColumns,
        Func<double[][], double[][]> score,
        ClassificationModelFamily family,
        int trainingRowCount)
    {
        // Index i of values is taken as table row i, both for the class lookup and for the
        // skipped-row diagnostics. Rows with any non-finite value are not scored.
        int[] rows = Enumerable.Range(0, values.Length).Where(row => values[row].All(double.IsFinite)).ToArray();
        // The score delegate is called once with all usable rows, and not at all when none remain.
        double[][] scores = rows.Length == 0 ? [] : score(rows.Select(row => values[row]).ToArray());
        // A missing class column leaves every actual class empty. No row is then counted in the
        // metrics, though every scored row still appears in PredictionCounts.
        table.TryGetColumn(classColumn, out TableColumn? classValues);
        string[] actual = rows.Select(row => classValues?.GetString(row)?.Trim() ?? string.Empty).ToArray();
        ClassificationProbabilityPrediction[] predictions = rows
            .Select((row, i) => ClassificationVisualizationService.CreatePrediction(row, actual[i], classLabels, scores[i]))
            .ToArray();
        // Builds the row set by hand from the model's class labels and the scored rows, listing
        // every unscored row as InvalidFeatureValue.
        var data = new ClassificationRows(
            classColumn,
            featureColumns.ToArray(),
            rows,
            actual,
            classLabels.ToArray(),
            Enumerable.Range(0, values.Length).Except(rows)
                .Select(row => new ClassificationSkippedRowDiagnostic { SourceRowIndex = row, Reason = ClassificationRowSkipReason.InvalidFeatureValue })
                .ToArray(),
            [],
            []);
        // heldOut is false and the training values are empty, so the metrics are in-sample and no
        // feature statistics appear. Example: with score-only label "DMSO" and 40 DMSO rows, 30
        // predicted "Healthy" and 10 "Toxic", its summary holds RowCount 40 and those two counts,
        // while PredictionCounts covers every scored row.
        return new ModelApplication(
            ClassificationEngine.BuildEvaluation(family, classColumn, featureColumns, data, classLabels, predictions, heldOut: false,
                table.RowCount, trainingRowCount, [], []),
            rows.Length,
            values.Length - rows.Length,
            predictions.CountBy(prediction => prediction.PredictedClass, StringComparer.Ordinal).ToDictionary(StringComparer.Ordinal),
            scoreOnlyClassLabels.Select(label => new PredictionScoreOnlyClassSummary
            {
                ClassLabel = label,
                RowCount = predictions.Count(prediction => prediction.ActualClass == label),
                PredictionCounts = predictions
                    .Where(prediction => prediction.ActualClass == label)
                    .CountBy(prediction => prediction.PredictedClass, StringComparer.Ordinal)
                    .ToDictionary(StringComparer.Ordinal),
            }).ToArray());
    }
}
