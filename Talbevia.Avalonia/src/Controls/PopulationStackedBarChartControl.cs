using Talbevia.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// One horizontal bar per class, its population segments laid end to end by fraction, so a full
/// bar spans 0 to 100%. Classes with no cells are left out, as in the exported figure.
/// </summary>
public sealed class PopulationStackedBarChartControl : StackedBarChartControl<PopulationClassBarViewModel>
{
    // 120 px on the left for class names, 32 at the bottom for the percent labels.
    protected override double LeftMargin => 120;

    protected override string EmptyMessage => "No population fractions.";

    protected override int TotalCells(PopulationClassBarViewModel bar) => bar.TotalCells;

    protected override (Point Start, Point End, Point LabelOrigin, string Label) GridLine(Rect plotRect, double fraction, PopulationClassBarViewModel[] bars)
    {
        var x = plotRect.Left + plotRect.Width * fraction;
        return (new Point(x, plotRect.Top), new Point(x, plotRect.Bottom), new Point(x - 10, plotRect.Bottom + 8),
            fraction.ToString("0%", System.Globalization.CultureInfo.InvariantCulture));
    }

    protected override void DrawBars(DrawingContext context, Rect plotRect, PopulationClassBarViewModel[] bars, IBrush textBrush, IBrush mutedTextBrush, Typeface typeface)
    {
        // Rows are 18 to 34 px tall; more rows than fit are cut off at the bottom.
        var rowHeight = Math.Min(34, Math.Max(18, plotRect.Height / bars.Length));
        for (var index = 0; index < bars.Length; index++)
        {
            var y = plotRect.Top + index * rowHeight + 4;
            if (y + rowHeight - 8 > plotRect.Bottom)
                break;

            CphPlotControl.DrawText(context, AnalysisWorkspacePlotPreviewControl.Trim(bars[index].ClassName, 18), new Point(8, y + rowHeight / 2 - 11), textBrush, typeface, 11);
            var x = plotRect.Left;
            foreach (var segment in bars[index].Segments.Where(segment => segment.Fraction > 0))
            {
                var width = plotRect.Width * segment.Fraction;
                context.DrawRectangle(segment.Brush, null, new Rect(x, y, width, Math.Max(10, rowHeight - 8)));
                x += width;
            }
        }
    }
}
