// No XGBoost package is served to this project, so the boosted trees are trained with
// Microsoft.ML.FastTree 6.0.0: one gradient-boosted FastTree binary ensemble per class (one class
// against the rest) with the tree count and learning rate of XGBoostTrainingOptions and at most
// 2^MaximumDepth leaves per tree (FastTree limits leaves, not depth). The trees are saved in the
// layout of an XGBoost JSON model (learner / gradient_booster / trees with left_children,
// right_children, split_indices, split_conditions, default_left; tree_info names each tree's
// class). Each class's leaves carry its Platt-calibrated log-odds; scoring walks the trees and
// takes a softmax over the per-class sums, as XGBoost's multi:softprob does.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers.FastTree;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Trains a boosted-tree classifier, saves it as JSON with a <c>.meta.json</c> sidecar, and applies
/// a saved model.
/// </summary>
public sealed class XGBoostModelService
{
    /// <summary>
    /// Snake-case naming turns members such as LeftChildren into left_children, matching the tree
    /// JSON layout; case-insensitive reading accepts the same files back.
    /// </summary>
    private static readonly JsonSerializerOptions ModelJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>"model.json" gives "model.meta.json" in the same folder.</summary>
    public static string GetMetadataPath(string modelPath) => Path.ChangeExtension(modelPath, ".meta.json");

    /// <summary>
    /// Builds the training set, fits the per-class ensembles, writes the model, reloads it to score
    /// the held-out rows, and writes the metadata sidecar with those metrics; reported progress
    /// rises from 0.05 to 1.0 across these steps.
    /// </summary>
    public XGBoostTrainingResult TrainAndSave(
        AnalysisTable table,
        string classColumn,
        IReadOnlyList<string> features,
        string modelPath,
        XGBoostTrainingOptions options,
        IProgress<LogisticRegressionTrainingProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        Report(progress, "Preparing", "Reading labelled rows and features.", 0.05);
        TrainingSet set = TrainingSet.Create(table, classColumn, features, options.MinimumRowsPerClass, options.ClassSelection,
            options.TestFraction, options.SplitSeed, options.GroupColumns, options.UseCellObjectHoldout, options.Normalization);
        // The split seed also seeds the ML context, so the same options reproduce both the split
        // and the trees.
        Booster model = Fit(set.TrainValues, set.TrainClasses, set.Data.ClassLabels, set.Data.FeatureColumns, options, options.SplitSeed, progress);

        Report(progress, "Saving", "Writing the boosted-tree model.", 0.8);
        string fullModelPath = Path.GetFullPath(modelPath);
        // Creates the model's folder so that writing the file does not fail on a new path.
        Directory.CreateDirectory(Path.GetDirectoryName(fullModelPath)!);
        File.WriteAllText(fullModelPath, JsonSerializer.Serialize(model, ModelJsonOptions));

        Report(progress, "Validating", $"Scoring {set.TestValues.Length:N0} held-out row(s) with the saved model.", 0.9);
        // The held-out rows are scored with the model as read back from disk rather than the
        // in-memory booster, so the reported metrics describe the saved file.
        ClassificationEvaluationResult evaluation = set.Evaluate(ClassificationModelFamily.XGBoost, features, Score(ReadModel(fullModelPath), set.TestValues));
        var metadata = new XGBoostModelMetadata
        {
            ClassColumn = set.Data.ClassColumn,
            FeatureColumns = set.Data.FeatureColumns,
            ClassLabels = set.Data.ClassLabels,
            GroupColumns = options.GroupColumns.ToArray(),
            UseCellObjectHoldout = options.UseCellObjectHoldout,
            OutcomeScopeColumn = options.OutcomeScopeColumn,
            OutcomeScopeValue = options.OutcomeScopeValue,
            FeatureSelection = options.FeatureSelection,
            ClassSelection = options.ClassSelection,
            Normalization = set.Normalization,
            TrainingRowCount = evaluation.TrainingRowCount,
            ValidationRowCount = evaluation.TestRowCount,
            ValidationAccuracy = evaluation.Accuracy,
            ValidationMacroF1 = evaluation.MacroF1,
            ValidationClassMetrics = evaluation.ClassMetrics,
            ValidationConfusionMatrix = evaluation.ConfusionMatrix,
            ValidationVisualizations = evaluation.Visualizations,
            SplitSeed = options.SplitSeed,
            TestFraction = options.TestFraction,
            NumberOfTrees = options.NumberOfTrees,
            MaximumDepth = options.MaximumDepth,
            LearningRate = options.LearningRate,
            CreatedUtc = DateTime.UtcNow.ToString("O"),
        };
        string metadataPath = GetMetadataPath(fullModelPath);
        // The sidecar uses the logistic-regression service's metadata options, so LoadMetadata
        // reads it back with the same settings.
        File.WriteAllText(metadataPath, JsonSerializer.Serialize(metadata, LogisticRegressionOnnxService.MetadataJsonOptions));
        Report(progress, "Complete", $"Saved {Path.GetFileName(fullModelPath)} and {Path.GetFileName(metadataPath)}.", 1.0);
        return new XGBoostTrainingResult { Evaluation = evaluation, Metadata = metadata, ModelPath = fullModelPath, MetadataPath = metadataPath };
    }

