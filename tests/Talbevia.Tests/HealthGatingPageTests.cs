/*
 * Checks health gating through a launched view model. Typed bounds and plot drags change the
 * included count, undo restores earlier gate state, and added steps affect the step plot and a
 * full run. Results are read from the view model's summary strings and collections after any
 * background work ends.
 */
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
        // The trailing space pins the total, so a summary such as "37 / 960" would not pass.
        Assert.StartsWith("37 / 96 ", viewModel.GatePlotSummary);

        // A drag on the plot is an undoable gate edit.
        viewModel.SetGateBounds(0, 1000, 0, 1000);
        Assert.StartsWith("96 / 96 ", viewModel.GatePlotSummary);
        viewModel.UndoGateEditCommand.Execute(null);

        // Undo brings back the typed strings themselves, not only bounds with the same meaning.
        Assert.Equal(("100", "150", "350", "450"), (viewModel.GateXMinimum, viewModel.GateXMaximum, viewModel.GateYMinimum, viewModel.GateYMaximum));
        Assert.StartsWith("37 / 96 ", viewModel.GatePlotSummary);
    }

    /// <summary>"Clear all gates" also clears the population gates; its undo brings them back.</summary>
    [AvaloniaFact]
    public void UndoOfClearAllGates_RestoresThePopulationGates()
    {
        var viewModel = ViewModelHarness.Launch();
        // ToArray takes a copy before the clear, since the clear empties the live collection;
        // Assert.Equal then compares the gates in order.
        var gates = viewModel.PopulationGates.ToArray();
        Assert.NotEmpty(gates);

        viewModel.ClearAllGatesCommand.Execute(null);
        Assert.Empty(viewModel.PopulationGates);
        viewModel.UndoGateEditCommand.Execute(null);

        Assert.Equal(gates, viewModel.PopulationGates);
    }

    /// <summary>With a primary gate set, the step plot shows the cells that pass it.</summary>
    [AvaloniaFact]
    public void AddedStep_AfterPrimaryGate_PlotsOnlyCellsInsideThePrimaryGate()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.GateXMinimum = "100";
        viewModel.AddHealthGateCommand.Execute(null);
        // The step plot is read only after IsBusy clears, as adding a step may run in the
        // background.
        ViewModelHarness.WaitUntil(() => !viewModel.IsBusy);

        Assert.NotEmpty(viewModel.HealthGateStepPlotPoints);
        // With only the X minimum set to 100, every plotted point must lie at X 100 or above.
        Assert.All(viewModel.HealthGateStepPlotPoints, point => Assert.True(point.X >= 100));
    }

    /// <summary>"Add" makes a step with blank bounds; a run with it completes.</summary>
    [AvaloniaFact]
    public void Run_WithAddedOpenEndedStep_Completes()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.OutputFolderPath = Directory.CreateTempSubdirectory("talbevia-test-").FullName;
        viewModel.AddHealthGateCommand.Execute(null);

        ViewModelHarness.Run(viewModel.RunAnalysisAsync());

        Assert.Equal("Analysis export complete.", viewModel.StatusMessage);
        Assert.Contains(viewModel.ExportedFiles, file => file.EndsWith("analysis_settings.json"));
    }
}
