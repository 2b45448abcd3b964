using Talbevia.Avalonia.ViewModels;
using Avalonia;
using Avalonia.Media;

namespace Talbevia.Avalonia.Controls;

/// <summary>
/// One vertical bar per metadata group, its density segments (sparse, normal, dense) stacked by
/// cell count on a scale shared by every bar. Groups with no cells are left out, as in the
/// exported figure.
/// </summary>
public sealed class DensityStackedBarChartControl : StackedBarChartControl<DensityGroupBarViewModel>
{
    // 64 px on the left for the cell counts, 32 at the bottom for the group names.
    protected override double LeftMargin => 64;

    protected override string EmptyMessage => "No density groups.";

    protected override int TotalCells(DensityGroupBarViewModel bar) => bar.TotalCells;

    protected override (Point Start, Point End, Point LabelOrigin, string Label) GridLine(Rect plotRect, double fraction, DensityGroupBarViewModel[] bars)
    {
        var y = plotRect.Top + plotRect.Height * fraction;
        return (new Point(plotRect.Left, y), new Point(plotRect.Right, y), new Point(8, y - 7),
            (Maximum(bars) * (1 - fraction)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
    }

    protected override void DrawBars(DrawingContext context, Rect plotRect, DensityGroupBarViewModel[] bars, IBrush textBrush, IBrush mutedTextBrush, Typeface typeface)
    {
        var maximum = Maximum(bars);
        var slotWidth = plotRect.Width / bars.Length;
        var barWidth = Math.Max(4, slotWidth * 0.62);
        for (var index = 0; index < bars.Length; index++)
        {
            var x = plotRect.Left + slotWidth * index + (slotWidth - barWidth) / 2;
            var bottom = plotRect.Bottom;
            // Segments stack upward, each starting where the previous one ended.
            foreach (var segment in bars[index].Segments.Where(segment => segment.Cells > 0))
            {
                var height = plotRect.Height * segment.Cells / maximum;
                context.DrawRectangle(segment.Brush, null, new Rect(x, bottom - height, barWidth, Math.Max(1, height)));
                bottom -= height;
            }

            CphPlotControl.DrawText(context, AnalysisWorkspacePlotPreviewControl.Trim(bars[index].Name, 14), new Point(x - 4, plotRect.Bottom + 8), mutedTextBrush, typeface, 10);
        }
    }

    private static int Maximum(DensityGroupBarViewModel[] bars) =>
        Math.Max(1, bars.Select(bar => bar.TotalCells).DefaultIfEmpty(1).Max());
}
