/*
 * Draws one of three classifier evaluation charts directly onto the control's surface: per-class
 * probability curves, a confusion heatmap, or a calibration plot with a confidence histogram.
 * Render paints the background and border, then picks a drawing method from ChartKind. The
 * probability and calibration charts read VisualizationData, and the heatmap reads
 * ConfusionMatrix. The two mode properties switch what each chart plots. The drawing methods share
 * static brushes and the helpers for axes, legend layout and text placement. No state is kept
 * between renders beyond the styled properties.
 */
using Talbevia.Core.Models;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talbevia.Avalonia.Controls;

public sealed class PredictionEvaluationChartControl : Control {
    /// <summary>
    /// Static brushes and pens are shared by every instance of the control.
    /// </summary>
    private static readonly IBrush BackgroundBrush = new SolidColorBrush(Color.Parse("#273039"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#F3F5F7"));
    private static readonly IBrush MutedBrush = new SolidColorBrush(Color.Parse("#AAB4BE"));
    private static readonly IPen BorderPen = new Pen(new SolidColorBrush(Color.Parse("#62707B")));
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.Parse("#46535E")));

    /// <summary>
    /// Source of both the probability series and the calibration bins. When it is null, both charts
    /// show their empty message.
    /// </summary>
    public static readonly StyledProperty<ClassificationVisualizationData?> VisualizationDataProperty =
        AvaloniaProperty.Register<PredictionEvaluationChartControl, ClassificationVisualizationData?>(
            nameof(VisualizationData));

    public static readonly StyledProperty<ClassificationConfusionMatrix?> ConfusionMatrixProperty =
        AvaloniaProperty.Register<PredictionEvaluationChartControl, ClassificationConfusionMatrix?>(
            nameof(ConfusionMatrix));

    public static readonly StyledProperty<PredictionEvaluationChartKind> ChartKindProperty =
        AvaloniaProperty.Register<PredictionEvaluationChartControl, PredictionEvaluationChartKind>(
            nameof(ChartKind),
            PredictionEvaluationChartKind.ProbabilityDistribution);

    /// <summary>
    /// Only Cumulative is tested in the drawing code, so the default and every other value plot
    /// density.
    /// </summary>
    public static readonly StyledProperty<ClassificationProbabilityDisplayMode> ProbabilityModeProperty =
        AvaloniaProperty.Register<PredictionEvaluationChartControl, ClassificationProbabilityDisplayMode>(
            nameof(ProbabilityMode),
            default(ClassificationProbabilityDisplayMode));

    /// <summary>
    /// Only RowPercent is tested, so the default and every other value shade cells by raw count.
    /// </summary>
    public static readonly StyledProperty<ClassificationConfusionDisplayMode> ConfusionModeProperty =
        AvaloniaProperty.Register<PredictionEvaluationChartControl, ClassificationConfusionDisplayMode>(
            nameof(ConfusionMode),
            default(ClassificationConfusionDisplayMode));

    /// <summary>
    /// Registering all five properties with AffectsRender invalidates the visual whenever one
    /// changes, so Render runs again. A property left out here would not redraw the chart until
    /// something else invalidated it.
    /// </summary>
    static PredictionEvaluationChartControl() {
        AffectsRender<PredictionEvaluationChartControl>(
            VisualizationDataProperty,
            ConfusionMatrixProperty,
            ChartKindProperty,
            ProbabilityModeProperty,
            ConfusionModeProperty);
    }

    public ClassificationVisualizationData? VisualizationData {
        get => GetValue(VisualizationDataProperty);
        set => SetValue(VisualizationDataProperty, value);
    }

    public ClassificationConfusionMatrix? ConfusionMatrix {
        get => GetValue(ConfusionMatrixProperty);
        set => SetValue(ConfusionMatrixProperty, value);
    }

    public PredictionEvaluationChartKind ChartKind {
        get => GetValue(ChartKindProperty);
        set => SetValue(ChartKindProperty, value);
    }

    public ClassificationProbabilityDisplayMode ProbabilityMode {
        get => GetValue(ProbabilityModeProperty);
        set => SetValue(ProbabilityModeProperty, value);
    }

    public ClassificationConfusionDisplayMode ConfusionMode {
        get => GetValue(ConfusionModeProperty);
        set => SetValue(ConfusionModeProperty, value);
    }

