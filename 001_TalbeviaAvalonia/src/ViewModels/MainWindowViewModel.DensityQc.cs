using System.Globalization;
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
        // The density QC preview is not built yet; a later change fills the page.
    }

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
