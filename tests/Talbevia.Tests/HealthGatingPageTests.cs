using Avalonia.Headless.XUnit;
using Xunit;

namespace Talbevia.Tests;

public sealed class HealthGatingPageTests
{
    [AvaloniaFact]
    public void TypedBounds_GiveTheIncludedCount_AndUndoRestoresThemAfterADrag()
    {
        var viewModel = ViewModelHarness.Launch();
        Assert.Equal(("NUCLEI AREA WVH", "NUCLEI MEAN INTENSITY WVH"), (viewModel.GateXColumn, viewModel.GateYColumn));

        viewModel.GateXMinimum = "100";
        viewModel.GateXMaximum = "150";
        viewModel.GateYMinimum = "350";
        viewModel.GateYMaximum = "450";
        Assert.StartsWith("37 / 96 ", viewModel.GatePlotSummary);

        // A drag on the plot is an undoable gate edit.
        viewModel.SetGateBounds(0, 1000, 0, 1000);
        Assert.StartsWith("96 / 96 ", viewModel.GatePlotSummary);
        viewModel.UndoGateEditCommand.Execute(null);

        Assert.Equal(("100", "150", "350", "450"), (viewModel.GateXMinimum, viewModel.GateXMaximum, viewModel.GateYMinimum, viewModel.GateYMaximum));
        Assert.StartsWith("37 / 96 ", viewModel.GatePlotSummary);
    }
}
