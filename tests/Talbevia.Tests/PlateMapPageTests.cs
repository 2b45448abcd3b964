/*
 * Drives the main view model on the headless UI thread to check the plate-map page, and in one
 * test the real MainWindow as well. A manual class applied to selected wells must show on those
 * wells and be read back by a separate launch of the same manifest. Generating the complete class
 * mapping must write its JSON file and switch the class layout. Applying a manual class inside the
 * window must leave the chosen class layout selected in both the view model and the combo box.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Talbevia.Avalonia;
using Talbevia.Avalonia.ViewModels;
using Xunit;

namespace Talbevia.Tests;

public sealed class PlateMapPageTests
{
    [AvaloniaFact]
    public void ManualClass_ShowsOnTheSelectedWellsAndIsReadBackOnANewLaunch()
    {
        // Three wells of one plate get no class of their own; only A01 and A02 are selected below,
        // so B01 checks that unselected wells stay out of the class.
        var manifest = ViewModelHarness.WriteManifest("Plate,Well,NUCLEI AREA WVH\nP1,A01,100\nP1,A02,110\nP1,B01,120\n");
        // With a Seg folder beside a Talbevia folder the table's folder is a plate folder, whose
        // Talbevia folder keeps the plate-map memory.
        var folder = Path.GetDirectoryName(manifest)!;
        Directory.CreateDirectory(Path.Combine(folder, "Seg"));
        Directory.CreateDirectory(Path.Combine(folder, "Talbevia"));
        // Both folders are created before the first launch, so both launches below see the same
        // plate folder.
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
        // This second view model shares no state with the first, so it can only know the classes
        // through what the first one stored in the plate folder.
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
        // Generation runs asynchronously, so the UI thread is pumped until IsBusy clears before
        // the output is checked.
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy);

        // The status text is passed as the failure message, so a missing file reports why it was
        // not written.
        Assert.True(File.Exists(Path.Combine(viewModel.OutputFolderPath, "metadata-pseudo-columns.json")), viewModel.MlClassCompleteStatus);
        Assert.Equal("mlClassComplete", viewModel.SelectedMetadataClassLayoutOption?.Column);
    }

    [AvaloniaFact]
    public void ApplyManualClass_InWindow_KeepsChosenClassLayout()
    {
        var viewModel = ViewModelHarness.Launch(ViewModelHarness.WriteManifest(
            "Plate,Well,FOV,NUCLEI AREA WVH\nP1,A01,1,100\nP1,A02,1,120\n",
            "Plate,Well,Treatment\nP1,A01,DMSO\nP1,A02,Drug\n"));
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // The Plate map entry is selected and the pending jobs are run before the visual tree is
        // searched for the class layout box.
        window.FindControl<ListBox>("NavigationList")!.SelectedItem = viewModel.WorkflowNavigationItems.First(item => item.Title == "Plate map");
        Dispatcher.UIThread.RunJobs();
        var classLayoutBox = window.GetVisualDescendants().OfType<ComboBox>().First(box => box.ItemsSource == viewModel.MetadataClassLayoutOptions);
        // The metadata file's Treatment column is the class layout at launch, and it is the value
        // that must survive the manual class below.
        Assert.Equal("Treatment", viewModel.MetadataClassLayoutColumn);

        viewModel.PlateWells.First(well => well.Well == "A01").IsSelected = true;
        viewModel.ManualClassLayout = "Control";
        viewModel.ApplyManualClassToSelectedWellsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        // Both the view model and the box's selected item must still name Treatment after the
        // apply and the UI jobs that follow it.
        Assert.Equal("Treatment", viewModel.MetadataClassLayoutColumn);
        Assert.Equal("Treatment", Assert.IsType<MetadataClassLayoutOptionViewModel>(classLayoutBox.SelectedItem).Column);
        window.Close();
    }
}
