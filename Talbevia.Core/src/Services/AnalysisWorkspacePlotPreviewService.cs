/*
 * Builds preview plot data for a table and a plot configuration before anything is drawn. Create
 * asks the facet layout service for panels and row groupings, then checks the chosen columns and
 * turns each panel's series rows into points using the builder that matches the plot type. Axis
 * ranges are then computed over the points of every panel. Warnings from the layout, the column
 * checks and the builders go into one shared list, and repeated texts are dropped at the end.
 */
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Produces deterministic analysis-workspace preview coordinates. The service applies a PlotFacetLayout page,
/// maps each visible panel, and resolves shared/panel ranges before any drawing starts.
/// </summary>
public sealed class AnalysisWorkspacePlotPreviewService
{
    /// <summary>
    /// Supplied by a constructor and used only by Create to split rows into panels and series.
    /// </summary>
    private readonly PlotFacetLayoutService _facetLayoutService;

    /// <summary>
    /// Uses a newly created layout service when none is supplied.
    /// </summary>
    public AnalysisWorkspacePlotPreviewService() : this(new PlotFacetLayoutService())
    {
    }

    public AnalysisWorkspacePlotPreviewService(PlotFacetLayoutService facetLayoutService)
    {
        _facetLayoutService = facetLayoutService ?? throw new ArgumentNullException(nameof(facetLayoutService));
    }

