/*
 * Tests the classification engine, feature ranking and saved-model services on a synthetic table
 * from BuildTable, where only Signal separates classes A and B and every well holds ten cells.
 * Evaluation with the Well grouping must beat chance for three model families. Every ranking
 * method must put Signal first. Logistic-regression ONNX and XGBoost models must be saved to disk,
 * loaded and applied to new rows. The split must keep wells whole, and a class with too few rows
 * must be skipped. SynchronousProgress records reports as they happen, so the last one can be
 * checked once ranking returns.
 */
using System.Globalization;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Xunit;

namespace Talbevia.Tests;

public sealed class PredictionEngineTests
{
    /// <summary>
    /// 16 wells of 10 cells: wells 1-8 are class A (Signal near 1), wells 9-16 class B (Signal near
    /// 3); Noise carries nothing. Extra rows: <paramref name="extra"/> as (class, signal, well).
    /// </summary>
    private static AnalysisTable BuildTable(params (string Class, double Signal, string Well)[] extra)
    {
        // The fixed seed gives the same signals and noise on every run, so the accuracy bound and
        // the split's well count are repeatable.
        var random = new Random(1);
        var rows = new List<(string Class, double Signal, string Well)>();
        for (int well = 1; well <= 16; well++)
        {
            for (int cell = 0; cell < 10; cell++)
            {
                // The offset NextDouble() - 0.5 lies in [-0.5, 0.5), so A signals fall in [0.5,
                // 1.5) and B signals in [2.5, 3.5); the classes never overlap.
                rows.Add((well <= 8 ? "A" : "B", (well <= 8 ? 1.0 : 3.0) + random.NextDouble() - 0.5, $"W{well}"));
            }
        }

        // The 160 generated rows come first, so the first extra row has source index 160.
        rows.AddRange(extra);
        string[] columns = ["Class", "Well", "Signal", "Noise"];
        // Cells are flattened row by row in column order. A NaN signal becomes a null cell, and
        // Noise is drawn from the generator with no link to the class.
        string?[] cells = rows.SelectMany(row => new[]
        {
            row.Class,
            row.Well,
            double.IsNaN(row.Signal) ? null : row.Signal.ToString(CultureInfo.InvariantCulture),
            random.NextDouble().ToString(CultureInfo.InvariantCulture),
        }).ToArray();
        return AnalysisTable.FromCells(columns, cells, rows.Count);
    }

    [Theory]
    [InlineData(ClassificationModelFamily.StandardizedNearestCentroid)]
    [InlineData(ClassificationModelFamily.LogisticRegression)]
    [InlineData(ClassificationModelFamily.XGBoost)]
    public void Evaluate_HeldOutWellsAreClassifiedWellAboveChance(ClassificationModelFamily family)
    {
        ClassificationEvaluationResult result = new ClassificationEngine().Evaluate(BuildTable(), "Class", ["Signal", "Noise"],
            new ClassificationEvaluationOptions { ModelFamily = family, GroupColumns = ["Well"] });

        Assert.True(result.IsTrained);
        Assert.True(result.MetricsAreHeldOut);
        Assert.True(result.Accuracy > 0.9, $"accuracy {result.Accuracy}");
        // Every test row must land in exactly one confusion-matrix cell.
        Assert.Equal(result.TestRowCount, result.ConfusionMatrix.Cells.Sum(cell => cell.Count));
        // Each well has ten cells, so a multiple of ten shows the held-out rows came as whole
        // wells.
        Assert.Equal(0, result.TestRowCount % 10);
    }

    [Theory]
    [InlineData(PredictionFeatureRankingMethod.RandomForest)]
    [InlineData(PredictionFeatureRankingMethod.Lasso)]
    [InlineData(PredictionFeatureRankingMethod.Anova)]
    [InlineData(PredictionFeatureRankingMethod.ChiSquare)]
    [InlineData(PredictionFeatureRankingMethod.KruskalWallis)]
    [InlineData(PredictionFeatureRankingMethod.LinearRegression)]
    public void Rank_PutsTheSeparatingFeatureFirst(PredictionFeatureRankingMethod method)
    {
        var updates = new List<LogisticRegressionTrainingProgress>();
        PredictionFeatureSelectionResult result = new PredictionFeatureSelectionService().Rank(BuildTable(), "Class", null,
            new PredictionFeatureSelectionOptions { RankingMethod = method, GroupColumns = ["Well"], IncludePipelineScoring = true },
            new SynchronousProgress(updates.Add));

        Assert.Equal("Signal", result.IncludedFeatureColumns[0]);
        Assert.Equal("Signal", result.Features.Single(feature => feature.Rank == 1).ColumnName);
        // Well, the grouping column, must still be listed but marked ineligible as a predictor.
        Assert.False(result.Features.Single(feature => feature.ColumnName == "Well").IsEligible);
        // Because SynchronousProgress reports on the calling thread, every update is already in
        // the list when Rank returns, and the last one must mark completion.
        Assert.Equal(1.0, updates[^1].Fraction);
    }

