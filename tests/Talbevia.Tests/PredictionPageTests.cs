/*
 * Drives the main view model's prediction page on a small separable table: eight wells of plate P1
 * with six cells each, where only cell mean intensity tells the treatments apart. The tests cover
 * building the feature checklist and applying a ranking, and training a logistic-regression model
 * that a second launch loads and applies. They also cover saving and restoring a recipe, exporting
 * a training bundle, and exporting visualizations after an evaluation. Each launch waits until
 * loading is finished and both treatment classes have roles. Asynchronous methods are driven to
 * completion through ViewModelHarness.Run, so their faults surface in the test.
 */
using System.Globalization;
using System.Text;
using Avalonia.Headless.XUnit;
using Talbevia.Avalonia.ViewModels;
using Talbevia.Core.Models;
using Xunit;

namespace Talbevia.Tests;

public sealed class PredictionPageTests
{
    /// <summary>
    /// Eight wells of one plate, two FOVs of three cells each; DMSO in row A, Drug in row B. Only
    /// CELL MEAN INTENSITY separates the treatments.
    /// </summary>
    private static string WriteSeparableTable()
    {
        var features = new StringBuilder("Plate,Well,FOV,CELL AREA,NUCLEI AREA,CELL MEAN INTENSITY\n");
        var metadata = new StringBuilder("Plate,Well,Treatment\n");
        var row = 0;
        foreach (var well in new[] { "A01", "A02", "A03", "A04", "B01", "B02", "B03", "B04" })
        {
            metadata.Append($"P1,{well},{(well[0] == 'A' ? "DMSO" : "Drug")}\n");
            // The row counter runs across all 48 cells, not per well, so the derived columns
            // differ between wells.
            for (var cell = 0; cell < 6; cell++, row++)
            {
                // row % 5 adds 0 to 4, so DMSO cells read 100 to 104 and Drug cells 300 to 304.
                var intensity = (well[0] == 'A' ? 100 : 300) + row % 5;
                // The FOV is 1 for cells 0 to 2 and 2 for cells 3 to 5 by integer division. The
                // areas are 50 + (row*37 % 17) and 20 + (row*11 % 7), so for example row 1 gives
                // 53 and 24, with no tie to treatment.
                features.Append(string.Create(CultureInfo.InvariantCulture, $"P1,{well},{1 + cell / 3},{50 + row * 37 % 17},{20 + row * 11 % 7},{intensity}\n"));
            }
        }

        return ViewModelHarness.WriteManifest(features.ToString(), metadata.ToString());
    }

