/*
 * Rebuilds the faceted plot collections bound by the main window: health-gate and population
 * scatter plots, population fraction bars, and density distribution and density bar plots. Each
 * rebuild first builds a projection table that holds only the columns the plot configuration
 * needs. It then asks the facet layout service to split that table's rows into panels, series and
 * pages, maps the rows back to source data to build points or bars, and replaces the bound
 * collections. The scatter and population-fraction rebuilds read _lastProfile and
 * _lastSampleTable. Each rebuild that gets a layout ends by writing page and warning status to its
 * settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds scatter facets for one health-gate step from the given source rows. Each point is
    /// read from the step's numeric X and Y columns and labelled with well, field of view and image
    /// reference.
    /// </summary>
    private void RebuildHealthGateScatterFacets(
        IReadOnlyList<int> sourceRowIndices,
        HealthGateStepViewModel step)
    {
        // Without a profile or sample table, only the facet list is emptied; the step's exported
        // plot points keep their previous contents.
        if (_lastProfile is null || _lastSampleTable is null)
        {
            ReplaceCollection(HealthGateScatterFacets, Array.Empty<ScatterPlotFacetViewModel>(), true);
            return;
        }

        var table = _lastSampleTable;
        var mapping = _lastProfile.InferredMapping;
        var featureColumns = GetResolvedPreviewFeatureColumns(table, mapping);
        var imageReferenceColumn = ResolveImageReferenceColumn(table.Columns, mapping.ImageColumn);
        // Both axes must be numeric columns of the sample table. If either is not, the facets and
        // the exported points are both cleared.
        if (!table.TryGetNumericColumn(step.XColumn, out var xColumn)
            || !table.TryGetNumericColumn(step.YColumn, out var yColumn))
        {
            ReplaceCollection(HealthGateScatterFacets, Array.Empty<ScatterPlotFacetViewModel>(), true);
            ReplaceCollection(HealthGateStepPlotPoints, Array.Empty<ScatterPlotPoint>(), true);
            return;
        }
        // The value and validity arrays are captured once so the per-row factory below only
        // indexes arrays.
        var xValues = xColumn.Values;
        var xIsValid = xColumn.IsValid;
        var yValues = yColumn.Values;
        var yIsValid = yColumn.IsValid;
        BuildScatterFacets(
            table,
            sourceRowIndices,
            HealthGateScatterPlotSettings,
            HealthGateScatterFacets,
            HealthGateScatterLegend,
            step.XColumn,
            step.YColumn,
            rowIndex =>
            {
                // A row with an invalid value on either axis yields null, and BuildScatterFacets
                // drops it from every panel and from the export list.
                if (!xIsValid[rowIndex] || !yIsValid[rowIndex])
                {
                    return null;
                }

                var xValue = xValues[rowIndex];
                var yValue = yValues[rowIndex];
                var wellLabel = featureColumns.ReadWell(rowIndex);
                var fovLabel = featureColumns.ReadFov(rowIndex);
                var imageReference = TryReadImageReference(table, rowIndex, imageReferenceColumn);
                // The highlight flag is always false here, and no colour is passed.
                // BuildScatterFacets is called without preservePointColors, so it sets each
                // point's colour from its series.
                return new ScatterPlotPoint(xValue, yValue, false, imageReference, wellLabel, fovLabel, BuildScatterPointLabel(wellLabel, fovLabel, imageReference));
            },
            HealthGateStepPlotPoints);
    }

    /// <summary>
    /// Builds population scatter facets over every row of the sample table. Each point gets
    /// coordinates from the selected gate, a population label from getAssignment, and a colour from
    /// populationColors.
    /// </summary>
    private void RebuildPopulationScatterFacets(
        PopulationGateViewModel gate,
        CompiledPopulationGate? selectedGate,
        IReadOnlyDictionary<string, Color> populationColors,
        Func<int, PopulationPreviewAssignment> getAssignment)
    {
        if (_lastProfile is null || _lastSampleTable is null)
        {
            ReplaceCollection(PopulationScatterFacets, Array.Empty<ScatterPlotFacetViewModel>(), true);
            return;
        }

        var table = _lastSampleTable;
        var mapping = _lastProfile.InferredMapping;
        var featureColumns = GetResolvedPreviewFeatureColumns(table, mapping);
        var imageReferenceColumn = ResolveImageReferenceColumn(table.Columns, mapping.ImageColumn);
        // A null row list makes the projection cover all rows of the sample table.
        BuildScatterFacets(
            table,
            null,
            PopulationScatterPlotSettings,
            PopulationScatterFacets,
            PopulationScatterSharedLegend,
            gate.XColumn,
            gate.YColumn,
            rowIndex =>
            {
                // Coordinates come from TryGetPopulationGateValues for the selected gate; a false
                // result removes the row from the plot.
                if (!TryGetPopulationGateValues(rowIndex, selectedGate, out var xValue, out var yValue))
                {
                    return null;
                }

                var assignment = getAssignment(rowIndex);
                // A label missing from populationColors gets a palette colour picked by its hash
                // code. String hash codes in .NET are randomized per process, so this fallback
                // colour is stable only within one run.
                var color = populationColors.TryGetValue(assignment.Label, out var populationColor)
                    ? populationColor
                    : PopulationPalette(assignment.Label.GetHashCode());
                var wellLabel = featureColumns.ReadWell(rowIndex);
                var fovLabel = featureColumns.ReadFov(rowIndex);
                var imageReference = TryReadImageReference(table, rowIndex, imageReferenceColumn);
                // A point is highlighted only when its assignment matches a gate and its label
                // equals this gate's name, ignoring case.
                return new ScatterPlotPoint(
                    xValue,
                    yValue,
                    assignment.IsGateMatch && string.Equals(assignment.Label, gate.Name, StringComparison.OrdinalIgnoreCase),
                    imageReference,
                    wellLabel,
                    fovLabel,
                    FirstNonBlank(assignment.Label, BuildScatterPointLabel(wellLabel, fovLabel, imageReference)),
                    ToHex(color));
            },
            PopulationPlotPoints,
            preservePointColors: string.IsNullOrWhiteSpace(PopulationScatterPlotSettings.Configuration.ColorColumn));
    }

    /// <summary>
    /// Builds population fraction bar facets for the visible page and one combined bar set over all
    /// renderable rows. It also builds a legend limited to populations that appear in those bars.
    /// </summary>
    private void RebuildPopulationFractionFacets(
        IReadOnlyDictionary<string, Color> populationColors,
        Func<int, PopulationPreviewAssignment> getAssignment)
    {
        // Only the sample table is required here; the profile is not consulted.
        if (_lastSampleTable is null)
        {
            ReplaceCollection(PopulationFractionFacets, Array.Empty<PopulationBarFacetViewModel>(), true);
            ReplaceCollection(PopulationClassBars, Array.Empty<PopulationClassBarViewModel>(), true);
            return;
        }

        // The settings configuration is converted to a model once and shared by the projection,
        // the layout and both bar builds.
        var configuration = PopulationFractionsPlotSettings.Configuration.ToModel();
        var projection = BuildPlotProjection(_lastSampleTable, null, configuration);
        var layout = _plotFacetLayoutService.Create(
            projection.Table,
            configuration,
            new PlotFacetPageRequest
            {
                PageIndex = PopulationFractionsPlotSettings.PageIndex,
                PanelsPerPage = PopulationFractionsPlotSettings.PanelsPerPage
            });
        // One facet per panel on the current page, each built only from that panel's rows.
        var facets = layout.VisiblePanels
            .Select(panel => new PopulationBarFacetViewModel(
                panel.Label,
                BuildPopulationClassBars(panel.RowIndices, projection, configuration, populationColors, getAssignment)))
            .ToArray();

        ReplaceCollection(PopulationFractionFacets, facets);
        // The combined bars use every renderable row of the layout, not just the visible page.
        ReplaceCollection(
            PopulationClassBars,
            BuildPopulationClassBars(layout.RenderableRowIndices, projection, configuration, populationColors, getAssignment));
        // The combined bars are copied to an array so the legend filter below does not enumerate
        // the bound collection for every colour.
        var allBars = PopulationClassBars.ToArray();

        // Legend entries are sorted by name ignoring case and kept only if some segment of some
        // bar has the same name; counts are passed as zero because the legend only shows names and
        // colours.
        ReplaceCollection(
            PopulationLegend,
            populationColors
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Where(item => allBars.Any(bar => bar.Segments.Any(segment =>
                    string.Equals(segment.Name, item.Key, StringComparison.OrdinalIgnoreCase))))
                .Select(item => new PopulationSegmentViewModel(item.Key, 0, 0, item.Value)));
        ApplyLayoutStatus(PopulationFractionsPlotSettings, layout);
    }

    /// <summary>
    /// Rebuilds both density plots from the same preview cells. The distribution plot uses only the
    /// per-cell counts, while the bar plot also uses the accumulated counts and the min/max bounds.
    /// </summary>
    private void RebuildDensityPlotFacets(
        IReadOnlyList<DensityPreviewCell> previewCells,
        IReadOnlyDictionary<string, DensityAccumulator> counts,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByPlateWell,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByWell,
        int? minimum,
        int? maximum)
    {
        // Remembers the cell list these density facets were built from.
        _densityPlotSourceCells = previewCells;
        RebuildDensityDistributionFacets(previewCells, metadataByPlateWell, metadataByWell);
        RebuildDensityBarFacets(previewCells, counts, metadataByPlateWell, metadataByWell, minimum, maximum);
    }

    private void RebuildDensityDistributionFacets(
        IReadOnlyList<DensityPreviewCell> previewCells,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByPlateWell,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByWell)
    {
        // The projection rows are in preview-cell order, so a layout row index can index
        // previewCells directly.
        var projection = BuildDensityPlotProjection(
            previewCells,
            DensityDistributionPlotSettings.Configuration.ToModel(),
            metadataByPlateWell,
            metadataByWell);
        var layout = _plotFacetLayoutService.Create(
            projection.Table,
            DensityDistributionPlotSettings.Configuration.ToModel(),
            new PlotFacetPageRequest
            {
                PageIndex = DensityDistributionPlotSettings.PageIndex,
                PanelsPerPage = DensityDistributionPlotSettings.PanelsPerPage
            });
        var colors = BuildSeriesColors(layout.SeriesLabels);
        // The flat value list spans every panel of the layout, not only the panels on the current
        // page.
        var values = layout.Panels
            .SelectMany(panel => panel.RowIndices)
            .Select(index => previewCells[index].CellCount)
            .Select(value => (double)value)
            .ToArray();
        ReplaceCollection(DensityDistributionPlotValues, values);

        // Each visible panel carries all of its cell counts. It also carries one series per colour
        // group, skipping the layout's all-data series; a series with no assigned colour falls
        // back to the first palette colour.
        var panels = layout.VisiblePanels
            .Select(panel => new DistributionPlotFacetViewModel(
                panel.Label,
                panel.RowIndices.Select(index => (double)previewCells[index].CellCount).ToArray(),
                panel.Series
                    .Where(series => !string.Equals(series.Label, PlotFacetLayoutService.AllDataLabel, StringComparison.OrdinalIgnoreCase))
                    .Select(series => new DensityDistributionSeriesViewModel(
                        series.Label,
                        series.RowIndices.Select(index => (double)previewCells[index].CellCount).ToArray(),
                        colors.TryGetValue(series.Label, out var color) ? color : GroupPalette[0]))
                    .ToArray(),
                layout.XAxisRange?.Minimum,
                layout.XAxisRange?.Maximum))
            .ToArray();
        // The legend lists every series label the layout produced, using the same colour lookup
        // and fallback as the facet series.
        ReplaceCollection(DensityDistributionFacets, panels);
        ReplaceCollection(
            DensityDistributionLegend,
            layout.SeriesLabels.Select(label => new PlotLegendItemViewModel(
                label,
                colors.TryGetValue(label, out var color) ? color : GroupPalette[0])));
        ApplyLayoutStatus(DensityDistributionPlotSettings, layout);
    }

    /// <summary>
    /// Builds density bar facets for the visible page, plus one combined bar set from all cells
    /// placed in any panel.
    /// </summary>
    private void RebuildDensityBarFacets(
        IReadOnlyList<DensityPreviewCell> previewCells,
        IReadOnlyDictionary<string, DensityAccumulator> counts,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByPlateWell,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByWell,
        int? minimum,
        int? maximum)
    {
        var projection = BuildDensityPlotProjection(
            previewCells,
            DensityBarsPlotSettings.Configuration.ToModel(),
            metadataByPlateWell,
            metadataByWell);
        var layout = _plotFacetLayoutService.Create(
            projection.Table,
            DensityBarsPlotSettings.Configuration.ToModel(),
            new PlotFacetPageRequest
            {
                PageIndex = DensityBarsPlotSettings.PageIndex,
                PanelsPerPage = DensityBarsPlotSettings.PanelsPerPage
            });

        var panels = layout.VisiblePanels
            .Select(panel =>
            {
                // Panel row indices are projection rows, which match preview-cell indices one to
                // one.
                var panelCells = panel.RowIndices.Select(index => previewCells[index]).ToArray();
                var panelBars = BuildDensityGroupBars(panelCells, counts, metadataByPlateWell, metadataByWell, minimum, maximum);
                return new DensityBarFacetViewModel(
                    panel.Label,
                    panelBars);
            })
            .ToArray();

        ReplaceCollection(DensityBarFacets, panels);
        // Distinct keeps a cell that falls in several panels from being counted more than once in
        // the combined bars.
        var barCells = layout.Panels
            .SelectMany(panel => panel.RowIndices)
            .Distinct()
            .Select(index => previewCells[index])
            .ToArray();
        ReplaceCollection(
            DensityGroupBars,
            BuildDensityGroupBars(barCells, counts, metadataByPlateWell, metadataByWell, minimum, maximum));
        ApplyLayoutStatus(DensityBarsPlotSettings, layout);
    }

    /// <summary>
    /// Builds a string table over the preview cells with one column for each column the plot
    /// configuration names. This lets the generic facet layout group density cells by plate, well,
    /// FOV, cells-per-field or plate-map metadata.
    /// </summary>
    private PlotProjection BuildDensityPlotProjection(
        IReadOnlyList<DensityPreviewCell> previewCells,
        PlotConfiguration configuration,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByPlateWell,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByWell)
    {
        var columns = new List<string>();
        var knownColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Column order is filter columns, then colour, panel, X and Y; AddColumn drops blanks and
        // repeats that differ only in case.
        foreach (var filter in configuration.Subset.Filters)
        {
            AddColumn(filter.Column);
        }

        AddColumn(configuration.ColorColumn);
        AddColumn(configuration.PanelColumn);
        AddColumn(configuration.XColumn);
        AddColumn(configuration.YColumn);

        var metadataColumns = new HashSet<string>(BuildMetadataValueColumnOptions(), StringComparer.OrdinalIgnoreCase);
        // Cells are stored row-major. For example, 3 preview cells and 2 columns give 6 entries,
        // and row 1, column 0 sits at index 1 * 2 + 0 = 2.
        var cells = new string[previewCells.Count * columns.Count];
        for (var rowIndex = 0; rowIndex < previewCells.Count; rowIndex++)
        {
            var cell = previewCells[rowIndex];
            // Metadata is looked up by the cell's plate and well through LookupMetadata.
            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, cell.Plate, cell.Well);
            var offset = rowIndex * columns.Count;
            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                // Column names are matched case-insensitively against fixed aliases for count,
                // plate, well and FOV. Any other name is read from metadata if it is a known
                // metadata column; otherwise the cell is empty.
                cells[offset + columnIndex] = column.ToUpperInvariant() switch
                {
                    "CELLSPERFIELD" => cell.CellCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "TALBEVIA_PLATE" or "PLATE" or "PLATEID" or "PLATE ID" => cell.Plate,
                    "TALBEVIA_WELL" or "WELL" or "WELL LABEL" => cell.Well,
                    "TALBEVIA_FOV" or "FOV" => cell.FieldOfView,
                    _ when metadataColumns.Contains(column) => TryReadMetadataValue(metadata, column),
                    _ => string.Empty
                };
            }
        }

        // A null row map means projection row i is preview cell i.
        return new PlotProjection(AnalysisTable.FromCells(columns, cells, previewCells.Count), null);

        // Adds a column only if it is non-blank and not yet present, ignoring case, so the first
        // spelling seen wins.
        void AddColumn(string? column)
        {
            if (!string.IsNullOrWhiteSpace(column) && knownColumns.Add(column))
            {
                columns.Add(column);
            }
        }
    }

    /// <summary>
    /// Shared scatter builder. It projects the table, lays out panels and pages, creates each row's
    /// point once through pointFactory, and fills the facet, legend and export collections. Export
    /// points cover all panels, while facets cover only the visible page.
    /// </summary>
    private void BuildScatterFacets(
        AnalysisTable sourceTable,
        IReadOnlyList<int>? sourceRowIndices,
        BuiltInPlotSettingsViewModel settings,
        BulkObservableCollection<ScatterPlotFacetViewModel> facetTarget,
        BulkObservableCollection<PlotLegendItemViewModel> legendTarget,
        string xColumn,
        string yColumn,
        Func<int, ScatterPlotPoint?> pointFactory,
        BulkObservableCollection<ScatterPlotPoint> exportTarget,
        bool preservePointColors = false)
    {
        // Blank axis columns clear the facets and the export list but leave the legend unchanged.
        if (string.IsNullOrWhiteSpace(xColumn) || string.IsNullOrWhiteSpace(yColumn))
        {
            ReplaceCollection(facetTarget, Array.Empty<ScatterPlotFacetViewModel>(), true);
            ReplaceCollection(exportTarget, Array.Empty<ScatterPlotPoint>(), true);
            return;
        }

        // The axis columns are written into the settings configuration before converting it, so
        // the projection and the layout both include them.
        settings.Configuration.XColumn = xColumn;
        settings.Configuration.YColumn = yColumn;
        var projection = BuildPlotProjection(sourceTable, sourceRowIndices, settings.Configuration.ToModel());

        var layout = _plotFacetLayoutService.Create(
            projection.Table,
            settings.Configuration.ToModel(),
            new PlotFacetPageRequest { PageIndex = settings.PageIndex, PanelsPerPage = settings.PanelsPerPage });
        // Series colours follow the order of the layout's series labels and cycle through
        // GroupPalette.
        var colors = BuildSeriesColors(layout.SeriesLabels);
        // A row placed in several series keeps the colour of the last series visited.
        var rowColors = BuildRowSeriesColors(layout.Panels, colors);
        // Rows are visited once for export and again for visible panels. The cache holds each
        // row's result, including null, and the separate flag array tells a cached null apart from
        // a row not yet built.
        var pointCache = new ScatterPlotPoint?[projection.Table.RowCount];
        var pointCacheInitialized = new bool[projection.Table.RowCount];
        var exportPoints = new List<ScatterPlotPoint>(layout.RenderableRowIndices.Count);
        foreach (var panel in layout.Panels)
        {
            foreach (var rowIndex in panel.RowIndices)
            {
                var point = GetPoint(rowIndex);
                if (point is not null)
                {
                    exportPoints.Add(point);
                }
            }
        }

        ReplaceCollection(exportTarget, exportPoints);

        ScatterPlotPoint? GetPoint(int rowIndex)
        {
            if (!pointCacheInitialized[rowIndex])
            {
                if (preservePointColors || !rowColors.TryGetValue(rowIndex, out var pointColor))
                {
                    pointColor = GroupPalette[0];
                }

                // The factory is given the source-table row index, not the projection row index.
                var basePoint = pointFactory(projection.GetSourceRowIndex(rowIndex));
                // A record copy is made so the factory's point keeps its own colour, or takes the
                // series colour when colours are not preserved.
                pointCache[rowIndex] = basePoint is null
                    ? null
                    : basePoint with
                    {
                        ColorHex = preservePointColors
                            ? basePoint.ColorHex
                            : ToHex(pointColor)
                    };
                pointCacheInitialized[rowIndex] = true;
            }

            return pointCache[rowIndex];
        }

        var panels = layout.VisiblePanels
            .Select(panel =>
            {
                var panelPoints = new List<ScatterPlotPoint>(panel.RowIndices.Count);
                foreach (var rowIndex in panel.RowIndices)
                {
                    var point = GetPoint(rowIndex);
                    if (point is not null)
                    {
                        panelPoints.Add(point);
                    }
                }

                // When the layout uses shared axes, every panel gets the layout's range; otherwise
                // each panel is fitted to its own points.
                var xRange = ResolveScatterPointRange(
                    panelPoints,
                    useX: true,
                    layout.UseSharedAxes ? layout.XAxisRange : null);
                var yRange = ResolveScatterPointRange(
                    panelPoints,
                    useX: false,
                    layout.UseSharedAxes ? layout.YAxisRange : null);
                return new ScatterPlotFacetViewModel(
                    panel.Label,
                    panelPoints,
                    xRange.Minimum,
                    xRange.Maximum,
                    yRange.Minimum,
                    yRange.Maximum);
            })
            .ToArray();

        ReplaceCollection(facetTarget, panels);
        // Indexing colors directly cannot miss, because colors was built from these same labels.
        var legendItems = new PlotLegendItemViewModel[layout.SeriesLabels.Count];
        for (var index = 0; index < layout.SeriesLabels.Count; index++)
        {
            var label = layout.SeriesLabels[index];
            legendItems[index] = new PlotLegendItemViewModel(
                label,
                colors[label]);
        }

        ReplaceCollection(legendTarget, legendItems);
        ApplyLayoutStatus(settings, layout);
    }

    /// <summary>
    /// Builds the table the facet layout works on, limited to the given rows and to the columns the
    /// configuration names. Columns present in the source table are copied directly; otherwise
    /// every cell is resolved through plate-map metadata.
    /// </summary>
    private PlotProjection BuildPlotProjection(
        AnalysisTable sourceTable,
        IReadOnlyList<int>? sourceRowIndices,
        PlotConfiguration configuration)
    {
        // Filter columns come first, then colour, panel, X and Y. Blank names are dropped and
        // repeats are removed ignoring case.
        var requiredColumns = configuration.Subset.Filters.Select(filter => filter.Column)
            .Append(configuration.ColorColumn)
            .Append(configuration.PanelColumn)
            .Append(configuration.XColumn)
            .Append(configuration.YColumn)
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Select(column => column!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no row list, every source row is projected.
        var selectedRowCount = sourceRowIndices?.Count ?? sourceTable.RowCount;
        // The direct path applies only when every required column exists in the source table; a
        // single unknown column switches to the per-cell path.
        if (requiredColumns.All(column => sourceTable.TryGetColumn(column, out _)))
        {
            var subset = sourceTable.SelectColumns(requiredColumns);
            if (sourceRowIndices is not null)
            {
                subset = subset.SelectRows(sourceRowIndices);
            }

            return new PlotProjection(subset, sourceRowIndices);
        }

        // On the per-cell path, each row's plate and well are read through the feature mapping, or
        // through an empty mapping when there is no profile, and are used to find its metadata.
        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        var metadataColumns = new HashSet<string>(BuildMetadataValueColumnOptions(), StringComparer.OrdinalIgnoreCase);
        var mapping = _lastProfile?.InferredMapping ?? new FeatureColumnMapping();
        var featureColumns = GetResolvedPreviewFeatureColumns(sourceTable, mapping);
        var cells = new string[selectedRowCount * requiredColumns.Length];
        for (var rowIndex = 0; rowIndex < selectedRowCount; rowIndex++)
        {
            // Projection row i maps to sourceRowIndices[i], or to row i itself when no list was
            // given.
            var sourceRowIndex = sourceRowIndices?[rowIndex] ?? rowIndex;
            var well = featureColumns.ReadWell(sourceRowIndex);
            var plate = featureColumns.ReadPlate(sourceRowIndex);
            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
            for (var columnIndex = 0; columnIndex < requiredColumns.Length; columnIndex++)
            {
                cells[(rowIndex * requiredColumns.Length) + columnIndex] =
                    ResolveThresholdPlotCategoryValue(
                        sourceTable,
                        sourceRowIndex,
                        metadata,
                        plate,
                        well,
                        requiredColumns[columnIndex],
                        metadataColumns);
            }
        }

        // The row list is kept so that GetSourceRowIndex can map projection rows back to source
        // rows.
        return new PlotProjection(AnalysisTable.FromCells(requiredColumns, cells, selectedRowCount), sourceRowIndices);
    }

    /// <summary>
    /// Colours are assigned by label position and cycle through the palette. Labels that differ
    /// only in case share one entry, and the later label's colour wins.
    /// </summary>
    private static Dictionary<string, Color> BuildSeriesColors(IReadOnlyList<string> labels)
    {
        var colors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < labels.Count; index++)
        {
            colors[labels[index]] = GroupPalette[index % GroupPalette.Length];
        }

        return colors;
    }

    /// <summary>
    /// Maps each projection row to the colour of its series. The first palette colour is used for a
    /// series label that has no colour.
    /// </summary>
    private static Dictionary<int, Color> BuildRowSeriesColors(
        IReadOnlyList<PlotPanelSelection> panels,
        IReadOnlyDictionary<string, Color> colors)
    {
        var rowColors = new Dictionary<int, Color>();
        foreach (var panel in panels)
        {
            foreach (var series in panel.Series)
            {
                var color = colors.TryGetValue(series.Label, out var assignedColor)
                    ? assignedColor
                    : GroupPalette[0];
                foreach (var rowIndex in series.RowIndices)
                {
                    rowColors[rowIndex] = color;
                }
            }
        }

        return rowColors;
    }

    /// <summary>
    /// Computes one axis range with 2.5% padding on each side. For example, X values 2, 4 and 6
    /// give 2..6, padding 0.1, so the range is 1.9..6.1. A single value 5 is widened to 5..6 and
    /// becomes 4.975..6.025, and no finite data gives -0.025..1.025.
    /// </summary>
    private static PlotAxisRange ResolveScatterPointRange(
        IReadOnlyList<ScatterPlotPoint> points,
        bool useX,
        PlotAxisRange? sharedRange)
    {
        var hasData = false;
        var minimum = sharedRange?.Minimum ?? double.PositiveInfinity;
        var maximum = sharedRange?.Maximum ?? double.NegativeInfinity;
        // Only when there is no shared range are the points scanned; NaN and infinite values are
        // skipped. A shared range is used as given and still padded.
        if (sharedRange is null)
        {
            for (var index = 0; index < points.Count; index++)
            {
                var value = useX ? points[index].X : points[index].Y;
                if (double.IsFinite(value))
                {
                    minimum = Math.Min(minimum, value);
                    maximum = Math.Max(maximum, value);
                    hasData = true;
                }
            }
        }
        else
        {
            hasData = true;
        }

        // A range with no finite values becomes 0..1, and a range whose maximum does not exceed
        // its minimum is widened by one unit.
        if (!hasData)
        {
            minimum = 0;
            maximum = 1;
        }
        else if (maximum <= minimum)
        {
            maximum = minimum + 1;
        }

        var padding = (maximum - minimum) * 0.025;
        return new PlotAxisRange { Minimum = minimum - padding, Maximum = maximum + padding };
    }

    /// <summary>
    /// Copies the layout's page index, page count, visible, available and omitted panel counts, and
    /// warnings into the plot settings.
    /// </summary>
    private static void ApplyLayoutStatus(BuiltInPlotSettingsViewModel settings, PlotFacetLayout layout)
    {
        settings.ApplyLayoutStatus(
            layout.PageIndex,
            layout.PageCount,
            layout.VisiblePanels.Count,
            layout.AvailablePanelCount,
            layout.OmittedPanelCount,
            layout.Warnings);
    }

    /// <summary>
    /// Creates a gate with a unique name based on "Population", adds it and selects it, then
    /// rebuilds the population preview, saves plate-map memory and reports the new gate's name in
    /// the status message.
    /// </summary>
    private void AddPopulationGate()
    {
        var gate = CreateDefaultPopulationGate(BuildUniquePopulationGateName("Population"));
        AddPopulationGate(gate);
        SelectedPopulationGate = gate;
        BuildPopulationPreview();
        SavePlateMapMemoryIfReady(true);
        StatusMessage = $"Added population gate {gate.Name}.";
    }
}
