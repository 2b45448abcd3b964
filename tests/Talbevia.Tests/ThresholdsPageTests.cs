/*
 * Checks threshold counting on the example dataset with a cut at 1090 on cell mean intensity, and
 * checks that the graph CSV carries every intensity value from the example feature file.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Talbevia.Tests;

public sealed class ThresholdsPageTests
{
    [AvaloniaFact]
    public void Threshold_AtLeast1090OnCellIntensity_CountsPositivesPerTreatment_AndGraphCsvHoldsThePlottedValues()
    {
        var viewModel = ViewModelHarness.Launch();

        viewModel.ThresholdSourceColumn = "CELL MEAN INTENSITY WV2";
        viewModel.ThresholdValue = "1090";

        // The 50 positives are DMSO's 3 plus Drug's 47, out of 96 cells, 48 per treatment.
        Assert.StartsWith("50 / 96 sampled cells positive", viewModel.ThresholdSummary);
        Assert.Contains("using >= 1090", viewModel.ThresholdSummary);
        Assert.Equal(["DMSO 3 / 48", "Drug 47 / 48"], viewModel.ThresholdGroupBars.Select(bar => $"{bar.Name} {bar.PositiveCells} / {bar.TotalCells}"));
        // Field 4 of each graph line is compared with field 6 of the feature file, and both sides
        // are sorted so row order does not matter.
        var csvValues = viewModel.BuildThresholdGraphCsv().Split('\n').Where(line => line.StartsWith("CPH,")).Select(line => Number(line.Split(',')[4]));
        var fileValues = File.ReadLines("example/features.csv").Skip(1).Select(line => Number(line.Split(',')[6]));
        Assert.Equal(fileValues.Order(), csvValues.Order());
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
}