    private static MainWindowViewModel Launch(string manifestPath)
    {
        var viewModel = ViewModelHarness.Launch(manifestPath);
        // The count of two roles means both DMSO and Drug are known before any test starts.
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy && viewModel.PredictionClassRoles.Count == 2);
        return viewModel;
    }

    /// <summary>
    /// Each call makes its own temporary folder, so outputs from different steps never mix.
    /// </summary>
    private static string NewFolder() => Directory.CreateTempSubdirectory("talbevia-prediction-").FullName;

    private static void SelectModel(MainWindowViewModel viewModel, ClassificationModelFamily family) =>
        viewModel.SelectedPredictionModelOption = viewModel.PredictionModelOptions.First(option => option.Family == family);

    private static PredictionFeatureOptionViewModel Feature(MainWindowViewModel viewModel, string column) =>
        viewModel.PredictionFeatureGroups.SelectMany(group => group.Features).Single(feature => feature.ColumnName == column);

    [AvaloniaFact]
    public void FeatureChecklist_IsBuiltAfterLoad_FollowsTicks_AndTakesTheRanking()
    {
        var viewModel = Launch(WriteSeparableTable());

        Assert.Equal("Treatment", viewModel.PredictionClassColumn);
        Assert.Equal(
            ["CELL AREA", "NUCLEI AREA"],
            viewModel.PredictionFeatureGroups.Single(group => group.Family == PredictionFeatureFamily.Area).Features.Select(feature => feature.ColumnName));
        Assert.Equal(PredictionFeatureFamily.Intensity, Feature(viewModel, "CELL MEAN INTENSITY").Family);
        // The three eligible predictors are the three measurement columns; Plate, Well and FOV are
        // not counted.
        Assert.Equal("3 / 3 eligible predictor(s) included.", viewModel.PredictionFeatureSelectionSummary);
        SelectModel(viewModel, ClassificationModelFamily.StandardizedNearestCentroid);
        Assert.True(viewModel.RunPredictionCommand.CanExecute(null));

        Feature(viewModel, "NUCLEI AREA").IsSelected = false;
        // The list is in name order rather than file column order, so NUCLEI AREA comes last when
        // it is ticked again.
        Assert.Equal(["CELL AREA", "CELL MEAN INTENSITY"], viewModel.PredictionSelectedFeatureNames);
        Feature(viewModel, "NUCLEI AREA").IsSelected = true;
        Assert.Equal(["CELL AREA", "CELL MEAN INTENSITY", "NUCLEI AREA"], viewModel.PredictionSelectedFeatureNames);

        // A top count of one keeps only the best-ranked feature, and the intensity column is the
        // only one that separates the treatments.
        viewModel.PredictionTopFeatureCount = "1";
        viewModel.RankPredictionFeaturesCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy);
        Assert.StartsWith("Complete", viewModel.PredictionTrainingStatus);
        Assert.Equal(["CELL MEAN INTENSITY"], viewModel.PredictionSelectedFeatureNames);
        Assert.True(Feature(viewModel, "CELL MEAN INTENSITY").IsSelected);
        Assert.Equal(1, Feature(viewModel, "CELL MEAN INTENSITY").Rank);
        Assert.False(Feature(viewModel, "CELL AREA").IsSelected);
    }

    [AvaloniaFact]
    public void LogisticRegression_TrainedSavedLoadedAndApplied_PredictsEveryRow()
    {
        var manifestPath = WriteSeparableTable();
        var trainer = Launch(manifestPath);
        SelectModel(trainer, ClassificationModelFamily.LogisticRegression);
        ViewModelHarness.Run(trainer.TrainPredictionModelAsync(NewFolder()));
        Assert.True(trainer.HasLoadedPredictionMetadata, trainer.PredictionSummary);

        // A separate launch of the same manifest reaches the trained model only through the path
        // the trainer saved.
        var user = Launch(manifestPath);
        ViewModelHarness.Run(user.LoadAndApplyPredictionModelAsync(trainer.PredictionModelPath));
        // The 48 rows are the eight wells times six cells, all predicted.
        Assert.StartsWith("Applied loaded Logistic Regression ONNX model to 48 row(s); 0 skipped.", user.PredictionSummary);
    }

    [AvaloniaFact]
    public void Recipe_SavedAndLoaded_RestoresTheChoices()
    {
        var manifestPath = WriteSeparableTable();
        var author = Launch(manifestPath);
        SelectModel(author, ClassificationModelFamily.LogisticRegression);
        Feature(author, "NUCLEI AREA").IsSelected = false;
        // These changes, together with the model, the unticked feature, the 25 percent holdout and
        // Drug no longer training, are what the recipe must carry.
        author.SelectedPredictionHoldoutUnit = author.PredictionHoldoutUnitOptions.First(option => option.Unit == PredictionHoldoutUnit.Well);
        author.PredictionHoldoutPercentage = "25";
        author.PredictionClassRoles.First(role => role.ClassLabel == "Drug").IsTraining = false;
        var recipePath = Path.Combine(NewFolder(), "recipe.json");
        ViewModelHarness.Run(author.SavePredictionRecipeAsync(recipePath));

        var user = Launch(manifestPath);
        ViewModelHarness.Run(user.LoadPredictionRecipeAsync(recipePath));
        Assert.Equal(ClassificationModelFamily.LogisticRegression, user.SelectedPredictionModelOption.Family);
        Assert.Equal(["CELL AREA", "CELL MEAN INTENSITY"], user.PredictionSelectedFeatureNames);
        Assert.False(Feature(user, "NUCLEI AREA").IsSelected);
        Assert.Equal(PredictionHoldoutUnit.Well, user.SelectedPredictionHoldoutUnit.Unit);
        // The summaries are compared with the author's own rather than with fixed text.
        Assert.Equal(author.PredictionHoldoutSummary, user.PredictionHoldoutSummary);
        Assert.Equal(author.PredictionClassRoleSummary, user.PredictionClassRoleSummary);
    }

    [AvaloniaFact]
    public void TrainingBundle_WritesDataSchemaAndReadme()
    {
        var viewModel = Launch(WriteSeparableTable());
        var folder = NewFolder();
        ViewModelHarness.Run(viewModel.ExportTrainingBundleAsync(folder));
        Assert.True(File.Exists(Path.Combine(folder, "schema.json")), viewModel.PredictionSummary);
        Assert.True(File.Exists(Path.Combine(folder, "README.md")));
        // The 48 cells of the table plus one more line.
        Assert.Equal(49, File.ReadAllLines(Path.Combine(folder, "data.csv")).Length);
    }

    [AvaloniaFact]
    public void VisualizationExport_AfterEvaluation_WritesChartsDataAndManifest()
    {
        var viewModel = Launch(WriteSeparableTable());
        SelectModel(viewModel, ClassificationModelFamily.StandardizedNearestCentroid);
        ViewModelHarness.Run(viewModel.RunPredictionAsync());
        var folder = NewFolder();
        ViewModelHarness.Run(viewModel.ExportPredictionVisualizationsAsync(folder, PredictionVisualizationExportScope.All));
        // The export must write ten files, exactly one of which is the visualization manifest.
        Assert.Equal(10, Directory.GetFiles(folder).Length);
        Assert.Single(Directory.GetFiles(folder, "*_visualizations-export.json"));
    }
}
