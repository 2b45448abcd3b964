/*
 * Exercises population gating in three ways: a polygon gate on the example data with per-treatment
 * class bars, and a full run with a cleared gate bound. It also covers the scatter plot control's
 * handling of a mouse wheel and a drag when it has nothing to plot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Talbevia.Avalonia.Controls;
using Talbevia.Core.Models;
using Xunit;

namespace Talbevia.Tests;

public sealed class PopulationsPageTests
{
    [AvaloniaFact]
    public void PolygonGate_ClassifiesThePointsInside_AndClassBarsCountThemPerTreatment()
    {
        var viewModel = ViewModelHarness.Launch();
        // The "all" source and the polygon shape are chosen before the polygon is set, so the
        // counts below come from that source and shape.
        viewModel.SelectedPopulationSourceOption = viewModel.PopulationSourceOptions.Single(option => option.Key == "all");
        viewModel.SelectedPopulationShapeOption = viewModel.PopulationShapeOptions.Single(option => option.Shape == PopulationGateShape.Polygon);
        // Colouring by Treatment is what splits the class bars into DMSO and Drug.
        viewModel.PopulationFractionsPlotSettings.ColorColumn = "Treatment";

        // A triangle on nuclear area (x) and intensity (y); its bounding box would hold 94 cells.
        viewModel.SetPopulationGatePolygon([new(50, 250), new(200, 250), new(50, 550)]);

        Assert.StartsWith("44 / 96 loaded preview cells assigned to Population 1", viewModel.PopulationSummary);
        // The two bars add up to the summary: 25 plus 19 is 44 cells, out of 48 per treatment.
        Assert.Equal(["DMSO 25 / 48", "Drug 19 / 48"], viewModel.PopulationClassBars.Select(bar =>
            $"{bar.ClassName} {bar.Segments.Single(segment => segment.Name == "Population 1").Cells} / {bar.TotalCells}"));
    }

    /// <summary>A cleared bound of a population gate is open-ended; a run with it completes.</summary>
    [AvaloniaFact]
    public void Run_WithAClearedPopulationBound_Completes()
    {
        var viewModel = ViewModelHarness.Launch();
        viewModel.OutputFolderPath = Directory.CreateTempSubdirectory("talbevia-test-").FullName;
        // An empty string clears the upper X bound of the first gate.
        viewModel.PopulationGates[0].XMaximum = string.Empty;

        ViewModelHarness.Run(viewModel.RunAnalysisAsync());

        Assert.Equal("Analysis export complete.", viewModel.StatusMessage);
    }

    /// <summary>The gate plot when the chosen columns give no plottable point, as log axes on values of 0 do.</summary>
    [AvaloniaFact]
    public void ScatterPlot_WithNoPlottablePoints_TakesAWheelAndADragWithoutAGate()
    {
        // The control is shown with no data, so it has no point to plot.
        var plot = new ScatterPlotControl();
        var gates = 0;
        plot.GateBoundsChanged += (_, _) => gates++;
        var window = new Window { Width = 400, Height = 300, Content = plot };
        window.Show();
        // Forcing a render tick lays out and draws the plot before any input arrives.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        window.MouseWheel(new Point(200, 150), new Vector(0, 1));
        // A left-button press, move and release from (150, 100) to (250, 200) makes a drag inside
        // the 400 by 300 window.
        window.MouseDown(new Point(150, 100), MouseButton.Left);
        window.MouseMove(new Point(250, 200), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new Point(250, 200), MouseButton.Left);
        window.Close();

        // Neither the wheel nor the drag may raise GateBoundsChanged.
        Assert.Equal(0, gates);
    }
}
