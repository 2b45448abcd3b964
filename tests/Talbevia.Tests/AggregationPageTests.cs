using Avalonia.Headless.XUnit;
using Xunit;

namespace Talbevia.Tests;

public sealed class AggregationPageTests
{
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
        viewModel.AdditionalAggregationFilterColumn = string.Empty;
        ViewModelHarness.Run(viewModel.CreateAggregationAsync());

        Assert.Contains("selected cells: 96 of 96", viewModel.AggregationSummary);
    }
}