    public override void Render(DrawingContext context) {
        base.Render(context);

        // Drawing coordinates are local to the control, so the rectangle starts at the origin
        // rather than at Bounds' position.
        var bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        context.DrawRectangle(BackgroundBrush, BorderPen, bounds);
        // Below 120 by 100 only the frame is drawn, because the fixed margins used below would
        // leave little or negative room for a plot.
        if (bounds.Width < 120 || bounds.Height < 100) {
            return;
        }

        // A ChartKind value outside these three cases leaves just the background and border.
        switch (ChartKind) {
            case PredictionEvaluationChartKind.ProbabilityDistribution:
                DrawProbabilityDistribution(context, bounds);
                break;
            case PredictionEvaluationChartKind.ConfusionHeatmap:
                DrawConfusionHeatmap(context, bounds);
                break;
            case PredictionEvaluationChartKind.Calibration:
                DrawCalibration(context, bounds);
                break;
        }
    }

    private void DrawProbabilityDistribution(DrawingContext context, Rect bounds) {
        // Series with no rows or no bins are dropped. The empty check below then also guarantees
        // the density Max call has at least one bin.
        var series = (VisualizationData?.ProbabilitySeries ?? [])
            .Where(item => item.RowCount > 0 && item.Bins.Count > 0)
            .ToArray();
        if (series.Length == 0) {
            DrawEmpty(context, bounds, "No labeled score rows are available.");
            return;
        }

        var labels = series.Select(item => item.ActualClass).ToArray();
        var legendHeight = MeasureLegendHeight(labels, bounds);
        // The plot starts at least 34 below the top, or lower if the legend wraps. A two-row
        // legend (34) pushes it to 34 + 18 = 52.
        var top = bounds.Top + Math.Max(34, legendHeight + 18);
        // The margins leave 46 on the left for y labels, 16 on the right and 34 at the bottom for
        // x labels. The height never drops below 40.
        var plot = new Rect(
            bounds.Left + 46,
            top,
            bounds.Width - 62,
            Math.Max(40, bounds.Bottom - 34 - top));
        // Cumulative fractions always end at 1, so their scale is fixed. Density gets 8% headroom
        // but never less than 1: a peak of 2.5 gives 2.7, and a peak of 0.5 gives 1.
        var maximum = ProbabilityMode == ClassificationProbabilityDisplayMode.Cumulative
            ? 1d
            : Math.Max(1, series.SelectMany(item => item.Bins).Max(bin => bin.Density) * 1.08);
        DrawAxes(context, plot, maximum);

        for (var index = 0; index < series.Length; index++) {
            var item = series[index];
            // Colours come from the series index. DrawLegend uses the same index over the same
            // label order, so each swatch matches its curve.
            var pen = new Pen(new SolidColorBrush(ResolveSeriesColor(index)), 2);
            Point? previous = null;
            foreach (var bin in item.Bins) {
                var value = ProbabilityMode == ClassificationProbabilityDisplayMode.Cumulative
                    ? bin.CumulativeFraction
                    : bin.Density;
                // Probability maps linearly onto the plot width. With Probability 0.25 and a
                // 200-wide plot, x is 50 from the left edge. The value is scaled against maximum
                // for height.
                var point = new Point(
                    plot.Left + bin.Probability * plot.Width,
                    plot.Bottom - value / maximum * plot.Height);
                // The first bin only sets the starting point, so a series with a single bin draws
                // nothing.
                if (previous.HasValue) {
                    context.DrawLine(pen, previous.Value, point);
                }

                previous = point;
            }
        }

        var yLabel = ProbabilityMode == ClassificationProbabilityDisplayMode.Cumulative
            ? "Cumulative fraction"
            : "Density";
        DrawText(context, yLabel, new Point(bounds.Left + 7, bounds.Top + 8), MutedBrush, 9);
        DrawText(
            context,
            "Probability assigned to actual class",
            new Point(plot.Center.X, bounds.Bottom - 15),
            MutedBrush,
            9,
            centered: true);
        DrawLegend(context, labels, bounds);
    }

