/*
 * Drives the aggregation page through a view model from ViewModelHarness.Launch, then checks its
 * previews, summary and staleness flags. Each test lets background work end, by polling with
 * WaitUntil or by calling Run on a task, before it reads any result.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Talbevia.Core.Models;
using Xunit;

namespace Talbevia.Tests;

public sealed class AggregationPageTests
{
    [AvaloniaFact]
    public void PerWell_GivesOneRowAWellWithTheMeansOfItsCells()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.AggregationTargetLevel = DatasetHierarchyLevel.Well;
        viewModel.PrepareAggregationSourceCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy && viewModel.CreateAggregationCommand.CanExecute(null));

        viewModel.CreateAggregationCommand.Execute(null);
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy && viewModel.AggregationPreviewRows.Count > 0);

        Assert.Equal(8, viewModel.AggregationPreviewRows.Count);
        // The header and every row are joined with " | ", so splitting both gives matching
        // positions, and this index picks the same field out of the row.
        var column = Array.IndexOf(viewModel.AggregationPreviewColumns.Split(" | "), "CELL AREA WV2");
        var row = viewModel.AggregationPreviewRows.Single(row => row.ValuesText.StartsWith("P1 | B02 | ")).ValuesText.Split(" | ");
        // Parsing with the invariant culture keeps the dot as the decimal separator on any
        // machine, and precision 4 compares the mean rounded to four places.
        Assert.Equal(450.2083, double.Parse(row[column], CultureInfo.InvariantCulture), 4);
    }

    /// <summary>A gate edited while a run is under way leaves the run's cells stale for aggregation.</summary>
    [AvaloniaFact]
    public void Run_WithAGateEditedWhileItRuns_LeavesThePreparedSourceStale()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.OutputFolderPath = Directory.CreateTempSubdirectory("talbevia-test-").FullName;
        // The task is kept rather than awaited, so the gate edit below lands while the run is
        // still in progress; Run then finishes it.
        var run = viewModel.RunAnalysisAsync();
        viewModel.GateXMinimum = "100";
        ViewModelHarness.Run(run);

        Assert.True(viewModel.HasPreparedAggregationSource);
        Assert.False(viewModel.IsPreparedAggregationSourceCurrent);
    }

    /// <summary>A Create with filters, then one with the defaults again, selects every cell.</summary>
    [AvaloniaFact]
    public void Create_AfterFilteredCreate_StartsFromThePreparedDefaults()
    {
        var viewModel = ViewModelHarness.Launch();
        ViewModelHarness.Run(viewModel.PrepareAggregationSourceAsync());
        viewModel.SelectedAggregationPopulationFilter = viewModel.AggregationPopulationFilterOptions.First(option => option.Label == "Only WV2+ = true");
        viewModel.AdditionalAggregationFilterColumn = "FOV";
        viewModel.AdditionalAggregationFilterValues = "1";
        ViewModelHarness.Run(viewModel.CreateAggregationAsync());

        viewModel.SelectedAggregationPopulationFilter = viewModel.AggregationPopulationFilterOptions[0];
        // The values text stays "1", but with the column cleared it must be ignored, so all 96
        // cells are selected again.
        viewModel.AdditionalAggregationFilterColumn = string.Empty;
        ViewModelHarness.Run(viewModel.CreateAggregationAsync());

        Assert.Contains("selected cells: 96 of 96", viewModel.AggregationSummary);
    }
}
