/*
 * Trains a multinomial logistic regression (mean-variance scaling followed by L-BFGS maximum
 * entropy), exports it as ONNX with a JSON sidecar of metadata, and scores rows through ONNX
 * Runtime. In TrainAndSave, the model file is written first and then reopened to score the
 * held-out rows, so the stored validation metrics come from the exported graph. Only after that is
 * the sidecar written. Apply reverses this path: it loads the sidecar, re-applies the stored
 * normalization, imputes values and hands the scoring to ModelApplication. ScoreInMemory and
 * FitWeights reuse the same Fit without touching disk, and FitWeights also serves the Lasso
 * ranking of the feature selection service.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Trainers;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Trains a multinomial logistic regression with ML.NET, saves it as ONNX (input
/// <c>Features</c>, output <c>Score.output</c>) with a <c>.meta.json</c> sidecar, and applies a
/// saved ONNX model through ONNX Runtime.
/// </summary>
public sealed class LogisticRegressionOnnxService
{
    /// <summary>Web defaults (camelCase), string enums and NaN/Infinity as strings (a descriptor's variance can be NaN), as in <see cref="PredictionRecipeService"/>.</summary>
    internal static readonly JsonSerializerOptions MetadataJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// These strings are the property names of LabelledRow and FeatureRow, and the schema entries
    /// are looked up by them, so renaming a property means changing the string here as well.
    /// </summary>
    private const string FeatureColumn = "Features";
    private const string LabelColumn = "Label";

    /// <summary>"model.onnx" gives "model.meta.json" in the same folder.</summary>
    public static string GetMetadataPath(string modelPath) => Path.ChangeExtension(modelPath, ".meta.json");

    /// <summary>
    /// Reports progress at 0.05, 0.2, 0.75, 0.85 and 1.0 as it goes. It throws when the table or
    /// options are null or the model path is blank, and it overwrites any existing model and
    /// sidecar at that path.
    /// </summary>
    public LogisticRegressionTrainingResult TrainAndSave(
        AnalysisTable table,
        string classColumn,
        IReadOnlyList<string> features,
        string modelPath,
        LogisticRegressionTrainingOptions options,
        IProgress<LogisticRegressionTrainingProgress> progress)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelPath);
        Report(progress, "Preparing", "Reading labelled rows and features.", 0.05);
        // The normalization stored later comes from set.Normalization, the value returned here,
        // not from options.Normalization.
        TrainingSet set = TrainingSet.Create(table, classColumn, features, options.MinimumRowsPerClass, options.ClassSelection,
            options.TestFraction, options.SplitSeed, options.GroupColumns, options.UseCellObjectHoldout, options.Normalization);

        Report(progress, "Training", $"Fitting multinomial logistic regression on {set.TrainValues.Length:N0} row(s) and {set.Data.FeatureColumns.Length:N0} feature(s).", 0.2);
        // Seeding the context with the split seed makes the fit repeatable for the same data and
        // seed.
        var ml = new MLContext(options.SplitSeed);
        ITransformer model = Fit(ml, set.TrainValues, set.TrainClasses, set.Data.ClassLabels.Length, options);

        Report(progress, "Saving", "Writing the ONNX model.", 0.75);
        // Resolving to a full path guarantees a directory part, so the folder can be created and
        // the same absolute path can be written to the metadata and result.
        string fullModelPath = Path.GetFullPath(modelPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullModelPath)!);
        using (FileStream stream = File.Create(fullModelPath))
        {
            // ConvertToOnnx reads the input schema from a data view. A single training row is
            // enough because only the fixed vector width of the Features column matters.
            ml.Model.ConvertToOnnx(model, LoadFeatures(ml, set.TrainValues.Take(1).ToArray(), set.Data.FeatureColumns.Length), stream);
        }

        Report(progress, "Validating", $"Scoring {set.TestValues.Length:N0} held-out row(s) with the saved model.", 0.85);
        var metadata = new LogisticRegressionModelMetadata();
        // A fresh metadata record supplies the default input and output names. Scoring the file
        // just written checks that the ONNX graph really reproduces the model.
        double[][] scores = ScoreOnnx(fullModelPath, metadata.InputName, metadata.ScoreOutputName, set.TestValues);
        ClassificationEvaluationResult evaluation = set.Evaluate(ClassificationModelFamily.LogisticRegression, features, scores);
        metadata = metadata with
        {
            ClassColumn = set.Data.ClassColumn,
            FeatureColumns = set.Data.FeatureColumns,
            // Column means of the training rows stand in for missing values when the model is applied.
            FeatureImputationValues = Enumerable.Range(0, set.Data.FeatureColumns.Length)
                .Select(j => (float)set.TrainValues.Average(row => row[j]))
                .ToArray(),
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
            CreatedUtc = DateTime.UtcNow.ToString("O"),
        };
        // The sidecar is written only after the model and its validation succeed, so a failure
        // earlier never leaves a sidecar behind.
        string metadataPath = GetMetadataPath(fullModelPath);
        File.WriteAllText(metadataPath, JsonSerializer.Serialize(metadata, MetadataJsonOptions));
        Report(progress, "Complete", $"Saved {Path.GetFileName(fullModelPath)} and {Path.GetFileName(metadataPath)}.", 1.0);
        return new LogisticRegressionTrainingResult { Evaluation = evaluation, Metadata = metadata, ModelPath = fullModelPath, MetadataPath = metadataPath };
    }

    /// <summary>
    /// Uses every table row. Rows whose features are still missing after imputation, or that lack a
    /// usable label, are handled inside ModelApplication and reported through SkippedRowCount.
    /// </summary>
    public LogisticRegressionApplicationResult Apply(AnalysisTable table, string modelPath, string metadataPath)
    {
        ArgumentNullException.ThrowIfNull(table);
        LogisticRegressionModelMetadata metadata = LoadMetadata(modelPath, metadataPath);
        // Applies the normalization parameters saved at training time, so new data is scaled
        // exactly like the training rows.
        AnalysisTable normalized = new PredictionFeatureNormalizationService().Apply(table, metadata.FeatureColumns, metadata.Normalization, out _);
        double[][] values = ClassificationEngine.ReadFeatures(normalized, metadata.FeatureColumns, Enumerable.Range(0, table.RowCount).ToArray());
        // Imputation runs only when the metadata holds one value per feature column. For example,
        // a NaN in a column whose training mean was 2.5 becomes 2.5. Metadata without matching
        // values leaves non-finite cells as read.
        if (metadata.FeatureImputationValues.Count == metadata.FeatureColumns.Count)
        {
            foreach (double[] row in values)
            {
                for (int j = 0; j < row.Length; j++)
                {
                    row[j] = double.IsFinite(row[j]) ? row[j] : metadata.FeatureImputationValues[j];
                }
            }
        }

        // Scoring is passed as a delegate, and every call opens a new InferenceSession on the
        // model file.
        ModelApplication application = ModelApplication.Create(table, values, metadata.ClassColumn, metadata.ClassLabels,
            metadata.ClassSelection.ScoreOnlyClassLabels, metadata.FeatureColumns,
            rows => ScoreOnnx(modelPath, metadata.InputName, metadata.ScoreOutputName, rows),
            ClassificationModelFamily.LogisticRegression, metadata.TrainingRowCount);
        return new LogisticRegressionApplicationResult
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
    /// Checks that the model file exists before the sidecar is read. A missing sidecar fails in
    /// File.ReadAllText, a JSON null gives InvalidDataException, and any ModelKind other than the
    /// two ONNX kinds is rejected.
    /// </summary>
    public LogisticRegressionModelMetadata LoadMetadata(string modelPath, string metadataPath)
    {
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException("The ONNX model file was not found.", modelPath);
        }

        LogisticRegressionModelMetadata metadata = JsonSerializer.Deserialize<LogisticRegressionModelMetadata>(File.ReadAllText(metadataPath), MetadataJsonOptions)
            ?? throw new InvalidDataException("The model metadata file is empty.");
        if (metadata.ModelKind is not (LogisticRegressionModelMetadata.CurrentModelKind or LogisticRegressionModelMetadata.GenericOnnxModelKind))
        {
            throw new InvalidDataException($"The metadata describes a '{metadata.ModelKind}' model, not an ONNX model.");
        }

        return metadata;
    }

    /// <summary>Trains in memory and returns the class scores of <paramref name="test"/> (for evaluation without saving).</summary>
    internal static double[][] ScoreInMemory(double[][] train, int[] classes, int classCount, double[][] test, LogisticRegressionTrainingOptions options, int seed)
    {
        // The feature width is taken from train[0], so train must hold at least one row.
        var ml = new MLContext(seed);
        ITransformer model = Fit(ml, train, classes, classCount, options);
        // The Score column of the multiclass transformer holds one float per class in key order,
        // converted here to doubles.
        return model.Transform(LoadFeatures(ml, test, train[0].Length))
            .GetColumn<float[]>("Score")
            .Select(scores => scores.Select(score => (double)score).ToArray())
            .ToArray();
    }

    /// <summary>
    /// Runs an ONNX model on the rows in batches. A fixed batch dimension in the model's input is
    /// honoured; a dynamic one takes 4,096 rows at a time.
    /// </summary>
    internal static double[][] ScoreOnnx(string modelPath, string inputName, string outputName, double[][] rows)
    {
        // The last input dimension gives the feature count, and a first dimension of zero or less
        // is treated as dynamic. For example, 10,000 rows with a dynamic batch run as 4,096, 4,096
        // and 1,808 rows.
        using var session = new InferenceSession(modelPath);
        int[] dimensions = session.InputMetadata[inputName].Dimensions;
        int featureCount = dimensions[^1];
        int batchSize = dimensions[0] > 0 ? dimensions[0] : 4096;
        var result = new double[rows.Length][];
        for (int start = 0; start < rows.Length; start += batchSize)
        {
            int count = Math.Min(batchSize, rows.Length - start);
            // With a fixed batch size the tensor always has batchSize rows. Unused rows stay zero
            // and their outputs are never read.
            var tensor = new DenseTensor<float>([dimensions[0] > 0 ? batchSize : count, featureCount]);
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < featureCount; j++)
                {
                    // Only the first featureCount values of each row are copied, so every row must
                    // have at least that many.
                    tensor[i, j] = (float)rows[start + i][j];
                }
            }

            using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = session.Run([NamedOnnxValue.CreateFromTensor(inputName, tensor)], [outputName]);
            Tensor<float> scores = outputs.First().AsTensor<float>();
            // Output values divided by output rows gives the class count. For example, 12,288
            // values over 4,096 rows means 3 classes.
            int classCount = (int)(scores.Length / scores.Dimensions[0]);
            for (int i = 0; i < count; i++)
            {
                // The flat index assumes a row-major [rows, classes] output.
                result[start + i] = Enumerable.Range(0, classCount).Select(k => (double)scores.GetValue(i * classCount + k)).ToArray();
            }
        }

        return result;
    }

    /// <summary>Class weights of an L1-penalized fit (no L2 term), one array of feature weights per class.</summary>
    internal static float[][] FitWeights(double[][] train, int[] classes, int classCount, int seed, float l1Regularization)
    {
        VBuffer<float>[] weights = [];
        // Starts from default options and sets L1 while zeroing L2. LastTransformer is the maximum
        // entropy predictor, whose weights apply to the mean-variance scaled features.
        Fit(new MLContext(seed), train, classes, classCount, new LogisticRegressionTrainingOptions(), l1Regularization)
            .LastTransformer.Model.GetWeights(ref weights, out _);
        return weights.Select(classWeights => classWeights.DenseValues().ToArray()).ToArray();
    }

    /// <summary>Mean-variance scaling then L-BFGS maximum entropy. The label is a key over the classes (LoadFromEnumerable reads it 0-based), so score k is class k.</summary>
    private static TransformerChain<MulticlassPredictionTransformer<MaximumEntropyModelParameters>> Fit(
        MLContext ml,
        double[][] train,
        int[] classes,
        int classCount,
        LogisticRegressionTrainingOptions options,
        float? l1Regularization = null)
    {
        // The float[] property carries no size, so the vector width is set here. The key type with
        // classCount values fixes the number of classes even if some class is absent from train.
        SchemaDefinition schema = SchemaDefinition.Create(typeof(LabelledRow));
        schema[FeatureColumn].ColumnType = new VectorDataViewType(NumberDataViewType.Single, train[0].Length);
        schema[LabelColumn].ColumnType = new KeyDataViewType(typeof(uint), classCount);
        IDataView data = ml.Data.LoadFromEnumerable(
            train.Select((row, i) => new LabelledRow { Features = ToSingle(row), Label = (uint)classes[i] }),
            schema);
        var trainerOptions = new LbfgsMaximumEntropyMulticlassTrainer.Options
        {
            LabelColumnName = LabelColumn,
            FeatureColumnName = FeatureColumn,
            MaximumNumberOfIterations = options.MaximumNumberOfIterations,
            NumberOfThreads = options.NumberOfThreads,
        };
        // Without an L1 value the trainer keeps its own regularization defaults.
        if (l1Regularization is float l1)
        {
            trainerOptions.L1Regularization = l1;
            trainerOptions.L2Regularization = 0f;
        }

        // The normalizer is part of the fitted chain, so it is exported into the ONNX graph and
        // applied again whenever the model scores.
        return ml.Transforms.NormalizeMeanVariance(FeatureColumn)
            .Append(ml.MulticlassClassification.Trainers.LbfgsMaximumEntropy(trainerOptions))
            .Fit(data);
    }

    /// <summary>
    /// Builds an unlabelled view with a fixed vector width, used both as the ONNX conversion sample
    /// and for in-memory scoring.
    /// </summary>
    private static IDataView LoadFeatures(MLContext ml, double[][] rows, int featureCount)
    {
        SchemaDefinition schema = SchemaDefinition.Create(typeof(FeatureRow));
        schema[FeatureColumn].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureCount);
        return ml.Data.LoadFromEnumerable(rows.Select(row => new FeatureRow { Features = ToSingle(row) }), schema);
    }

    private static float[] ToSingle(double[] row) => row.Select(value => (float)value).ToArray();

    /// <summary>
    /// A null progress sink is allowed and simply receives nothing.
    /// </summary>
    private static void Report(IProgress<LogisticRegressionTrainingProgress>? progress, string phase, string message, double fraction) =>
        progress?.Report(new LogisticRegressionTrainingProgress { Phase = phase, Message = message, Fraction = fraction });

    internal sealed class LabelledRow
    {
        public float[] Features { get; set; } = [];

        public uint Label { get; set; }
    }

    internal sealed class FeatureRow
    {
        public float[] Features { get; set; } = [];
    }
}