    [Fact]
    public void TrainedModels_AreSavedLoadedFromDiskAndAppliedToNewRows()
    {
        string folder = Directory.CreateTempSubdirectory("talbevia-models").FullName;
        // Ctrl rows are a score-only control: left out of training, reported per predicted class.
        AnalysisTable training = BuildTable(("Ctrl", 3.1, "W17"), ("Ctrl", 2.9, "W17"), ("Ctrl", 3.0, "W17"));
        var classSelection = new PredictionClassSelection { TrainingClassLabels = ["A", "B"], ScoreOnlyClassLabels = ["Ctrl"] };
        AnalysisTable newRows = AnalysisTable.FromCells(["Class", "Signal", "Noise"],
            ["A", "0.9", "0.5", "B", "3.2", "0.5", "A", "1.1", "0.1", "Ctrl", "3.0", "0.2", null, "1.0", "0.3", null, null, "0.4"], 6);

        var logistic = new LogisticRegressionOnnxService();
        string onnxPath = logistic.TrainAndSave(training, "Class", ["Signal", "Noise"], Path.Combine(folder, "class_logistic_regression.onnx"),
            new LogisticRegressionTrainingOptions { GroupColumns = ["Well"], ClassSelection = classSelection }, new SynchronousProgress(_ => { })).ModelPath;
        string onnxMetadata = LogisticRegressionOnnxService.GetMetadataPath(onnxPath);
        // The saved class labels hold only the training classes, without the score-only Ctrl.
        Assert.Equal(["A", "B"], new LogisticRegressionOnnxService().LoadMetadata(onnxPath, onnxMetadata).ClassLabels);
        LogisticRegressionApplicationResult applied = new LogisticRegressionOnnxService().Apply(newRows, onnxPath, onnxMetadata);

        var boosted = new XGBoostModelService();
        string treePath = boosted.TrainAndSave(training, "Class", ["Signal", "Noise"], Path.Combine(folder, "class_xgboost.json"),
            new XGBoostTrainingOptions { GroupColumns = ["Well"], ClassSelection = classSelection, NumberOfTrees = 20 }, new SynchronousProgress(_ => { })).ModelPath;
        XGBoostApplicationResult appliedTrees = new XGBoostModelService().Apply(newRows, treePath, XGBoostModelService.GetMetadataPath(treePath));

        // Missing Signal: imputed for the logistic model, skipped by the trees.
        Assert.Equal((6, 0), (applied.PredictionRowCount, applied.SkippedRowCount));
        // The trees skip only the sixth row, whose Signal is null, and predict the other five.
        Assert.Equal((5, 1), (appliedTrees.PredictionRowCount, appliedTrees.SkippedRowCount));
        foreach (ClassificationEvaluationResult evaluation in new[] { applied.Evaluation, appliedTrees.Evaluation })
        {
            // The two A rows and the one B row must each land on the diagonal, giving full
            // accuracy.
            Assert.Equal(1.0, evaluation.Accuracy);
            Assert.Equal(2, evaluation.ConfusionMatrix.GetCount("A", "A"));
            Assert.Equal(1, evaluation.ConfusionMatrix.GetCount("B", "B"));
        }

        // The trees must predict A for the two A rows and for the unlabelled row at Signal 1.0,
        // which makes three.
        Assert.Equal(3, appliedTrees.PredictionCounts["A"]);
        // The single Ctrl row, at Signal 3.0, must be predicted B by both models.
        Assert.Equal(1, applied.ScoreOnlyClassSummaries.Single().PredictionCounts["B"]);
        Assert.Equal(1, appliedTrees.ScoreOnlyClassSummaries.Single().PredictionCounts["B"]);
    }

    [Fact]
    public void Split_KeepsEachWellOnOneSide()
    {
        AnalysisTable table = BuildTable();
        // SourceRows maps each prepared position back to its row in the table, and the checks
        // below rely on that mapping.
        ClassificationRows data = ClassificationEngine.Prepare(table, "Class", ["Signal"], 2, []);

        // Holdout fraction 0.3 with seed 17, grouped by Well; cell-object holdout is off, so whole
        // wells are held out.
        HoldoutSplit split = ClassificationEngine.Split(table, data, 0.3, 17, ["Well"], useCellObjectHoldout: false);

        // Column 1 of the table is Well, so these sets hold the well names on each side of the
        // split.
        var trainWells = split.Train.Select(position => table.GetString(data.SourceRows[position], 1)).ToHashSet();
        var testWells = split.Test.Select(position => table.GetString(data.SourceRows[position], 1)).ToHashSet();
        Assert.Empty(trainWells.Intersect(testWells));
        // The fixed seed must give exactly 4 of the 16 wells in the test side.
        Assert.Equal(4, testWells.Count);
    }

    [Fact]
    public void Evaluate_SkipsAClassBelowTheMinimumRowCount()
    {
        // The one Rare row, placed in W1, is below the minimum of two rows per class.
        ClassificationEvaluationResult result = new ClassificationEngine().Evaluate(BuildTable(("Rare", 2.0, "W1")), "Class", ["Signal"],
            new ClassificationEvaluationOptions { MinimumRowsPerClass = 2 });

        Assert.Equal(["A", "B"], result.ClassLabels);
        Assert.Contains(result.SkippedRows, row => row.SourceRowIndex == 160 && row.Reason == ClassificationRowSkipReason.ClassBelowMinimumRows);
        Assert.Contains(result.Warnings, warning => warning.Contains("'Rare'"));
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SynchronousProgress(Action<LogisticRegressionTrainingProgress> report) : IProgress<LogisticRegressionTrainingProgress>
    {
        public void Report(LogisticRegressionTrainingProgress value) => report(value);
    }
}
