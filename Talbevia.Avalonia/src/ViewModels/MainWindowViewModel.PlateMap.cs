/*
 * Validates gate, density and threshold settings, keeps workflow and navigation step states in
 * step, and builds the plate map grid, legend and metadata option lists. Validators return the
 * first problem as a message, or null when the settings pass. BuildPlateGrid merges wells seen in
 * the feature data, wells in the metadata table, and manual class assignments held in
 * _manualPlateMap, scoped to the selected preview plate or to all plates. Metadata column choices
 * are resolved against new column lists and then announced with
 * NotifyMetadataColumnSelectionsChanged. Metadata preview rebuilds are debounced: each queued
 * request cancels the previous one, and the work runs later on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.ViewModels;
using Talbevia.Core;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Only enabled health gates are checked, so a disabled gate may stay incomplete. Missing axes
    /// are reported before range problems, and the gate name falls back to "Health gate" for the
    /// message prefix.
    /// </summary>
    private string GetHealthGateError()
    {
        foreach (var gate in HealthGateSteps.Where(step => step.IsEnabled))
        {
            if (string.IsNullOrWhiteSpace(gate.XColumn) || string.IsNullOrWhiteSpace(gate.YColumn))
            {
                return FirstNonBlank(gate.Name, "Health gate") + " needs both axes";
            }

            // The ?? chain checks the Y range only when the X range passes, so at most one range
            // message is returned per gate.
            var rangeError = ValidateOptionalRange(gate.XMinimum, gate.XMaximum, "X range")
                ?? ValidateOptionalRange(gate.YMinimum, gate.YMaximum, "Y range");
            if (rangeError is not null)
            {
                return FirstNonBlank(gate.Name, "Health gate") + ": " + rangeError;
            }
        }

        return null;
    }

    /// <summary>
    /// Every population gate is checked, with no enabled filter. Checks run in a fixed order:
    /// source population, axes, polygon size, then ranges. Only the first failure is returned.
    /// </summary>
    private string GetPopulationGateError()
    {
        foreach (var gate in PopulationGates)
        {
            var label = FirstNonBlank(gate.Name, "Population");
            if (string.IsNullOrWhiteSpace(gate.SourceKey))
            {
                return label + " needs a source population";
            }

            if (string.IsNullOrWhiteSpace(gate.XColumn) || string.IsNullOrWhiteSpace(gate.YColumn))
            {
                return label + " needs both axes";
            }

            // Only polygon gates need points. For example, a polygon with 2 points fails here,
            // while other shapes skip this check whatever their point list holds.
            if (gate.Shape == PopulationGateShape.Polygon && gate.PolygonPoints.Count < 3)
            {
                return label + " needs at least 3 polygon points";
            }

            var rangeError = ValidateOptionalRange(gate.XMinimum, gate.XMaximum, "X range")
                ?? ValidateOptionalRange(gate.YMinimum, gate.YMaximum, "Y range");
            if (rangeError is not null)
            {
                return label + ": " + rangeError;
            }
        }

        return null;
    }

    /// <summary>
    /// Empty density limits mean no limit, so two blank fields pass at once. Each filled field must
    /// parse as a non-negative invariant-culture integer. For example, "-1", "1.5" and "abc" all
    /// give the whole-number message.
    /// </summary>
    private string GetDensityConfigurationError()
    {
        if (string.IsNullOrWhiteSpace(DensityMinimumCellCount) && string.IsNullOrWhiteSpace(DensityMaximumCellCount))
        {
            return null;
        }

        // && binds tighter than ||, so this reads as (minimum given and bad) or (maximum given and
        // bad).
        if (!string.IsNullOrWhiteSpace(DensityMinimumCellCount)
            && (!int.TryParse(DensityMinimumCellCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var min) || min < 0)
            || !string.IsNullOrWhiteSpace(DensityMaximumCellCount)
            && (!int.TryParse(DensityMaximumCellCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var max) || max < 0))
        {
            return "Density limits must be non-negative whole numbers";
        }

        // A blank value fails TryParse, so the order check runs only when both limits are given.
        // For example, min "50" and max "10" gives the exceeds message, and min "50" alone passes.
        if (int.TryParse(DensityMinimumCellCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMin)
            && int.TryParse(DensityMaximumCellCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMax)
            && parsedMin > parsedMax)
        {
            return "Density minimum exceeds maximum";
        }

        return null;
    }

    /// <summary>
    /// Schemes with no source column are skipped even if their value is junk. Text such as "NaN"
    /// can parse, and IsFinite then rejects it.
    /// </summary>
    private string GetThresholdConfigurationError()
    {
        foreach (var scheme in ThresholdSchemes.Where(scheme => !string.IsNullOrWhiteSpace(scheme.SourceColumn)))
        {
            if (!double.TryParse(scheme.ThresholdValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold) || !double.IsFinite(threshold))
            {
                return FirstNonBlank(scheme.Name, "Threshold") + " has an invalid value";
            }
        }

        return null;
    }

    /// <summary>
    /// Unlike the optional variant, a blank bound fails to parse here and gives "limits are
    /// invalid". Equal bounds pass, because only minimum &gt; maximum is an error.
    /// </summary>
    private static string ValidateRequiredRange(string minimumText, string maximumText, string label)
    {
        if (!TryParseFinite(minimumText, out var minimum)
            || !TryParseFinite(maximumText, out var maximum))
        {
            return label + " limits are invalid";
        }

        return minimum > maximum ? label + " minimum exceeds maximum" : null;
    }

    /// <summary>
    /// Either bound may be blank, a filled bound must be finite, and order is compared only when
    /// both are filled. For example: ("5","") gives null, ("5","2") gives "X range minimum exceeds
    /// maximum", and ("abc","") gives "X range is invalid".
    /// </summary>
    private static string ValidateOptionalRange(string minimumText, string maximumText, string label)
    {
        var hasMinimum = !string.IsNullOrWhiteSpace(minimumText);
        var hasMaximum = !string.IsNullOrWhiteSpace(maximumText);
        if ((hasMinimum && !TryParseFinite(minimumText, out _))
            || (hasMaximum && !TryParseFinite(maximumText, out _)))
        {
            return label + " is invalid";
        }

        // The values are parsed again here only to compare them. The earlier check has already
        // ensured that any filled value parses.
        return hasMinimum && hasMaximum
            && TryParseFinite(minimumText, out var minimum)
            && TryParseFinite(maximumText, out var maximum)
            && minimum > maximum
            ? label + " minimum exceeds maximum"
            : null;
    }

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
    /// separator. So with the invariant culture "1.5e3" parses and "1,5" does not. Infinite or NaN
    /// results return false.
    /// </summary>
    private static bool TryParseFinite(string value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result)
            && double.IsFinite(result);
    }

    /// <summary>
    /// Titles match case-insensitively, and an unknown title is silently ignored.
    /// </summary>
    private void SetNavigationStep(string title, WorkflowStepState state, string status)
    {
        var item = NavigationItems.FirstOrDefault(candidate =>
            string.Equals(candidate.Title, title, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return;
        }

        item.State = state;
        item.Status = status;
    }

    /// <summary>
    /// When no workflow step matches, the method returns before touching navigation, so the
    /// navigation item is not updated either. The "Plate layout" step is mirrored onto the
    /// navigation item titled "Plate map"; every other name is used unchanged.
    /// </summary>
    private void SetStep(string name, WorkflowStepState state, string status)
    {
        var step = WorkflowSteps.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (step is null)
        {
            return;
        }

        step.State = state;
        step.Status = status;
        var navigationTitle = string.Equals(name, "Plate layout", StringComparison.OrdinalIgnoreCase)
            ? "Plate map"
            : name;
        SetNavigationStep(navigationTitle, state, status);
    }

    /// <summary>
    /// _isApplyingFeatureProfile stays true for all the assignments below and is cleared in finally
    /// even if one throws. GateAutoFitView and the axis label notifications run after the flag is
    /// cleared.
    /// </summary>
    private void ApplyProfile(FeatureTableProfile profile)
    {
        _isApplyingFeatureProfile = true;
        try
        {
            // N0 uses the current culture's group separator, so 12345 rows shows as "12,345 rows"
            // under en-US.
            TableShape = $"{profile.DataRowCount:N0} rows | {profile.ColumnCount:N0} columns | {FormatDelimiter(profile.Delimiter)}";
            ChannelsLine = FormatList(profile.ChannelTokens, 16);
            PlateIdsLine = FormatList(profile.PlateIds, 16);
            // Field-of-view numbers are formatted with the invariant culture before being listed,
            // capped by the limit passed to FormatList.
            var fieldOfViewValues = new string[profile.FieldsOfView.Count];
            for (var i = 0; i < profile.FieldsOfView.Count; i++)
            {
                fieldOfViewValues[i] = profile.FieldsOfView[i].ToString(CultureInfo.InvariantCulture);
            }
            FieldOfViewLine = FormatList(fieldOfViewValues, 16);
            UpdatePreviewPlateOptions(profile.PlateIds);
            RefreshPredictionHoldoutUnitOptions();
            OnPropertyChanged(nameof(ManualPlateScopeStatus));

            // The current axis is passed first, so an existing choice is kept and the inferred
            // nuclear columns only fill blanks.
            GateXColumn = FirstNonBlank(GateXColumn, profile.InferredMapping.NuclearAreaColumn);
            GateYColumn = FirstNonBlank(GateYColumn, profile.InferredMapping.NuclearIntensityColumn);

            // A marker is picked only when no threshold source is set. The loop takes the first
            // entry in the mapping's enumeration order, then breaks.
            if (string.IsNullOrWhiteSpace(ThresholdSourceColumn) && profile.InferredMapping.MarkerIntensityColumns.Count > 0)
            {
                foreach (var marker in profile.InferredMapping.MarkerIntensityColumns)
                {
                    MarkerName = marker.Key;
                    ThresholdSourceColumn = marker.Value;
                    break;
                }
            }

            BuildFastThresholdCandidateOptions(profile, chooseBestIfMissing: true);
        }
        finally
        {
            _isApplyingFeatureProfile = false;
        }

        GateAutoFitView = true;
        OnPropertyChanged(nameof(GateXAxisLabel));
        OnPropertyChanged(nameof(GateYAxisLabel));
    }

    /// <summary>
    /// Tiles are rebuilt from scratch each time. The names of the selected wells are captured first
    /// so the selection can be restored on the new tiles, matching case-insensitively.
    /// </summary>
    private void BuildPlateGrid(FeatureTableProfile profile)
    {
        var manualPlate = GetSelectedManualPlate();
        // The set stays null when nothing is selected, and every new tile is then left unselected.
        HashSet<string> selectedWells = null;
        foreach (var well in PlateWells)
        {
            if (well.IsSelected)
            {
                selectedWells ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                selectedWells.Add(well.Well);
            }
        }

        // With neither a feature profile nor metadata, both the grid and the legend are emptied.
        if (profile is null && _metadataTable is null)
        {
            ReplaceCollection(PlateWells, Array.Empty<WellTileViewModel>());
            ReplaceCollection(PlateMapLegend, Array.Empty<PlateMapLegendItemViewModel>());
            return;
        }

        var observedWells = BuildObservedPlateMapWells(profile, manualPlate);
        var metadataByWell = BuildMetadataByWellForPlateMap(manualPlate);
        var allWells = new HashSet<string>(observedWells, StringComparer.OrdinalIgnoreCase);
        foreach (var well in metadataByWell.Keys)
        {
            allWells.Add(well);
        }

        // With one plate selected, or with no profile, the column count comes only from the wells
        // seen. For all plates it is the larger of the profile's inference and the wells'
        // inference. Row inference gets the profile only in the all-plates case.
        var isAllPlates = IsAllPreviewPlatesSelected();
        var columnCount = profile is null || !isAllPlates
            ? InferPlateColumnCount(allWells)
            : Math.Max(InferPlateColumnCount(profile), InferPlateColumnCount(allWells));
        var rows = InferPlateRows(isAllPlates ? profile : null, allWells);
        PlateGridColumnCount = columnCount;
        // The legend is a case-insensitive sorted set of class/layout values from the metadata
        // rows, plus every value in _manualPlateMap. Manual values are added whatever plate their
        // key names, so the legend can list values that are not on the shown plate.
        var legendValues = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var metadataRow in metadataByWell.Values)
        {
            var metadataClassLayout = TryReadMetadataValue(metadataRow, MetadataClassLayoutColumn);
            if (!string.IsNullOrWhiteSpace(metadataClassLayout))
            {
                legendValues.Add(metadataClassLayout);
            }
        }

        foreach (var manualClassLayout in _manualPlateMap.Values)
        {
            if (!string.IsNullOrWhiteSpace(manualClassLayout))
            {
                legendValues.Add(manualClassLayout);
            }
        }

        // Colours follow the sorted legend order and cycle through GroupPalette. For example, with
        // an 8-colour palette the ninth value reuses the first colour.
        var colorByValue = new Dictionary<string, global::Avalonia.Media.Color>(legendValues.Count, StringComparer.OrdinalIgnoreCase);
        var legend = new PlateMapLegendItemViewModel[legendValues.Count];
        var legendIndex = 0;
        foreach (var value in legendValues)
        {
            var color = GroupPalette[legendIndex % GroupPalette.Length];
            colorByValue[value] = color;
            legend[legendIndex] = new PlateMapLegendItemViewModel(value, color);
            legendIndex++;
        }

        // The array holds exactly rows × columns tiles, for example 8 × 12 = 96. The well names
        // are built as the row label plus a two-digit column, so row "B" with column 7 gives
        // "B07".
        var tiles = new WellTileViewModel[rows.Count * columnCount];
        var tileIndex = 0;
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            for (var column = 1; column <= columnCount; column++)
            {
                var well = $"{row}{column:00}";
                metadataByWell.TryGetValue(well, out var metadata);
                var manualClassLayout = TryGetManualClassLayout(manualPlate, well);
                // A metadata class value wins over a manual assignment; the manual value shows
                // only when metadata is blank. The colour is null when the class is blank or not
                // in the legend.
                var classLayout = FirstNonBlank(
                    TryReadMetadataValue(metadata, MetadataClassLayoutColumn),
                    manualClassLayout);
                global::Avalonia.Media.Color? color;
                if (string.IsNullOrWhiteSpace(classLayout) || !colorByValue.TryGetValue(classLayout, out var tileColor))
                {
                    color = null;
                }
                else
                {
                    color = tileColor;
                }

                // The manual flag reflects whether a manual assignment exists, even when metadata
                // overrides the value that is shown.
                var tile = new WellTileViewModel(
                    well,
                    observedWells.Contains(well),
                    metadata is not null,
                    !string.IsNullOrWhiteSpace(manualClassLayout),
                    classLayout,
                    color);
                tile.IsSelected = selectedWells?.Contains(well) ?? false;
                tile.PropertyChanged += OnPlateWellPropertyChanged;
                tiles[tileIndex++] = tile;
            }
        }

        // After both collections are replaced, the two commands re-evaluate their can-execute
        // state against the new tiles.
        ReplaceCollection(PlateMapLegend, legend);
        ReplaceCollection(PlateWells, tiles);
        ApplyManualClassToSelectedWellsCommand.RaiseCanExecuteChanged();
        ClearPlateSelectionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// With no plate selected, the profile's normalized wells are used, or an empty set when there
    /// is no profile. With a plate selected, the density table is scanned, or the sample table if
    /// there is none, keeping wells from rows whose plate matches case-insensitively.
    /// </summary>
    private HashSet<string> BuildObservedPlateMapWells(FeatureTableProfile profile, string selectedPlate)
    {
        if (string.IsNullOrWhiteSpace(selectedPlate))
        {
            return profile?.NormalizedWells.ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var wells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The density table is preferred when present. Observed wells are then limited to the rows
        // that table holds.
        var table = _lastDensityTable ?? _lastSampleTable;
        if (table is null || profile is null)
        {
            return wells;
        }

        var columns = GetResolvedPreviewFeatureColumns(table, profile.InferredMapping);
        for (var row = 0; row < table.RowCount; row++)
        {
            if (!string.Equals(columns.ReadPlate(row), selectedPlate, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var well = columns.ReadWell(row);
            if (!string.IsNullOrWhiteSpace(well))
            {
                wells.Add(well);
            }
        }

        return wells;
    }

    /// <summary>
    /// With no plate selected or no metadata plate column, this falls back to BuildMetadataByWell.
    /// Otherwise rows are filtered by plate, and the first row per well wins; later duplicates are
    /// ignored.
    /// </summary>
    private Dictionary<string, IReadOnlyDictionary<string, string>> BuildMetadataByWellForPlateMap(string selectedPlate)
    {
        if (string.IsNullOrWhiteSpace(selectedPlate) || string.IsNullOrWhiteSpace(MetadataPlateColumn))
        {
            return BuildMetadataByWell();
        }

        var metadataByWell = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (_metadataTable is null)
        {
            return metadataByWell;
        }

        foreach (var row in _metadataTable.Rows)
        {
            if (!TryReadMetadataWell(row, out var well)
                || !TryGetString(row, MetadataPlateColumn, out var plate)
                || !string.Equals(plate, selectedPlate, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!metadataByWell.ContainsKey(well))
            {
                metadataByWell[well] = row;
            }
        }

        return metadataByWell;
    }

    /// <summary>
    /// The plate-specific key is tried first, then the plate-less key. For example, for plate "P1"
    /// and well "A01" it looks up ("P1","A01"), then (null,"A01"), and returns null if neither
    /// exists.
    /// </summary>
    private string TryGetManualClassLayout(string plate, string well)
    {
        if (!string.IsNullOrWhiteSpace(plate)
            && _manualPlateMap.TryGetValue(BuildManualAssignmentKey(plate, well), out var plateSpecific))
        {
            return plateSpecific;
        }

        return _manualPlateMap.TryGetValue(BuildManualAssignmentKey(null, well), out var layoutOnly)
            ? layoutOnly
            : null;
    }

    /// <summary>
    /// Null stands for the all-plates view.
    /// </summary>
    private string GetSelectedManualPlate()
    {
        return IsAllPreviewPlatesSelected()
            ? null
            : SelectedPreviewPlate;
    }

    /// <summary>
    /// Falls back to the loaded profile's only plate. Plates "P1" and "p1" collapse to one
    /// case-insensitively, so "P1" is returned; two distinct plates give null.
    /// </summary>
    private string ResolveManualAssignmentPlate()
    {
        var selectedPlate = GetSelectedManualPlate();
        if (!string.IsNullOrWhiteSpace(selectedPlate))
        {
            return selectedPlate;
        }

        var plates = _lastProfile?.PlateIds?
            .Where(plate => !string.IsNullOrWhiteSpace(plate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();
        return plates.Length == 1 ? plates[0] : null;
    }

    /// <summary>
    /// TryAdd keeps the first entry for each case-insensitive name, along with its derived flag,
    /// and insertion order sets the option order. The order is: the all option, the real columns,
    /// the pseudo columns, the manual column (only when manual assignments exist), then the current
    /// choice so it stays selectable.
    /// </summary>
    private void RefreshMetadataClassLayoutOptions()
    {
        var currentLayout = MetadataClassLayoutColumn;
        var options = new OrderedDictionary<string, MetadataClassLayoutOptionViewModel>(StringComparer.OrdinalIgnoreCase);

        void AddOption(string column, bool isDerived)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                return;
            }

            options.TryAdd(column, new MetadataClassLayoutOptionViewModel(column, isDerived));
        }

        AddOption(AllMetadataClassLayoutOption, isDerived: false);
        foreach (var column in MetadataColumns)
        {
            AddOption(column, IsMlClassCompleteColumn(column));
        }

        foreach (var column in BuildMetadataPseudoColumns())
        {
            AddOption(column.Name, isDerived: true);
        }

        if (_manualPlateMap.Count > 0)
        {
            AddOption(ManualClassLayoutMetadataColumn, isDerived: true);
        }

        // The current layout is appended only when it is not blank, is not the all option, is not
        // an ML class-complete column, and is not already listed.
        if (!string.IsNullOrWhiteSpace(currentLayout)
            && !IsAllMetadataClassLayout(currentLayout)
            && !IsMlClassCompleteColumn(currentLayout)
            && !options.ContainsKey(currentLayout))
        {
            AddOption(currentLayout, isDerived: IsMlClassCompleteColumn(currentLayout));
        }

        // After the lists are replaced, the selected option is re-synced and the dependent
        // grouping and plot lists are refreshed.
        ReplaceCollection(MetadataClassLayoutOptions, options.Values);
        ReplaceCollection(MetadataClassLayoutColumnOptions, options.Keys);
        SyncSelectedMetadataClassLayoutOption();
        RefreshDensityGroupingColumnOptions();
        RefreshThresholdPlotColumnOptions();
    }

    /// <summary>
    /// Candidates are the distinct non-blank metadata columns in their original order. The current
    /// grouping is kept if still present; otherwise the class layout column is used if found,
    /// otherwise the first candidate.
    /// </summary>
    private void RefreshDensityGroupingColumnOptions()
    {
        var currentGrouping = DensityGroupingColumn;
        var candidates = MetadataColumns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        ReplaceCollection(DensityGroupingColumnOptions, candidates);
        var resolvedGrouping = candidates.Contains(currentGrouping, StringComparer.OrdinalIgnoreCase)
            ? currentGrouping
            : FirstNonBlank(
                FindColumn(candidates, MetadataClassLayoutColumn),
                candidates.FirstOrDefault());
        // The backing field is written directly, and a notification is raised only when the value
        // changes. The comparison is ordinal, so a change of letter case alone also notifies.
        if (!string.Equals(_densityGroupingColumn, resolvedGrouping, StringComparison.Ordinal))
        {
            _densityGroupingColumn = resolvedGrouping;
            OnPropertyChanged(nameof(DensityGroupingColumn));
        }
    }

    /// <summary>
    /// For each role, the current selection wins if FindColumn locates it among the new columns;
    /// otherwise the first matching alias is used. When neither resolves, the field keeps its
    /// previous value. The all option for class layout is kept unchanged.
    /// </summary>
    private void ResolveMetadataColumnDefaults(IReadOnlyList<string> columns)
    {
        SetResolvedMetadataColumn(ref _metadataWellColumn,
            FindColumn(columns, MetadataWellColumn),
            FindColumn(columns, "Well", "WELL", "WELL LABEL", "WellLabel", "Well Label", "Well Proper", "WellProper"));
        SetResolvedMetadataColumn(ref _metadataRowColumn,
            FindColumn(columns, MetadataRowColumn),
            FindColumn(columns, "Row", "ROW", "Plate Row", "Well Row", "Row Number"));
        SetResolvedMetadataColumn(ref _metadataColumnColumn,
            FindColumn(columns, MetadataColumnColumn),
            FindColumn(columns, "Column", "COLUMN", "Col", "COL", "Plate Column", "Well Column", "Column Number"));
        SetResolvedMetadataColumn(ref _metadataPlateColumn,
            FindColumn(columns, MetadataPlateColumn),
            FindColumn(columns, "PlateID", "PLATE ID", "Plate ID", "Plate", "PLATE"));

        var preferredClassLayout = IsAllMetadataClassLayout(MetadataClassLayoutColumn)
            ? MetadataClassLayoutColumn
            : FirstNonBlank(FindColumn(columns, MetadataClassLayoutColumn), FindColumn(columns, MainMetadataColumnCandidates));
        SetResolvedMetadataColumn(
            ref _metadataClassLayoutColumn,
            preferredClassLayout);
    }

    /// <summary>
    /// A blank result leaves the field untouched. The fields are written by ref without any change
    /// notification.
    /// </summary>
    private static void SetResolvedMetadataColumn(ref string field, params string[] candidates)
    {
        var resolved = FirstNonBlank(candidates);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            field = resolved;
        }
    }

    /// <summary>
    /// Matches the option by column name, ignoring case, and becomes null when none matches. It
    /// notifies only when the selected instance changes.
    /// </summary>
    private void SyncSelectedMetadataClassLayoutOption()
    {
        var selected = MetadataClassLayoutOptions.FirstOrDefault(option =>
            string.Equals(option.Column, MetadataClassLayoutColumn, StringComparison.OrdinalIgnoreCase));
        if (!ReferenceEquals(_selectedMetadataClassLayoutOption, selected))
        {
            _selectedMetadataClassLayoutOption = selected;
            OnPropertyChanged(nameof(SelectedMetadataClassLayoutOption));
        }
    }

    /// <summary>
    /// ResolveMetadataColumnDefaults writes the backing fields without notifying, so bound views
    /// see the new values only when this raises the notifications.
    /// </summary>
    private void NotifyMetadataColumnSelectionsChanged()
    {
        OnPropertyChanged(nameof(MetadataPlateColumn));
        OnPropertyChanged(nameof(MetadataWellColumn));
        OnPropertyChanged(nameof(MetadataRowColumn));
        OnPropertyChanged(nameof(MetadataColumnColumn));
        OnPropertyChanged(nameof(MetadataClassLayoutColumn));
        SyncSelectedMetadataClassLayoutOption();
    }

    /// <summary>
    /// Requests are ignored while plate map memory or metadata is loading. Cancelling the previous
    /// token means only the last request in a burst reaches the rebuild.
    /// </summary>
    private void QueueMetadataPreviewRefresh(bool rebuildThresholdCandidates)
    {
        if (_isApplyingPlateMapMemory || _isLoadingMetadata)
        {
            return;
        }

        _metadataPreviewRefreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _metadataPreviewRefreshCts = cts;
        MetadataQaSummary = "Metadata preview update queued.";
        StatusMessage = "Metadata preview update queued; you can keep working.";
        // The task is not awaited; it handles its own cancellation.
        _ = RefreshMetadataPreviewAfterDelayAsync(rebuildThresholdCandidates, cts.Token);
    }

    /// <summary>
    /// Waits out the debounce delay, then runs the rebuild on the UI thread at Background priority.
    /// Cancellation during the delay or the dispatch throws OperationCanceledException, which is
    /// swallowed.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshMetadataPreviewAfterDelayAsync(bool rebuildThresholdCandidates, CancellationToken cancellationToken)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(MetadataPreviewDebounceMilliseconds, cancellationToken).ConfigureAwait(false);
            await global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A newer request may cancel after the delay ends but before the queued work
                // starts, so cancellation is checked again here.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // The QA is built first. Threshold, prediction and dose defaults are rebuilt only
                // when requested, and then the population, density and threshold previews are
                // refreshed.
                BuildMetadataQa();
                if (rebuildThresholdCandidates)
                {
                    BuildForegroundThresholdCandidateOptions(chooseBestIfMissing: false);
                    BuildPredictionDefaults(preserveSelection: true);
                    RefreshDoseResponseDefaults(onlyIfEmpty: false);
                }

                BuildPopulationPreview();
                BuildDensityPreview();
                BuildThresholdPreview();
                StatusMessage = "Metadata preview updated.";
            }, global::Avalonia.Threading.DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Needs the sample table, the profile and the metadata table. Without all three, the QA list
    /// is cleared and a prompt is shown instead.
    /// </summary>
    private void BuildMetadataQa()
    {
        if (_lastSampleTable is null || _lastProfile is null || _metadataTable is null)
        {
            ReplaceCollection(MetadataQaItems, Array.Empty<MetadataQaItemViewModel>());
            MetadataQaSummary = "Load a feature table and plate map to preview metadata join diagnostics.";
            return;
        }

        var inferred = _lastProfile.InferredMapping;
        // The feature well falls back to "WELL LABEL" and the metadata well to "Well".
        var featureWell = FirstNonBlank(
            inferred.WellColumn,
            "WELL LABEL");
        var metadataWell = FirstNonBlank(MetadataWellColumn, "Well");
        if (string.IsNullOrWhiteSpace(featureWell) || string.IsNullOrWhiteSpace(metadataWell))
        {
            ReplaceCollection(MetadataQaItems, Array.Empty<MetadataQaItemViewModel>());
            MetadataQaSummary = "Choose feature and metadata well columns to preview join diagnostics.";
            return;
        }

        try
        {
            var items = new List<MetadataQaItemViewModel>(6);
            var diagnostics = _metadataJoinDiagnosticsService.Analyze(
                _lastSampleTable,
                _metadataTable,
                new MetadataMapping
                {
                    FeaturePlateColumn = inferred.PlateColumn,
                    FeatureWellColumn = featureWell,
                    MetadataPlateColumn = string.IsNullOrWhiteSpace(MetadataPlateColumn) ? null : MetadataPlateColumn,
                    MetadataWellColumn = metadataWell,
                    GroupingColumns = BuildSelectedMetadataGroupingColumns()
                });
            // Guards against a zero divisor. For example, 450 matched rows out of 500 with a join
            // key gives 0.9, shown as "90.0%" by P1.
            var matchedRate = diagnostics.FeatureRowsWithJoinKey == 0
                ? 0d
                : diagnostics.MatchedFeatureRowCount / (double)diagnostics.FeatureRowsWithJoinKey;
            MetadataQaSummary = $"{diagnostics.MatchedFeatureRowCount:N0} / {diagnostics.FeatureRowsWithJoinKey:N0} sampled feature row(s) match metadata ({matchedRate:P1}).";
            AddMetadataQaItem(
                items,
                "Duplicate metadata keys",
                diagnostics.DuplicateMetadataKeys.Count,
                diagnostics.DuplicateMetadataKeys.Count == 0
                    ? "No duplicate metadata keys in the loaded plate map."
                    : FormatJoinKeyExamples(diagnostics.DuplicateMetadataKeys));
            AddMetadataQaItem(
                items,
                "Feature wells missing metadata",
                diagnostics.FeatureKeysMissingMetadata.Count,
                diagnostics.FeatureRowsMissingMetadataCount == 0
                    ? "Every sampled feature key found a metadata row."
                    : $"{diagnostics.FeatureRowsMissingMetadataCount:N0} sampled feature row(s) lack metadata. {FormatJoinKeyExamples(diagnostics.FeatureKeysMissingMetadata)}");
            AddMetadataQaItem(
                items,
                "Metadata-only wells",
                diagnostics.MetadataKeysAbsentFromFeatures.Count,
                diagnostics.MetadataRowsAbsentFromFeaturesCount == 0
                    ? "Every metadata key appears in the sampled feature table."
                    : $"{diagnostics.MetadataRowsAbsentFromFeaturesCount:N0} metadata row(s) do not appear in the sampled features. {FormatJoinKeyExamples(diagnostics.MetadataKeysAbsentFromFeatures)}");
            AddMetadataQaItem(
                items,
                "Invalid metadata join rows",
                diagnostics.InvalidMetadataJoinRows.Count,
                diagnostics.InvalidMetadataJoinRows.Count == 0
                    ? "All metadata rows have a usable well key."
                    : FormatInvalidJoinRows(diagnostics.InvalidMetadataJoinRows));
            AddMetadataQaItem(
                items,
                "Plate mapping warnings",
                diagnostics.PlateHandlingDiagnostics.Count,
                diagnostics.PlateHandlingDiagnostics.Count == 0
                    ? "No plate/well mapping warnings detected."
                    : string.Join(" ", diagnostics.PlateHandlingDiagnostics.Take(3).Select(item => item.Message)));
            // Lists at most five candidates. The score format "0.#" keeps one optional decimal, so
            // 4.0 shows as "4" and 4.57 as "4.6".
            var candidates = diagnostics.ControlledVocabularyCandidates.Take(5).ToArray();
            AddMetadataQaItem(
                items,
                "Class/layout candidates",
                candidates.Length,
                candidates.Length == 0
                    ? "No likely controlled-vocabulary columns were found."
                    : string.Join("; ", candidates.Select(item => $"{item.Column} ({item.DistinctValueCount:N0} values, score {item.Score:0.#})")));

            ReplaceCollection(MetadataQaItems, items);
        }
        catch (Exception ex)
        {
            ReplaceCollection(MetadataQaItems, Array.Empty<MetadataQaItemViewModel>());
            MetadataQaSummary = "Metadata QA preview failed: " + ex.Message;
        }
    }

    private static void AddMetadataQaItem(ICollection<MetadataQaItemViewModel> items, string label, int count, string detail)
    {
        items.Add(new MetadataQaItemViewModel(label, count, detail));
    }
}