    private void DrawConfusionHeatmap(DrawingContext context, Rect bounds) {
        // Blank labels are skipped and duplicates are removed with ordinal comparison, so the grid
        // is square over unique labels.
        var labels = (ConfusionMatrix?.ClassLabels ?? [])
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (labels.Length == 0) {
            DrawEmpty(context, bounds, "No confusion matrix is available.");
            return;
        }

        // Space is reserved for row labels (72 on the left) and the headers. Cells are square, so
        // the tighter axis wins: 400x300 bounds with 4 labels gives min(296/4, 224/4) = 56.
        var availableWidth = Math.Max(30, bounds.Width - 104);
        var availableHeight = Math.Max(30, bounds.Height - 76);
        var cellSize = Math.Min(availableWidth / labels.Length, availableHeight / labels.Length);
        var plot = new Rect(
            bounds.Left + 72,
            bounds.Top + 42,
            cellSize * labels.Length,
            cellSize * labels.Length);
        // The largest cell count over the whole grid scales Counts mode. The floor of 1 avoids
        // division by zero when every count is 0.
        var maximum = Math.Max(
            1,
            labels.SelectMany(actual => labels.Select(predicted => ConfusionMatrix?.GetCount(actual, predicted) ?? 0)).Max());

        for (var row = 0; row < labels.Length; row++) {
            // Axis labels shrink with the cells: 11 characters at 48 and above, 6 at 30 and above,
            // otherwise 2.
            var labelLength = cellSize >= 48 ? 11 : cellSize >= 30 ? 6 : 2;
            var axisFontSize = cellSize >= 30 ? 9d : 7d;
            var rowTotal = labels.Sum(predicted => ConfusionMatrix?.GetCount(labels[row], predicted) ?? 0);

            for (var column = 0; column < labels.Length; column++) {
                var count = ConfusionMatrix?.GetCount(labels[row], labels[column]) ?? 0;
                // RowPercent shades each cell by its share of its actual-class row, and Counts
                // shades it relative to the largest cell. A row with no rows counted gets the base
                // colour and "-" instead of NaN.
                var value = ConfusionMode == ClassificationConfusionDisplayMode.RowPercent
                    ? rowTotal == 0 ? 0 : count / (double)rowTotal
                    : count / (double)maximum;
                var start = Color.Parse("#303942");
                // Diagonal cells (actual equals predicted) blend toward a different end colour
                // than the off-diagonal error cells.
                var end = row == column ? Color.Parse("#2FAF94") : Color.Parse("#D85F5A");
                var cell = new Rect(
                    plot.Left + column * cellSize,
                    plot.Top + row * cellSize,
                    cellSize,
                    cellSize);
                // The clamp keeps the blend fraction inside 0..1 before interpolating.
                context.DrawRectangle(new SolidColorBrush(Interpolate(start, end, Math.Clamp(value, 0, 1))), GridPen, cell);

                // Cell text is only drawn when a cell is at least 25 wide. The font grows from 8
                // to 10 at 40.
                if (cellSize >= 25) {
                    var text = ConfusionMode == ClassificationConfusionDisplayMode.RowPercent
                        ? rowTotal == 0 ? "-" : (count / (double)rowTotal).ToString("P0", CultureInfo.CurrentCulture)
                        : count.ToString("N0", CultureInfo.CurrentCulture);
                    DrawText(
                        context,
                        text,
                        cell.Center,
                        TextBrush,
                        cellSize >= 40 ? 10 : 8,
                        centered: true);
                }
            }

            // Each label is drawn twice per iteration: right-aligned left of the row, and centred
            // above the matching column. This works because the grid is square and the same order
            // is used on both axes.
            DrawText(
                context,
                Trim(labels[row], labelLength),
                new Point(plot.Left - 7, plot.Top + (row + 0.5) * cellSize),
                TextBrush,
                axisFontSize,
                centered: true,
                alignRight: true);
            DrawText(
                context,
                Trim(labels[row], labelLength),
                new Point(plot.Left + (row + 0.5) * cellSize, plot.Top - 14),
                TextBrush,
                axisFontSize,
                centered: true);
        }

        DrawText(context, "Predicted class", new Point(plot.Center.X, bounds.Top + 8), MutedBrush, 9, centered: true);
        DrawText(context, "Actual", new Point(bounds.Left + 8, plot.Top - 18), MutedBrush, 9);
    }

