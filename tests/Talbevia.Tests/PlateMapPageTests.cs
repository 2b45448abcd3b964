using Avalonia.Headless.XUnit;
using Talbevia.Avalonia.ViewModels;
using Xunit;

namespace Talbevia.Tests;

public sealed class PlateMapPageTests
{
    [AvaloniaFact]
    public void ManualClass_ShowsOnTheSelectedWellsAndIsReadBackOnANewLaunch()
    {
        var manifest = ViewModelHarness.WriteManifest("Plate,Well,NUCLEI AREA WVH\nP1,A01,100\nP1,A02,110\nP1,B01,120\n");
        // With a Seg folder beside a Talbevia folder the table's folder is a plate folder, whose
        // Talbevia folder keeps the plate-map memory.
        var folder = Path.GetDirectoryName(manifest)!;
        Directory.CreateDirectory(Path.Combine(folder, "Seg"));
        Directory.CreateDirectory(Path.Combine(folder, "Talbevia"));
        var viewModel = ViewModelHarness.Launch(manifest);

        foreach (var well in viewModel.PlateWells.Where(well => well.Well is "A01" or "A02"))
        {
            well.IsSelected = true;
        }
        viewModel.ManualClassLayout = "Control";
        viewModel.ApplyManualClassToSelectedWellsCommand.Execute(null);

        static string[] ControlWells(MainWindowViewModel model) =>
            model.PlateWells.Where(well => well.ClassLayout == "Control").Select(well => well.Well).ToArray();
        Assert.Equal(["A01", "A02"], ControlWells(viewModel));
        Assert.Equal(["A01", "A02"], ControlWells(ViewModelHarness.Launch(manifest)));
    }

    [AvaloniaFact]
    public void GenerateClassComplete_WritesTheMappingAndSwitchesTheClassLayout()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.OutputFolderPath = Directory.CreateTempSubdirectory("talbevia-ml-").FullName;
        viewModel.MlClassCompleteColumnToAdd = "Treatment";
        viewModel.AddMlClassCompleteColumnCommand.Execute(null);

        viewModel.GenerateMlClassCompleteCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy);

        Assert.True(File.Exists(Path.Combine(viewModel.OutputFolderPath, "metadata-pseudo-columns.json")), viewModel.MlClassCompleteStatus);
        Assert.Equal("mlClassComplete", viewModel.SelectedMetadataClassLayoutOption?.Column);
    }
}