    /// <summary>
    /// Loads the metadata and model, normalizes the table with the stored parameters, reads every
    /// row's features and passes scoring to ModelApplication, which produces the evaluation and
    /// counts.
    /// </summary>
    public XGBoostApplicationResult Apply(AnalysisTable table, string modelPath, string metadataPath)
    {
        ArgumentNullException.ThrowIfNull(table);
        XGBoostModelMetadata metadata = LoadMetadata(modelPath, metadataPath);
        Booster model = ReadModel(modelPath);
        // Normalization messages are discarded here.
        AnalysisTable normalized = new PredictionFeatureNormalizationService().Apply(table, metadata.FeatureColumns, metadata.Normalization, out _);
        double[][] values = ClassificationEngine.ReadFeatures(normalized, metadata.FeatureColumns, Enumerable.Range(0, table.RowCount).ToArray());
        ModelApplication application = ModelApplication.Create(table, values, metadata.ClassColumn, metadata.ClassLabels,
            metadata.ClassSelection.ScoreOnlyClassLabels, metadata.FeatureColumns, rows => Score(model, rows),
            ClassificationModelFamily.XGBoost, metadata.TrainingRowCount);
        return new XGBoostApplicationResult
        {
            Evaluation = application.Evaluation,
            Metadata = metadata,
            PredictionRowCount = application.PredictionRowCount,
            SkippedRowCount = application.SkippedRowCount,
            PredictionCounts = application.PredictionCounts,
            ScoreOnlyClassSummaries = application.ScoreOnlyClassSummaries,
        };
    }

    /// <summary>
    /// The model file must exist even though only the metadata is read here; the ModelKind check
    /// then rejects a sidecar written for another model kind.
    /// </summary>
    public XGBoostModelMetadata LoadMetadata(string modelPath, string metadataPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("The boosted-tree model file was not found.", modelPath);
        }

        XGBoostModelMetadata metadata = JsonSerializer.Deserialize<XGBoostModelMetadata>(File.ReadAllText(metadataPath), LogisticRegressionOnnxService.MetadataJsonOptions)
            ?? throw new InvalidDataException("The model metadata file is empty.");
        if (metadata.ModelKind != XGBoostModelMetadata.CurrentModelKind)
        {
            throw new InvalidDataException($"The metadata describes a '{metadata.ModelKind}' model, not a boosted-tree model.");
        }