    private void DrawCalibration(DrawingContext context, Rect bounds) {
        var bins = (VisualizationData?.CalibrationBins ?? []).ToArray();
        // All returns true for an empty array, so having no bins also shows the message. This
        // keeps the Max calls below from running on an empty sequence.
        if (bins.All(bin => bin.Count == 0)) {
            DrawEmpty(context, bounds, "No labeled score rows are available.");
            return;
        }

        const double gap = 28;
        // The calibration plot takes 68% of the width left after margins and the gap, with a floor
        // of 90. A width of 500 gives (500 - 82 - 28) * 0.68 = 265.2.
        var plotWidth = Math.Max(90, (bounds.Width - 82 - gap) * 0.68);
        var plot = new Rect(bounds.Left + 42, bounds.Top + 34, plotWidth, bounds.Height - 68);
        // The histogram fills the rest to the right, at least 50 wide and as tall as the plot.
        var histogramArea = new Rect(plot.Right + gap, plot.Top, Math.Max(50, bounds.Right - plot.Right - gap - 16), plot.Height);
        DrawAxes(context, plot, 1);
        // The histogram axes use the same scale as histogramMaximum below, so its grid lines up
        // with the bars. The y labels are hidden.
        DrawAxes(
            context,
            histogramArea,
            Math.Max(0.01, bins.Max(bin => bin.RowFraction) * 1.08),
            showYLabels: false);

        var diagonalPen = new Pen(new SolidColorBrush(Color.Parse("#788691")), 1);
        // The diagonal marks where observed accuracy equals mean confidence.
        context.DrawLine(diagonalPen, new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Top));

        var calibrationPen = new Pen(new SolidColorBrush(Color.Parse("#62C7B4")), 2);
        Point? previous = null;
        // Empty bins are skipped, so the line joins consecutive non-empty bins directly. Each
        // point also gets a dot, so a single bin still shows.
        foreach (var bin in bins.Where(bin => bin.Count > 0)) {
            var point = new Point(
                plot.Left + bin.MeanConfidence * plot.Width,
                plot.Bottom - bin.ObservedAccuracy * plot.Height);
            if (previous.HasValue) {
                context.DrawLine(calibrationPen, previous.Value, point);
            }

            context.DrawEllipse(new SolidColorBrush(Color.Parse("#62C7B4")), null, point, 3.2, 3.2);
            previous = point;
        }

        var histogramMaximum = Math.Max(0.01, bins.Max(bin => bin.RowFraction) * 1.08);
        // Every bin, empty or not, gets an equal slot. Bars are inset by 1 on each side and are at
        // least 1 wide.
        var barWidth = histogramArea.Width / bins.Length;
        for (var index = 0; index < bins.Length; index++) {
            var bin = bins[index];
            var height = bin.RowFraction / histogramMaximum * histogramArea.Height;
            var rect = new Rect(
                histogramArea.Left + index * barWidth + 1,
                histogramArea.Bottom - height,
                Math.Max(1, barWidth - 2),
                height);
            context.DrawRectangle(new SolidColorBrush(Color.Parse("#64A7FF")), null, rect);
        }