    public AnalysisWorkspacePlotPreview Create(
        AnalysisTable table,
        PlotConfiguration configuration,
        PlotFacetPageRequest? pageRequest = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentNullException.ThrowIfNull(configuration);

        PlotFacetLayout layout = _facetLayoutService.Create(table, configuration, pageRequest);
        // A new list built from the layout's warnings, so later additions never alter
        // layout.Warnings.
        List<string> warnings = [.. layout.Warnings];
        ValidateColumns(table, configuration, warnings);

        // Every panel is built, including panels not on the current page, so the axis ranges below
        // also cover points from hidden panels.
        AnalysisWorkspacePlotPanel[] allPanels = layout.Panels
            .Select(panel => BuildPanel(table, configuration, layout, panel, warnings))
            .ToArray();

        // Visible panels are matched by label ignoring case, so two panels whose labels differ
        // only in case are both kept if either is visible.
        HashSet<string> visibleLabels = layout.VisiblePanels.Select(panel => panel.Label).ToHashSet(StringComparer.OrdinalIgnoreCase);
        AnalysisWorkspacePlotPanel[] visiblePanels = allPanels.Where(panel => visibleLabels.Contains(panel.Label)).ToArray();
        AnalysisWorkspacePlotPoint[] allPoints = allPanels
            .SelectMany(panel => panel.Series)
            .SelectMany(series => series.Points)
            .ToArray();

        // When UseSharedPanelAxes is false, both ranges are null. The ordinal Distinct keeps one
        // copy of a warning that was added once per series, such as the histogram bin-count
        // warning.
        return new AnalysisWorkspacePlotPreview
        {
            PlotId = configuration.Id,
            PlotType = configuration.PlotType,
            Layout = layout,
            Panels = allPanels,
            VisiblePanels = visiblePanels,
            XAxisRange = ResolvePreviewRange(allPoints.Select(point => point.X), configuration.UseSharedPanelAxes),
            YAxisRange = ResolvePreviewRange(allPoints.Select(point => point.Y), configuration.UseSharedPanelAxes),
            Warnings = warnings.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    private static AnalysisWorkspacePlotPanel BuildPanel(
        AnalysisTable table,
        PlotConfiguration configuration,
        PlotFacetLayout layout,
        PlotPanelSelection panel,
        ICollection<string> warnings)
    {
        // Each series' rows go to the builder chosen by PlotType. Any other plot type gets an
        // empty point list.
        AnalysisWorkspacePlotSeries[] series = panel.Series
            .Select(item => new AnalysisWorkspacePlotSeries
            {
                Label = item.Label,
                Points = configuration.PlotType switch
                {
                    PlotType.Scatter => BuildScatter(table, configuration, item.RowIndices),
                    PlotType.Bar => BuildBars(table, configuration, item.RowIndices),
                    PlotType.CumulativeProbability => BuildCumulativeProbability(table, configuration, item.RowIndices),
                    PlotType.Histogram => BuildHistogram(table, configuration, layout, item.RowIndices, warnings),
                    _ => []
                }
            })
            .ToArray();

        // Warns only when the panel has rows yet no series produced a point. An empty panel, or
        // one with no series but some rows, is handled by the same test, since All is true for an
        // empty array.
        if (series.All(item => item.Points.Count == 0) && panel.RowIndices.Count > 0)
        {
            warnings.Add($"Panel '{panel.Label}' has no renderable numeric values for the selected plot columns.");
        }

        return new AnalysisWorkspacePlotPanel { Label = panel.Label, Series = series };
    }

    private static IReadOnlyList<AnalysisWorkspacePlotPoint> BuildScatter(
        AnalysisTable table,
        PlotConfiguration configuration,
        IReadOnlyList<int> rowIndices)
    {
        // Scatter needs both columns. A row is dropped when either value cannot be read or is not
        // finite.
        if (string.IsNullOrWhiteSpace(configuration.XColumn) || string.IsNullOrWhiteSpace(configuration.YColumn))
        {
            return Array.Empty<AnalysisWorkspacePlotPoint>();
        }

        return rowIndices
            .Select(rowIndex => TryReadPair(table, rowIndex, configuration.XColumn!, configuration.YColumn!, out double x, out double y)
                ? new AnalysisWorkspacePlotPoint { X = x, Y = y }
                : null)
            .Where(point => point is not null)
            .Cast<AnalysisWorkspacePlotPoint>()
            .ToArray();
    }

    private static IReadOnlyList<AnalysisWorkspacePlotPoint> BuildCumulativeProbability(
        AnalysisTable table,
        PlotConfiguration configuration,
        IReadOnlyList<int> rowIndices)
    {
        // This is an empirical cumulative curve: values 3, 1, 2 become (1, 1/3), (2, 2/3), (3, 1).
        // With no readable values, no points are made, so nothing is divided by zero.
        double[] values = ReadNumericValues(table, configuration.XColumn, rowIndices).OrderBy(value => value).ToArray();
        return values.Select((value, index) => new AnalysisWorkspacePlotPoint
        {
            X = value,
            Y = (index + 1d) / values.Length
        }).ToArray();
    }

    private static IReadOnlyList<AnalysisWorkspacePlotPoint> BuildBars(
        AnalysisTable table,
        PlotConfiguration configuration,
        IReadOnlyList<int> rowIndices)
    {
        // A missing or unknown X column yields no bars. The per-panel check then warns if the
        // panel has rows.
        if (string.IsNullOrWhiteSpace(configuration.XColumn) || !table.TryGetColumnIndex(configuration.XColumn, out _))
        {
            return Array.Empty<AnalysisWorkspacePlotPoint>();
        }

        // Categories are trimmed strings compared without case, with blank or unreadable cells
        // grouped as "(missing)". They are sorted by key, so X is the category's position.
        IGrouping<string, int>[] categories = rowIndices
            .GroupBy(rowIndex => table.TryGetString(rowIndex, configuration.XColumn, out string? value)
                ? string.IsNullOrWhiteSpace(value) ? "(missing)" : value.Trim()
                : "(missing)", StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        List<AnalysisWorkspacePlotPoint> points = new(categories.Length);
        for (int index = 0; index < categories.Length; index++)
        {
            int[] categoryRows = categories[index].ToArray();
            double[] values = string.IsNullOrWhiteSpace(configuration.YColumn)
                ? Array.Empty<double>()
                : ReadNumericValues(table, configuration.YColumn, categoryRows).ToArray();
            // Without a Y column, each bar is its row count. With one, it is the mean of the
            // finite Y values. Categories without such values are skipped but keep their index, so
            // with categories a, B, c and no values in B, points sit at X 0 and 2.
            if (string.IsNullOrWhiteSpace(configuration.YColumn) || values.Length > 0)
            {
                points.Add(new AnalysisWorkspacePlotPoint
                {
                    X = index,
                    Y = string.IsNullOrWhiteSpace(configuration.YColumn) ? categoryRows.Length : values.Average(),
                    Category = categories[index].Key,
                    SampleCount = string.IsNullOrWhiteSpace(configuration.YColumn) ? categoryRows.Length : values.Length
                });
            }
        }

        return points;
    }

    private static IReadOnlyList<AnalysisWorkspacePlotPoint> BuildHistogram(
        AnalysisTable table,
        PlotConfiguration configuration,
        PlotFacetLayout layout,
        IReadOnlyList<int> rowIndices,
        ICollection<string> warnings)
    {
        double[] values = ReadNumericValues(table, configuration.XColumn, rowIndices).ToArray();
        if (values.Length == 0)
        {
            return Array.Empty<AnalysisWorkspacePlotPoint>();
        }

        // A bin count of zero or less falls back to 30 and adds a warning.
        int binCount = configuration.HistogramBinCount > 0
            ? configuration.HistogramBinCount
            : 30;
        if (configuration.HistogramBinCount <= 0)
        {
            warnings.Add($"HistogramBinCount must be positive; using {30}.");
        }

        // The layout's shared X range is used when shared axes are on, so bins line up across
        // panels. Otherwise each series spans its own minimum and maximum.
        double minimum = layout.UseSharedAxes && layout.XAxisRange is not null ? layout.XAxisRange.Minimum : values.Min();
        double maximum = layout.UseSharedAxes && layout.XAxisRange is not null ? layout.XAxisRange.Maximum : values.Max();
        // A zero-width range cannot be divided into bins, so one point counts every value.
        if (minimum == maximum)
        {
            return [new AnalysisWorkspacePlotPoint { X = minimum, Y = values.Length, Category = minimum.ToString("G6"), SampleCount = values.Length }];
        }

        double width = (maximum - minimum) / binCount;
        int[] counts = new int[binCount];
        foreach (double value in values)
        {
            // With minimum 0, maximum 10 and 5 bins, the width is 2, so 3 goes to bin 1 and 10
            // goes to the last bin. A value below the minimum gives a negative index and is not
            // counted.
            int bin = value >= maximum ? binCount - 1 : (int)((value - minimum) / width);
            if (bin >= 0 && bin < binCount) counts[bin]++;
        }

        return Enumerable.Range(0, binCount).Select(index =>
        {
            double lower = minimum + (index * width);
            // The last bin ends exactly at maximum rather than at a summed width. Bin 1 in the
            // example above is centred at X 3 and labelled "2–4".
            double upper = index == binCount - 1 ? maximum : lower + width;
            return new AnalysisWorkspacePlotPoint
            {
                X = lower + ((upper - lower) / 2d),
                Y = counts[index],
                Category = $"{lower:G6}–{upper:G6}",
                SampleCount = counts[index]
            };
        }).ToArray();
    }

    private static IEnumerable<double> ReadNumericValues(AnalysisTable table, string? column, IEnumerable<int> rowIndices)
    {
        // This is lazy: a blank column yields nothing, and rows whose value cannot be read or is
        // not finite are skipped.
        if (string.IsNullOrWhiteSpace(column)) yield break;
        foreach (int rowIndex in rowIndices)
        {
            if (table.TryGetDouble(rowIndex, column, out double value) && double.IsFinite(value))
            {
                yield return value;
            }
        }
    }

    private static bool TryReadPair(AnalysisTable table, int rowIndex, string xColumn, string yColumn, out double x, out double y)
    {
        // y is set first because the short-circuit can skip the second read, and an out parameter
        // must be assigned on every path.
        y = 0;
        return table.TryGetDouble(rowIndex, xColumn, out x)
            && table.TryGetDouble(rowIndex, yColumn, out y)
            && double.IsFinite(x)
            && double.IsFinite(y);
    }

    private static void ValidateColumns(AnalysisTable table, PlotConfiguration configuration, ICollection<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(configuration.XColumn))
        {
            warnings.Add("Select an X column to render this plot.");
        }
        else if (!table.TryGetColumnIndex(configuration.XColumn, out _))
        {
            warnings.Add($"X column '{configuration.XColumn}' was not found.");
        }

        // For a scatter plot with no Y column, this returns early with one warning, since there is
        // no Y name to look up.
        if (configuration.PlotType == PlotType.Scatter && string.IsNullOrWhiteSpace(configuration.YColumn))
        {
            warnings.Add("Select a Y column to render a scatter plot.");
            return;
        }

        // An optional Y column is checked only when one is named.
        if (!string.IsNullOrWhiteSpace(configuration.YColumn) && !table.TryGetColumnIndex(configuration.YColumn, out _))
        {
            warnings.Add($"Y column '{configuration.YColumn}' was not found.");
        }
    }

    private static PlotAxisRange? ResolvePreviewRange(IEnumerable<double> values, bool enabled)
    {
        if (!enabled)
        {
            return null;
        }

        // Returns null when disabled or when no finite value remains; otherwise the range spans
        // the smallest to the largest value.
        double[] finiteValues = values.Where(double.IsFinite).ToArray();
        return finiteValues.Length == 0
            ? null
            : new PlotAxisRange { Minimum = finiteValues.Min(), Maximum = finiteValues.Max() };
    }
}
