/*
 * Drives the density step of the main window view model, where each FOV's cell count is sorted
 * against a minimum and a maximum limit per well and the cells are summed per treatment group. Two
 * tests build a small manifest through ViewModelHarness and commit limit text directly, then read
 * the well tiles, group bars, summary and step status. The third types into the real window's
 * limit boxes and checks that both values hold after the focus moves from one box to the other.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Talbevia.Avalonia;
using Talbevia.Avalonia.ViewModels;
using Xunit;

namespace Talbevia.Tests;

public sealed class DensityPageTests
{
    /// <summary>
    /// P1 cells per FOV: A01 FOV 1 has 2 and FOV 2 has 5, A02 FOV 1 has 8 (DMSO); B01 FOV 1 has 5
    /// (Drug).
    /// </summary>
    private static MainWindowViewModel LaunchWithLimits(string minimum, string maximum)
    {
        // Each tuple expands into as many identical feature lines as its third item, so that item
        // is the FOV's cell count.
        var rows = new[] { ("A01", 1, 2), ("A01", 2, 5), ("A02", 1, 8), ("B01", 1, 5) }
            .SelectMany(fov => Enumerable.Repeat($"P1,{fov.Item1},{fov.Item2},100", fov.Item3));
        var viewModel = ViewModelHarness.Launch(ViewModelHarness.WriteManifest(
            "Plate,Well,FOV,NUCLEI AREA WVH\n" + string.Join("\n", rows) + "\n",
            "Plate,Well,Treatment\nP1,A01,DMSO\nP1,A02,DMSO\nP1,B01,Drug\n"));
        viewModel.CommitDensityRangeText(minimum, maximum);
        // Draining the UI dispatcher after the commit lets whatever the commit queued run before
        // the assertions read tiles and summary.
        Dispatcher.UIThread.RunJobs();
        return viewModel;
    }

    private static string Fovs(MainWindowViewModel viewModel, string well)
    {
        var tile = viewModel.DensityWells.Single(tile => tile.Well == well);
        // Gives a well's tile as included/sparse/dense FOV counts, for example 1/1/0.
        return $"{tile.IncludedFieldCount}/{tile.SparseFieldCount}/{tile.DenseFieldCount}";
    }

    [AvaloniaFact]
    public void Limits_SortFovsPerWellAndCellsPerGroup()
    {
        var viewModel = LaunchWithLimits("3", "6");

        // With limits 3 to 6, A01's FOV of 2 is sparse and its FOV of 5 within, A02's 8 is dense,
        // and B01's 5 is within; DMSO cells thus split 2 sparse, 5 normal, 8 dense.
        Assert.Equal("1/1/0", Fovs(viewModel, "A01"));
        Assert.Equal("0/0/1", Fovs(viewModel, "A02"));
        Assert.Equal("1/0/0", Fovs(viewModel, "B01"));
        Assert.Equal(
            ["DMSO Sparse 2 Normal 5 Dense 8", "Drug Sparse 0 Normal 5 Dense 0"],
            viewModel.DensityGroupBars.Select(bar => bar.Name + string.Concat(bar.Segments.Select(segment => $" {segment.Name} {segment.Cells}"))));
        Assert.StartsWith("3 well(s) and 4 FOV(s) shown: 2 FOV(s) within the limits, 1 sparse, 1 dense.", viewModel.DensitySummary);
    }

    [AvaloniaFact]
    public void TypedMinimumNotANumber_LeavesNoLowerLimitAndFlagsTheStep()
    {
        var viewModel = LaunchWithLimits("abc", "6");

        // Without a lower limit both A01 FOVs, 2 and 5 cells, fall within the maximum of 6, while
        // the Density step reports the bad entry.
        Assert.Equal("2/0/0", Fovs(viewModel, "A01"));
        var step = viewModel.NavigationItems.Single(item => item.Title == "Density");
        Assert.Equal("Density limits must be non-negative whole numbers", step.Status);
    }

    /// <summary>
    /// Every example FOV holds 6 cells. Leaving the first box commits and rebuilds the preview,
    /// which must leave the focus in the box moved to.
    /// </summary>
    [AvaloniaFact]
    public void LimitsTypedInBothBoxes_InWindow_HoldAndRecount()
    {
        var viewModel = ViewModelHarness.Launch();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        window.FindControl<ListBox>("NavigationList")!.SelectedItem = viewModel.WorkflowNavigationItems.First(item => item.Title == "Density");
        Dispatcher.UIThread.RunJobs();
        var minimumBox = window.FindControl<TextBox>("DensityMinimumCellCountBox")!;
        minimumBox.Focus();
        minimumBox.SelectAll();

        // Typing replaces the selected text, and Tab leaves the box, which commits the minimum
        // before the maximum is edited.
        window.KeyTextInput("3");
        window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        Dispatcher.UIThread.RunJobs();
        window.FindControl<TextBox>("DensityMaximumCellCountBox")!.SelectAll();
        window.KeyTextInput("5");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(("3", "5"), (viewModel.DensityMinimumCellCount, viewModel.DensityMaximumCellCount));
        // Every example FOV holds 6 cells, above the maximum of 5, so all 16 are dense.
        Assert.Contains("16 FOV(s) shown: 0 FOV(s) within the limits, 0 sparse, 16 dense.", viewModel.DensitySummary);
        window.Close();
    }
}
