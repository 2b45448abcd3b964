/*
 * Builds the mapping that joins feature rows to plate-map metadata, and runs the main window's
 * step-by-step workflow navigation. Pseudo-column definitions are built lazily and kept in
 * _metadataPseudoColumnsCache until InvalidateMetadataPseudoColumns clears it.
 * ApplyMetadataMapping restores a saved mapping and clears that cache, so the next build reflects
 * the restored columns. RefreshConfigurationStatuses works out a state and summary for every
 * workflow step, then calls UpdateNavigationAvailability to enable or disable navigation items and
 * re-query the Back/Next commands. Back and Next move through WorkflowNavigationItems by index,
 * while Settings sits outside that list and is handled separately.
 */
using System.Diagnostics.CodeAnalysis;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia;
using Talbevia.Avalonia.Views;
using Talbevia.Core;
using Talbevia.Core.Models;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using static System.Math;
namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Collects the non-blank plate, well, row and column key names into a case-insensitive set.
    /// BuildSelectedMetadataGroupingColumns uses it to keep join keys out of the grouping columns,
    /// so a metadata column spelled "WELL" is excluded when the well key is "Well".
    /// </summary>
    private HashSet<string> BuildMetadataJoinColumnSet()
    {
        return new[] { MetadataPlateColumn, MetadataWellColumn, MetadataRowColumn, MetadataColumnColumn }
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The pseudo columns come from the shared cache, so a mapping built before
    /// InvalidateMetadataPseudoColumns runs carries the definitions cached at that time.
    /// </summary>
    private MetadataMapping BuildMetadataMapping()
    {
        var groupingColumns = BuildSelectedMetadataGroupingColumns();

        // GroupingColumns always start with Talbevia_Plate and Talbevia_Well, followed by the selected
        // metadata columns. A blank well column defaults to "Well".
        return new MetadataMapping
        {
            FeaturePlateColumn = "Talbevia_Plate",
            FeatureWellColumn = "Talbevia_Well",
            MetadataPlateColumn = BlankToNull(MetadataPlateColumn),
            MetadataWellColumn = FirstNonBlank(MetadataWellColumn, "Well"),
            MetadataRowColumn = BlankToNull(MetadataRowColumn),
            MetadataColumnColumn = BlankToNull(MetadataColumnColumn),
            MainMetadataColumn = BlankToNull(MetadataClassLayoutColumn),
            GroupingColumns = new[] { "Talbevia_Plate", "Talbevia_Well" }.Concat(groupingColumns).ToArray(),
            PseudoColumns = BuildMetadataPseudoColumns()
        };
    }

    /// <summary>
    /// The cache is not cleared here when inputs change. Any code that changes the metadata
    /// columns, remembered columns or derived-column settings must call
    /// InvalidateMetadataPseudoColumns before the next read.
    /// </summary>
    private IReadOnlyList<MetadataPseudoColumnDefinition> BuildMetadataPseudoColumns()
    {
        return _metadataPseudoColumnsCache ??= BuildMetadataPseudoColumnsCore();
    }

    private void InvalidateMetadataPseudoColumns()
    {
        _metadataPseudoColumnsCache = null;
    }

    /// <summary>
    /// Order matters because AddPseudoColumn keeps only the first definition of each name:
    /// remembered columns, then mlClassComplete and its derived copies, then system templates, then
    /// the no-dilution compound name. A remembered column whose name matches a system template
    /// therefore wins over the template.
    /// </summary>
    private IReadOnlyList<MetadataPseudoColumnDefinition> BuildMetadataPseudoColumnsCore()
    {
        var definitions = new List<MetadataPseudoColumnDefinition>();
        // A remembered mlClassComplete is dropped here so it is rebuilt below from the currently
        // selected source columns instead of an older saved list.
        foreach (var rememberedColumn in _rememberedMetadataPseudoColumns.Where(column => !IsMlClassCompleteColumn(column.Name)))
            AddPseudoColumn(definitions, rememberedColumn);

        var availableColumns = MetadataColumns.ToArray();
        // If no selected column resolves against the current metadata columns, neither
        // mlClassComplete nor any derived column is added.
        var sourceColumns = ResolveMlClassCompleteSelectedColumns(availableColumns);
        if (sourceColumns.Count > 0)
        {
            // Declared as a concatenation of the resolved source columns with a single space as
            // separator.
            AddPseudoColumn(definitions, new MetadataPseudoColumnDefinition
            {
                Name = "mlClassComplete",
                Kind = "concatenate",
                SourceColumns = sourceColumns,
                Separator = " ",
                IsSystem = false
            });

            // Talbevia_ names are skipped because they would collide with the feature-side join keys.
            // mlClassComplete is skipped because it was added just above.
            foreach (var derivedColumn in ParseDelimitedValues(MlClassCompleteDerivedColumns)
                .Where(name => !name.StartsWith("Talbevia_", StringComparison.OrdinalIgnoreCase))
                .Where(name => !IsMlClassCompleteColumn(name)))
            {
                // Each derived name receives the same definition as mlClassComplete under another
                // name. Names already present are dropped by AddPseudoColumn.
                AddPseudoColumn(definitions, new MetadataPseudoColumnDefinition
                {
                    Name = derivedColumn,
                    Kind = "concatenate",
                    SourceColumns = sourceColumns,
                    Separator = " ",
                    IsSystem = false
                });
            }
        }

        // Each template takes the first of its candidate columns that FindColumn locates among the
        // metadata columns. Templates with no match are skipped, so system pseudo columns appear
        // only when the metadata has a suitable column.
        foreach (var template in SystemMetadataPseudoColumnTemplates)
        {
            var sourceColumn = FindColumn(availableColumns, template.Candidates);
            if (string.IsNullOrWhiteSpace(sourceColumn))
                continue;

            AddPseudoColumn(definitions, new MetadataPseudoColumnDefinition
            {
                Name = template.Name,
                Kind = "source",
                SourceColumn = sourceColumn,
                IsSystem = true
            });
        }

        // A dedicated compound-name column without dilution is preferred and used with no
        // transform. Otherwise the source of the "TR compound name" system column added above is
        // reused and tagged with remove_dilution.
        var compoundNameSource = FindColumn(availableColumns, CompoundNameWithoutDilutionCandidates);
        var compoundNameTransform = string.Empty;
        if (string.IsNullOrWhiteSpace(compoundNameSource))
        {
            compoundNameSource = definitions
                .FirstOrDefault(column => string.Equals(column.Name, "TR compound name", StringComparison.OrdinalIgnoreCase))
                ?.SourceColumn;
            // The transform is set even when the fallback lookup finds nothing, but the check
            // below then skips the column entirely.
            compoundNameTransform = "remove_dilution";
        }

        if (!string.IsNullOrWhiteSpace(compoundNameSource))
        {
            AddPseudoColumn(definitions, new MetadataPseudoColumnDefinition
            {
                Name = "TR compound name, no dilution",
                Kind = "source",
                SourceColumn = compoundNameSource,
                Transform = BlankToNull(compoundNameTransform),
                IsSystem = true
            });
        }

        return definitions;
    }

    /// <summary>
    /// Rejects blank names and any name already in the list, comparing case-insensitively, so the
    /// first definition of a name always wins. Each add scans the whole list.
    /// </summary>
    private static void AddPseudoColumn(ICollection<MetadataPseudoColumnDefinition> definitions, MetadataPseudoColumnDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Name)
            || definitions.Any(item => string.Equals(item.Name, definition.Name, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        definitions.Add(definition);
    }

    /// <summary>
    /// Lists raw metadata columns, then pseudo-column names, then the manual class layout column
    /// when the manual plate map has entries. Blanks are removed and case-insensitive duplicates
    /// are collapsed, keeping the first spelling seen.
    /// </summary>
    private IReadOnlyList<string> BuildMetadataValueColumnOptions()
    {
        return MetadataColumns
            .Concat(BuildMetadataPseudoColumns().Select(column => column.Name))
            .Concat(_manualPlateMap.Count > 0 ? new[] { ManualClassLayoutMetadataColumn } : Array.Empty<string>())
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns an empty list when no class column is chosen, and the single column when a specific
    /// one is chosen. The "all" option expands to every metadata column plus the manual column,
    /// minus the join keys. For example, with columns Plate, Well, Compound and Dose and join keys
    /// Plate and Well, the result is Compound, Dose. Pseudo columns are not part of this expansion.
    /// </summary>
    private IReadOnlyList<string> BuildSelectedMetadataGroupingColumns()
    {
        if (string.IsNullOrWhiteSpace(MetadataClassLayoutColumn))
            return Array.Empty<string>();

        if (!IsAllMetadataClassLayout(MetadataClassLayoutColumn))
            return new[] { MetadataClassLayoutColumn };

        var excluded = BuildMetadataJoinColumnSet();
        return MetadataColumns
            .Concat(_manualPlateMap.Count > 0 ? new[] { ManualClassLayoutMetadataColumn } : Array.Empty<string>())
            .Where(column => !excluded.Contains(column))
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsAllMetadataClassLayout(string value)
    {
        return string.Equals(value, AllMetadataClassLayoutOption, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any one of three signals counts: a remembered last definition, a non-empty parsed column
    /// order, or an existing output file. The file check touches the disk on every call.
    /// </summary>
    private bool HasDefinedMlClassComplete()
    {
        return _lastMlClassCompleteDefinition != null
            || HasMlClassCompleteColumnOrder()
            || (!string.IsNullOrWhiteSpace(MlClassCompleteOutputPath) && File.Exists(MlClassCompleteOutputPath));
    }

    private static bool IsMlClassCompleteColumn(string value)
    {
        return string.Equals(value, "mlClassComplete", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the state changes, the early return leaves all notification to the IsSidebarExpanded
    /// setter. The forced refresh applies only when the state is already as requested, and
    /// re-raises SidebarWidth so bound layout rereads it.
    /// </summary>
    internal void SetSidebarExpanded(bool isExpanded, bool forceLayoutRefresh = false)
    {
        if (IsSidebarExpanded != isExpanded)
        {
            IsSidebarExpanded = isExpanded;
            return;
        }

        if (forceLayoutRefresh)
        {
            OnPropertyChanged(nameof(SidebarWidth));
        }
    }

    private void ToggleSidebar()
    {
        IsSidebarExpanded = !IsSidebarExpanded;
    }

    /// <summary>
    /// Settings is not part of WorkflowNavigationItems, which is why Back and Next treat it as a
    /// special case.
    /// </summary>
    private void OpenSettings()
    {
        SelectedNavigationItem = SettingsNavigationItem;
    }

    /// <summary>
    /// From Settings, going back is possible only when a workflow item was remembered. Elsewhere it
    /// needs an index above zero, so the first item and items outside the workflow list (index -1)
    /// both return false.
    /// </summary>
    private bool CanNavigateBack()
    {
        if (SelectedNavigationItem is null)
            return false;

        if (SelectedNavigationItem == SettingsNavigationItem)
            return _lastWorkflowNavigationItem is not null;

        return WorkflowNavigationItems.IndexOf(SelectedNavigationItem) > 0;
    }

    /// <summary>
    /// From Settings this returns to the remembered workflow item, or to the first item when none
    /// is remembered. Otherwise it steps back one index without checking IsEnabled on the previous
    /// item.
    /// </summary>
    private void NavigateBack()
    {
        if (SelectedNavigationItem == SettingsNavigationItem)
        {
            SelectedNavigationItem = _lastWorkflowNavigationItem ?? WorkflowNavigationItems.FirstOrDefault();
            return;
        }

        var currentIndex = SelectedNavigationItem is null ? -1 : WorkflowNavigationItems.IndexOf(SelectedNavigationItem);
        if (currentIndex > 0)
            SelectedNavigationItem = WorkflowNavigationItems[currentIndex - 1];
    }

    private bool CanNavigateNext()
    {
        return GetNextWorkflowItem() is not null;
    }

    /// <summary>
    /// A disabled next item is not selected; the user gets a message instead. For example, a
    /// disabled "Health" item with reason "Inspect the feature table first." produces "Before
    /// continuing to Health: Inspect the feature table first."
    /// </summary>
    private void NavigateNext()
    {
        var nextItem = GetNextWorkflowItem();
        if (nextItem is null)
            return;

        if (!nextItem.IsEnabled)
        {
            NavigationMessage = $"Before continuing to {nextItem.Title}: {EnsureSentence(nextItem.DisabledReason)}";
            return;
        }

        SelectedNavigationItem = nextItem;
    }

    /// <summary>
    /// Returns null when nothing is selected, Settings is selected, the item is not in the list, or
    /// it is the last one. Disabled items are still returned, so CanNavigateNext stays true and
    /// NavigateNext can explain why it cannot move.
    /// </summary>
    private NavigationItemViewModel? GetNextWorkflowItem()
    {
        if (SelectedNavigationItem is null || SelectedNavigationItem == SettingsNavigationItem)
            return null;

        var currentIndex = WorkflowNavigationItems.IndexOf(SelectedNavigationItem);
        if (currentIndex < 0 || currentIndex >= WorkflowNavigationItems.Count - 1)
            return null;

        return WorkflowNavigationItems[currentIndex + 1];
    }

    /// <summary>
    /// Trims the text and adds a final period when missing, so "  Choose a file " becomes "Choose a
    /// file.". A blank reason becomes the default sentence.
    /// </summary>
    private static string EnsureSentence(string value)
    {
        var message = string.IsNullOrWhiteSpace(value) ? "Complete the required configuration first." : value.Trim();
        return message.EndsWith(".", StringComparison.Ordinal) ? message : $"{message}.";
    }

    /// <summary>
    /// Rebuilds the previews for the step being shown. Health gates and Populations rebuild on
    /// every visit, and Populations also clears its dirty flag. Density and Thresholds rebuild only
    /// while their dirty flag is set, and clear it before building. Titles without a branch do
    /// nothing.
    /// </summary>
    private void RefreshSelectedWorkflowView(string title)
    {
        if (string.Equals(title, "Prediction", StringComparison.OrdinalIgnoreCase))
        {
            RebuildPredictionFeatureOptions();
            return;
        }

        if (string.Equals(title, "Analysis", StringComparison.OrdinalIgnoreCase))
        {
            RefreshAnalysisWorkspacePreviews();
            return;
        }

        if (string.Equals(title, "Aggregated analysis", StringComparison.OrdinalIgnoreCase))
        {
            RefreshAggregatedAnalysisWorkspacePreviews();
            return;
        }

        if (string.Equals(title, "Health gates", StringComparison.OrdinalIgnoreCase))
        {
            BuildHealthGatePreview();
            BuildHealthGateStepPlot();
            RefreshScatterGateOverlays();
            return;
        }

        if (string.Equals(title, "Populations", StringComparison.OrdinalIgnoreCase))
        {
            _populationPreviewDirty = false;
            BuildPopulationPreview();
            RefreshScatterGateOverlays();
            return;
        }

        if (string.Equals(title, "Density", StringComparison.OrdinalIgnoreCase) && _densityPreviewDirty)
        {
            _densityPreviewDirty = false;
            BuildDensityPreview();
            return;
        }

        if (string.Equals(title, "Thresholds", StringComparison.OrdinalIgnoreCase) && _thresholdPreviewDirty)
        {
            _thresholdPreviewDirty = false;
            BuildThresholdPreview();
        }
    }

    private bool CanInspectFeatureTable()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(FeatureTablePath) && File.Exists(FeatureTablePath);
    }

    /// <summary>
    /// The output folder only has to be non-blank here; unlike the feature table, its existence is
    /// not checked.
    /// </summary>
    private bool CanRunAnalysis()
    {
        return !IsBusy
            && !string.IsNullOrWhiteSpace(FeatureTablePath)
            && File.Exists(FeatureTablePath)
            && !string.IsNullOrWhiteSpace(OutputFolderPath);
    }

    private bool CanLoadMetadata()
    {
        return !IsBusy && !string.IsNullOrWhiteSpace(MetadataPath) && File.Exists(MetadataPath);
    }

    /// <summary>
    /// Any one of the four paths is enough, and none of them has to exist on disk.
    /// </summary>
    private bool HasRestorableState()
    {
        return !string.IsNullOrWhiteSpace(ManifestPath)
            || !string.IsNullOrWhiteSpace(SettingsPath)
            || !string.IsNullOrWhiteSpace(FeatureTablePath)
            || !string.IsNullOrWhiteSpace(MetadataPath);
    }

    private bool CanGenerateMlClassComplete()
    {
        return !IsBusy && HasMlClassCompleteSourceConfig() && HasMlClassCompleteColumnOrder();
    }

    /// <summary>
    /// Requires an existing metadata file plus either a well column or both a row and a column
    /// column. A row column alone is not enough.
    /// </summary>
    private bool HasMlClassCompleteSourceConfig()
    {
        return !string.IsNullOrWhiteSpace(MetadataPath)
            && File.Exists(MetadataPath)
            && (!string.IsNullOrWhiteSpace(MetadataWellColumn)
                || (!string.IsNullOrWhiteSpace(MetadataRowColumn) && !string.IsNullOrWhiteSpace(MetadataColumnColumn)));
    }

    /// <summary>
    /// A null mapping is ignored. Each key passes the current value last, so it is kept whenever
    /// the saved value is blank.
    /// </summary>
    private void ApplyMetadataMapping(MetadataMapping mapping)
    {
        if (mapping is null)
            return;

        MetadataPlateColumn = FirstNonBlank(mapping.MetadataPlateColumn, MetadataPlateColumn);
        MetadataWellColumn = FirstNonBlank(mapping.MetadataWellColumn, MetadataWellColumn);
        MetadataRowColumn = FirstNonBlank(mapping.MetadataRowColumn, MetadataRowColumn);
        MetadataColumnColumn = FirstNonBlank(mapping.MetadataColumnColumn, MetadataColumnColumn);
        // Falls back to the first grouping column without the Talbevia_ prefix. BuildMetadataMapping
        // puts Talbevia_Plate and Talbevia_Well first, so this recovers the user's class column from a
        // mapping saved without MainMetadataColumn.
        MetadataClassLayoutColumn = FirstNonBlank(
            mapping.MainMetadataColumn,
            mapping.GroupingColumns.FirstOrDefault(column => !column.StartsWith("Talbevia_", StringComparison.OrdinalIgnoreCase)),
            MetadataClassLayoutColumn);
        // Replaces the remembered pseudo columns and clears the cache. Without this,
        // BuildMetadataPseudoColumns would keep serving the list built before the restore.
        _rememberedMetadataPseudoColumns = mapping.PseudoColumns;
        InvalidateMetadataPseudoColumns();
        var mlClassComplete = mapping.PseudoColumns.FirstOrDefault(column => IsMlClassCompleteColumn(column.Name));
        if (mlClassComplete is not null)
        {
            // Prefers SourceColumns, then the single SourceColumn, then nothing. SourceColumns
            // [Compound, Dose] gives "Compound, Dose", and the empty case sets an empty selection.
            var sourceColumns = mlClassComplete.SourceColumns.Count > 0
                ? mlClassComplete.SourceColumns
                : string.IsNullOrWhiteSpace(mlClassComplete.SourceColumn)
                    ? Array.Empty<string>()
                    : new[] { mlClassComplete.SourceColumn };
            MlClassCompleteSelectedColumns = string.Join(", ", sourceColumns);
        }
        // Runs last so the class layout options reflect the restored columns and the restored
        // pseudo-column cache state.
        RefreshMetadataClassLayoutOptions();
    }

    private bool HasMlClassCompleteColumnOrder()
    {
        return ParseMlClassCompleteColumnOrder().Count > 0;
    }

    /// <summary>
    /// Import and Settings are always enabled. Plate map needs a feature file, an inspection or
    /// loaded metadata. Prediction also needs metadata. For Export, the reason shown is the
    /// inspection reason when there is no profile, the output-folder prompt when the folder is
    /// blank, and otherwise the blocking error or a generic fallback.
    /// </summary>
    private void UpdateNavigationAvailability()
    {
        var hasFeatureFile = !string.IsNullOrWhiteSpace(FeatureTablePath) && File.Exists(FeatureTablePath);
        var hasInspection = _lastProfile is not null;
        var hasMetadata = _metadataTable is not null;
        var isRunAllowed = hasFeatureFile && !string.IsNullOrWhiteSpace(OutputFolderPath) && !HasBlockingConfigurationError();
        var reason = hasFeatureFile ? "Inspect the feature table first." : "Choose a valid feature table first.";

        SetNavigationEnabled("Import", true);
        SetNavigationEnabled("Plate map", hasFeatureFile || hasInspection || hasMetadata, "Choose a valid feature table or load a metadata file first.");
        SetNavigationEnabled("Health", hasInspection, reason);
        SetNavigationEnabled("Health gates", hasInspection, reason);
        SetNavigationEnabled("Populations", hasInspection, reason);
        SetNavigationEnabled("Density", hasInspection, reason);
        SetNavigationEnabled("Thresholds", hasInspection, reason);
        SetNavigationEnabled("Analysis", hasInspection, reason);
        SetNavigationEnabled("Aggregation", hasInspection, reason);
        SetNavigationEnabled("Aggregated analysis", IsAggregationCurrent, HasAggregationResult ? "The upstream analysis changed; prepare and recreate the aggregation." : "Create an aggregated dataset first.");
        SetNavigationEnabled("Dose response", IsAggregationCurrent, HasAggregationResult ? "The aggregate is stale; prepare and recreate it before dose-response fitting." : "Create an aggregated dataset first.");
        SetNavigationEnabled("Prediction", hasInspection && hasMetadata, hasInspection ? "Load a plate map with class metadata first." : reason);
        SetNavigationEnabled("Settings", true);
        SetNavigationEnabled("Export", hasInspection && isRunAllowed, hasInspection
            ? !string.IsNullOrWhiteSpace(OutputFolderPath) ? GetBlockingConfigurationError() ?? "Resolve invalid workflow settings first." : "Choose an output folder first."
            : reason);

        // Enabled states and the next title may have changed above, so the commands and
        // NextNavigationTitle are re-queried.
        NavigateBackCommand.RaiseCanExecuteChanged();
        NavigateNextCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(NextNavigationTitle));
    }

    /// <summary>
    /// An unknown title is ignored. Disabling the selected item moves the selection to the first
    /// enabled item, or to null when none is enabled. Import is enabled first in
    /// UpdateNavigationAvailability, so it is normally available as that target.
    /// </summary>
    private void SetNavigationEnabled(string title, bool isEnabled, string disabledReason = "")
    {
        var item = NavigationItems.FirstOrDefault(candidate => string.Equals(candidate.Title, title, StringComparison.OrdinalIgnoreCase));
        if (item is null)
            return;

        item.IsEnabled = isEnabled;
        // The reason is cleared on enable so outdated text is not shown for an available step.
        item.DisabledReason = isEnabled ? string.Empty : disabledReason;

        if (!isEnabled && SelectedNavigationItem == item)
        {
            SelectedNavigationItem = NavigationItems.FirstOrDefault(candidate => candidate.IsEnabled);
        }
    }

    /// <summary>
    /// Failures are detected by message prefixes, so messages set elsewhere must keep those exact
    /// leading words for the Error state to appear.
    /// </summary>
    private void RefreshConfigurationStatuses()
    {
        var hasFeatureFile = !string.IsNullOrWhiteSpace(FeatureTablePath) && File.Exists(FeatureTablePath);
        var hasInspectionFailure = StatusMessage.StartsWith("Feature table inspection failed:", StringComparison.OrdinalIgnoreCase)
            || StatusMessage.StartsWith("Manifest load failed:", StringComparison.OrdinalIgnoreCase)
            || StatusMessage.StartsWith("Settings load failed:", StringComparison.OrdinalIgnoreCase);
        var hasMissingFeatureFile = !string.IsNullOrWhiteSpace(FeatureTablePath) && !File.Exists(FeatureTablePath);
        // Import precedence runs Error (failed load or missing file), then Done (profile present),
        // then Active (file exists), then Waiting.
        SetNavigationStep(
            "Import",
            hasInspectionFailure || hasMissingFeatureFile ? WorkflowStepState.Error : _lastProfile is not null ? WorkflowStepState.Done : hasFeatureFile ? WorkflowStepState.Active : WorkflowStepState.Waiting,
            hasInspectionFailure ? "Inspection failed" : hasMissingFeatureFile ? "Feature file not found" : _lastProfile is not null ? "Feature table inspected" : hasFeatureFile ? "Ready to inspect" : "Choose inputs");

        var hasPlateMap = _metadataTable is not null || _manualPlateMap.Count > 0;
        var hasMetadataLoadFailure = MetadataStatus.StartsWith("Metadata load failed:", StringComparison.OrdinalIgnoreCase)
            || MetadataStatus.StartsWith("Plate map load failed:", StringComparison.OrdinalIgnoreCase);
        var hasMissingMetadataFile = !string.IsNullOrWhiteSpace(MetadataPath) && !File.Exists(MetadataPath);
        SetNavigationStep(
            "Plate map",
            hasMetadataLoadFailure || hasMissingMetadataFile ? WorkflowStepState.Error : hasPlateMap ? WorkflowStepState.Done : !string.IsNullOrWhiteSpace(MetadataPath) ? WorkflowStepState.Active : WorkflowStepState.Waiting,
            hasMetadataLoadFailure ? "Load failed" : hasMissingMetadataFile ? "Metadata file not found" : hasPlateMap ? _metadataTable is not null ? "Plate map assigned" : "Manual classes assigned" : !string.IsNullOrWhiteSpace(MetadataPath) ? "Ready to load" : "Not assigned");

        // The Health step shows Error only when a profile exists, the gate is invalid and some
        // gate field has input. An untouched gate shows Active "Needs gate" instead.
        // GetBlockingConfigurationError still counts "Choose both gate axes" once a profile
        // exists, so Export is disabled until both axes are chosen.
        var primaryGateError = GetPrimaryGateError();
        var hasPrimaryGate = _lastProfile is not null && primaryGateError is null;
        SetNavigationStep(
            "Health",
            _lastProfile is null || primaryGateError is null || !HasPrimaryGateInput()
                ? hasPrimaryGate ? WorkflowStepState.Done : _lastProfile is null ? WorkflowStepState.Waiting : WorkflowStepState.Active
                : WorkflowStepState.Error,
            _lastProfile is not null && primaryGateError is not null && HasPrimaryGateInput()
                ? primaryGateError
                : hasPrimaryGate ? "Gate configured" : _lastProfile is not null ? "Needs gate" : "Not configured");

        var healthGateError = GetHealthGateError();
        SetNavigationStep(
            "Health gates",
            healthGateError is null
                ? HealthGateSteps.Count > 0 ? WorkflowStepState.Done : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting
                : WorkflowStepState.Error,
            healthGateError ?? (HealthGateSteps.Count > 0 ? $"{HealthGateSteps.Count:N0} gate(s) configured" : "Optional; not configured"));

        var populationGateError = GetPopulationGateError();
        SetNavigationStep(
            "Populations",
            populationGateError is null
                ? PopulationGates.Count > 0 ? WorkflowStepState.Done : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting
                : WorkflowStepState.Error,
            populationGateError ?? (PopulationGates.Count > 0 ? $"{PopulationGates.Count:N0} gate(s) configured" : "Optional; not configured"));

        // Density is Done only with a profile, at least one density well, no configuration error,
        // and at least one non-blank cell-count bound.
        var densityConfigurationError = GetDensityConfigurationError();
        var hasDensityLoadFailure = CellDataLoadStatus.StartsWith("Exact FOV density load failed:", StringComparison.OrdinalIgnoreCase);
        var hasDensityConfiguration = _lastProfile is not null && DensityWells.Count > 0 && densityConfigurationError is null
            && (!string.IsNullOrWhiteSpace(DensityMinimumCellCount) || !string.IsNullOrWhiteSpace(DensityMaximumCellCount));
        SetNavigationStep(
            "Density",
            densityConfigurationError is not null || hasDensityLoadFailure ? WorkflowStepState.Error
                : hasDensityConfiguration ? WorkflowStepState.Done : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting,
            densityConfigurationError ?? (hasDensityLoadFailure ? "FOV density load failed" : hasDensityConfiguration ? "QC range configured" : _lastProfile is not null ? "Optional; preview pending" : "Not configured"));

        var thresholdConfigurationError = GetThresholdConfigurationError();
        // Counts schemes that have a source column and a threshold parsing under invariant
        // culture. "0.5" counts, while "0,5" does not, because Float style excludes group
        // separators.
        var configuredThresholds = ThresholdSchemes.Count(scheme => !string.IsNullOrWhiteSpace(scheme.SourceColumn) && double.TryParse(scheme.ThresholdValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        SetNavigationStep(
            "Thresholds",
            thresholdConfigurationError is null
                ? configuredThresholds > 0 ? WorkflowStepState.Done : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting
                : WorkflowStepState.Error,
            thresholdConfigurationError ?? (configuredThresholds > 0 ? $"{configuredThresholds:N0} scheme(s) configured" : "Optional; not configured"));

        SetNavigationStep(
            "Analysis",
            AnalysisWorkspace.Blocks.Count > 0 ? WorkflowStepState.Done : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting,
            AnalysisWorkspace.Blocks.Count > 0
                ? $"{AnalysisWorkspace.Blocks.Count:N0} block(s)"
                : "No blocks");

        // Failure prefixes win. After them, a current aggregate is Done, a current prepared source
        // is Active, and a stale prepared source is Warning.
        var preparedSourceCurrent = IsPreparedAggregationSourceCurrent;
        SetNavigationStep(
            "Aggregation",
            AggregationStatus.StartsWith("Aggregation failed:", StringComparison.OrdinalIgnoreCase)
                || AggregationStatus.StartsWith("Aggregation preparation failed:", StringComparison.OrdinalIgnoreCase) ? WorkflowStepState.Error
                : IsAggregationCurrent ? WorkflowStepState.Done
                : preparedSourceCurrent ? WorkflowStepState.Active
                : HasPreparedAggregationSource ? WorkflowStepState.Warning
                : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting,
            IsAggregationCurrent ? $"{_aggregationResult!.Dataset.Table.RowCount:N0} {_aggregationResult.Dataset.Level} row(s)"
                : preparedSourceCurrent ? "Review keys and create"
                : HasPreparedAggregationSource ? "Source is stale" : "Not prepared");

        SetNavigationStep(
            "Aggregated analysis",
            IsAggregationCurrent ? AggregatedAnalysisWorkspace.Blocks.Count > 0 ? WorkflowStepState.Done : WorkflowStepState.Active
                : HasAggregationResult ? WorkflowStepState.Warning : _lastProfile is not null ? WorkflowStepState.Waiting : WorkflowStepState.Waiting,
            IsAggregationCurrent ? AggregatedAnalysisWorkspace.Blocks.Count > 0 ? $"{AggregatedAnalysisWorkspace.Blocks.Count:N0} block(s)" : "Ready for plots"
                : HasAggregationResult ? "Aggregate is stale" : "No aggregate");

        // These two steps are only overwritten while they have no fits or metrics; once results
        // exist, their state is left untouched here.
        if (DoseResponseFits.Count == 0)
            SetNavigationStep("Dose response", IsAggregationCurrent ? WorkflowStepState.Active : WorkflowStepState.Waiting, IsAggregationCurrent ? "Not run" : "No aggregate");
        if (PredictionClassMetrics.Count == 0)
            SetNavigationStep("Prediction", _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting, "Not run");
        // A failed run or any blocking configuration error marks Export as Error. The summary
        // shows the run failure first, then the blocking error text.
        SetNavigationStep(
            "Export",
            StatusMessage.StartsWith("Analysis run failed:", StringComparison.OrdinalIgnoreCase) || HasBlockingConfigurationError() ? WorkflowStepState.Error
                : ExportedFiles.Count > 0 ? WorkflowStepState.Done : _lastProfile is not null ? WorkflowStepState.Active : WorkflowStepState.Waiting,
            StatusMessage.StartsWith("Analysis run failed:", StringComparison.OrdinalIgnoreCase) ? "Run failed"
                : GetBlockingConfigurationError() ?? (ExportedFiles.Count > 0 ? $"{ExportedFiles.Count:N0} file(s) written" : "Not run"));

        // Called last so enablement is refreshed in the same pass as the step statuses.
        UpdateNavigationAvailability();
    }

    private bool HasBlockingConfigurationError()
    {
        return GetBlockingConfigurationError() is not null;
    }

    /// <summary>
    /// Returns null before inspection, so nothing blocks then. After inspection it returns the
    /// first error in a fixed order: primary gate, health gates, populations, density, thresholds.
    /// </summary>
    private string? GetBlockingConfigurationError()
    {
        if (_lastProfile is null)
            return null;

        return GetPrimaryGateError()
            ?? GetHealthGateError()
            ?? GetPopulationGateError()
            ?? GetDensityConfigurationError()
            ?? GetThresholdConfigurationError();
    }

    /// <summary>
    /// True as soon as any of the six gate fields has text, which lets RefreshConfigurationStatuses
    /// tell an untouched gate from one that is invalid.
    /// </summary>
    private bool HasPrimaryGateInput()
    {
        return !string.IsNullOrWhiteSpace(GateXColumn)
            || !string.IsNullOrWhiteSpace(GateYColumn)
            || !string.IsNullOrWhiteSpace(GateXMinimum)
            || !string.IsNullOrWhiteSpace(GateXMaximum)
            || !string.IsNullOrWhiteSpace(GateYMinimum)
            || !string.IsNullOrWhiteSpace(GateYMaximum);
    }

    /// <summary>
    /// Both axes must be chosen before ranges are checked. X is validated before Y, and only the
    /// first error is returned.
    /// </summary>
    private string? GetPrimaryGateError()
    {
        if (string.IsNullOrWhiteSpace(GateXColumn) || string.IsNullOrWhiteSpace(GateYColumn))
            return "Choose both gate axes";

        return ValidateRequiredRange(GateXMinimum, GateXMaximum, "X gate") ?? ValidateRequiredRange(GateYMinimum, GateYMaximum, "Y gate");
    }
}
