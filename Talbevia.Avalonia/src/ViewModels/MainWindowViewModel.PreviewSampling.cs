/*
 * Turns loaded feature-table and plate-map data into the state the main window shows, and runs the
 * analysis, settings and metadata-mapping actions behind its commands. A background density load
 * hands its result to ApplyBackgroundDensityPreview, which keeps it only if that load's
 * cancellation source is still the current one. BuildProfileFromLoadedRows rescans a full table to
 * refresh a sampled profile. BuildRandomPreviewTable draws a repeatable preview by hashing
 * plate|well group keys and taking rows round-robin across groups. Metadata loading goes through a
 * preview-table cache and then rebuilds each dependent view in a fixed order, logging the time of
 * each stage.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Talbevia.Avalonia.Mvvm;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Commits a finished background density load to the view model; results from a load whose
    /// cancellation source has since been replaced or cleared are dropped.
    /// </summary>
    private void ApplyBackgroundDensityPreview(
        FeatureTableProfile previewProfile,
        DensityPreviewBatchLoadResult densityPreview,
        CancellationTokenSource cts)
    {
        // A newer load, or a cancel that cleared the field, leaves a different reference here, so
        // this stale result must not overwrite newer profile and density state.
        if (!ReferenceEquals(_backgroundCellLoadCts, cts))
        {
            return;
        }

        // Cleared before the rebuilds below so that nothing which runs after this point sees a
        // background load still pending.
        _backgroundCellLoadCts = null;
        _lastProfile = previewProfile;
        _lastDensityTable = densityPreview.Table;
        _densityPreviewUsesExactFovCounts = true;
        // A single source keeps its path; several sources get a count label instead, e.g. three
        // tables give "3 selected feature tables".
        _densityPreviewSourcePath = densityPreview.SourcePaths.Count == 1
            ? densityPreview.SourcePaths[0]
            : $"{densityPreview.SourcePaths.Count:N0} selected feature tables";
        CellDataLoadStatus = densityPreview.SourcePaths.Count == 1
            ? $"Exact FOV density loaded: {densityPreview.Table.RowCount:N0} FOV(s) from {Path.GetFileName(densityPreview.SourcePaths[0])}."
            : $"Exact FOV density loaded: {densityPreview.Table.RowCount:N0} FOV(s) across {densityPreview.SourcePaths.Count:N0} selected feature tables.";
        // Runs after _lastDensityTable is set because it builds from that table, and before the
        // Density step text because that text reads DensityWells.Count.
        BuildDensityPreview();
        SetStep("Import", WorkflowStepState.Done, "Feature table inspected");
        SetStep("Plate layout", WorkflowStepState.Done, $"{previewProfile.NormalizedWells.Count} wells found");
        SetStep("Density", WorkflowStepState.Active, $"{DensityWells.Count:N0} wells previewed");
        RefreshConfigurationStatuses();
        StatusMessage = CellDataLoadStatus;
        // Loading is cleared before navigation is refreshed so that the refresh sees the finished
        // state.
        IsCellDataLoading = false;
        UpdateNavigationAvailability();
    }

    /// <summary>
    /// Rebuilds the plate, well and field lists of a profile from every row of a loaded table; the
    /// column mapping and other profile values are kept through the record copy.
    /// </summary>
    private static FeatureTableProfile BuildProfileFromLoadedRows(FeatureTableProfile profile, AnalysisTable table)
    {
        var mapping = profile.InferredMapping;
        // Sorted case-insensitive sets drop duplicates that differ only in case and keep output
        // order stable. Plate ids are trimmed first, but raw well labels are stored as read.
        var plates = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var wellLabels = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedWells = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var fields = new SortedSet<int>();
        // An unmapped or absent column resolves to null, so the ?. reads below yield null and that
        // value is skipped for every row.
        var plateColumn = ResolveColumn(table, mapping.PlateColumn);
        var wellColumn = ResolveColumn(table, mapping.WellColumn);
        var rowColumn = ResolveColumn(table, mapping.RowColumn);
        var columnColumn = ResolveColumn(table, mapping.ColumnColumn);
        var fieldColumn = ResolveColumn(table, mapping.FieldColumn);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var plate = plateColumn?.GetString(rowIndex);
            if (!string.IsNullOrWhiteSpace(plate))
            {
                plates.Add(plate.Trim());
            }

            var wellText = wellColumn?.GetString(rowIndex);
            if (!string.IsNullOrWhiteSpace(wellText))
            {
                wellLabels.Add(wellText);
            }

            // A parsable well label wins. The separate row and column fields are tried only when
            // the label is missing or fails to parse.
            if (WellLabelNormalizer.TryParseWell(wellText, out var parsedWell))
            {
                normalizedWells.Add(parsedWell.NormalizedWell);
            }
            else
            {
                var rowText = rowColumn?.GetString(rowIndex);
                var columnText = columnColumn?.GetString(rowIndex);
                if (WellLabelNormalizer.TryParseRowColumn(rowText, columnText, out var rowColumnWell))
                {
                    normalizedWells.Add(rowColumnWell.NormalizedWell);
                }
            }

            // Field numbers must be plain integers in invariant culture; any other text is ignored
            // and not counted.
            if (int.TryParse(fieldColumn?.GetString(rowIndex), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fieldOfView))
            {
                fields.Add(fieldOfView);
            }
        }

        // Each list is capped after sorting, keeping the first 50 plates, 50 labels, 384 wells and
        // 200 fields. SampledRowCount cannot exceed the real count, e.g. 10,000 sampled against
        // 2,500 loaded rows gives 2,500.
        return profile with
        {
            DataRowCount = table.RowCount,
            SampledRowCount = Math.Min(profile.SampledRowCount, table.RowCount),
            PlateIds = plates.Take(50).ToArray(),
            WellLabels = wellLabels.Take(50).ToArray(),
            NormalizedWells = normalizedWells.Take(384).ToArray(),
            FieldsOfView = fields.Take(200).ToArray()
        };
    }

    /// <summary>
    /// Gives null when the name is blank or the table has no such column, so callers treat both
    /// cases the same way.
    /// </summary>
    private static TableColumn? ResolveColumn(AnalysisTable table, string columnName)
    {
        return string.IsNullOrWhiteSpace(columnName) || !table.TryGetColumn(columnName, out var column)
            ? null
            : column;
    }

    /// <summary>
    /// Picks a repeatable preview subset. Rows are grouped by plate and well, each group is ordered
    /// by a hash score, and rows are taken round-robin across groups so every well shows up before
    /// any well gets a second row.
    /// </summary>
    private static AnalysisTable BuildRandomPreviewTable(
        AnalysisTable table,
        FeatureColumnMapping mapping,
        int rowLimit)
    {
        // A limit of zero or below becomes 1, so at least one row is kept.
        var safeLimit = Math.Max(1, rowLimit);
        // Tables already within the limit come back unchanged and are not copied.
        if (table.RowCount <= safeLimit)
        {
            return table;
        }

        var groups = new Dictionary<string, List<PreviewSampleRow>>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var groupKey = BuildPreviewSampleGroupKey(table, rowIndex, mapping);
            // The score depends only on the group key and row index, so the same table always
            // yields the same sample.
            var sampleRow = new PreviewSampleRow(rowIndex, StableSampleScore(groupKey, rowIndex));
            if (!groups.TryGetValue(groupKey, out var rows))
            {
                rows = [];
                groups.Add(groupKey, rows);
            }

            rows.Add(sampleRow);
        }

        var orderedGroups = new List<PreviewSampleGroup>(groups.Count);
        foreach (var pair in groups)
        {
            // Rows within a group run in score order; equal scores fall back to row index so the
            // order is total.
            pair.Value.Sort(static (left, right) =>
            {
                var scoreComparison = left.Score.CompareTo(right.Score);
                return scoreComparison == 0 ? left.Index.CompareTo(right.Index) : scoreComparison;
            });
            // A group is scored with index -1 so that group order is hashed too and is not tied to
            // the order of first appearance.
            orderedGroups.Add(new PreviewSampleGroup(pair.Key, StableSampleScore(pair.Key, -1), pair.Value.ToArray()));
        }

        // Group ties are broken by key, so the order never depends on dictionary enumeration.
        orderedGroups.Sort(static (left, right) =>
        {
            var scoreComparison = left.Score.CompareTo(right.Score);
            return scoreComparison == 0
                ? StringComparer.OrdinalIgnoreCase.Compare(left.Key, right.Key)
                : scoreComparison;
        });

        var selectedGroups = orderedGroups.ToArray();
        var selectedIndexes = new List<int>(safeLimit);
        var groupOffsets = new int[selectedGroups.Length];
        // Each pass takes the next row from each group that still has rows. Example: limit 5 with
        // group A of 4 rows and group B of 2 gives A,B, then A,B, then A.
        while (selectedIndexes.Count < safeLimit)
        {
            var addedInPass = false;
            for (var groupIndex = 0; groupIndex < selectedGroups.Length && selectedIndexes.Count < safeLimit; groupIndex++)
            {
                var group = selectedGroups[groupIndex];
                var offset = groupOffsets[groupIndex];
                if (offset >= group.Rows.Count)
                {
                    continue;
                }

                selectedIndexes.Add(group.Rows[offset].Index);
                groupOffsets[groupIndex] = offset + 1;
                addedInPass = true;
            }

            // Guards against a pass that adds nothing once every group is used up, which would
            // otherwise loop forever.
            if (!addedInPass)
            {
                break;
            }
        }

        // Indexes are passed in round-robin selection order, not sorted back into table order.
        return table.SelectRows(selectedIndexes);
    }

    /// <summary>
    /// Builds the "plate|well" key used for sampling groups. A missing plate becomes "Plate" and an
    /// unresolved well becomes "UnmappedWell", so all such rows share one group.
    /// </summary>
    private static string BuildPreviewSampleGroupKey(
        AnalysisTable table,
        int rowIndex,
        FeatureColumnMapping mapping)
    {
        string? plate = null;
        if (!string.IsNullOrWhiteSpace(mapping.PlateColumn)
            && table.TryGetString(rowIndex, mapping.PlateColumn, out var plateValue)
            && !string.IsNullOrWhiteSpace(plateValue))
        {
            plate = plateValue.Trim();
        }

        string? well = null;
        if (!string.IsNullOrWhiteSpace(mapping.WellColumn)
            && table.TryGetString(rowIndex, mapping.WellColumn, out var wellValue)
            && WellLabelNormalizer.TryParseWell(wellValue, out var parsedWell))
        {
            well = parsedWell.NormalizedWell;
        }
        else if (!string.IsNullOrWhiteSpace(mapping.RowColumn)
            && !string.IsNullOrWhiteSpace(mapping.ColumnColumn)
            && table.TryGetString(rowIndex, mapping.RowColumn, out var rowValue)
            && table.TryGetString(rowIndex, mapping.ColumnColumn, out var columnValue)
            && WellLabelNormalizer.TryParseRowColumn(rowValue, columnValue, out var rowColumnWell))
        {
            well = rowColumnWell.NormalizedWell;
        }

        var platePart = string.IsNullOrWhiteSpace(plate) ? "Plate" : plate;
        var wellPart = string.IsNullOrWhiteSpace(well) ? "UnmappedWell" : well;
        return $"{platePart}|{wellPart}";
    }

    /// <summary>
    /// Hashes the upper-cased key FNV-1a style, one character at a time, then mixes in the index
    /// twice: its low 32 bits, then those bits shifted right by 16. Upper-casing matches the
    /// case-insensitive grouping, so "a1" and "A1" score alike.
    /// </summary>
    private static ulong StableSampleScore(string key, int index)
    {
        const ulong offset = 14695981039346656037;
        const ulong prime = 1099511628211;
        var hash = offset;
        var normalized = key.ToUpper(CultureInfo.InvariantCulture);
        foreach (var c in normalized)
        {
            hash ^= c;
            hash *= prime;
        }

        // The cast through uint makes -1 become 4294967295, so the group score stays distinct from
        // any real row index.
        var value = unchecked((ulong)(uint)index);
        hash ^= value;
        hash *= prime;
        hash ^= value >> 16;
        hash *= prime;
        return hash;
    }

    /// <summary>
    /// Runs the configured analysis off the UI thread, then publishes outputs, summary and step
    /// states. Any exception becomes a status message and an Export error.
    /// </summary>
    public async Task RunAnalysisAsync()
    {
        if (!CanRunAnalysis())
        {
            return;
        }

        try
        {
            CancelBackgroundCellDataLoad();
            IsBusy = true;
            StatusMessage = "Running analysis...";
            var settings = BuildSettings();
            var outputFolderPath = OutputFolderPath;
            // Progress<T> is created here on the UI thread, so the message updates reported during
            // the run are posted back to it.
            var progress = new Progress<AnalysisProgressUpdate>(update => StatusMessage = update.Message);
            // Task.Run keeps the runner off the UI thread; ConfigureAwait(true) resumes on the
            // captured context so the property updates below stay on it.
            var result = await Task
                .Run(() => _analysisRunner.RunAsync(settings, outputFolderPath, progress: progress))
                .ConfigureAwait(true);
            await AdoptCompletedAnalysisForAggregationAsync(result, settings).ConfigureAwait(true);
            LastOutputFolder = result.OutputFolder;
            // The collection is cleared and refilled in place, so bindings keep the same instance.
            ExportedFiles.Clear();
            foreach (var file in result.ExportedFiles)
            {
                ExportedFiles.Add(file);
            }

            RunSummary = $"Cells: {result.Summary.TotalCellCount:N0}; included: {result.Summary.IncludedCellCount:N0}; wells: {result.WellSummary.RowCount:N0}; condition groups: {result.ConditionSummary.RowCount:N0}; markers: {FormatMarkerCounts(result.Summary.MarkerPositiveCounts)}{FormatSlowestStage(result.StageTimings)}";
            SetStep("Health", WorkflowStepState.Done, UseGatedAreaOnly ? "Gate applied" : "Gate labeled");
            SetStep("Populations", WorkflowStepState.Done, $"{PopulationGates.Count:N0} gate(s)");
            SetStep("Density", WorkflowStepState.Done, "QC labeled");
            SetStep("Thresholds", WorkflowStepState.Done, "Applied");
            SetStep("Export", WorkflowStepState.Done, "Files written");
            StatusMessage = "Analysis export complete.";
            UpdateNavigationAvailability();
        }
        catch (Exception ex)
        {
            StatusMessage = "Analysis run failed: " + ex.Message;
            // Only the Export step is marked failed; the other steps keep their earlier state.
            SetStep("Export", WorkflowStepState.Error, "Run failed");
            UpdateNavigationAvailability();
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task SaveSettingsAsync()
    {
        try
        {
            // With no settings path chosen, the file goes into the output folder under a fixed
            // name. The full path is stored after a successful save so later loads use it.
            var path = string.IsNullOrWhiteSpace(SettingsPath)
                ? Path.Combine(OutputFolderPath, "talbevia-analysis.settings.json")
                : SettingsPath;
            var settings = BuildSettings();
            await _settingsService.SaveAsync(settings, path).ConfigureAwait(true);
            SettingsPath = Path.GetFullPath(path);
            StatusMessage = "Saved analysis settings.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Settings save failed: " + ex.Message;
        }
    }

    public async Task LoadSettingsAsync()
    {
        try
        {
            // Settings are applied before metadata is reloaded, so the load uses the restored
            // metadata path and column choices.
            var settings = await _settingsService.LoadAsync(SettingsPath).ConfigureAwait(true);
            ApplySettings(settings);
            if (CanLoadMetadata())
            {
                await LoadMetadataAsync().ConfigureAwait(true);
            }
            StatusMessage = "Loaded analysis settings.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Settings load failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns false when the file is missing or restoring fails, and true once settings are
    /// applied and the initial data load has been started.
    /// </summary>
    public async Task<bool> LoadLastSessionSettingsAsync(string? path = null)
    {
        var lastSessionPath = string.IsNullOrWhiteSpace(path) ? DefaultLastSessionSettingsPath : path;
        if (!File.Exists(lastSessionPath))
        {
            return false;
        }

        try
        {
            var settings = await _settingsService.LoadAsync(lastSessionPath).ConfigureAwait(true);
            ApplySettings(settings);
            await LoadInitialDataAsync(false).ConfigureAwait(true);
            // Feature previews may still be loading in the background here, and the message then
            // says so.
            StatusMessage = IsBusy || IsCellDataLoading
                ? $"Restored last Talbevia session from {lastSessionPath}. Feature previews are loading in the background."
                : $"Restored last Talbevia session from {lastSessionPath}.";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Last session restore failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes synchronously, and only when there is state worth restoring; failures only change the
    /// status text.
    /// </summary>
    public void SaveLastSessionSettings(string? path = null)
    {
        if (!HasRestorableState())
        {
            return;
        }

        var lastSessionPath = string.IsNullOrWhiteSpace(path) ? DefaultLastSessionSettingsPath : path;
        try
        {
            var settings = BuildSettings();
            _settingsService.Save(settings, lastSessionPath);
        }
        catch (Exception ex)
        {
            StatusMessage = "Last session save failed: " + ex.Message;
        }
    }

    public Task LoadMetadataAsync()
    {
        return LoadMetadataAsync(preserveStatusMessage: false);
    }

    /// <summary>
    /// When preserveStatusMessage is true the status shown before the load is put back afterwards,
    /// so a caller's message is not replaced by the metadata summary.
    /// </summary>
    private async Task LoadMetadataAsync(bool preserveStatusMessage)
    {
        if (!CanLoadMetadata())
        {
            return;
        }

        var priorStatusMessage = StatusMessage;
        // Holds a cache key only when the table came from the loader and still needs caching; it
        // is cleared once the write is queued.
        string? pendingCacheKey = null;
        var loadClock = Stopwatch.StartNew();
        var stageClock = Stopwatch.StartNew();
        // Writes each stage's elapsed time and the total load time to the trace output.
        void MarkStage(string stage) => Trace.WriteLine($"[Talbevia Perf] Metadata UI {stage} completed in {stageClock.ElapsedMilliseconds:N0} ms (total {loadClock.ElapsedMilliseconds:N0} ms).");
        try
        {
            IsBusy = true;
            _isLoadingMetadata = true;
            if (!preserveStatusMessage)
            {
                StatusMessage = "Loading plate map...";
            }

            var cacheLoad = await LoadCachedPreviewTableAsync(
                MetadataPath,
                "metadata-preview|extension=" + Path.GetExtension(MetadataPath).ToLowerInvariant() + "|all-columns|typed-loader=v3",
                "talbevia.metadata-preview.v1",
                () => _metadataLoader.LoadAsync(MetadataPath)).ConfigureAwait(true);
            var table = cacheLoad.Table;
            pendingCacheKey = cacheLoad.PendingCacheKey;
            Trace.WriteLine($"[Talbevia Cache] Metadata preview {(cacheLoad.CacheHit ? "hit" : "miss")} for {Path.GetFileName(MetadataPath)}.");
            MarkStage($"Loaded file {Path.GetFileName(MetadataPath)} ({table.RowCount:N0} rows, {table.Columns.Count:N0} columns)");
            // The table and its columns are published first because the defaults, grid, QA and
            // preview steps that follow read them.
            _metadataTable = table;
            ReplaceCollection(MetadataColumns, table.Columns);
            InvalidateMetadataPseudoColumns();
            MarkStage("Published metadata columns");
            AddMlClassCompleteColumnCommand.RaiseCanExecuteChanged();

            ResolveMetadataColumnDefaults(table.Columns);
            MarkStage("Resolved metadata column defaults");
            RefreshMetadataClassLayoutOptions();
            RefreshPredictionAnnotationOptions();
            MarkStage("Refreshed class layout options");
            NotifyMetadataColumnSelectionsChanged();
            MarkStage("Notified metadata column selections");
            // The threshold colour column keeps its value and only takes the class layout column
            // when it is blank.
            ThresholdColorColumn = FirstNonBlank(ThresholdColorColumn, MetadataClassLayoutColumn);
            MarkStage("Updated threshold color column");
            BuildPlateGrid(_lastProfile);
            MarkStage("Built plate grid");
            BuildMetadataQa();
            MarkStage("Built metadata QA");
            BuildForegroundThresholdCandidateOptions(chooseBestIfMissing: true);
            MarkStage("Built threshold candidate options");
            BuildPredictionDefaults(preserveSelection: true);
            MarkStage("Built prediction defaults");
            RefreshDoseResponseDefaults(onlyIfEmpty: true);
            MarkStage("Refreshed dose-response defaults");
            BuildDensityPreview();
            MarkStage("Built density preview");
            BuildThresholdPreview();
            MarkStage("Built threshold preview");
            var mappedWells = CountMetadataWells();
            MarkStage("Counted metadata wells");
            MetadataStatus = $"Loaded {table.RowCount:N0} metadata row(s); {mappedWells:N0} mapped well(s).";
            RefreshMlClassCompleteDefaults(onlyIfEmpty: true);
            MarkStage("Refreshed ML class-complete defaults");
            RefreshMlClassCompleteCurrentStatus();
            MarkStage("Refreshed ML class-complete status");
            GenerateMlClassCompleteCommand.RaiseCanExecuteChanged();
            SavePlateMapMemoryIfReady(true);
            SetStep("Plate layout", WorkflowStepState.Done, "Plate map assigned");
            RefreshConfigurationStatuses();
            StatusMessage = preserveStatusMessage ? priorStatusMessage : MetadataStatus;
            UpdateNavigationAvailability();
            MarkStage("Finished metadata load UI updates");
            // The cache write is queued only after every UI update above succeeds; a failed load
            // never writes to the cache.
            QueuePreviewTableCacheWrite(pendingCacheKey, table);
            pendingCacheKey = null;
        }
        catch (Exception ex)
        {
            MetadataStatus = "Plate map load failed: " + ex.Message;
            StatusMessage = preserveStatusMessage ? priorStatusMessage : MetadataStatus;
            SetStep("Plate layout", WorkflowStepState.Error, "Plate map failed");
            UpdateNavigationAvailability();
        }
        finally
        {
            // Both flags are reset in every path, including failures.
            _isLoadingMetadata = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves the metadata pseudo-column mapping as JSON when an output path resolves; without one
    /// the mapping lives only in session memory. Either way, the views are then rebuilt around the
    /// mlClassComplete column.
    /// </summary>
    public async Task GenerateMlClassCompleteAsync()
    {
        if (!CanGenerateMlClassComplete())
        {
            MlClassCompleteStatus = "Select metadata columns before saving the calculated column mapping.";
            return;
        }

        try
        {
            IsBusy = true;
            RefreshMlClassCompleteDefaults(onlyIfEmpty: true);
            StatusMessage = "Saving metadata calculated-column mapping...";
            MlClassCompleteStatus = "Saving mapping...";

            var mapping = BuildMetadataMapping();
            var outputPath = ResolveMetadataMappingOutputPath();
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                var directory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    // Creates the target folder first so the write does not fail on a new output
                    // location.
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllTextAsync(outputPath, JsonSerializer.Serialize(mapping, PlateMapMemoryJsonOptions)).ConfigureAwait(true);
                MlClassCompleteOutputPath = outputPath;
            }

            // The cached definition is dropped so that the next use rebuilds it from the current
            // selections.
            _lastMlClassCompleteDefinition = null;
            RefreshMetadataClassLayoutOptions();
            // The layout and threshold colour both switch to the calculated column before the grid
            // and previews are rebuilt from it.
            MetadataClassLayoutColumn = "mlClassComplete";
            ThresholdColorColumn = "mlClassComplete";
            BuildPlateGrid(_lastProfile);
            BuildMetadataQa();
            BuildForegroundThresholdCandidateOptions(chooseBestIfMissing: true);
            BuildThresholdPreview();
            BuildPredictionDefaults(preserveSelection: true);
            RefreshDoseResponseDefaults(onlyIfEmpty: true);
            var columnCount = mapping.PseudoColumns.Count;
            MlClassCompleteStatus = string.IsNullOrWhiteSpace(outputPath)
                ? $"Prepared {columnCount:N0} metadata pseudo column(s) in session memory."
                : $"Saved {columnCount:N0} metadata pseudo column(s) to {outputPath}.";
            StatusMessage = MlClassCompleteStatus;
            SavePlateMapMemoryIfReady(true);
        }
        catch (Exception ex)
        {
            MlClassCompleteStatus = "Metadata mapping save failed: " + ex.Message;
            StatusMessage = MlClassCompleteStatus;
        }
        finally
        {
            IsBusy = false;
            GenerateMlClassCompleteCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// The dataset name comes from the file name only when it is blank or still shows the "No
    /// dataset loaded" placeholder, so a name the user typed is kept.
    /// </summary>
    public void SetFeatureTablePath(string path)
    {
        FeatureTablePath = path;
        if (!string.IsNullOrWhiteSpace(path)
            && (string.IsNullOrWhiteSpace(DatasetName)
                || string.Equals(DatasetName, "No dataset loaded", StringComparison.OrdinalIgnoreCase)))
        {
            DatasetName = Path.GetFileNameWithoutExtension(path);
        }

        LoadPlateMapMemory();

    }

    public void SetMetadataPath(string path)
    {
        MetadataPath = path;
        if (CanLoadMetadata())
        {
            // Fire-and-forget; errors inside the load are reported through the status properties,
            // not thrown to this caller.
            _ = LoadMetadataAsync();
        }

    }

    public void SetOutputFolderPath(string path)
    {
        // Blank input is stored as given; any other path is normalized to the output root.
        OutputFolderPath = string.IsNullOrWhiteSpace(path)
            ? path
            : TalbeviaOutputPath.NormalizeOutputRoot(path);

    }

    public void SetImageSearchFolderPath(string path)
    {
        ImageSearchFolderPath = path;
    }

    public void SetSettingsPath(string path)
    {
        SettingsPath = path;
    }

    /// <summary>
    /// Assembles the merge definition. The plate map is the primary source, and each listed
    /// additional file gets an id numbered from 1.
    /// </summary>
    private MlClassCompleteDefinition BuildMlClassCompleteDefinition()
    {
        var outputPath = FirstNonBlank(MlClassCompleteOutputPath, ResolveDefaultMlClassCompleteOutputPath());
        var primarySource = new MlClassCompleteSource
        {
            SourceId = "primary_plate_map",
            Label = "Primary plate map",
            Path = MetadataPath,
            IsPrimary = true,
            ColumnsToInclude = ResolveMlClassCompleteSelectedColumns(MetadataColumns),
            JoinColumns = BuildPrimaryMlClassCompleteJoinColumns()
        };
        var additionalSources = ParseDelimitedValues(MlClassCompleteAdditionalFiles)
            .Select((path, index) => new MlClassCompleteSource
            {
                SourceId = BuildMlClassCompleteSourceId(path, index + 1),
                Label = Path.GetFileNameWithoutExtension(path),
                Path = path,
                IsPrimary = false,
                ColumnsToInclude = ResolveMlClassCompleteSelectedColumns([]),
                JoinColumns = BuildAdditionalMlClassCompleteJoinColumns()
            })
            .ToArray();

        return new MlClassCompleteDefinition
        {
            OutputFilePath = outputPath,
            ProvenanceFilePath = Path.Combine(
                Path.GetDirectoryName(outputPath) ?? Environment.CurrentDirectory,
                Path.GetFileNameWithoutExtension(outputPath) + ".provenance.json"),
            Sources = new[] { primarySource }.Concat(additionalSources).ToArray(),
            DerivedColumns = BuildMlClassCompleteDerivedColumns(),
            ConflictStrategy = "prefix_conflicting_columns"
        };
    }

    /// <summary>
    /// Fills the output path and join-key display from computed defaults. With onlyIfEmpty,
    /// existing values are kept, except join keys still holding the "Plate, Well" default, which
    /// are replaced.
    /// </summary>
    private void RefreshMlClassCompleteDefaults(bool onlyIfEmpty)
    {
        var outputPath = ResolveDefaultMlClassCompleteOutputPath();
        if (!string.IsNullOrWhiteSpace(outputPath)
            && (!onlyIfEmpty || string.IsNullOrWhiteSpace(MlClassCompleteOutputPath)))
        {
            MlClassCompleteOutputPath = outputPath;
        }

        var joinKeyDisplay = BuildMlClassCompleteJoinKeyDisplay();
        if (!string.IsNullOrWhiteSpace(joinKeyDisplay)
            && (!onlyIfEmpty
                || string.IsNullOrWhiteSpace(MlClassCompleteJoinKeys)
                || string.Equals(MlClassCompleteJoinKeys, "Plate, Well", StringComparison.OrdinalIgnoreCase)))
        {
            MlClassCompleteJoinKeys = joinKeyDisplay;
        }
    }

    /// <summary>
    /// Kept during ApplyMlClassCompleteDefinition-style updates, so that property changes made
    /// while a definition is being applied do not discard it.
    /// </summary>
    private void InvalidateMlClassCompleteDefinition()
    {
        if (!_isApplyingMlClassCompleteDefinition)
        {
            _lastMlClassCompleteDefinition = null;
        }
    }

    /// <summary>
    /// Sets the status text from whether the mapping JSON exists and is at least as new as the
    /// newest source file.
    /// </summary>
    private void RefreshMlClassCompleteCurrentStatus()
    {
        if (!HasMlClassCompleteColumnOrder())
        {
            MlClassCompleteStatus = "Select metadata columns to define mlClassComplete as a calculated column.";
            return;
        }

        if (string.IsNullOrWhiteSpace(MlClassCompleteOutputPath) || !File.Exists(MlClassCompleteOutputPath))
        {
            MlClassCompleteStatus = "No metadata mapping JSON saved yet.";
            return;
        }

        var mappingWrittenUtc = File.GetLastWriteTimeUtc(MlClassCompleteOutputPath);
        // Source files that no longer exist are skipped. If none exist, the mapping counts as
        // current.
        var sourceTimes = new[] { MetadataPath }
            .Concat(ParseDelimitedValues(MlClassCompleteAdditionalFiles))
            .Where(File.Exists)
            .Select(File.GetLastWriteTimeUtc)
            .ToArray();
        var isCurrent = sourceTimes.Length == 0 || mappingWrittenUtc >= sourceTimes.Max();

        MlClassCompleteStatus = isCurrent
            ? $"Mapping JSON is current relative to configured metadata files."
            : $"Mapping JSON is older than at least one configured metadata file.";
    }
}