        DrawText(context, "Observed accuracy", new Point(bounds.Left + 6, bounds.Top + 8), MutedBrush, 9);
        DrawText(
            context,
            "Confidence",
            new Point(plot.Center.X, bounds.Bottom - 15),
            MutedBrush,
            9,
            centered: true);
        DrawText(
            context,
            "Confidence histogram",
            new Point(histogramArea.Center.X, bounds.Top + 12),
            MutedBrush,
            9,
            centered: true);
    }

    /// <summary>
    /// Draws a frame with three interior grid lines each way, at quarters. X labels always read 0
    /// to 1. Y labels scale maximumY, so 2.7 gives 0, 0.68, 1.35, 2.03 and 2.7 (rounded by the
    /// "0.##" format).
    /// </summary>
    private static void DrawAxes(
        DrawingContext context,
        Rect plot,
        double maximumY,
        bool showYLabels = true) {
        context.DrawRectangle(null, BorderPen, plot);
        for (var index = 1; index < 4; index++) {
            var x = plot.Left + plot.Width * index / 4;
            var y = plot.Top + plot.Height * index / 4;
            context.DrawLine(GridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            context.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
        }

        for (var index = 0; index <= 4; index++) {
            var xValue = index / 4d;
            DrawText(
                context,
                xValue.ToString("0.##", CultureInfo.CurrentCulture),
                new Point(plot.Left + plot.Width * xValue, plot.Bottom + 10),
                MutedBrush,
                8,
                centered: true);
            if (showYLabels) {
                DrawText(
                    context,
                    (maximumY * xValue).ToString("0.##", CultureInfo.CurrentCulture),
                    new Point(plot.Left - 6, plot.Bottom - plot.Height * xValue),
                    MutedBrush,
                    8,
                    centered: true,
                    alignRight: true);
            }
        }
    }

    /// <summary>
    /// Lays items left to right from the top-left corner. It moves down 17 when an item would pass
    /// 10 from the right edge, except for the first item on a row. Each item advances by text width
    /// + 17 + 6.
    /// </summary>
    private static void DrawLegend(
        DrawingContext context,
        IReadOnlyList<string> labels,
        Rect bounds) {
        var x = bounds.Left + 10;
        var y = bounds.Top + 10;
        for (var index = 0; index < labels.Count; index++) {
            var text = Trim(labels[index], 13);
            var itemWidth = MeasureText(text, 9).Width + 17;
            if (x > bounds.Left + 10 && x + itemWidth > bounds.Right - 10) {
                x = bounds.Left + 10;
                y += 17;
            }

            context.DrawRectangle(new SolidColorBrush(ResolveSeriesColor(index)), null, new Rect(x, y + 2, 8, 8));
            DrawText(context, text, new Point(x + 12, y - 1), TextBrush, 9);
            x += itemWidth + 6;
        }
    }

    /// <summary>
    /// Repeats DrawLegend's wrapping using the same combined advance of 23, so the reserved height
    /// matches the rows actually drawn. The two must change together.
    /// </summary>
    private static double MeasureLegendHeight(IReadOnlyList<string> labels, Rect bounds) {
        var x = bounds.Left + 10;
        var rows = labels.Count == 0 ? 0 : 1;
        for (var index = 0; index < labels.Count; index++) {
            var itemWidth = MeasureText(Trim(labels[index], 13), 9).Width + 23;
            if (x > bounds.Left + 10 && x + itemWidth > bounds.Right - 10) {
                rows++;
                x = bounds.Left + 10;
            }

            x += itemWidth;
        }

        return rows * 17d;
    }

    /// <summary>
    /// The palette is indexed by series position, shared by the curves and the legend swatches.
    /// </summary>
    private static Color ResolveSeriesColor(int seriesIndex) => Color.Parse(
        ClassificationChartPalette.GetHexColor(seriesIndex));

    private static void DrawEmpty(DrawingContext context, Rect bounds, string message) {
        DrawText(context, message, bounds.Center, MutedBrush, 11, centered: true);
    }

    /// <summary>
    /// Blends each channel linearly and forces full opacity. Blending channel 0 toward 200 at 0.5
    /// gives 100.
    /// </summary>
    private static Color Interpolate(Color start, Color end, double fraction) {
        static byte Blend(byte left, byte right, double amount) =>
            (byte)Math.Round(left + (right - left) * amount);

        return Color.FromArgb(255, Blend(start.R, end.R, fraction), Blend(start.G, end.G, fraction), Blend(start.B, end.B, fraction));
    }

    /// <summary>
    /// Cuts to maximumLength - 3 characters plus "...": "Versicolor" with 6 gives "Ver...". With 2,
    /// Math.Max keeps one character, giving "V...".
    /// </summary>
    private static string Trim(string value, int maximumLength) =>
        value.Length <= maximumLength ? value : value[..Math.Max(1, maximumLength - 3)] + "...";

    /// <summary>
    /// Measures through CreateText so measured widths match the text DrawText renders.
    /// </summary>
    private static Size MeasureText(string value, double size) {
        var text = CreateText(value, TextBrush, size);
        return new Size(text.Width, text.Height);
    }

    private static FormattedText CreateText(string value, IBrush brush, double size) => new(
        value,
        CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface("Inter"),
        size,
        brush);

    /// <summary>
    /// alignRight takes precedence over centered for x, putting the text's right edge at the point.
    /// centered alone centres it horizontally. Vertical centring depends on centered only, so
    /// alignRight with centered gives right-aligned, vertically centred text.
    /// </summary>
    private static void DrawText(
        DrawingContext context,
        string value,
        Point point,
        IBrush brush,
        double size,
        bool centered = false,
        bool alignRight = false) {
        var text = CreateText(value, brush, size);
        var x = alignRight
            ? point.X - text.Width
            : centered ? point.X - text.Width / 2 : point.X;
        var y = centered ? point.Y - text.Height / 2 : point.Y;
        context.DrawText(text, new Point(x, y));
    }
}
