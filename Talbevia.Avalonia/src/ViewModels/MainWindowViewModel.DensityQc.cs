using System.Globalization;
using Avalonia.Media;
using Avalonia.Threading;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Rebuilds the density QC page (well tiles, distribution, group bars, summary) from the
    /// density or sample table.
    /// </summary>
    private void BuildDensityPreview()
    {
        var table = _lastProfile is null ? null : _lastDensityTable ?? _lastSampleTable;
        var counts = new Dictionary<string, DensityAccumulator>(StringComparer.OrdinalIgnoreCase);
        var cellCounts = new Dictionary<(string Plate, string Well, string FieldOfView), int>();
        if (table is not null)
        {
            var columns = GetResolvedPreviewFeatureColumns(table, _lastProfile!.InferredMapping);
            for (var row = 0; row < table.RowCount; row++)
            {
                // Exact FOV rows carry their own count; cell rows count only inside the current
                // gate scope, as the run does.
                var plate = columns.ReadPlate(row);
                var well = columns.ReadWell(row);
                if (string.IsNullOrWhiteSpace(well) || !IsPreviewPlateMatch(plate)
                    || !_densityPreviewUsesExactFovCounts && !IsRowIncludedByCurrentScope(table, row))
                {
                    continue;
                }

                if (!counts.TryGetValue(well, out var accumulator))
                {
                    accumulator = new DensityAccumulator(well);
                    counts[well] = accumulator;
                }

                // The field key carries the plate, so one well across all plates keeps each
                // plate's FOVs apart.
                var fieldOfView = columns.ReadFov(row);
                var key = (plate, well, fieldOfView);
                cellCounts.TryGetValue(key, out var cellCount);
                if (_densityPreviewUsesExactFovCounts && columns.ReadCellCount(row) is { } reported)
                {
                    accumulator.Add(plate + "::" + fieldOfView, reported);
                    cellCounts[key] = Math.Max(cellCount, reported);
                }
                else
                {
                    accumulator.Add(plate + "::" + fieldOfView);
                    cellCounts[key] = cellCount + 1;
                }
            }
        }

        var minimum = DensityMinimumCellCountValue;
        var maximum = DensityMaximumCellCountValue;
        var metadataByWell = BuildMetadataByWell();
        IEnumerable<string> plateWells = IsAllPreviewPlatesSelected()
            ? metadataByWell.Keys
            : GetMetadataWellsForPreviewPlate(SelectedPreviewPlate);
        var wells = table is null
            ? Array.Empty<string>()
            : BuildWellGrid(_lastProfile, counts.Keys.Concat(plateWells), IsAllPreviewPlatesSelected());
        DensityGridColumnCount = InferPlateColumnCount(wells);
        // Class names and colours are the plate map's own tiles, built for the same plate.
        var plateTiles = PlateWells.ToDictionary(tile => tile.Well, StringComparer.OrdinalIgnoreCase);
        var tiles = new DensityWellTileViewModel[wells.Count];
        for (var wellIndex = 0; wellIndex < wells.Count; wellIndex++)
        {
            var well = wells[wellIndex];
            var accumulator = counts.TryGetValue(well, out var value) ? value : new DensityAccumulator(well);
            var stats = accumulator.BuildFieldStats(minimum, maximum);
            plateTiles.TryGetValue(well, out var plateTile);
            var color = DensityUseQcColors
                ? DensityCategoryColor(stats.Category)
                : plateTile?.ClassColor ?? DensityGroupSegmentViewModel.ColorFor(string.Empty);
            tiles[wellIndex] = new DensityWellTileViewModel(
                well,
                accumulator.TotalCells,
                stats.TotalFields,
                stats.IncludedFields,
                stats.SparseFields,
                stats.DenseFields,
                stats.Category,
                plateTile?.ClassLayout ?? string.Empty,
                color);
        }

        ReplaceCollection(DensityWells, tiles);
        var cells = cellCounts
            .Select(item => new DensityPreviewCell(item.Key.Plate, item.Key.Well, item.Key.FieldOfView, item.Value))
            .ToArray();
        RebuildDensityPlotFacets(cells, counts, BuildMetadataByPlateWell(), metadataByWell, minimum, maximum);
        ReplaceCollection(DensityDistributionValues, counts.Values.SelectMany(accumulator => accumulator.FieldCellCounts).Select(count => (double)count));
        DensitySummary = table is null
            ? "Density QC labels are waiting for spatial data."
            : $"{counts.Count:N0} well(s) and {cells.Length:N0} FOV(s) shown: {tiles.Sum(tile => tile.IncludedFieldCount):N0} FOV(s) within the limits, " +
                $"{tiles.Sum(tile => tile.SparseFieldCount):N0} sparse, {tiles.Sum(tile => tile.DenseFieldCount):N0} dense. {BuildPlateAggregationNote()}";
    }

    /// <summary>
    /// A well's QC category in the group bar colours: Acceptable as Normal, Mixed between the
    /// sparse and dense colours, and NoData grey.
    /// </summary>
    private static Color DensityCategoryColor(string category) => category switch
    {
        "Acceptable" => DensityGroupSegmentViewModel.ColorFor("Normal"),
        "Mixed" => Color.Parse("#D98C7A"),
        _ => DensityGroupSegmentViewModel.ColorFor(category)
    };

    /// <summary>
    /// The FOV cells are grouped by their value in DensityGroupingColumn ("All" without one) and
    /// each group's cells are split into sparse, normal and dense by the FOV count limits.
    /// </summary>
    private IReadOnlyList<DensityGroupBarViewModel> BuildDensityGroupBars(
        IReadOnlyList<DensityPreviewCell> cells,
        IReadOnlyDictionary<string, DensityAccumulator> counts,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByPlateWell,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> metadataByWell,
        int? minimum,
        int? maximum)
    {
        var groups = new Dictionary<string, DensityGroupAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in cells)
        {
            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, cell.Plate, cell.Well);
            var name = FirstNonBlank(
                metadata is null ? string.Empty : TryReadMetadataValue(metadata, DensityGroupingColumn),
                string.IsNullOrWhiteSpace(DensityGroupingColumn) ? "All" : "Unknown");
            if (!groups.TryGetValue(name, out var group))
            {
                group = new DensityGroupAccumulator(name);
                groups.Add(name, group);
            }

            group.Add(CategorizeDensity(cell.CellCount, minimum, maximum), cell.CellCount);
        }

        return groups.Values
            .OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.ToViewModel())
            .ToArray();
    }

    /// <summary>
    /// Requests from one burst of edits share a single rebuild, run at background priority.
    /// </summary>
    private void QueueDensityPreviewRefresh()
    {
        if (_isDensityPreviewRefreshQueued)
        {
            return;
        }

        _isDensityPreviewRefreshQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _isDensityPreviewRefreshQueued = false;
            IsDensityPreviewRefreshing = true;
            try
            {
                BuildDensityPreview();
            }
            finally
            {
                IsDensityPreviewRefreshing = false;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Tile colours are fixed when the tiles are built, so switching between QC and class colours
    /// rebuilds the preview.
    /// </summary>
    private void RefreshDensityTileColors()
    {
        QueueDensityPreviewRefresh();
    }

    /// <summary>
    /// Stores the limit texts, trimmed, and marks the range as the user's; a change refreshes the
    /// values derived from the limits and the preview.
    /// </summary>
    private void SetDensityRangeText(
        string? minimum,
        string? maximum,
        bool updateMinimum,
        bool updateMaximum,
        bool preserveMinimum,
        bool updateRadio)
    {
        var changed = false;
        if (updateMinimum)
        {
            changed |= SetProperty(ref _densityMinimumCellCount, minimum?.Trim() ?? string.Empty, nameof(DensityMinimumCellCount));
        }

        if (updateMaximum)
        {
            changed |= SetProperty(ref _densityMaximumCellCount, maximum?.Trim() ?? string.Empty, nameof(DensityMaximumCellCount));
        }

        if (!changed)
        {
            return;
        }

        _densityRangeHasUserEdited = true;
        OnPropertyChanged(nameof(DensityMinimumCellCountValue));
        OnPropertyChanged(nameof(DensityMaximumCellCountValue));
        OnPropertyChanged(nameof(DensityMinimumThresholdValue));
        OnPropertyChanged(nameof(DensityMaximumThresholdValue));
        RefreshConfigurationStatuses();
        QueueDensityPreviewRefresh();
    }

    /// <summary>
    /// Range from the distribution chart; the bounds are whole FOV cell counts and a missing bound
    /// clears that limit.
    /// </summary>
    public void SetDensityRange(double? minimum, double? maximum, bool isFinal)
    {
        SetDensityRangeText(
            FormatDensityLimit(minimum),
            FormatDensityLimit(maximum),
            updateMinimum: true,
            updateMaximum: true,
            preserveMinimum: false,
            updateRadio: isFinal);
    }

    /// <summary>
    /// Commits both limit boxes together, as typed.
    /// </summary>
    public void CommitDensityRangeText(string? minimum, string? maximum)
    {
        SetDensityRangeText(minimum, maximum, updateMinimum: true, updateMaximum: true, preserveMinimum: false, updateRadio: true);
    }

    private static string FormatDensityLimit(double? value) =>
        value.HasValue && double.IsFinite(value.Value)
            ? Math.Max(0, Math.Round(value.Value)).ToString("0", CultureInfo.InvariantCulture)
            : string.Empty;

    private string BuildExactDensityPreviewNote() =>
        $"Density QC uses exact FOV cell counts from {FirstNonBlank(Path.GetFileName(_densityPreviewSourcePath), _densityPreviewSourcePath, "the feature table")}. " +
        "Run analysis applies saved density limits to the full dataset.";

    /// <summary>
    /// True when the limits differ from the automatic proposal.
    /// </summary>
    private bool HasDensityRangeOverride() =>
        !string.Equals(DensityMinimumCellCount.Trim(), _autoDensityMinimumCellCount, StringComparison.Ordinal)
        || !string.Equals(DensityMaximumCellCount.Trim(), _autoDensityMaximumCellCount, StringComparison.Ordinal);

    /// <summary>
    /// True when the current threshold or any scheme's threshold differs from the default value.
    /// </summary>
    private bool HasThresholdOverride() =>
        !string.Equals(ThresholdValue.Trim(), DefaultThresholdValue, StringComparison.Ordinal)
        || ThresholdSchemes.Any(scheme => !string.Equals(scheme.ThresholdValue.Trim(), DefaultThresholdValue, StringComparison.Ordinal));

    private void NotifyDensityLoadStateChanged()
    {
        OnPropertyChanged(nameof(DensityLoadWarning));
        OnPropertyChanged(nameof(DensityLoadWarningIsVisible));
    }
}
