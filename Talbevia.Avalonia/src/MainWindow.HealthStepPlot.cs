/*
 * Builds a panel with a label above a scatter plot for a health gate step. The label text and the
 * plot's points and axis ranges bind to the panel's inherited data context. Gate overlays, log
 * scaling, axis titles and point styling bind through WindowContextBinding to the enclosing
 * window's data context instead. Gate-bound edits and point hovers on the plot go to window
 * handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Talbevia.Avalonia.Controls;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    private Grid BuildHealthStepPlotPanel()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(4),
            MinHeight = 260,
        };

        var label = new TextBlock();
        grid.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("field-label");
        label.HorizontalAlignment = HorizontalAlignment.Center;

        var plot = new ScatterPlotControl();
        grid.Children.Add(plot);
        // Row 1 is the star row, so the plot takes all height left after the auto-sized label,
        // within the 260 minimum.
        Grid.SetRow(plot, 1);
        plot.Bind(ScatterPlotControl.PointsProperty, new Binding("Points"));
        plot.Bind(ScatterPlotControl.XMinimumProperty, new Binding("XMinimum"));
        plot.Bind(ScatterPlotControl.XMaximumProperty, new Binding("XMaximum"));
        plot.Bind(ScatterPlotControl.YMinimumProperty, new Binding("YMinimum"));
        plot.Bind(ScatterPlotControl.YMaximumProperty, new Binding("YMaximum"));
        plot.Bind(ScatterPlotControl.OverlayGatesProperty, WindowContextBinding("HealthGateStepGateOverlays"));
        plot.Bind(ScatterPlotControl.UseLog10Property, WindowContextBinding("SelectedHealthGateStep.UseLog10"));
        plot.Bind(ScatterPlotControl.XAxisTitleProperty, WindowContextBinding("HealthGateStepXAxisLabel"));
        plot.Bind(ScatterPlotControl.YAxisTitleProperty, WindowContextBinding("HealthGateStepYAxisLabel"));
        plot.Bind(ScatterPlotControl.PointOpacityProperty, WindowContextBinding("GatePointOpacity"));
        plot.Bind(ScatterPlotControl.PointRadiusProperty, WindowContextBinding("GatePointSize"));
        plot.AutoFit = false;
        plot.GateBoundsChanged += HealthStepPlot_GateBoundsChanged;
        plot.PointHovered += GatePlot_PointHovered;

        return grid;
    }

    /// <summary>
    /// Prefixes the path with DataContext and resolves it from the nearest Window ancestor, so
    /// "GatePointSize" reads DataContext.GatePointSize on the window rather than on this panel's
    /// own context.
    /// </summary>
    private static Binding WindowContextBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        };
}
