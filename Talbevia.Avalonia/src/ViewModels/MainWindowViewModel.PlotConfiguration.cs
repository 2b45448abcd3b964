/*
 * Manages the plot configurations kept on the main window view model and the threshold plot
 * controls tied to them, and resolves where the plate-map memory file is stored. Built-in plots
 * are entries in PlotConfigurations found by chart key, ignoring case. Each one is created with
 * defaults the first time it is looked up and wrapped in a BuiltInPlotSettingsViewModel whose
 * change events call that plot's rebuild method. The threshold CPH configuration is shared between
 * its settings panel and the subset and color controls. The
 * _isSynchronizingThresholdPlotConfiguration flag stops the property setters from writing back
 * into that configuration while values are being loaded from it. The category and option lists
 * come from _lastSampleTable and _lastProfile, and they stay empty until both are set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Resolves where the plate-map memory file lives. When the output folder is itself named
    /// "Talbevia" (any case), the file goes directly inside it; otherwise it goes under an "Talbevia"
    /// folder in the plate root. For example, output "Plate1/Talbevia" gives
    /// "Plate1/Talbevia/plate-map-memory.json". Returns an empty string, not null, when neither source
    /// yields a root.
    /// </summary>
    private string? ResolvePlateMapMemoryPath()
    {
        // The output folder is resolved to a full path first, so a relative setting is judged by
        // its real last folder name and not by the raw text.
        var outputRoot = string.IsNullOrWhiteSpace(OutputFolderPath) ? string.Empty : Path.GetFullPath(OutputFolderPath);
        if (!string.IsNullOrWhiteSpace(outputRoot) && string.Equals(Path.GetFileName(outputRoot), "Talbevia", StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(outputRoot, "plate-map-memory.json");
        }

        // Falls back to the plate root when the output folder is blank or has another name. An
        // empty plate root gives an empty result, so callers must check for empty rather than
        // null.
        var plateRootPath = ResolvePlateRootPath();
        return string.IsNullOrWhiteSpace(plateRootPath)
            ? string.Empty
            : Path.Combine(plateRootPath, "Talbevia", "plate-map-memory.json");
    }

    /// <summary>
    /// Finds the plate root. A manifest sitting inside an "Talbevia" folder wins outright, and its
    /// parent is returned. Otherwise this walks upward from the feature table's folder to the
    /// filesystem root. It returns an empty string if nothing matches.
    /// </summary>
    private string ResolvePlateRootPath()
    {
        // A blank manifest path gives a null directory, which skips straight to the feature-table
        // walk below.
        var manifestDirectory = string.IsNullOrWhiteSpace(ManifestPath) ? null : Path.GetDirectoryName(ManifestPath);
        if (!string.IsNullOrWhiteSpace(manifestDirectory) && string.Equals(Path.GetFileName(manifestDirectory), "Talbevia", StringComparison.OrdinalIgnoreCase))
        {
            // Directory.GetParent returns null only at a filesystem root. In that case the
            // manifest rule is dropped and the search continues from the feature table.
            var parentDirectory = Directory.GetParent(manifestDirectory);
            if (parentDirectory is not null)
            {
                return parentDirectory.FullName;
            }
        }

        // Each pass of the walk checks one folder and then moves to its Parent. At the filesystem
        // root Parent is null, which ends the loop.
        var featureDirectory = string.IsNullOrWhiteSpace(FeatureTablePath) ? null : Path.GetDirectoryName(FeatureTablePath);
        var current = string.IsNullOrWhiteSpace(featureDirectory) ? null : new DirectoryInfo(featureDirectory);
        while (current is not null)
        {
            // A folder named "Seg" anywhere on the path marks its parent as the plate root. For
            // example, a feature table at "Plate1/Seg/cells.csv" gives "Plate1". This test runs
            // before the "Talbevia" test at each level.
            if (string.Equals(current.Name, "Seg", StringComparison.OrdinalIgnoreCase) && current.Parent is not null)
            {
                return current.Parent.FullName;
            }

            // An "Talbevia" subfolder alone is not enough. It must be paired with a wavelength
            // settings or notes file, or with a "Seg" folder.
            if (Directory.Exists(Path.Combine(current.FullName, "Talbevia")) &&
                (File.Exists(Path.Combine(current.FullName, "WavelengthSettings.XML")) ||
                 File.Exists(Path.Combine(current.FullName, "WavelengthNotes.xml")) ||
                 Directory.Exists(Path.Combine(current.FullName, "Seg"))))
            {
                // The first qualifying folder found while walking upward is returned, so the
                // folder nearest the feature table wins.
                return current.FullName;
            }

            current = current.Parent;
        }

        // Reached when no folder up to the root matched, or when no feature table path is set.
        return string.Empty;
    }

    /// <summary>
    /// Holds user plots and built-in plots together. It is also the list that
    /// BuildPlotConfigurations turns into models, so built-ins added here are saved along with the
    /// rest.
    /// </summary>
    public BulkObservableCollection<PlotConfigurationViewModel> PlotConfigurations { get; } = [];

    /// <summary>
    /// Column choices for the threshold subset. RefreshThresholdPlotColumnOptions refills this list
    /// from the same sorted list the built-in plot settings use.
    /// </summary>
    public BulkObservableCollection<string> ThresholdPlotSubsetColumnOptions { get; } = [];
    /// <summary>
    /// Distinct values of the selected subset column, including "(missing)" when any row is blank.
    /// The list is empty when no column is selected or no data is loaded.
    /// </summary>
    public BulkObservableCollection<string> ThresholdPlotSubsetValueOptions { get; } = [];
    /// <summary>
    /// Color choices: "All data" first, followed by the same columns as the subset list.
    /// </summary>
    public BulkObservableCollection<string> ThresholdPlotColorColumnOptions { get; } = [];
    /// <summary>
    /// These settings objects start as null despite the null! marker. InitializeBuiltInPlotSettings
    /// assigns them and replaces them each time configurations are applied.
    /// </summary>
    public BuiltInPlotSettingsViewModel HealthScatterPlotSettings { get; private set; } = null!;
    public BuiltInPlotSettingsViewModel HealthGateScatterPlotSettings { get; private set; } = null!;
    public BuiltInPlotSettingsViewModel PopulationScatterPlotSettings { get; private set; } = null!;
    public BuiltInPlotSettingsViewModel PopulationFractionsPlotSettings { get; private set; } = null!;
    public BuiltInPlotSettingsViewModel DensityDistributionPlotSettings { get; private set; } = null!;
    public BuiltInPlotSettingsViewModel DensityBarsPlotSettings { get; private set; } = null!;
    public BuiltInPlotSettingsViewModel ThresholdCphPlotSettings { get; private set; } = null!;
    /// <summary>
    /// The facet collections below are filled by the rebuild callbacks passed to
    /// CreateBuiltInPlotSettings, such as RebuildHealthScatterFacets.
    /// </summary>
    public BulkObservableCollection<ScatterPlotFacetViewModel> HealthScatterFacets { get; } = [];
    public BulkObservableCollection<ScatterPlotFacetViewModel> HealthGateScatterFacets { get; } = [];
    public BulkObservableCollection<ScatterPlotFacetViewModel> PopulationScatterFacets { get; } = [];
    public BulkObservableCollection<double> DensityDistributionPlotValues { get; } = [];
    public BulkObservableCollection<DistributionPlotFacetViewModel> DensityDistributionFacets { get; } = [];
    public BulkObservableCollection<DensityBarFacetViewModel> DensityBarFacets { get; } = [];
    public BulkObservableCollection<PopulationBarFacetViewModel> PopulationFractionFacets { get; } = [];
    public BulkObservableCollection<ThresholdCphFacetViewModel> ThresholdCphFacets { get; } = [];
    public BulkObservableCollection<ThresholdBarFacetViewModel> ThresholdBarFacets { get; } = [];

    /// <summary>
    /// Legends filled alongside the facets. The scatter legends are passed to BuildScatterFacets
    /// together with their facet collections.
    /// </summary>
    public BulkObservableCollection<PlotLegendItemViewModel> HealthScatterLegend { get; } = [];
    public BulkObservableCollection<PlotLegendItemViewModel> HealthGateScatterLegend { get; } = [];
    public BulkObservableCollection<PlotLegendItemViewModel> PopulationScatterSharedLegend { get; } = [];
    public BulkObservableCollection<PlotLegendItemViewModel> DensityDistributionLegend { get; } = [];

    /// <summary>
    /// Assigned in InitializePlotConfigurations. NotifyThresholdPlotSubsetChanged calls
    /// RaiseCanExecuteChanged on it, so that call needs initialization to have run first.
    /// </summary>
    public RelayCommand ClearThresholdPlotSubsetCommand { get; private set; } = null!;

    /// <summary>
    /// Setting a new column drops the current subset value and removes the filter until a value is
    /// chosen, because an empty value makes ApplyThresholdPlotSubsetSelection add no filter.
    /// </summary>
    public string ThresholdPlotSubsetColumn
    {
        get => _thresholdPlotSubsetColumn;
        set
        {
            // Input is trimmed and null becomes empty, so " Treatment " and "Treatment" count as
            // the same value and the early return applies.
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetProperty(ref _thresholdPlotSubsetColumn, normalized))
            {
                return;
            }

            // The value list is rebuilt even while synchronizing, so the choices always match the
            // column shown.
            RefreshThresholdPlotSubsetValueOptions();
            if (!_isSynchronizingThresholdPlotConfiguration)
            {
                // The value is cleared through its backing field rather than its setter. Going
                // through the setter would apply the selection a second time; this way it is
                // applied once, on the next line.
                _thresholdPlotSubsetValue = string.Empty;
                OnPropertyChanged(nameof(ThresholdPlotSubsetValue));
                ApplyThresholdPlotSubsetSelection();
            }
        }
    }

    public string ThresholdPlotSubsetValue
    {
        get => _thresholdPlotSubsetValue;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            // The setter applies the filter only when the trimmed value actually changed and no
            // synchronization is running.
            if (SetProperty(ref _thresholdPlotSubsetValue, normalized) && !_isSynchronizingThresholdPlotConfiguration)
            {
                ApplyThresholdPlotSubsetSelection();
            }
        }
    }

    /// <summary>
    /// Both of these properties are computed from the threshold configuration and have no backing
    /// field, so NotifyThresholdPlotSubsetChanged raises their change events. Reading either one
    /// creates the threshold configuration if it is missing.
    /// </summary>
    public bool IsThresholdPlotSubsetActive => GetThresholdCphPlotConfiguration().IsSubsetActive;

    public string ThresholdPlotSubsetSummary => GetThresholdCphPlotConfiguration().SubsetSummary;

    /// <summary>
    /// The command is built first, and the threshold configuration is ensured before the settings
    /// are built. Column options are pushed last, once the settings objects exist to receive them.
    /// </summary>
    private void InitializePlotConfigurations()
    {
        ClearThresholdPlotSubsetCommand = new RelayCommand(
            ClearThresholdPlotSubset,
            () => IsThresholdPlotSubsetActive);
        EnsureThresholdCphPlotConfiguration();
        InitializeBuiltInPlotSettings();
        RefreshThresholdPlotColumnOptions();
    }

    /// <summary>
    /// The threshold configuration is first brought up to date from ThresholdSourceColumn and the
    /// color field, so the returned snapshot reflects the controls. ToArray copies the list of
    /// models at this moment.
    /// </summary>
    private IReadOnlyList<PlotConfiguration> BuildPlotConfigurations()
    {
        SynchronizeThresholdCphPlotConfiguration();
        return PlotConfigurations.Select(configuration => configuration.ToModel()).ToArray();
    }

    private void ApplyPlotConfigurations(IReadOnlyList<PlotConfiguration> configurations)
    {
        // Checked before the collection is replaced, because EnsureThresholdCphPlotConfiguration
        // guarantees a threshold entry afterwards. Without this check, a default entry could not
        // be told apart from a loaded one.
        var hasExplicitThresholdConfiguration = configurations.FirstOrDefault(configuration =>
            string.Equals(configuration.Id, ThresholdCphChartKey, StringComparison.OrdinalIgnoreCase)) is not null;

        // Replacing the collection discards every existing view model. Built-ins missing from the
        // input are re-created with defaults by the ensure calls that follow.
        ReplaceCollection(PlotConfigurations, configurations.Select(configuration => new PlotConfigurationViewModel(configuration)));
        EnsureThresholdCphPlotConfiguration();
        // The controls are loaded from the configuration only when the input carried a threshold
        // entry. A freshly created default already took its values from the current controls.
        if (hasExplicitThresholdConfiguration)
        {
            SynchronizeThresholdPlotControlsFromConfiguration(GetThresholdCphPlotConfiguration());
        }
        RefreshThresholdPlotColumnOptions();
        // New settings objects are created last, so they wrap the view models that were just
        // loaded and not the discarded ones.
        InitializeBuiltInPlotSettings();
    }

    /// <summary>
    /// The default columns and types given here are used only when an entry with that id is
    /// missing. An existing entry keeps its own columns and title.
    /// </summary>
    private void InitializeBuiltInPlotSettings()
    {
        HealthScatterPlotSettings = CreateBuiltInPlotSettings(
            EnsureBuiltInPlotConfiguration(HealthScatterChartKey, "Health scatter", PlotType.Scatter, GateXColumn, GateYColumn),
            RebuildHealthScatterFacets);
        HealthGateScatterPlotSettings = CreateBuiltInPlotSettings(
            EnsureBuiltInPlotConfiguration(HealthGateScatterChartKey, "Health gate scatter", PlotType.Scatter, SelectedHealthGateStep?.XColumn, SelectedHealthGateStep?.YColumn),
            BuildHealthGateStepPlot);
        PopulationScatterPlotSettings = CreateBuiltInPlotSettings(
            EnsureBuiltInPlotConfiguration(PopulationScatterChartKey, "Population scatter", PlotType.Scatter, SelectedPopulationGate?.XColumn, SelectedPopulationGate?.YColumn),
            BuildPopulationPreview);
        PopulationFractionsPlotSettings = CreateBuiltInPlotSettings(
            EnsureBuiltInPlotConfiguration(PopulationFractionsChartKey, "Population fractions", PlotType.Bar, colorColumn: NormalizeOptionalPlotColumn(MetadataClassLayoutColumn)),
            BuildPopulationPreview);
        DensityDistributionPlotSettings = CreateBuiltInPlotSettings(
            EnsureBuiltInPlotConfiguration(DensityDistributionChartKey, "FOV density distribution", PlotType.Histogram, xColumn: "CELLSPERFIELD"),
            BuildDensityPreview);
        DensityBarsPlotSettings = CreateBuiltInPlotSettings(
            EnsureBuiltInPlotConfiguration(DensityBarsChartKey, "FOV density by metadata", PlotType.Bar, xColumn: DensityGroupingColumn, yColumn: "CELLSPERFIELD"),
            ApplyDensityBarsPlotSettings);
        // The threshold settings wrap the same configuration the subset controls edit. Edits in
        // either place therefore meet in one object, and ApplySharedThresholdPlotSettings copies
        // them back to the controls.
        ThresholdCphPlotSettings = CreateBuiltInPlotSettings(
            GetThresholdCphPlotConfiguration(),
            ApplySharedThresholdPlotSettings);

        // The settings properties have private setters that raise no events, so each replacement
        // is announced here to refresh the bindings.
        OnPropertyChanged(nameof(HealthScatterPlotSettings));
        OnPropertyChanged(nameof(HealthGateScatterPlotSettings));
        OnPropertyChanged(nameof(PopulationScatterPlotSettings));
        OnPropertyChanged(nameof(PopulationFractionsPlotSettings));
        OnPropertyChanged(nameof(DensityDistributionPlotSettings));
        OnPropertyChanged(nameof(DensityBarsPlotSettings));
        OnPropertyChanged(nameof(ThresholdCphPlotSettings));
    }

    /// <summary>
    /// Settings changes and page changes both call the same rebuild. GetBuiltInPlotCategoryValues
    /// is handed over so the settings can list the values of any column on demand.
    /// </summary>
    private BuiltInPlotSettingsViewModel CreateBuiltInPlotSettings(PlotConfigurationViewModel configuration, Action rebuild)
    {
        var settings = new BuiltInPlotSettingsViewModel(configuration, GetBuiltInPlotCategoryValues);
        settings.SettingsChanged += (_, _) => rebuild();
        settings.PageChanged += (_, _) => rebuild();
        // The column options are computed once here. Later changes arrive through
        // RefreshThresholdPlotColumnOptions.
        settings.SetColumnOptions(BuildBuiltInPlotColumnOptions());
        return settings;
    }

    /// <summary>
    /// Returns the first entry whose id matches, ignoring case, without changing it. Otherwise it
    /// creates one with trimmed or null columns and adds it to PlotConfigurations.
    /// </summary>
    private PlotConfigurationViewModel EnsureBuiltInPlotConfiguration(
        string id,
        string title,
        PlotType plotType,
        string? xColumn = null,
        string? yColumn = null,
        string? colorColumn = null)
    {
        var configuration = PlotConfigurations.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        if (configuration is not null)
        {
            return configuration;
        }

        configuration = new PlotConfigurationViewModel(new PlotConfiguration
        {
            Id = id,
            Title = title,
            PlotType = plotType,
            XColumn = NormalizeOptionalPlotColumn(xColumn),
            YColumn = NormalizeOptionalPlotColumn(yColumn),
            ColorColumn = NormalizeOptionalPlotColumn(colorColumn),
            Export = new PlotExportConfiguration
            {
                FileNameStem = id,
                Formats = [PlotExportFormat.Svg, PlotExportFormat.Bitmap],
                IncludeInFigureDeck = true
            }
        });

        PlotConfigurations.Add(configuration);
        return configuration;
    }

    /// <summary>
    /// Same lookup-or-create pattern. The x column comes from ThresholdSourceColumn, and the color
    /// column is normalized so that "All data" is stored as null.
    /// </summary>
    private PlotConfigurationViewModel EnsureThresholdCphPlotConfiguration()
    {
        var configuration = PlotConfigurations.FirstOrDefault(item => string.Equals(item.Id, ThresholdCphChartKey, StringComparison.OrdinalIgnoreCase));
        if (configuration is not null)
        {
            return configuration;
        }

        configuration = new PlotConfigurationViewModel(new PlotConfiguration
        {
            Id = ThresholdCphChartKey,
            Title = "Threshold CPH",
            PlotType = PlotType.CumulativeProbability,
            XColumn = NormalizeOptionalPlotColumn(ThresholdSourceColumn),
            ColorColumn = NormalizeThresholdPlotColorColumn(_thresholdColorColumn),
            Export = new PlotExportConfiguration
            {
                FileNameStem = ThresholdCphChartKey,
                Formats = [PlotExportFormat.Svg, PlotExportFormat.Bitmap],
                IncludeInFigureDeck = true
            }
        });

        PlotConfigurations.Add(configuration);
        return configuration;
    }

    private PlotConfigurationViewModel GetThresholdCphPlotConfiguration()
    {
        // Because this simply calls Ensure, it never returns null, and any caller may add the
        // threshold entry as a side effect.
        return EnsureThresholdCphPlotConfiguration();
    }

    private void SynchronizeThresholdCphPlotConfiguration()
    {
        var configuration = GetThresholdCphPlotConfiguration();
        configuration.XColumn = NormalizeOptionalPlotColumn(ThresholdSourceColumn);
        configuration.ColorColumn = NormalizeThresholdPlotColorColumn(_thresholdColorColumn);
    }

    /// <summary>
    /// Ignored during synchronization so that loading the control from the configuration does not
    /// write the same value back into it.
    /// </summary>
    private void SetThresholdPlotColorColumn(string? value)
    {
        if (_isSynchronizingThresholdPlotConfiguration)
        {
            return;
        }

        GetThresholdCphPlotConfiguration().ColorColumn = NormalizeThresholdPlotColorColumn(value);
    }

    private static string? NormalizeThresholdPlotColorColumn(string? value)
    {
        // Blank text and "All data" (any case) both mean no color column. For example, "all data"
        // gives null and " Dose " gives "Dose".
        return string.IsNullOrWhiteSpace(value) || string.Equals(value, "All data", StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();
    }

    private static string? NormalizeOptionalPlotColumn(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Only the first active filter is read: its column and its first included value. When the
    /// configuration has no color column, the color control shows "All data".
    /// </summary>
    private void SynchronizeThresholdPlotControlsFromConfiguration(PlotConfigurationViewModel configuration)
    {
        // While the flag is set, the subset and color setters raised by these notifications do not
        // reapply the selection or the color. The finally block clears the flag even if a step
        // throws.
        _isSynchronizingThresholdPlotConfiguration = true;
        try
        {
            var filter = configuration.Filters.FirstOrDefault(item => item.IsActive);
            _thresholdPlotSubsetColumn = filter?.Column ?? string.Empty;
            _thresholdPlotSubsetValue = filter?.IncludedValues.FirstOrDefault() ?? string.Empty;
            _thresholdColorColumn = configuration.ColorColumn ?? "All data";

            OnPropertyChanged(nameof(ThresholdPlotSubsetColumn));
            OnPropertyChanged(nameof(ThresholdPlotSubsetValue));
            OnPropertyChanged(nameof(ThresholdColorColumn));
            // The value list is rebuilt for the newly loaded column while the flag is still set.
            RefreshThresholdPlotSubsetValueOptions();
        }
        finally
        {
            _isSynchronizingThresholdPlotConfiguration = false;
        }

        // Runs after the flag is cleared, so the summary and the command state describe the
        // settled configuration.
        NotifyThresholdPlotSubsetChanged();
    }

    /// <summary>
    /// Any existing filters are replaced by at most one filter. A filter is added only when both a
    /// column and a value are set.
    /// </summary>
    private void ApplyThresholdPlotSubsetSelection()
    {
        var configuration = GetThresholdCphPlotConfiguration();
        configuration.Filters.Clear();
        if (!string.IsNullOrWhiteSpace(ThresholdPlotSubsetColumn) && !string.IsNullOrWhiteSpace(ThresholdPlotSubsetValue))
        {
            // "(missing)" becomes an empty value list with IncludeMissing set. Any other value,
            // for example "DMSO", becomes a single included value ["DMSO"] with IncludeMissing
            // false.
            configuration.Filters.Add(new PlotCategoricalFilterViewModel(new PlotCategoricalFilterDefinition
            {
                Column = ThresholdPlotSubsetColumn,
                IncludedValues = string.Equals(ThresholdPlotSubsetValue, "(missing)", StringComparison.OrdinalIgnoreCase)
                    ? Array.Empty<string>()
                    : new[] { ThresholdPlotSubsetValue },
                IncludeMissing = string.Equals(ThresholdPlotSubsetValue, "(missing)", StringComparison.OrdinalIgnoreCase)
            }));
        }

        NotifyThresholdPlotSubsetChanged();
        // The threshold preview is rebuilt after the notifications, so it reads the new filter.
        BuildThresholdPreview();
    }

    /// <summary>
    /// The backing fields are cleared under the flag, so the change notifications do not trigger
    /// ApplyThresholdPlotSubsetSelection. ClearSubset on the configuration removes the filter
    /// itself.
    /// </summary>
    private void ClearThresholdPlotSubset()
    {
        _isSynchronizingThresholdPlotConfiguration = true;
        try
        {
            _thresholdPlotSubsetColumn = string.Empty;
            _thresholdPlotSubsetValue = string.Empty;
            GetThresholdCphPlotConfiguration().ClearSubset();
            ReplaceCollection(ThresholdPlotSubsetValueOptions, Array.Empty<string>());
            OnPropertyChanged(nameof(ThresholdPlotSubsetColumn));
            OnPropertyChanged(nameof(ThresholdPlotSubsetValue));
        }
        finally
        {
            _isSynchronizingThresholdPlotConfiguration = false;
        }

        NotifyThresholdPlotSubsetChanged();
        BuildThresholdPreview();
    }

    /// <summary>
    /// Raises the change events for the two computed properties and tells the clear command to
    /// re-check whether it can run.
    /// </summary>
    private void NotifyThresholdPlotSubsetChanged()
    {
        OnPropertyChanged(nameof(IsThresholdPlotSubsetActive));
        OnPropertyChanged(nameof(ThresholdPlotSubsetSummary));
        ClearThresholdPlotSubsetCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// One column list feeds the subset choices, the color choices, every assigned built-in
    /// settings object and the analysis workspace. The workspace table is then invalidated so it
    /// picks up the new columns.
    /// </summary>
    private void RefreshThresholdPlotColumnOptions()
    {
        var options = BuildBuiltInPlotColumnOptions();
        ReplaceCollection(ThresholdPlotSubsetColumnOptions, options);
        ReplaceCollection(ThresholdPlotColorColumnOptions, new[] { "All data" }.Concat(options));
        RefreshThresholdPlotSubsetValueOptions();
        foreach (var settings in EnumerateBuiltInPlotSettings())
        {
            settings.SetColumnOptions(options);
        }

        AnalysisWorkspace.SetAvailableColumns(options);
        InvalidateAnalysisWorkspaceTable();
    }

    /// <summary>
    /// Blank names are dropped and duplicates are merged ignoring case, keeping the first spelling,
    /// then the list is sorted. For example, features ["Area","area"] plus metadata ["Dose"] give
    /// ["Area","Dose"].
    /// </summary>
    private string[] BuildBuiltInPlotColumnOptions()
    {
        return FeatureColumnOptions
            .Concat(BuildMetadataValueColumnOptions())
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(column => column, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Yields the settings in a fixed order and skips any that are still null. This lets callers
    /// use it before InitializeBuiltInPlotSettings has run.
    /// </summary>
    private IEnumerable<BuiltInPlotSettingsViewModel> EnumerateBuiltInPlotSettings()
    {
        if (HealthScatterPlotSettings is not null)
        {
            yield return HealthScatterPlotSettings;
        }

        if (HealthGateScatterPlotSettings is not null)
        {
            yield return HealthGateScatterPlotSettings;
        }

        if (PopulationScatterPlotSettings is not null)
        {
            yield return PopulationScatterPlotSettings;
        }

        if (PopulationFractionsPlotSettings is not null)
        {
            yield return PopulationFractionsPlotSettings;
        }

        if (DensityDistributionPlotSettings is not null)
        {
            yield return DensityDistributionPlotSettings;
        }

        if (DensityBarsPlotSettings is not null)
        {
            yield return DensityBarsPlotSettings;
        }

        if (ThresholdCphPlotSettings is not null)
        {
            yield return ThresholdCphPlotSettings;
        }
    }

    /// <summary>
    /// Scans every loaded row on each call and resolves the column through the same order used for
    /// the threshold subset. Blank values are collected as "(missing)".
    /// </summary>
    private IReadOnlyList<string> GetBuiltInPlotCategoryValues(string? column)
    {
        if (_lastSampleTable is null || _lastProfile is null || string.IsNullOrWhiteSpace(column))
        {
            return Array.Empty<string>();
        }

        // The metadata maps and column set are built once per call rather than once per row.
        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        var metadataColumns = BuildMetadataValueColumnOptions().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var featureColumns = GetResolvedPreviewFeatureColumns(_lastSampleTable, _lastProfile.InferredMapping);
        // Comparison ignores case, so "dmso" and "DMSO" collapse into one entry, spelled as it was
        // first seen, and the result comes out sorted.
        var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var rowIndex = 0; rowIndex < _lastSampleTable.RowCount; rowIndex++)
        {
            var well = featureColumns.ReadWell(rowIndex);
            var plate = featureColumns.ReadPlate(rowIndex);
            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
            var value = ResolveThresholdPlotCategoryValue(_lastSampleTable, rowIndex, metadata, plate, well, column, metadataColumns);
            values.Add(string.IsNullOrWhiteSpace(value) ? "(missing)" : value.Trim());
        }

        return values.ToArray();
    }

    /// <summary>
    /// Called when the shared settings panel changes the threshold plot. It copies the panel's
    /// color and filter back into the controls, then redraws.
    /// </summary>
    private void ApplySharedThresholdPlotSettings()
    {
        var configuration = GetThresholdCphPlotConfiguration();
        _thresholdColorColumn = configuration.ColorColumn ?? "All data";
        SynchronizeThresholdPlotControlsFromConfiguration(configuration);
        BuildThresholdPreview();
    }

    /// <summary>
    /// A non-blank color column chosen on the density bars plot becomes the density grouping
    /// column. A blank one leaves the grouping unchanged.
    /// </summary>
    private void ApplyDensityBarsPlotSettings()
    {
        var colorColumn = DensityBarsPlotSettings.Configuration.ColorColumn;
        // The comparison is ordinal, so a change in letter case alone still counts as a change and
        // is copied over.
        if (!string.IsNullOrWhiteSpace(colorColumn) && !string.Equals(_densityGroupingColumn, colorColumn, StringComparison.Ordinal))
        {
            _densityGroupingColumn = colorColumn;
            OnPropertyChanged(nameof(DensityGroupingColumn));
        }

        BuildDensityPreview();
    }

    /// <summary>
    /// Builds the same kind of list as GetBuiltInPlotCategoryValues but for
    /// ThresholdPlotSubsetColumn, and stores it as the subset value choices. Without data or a
    /// column, the choices are emptied.
    /// </summary>
    private void RefreshThresholdPlotSubsetValueOptions()
    {
        if (_lastSampleTable is null || _lastProfile is null || string.IsNullOrWhiteSpace(ThresholdPlotSubsetColumn))
        {
            ReplaceCollection(ThresholdPlotSubsetValueOptions, Array.Empty<string>());
            return;
        }

        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        var metadataColumns = BuildMetadataValueColumnOptions().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sourceTable = _lastSampleTable;
        var featureColumns = GetResolvedPreviewFeatureColumns(sourceTable, _lastProfile.InferredMapping);
        var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var rowIndex = 0; rowIndex < sourceTable.RowCount; rowIndex++)
        {
            var well = featureColumns.ReadWell(rowIndex);
            var plate = featureColumns.ReadPlate(rowIndex);
            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
            var value = ResolveThresholdPlotCategoryValue(sourceTable, rowIndex, metadata, plate, well, ThresholdPlotSubsetColumn, metadataColumns);
            values.Add(string.IsNullOrWhiteSpace(value) ? "(missing)" : value.Trim());
        }

        ReplaceCollection(
            ThresholdPlotSubsetValueOptions,
            values.ToArray());
    }

    /// <summary>
    /// The manual class layout column is checked first, then known metadata columns, then the table
    /// itself. A metadata column therefore wins over a table column of the same name. Every miss
    /// returns an empty string.
    /// </summary>
    private string ResolveThresholdPlotCategoryValue(
        AnalysisTable sourceTable,
        int sourceRowIndex,
        IReadOnlyDictionary<string, string>? metadataRow,
        string plate,
        string well,
        string column,
        IReadOnlySet<string> metadataColumns)
    {
        if (string.Equals(column, ManualClassLayoutMetadataColumn, StringComparison.OrdinalIgnoreCase))
        {
            return TryGetManualClassLayout(plate, well) ?? string.Empty;
        }

        if (metadataColumns.Contains(column))
        {
            return TryReadMetadataValue(metadataRow, column);
        }

        if (!sourceTable.TryGetString(sourceRowIndex, column, out var value) || string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Trim();
    }

    /// <summary>
    /// With no loaded data the facets are emptied. If either gate column is absent from the table
    /// or not numeric, both the facets and GatePlotPoints are emptied.
    /// </summary>
    private void RebuildHealthScatterFacets()
    {
        if (_lastSampleTable is null || _lastProfile is null)
        {
            ReplaceCollection(HealthScatterFacets, Array.Empty<ScatterPlotFacetViewModel>());
            return;
        }

        var sampleTable = _lastSampleTable;
        var mapping = _lastProfile.InferredMapping;
        var featureColumns = GetResolvedPreviewFeatureColumns(sampleTable, mapping);
        var imageReferenceColumn = ResolveImageReferenceColumn(sampleTable.Columns, mapping.ImageColumn);
        if (!sampleTable.TryGetNumericColumn(GateXColumn, out var xColumn) || !sampleTable.TryGetNumericColumn(GateYColumn, out var yColumn))
        {
            ReplaceCollection(HealthScatterFacets, Array.Empty<ScatterPlotFacetViewModel>());
            ReplaceCollection(GatePlotPoints, Array.Empty<ScatterPlotPoint>());
            return;
        }

        // The value and validity arrays are captured once so that the per-row callback indexes
        // them directly.
        var xValues = xColumn.Values;
        var xIsValid = xColumn.IsValid;
        var yValues = yColumn.Values;
        var yIsValid = yColumn.IsValid;

        BuildScatterFacets(
            sampleTable,
            null,
            HealthScatterPlotSettings,
            HealthScatterFacets,
            HealthScatterLegend,
            GateXColumn,
            GateYColumn,
            rowIndex =>
            {
                // Rows where either coordinate is invalid return null, and so produce no point.
                if (!xIsValid[rowIndex] || !yIsValid[rowIndex])
                {
                    return null;
                }

                var xValue = xValues[rowIndex];
                var yValue = yValues[rowIndex];
                var well = featureColumns.ReadWell(rowIndex);
                var field = featureColumns.ReadFov(rowIndex);
                var imageReference = TryReadImageReference(sampleTable, rowIndex, imageReferenceColumn);

                // Each point carries its well, field and image reference, along with a label built
                // from them.
                return new ScatterPlotPoint(
                    xValue,
                    yValue,
                    false,
                    imageReference,
                    well,
                    field,
                    BuildScatterPointLabel(well, field, imageReference));
            },
            GatePlotPoints);

        // The gate labels are updated after the facets and points have been rebuilt.
        UpdateGateLabels();
    }
}
