using System.Windows.Input;
using Avalonia.Headless.XUnit;
using Talbevia.Avalonia.ViewModels;
using Talbevia.Core.Models;
using Xunit;

namespace Talbevia.Tests;

/// <summary>The run, the analysis workspace and the aggregated analysis, driven as the window's buttons and boxes do.</summary>
public sealed class AnalysisPageTests
{
    /// <summary>Presses a button: its command must be enabled, and the view model is idle afterwards.</summary>
    private static void Press(MainWindowViewModel viewModel, ICommand command)
    {
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy);
    }

    private static void Open(MainWindowViewModel viewModel, string page) =>
        viewModel.SelectedNavigationItem = viewModel.NavigationItems.Single(item => item.Title == page);

    [AvaloniaFact]
    public void RunAnalysis_WithGateAndThreshold_WritesCellsAndOneRowPerWell()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.OutputFolderPath = Directory.CreateTempSubdirectory("talbevia-run-").FullName;
        viewModel.GateXMinimum = "90";
        viewModel.UseGatedAreaOnly = true;
        viewModel.ThresholdValue = "1000";

        Press(viewModel, viewModel.RunAnalysisCommand);

        Assert.Equal("Analysis export complete.", viewModel.StatusMessage);
        string Exported(string name) => viewModel.ExportedFiles.Single(path => Path.GetFileName(path) == name);
        Assert.Equal(1 + 96, File.ReadAllLines(Exported("annotated_cells.csv")).Length);
        var rows = File.ReadAllLines(Exported("well_summary.csv")).Select(line => line.Split(',')).ToArray();
        int Sum(string column) => rows.Skip(1).Sum(row => int.Parse(row[Array.IndexOf(rows[0], column)]));
        // Plates P1 and P2 have wells A01, A02, B01, B02; 82 cells have NUCLEI AREA WVH >= 90, 53
        // of them CELL MEAN INTENSITY WV2 >= 1000.
        Assert.Equal(8, rows.Skip(1).Select(row => row[0] + row[1]).Distinct().Count());
        Assert.Equal(1 + 8, rows.Length);
        Assert.Equal(82, Sum("IncludedCells"));
        Assert.Equal(53, Sum("WV2+_PositiveCells"));
    }

    [AvaloniaFact]
    public void AnalysisWorkspace_HistogramBlock_CountsTheDataInEachBin()
    {
        var viewModel = ViewModelHarness.Launch();
        Open(viewModel, "Analysis");
        viewModel.AnalysisWorkspace.AddHistogramPlotCommand.Execute(null);
        var block = viewModel.AnalysisWorkspace.Blocks.Single();

        block.Plot!.XColumn = "NUCLEI MEAN INTENSITY WVH";
        block.Plot.HistogramBinCount = 5;

        // Five equal bins from 244.4 to 508.6 over the 96 example cells.
        var bars = Assert.Single(Assert.Single(block.Preview!.Panels).Series).Points;
        Assert.Equal([6, 9, 20, 42, 19], bars.Select(bar => bar.Y));
    }

    [AvaloniaFact]
    public void AggregatedAnalysis_BarBlockByTreatment_ShowsKruskalWallisOnTheWellMeans()
    {
        var viewModel = ViewModelHarness.Launch();
        Open(viewModel, "Aggregation");
        viewModel.AggregationTargetLevel = DatasetHierarchyLevel.Well;
        Press(viewModel, viewModel.PrepareAggregationSourceCommand);
        Press(viewModel, viewModel.CreateAggregationCommand);
        Open(viewModel, "Aggregated analysis");
        viewModel.AggregatedAnalysisWorkspace.AddBarPlotCommand.Execute(null);
        var block = viewModel.AggregatedAnalysisWorkspace.Blocks.Last();

        block.Plot!.XColumn = "Treatment";
        block.Plot.YColumn = "CELL MEAN INTENSITY WV2";

        // The 4 Drug well means all lie above the 4 DMSO ones: H = 16/3 on 1 degree of freedom.
        Assert.Equal("KruskalWallis: p=0.0209", block.StatisticsResultsText);
    }
}
