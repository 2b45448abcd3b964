using Avalonia.Headless.XUnit;
using Talbevia.Avalonia.Mvvm;
using Xunit;
using static System.FormattableString;

namespace Talbevia.Tests;

public sealed class DoseResponsePageTests
{
    [AvaloniaFact]
    public void Fit_DoseSeriesOnAKnownSigmoid_GivesItsEC50()
    {
        // One well a dose, its cells' nuclear intensity on 100 / (1 + (2 / dose)^1.5): EC50 2,
        // between the page's default fixed floor 0 and ceiling 100. A Treatment a well makes the
        // proposed aggregation key give one row a dose.
        double[] doses = [0.1, 0.3, 1, 3, 10, 30];
        var features = "Plate,Well,NUCLEI AREA WVH,NUCLEI MEAN INTENSITY WVH\n" + string.Concat(doses.Select((dose, index) =>
            Invariant($"P1,A{index + 1:00},100,{100 / (1 + Math.Pow(2 / dose, 1.5))}\nP1,A{index + 1:00},120,{100 / (1 + Math.Pow(2 / dose, 1.5))}\n")));
        var metadata = "Plate,Well,Treatment,Dose\n" + string.Concat(doses.Select((dose, index) => Invariant($"P1,A{index + 1:00},T{index},{dose}\n")));
        var viewModel = ViewModelHarness.Launch(ViewModelHarness.WriteManifest(features, metadata));

        Click(viewModel.PrepareAggregationSourceCommand);
        Click(viewModel.CreateAggregationCommand);
        Click(viewModel.RunDoseResponseCommand);

        var fit = Assert.Single(viewModel.DoseResponseFits);
        Assert.Equal("Success", fit.StatusLabel);
        Assert.InRange(double.Parse(fit.EC50Label, System.Globalization.CultureInfo.InvariantCulture), 1.95, 2.05);
    }

    private static void Click(AsyncRelayCommand command)
    {
        Assert.True(command.CanExecute(null));
        command.Execute(null);
        ViewModelHarness.WaitUntil(() => command.CanExecute(null));
    }
}
