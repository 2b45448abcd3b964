/*
 * Loads a launch manifest into the main window state, then starts the first data load: plate
 * metadata plus a capped preview of one or more feature tables. LoadManifest assigns manifest
 * values while _isRestoringLaunchState is set, then starts LoadInitialDataAsync without awaiting
 * it. InspectFeatureTableAsync loads previews through a local cache, in parallel when several
 * tables are selected, then concatenates them and rebuilds the dependent previews in a fixed
 * order. When a profile reports deferred rows, an exact FOV density table loads in the background
 * under the token source held in _backgroundCellLoadCts, and its result is applied through the UI
 * dispatcher. Preview cache writes are queued only after the UI state is updated, and cache
 * failures are traced rather than thrown.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Avalonia.Threading;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Talbevia.Avalonia.Mvvm;
using Avalonia;
using Avalonia.Platform;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Any exception from loading, summarizing or assigning is caught and reported through
    /// StatusMessage. Properties already assigned before the failure keep their new values.
    /// </summary>
    public void LoadManifest(string path)
    {
        try
        {
            // The absolute path becomes ManifestPath and is also passed to settings restoration,
            // so a relative argument resolves against the current working directory.
            var resolvedPath = Path.GetFullPath(path);
            var manifest = _manifestService.LoadForLaunch(resolvedPath);
            var summary = ManifestSummarizer.Summarize(manifest);
            // Chosen before any state changes, from the manifest's own analysis list, so the pick
            // does not depend on restored settings.
            var featurePath = FindPreferredFeatureTablePath(manifest.SelectedAnalyses);
            // Stays true only while the assignments below run; the finally resets it even if one
            // of them throws.
            _isRestoringLaunchState = true;
            string? restoredFromPath;
            try
            {
                _launchManifest = manifest;
                ManifestPath = resolvedPath;
                DatasetName = summary.DisplayName;
                DatasetSubtitle = BuildSubtitle(manifest);
                ProjectId = DisplayValue(manifest.ProjectId);
                AnalysisId = DisplayValue(manifest.AnalysisId);
                SourceLine = BuildAnalysisContextLine(manifest);
                SourceLineTooltip = BuildAnalysisContextTooltip(manifest);
                ManifestLoadedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                // A blank suggestion leaves the current OutputFolderPath as it is.
                OutputFolderPath = string.IsNullOrWhiteSpace(summary.SuggestedOutputFolder) ? OutputFolderPath : summary.SuggestedOutputFolder;
                FeatureTablePath = string.IsNullOrWhiteSpace(featurePath) ? FeatureTablePath : featurePath;
                ChannelsLine = FormatManifestChannels(manifest);
                PlateIdsLine = FormatManifestPlates(manifest);
                FieldOfViewLine = FormatManifestFields(manifest);
                SegmentationSettingsLine = FormatSegmentationSettings(manifest);
                ApplyMlClassCompleteDefinition(manifest.MlClassComplete);
                // The two assignments after this call repeat the earlier ones in case restored
                // settings changed these paths. A non-blank manifest value wins; a blank one keeps
                // whatever the restore left.
                restoredFromPath = TryApplyManifestSettings(manifest, resolvedPath);
                FeatureTablePath = string.IsNullOrWhiteSpace(featurePath) ? FeatureTablePath : featurePath;
                OutputFolderPath = string.IsNullOrWhiteSpace(summary.SuggestedOutputFolder) ? OutputFolderPath : summary.SuggestedOutputFolder;
                // Runs last inside the restoring block, after FeatureTablePath and
                // OutputFolderPath hold their final values.
                LoadPlateMapMemory();
            }
            finally
            {
                _isRestoringLaunchState = false;
            }
            // The list is rebuilt after the restoring flag is cleared, with one view model
            // wrapping each manifest item in manifest order.
            SelectedAnalyses.Clear();
            foreach (var item in manifest.SelectedAnalyses)
            {
                SelectedAnalyses.Add(new SelectedAnalysisViewModel(item));
            }
            SetStep("Import", WorkflowStepState.Done, "Manifest loaded");
            // The state is Waiting when FeatureTablePath is blank and Active otherwise. The text
            // is "Loading plate map" when metadata can load, else "Feature table missing" for a
            // blank path, else "Inspecting feature preview".
            SetStep("Plate layout", string.IsNullOrWhiteSpace(FeatureTablePath) ? WorkflowStepState.Waiting : WorkflowStepState.Active, CanLoadMetadata() ? "Loading plate map" : string.IsNullOrWhiteSpace(FeatureTablePath) ? "Feature table missing" : "Inspecting feature preview");
            // A non-blank restoredFromPath means settings were restored, so the message names that
            // source instead of the analysis count.
            StatusMessage = string.IsNullOrWhiteSpace(restoredFromPath)
                ? $"Loaded manifest with {summary.SelectedAnalysisCount} analysis item(s)."
                : $"Loaded manifest and restored Talbevia settings from {restoredFromPath}.";
            UpdateNavigationAvailability();
            // Not awaited, so LoadManifest returns before any data loads, and exceptions from this
            // task are not caught by the handler below.
            _ = LoadInitialDataAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = "Manifest load failed: " + ex.Message;
            UpdateNavigationAvailability();
        }
    }

    /// <summary>
    /// Scans analyses and their paths in order and skips blank entries. It returns the first path
    /// that exists on disk, else the first non-blank path, else null. Example: for "a.csv"
    /// (missing) followed by "b.csv" (present), it returns "b.csv"; if both are missing, it returns
    /// "a.csv".
    /// </summary>
    private static string? FindPreferredFeatureTablePath(IReadOnlyList<SelectedAnalysisManifestItem> selectedAnalyses)
    {
        string? fallback = null;
        foreach (var analysis in selectedAnalyses)
        {
            foreach (var candidate in analysis.FeatureTablePaths)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                fallback ??= candidate;
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return fallback;
    }

    /// <summary>
    /// Metadata loads first and is awaited, then the feature table is inspected. By default the
    /// inspection is started but not awaited.
    /// </summary>
    private async Task LoadInitialDataAsync(bool awaitFeatureInspection = false)
    {
        var metadataLoaded = false;
        if (CanLoadMetadata())
        {
            await LoadMetadataAsync(preserveStatusMessage: true);
            // Records whether the attempt actually produced a table, not just whether it ran.
            metadataLoaded = _metadataTable is not null;
        }
        if (CanInspectFeatureTable())
        {
            if (awaitFeatureInspection)
            {
                await InspectFeatureTableAsync();
            }
            else
            {
                // Fire-and-forget. InspectFeatureTableAsync catches its own exceptions inside its
                // main body.
                _ = InspectFeatureTableAsync();
            }
        }
        else if (!metadataLoaded && CanLoadMetadata())
        {
            // Reached only when no inspection is possible and the first metadata attempt left no
            // table. This call uses the default preserveStatusMessage.
            await LoadMetadataAsync();
        }
    }
    /// <summary>
    /// Cancels any running background cell-data load before the new preview replaces the state that
    /// load would update.
    /// </summary>
    public async Task InspectFeatureTableAsync()
    {
        if (!CanInspectFeatureTable()) return;
        CancelBackgroundCellDataLoad();
        var path = FeatureTablePath;
        // Uses the selected analyses' feature files that exist, deduplicated. When none exist, it
        // falls back to the single FeatureTablePath, made absolute.
        var featurePaths = ResolveExistingDistinctPaths(ResolveAnalysisFeatureFilePaths());
        if (featurePaths.Length == 0)
        {
            featurePaths = [Path.GetFullPath(path)];
        }
        var previewLimit = PreviewCellLimitValue;
        // These locals are set inside the try and read after the finally, where the follow-up
        // loads run once IsBusy is cleared.
        var shouldLoadRememberedMetadata = false;
        FeatureTableProfile? previewProfile = null;
        var shouldLoadDensityPreviewInBackground = false;

        var inspectClock = Stopwatch.StartNew();
        var inspectStageClock = Stopwatch.StartNew();
        try
        {
            IsBusy = true;
            StatusMessage = "Inspecting feature table preview...";

            var previewResult = await LoadFeatureTablePreviewSetAsync(featurePaths, previewLimit);
            LogInspectStage("Loaded feature preview", inspectStageClock, inspectClock);

            var profile = previewResult.Profile;
            StatusMessage = "Loading preview cells...";
            var table = previewResult.Table;
            var pendingWrites = previewResult.PendingCacheWrites;
            System.Diagnostics.Trace.WriteLine(
                $"[Talbevia Cache] Feature preview {(previewResult.CacheHit ? "hit" : "miss")} for {featurePaths.Length:N0} table(s).");
            // True only when the preview was capped and a profile warning mentions deferred rows;
            // see ProfileMayHaveDeferredRows.
            shouldLoadDensityPreviewInBackground = ProfileMayHaveDeferredRows(profile, previewLimit);
            _lastProfile = profile;
            _lastSampleTable = table;
            // Drops density data from any earlier inspection, so density builds use the new sample
            // until a background load supplies an exact table.
            _lastDensityTable = null;
            _densityPreviewUsesExactFovCounts = false;
            _densityPreviewSourcePath = string.Empty;
            // The density-range edit flag is sticky: once true it stays true. The threshold flag
            // is recomputed from the current override on every inspection.
            _densityRangeHasUserEdited = _densityRangeHasUserEdited || HasDensityRangeOverride();
            _thresholdHasUserEdited = HasThresholdOverride();
            previewProfile = profile;
            CellDataLoadStatus = shouldLoadDensityPreviewInBackground
                ? $"Loaded a {table.RowCount:N0}-cell preview; exact FOV density is queued."
                : $"Loaded all {table.RowCount:N0} preview cell row(s).";
            LogInspectStage("Applied preview table state", inspectStageClock, inspectClock);

            // clearCollection is false.
            ReplaceCollection(FeatureColumnOptions, table.Columns, clearCollection: false);
            RefreshThresholdPlotColumnOptions();
            RefreshPredictionAnnotationOptions();
            LogInspectStage("Published feature columns", inspectStageClock, inspectClock);
            ApplyProfile(profile);
            LogInspectStage("Applied feature profile", inspectStageClock, inspectClock);
            if (shouldLoadDensityPreviewInBackground)
            {
                // Assigned after ApplyProfile, and the "+" marks the count as a lower bound.
                // Example: 50,000 sampled rows and 320 columns give "50,000+ sampled rows | 320
                // columns | " followed by the formatted delimiter.
                TableShape = $"{profile.SampledRowCount:N0}+ sampled rows | {profile.ColumnCount:N0} columns | {FormatDelimiter(profile.Delimiter)}";
            }
            // The builders run one after another, each followed by a stage log.
            // ReconcileSegmentedMaskGates and EnsureInferredHealthGates come before
            // BuildHealthGatePreview, and EnsureDefaultPopulationGate comes before
            // BuildPopulationPreview.
            BuildPlateGrid(profile);
            LogInspectStage("Built plate grid", inspectStageClock, inspectClock);
            BuildFeatureGroups(profile);
            LogInspectStage("Built feature groups", inspectStageClock, inspectClock);
            ReconcileSegmentedMaskGates(profile, table);
            LogInspectStage("Reconciled segmented-mask gates", inspectStageClock, inspectClock);
            EnsureInferredHealthGates(table);
            LogInspectStage("Ensured inferred health gates", inspectStageClock, inspectClock);
            BuildScatterSample(table, profile.InferredMapping);
            LogInspectStage("Built scatter sample", inspectStageClock, inspectClock);
            BuildHealthGatePreview();
            BuildHealthGateStepPlot();
            LogInspectStage("Built health gate preview", inspectStageClock, inspectClock);
            EnsureDefaultPopulationGate();
            LogInspectStage("Ensured default population gate", inspectStageClock, inspectClock);
            BuildPopulationPreview();
            LogInspectStage("Built population preview", inspectStageClock, inspectClock);
            BuildMetadataQa();
            LogInspectStage("Built metadata QA", inspectStageClock, inspectClock);
            BuildForegroundThresholdCandidateOptions(true);
            LogInspectStage("Built threshold candidate options", inspectStageClock, inspectClock);
            BuildPredictionDefaults(true);
            LogInspectStage("Built prediction defaults", inspectStageClock, inspectClock);
            RefreshDoseResponseDefaults(true);
            LogInspectStage("Refreshed dose-response defaults", inspectStageClock, inspectClock);
            BuildDensityPreview();
            LogInspectStage("Built density preview", inspectStageClock, inspectClock);
            BuildThresholdPreview();
            LogInspectStage("Built threshold preview", inspectStageClock, inspectClock);
            SavePlateMapMemoryIfReady(true);
            LogInspectStage("Saved plate-map memory", inspectStageClock, inspectClock);
            SetStep("Import", WorkflowStepState.Done, "Feature table inspected");
            SetStep("Plate layout", WorkflowStepState.Done, $"{profile.NormalizedWells.Count} wells found");
            SetStep("Health", WorkflowStepState.Active, $"{GatePlotPoints.Count} sampled cells");
            SetStep("Populations", WorkflowStepState.Active, $"{PopulationGates.Count:N0} gate(s)");
            SetStep("Density", WorkflowStepState.Active, shouldLoadDensityPreviewInBackground ? "Sample preview; FOV density loading" : $"{DensityWells.Count:N0} wells previewed");
            SetStep("Dose response", WorkflowStepState.Active, "Ready");
            SetStep("Prediction", WorkflowStepState.Active, "Ready");
            RefreshConfigurationStatuses();
            StatusMessage = shouldLoadDensityPreviewInBackground
                ? $"Previewed {table.RowCount:N0} cells across {profile.NormalizedWells.Count:N0} sampled well(s). Exact FOV density will load in the background."
                : $"Inspected {profile.DataRowCount:N0} cells across {profile.NormalizedWells.Count:N0} wells.";
            System.Diagnostics.Trace.WriteLine($"[Talbevia Inspect] {featurePaths.Length:N0} feature table(s) preview complete in {inspectClock.Elapsed.TotalSeconds:0.000}s; rows={table.RowCount:N0}; columns={table.Columns.Count:N0}; deferred={shouldLoadDensityPreviewInBackground}.");
            UpdateNavigationAvailability();
            LogInspectStage("Updated navigation availability", inspectStageClock, inspectClock);
            // Cache writes are queued only after the whole UI update succeeds, so an exception
            // above queues none. Each write is fire-and-forget.
            foreach (var cacheWrite in pendingWrites)
            {
                QueuePreviewTableCacheWrite(cacheWrite.CacheKey, cacheWrite.Table);
            }
            // Set only when no metadata table is loaded yet but a metadata path is known.
            shouldLoadRememberedMetadata = _metadataTable is null && !string.IsNullOrWhiteSpace(MetadataPath);
        }
        catch (Exception ex)
        {
            StatusMessage = "Feature table inspection failed: " + ex.Message;
            SetStep("Import", WorkflowStepState.Error, "Inspect failed");
            UpdateNavigationAvailability();
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after IsBusy is cleared, with the status message preserved.
        if (shouldLoadRememberedMetadata && CanLoadMetadata())
        {
            await LoadMetadataAsync(preserveStatusMessage: true);
        }

        if (shouldLoadDensityPreviewInBackground && previewProfile is not null)
        {
            StartBackgroundDensityPreviewLoad(featurePaths, previewProfile);
        }
    }

    /// <summary>
    /// Skips blank or missing paths and makes the rest absolute. It then deduplicates
    /// case-insensitively, keeping first-seen order. Example: "a.csv", "A.CSV", "gone.csv"
    /// (missing) yield one full path for a.csv. The result is an empty array when nothing exists.
    /// </summary>
    private static string[] ResolveExistingDistinctPaths(IEnumerable<string> paths)
    {
        var distinct = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                continue;
            }

            var fullPath = Path.GetFullPath(path);
            distinct.TryAdd(fullPath, true);
        }

        return [.. distinct.Keys];
    }

    /// <summary>
    /// A single table is loaded directly with the full limit. Several tables share the limit, load
    /// in parallel, and are merged into one table with one combined profile.
    /// </summary>
    private async Task<FeaturePreviewLoadResult> LoadFeatureTablePreviewSetAsync(
        IReadOnlyList<string> featurePaths,
        int previewLimit)
    {
        if (featurePaths.Count == 1)
        {
            return await LoadFeatureTablePreviewAsync(featurePaths[0], previewLimit);
        }

        var setClock = Stopwatch.StartNew();
        // Example: a limit of 10 across 4 tables gives base 2 with remainder 2, so the per-table
        // limits are 3, 3, 2, 2. A limit of 2 across 4 tables is raised to 4, giving 1 row each. A
        // limit of 0 or less passes 0 to every table.
        var effectiveLimit = previewLimit <= 0
            ? 0
            : Math.Max(previewLimit, featurePaths.Count); // Keep at least one row per selected feature table.
        var baseRowsPerTable = effectiveLimit <= 0 ? 0 : effectiveLimit / featurePaths.Count;
        var remainingRows = effectiveLimit <= 0 ? 0 : effectiveLimit % featurePaths.Count;
        var tasks = new Task<FeaturePreviewLoadResult>[featurePaths.Count];
        for (var i = 0; i < featurePaths.Count; i++)
        {
            var tableLimit = effectiveLimit <= 0
                ? 0
                : baseRowsPerTable + (i < remainingRows ? 1 : 0);
            tasks[i] = LoadFeatureTablePreviewAsync(featurePaths[i], tableLimit);
        }

        // Resumes on the captured context, because the caller updates view-model state after this
        // returns.
        var results = await Task.WhenAll(tasks).ConfigureAwait(true);
        var parallelElapsed = setClock.Elapsed;
        var stageClock = Stopwatch.StartNew();
        var tables = new AnalysisTable[results.Length];
        for (var i = 0; i < results.Length; i++)
        {
            tables[i] = results[i].Table;
        }

        // Tables are concatenated in featurePaths order.
        var table = AnalysisTable.Concatenate(tables);
        var concatenateElapsed = stageClock.Elapsed;
        stageClock.Restart();
        // When the merged rows exceed the combined limit, a random subset of effectiveLimit rows
        // is drawn, using the feature columns inferred from the merged header.
        if (effectiveLimit > 0 && table.RowCount > effectiveLimit)
        {
            var featureColumns = FeatureTableSchemaInferer.Infer(table.Columns);
            table = BuildRandomPreviewTable(table, featureColumns, effectiveLimit);
        }
        var sampleElapsed = stageClock.Elapsed;
        stageClock.Restart();

        var hasDeferredRows = false;
        var allCacheHits = true;
        long totalFileSizeBytes = 0;
        var pendingCacheWrites = new List<PendingPreviewCacheWrite>();
        foreach (var result in results)
        {
            // Deferred rows in any table mark the whole set. The result counts as a cache hit only
            // if every table hit, and all pending cache writes are collected.
            hasDeferredRows |= ProfileMayHaveDeferredRows(result.Profile, previewLimit);
            allCacheHits &= result.CacheHit;
            totalFileSizeBytes += result.Profile.FileSizeBytes;
            pendingCacheWrites.AddRange(result.PendingCacheWrites);
        }

        // The first table's delimiter stands for the whole set, and the first path is used as the
        // profile's source path.
        var delimiter = results[0].Profile.Delimiter;
        var schemaForProfile = new FeatureTableSchema
        {
            Delimiter = delimiter,
            Columns = table.Columns,
            InferredMapping = FeatureTableSchemaInferer.Infer(table.Columns)
        };
        var profile = FeatureTableProfiler.ProfileLoadedTable(featurePaths[0], table, schemaForProfile, effectiveLimit, !hasDeferredRows);
        // The combined profile's warnings come first, then each table's. Duplicates are removed
        // case-insensitively while keeping the first occurrence's order.
        var warnings = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        AddUniqueWarnings(profile.Warnings, warnings);

        foreach (var result in results)
        {
            AddUniqueWarnings(result.Profile.Warnings, warnings);
        }

        // Sums the file sizes. Both row counts are set to the merged preview's row count, so
        // DataRowCount here reflects the preview, not the source files.
        profile = profile with
        {
            FileSizeBytes = totalFileSizeBytes,
            DataRowCount = table.RowCount,
            SampledRowCount = table.RowCount,
            Warnings = [.. warnings.Keys]
        };
        var combineElapsed = stageClock.Elapsed;
        System.Diagnostics.Trace.WriteLine(
            $"[Talbevia Inspect Load Set] parallel loads {parallelElapsed.TotalMilliseconds:0.0} ms; " +
            $"concatenate {concatenateElapsed.TotalMilliseconds:0.0} ms; " +
            $"sample {sampleElapsed.TotalMilliseconds:0.0} ms; " +
            $"combined profile/warnings {combineElapsed.TotalMilliseconds:0.0} ms; " +
            $"total {setClock.Elapsed.TotalMilliseconds:0.0} ms; rows={table.RowCount:N0}; tables={featurePaths.Count:N0}.");

        return new FeaturePreviewLoadResult(profile, table, allCacheHits, [.. pendingCacheWrites]);
    }

    /// <summary>
    /// TryAdd keeps the first occurrence of each warning and ignores later duplicates.
    /// </summary>
    private static void AddUniqueWarnings(IReadOnlyList<string> source, OrderedDictionary<string, bool> destination)
    {
        foreach (var warning in source)
        {
            destination.TryAdd(warning, true);
        }
    }

    /// <summary>
    /// Runs the cache lookup, any source load and the profiling on the thread pool. The cache
    /// fingerprint embeds previewLimit, so each limit gets its own cache entry.
    /// </summary>
    private async Task<FeaturePreviewLoadResult> LoadFeatureTablePreviewAsync(string featurePath, int previewLimit)
    {
        var loadClock = Stopwatch.StartNew();
        var result = await Task.Run(async () =>
        {
            var workerClock = Stopwatch.StartNew();
            var stageClock = Stopwatch.StartNew();
            FeatureTableLoadMetrics? sourceMetrics = null;
            stageClock.Restart();
            var cached = await LoadCachedPreviewTableAsync(
                featurePath,
                $"feature-preview|max-rows={previewLimit}|default-exclusions=v1|typed-loader=v3",
                "talbevia.feature-preview.v1",
                async () =>
                {
                    var result = await _featureTableLoader.LoadWithMetricsAsync(featurePath, previewLimit).ConfigureAwait(false);
                    // Set only when the loader actually runs, which is on a cache miss. On a hit,
                    // sourceMetrics stays null.
                    sourceMetrics = result.Metrics;
                    return result.Table;
                }).ConfigureAwait(false);
            var cacheAndSourceTime = stageClock.Elapsed;
            stageClock.Restart();

            char delimiter;
            TimeSpan delimiterTime;
            // The delimiter is reused from the source parse when one was recorded. Otherwise, as
            // on any cache hit, the file is read again to detect it.
            if (sourceMetrics is not null && sourceMetrics.Delimiter != default)
            {
                delimiter = sourceMetrics.Delimiter;
                delimiterTime = TimeSpan.Zero;
            }
            else
            {
                delimiter = await FeatureTableLoader.DetectDelimiterAsync(featurePath).ConfigureAwait(false);
                delimiterTime = stageClock.Elapsed;
            }

            stageClock.Restart();
            var profile = FeatureTableProfiler.ProfileLoadedTable(featurePath, cached.Table, delimiter, previewLimit);
            var profileTime = stageClock.Elapsed;
            TraceFeaturePreviewLoadBreakdown(
                featurePath,
                cached.CacheHit,
                delimiterTime,
                cacheAndSourceTime,
                sourceMetrics,
                profileTime,
                workerClock.Elapsed);
            // A pending write exists only on a miss where a cache key was built. The write itself
            // is left to the caller so it happens after the UI update.
            IReadOnlyList<PendingPreviewCacheWrite> pendingCacheWrites = string.IsNullOrWhiteSpace(cached.PendingCacheKey)
                ? []
                : [new PendingPreviewCacheWrite(cached.PendingCacheKey, cached.Table)];
            return new FeaturePreviewLoadResult(profile, cached.Table, cached.CacheHit, pendingCacheWrites);
        }).ConfigureAwait(true);
        System.Diagnostics.Trace.WriteLine($"[Talbevia Inspect] Profile/load finished in {loadClock.Elapsed.TotalSeconds:0.000}s for {Path.GetFileName(featurePath)}.");
        return result;
    }

    private static void TraceFeaturePreviewLoadBreakdown(
        string featurePath,
        bool cacheHit,
        TimeSpan delimiterTime,
        TimeSpan cacheAndSourceTime,
        FeatureTableLoadMetrics? sourceMetrics,
        TimeSpan profileTime,
        TimeSpan workerTotal)
    {
        // Lookup time is the combined time minus the source load, clamped at zero. Example: 120 ms
        // combined with a 100 ms load gives 20 ms; on a hit, sourceMetrics is null and the whole
        // time counts.
        var cacheLookup = cacheAndSourceTime.TotalMilliseconds - (sourceMetrics?.Total.TotalMilliseconds ?? 0);
        cacheLookup = Math.Max(0, cacheLookup);
        var cacheOrLoad = cacheHit
            ? $"cache read {cacheAndSourceTime.TotalMilliseconds:0.0} ms"
            : $"cache lookup {cacheLookup:0.0} ms; source load {sourceMetrics?.Total.TotalMilliseconds ?? 0:0.0} ms";
        // The byte count is converted to MiB by dividing by 1,048,576. Example: 5,242,880 bytes
        // shows as 5.0 MiB.
        var sourceDetail = sourceMetrics is null
            ? string.Empty
            : $"; open {sourceMetrics.Open.TotalMilliseconds:0.0} ms" +
              $"; batch read/newline scan {sourceMetrics.BatchReadAndNewlineScan.TotalMilliseconds:0.0} ms" +
              $"; line ranges {sourceMetrics.LineRangeDiscovery.TotalMilliseconds:0.0} ms" +
              $"; header/columns {sourceMetrics.HeaderAndColumnSetup.TotalMilliseconds:0.0} ms" +
              $"; tokenize/typed build {sourceMetrics.TokenizationAndColumnBuild.TotalMilliseconds:0.0} ms" +
              $" (rows {sourceMetrics.RowPreparation.TotalMilliseconds:0.0} ms" +
              $", boundaries {sourceMetrics.TokenBoundaryDiscovery.TotalMilliseconds:0.0} ms" +
              $", values {sourceMetrics.TypedValueAppend.TotalMilliseconds:0.0} ms)" +
              $"; finalize {sourceMetrics.Finalization.TotalMilliseconds:0.0} ms" +
              (sourceMetrics.UsedTextFallback ? $"; text fallback {sourceMetrics.TextFallback.TotalMilliseconds:0.0} ms" : string.Empty) +
              $"; batches {sourceMetrics.BatchCount:N0}; buffered {sourceMetrics.BufferedBytes / 1048576d:0.0} MiB";
        var delimiterDetail = sourceMetrics is not null && sourceMetrics.Delimiter != default
            ? "delimiter reused from source parse"
            : $"delimiter read {delimiterTime.TotalMilliseconds:0.0} ms";
        System.Diagnostics.Trace.WriteLine(
            $"[Talbevia Inspect Load] {Path.GetFileName(featurePath)}: {delimiterDetail}; " +
            cacheOrLoad + sourceDetail + $"; profile {profileTime.TotalMilliseconds:0.0} ms; worker total {workerTotal.TotalMilliseconds:0.0} ms.");
    }

    /// <summary>
    /// Builds the cache key and tries a cache read. A hit returns the cached table with no pending
    /// key. Any lookup error other than OutOfMemoryException is traced and clears the key, so no
    /// write follows. The source load runs outside the try, so its exceptions reach the caller. A
    /// miss returns the key so the caller can write the table later.
    /// </summary>
    private async Task<CachedTableLoadResult> LoadCachedPreviewTableAsync(
        string sourcePath,
        string definitionFingerprint,
        string schemaVersion,
        Func<Task<AnalysisTable>> loadAsync)
    {
        string? cacheKey = null;
        try
        {
            cacheKey = _localAnalysisCache.BuildCacheKey([sourcePath], definitionFingerprint, schemaVersion);
            var cachedTable = await _localAnalysisCache.TryReadAsync(cacheKey).ConfigureAwait(false);
            if (cachedTable is not null)
            {
                return new CachedTableLoadResult(cachedTable, true, null);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            System.Diagnostics.Trace.WriteLine("[Talbevia Cache] Preview cache lookup skipped for " + Path.GetFileName(sourcePath) + ": " + ex.Message);
            cacheKey = null;
        }

        var loadedTable = await loadAsync().ConfigureAwait(false);
        return new CachedTableLoadResult(loadedTable, false, cacheKey);
    }

    /// <summary>
    /// A blank key means nothing is written; otherwise the write runs without being awaited.
    /// </summary>
    private void QueuePreviewTableCacheWrite(string cacheKey, AnalysisTable table)
    {
        if (string.IsNullOrWhiteSpace(cacheKey))
        {
            return;
        }

        _ = WritePreviewTableCacheAsync(cacheKey, table);
    }

    /// <summary>
    /// Write errors other than OutOfMemoryException are traced and swallowed, because the preview
    /// has already been shown.
    /// </summary>
    private async Task WritePreviewTableCacheAsync(string cacheKey, AnalysisTable table)
    {
        try
        {
            await _localAnalysisCache.WriteAsync(cacheKey, table).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            System.Diagnostics.Trace.WriteLine("[Talbevia Cache] Preview cache write skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Detects deferred rows by finding "deferred", in any letter case, in a profile warning. An
    /// uncapped limit of 0 or less always returns false.
    /// </summary>
    private static bool ProfileMayHaveDeferredRows(FeatureTableProfile profile, int previewLimit)
    {
        if (previewLimit <= 0)
        {
            return false;
        }

        foreach (var warning in profile.Warnings)
        {
            if (warning.Contains("deferred", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Re-normalizes the paths and returns at once when none exist.
    /// </summary>
    private void StartBackgroundDensityPreviewLoad(IReadOnlyList<string> featurePaths, FeatureTableProfile previewProfile)
    {
        var normalizedFeaturePaths = ResolveExistingDistinctPaths(featurePaths);
        if (normalizedFeaturePaths.Length == 0)
        {
            return;
        }

        // With no Avalonia application, or when called off the UI thread, nothing is started; the
        // status just reports the deferral.
        if (Application.Current is null || !Dispatcher.UIThread.CheckAccess())
        {
            IsCellDataLoading = false;
            CellDataLoadStatus = "Exact FOV density load deferred until the desktop UI is available.";
            return;
        }

        var cts = new CancellationTokenSource();
        // The new source becomes the current one. Both the apply step and the failure handler
        // compare against this reference, so a superseded load cannot overwrite newer state.
        _backgroundCellLoadCts = cts;
        IsCellDataLoading = true;
        // Example: one table shows the file name that ResolveDensitySourcePath maps it to; three
        // tables give "from 3 selected feature tables".
        CellDataLoadStatus = normalizedFeaturePaths.Length == 1
            ? "Loading exact FOV density from " + Path.GetFileName(DensityPreviewTableLoader.ResolveDensitySourcePath(normalizedFeaturePaths[0])) + " in the background."
            : $"Loading exact FOV density from {normalizedFeaturePaths.Length:N0} selected feature tables in the background.";
        StatusMessage = "Exact FOV density is loading in the background; the plate map is ready to use.";

        _ = LoadDensityPreviewInBackgroundAsync(normalizedFeaturePaths, previewProfile, cts);
    }

    /// <summary>
    /// The loader continues off the UI thread. Cancellation is checked again after it returns, and
    /// the result is applied on the UI thread at Background priority.
    /// </summary>
    private async Task LoadDensityPreviewInBackgroundAsync(
        IReadOnlyList<string> featurePaths,
        FeatureTableProfile previewProfile,
        CancellationTokenSource cts)
    {
        var cancellationToken = cts.Token;
        try
        {
            var densityPreview = await _densityPreviewTableLoader
                .LoadManyAsync(featurePaths, cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            await RunOnUiThreadAsync(() => ApplyBackgroundDensityPreview(previewProfile, densityPreview, cts), DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() =>
            {
                // A failure is reported only if this load's token source is still the current one.
                if (!ReferenceEquals(_backgroundCellLoadCts, cts))
                {
                    return;
                }

                _backgroundCellLoadCts = null;
                IsCellDataLoading = false;
                CellDataLoadStatus = "Exact FOV density load failed: " + ex.Message;
                StatusMessage = CellDataLoadStatus;
                SetStep("Density", WorkflowStepState.Error, "FOV density load failed");
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread, ignoring the priority and token.
    /// Otherwise it posts the action to the dispatcher and awaits it.
    /// </summary>
    private static async Task RunOnUiThreadAsync(Action action, DispatcherPriority priority, CancellationToken cancellationToken = default)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action, priority, cancellationToken);
    }
}