        return metadata;
    }

    /// <summary>Trains one FastTree ensemble per class (that class against the rest).</summary>
    internal static Booster Fit(
        double[][] train,
        int[] classes,
        IReadOnlyList<string> classLabels,
        IReadOnlyList<string> featureNames,
        XGBoostTrainingOptions options,
        int seed,
        IProgress<LogisticRegressionTrainingProgress>? progress)
    {
        var ml = new MLContext(seed);
        SchemaDefinition schema = SchemaDefinition.Create(typeof(BinaryRow));
        // The Features property is a plain array, so its vector length is set on the schema, and
        // every row must then hold exactly featureNames.Count values.
        schema[nameof(BinaryRow.Features)].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureNames.Count);
        var trees = new List<Tree>();
        var treeClasses = new List<int>();
        // Class k is the positive label against all others; its trees are appended after those of
        // the previous classes in one flat list.
        for (int k = 0; k < classLabels.Count; k++)
        {
            // Progress spans 0.1 to 0.8 across the classes; with three classes it reports 0.1,
            // about 0.33 and about 0.57.
            Report(progress, "Training", $"Boosting {options.NumberOfTrees:N0} trees for class '{classLabels[k]}' ({k + 1:N0} of {classLabels.Count:N0}).", 0.1 + 0.7 * k / classLabels.Count);
            IDataView data = ml.Data.LoadFromEnumerable(
                train.Select((row, i) => new BinaryRow { Features = row.Select(value => (float)value).ToArray(), Label = classes[i] == k }),
                schema);
            var model = ml.BinaryClassification.Trainers.FastTree(new FastTreeBinaryTrainer.Options
            {
                NumberOfTrees = options.NumberOfTrees,
                NumberOfLeaves = 1 << Math.Clamp(options.MaximumDepth, 1, 10),
                LearningRate = options.LearningRate,
                NumberOfThreads = options.NumberOfThreads,
            }).Fit(data).Model;
            RegressionTreeEnsemble ensemble = model.SubModel.TrainedTreeEnsemble;
            // Platt calibration gives P = 1 / (1 + exp(slope * score + offset)), so the calibrated
            // log-odds are -(slope * score + offset): the slope is folded into every leaf with the
            // tree weight, and the ensemble bias and the offset into the first tree.
            double slope = -model.Calibrator.Slope;
            for (int t = 0; t < ensemble.Trees.Count; t++)
            {
                // trees.Count gives each tree an id that is unique across all classes.
                trees.Add(ConvertTree(ensemble.Trees[t], trees.Count, featureNames.Count, slope * ensemble.TreeWeights[t],
                    t == 0 ? slope * ensemble.Bias - model.Calibrator.Offset : 0.0));
                treeClasses.Add(k);
            }
        }

        // A base score of "0" makes every class margin start at zero, and the class array records
        // which class each tree adds to.
        return new Booster(
            new Learner(
                featureNames.ToArray(),
                new GradientBooster("gbtree", new GbTreeModel(new GbTreeModelParam("1", trees.Count.ToString()), treeClasses.ToArray(), trees.ToArray())),
                new LearnerModelParam("0", classLabels.Count.ToString(), featureNames.Count.ToString()),
                new Objective("multi:softprob")),
            [2, 0, 0]);
    }

    /// <summary>Class probabilities: softmax over the per-class sums of leaf values.</summary>
    internal static double[][] Score(Booster model, double[][] rows)
    {
        // Both parameters are stored as strings in the JSON layout.
        int classCount = int.Parse(model.Learner.LearnerModelParam.NumClass);
        float baseScore = float.Parse(model.Learner.LearnerModelParam.BaseScore, System.Globalization.CultureInfo.InvariantCulture);
        GbTreeModel trees = model.Learner.GradientBooster.Model;
        return rows.Select(row =>
        {
            var margins = new double[classCount];
            Array.Fill(margins, baseScore);
            for (int t = 0; t < trees.Trees.Length; t++)
            {
                Tree tree = trees.Trees[t];
                int node = 0;
                // A node with no left child is a leaf.
                while (tree.LeftChildren[node] != -1)
                {
                    float value = (float)row[tree.SplitIndices[node]];
                    // Missing values follow DefaultLeft; ConvertTree sets it to zero, so NaN goes
                    // right.
                    bool left = float.IsNaN(value) ? tree.DefaultLeft[node] != 0 : value < tree.SplitConditions[node];
                    node = left ? tree.LeftChildren[node] : tree.RightChildren[node];
                }

                // At a leaf, SplitConditions holds the leaf value, which is added to the margin of
                // that tree's class.
                margins[trees.TreeInfo[t]] += tree.SplitConditions[node];
            }

            // Subtracting the largest margin keeps Math.Exp from overflowing without changing the
            // result; margins of 2 and 0 give about 0.88 and 0.12.
            double maximum = margins.Max();
            double[] exponentials = margins.Select(margin => Math.Exp(margin - maximum)).ToArray();
            double sum = exponentials.Sum();
            return exponentials.Select(value => value / sum).ToArray();
        }).ToArray();
    }

    /// <summary>
    /// FastTree numbers split nodes from 0 and leaves as ~child; here leaves follow the split
    /// nodes. FastTree sends x &lt;= threshold left, XGBoost x &lt; condition, so the condition is
    /// the next float above the threshold. Missing values go right, as in FastTree.
    /// </summary>
    private static Tree ConvertTree(RegressionTree source, int id, int featureCount, double weight, double bias)
    {
        // Split nodes keep their numbering 0..splits-1, and leaf j becomes node splits + j.
        int splits = source.NumberOfNodes;
        int nodes = splits + source.NumberOfLeaves;
        var left = new int[nodes];
        var right = new int[nodes];
        var parents = new int[nodes];
        var features = new int[nodes];
        var conditions = new float[nodes];
        var gains = new float[nodes];
        Array.Fill(left, -1);
        Array.Fill(right, -1);
        // The root has no parent and is marked with int.MaxValue.
        parents[0] = int.MaxValue;
        for (int i = 0; i < splits; i++)
        {
            // Negative children are leaves: with 3 splits, child -1 gives ~(-1) = 0 and so node 3,
            // and child -4 gives node 6.
            left[i] = source.LeftChild[i] < 0 ? splits + ~source.LeftChild[i] : source.LeftChild[i];
            right[i] = source.RightChild[i] < 0 ? splits + ~source.RightChild[i] : source.RightChild[i];
            parents[left[i]] = i;
            parents[right[i]] = i;
            features[i] = source.NumericalSplitFeatureIndexes[i];
            // For float inputs, x <= t holds exactly when x < the next float above t, so both
            // forms route every value the same way.
            conditions[i] = MathF.BitIncrement(source.NumericalSplitThresholds[i]);
            gains[i] = (float)source.SplitGains[i];
        }

        for (int leaf = 0; leaf < source.NumberOfLeaves; leaf++)
        {
            // Leaf values are scaled by the folded weight and shifted by bias, which is nonzero
            // only for the first tree of each class.
            conditions[splits + leaf] = (float)(source.LeafValues[leaf] * weight + bias);
        }

        // The two zero arrays make DefaultLeft and SplitType all zero, and the base weights copy
        // the conditions, so leaves carry their values there too.
        return new Tree(id, left, right, parents, features, conditions, new int[nodes], new int[nodes], conditions.ToArray(), gains,
            new TreeParam("0", featureCount.ToString(), nodes.ToString(), "1"));
    }

    /// <summary>
    /// Reading uses the same snake-case options that wrote the file.
    /// </summary>
    private static Booster ReadModel(string modelPath) =>
        JsonSerializer.Deserialize<Booster>(File.ReadAllText(modelPath), ModelJsonOptions)
        ?? throw new InvalidDataException("The boosted-tree model file is empty.");

    private static void Report(IProgress<LogisticRegressionTrainingProgress>? progress, string phase, string message, double fraction) =>
        progress?.Report(new LogisticRegressionTrainingProgress { Phase = phase, Message = message, Fraction = fraction });

    /// <summary>
    /// One input row for the ML.NET loader: float features and whether the row belongs to the
    /// current class.
    /// </summary>
    internal sealed class BinaryRow
    {
        public float[] Features { get; set; } = [];

        public bool Label { get; set; }
    }

    /// <summary>
    /// These records mirror the nested model JSON, so renaming a member changes its snake-case key
    /// in saved files.
    /// </summary>
    internal sealed record Booster(Learner Learner, int[] Version);

    internal sealed record Learner(string[] FeatureNames, GradientBooster GradientBooster, LearnerModelParam LearnerModelParam, Objective Objective);

    internal sealed record GradientBooster(string Name, GbTreeModel Model);

    internal sealed record GbTreeModel(GbTreeModelParam GbtreeModelParam, int[] TreeInfo, Tree[] Trees);

    internal sealed record GbTreeModelParam(string NumParallelTree, string NumTrees);

    internal sealed record LearnerModelParam(string BaseScore, string NumClass, string NumFeature);

    internal sealed record Objective(string Name);

    /// <summary>
    /// Arrays indexed by node id; leaves have -1 children and keep their value in SplitConditions.
    /// </summary>
    internal sealed record Tree(
        int Id,
        int[] LeftChildren,
        int[] RightChildren,
        int[] Parents,
        int[] SplitIndices,
        float[] SplitConditions,
        int[] DefaultLeft,
        int[] SplitType,
        float[] BaseWeights,
        float[] LossChanges,
        TreeParam TreeParam);

    internal sealed record TreeParam(string NumDeleted, string NumFeature, string NumNodes, string SizeLeafVector);
}
