/*
 * Loads remembered plate-map settings for the main window and writes them back, covering metadata
 * columns, image folder, ML class-complete options, gates and manual well classes. Scan layout
 * metadata resolved for the launch is tried first, and only when it yields nothing is the JSON
 * memory file read. Manual classes live in _manualPlateMap under keys built from plate and well.
 * Saves go through BuildPlateMapMemorySaveRequest, either at once on the calling thread or
 * debounced, with the request built on the UI thread and the file written on a pool thread.
 * _isApplyingPlateMapMemory is set during loading so that any save requested then is skipped.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Threading;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Uses at most five diagnostics, and a blank plate drops the prefix: plate "P1" with well
    /// "A01" plus a blank plate with well "B02" gives "Examples: P1:A01, B02". An empty list
    /// returns an empty string, so callers never show a bare "Examples:" label.
    /// </summary>
    private static string FormatJoinKeyExamples(IReadOnlyList<MetadataJoinKeyDiagnostic> diagnostics)
    {
        string[] examples = diagnostics
            .Take(5)
            .Select(item => string.IsNullOrWhiteSpace(item.Plate)
                ? item.NormalizedWell
                : $"{item.Plate}:{item.NormalizedWell}")
            .ToArray();
        return examples.Length == 0 ? string.Empty : "Examples: " + string.Join(", ", examples);
    }

    /// <summary>
    /// RowIndex is shown one-based, so index 0 with reason "missing well" becomes "row 1: missing
    /// well". At most four rows are joined with "; ", and an empty list gives an empty string.
    /// </summary>
    private static string FormatInvalidJoinRows(IReadOnlyList<MetadataJoinRowDiagnostic> diagnostics)
    {
        string[] examples = diagnostics
            .Take(4)
            .Select(item => $"row {item.RowIndex + 1}: {item.Reason}")
            .ToArray();
        return examples.Length == 0 ? string.Empty : string.Join("; ", examples);
    }

    /// <summary>
    /// Rebuilds FeatureGroups with one view model per group in the profile, in profile order.
    /// </summary>
    private void BuildFeatureGroups(FeatureTableProfile profile)
    {
        ReplaceCollection(FeatureGroups, profile.FeatureGroups.Select(group => new FeatureGroupViewModel(group)));
    }

    /// <summary>
    /// Only IsSelected changes matter here, compared ordinally, because both commands' CanExecute
    /// depends on well selection alone.
    /// </summary>
    private void OnPlateWellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(WellTileViewModel.IsSelected), StringComparison.Ordinal))
        {
            ApplyManualClassToSelectedWellsCommand.RaiseCanExecuteChanged();
            ClearPlateSelectionCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Assigning needs a selected well and a single target plate. It is refused while the preview
    /// shows every plate and the profile holds more than one plate ID.
    /// </summary>
    private bool HasSelectedPlateWells()
    {
        return PlateWells.Any(well => well.IsSelected) && !ManualAssignmentNeedsSpecificPlate();
    }

    /// <summary>
    /// Clearing needs only a selection, so it stays available even when assignment is blocked by
    /// the multi-plate check.
    /// </summary>
    private bool HasAnySelectedPlateWells()
    {
        return PlateWells.Any(well => well.IsSelected);
    }

    /// <summary>
    /// Counts distinct non-blank plate IDs case-insensitively, so "P1", "p1" and "" count as one
    /// and assignment stays allowed. A missing profile counts as zero.
    /// </summary>
    private bool ManualAssignmentNeedsSpecificPlate()
    {
        return IsAllPreviewPlatesSelected()
            && (_lastProfile?.PlateIds.Where(plate => !string.IsNullOrWhiteSpace(plate))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() ?? 0) > 1;
    }

    /// <summary>
    /// The class name comes from ManualClassLayout with "New condition" as the FirstNonBlank
    /// fallback, and the plate comes from ResolveManualAssignmentPlate.
    /// </summary>
    private void ApplyManualClassToSelectedWells()
    {
        string className = FirstNonBlank(ManualClassLayout, "New condition");
        string plateId = ResolveManualAssignmentPlate();
        // Each selected well writes to its plate/well key, so assigning again replaces the earlier
        // class for that well instead of adding a second entry.
        foreach (WellTileViewModel well in PlateWells.Where(well => well.IsSelected))
        {
            _manualPlateMap[BuildManualAssignmentKey(plateId, well.Well)] = className;
        }

        // A blank plate ID means the assignment key applies to all plates, and the status text
        // says so.
        string target = string.IsNullOrWhiteSpace(plateId) ? "all plates" : plateId;
        MetadataStatus = $"Assigned {className} to {PlateWells.Count(well => well.IsSelected):N0} selected well(s) for {target}.";
        // The class options, plate grid and threshold preview are refreshed from the updated map.
        // force: true then skips the metadata-table and metadata-path checks in
        // BuildPlateMapMemorySaveRequest, so manual classes are saved even before any metadata
        // file is loaded.
        RefreshMetadataClassLayoutOptions();
        BuildPlateGrid(_lastProfile);
        BuildThresholdPreview();
        SavePlateMapMemoryIfReady(force: true);
    }

    /// <summary>
    /// Deselects every tile. The CanExecute refresh after the loop also covers an empty PlateWells,
    /// where no property-changed event fires.
    /// </summary>
    private void ClearPlateSelection()
    {
        foreach (WellTileViewModel well in PlateWells)
        {
            well.IsSelected = false;
        }

        ApplyManualClassToSelectedWellsCommand.RaiseCanExecuteChanged();
        ClearPlateSelectionCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The remembered-column list and gate flags are reset first so a load that finds nothing keeps
    /// nothing from an earlier load. When TryLoadScanLayoutMetadata returns true, the JSON memory
    /// file is not read at all.
    /// </summary>
    private void LoadPlateMapMemory()
    {
        _scanLayoutManualMetadataColumns = [];
        _hasRememberedHealthGateSteps = false;
        _hasRememberedPopulationGates = false;
        if (TryLoadScanLayoutMetadata())
        {
            return;
        }

        // The resolved path is cached for later saves. A missing path or file ends the load
        // quietly and leaves MetadataStatus unchanged.
        _plateMapMemoryPath = ResolvePlateMapMemoryPath();
        if (string.IsNullOrWhiteSpace(_plateMapMemoryPath) || !File.Exists(_plateMapMemoryPath))
        {
            return;
        }

        try
        {
            // Read and parse errors fall into the catch below and show in MetadataStatus. The
            // finally clears the loading flag on every exit path.
            var document = JsonSerializer.Deserialize<PlateMapMemoryDocument>(File.ReadAllText(_plateMapMemoryPath), PlateMapMemoryJsonOptions);
            if (document is null)
            {
                return;
            }

            // Set before any property assignment, so saves requested by those setters are dropped
            // by QueuePlateMapMemorySave and BuildPlateMapMemorySaveRequest.
            _isApplyingPlateMapMemory = true;
            // Each stored value is paired with the current value through FirstNonBlank, and the
            // same pattern is used for the other settings below.
            MetadataPath = FirstNonBlank(document.MetadataFilePath, MetadataPath);
            // A document with MetadataMapping applies it whole. Otherwise each column name is
            // taken from MetadataColumns, falling back to the current value when it is absent.
            if (document.MetadataMapping is not null)
            {
                ApplyMetadataMapping(document.MetadataMapping);
            }
            else
            {
                MetadataPlateColumn = FirstNonBlank(document.MetadataColumns?.PlateColumn, MetadataPlateColumn);
                MetadataWellColumn = FirstNonBlank(document.MetadataColumns?.WellColumn, MetadataWellColumn);
                MetadataRowColumn = FirstNonBlank(document.MetadataColumns?.RowColumn, MetadataRowColumn);
                MetadataColumnColumn = FirstNonBlank(document.MetadataColumns?.ColumnColumn, MetadataColumnColumn);
                MetadataClassLayoutColumn = FirstNonBlank(document.MetadataColumns?.ClassLayoutColumn, MetadataClassLayoutColumn);
            }
            // The threshold color column takes the class layout column only when it is itself
            // blank.
            ThresholdColorColumn = FirstNonBlank(ThresholdColorColumn, MetadataClassLayoutColumn);
            ImageSearchFolderPath = FirstNonBlank(document.ImageSearchFolderPath, ImageSearchFolderPath);
            ApplyMlClassCompleteDefinition(document.MlClassComplete);
            MlClassCompleteAdditionalFiles = FirstNonBlank(document.MlClassCompleteAdditionalFiles, MlClassCompleteAdditionalFiles);
            MlClassCompleteSelectedColumns = FirstNonBlank(document.MlClassCompleteSelectedColumns, MlClassCompleteSelectedColumns);
            MlClassCompleteJoinKeys = FirstNonBlank(document.MlClassCompleteJoinKeys, MlClassCompleteJoinKeys);
            MlClassCompleteDerivedColumns = FirstNonBlank(document.MlClassCompleteDerivedColumns, MlClassCompleteDerivedColumns);
            // Gate memory is applied before manual classes, and the gate flags it sets are the
            // ones reset at the top of this method.
            ApplyPlateMapGateMemory(document.Gates);
            // The map is rebuilt from scratch. Entries with no well or no class are skipped, and a
            // blank plate produces the all-plates key.
            _manualPlateMap.Clear();
            foreach (PlateMapMemoryManualClass item in document.ManualWellClasses ?? [])
            {
                if (!string.IsNullOrWhiteSpace(item.Well) && !string.IsNullOrWhiteSpace(item.Class))
                {
                    _manualPlateMap[BuildManualAssignmentKey(item.Plate, item.Well)] = item.Class;
                }
            }
            MetadataStatus = "Loaded plate-map memory from " + _plateMapMemoryPath + ".";
        }
        catch (Exception exception)
        {
            MetadataStatus = "Plate-map memory load failed: " + exception.Message;
        }
        finally
        {
            _isApplyingPlateMapMemory = false;
        }
    }

    /// <summary>
    /// Asks the scan layout service using the manifest plate-well fields, the scan folders, the
    /// manifest path and the profile's normalized wells. A null result returns false, so the caller
    /// falls back to JSON memory. A result replaces the metadata table and column list, then
    /// rebuilds the grid and QA.
    /// </summary>
    private bool TryLoadScanLayoutMetadata()
    {
        IReadOnlyList<string> folders = ResolveManifestScanFolders();
        try
        {
            ScanLayoutMetadataResult? resolved = _scanLayoutMetadataService.TryResolveForLaunch(
                _launchManifest?.PlateWellFields,
                folders,
                ManifestPath,
                _lastProfile?.NormalizedWells);
            if (resolved is null)
            {
                return false;
            }

            _isApplyingPlateMapMemory = true;
            MetadataPath = resolved.MetadataFilePath ?? string.Empty;
            // Manual metadata columns from the result are kept only when no metadata file was
            // resolved; otherwise the list is emptied.
            _scanLayoutManualMetadataColumns = string.IsNullOrWhiteSpace(resolved.MetadataFilePath)
                ? resolved.ManualMetadataColumns
                : [];
            ApplyMetadataMapping(resolved.MetadataMapping);
            _metadataTable = resolved.MetadataTable;
            ReplaceCollection(MetadataColumns, resolved.MetadataTable.Columns);
            InvalidateMetadataPseudoColumns();
            // The first grouping column from the result becomes the class layout column, and the
            // current one is kept when the result has none.
            MetadataClassLayoutColumn = FirstNonBlank(resolved.GroupingColumns.FirstOrDefault(), MetadataClassLayoutColumn);
            ThresholdColorColumn = FirstNonBlank(ThresholdColorColumn, MetadataClassLayoutColumn);
            RefreshMetadataClassLayoutOptions();
            NotifyMetadataColumnSelectionsChanged();
            BuildPlateGrid(_lastProfile);
            BuildMetadataQa();
            MetadataStatus = BuildScanLayoutMetadataStatus(resolved);
            return true;
        }
        catch (Exception exception)
        {
            MetadataStatus = "Scan layout metadata load failed: " + exception.Message;
            // "== true" turns the null result of a missing manifest into false.
            bool manifestMetadataDefinition = _launchManifest?.PlateWellFields
                .Any(item => item.Columns.Count > 0 || item.Rows.Count > 0) == true;
            bool hasLegacyPlateMap = folders.Any(scanFolder => File.Exists(Path.Combine(scanFolder, "Talbevia", "plate-map-memory.json")));
            bool hasSidecar = folders.Any(scanFolder => File.Exists(Path.Combine(scanFolder, "FIV_ScanLayout.json")));
            // A failed resolve still returns true when a scan folder has a FIV_ScanLayout.json
            // sidecar, or when the manifest defines plate-well columns or rows and no folder has a
            // legacy Talbevia/plate-map-memory.json. In those cases LoadPlateMapMemory stops here, so
            // the failure status stays visible and older plate-map memory is not applied over it.
            return hasSidecar || (manifestMetadataDefinition && !hasLegacyPlateMap);
        }
        finally
        {
            _isApplyingPlateMapMemory = false;
        }
    }

    /// <summary>
    /// Collects the distinct PlatePath values of the selected analyses. Each is trimmed, stripped
    /// of quotes and environment-expanded, and relative paths are resolved against the manifest's
    /// folder, or the current directory when there is no manifest path. For a manifest at
    /// /data/run/m.json, the path "\"scan1\"" becomes /data/run/scan1. Duplicates are removed
    /// case-insensitively.
    /// </summary>
    private IReadOnlyList<string> ResolveManifestScanFolders()
    {
        string? manifestFolder = string.IsNullOrWhiteSpace(ManifestPath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(ManifestPath));
        string[] manifestFolders = (_launchManifest?.SelectedAnalyses ?? [])
            .Select(item => item.PlatePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path =>
            {
                string expanded = Environment.ExpandEnvironmentVariables(path!.Trim().Trim('"'));
                return Path.IsPathFullyQualified(expanded)
                    ? Path.GetFullPath(expanded)
                    : Path.GetFullPath(expanded, manifestFolder ?? Environment.CurrentDirectory);
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (manifestFolders.Length > 0)
        {
            return manifestFolders;
        }

        // With no manifest folders, the plate root is the only folder. When that is blank too, the
        // list is empty.
        string? plateRoot = ResolvePlateRootPath();
        return string.IsNullOrWhiteSpace(plateRoot) ? [] : [plateRoot];
    }

    /// <summary>
    /// With several scans or any unresolved folder, a count summary is built: two resolved scans,
    /// legacy fallback and one unresolved folder give "Combined plate metadata from 2 scan(s);
    /// legacy fallback used; 1 scan(s) had no layout metadata.". A single clean scan gets a message
    /// per source kind, with any other kind reported as inline. Warnings are appended, joined by
    /// spaces.
    /// </summary>
    private static string BuildScanLayoutMetadataStatus(ScanLayoutMetadataResult resolved)
    {
        string baseStatus;
        if (resolved.ResolvedScanCount > 1 || resolved.UnresolvedScanFolders.Count > 0)
        {
            string source = resolved.ResolvedScanCount > 1 ? "Combined" : "Loaded";
            string fallback = resolved.UsedLegacyFallback ? "; legacy fallback used" : string.Empty;
            string unresolved = resolved.UnresolvedScanFolders.Count > 0
                ? $"; {resolved.UnresolvedScanFolders.Count} scan(s) had no layout metadata"
                : string.Empty;
            baseStatus = $"{source} plate metadata from {resolved.ResolvedScanCount} scan(s){fallback}{unresolved}.";
        }
        else
        {
            baseStatus = resolved.SourceKind switch
            {
                ScanLayoutMetadataSourceKind.Manifest => "Loaded plate metadata from the launch manifest snapshot.",
                ScanLayoutMetadataSourceKind.External =>
                    $"Loaded scan layout metadata from {resolved.SourcePath}; linked plate map {resolved.MetadataFilePath}.",
                ScanLayoutMetadataSourceKind.Legacy => "Loaded legacy plate-map metadata from " + resolved.SourcePath + ".",
                _ => "Loaded inline scan layout metadata from " + resolved.SourcePath + ".",
            };
        }

        return resolved.Warnings.Count == 0
            ? baseStatus
            : baseStatus + " Warning: " + string.Join(" ", resolved.Warnings);
    }

    /// <summary>
    /// Debounces saves. Requests during loading or restores are dropped, and each new request
    /// cancels the pending one, so only the last request in the debounce window writes. The
    /// returned task is discarded because the method handles its own exceptions.
    /// </summary>
    private void QueuePlateMapMemorySave()
    {
        if (_isApplyingPlateMapMemory || _isRestoringLaunchState || _isRestoringManifestSettings)
        {
            return;
        }

        CancelQueuedPlateMapMemorySave();
        var cancellationTokenSource = new CancellationTokenSource();
        _gateMemorySaveCts = cancellationTokenSource;
        _ = SavePlateMapMemoryAfterDelayAsync(cancellationTokenSource.Token);
    }

    /// <summary>
    /// The request is built on the UI thread at Background priority because it reads view-model
    /// collections, and the file is written on a pool thread. Cancellation during the delay, the
    /// dispatch or before Task.Run is swallowed. Other failures reach StatusMessage through the
    /// dispatcher, since ConfigureAwait(false) may resume off the UI thread.
    /// </summary>
    private async Task SavePlateMapMemoryAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(GateMemoryDebounceMilliseconds, cancellationToken).ConfigureAwait(false);
            PlateMapMemorySaveRequest? request = await Dispatcher.UIThread.InvokeAsync(
                () => BuildPlateMapMemorySaveRequest(force: true),
                DispatcherPriority.Background,
                cancellationToken);
            if (request is null)
            {
                return;
            }

            await Task.Run(() => WritePlateMapMemory(request), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await Dispatcher.UIThread.InvokeAsync(
                () => StatusMessage = "Plate-map memory save failed: " + exception.Message,
                DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Saves on the calling thread and reports failures in StatusMessage instead of throwing.
    /// </summary>
    private void SavePlateMapMemoryIfReady(bool force = false)
    {
        try
        {
            PlateMapMemorySaveRequest? request = BuildPlateMapMemorySaveRequest(force);
            if (request is not null)
            {
                WritePlateMapMemory(request);
            }
        }
        catch (Exception exception)
        {
            StatusMessage = "Plate-map memory save failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Returns null, meaning no save, while loading or restoring. Without force it also needs a
    /// loaded metadata table and a non-blank metadata path. The memory path is resolved only when
    /// none is cached, and an unresolvable path also gives null.
    /// </summary>
    private PlateMapMemorySaveRequest? BuildPlateMapMemorySaveRequest(bool force)
    {
        if (_isApplyingPlateMapMemory || _isRestoringLaunchState || _isRestoringManifestSettings)
        {
            return null;
        }

        if (!force && _metadataTable is null)
        {
            return null;
        }

        if (!force && string.IsNullOrWhiteSpace(MetadataPath))
        {
            return null;
        }

        _plateMapMemoryPath = string.IsNullOrWhiteSpace(_plateMapMemoryPath)
            ? ResolvePlateMapMemoryPath()
            : _plateMapMemoryPath;
        if (string.IsNullOrWhiteSpace(_plateMapMemoryPath))
        {
            return null;
        }

        MetadataMapping metadataMapping = BuildMetadataMapping();
        // A ProjectId of "-" is saved as null. PlateId is the first entry of PlateIdsLine, so "P1,
        // P2" gives "P1". Manual classes are sorted by key case-insensitively so the file order
        // matches between saves, and each key is split back into plate and well. The feature-side
        // join columns are fixed names.
        var document = new PlateMapMemoryDocument
        {
            SchemaVersion = "talbevia.plate_map_memory.v2",
            ProjectId = ProjectId == "-" ? null : ProjectId,
            DatasetName = DatasetName,
            PlateId = PlateIdsLine == "-" ? null : PlateIdsLine.Split(',', StringSplitOptions.TrimEntries).FirstOrDefault(),
            PlatePath = ResolvePlateRootPath(),
            ImageSearchFolderPath = BlankToNull(ImageSearchFolderPath),
            MetadataFilePath = BlankToNull(MetadataPath),
            MetadataMapping = metadataMapping,
            MlClassComplete = null,
            MlClassCompleteAdditionalFiles = BlankToNull(MlClassCompleteAdditionalFiles),
            MlClassCompleteSelectedColumns = BlankToNull(MlClassCompleteSelectedColumns),
            MlClassCompleteJoinKeys = BlankToNull(MlClassCompleteJoinKeys),
            MlClassCompleteDerivedColumns = BlankToNull(MlClassCompleteDerivedColumns),
            MetadataColumns = new PlateMapMemoryColumns
            {
                PlateColumn = BlankToNull(MetadataPlateColumn),
                WellColumn = BlankToNull(MetadataWellColumn),
                RowColumn = BlankToNull(MetadataRowColumn),
                ColumnColumn = BlankToNull(MetadataColumnColumn),
                ClassLayoutColumn = BlankToNull(MetadataClassLayoutColumn),
                GroupingColumns = BuildSelectedMetadataGroupingColumns(),
            },
            Join = new PlateMapMemoryJoin
            {
                FeaturePlateColumn = "Talbevia_Plate",
                FeatureWellColumn = "Talbevia_Well",
                MetadataPlateColumn = BlankToNull(MetadataPlateColumn),
                MetadataWellColumn = BlankToNull(MetadataWellColumn),
            },
            Gates = BuildPlateMapMemoryGateSettings(),
            ManualWellClasses = _manualPlateMap
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => new PlateMapMemoryManualClass
                {
                    Plate = ParseManualAssignmentKey(item.Key).Plate,
                    Well = ParseManualAssignmentKey(item.Key).Well,
                    Class = item.Value,
                    Source = "manual",
                })
                .ToArray(),
            UpdatedAt = DateTimeOffset.Now,
        };
        return new PlateMapMemorySaveRequest(_plateMapMemoryPath, document);
    }

    /// <summary>
    /// The directory is created if needed, and serialization happens outside the lock. The lock
    /// keeps debounced background writes and immediate UI-thread writes from writing the same file
    /// at once.
    /// </summary>
    private void WritePlateMapMemory(PlateMapMemorySaveRequest request)
    {
        string? directory = Path.GetDirectoryName(request.Path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string payload = JsonSerializer.Serialize(request.Document, PlateMapMemoryJsonOptions);
        lock (_plateMapMemorySaveLock)
        {
            File.WriteAllText(request.Path, payload);
        }
    }

    /// <summary>
    /// A selection index is -1 when nothing is selected or the item is not in its list.
    /// HasHealthGateStepMemory stays true once steps were loaded, even if the list is now empty.
    /// HasPopulationGateMemory is always true, so loading this file replaces the population gates
    /// even with an empty list. The name, color and source-key defaults match those used when
    /// loading.
    /// </summary>
    private PlateMapMemoryGateSettings BuildPlateMapMemoryGateSettings()
    {
        int selectedHealthIndex = SelectedHealthGateStep is null ? -1 : HealthGateSteps.IndexOf(SelectedHealthGateStep);
        int selectedPopulationIndex = SelectedPopulationGate is null ? -1 : PopulationGates.IndexOf(SelectedPopulationGate);
        return new PlateMapMemoryGateSettings
        {
            PrimaryHealthGate = new PlateMapMemoryPrimaryGate
            {
                XColumn = BlankToNull(GateXColumn),
                YColumn = BlankToNull(GateYColumn),
                XMinimum = BlankToNull(GateXMinimum),
                XMaximum = BlankToNull(GateXMaximum),
                YMinimum = BlankToNull(GateYMinimum),
                YMaximum = BlankToNull(GateYMaximum),
                UseLog10 = GateUseLog10,
            },
            HealthGateSteps = HealthGateSteps
                .Select(step => new PlateMapMemoryHealthGateStep
                {
                    Name = FirstNonBlank(step.Name, "Gate"),
                    XColumn = BlankToNull(step.XColumn),
                    YColumn = BlankToNull(step.YColumn),
                    XMinimum = BlankToNull(step.XMinimum),
                    XMaximum = BlankToNull(step.XMaximum),
                    YMinimum = BlankToNull(step.YMinimum),
                    YMaximum = BlankToNull(step.YMaximum),
                    UseLog10 = step.UseLog10,
                    IsEnabled = step.IsEnabled,
                    ShowOverlay = step.ShowOverlay,
                    SourceKey = FirstNonBlank(step.SourceKey, "memory"),
                })
                .ToArray(),
            HasHealthGateStepMemory = HealthGateSteps.Count > 0 || _hasRememberedHealthGateSteps,
            PopulationGates = PopulationGates
                .Select(gate => new PlateMapMemoryPopulationGate
                {
                    Name = FirstNonBlank(gate.Name, "Population"),
                    ColorHex = FirstNonBlank(gate.ColorHex, "#62C7B4"),
                    SourceKey = FirstNonBlank(gate.SourceKey, "health"),
                    XColumn = BlankToNull(gate.XColumn),
                    YColumn = BlankToNull(gate.YColumn),
                    XMinimum = BlankToNull(gate.XMinimum),
                    XMaximum = BlankToNull(gate.XMaximum),
                    YMinimum = BlankToNull(gate.YMinimum),
                    YMaximum = BlankToNull(gate.YMaximum),
                    Shape = gate.Shape,
                    UseLog10 = gate.UseLog10,
                    ShowOverlay = gate.ShowOverlay,
                    PolygonPoints = gate.PolygonPoints.ToArray(),
                })
                .ToArray(),
            HasPopulationGateMemory = true,
            UseGatedAreaOnly = UseGatedAreaOnly,
            SelectedHealthGateStepIndex = selectedHealthIndex,
            SelectedPopulationGateIndex = selectedPopulationIndex,
        };
    }

    /// <summary>
    /// A null section changes nothing. Blank primary-gate fields keep their current values, but
    /// UseLog10 is always overwritten. UseGatedAreaOnly is applied only when present.
    /// </summary>
    private void ApplyPlateMapGateMemory(PlateMapMemoryGateSettings? gates)
    {
        if (gates is null)
        {
            return;
        }

        if (gates.PrimaryHealthGate is { } primary)
        {
            GateXColumn = FirstNonBlank(primary.XColumn, GateXColumn);
            GateYColumn = FirstNonBlank(primary.YColumn, GateYColumn);
            GateXMinimum = FirstNonBlank(primary.XMinimum, GateXMinimum);
            GateXMaximum = FirstNonBlank(primary.XMaximum, GateXMaximum);
            GateYMinimum = FirstNonBlank(primary.YMinimum, GateYMinimum);
            GateYMaximum = FirstNonBlank(primary.YMaximum, GateYMaximum);
            GateUseLog10 = primary.UseLog10;
        }

        if (gates.UseGatedAreaOnly is { } useGatedAreaOnly)
        {
            UseGatedAreaOnly = useGatedAreaOnly;
        }

        // Health steps are replaced only when the memory holds at least one step, so an empty
        // saved list leaves the current steps in place.
        if (gates.HealthGateSteps.Count > 0)
        {
            _hasRememberedHealthGateSteps = true;
            ClearHealthGateSteps();
            foreach (PlateMapMemoryHealthGateStep memoryStep in gates.HealthGateSteps)
            {
                // The step's source key, defaulting to "memory", is passed to
                // NormalizeLoadedThresholdGateBound for each of its four bounds.
                string gateSourceKey = FirstNonBlank(memoryStep.SourceKey, "memory");
                HealthGateStepViewModel step = CreateHealthGateStep(
                    FirstNonBlank(memoryStep.Name, "Gate"),
                    memoryStep.XColumn ?? string.Empty,
                    memoryStep.YColumn ?? string.Empty,
                    NormalizeLoadedThresholdGateBound(memoryStep.XMinimum, memoryStep.UseLog10, gateSourceKey),
                    NormalizeLoadedThresholdGateBound(memoryStep.XMaximum, memoryStep.UseLog10, gateSourceKey),
                    NormalizeLoadedThresholdGateBound(memoryStep.YMinimum, memoryStep.UseLog10, gateSourceKey),
                    NormalizeLoadedThresholdGateBound(memoryStep.YMaximum, memoryStep.UseLog10, gateSourceKey),
                    memoryStep.UseLog10,
                    gateSourceKey);
                step.IsEnabled = memoryStep.IsEnabled;
                // A stored ShowOverlay of null means shown, and the same default applies to
                // population gates.
                step.ShowOverlay = memoryStep.ShowOverlay ?? true;
                AddHealthGateStep(step);
            }

            // An out-of-range saved index selects the first step, or null when there are none.
            SelectedHealthGateStep = gates.SelectedHealthGateStepIndex >= 0 &&
                                     gates.SelectedHealthGateStepIndex < HealthGateSteps.Count
                ? HealthGateSteps[gates.SelectedHealthGateStepIndex]
                : HealthGateSteps.FirstOrDefault();
        }

        // Unlike health steps, population gates are cleared when the memory flag is set even if
        // the saved list is empty.
        if (gates.HasPopulationGateMemory || gates.PopulationGates.Count > 0)
        {
            _hasRememberedPopulationGates = true;
            ClearPopulationGates();
            foreach (PlateMapMemoryPopulationGate memoryGate in gates.PopulationGates)
            {
                var gate = new PopulationGateViewModel(
                    FirstNonBlank(memoryGate.Name, "Population"),
                    FirstNonBlank(memoryGate.ColorHex, "#62C7B4"),
                    FirstNonBlank(memoryGate.SourceKey, "health"),
                    memoryGate.XColumn ?? string.Empty,
                    memoryGate.YColumn ?? string.Empty,
                    memoryGate.XMinimum ?? string.Empty,
                    memoryGate.XMaximum ?? string.Empty,
                    memoryGate.YMinimum ?? string.Empty,
                    memoryGate.YMaximum ?? string.Empty,
                    memoryGate.Shape,
                    memoryGate.UseLog10,
                    memoryGate.PolygonPoints)
                {
                    ShowOverlay = memoryGate.ShowOverlay ?? true,
                };
                AddPopulationGate(gate);
            }

            // An out-of-range saved index selects the first gate, or null when there are none.
            SelectedPopulationGate = gates.SelectedPopulationGateIndex >= 0 &&
                                     gates.SelectedPopulationGateIndex < PopulationGates.Count
                ? PopulationGates[gates.SelectedPopulationGateIndex]
                : PopulationGates.FirstOrDefault();
        }
    }

    /// <summary>
    /// Only log10 steps whose source key is "threshold" are converted, and only when the bound
    /// parses with invariant culture as a finite number above 20. Such a bound, for example "1000",
    /// goes through TransformGateBoundText as a raw value converted to log10. Values like "2.5",
    /// "NaN", "abc" or an empty string are returned unchanged, and null becomes an empty string.
    /// </summary>
    private string NormalizeLoadedThresholdGateBound(string? value, bool useLog10, string sourceKey)
    {
        string text = value ?? string.Empty;
        if (!useLog10 ||
            !string.Equals(sourceKey, "threshold", StringComparison.OrdinalIgnoreCase) ||
            !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ||
            !double.IsFinite(parsed) ||
            parsed <= 20d)
        {
            return text;
        }

        return TransformGateBoundText(text, fromLog10: false, toLog10: true);
    }
}
