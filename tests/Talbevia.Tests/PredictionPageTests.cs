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
    private static MainWindowViewModel LaunchSeparableTable()
    {
        var features = new StringBuilder("Plate,Well,FOV,CELL AREA,NUCLEI AREA,CELL MEAN INTENSITY\n");
        var metadata = new StringBuilder("Plate,Well,Treatment\n");
        var row = 0;
        foreach (var well in new[] { "A01", "A02", "A03", "A04", "B01", "B02", "B03", "B04" })
        {
            metadata.Append($"P1,{well},{(well[0] == 'A' ? "DMSO" : "Drug")}\n");
            for (var cell = 0; cell < 6; cell++, row++)
            {
                var intensity = (well[0] == 'A' ? 100 : 300) + row % 5;
                features.Append(string.Create(CultureInfo.InvariantCulture, $"P1,{well},{1 + cell / 3},{50 + row * 37 % 17},{20 + row * 11 % 7},{intensity}\n"));
            }
        }

        var viewModel = ViewModelHarness.Launch(ViewModelHarness.WriteManifest(features.ToString(), metadata.ToString()));
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy && viewModel.PredictionClassRoles.Count == 2);
        return viewModel;
    }

    private static PredictionFeatureOptionViewModel Feature(MainWindowViewModel viewModel, string column) =>
        viewModel.PredictionFeatureGroups.SelectMany(group => group.Features).Single(feature => feature.ColumnName == column);

    [AvaloniaFact]
    public void FeatureChecklist_IsBuiltAfterLoad_FollowsTicks_AndTakesTheRanking()
    {
        var viewModel = LaunchSeparableTable();

        Assert.Equal("Treatment", viewModel.PredictionClassColumn);
        Assert.Equal(
            ["CELL AREA", "NUCLEI AREA"],
            viewModel.PredictionFeatureGroups.Single(group => group.Family == PredictionFeatureFamily.Area).Features.Select(feature => feature.ColumnName));
        Assert.Equal(PredictionFeatureFamily.Intensity, Feature(viewModel, "CELL MEAN INTENSITY").Family);
        Assert.Equal("3 / 3 eligible predictor(s) included.", viewModel.PredictionFeatureSelectionSummary);
        viewModel.SelectedPredictionModelOption = viewModel.PredictionModelOptions.First(option => option.Family == ClassificationModelFamily.StandardizedNearestCentroid);
        Assert.True(viewModel.RunPredictionCommand.CanExecute(null));

        Feature(viewModel, "NUCLEI AREA").IsSelected = false;
        Assert.Equal(["CELL AREA", "CELL MEAN INTENSITY"], viewModel.PredictionSelectedFeatureNames);
        Feature(viewModel, "NUCLEI AREA").IsSelected = true;
        Assert.Equal(["CELL AREA", "CELL MEAN INTENSITY", "NUCLEI AREA"], viewModel.PredictionSelectedFeatureNames);

        viewModel.PredictionTopFeatureCount = "1";
        viewModel.RankPredictionFeaturesCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy);
        Assert.StartsWith("Complete", viewModel.PredictionTrainingStatus);
        Assert.Equal(["CELL MEAN INTENSITY"], viewModel.PredictionSelectedFeatureNames);
        Assert.True(Feature(viewModel, "CELL MEAN INTENSITY").IsSelected);
        Assert.Equal(1, Feature(viewModel, "CELL MEAN INTENSITY").Rank);
        Assert.False(Feature(viewModel, "CELL AREA").IsSelected);
    }
}
