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
    public void ApplyManualClass_InWindow_KeepsChosenClassLayout()
    {
        var viewModel = ViewModelHarness.Launch(ViewModelHarness.WriteManifest(
            "Plate,Well,FOV,NUCLEI AREA WVH\nP1,A01,1,100\nP1,A02,1,120\n",
            "Plate,Well,Treatment\nP1,A01,DMSO\nP1,A02,Drug\n"));
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        window.FindControl<ListBox>("NavigationList")!.SelectedItem = viewModel.WorkflowNavigationItems.First(item => item.Title == "Plate map");
        Dispatcher.UIThread.RunJobs();
        var classLayoutBox = window.GetVisualDescendants().OfType<ComboBox>().First(box => box.ItemsSource == viewModel.MetadataClassLayoutOptions);
        Assert.Equal("Treatment", viewModel.MetadataClassLayoutColumn);

        viewModel.PlateWells.First(well => well.Well == "A01").IsSelected = true;
        viewModel.ManualClassLayout = "Control";
        viewModel.ApplyManualClassToSelectedWellsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Treatment", viewModel.MetadataClassLayoutColumn);
        Assert.Equal("Treatment", Assert.IsType<MetadataClassLayoutOptionViewModel>(classLayoutBox.SelectedItem).Column);
        window.Close();
    }
}
