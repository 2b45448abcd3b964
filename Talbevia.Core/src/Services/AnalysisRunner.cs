/*
 * Runs a per-cell feature pipeline from input files to summary tables. It reads one or more
 * feature tables and derives normalized plate, well, row, column and FOV columns. It then joins
 * plate-map metadata and adds manual metadata, population rules, gates, density QC labels, FOV
 * spatial diagnostics and threshold calls. Finally it builds well and condition summaries and can
 * write exports. RunAsync runs these stages in a fixed order and reassigns a single AnalysisTable
 * after each stage. Later stages depend on columns added by earlier ones, above all the Talbevia_*
 * identity columns and the IncludeInAnalysis "true" flag. PrepareAsync stops before export, and
 * ExportPreparedAsync later writes such a prepared result to a new timestamped folder.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Core.Services;

/// <summary>
/// Holds no per-run state apart from its readonly service references, so one instance can run
/// several analyses in turn; each run's data lives in locals inside RunAsync.
/// </summary>
public sealed class AnalysisRunner
{
    /// <summary>
    /// Names of the identity columns that NormalizeFeatureTable appends. Metadata join, manual
    /// metadata, density QC, FOV diagnostics and the well summary look them up by these exact
    /// names.
    /// </summary>
    internal const string PlateOutputColumn = "Talbevia_Plate";
    internal const string WellOutputColumn = "Talbevia_Well";
    internal const string RowOutputColumn = "Talbevia_Row";
    internal const string ColumnOutputColumn = "Talbevia_Column";
    internal const string FovOutputColumn = "Talbevia_FOV";
    /// <summary>
    /// Population column filled with "Ungated" when no rectangular gates are configured. It is also
    /// the last fallback in ResolvePrimaryPopulationColumn.
    /// </summary>
    internal const string DefaultPopulationColumn = "Population_NuclearGate";
    /// <summary>
    /// Inclusion flag column. Every reader here treats a row as included only when its value equals
    /// "true" ignoring case; any other value, or a missing column, counts as excluded.
    /// </summary>
    internal const string IncludeColumn = "IncludeInAnalysis";

    /// <summary>
    /// Pipeline collaborators, assigned once in the constructor and used by the instance methods
    /// below.
    /// </summary>
    private readonly FeatureTableProfiler _profiler;
    private readonly FeatureTableLoader _featureTableLoader;
    private readonly MetadataLoader _metadataLoader;
    private readonly MetadataNormalizer _metadataNormalizer;
    private readonly MetadataJoiner _metadataJoiner;
    private readonly MetadataJoinDiagnosticsService _metadataJoinDiagnosticsService;
    private readonly PopulationRuleEngine _populationRuleEngine;
    private readonly PopulationGateEngine _populationGateEngine;
    private readonly GateEngine _gateEngine;
    private readonly DensityQcEngine _densityQcEngine;
    private readonly FieldOfViewSpatialSummarizer _fieldOfViewSpatialSummarizer;
    private readonly ThresholdEngine _thresholdEngine;
    private readonly SummaryEngine _summaryEngine;
    private readonly ExportService _exportService;

    /// <summary>
    /// Builds every collaborator with its parameterless constructor, so callers outside the
    /// assembly get the default pipeline.
    /// </summary>
    public AnalysisRunner()
        : this(
            new FeatureTableProfiler(),
            new FeatureTableLoader(),
            new MetadataLoader(),
            new MetadataNormalizer(),
            new MetadataJoiner(),
            new MetadataJoinDiagnosticsService(),
            new PopulationRuleEngine(),
            new PopulationGateEngine(),
            new GateEngine(),
            new DensityQcEngine(),
            new FieldOfViewSpatialSummarizer(),
            new ThresholdEngine(),
            new SummaryEngine(),
            new ExportService())
    {
    }

    /// <summary>
    /// Accepts each collaborator explicitly so that code inside the assembly can supply its own
    /// instances; the values are stored as given.
    /// </summary>
    internal AnalysisRunner(
        FeatureTableProfiler profiler,
        FeatureTableLoader featureTableLoader,
        MetadataLoader metadataLoader,
        MetadataNormalizer metadataNormalizer,
        MetadataJoiner metadataJoiner,
        MetadataJoinDiagnosticsService metadataJoinDiagnosticsService,
        PopulationRuleEngine populationRuleEngine,
        PopulationGateEngine populationGateEngine,
        GateEngine gateEngine,
        DensityQcEngine densityQcEngine,
        FieldOfViewSpatialSummarizer fieldOfViewSpatialSummarizer,
        ThresholdEngine thresholdEngine,
        SummaryEngine summaryEngine,
        ExportService exportService)
    {
        _profiler = profiler;
        _featureTableLoader = featureTableLoader;
        _metadataLoader = metadataLoader;
        _metadataNormalizer = metadataNormalizer;
        _metadataJoiner = metadataJoiner;
        _metadataJoinDiagnosticsService = metadataJoinDiagnosticsService;
        _populationRuleEngine = populationRuleEngine;
        _populationGateEngine = populationGateEngine;
        _gateEngine = gateEngine;
        _densityQcEngine = densityQcEngine;
        _fieldOfViewSpatialSummarizer = fieldOfViewSpatialSummarizer;
        _thresholdEngine = thresholdEngine;
        _summaryEngine = summaryEngine;
        _exportService = exportService;
    }

    /// <summary>
    /// Drives the full pipeline. maxRows caps the total number of rows loaded across all feature
    /// files, not the count per file. With exportOutputs false, no folder is created, OutputFolder
    /// is an empty string and ExportedFiles is empty.
    /// </summary>
    public async Task<AnalysisRunResult> RunAsync(
        AnalysisSettings settings,
        string? outputRootOverride = null,
        int? maxRows = null,
        CancellationToken cancellationToken = default,
        IProgress<AnalysisProgressUpdate>? progress = null,
        bool exportOutputs = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Drops blank entries, trims the rest and removes case-insensitive duplicates while
        // keeping first-seen order. For example, [" a.csv", "A.CSV", ""] becomes ["a.csv"].
        var featurePaths = settings.Manifest.FeatureFilePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Validation happens after filtering, so a list holding only blank paths also throws.
        if (featurePaths.Length == 0)
        {
            throw new InvalidOperationException("Analysis settings must include at least one feature file path.");
        }

        // The first surviving path is the primary file: its schema drives column inference, its
        // table is profiled, and its name is the default output folder name.
        var primaryFeaturePath = featurePaths[0];
        var stageTimings = new List<AnalysisStageTiming>();
        var stage = Stopwatch.StartNew();

        Report(progress, "Read feature schema", $"Reading {Path.GetFileName(primaryFeaturePath)} columns...");
        // The schema is read only from the primary file. Its inferred mapping is assumed to
        // describe the other files as well when the required columns are built.
        var primarySchema = await _profiler.ReadSchemaAsync(primaryFeaturePath, cancellationToken).ConfigureAwait(false);
        AddTiming(stageTimings, stage, "Read feature schema", $"Read {primarySchema.Columns.Count:N0} source column(s).");

        stage.Restart();
        Report(progress, "Load feature rows", $"Loading {featurePaths.Length:N0} feature table(s)...");
        // Works out which columns the loader must keep, so that columns named by gates, rules,
        // thresholds or spatial options survive any default column exclusions.
        var requiredFeatureColumns = BuildRequiredFeatureColumns(settings, primarySchema.InferredMapping);
        var loadedTables = await LoadFeatureTablesAsync(featurePaths, maxRows, requiredFeatureColumns, cancellationToken).ConfigureAwait(false);
        var loadedRows = 0;
        foreach (var loadedTable in loadedTables)
        {
            loadedRows += loadedTable.RowCount;
        }
        AddTiming(stageTimings, stage, "Load feature rows", $"Loaded {loadedRows:N0} feature row(s).");

        stage.Restart();
        Report(progress, "Profile loaded rows", "Profiling loaded feature identities...");
        // Only the first loaded table is profiled. exactRowCount is requested only when no row cap
        // was given, because a capped load does not see the whole file.
        var rawCells = loadedTables[0];
        var profile = FeatureTableProfiler.ProfileLoadedTable(
            primaryFeaturePath,
            rawCells,
            primarySchema,
            sampleRowLimit: 10000,
            exactRowCount: !maxRows.HasValue);
        AddTiming(stageTimings, stage, "Profile loaded rows", $"Profiled {profile.SampledRowCount:N0} loaded row(s), {profile.ColumnCount:N0} source column(s).");

        stage.Restart();
        Report(progress, "Normalize feature rows", "Normalizing plate, well, and FOV columns...");
        // Union of column names across all loaded tables, used both for mapping resolution and for
        // final column order.
        var sourceColumns = MergeColumns(loadedTables.SelectMany(table => table.Columns));
        var featureColumns = ResolveFeatureColumns(settings.FeatureColumns, profile.InferredMapping, sourceColumns);
        // Each table is normalized on its own before concatenation, so every part carries the same
        // five Talbevia_* columns when the tables are joined.
        var normalizedTables = new AnalysisTable[loadedTables.Count];
        for (var index = 0; index < loadedTables.Count; index++)
        {
            normalizedTables[index] = NormalizeFeatureTable(loadedTables[index], featureColumns);
        }
        var annotatedCells = AnalysisTable.Concatenate(normalizedTables);
        AddTiming(stageTimings, stage, "Normalize feature rows", $"Normalized {annotatedCells.RowCount:N0} cell row(s).");

        stage.Restart();
        Report(progress, "Join metadata", "Joining plate-map metadata...");
        // When no usable metadata file exists, the table comes back unchanged and Diagnostics is
        // null. The timing text and BuildRunWarnings both key off that null.
        var metadataJoinResult = await TryJoinMetadataAsync(annotatedCells, settings.Metadata, settings.Manifest.MetadataFilePath, cancellationToken).ConfigureAwait(false);
        annotatedCells = metadataJoinResult.Table;
        AddTiming(
            stageTimings,
            stage,
            "Join metadata",
            metadataJoinResult.Diagnostics is null
                ? "No metadata file was joined."
                : $"Joined metadata; {metadataJoinResult.Diagnostics.FeatureKeysMissingMetadata.Count:N0} feature key(s) had no metadata match.");

        stage.Restart();
        Report(progress, "Apply gates and labels", "Applying metadata columns, gates, populations, and density labels...");
        // Manual metadata reads Talbevia_Plate and Talbevia_Well, so it must run after
        // normalization. It runs after the file join so its columns are added to the joined table.
        annotatedCells = ApplyManualMetadataColumns(annotatedCells, settings.ManualMetadataColumns);

        // Rule pipelines run before gates, so their output columns already exist when gates and
        // population gates are applied.
        if (settings.PopulationRulePipelines.Count > 0)
        {
            annotatedCells = _populationRuleEngine.ApplyPipelines(annotatedCells, settings.PopulationRulePipelines);
        }

        // Blank gate axes are filled from the resolved nuclear area and intensity columns before
        // any gate runs.
        var resolvedGates = ResolveGates(settings.Gates, featureColumns);
        if (resolvedGates.Count == 0)
        {
            // With no rectangular gates, every row is labelled "Ungated" and included, so the
            // summaries still have a population column and an inclusion flag.
            annotatedCells = MarkAllRowsIncluded(annotatedCells);
        }
        else
        {
            // Gates are applied one after another, each on the table returned by the previous one.
            foreach (var gate in resolvedGates)
            {
                annotatedCells = _gateEngine.ApplyRectangularGate(annotatedCells, gate);
            }
        }

        if (settings.PopulationGates.Count > 0)
        {
            annotatedCells = _populationGateEngine.ApplyGates(annotatedCells, settings.PopulationGates);
        }

        // When gates exist but gated-area-only mode is off, "true" is written to the inclusion
        // column for every row. Gate labels stay available while no row is dropped from counts.
        if (resolvedGates.Count > 0 && !settings.UseGatedAreaOnly)
        {
            annotatedCells = MarkRowsIncluded(annotatedCells);
        }

        // Density QC runs after the inclusion flag is final, because in gated-area-only mode it
        // counts only included rows.
        if (settings.DensityQcRules.Count > 0)
        {
            annotatedCells = ApplyDensityQc(annotatedCells, settings.DensityQcRules, settings.UseGatedAreaOnly);
        }
        AddTiming(stageTimings, stage, "Apply gates and labels", $"Labeled {annotatedCells.RowCount:N0} cell row(s).");

        stage.Restart();
        Report(progress, "Build FOV diagnostics", "Building FOV density and spatial diagnostics...");
        // Returns null when the table is empty or has no FOV values. The timing text and the
        // export then see no spatial result.
        var fieldOfViewSpatialAnalysis = BuildFieldOfViewSpatialAnalysis(annotatedCells, featureColumns, settings);
        AddTiming(
            stageTimings,
            stage,
            "Build FOV diagnostics",
            fieldOfViewSpatialAnalysis is null
                ? "No FOV diagnostics were configured."
                : $"Built diagnostics for {fieldOfViewSpatialAnalysis.Result.Fields.Count:N0} FOV(s).");

        stage.Restart();
        Report(progress, "Apply thresholds", $"Applying {settings.Thresholds.Count:N0} threshold definition(s)...");
        var resolvedThresholds = ResolveThresholds(settings.Thresholds, featureColumns);
        // Reordering happens before thresholds are applied, so threshold output columns are not
        // part of this reordering.
        annotatedCells = OrderOutputColumns(annotatedCells, sourceColumns);
        if (resolvedThresholds.Count > 0)
        {
            annotatedCells = _thresholdEngine.ApplyThresholds(annotatedCells, resolvedThresholds);
        }
        AddTiming(stageTimings, stage, "Apply thresholds", $"Applied {resolvedThresholds.Count:N0} threshold definition(s).");

        stage.Restart();
        Report(progress, "Summarize", "Building well and condition summaries...");
        // Picks the population column that the condition summary breaks counts down by; see
        // ResolvePrimaryPopulationColumn for the precedence.
        var populationColumn = ResolvePrimaryPopulationColumn(settings.PopulationGates, settings.PopulationRulePipelines, resolvedGates);
        var summary = _summaryEngine.SummarizePopulationColumn(
            annotatedCells,
            populationColumn,
            IncludeColumn);
        // Replaces the marker counts and warnings on the engine's summary. Marker counts come from
        // the threshold output columns of included rows.
        summary = summary with
        {
            MarkerPositiveCounts = CountMarkerPositiveRows(
                annotatedCells,
                resolvedThresholds,
                IncludeColumn),
            Warnings = BuildRunWarnings(metadataJoinResult.Diagnostics, fieldOfViewSpatialAnalysis?.Result)
        };
        var wellSummary = BuildWellSummaryTable(annotatedCells, resolvedThresholds);
        var conditionSummary = BuildConditionSummaryTable(annotatedCells, populationColumn, resolvedThresholds, settings.SummaryGroupingColumns);
        AddTiming(stageTimings, stage, "Summarize", $"Built {wellSummary.RowCount:N0} well row(s) and {conditionSummary.RowCount:N0} condition row(s).");

        // The folder is created only when exporting. Creation happens after all in-memory stages,
        // so a failure earlier in the run leaves no empty folder.
        var outputFolder = exportOutputs
            ? CreateOutputFolder(outputRootOverride, settings.Manifest.OutputRoot, settings.Manifest.DatasetName, primaryFeaturePath)
            : string.Empty;
        // Records the values that were actually used (resolved mapping, gates with filled axes,
        // thresholds with resolved source columns, spatial options) plus a UTC timestamp. An
        // export made later from this result therefore reflects what was run, not what was
        // requested.
        var effectiveSettings = settings with
        {
            FeatureColumns = featureColumns,
            Gates = resolvedGates,
            Thresholds = resolvedThresholds,
            FieldOfViewSpatialSummary = fieldOfViewSpatialAnalysis?.Options ?? settings.FieldOfViewSpatialSummary,
            ExportTimestamp = DateTimeOffset.UtcNow
        };

        IReadOnlyList<string> exportedFiles = Array.Empty<string>();
        if (exportOutputs)
        {
            stage.Restart();
            Report(progress, "Write exports", $"Writing outputs to {outputFolder}...");
            exportedFiles = await _exportService.ExportAsync(
                annotatedCells,
                wellSummary,
                conditionSummary,
                summary,
                effectiveSettings,
                outputFolder,
                cancellationToken,
                metadataJoinResult.Diagnostics,
                fieldOfViewSpatialAnalysis?.Result,
                progress).ConfigureAwait(false);
            AddTiming(stageTimings, stage, "Write exports", $"Wrote {exportedFiles.Count:N0} output file(s).");
            Report(progress, "Complete", "Analysis export complete.");
        }
        else
        {
            Report(progress, "Complete", "Annotated cell data is ready in memory.");
        }

        // Everything ExportPreparedAsync needs is carried in this result, so a prepared run can be
        // exported later without recomputing.
        return new AnalysisRunResult
        {
            EffectiveSettings = effectiveSettings,
            FeatureTableProfile = profile,
            AnnotatedCells = annotatedCells,
            WellSummary = wellSummary,
            ConditionSummary = conditionSummary,
            MetadataJoinDiagnostics = metadataJoinResult.Diagnostics,
            FieldOfViewSpatialSummary = fieldOfViewSpatialAnalysis?.Result,
            Summary = summary,
            OutputFolder = outputFolder,
            ExportedFiles = exportedFiles,
            StageTimings = stageTimings
        };
    }

    /// <summary>
    /// Runs the same pipeline with export turned off and no output root override. The caller can
    /// inspect the in-memory tables and then pass the result to ExportPreparedAsync.
    /// </summary>
    public Task<AnalysisRunResult> PrepareAsync(
        AnalysisSettings settings,
        int? maxRows = null,
        CancellationToken cancellationToken = default,
        IProgress<AnalysisProgressUpdate>? progress = null)
    {
        return RunAsync(settings, null, maxRows, cancellationToken, progress, exportOutputs: false);
    }

    /// <summary>
    /// Writes a prepared result to a fresh timestamped folder. It reuses the prepared tables and
    /// summaries and gives the settings a new export timestamp.
    /// </summary>
    public async Task<AnalysisRunResult> ExportPreparedAsync(
        AnalysisRunResult prepared,
        string? outputRootOverride = null,
        CancellationToken cancellationToken = default,
        IProgress<AnalysisProgressUpdate>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        var effectiveSettings = prepared.EffectiveSettings with { ExportTimestamp = DateTimeOffset.UtcNow };
        // Takes the first non-blank manifest path from the effective settings. RunAsync stores the
        // original manifest in those settings, so this is the same file that RunAsync used as
        // primary.
        var primaryFeaturePath = effectiveSettings.Manifest.FeatureFilePaths
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path))
            ?? throw new InvalidOperationException("Prepared settings do not contain a feature file path.");
        var outputFolder = CreateOutputFolder(
            outputRootOverride,
            effectiveSettings.Manifest.OutputRoot,
            effectiveSettings.Manifest.DatasetName,
            primaryFeaturePath);

        // Export is timed on its own and appended to the prepared stage timings. Earlier entries
        // are kept as recorded.
        var exportTimer = Stopwatch.StartNew();
        Report(progress, "Write exports", $"Writing outputs to {outputFolder}...");
        var exportedFiles = await _exportService.ExportAsync(
            prepared.AnnotatedCells,
            prepared.WellSummary,
            prepared.ConditionSummary,
            prepared.Summary,
            effectiveSettings,
            outputFolder,
            cancellationToken,
            prepared.MetadataJoinDiagnostics,
            prepared.FieldOfViewSpatialSummary,
            progress).ConfigureAwait(false);
        exportTimer.Stop();
        Report(progress, "Complete", "Analysis export complete.");

        // A copy of the prepared result with only the settings, folder, files and timings
        // replaced; the tables and summaries are carried over as they are.
        return prepared with
        {
            EffectiveSettings = effectiveSettings,
            OutputFolder = outputFolder,
            ExportedFiles = exportedFiles,
            StageTimings = prepared.StageTimings
                .Concat(
                    [
                        new AnalysisStageTiming(
                            "Write exports",
                            exportTimer.Elapsed,
                            $"Wrote {exportedFiles.Count:N0} output file(s).")
                    ])
                .ToArray()
        };
    }

    /// <summary>
    /// Reporting is optional; a null progress sink makes every call a no-op.
    /// </summary>
    private static void Report(IProgress<AnalysisProgressUpdate>? progress, string stage, string message)
    {
        progress?.Report(new AnalysisProgressUpdate(stage, message));
    }

    /// <summary>
    /// Stops the stopwatch before reading Elapsed, so the recorded time covers only the stage.
    /// Callers Restart the same stopwatch at the start of the next stage.
    /// </summary>
    private static void AddTiming(
        ICollection<AnalysisStageTiming> timings,
        Stopwatch stopwatch,
        string stage,
        string summary)
    {
        stopwatch.Stop();
        timings.Add(new AnalysisStageTiming(stage, stopwatch.Elapsed, summary));
    }

    /// <summary>
    /// Loads files in order against a shared row budget. With maxRows 1000, if the first file
    /// yields 700 rows, the second is asked for at most 300, and any file after the budget reaches
    /// 0 is skipped. A null maxRows loads every file in full.
    /// </summary>
    private async Task<IReadOnlyList<AnalysisTable>> LoadFeatureTablesAsync(
        IReadOnlyList<string> featurePaths,
        int? maxRows,
        IReadOnlySet<string> requiredColumns,
        CancellationToken cancellationToken)
    {
        var tables = new List<AnalysisTable>();
        var remainingRows = maxRows;
        foreach (var featurePath in featurePaths)
        {
            // Cancellation is checked between files as well as being passed into each load.
            cancellationToken.ThrowIfCancellationRequested();
            // With a budget of 0 or less, loading stops. A maxRows of 0 or less therefore loads no
            // file at all.
            if (remainingRows.HasValue && remainingRows.Value <= 0)
            {
                break;
            }

            var table = await _featureTableLoader.LoadAsync(
                featurePath,
                maxRows: remainingRows,
                requiredColumns: requiredColumns,
                applyDefaultColumnExclusions: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
            tables.Add(table);
            if (remainingRows.HasValue)
            {
                // Clamped at zero, so a loader that returns more rows than asked cannot push the
                // budget negative.
                remainingRows = Math.Max(0, remainingRows.Value - table.RowCount);
            }
        }

        return tables;
    }

    /// <summary>
    /// Collects every column name that any configured stage refers to.
    /// FeatureColumnLoadPolicy.BuildRequiredColumnSet turns this raw list, which may contain
    /// duplicates and unset mapping entries, into the set passed to the loader.
    /// </summary>
    private static IReadOnlySet<string> BuildRequiredFeatureColumns(
        AnalysisSettings settings,
        FeatureColumnMapping inferredMapping)
    {
        var columns = new List<string>();
        // Both the requested and the inferred mappings are added, because ResolveFeatureColumns
        // may later pick either one, per field, depending on what the files contain.
        AddFeatureMappingColumns(columns, settings.FeatureColumns);
        AddFeatureMappingColumns(columns, inferredMapping);

        foreach (var gate in settings.Gates)
        {
            columns.Add(gate.XColumn);
            columns.Add(gate.YColumn);
        }

        foreach (var pipeline in settings.PopulationRulePipelines)
        {
            foreach (var category in pipeline.Categories)
            {
                foreach (var rule in category.Rules)
                {
                    // Every condition column of every rule in every category is kept, even for
                    // rules that may never match.
                    columns.AddRange(rule.Conditions.Select(condition => condition.Column));
                }
            }
        }

        foreach (var gate in settings.PopulationGates)
        {
            columns.Add(gate.SourceColumn);
            columns.Add(gate.XColumn);
            columns.Add(gate.YColumn);
        }

        foreach (var threshold in settings.Thresholds)
        {
            columns.Add(threshold.SourceColumn);
        }

        // Spatial option columns are kept only when spatial options were supplied. Center columns
        // found later by name search are not added here.
        var spatialOptions = settings.FieldOfViewSpatialSummary;
        if (spatialOptions is not null)
        {
            columns.Add(spatialOptions.PlateColumn);
            columns.Add(spatialOptions.WellColumn);
            columns.Add(spatialOptions.FieldOfViewColumn);
            columns.Add(spatialOptions.CellCountColumn);
            columns.Add(spatialOptions.CenterXColumn);
            columns.Add(spatialOptions.CenterYColumn);
        }

        return FeatureColumnLoadPolicy.BuildRequiredColumnSet(columns);
    }

    /// <summary>
    /// Adds all eight single-column mapping fields and every marker intensity column, whether or
    /// not they are set.
    /// </summary>
    private static void AddFeatureMappingColumns(ICollection<string> columns, FeatureColumnMapping mapping)
    {
        columns.Add(mapping.PlateColumn);
        columns.Add(mapping.WellColumn);
        columns.Add(mapping.RowColumn);
        columns.Add(mapping.ColumnColumn);
        columns.Add(mapping.FieldColumn);
        columns.Add(mapping.ImageColumn);
        columns.Add(mapping.NuclearAreaColumn);
        columns.Add(mapping.NuclearIntensityColumn);
        foreach (var markerColumn in mapping.MarkerIntensityColumns.Values)
        {
            columns.Add(markerColumn);
        }
    }

    /// <summary>
    /// Case-insensitive union that keeps the first spelling seen. ["Area", "Int"] followed by
    /// ["AREA", "Ki"] gives ["Area", "Int", "Ki"].
    /// </summary>
    private static IReadOnlyList<string> MergeColumns(IEnumerable<string> columns)
    {
        var merged = new OrderedDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            merged.TryAdd(column, true);
        }

        return merged.Keys;
    }

    /// <summary>
    /// Resolves each mapping field separately against the real columns. The marker map is taken
    /// whole from the request when it has any entries, otherwise from inference; its entries are
    /// not checked against the columns.
    /// </summary>
    private static FeatureColumnMapping ResolveFeatureColumns(
        FeatureColumnMapping requested,
        FeatureColumnMapping inferred,
        IReadOnlyList<string> actualColumns)
    {
        return new FeatureColumnMapping
        {
            PlateColumn = ChooseColumn(requested.PlateColumn, inferred.PlateColumn, actualColumns),
            WellColumn = ChooseColumn(requested.WellColumn, inferred.WellColumn, actualColumns) ?? requested.WellColumn,
            RowColumn = ChooseColumn(requested.RowColumn, inferred.RowColumn, actualColumns),
            ColumnColumn = ChooseColumn(requested.ColumnColumn, inferred.ColumnColumn, actualColumns),
            FieldColumn = ChooseColumn(requested.FieldColumn, inferred.FieldColumn, actualColumns),
            ImageColumn = ChooseColumn(requested.ImageColumn, inferred.ImageColumn, actualColumns),
            NuclearAreaColumn = ChooseColumn(requested.NuclearAreaColumn, inferred.NuclearAreaColumn, actualColumns),
            NuclearIntensityColumn = ChooseColumn(requested.NuclearIntensityColumn, inferred.NuclearIntensityColumn, actualColumns),
            MarkerIntensityColumns = requested.MarkerIntensityColumns.Count > 0
                ? requested.MarkerIntensityColumns
                : inferred.MarkerIntensityColumns
        };
    }

    /// <summary>
    /// Precedence: a requested column that exists, then an inferred column that exists, then the
    /// requested name even if missing, then the inferred one. For example, with requested "PlateID"
    /// absent and inferred "Plate" present, the result is "Plate"; if neither exists, the result is
    /// "PlateID", and later lookups of it find nothing.
    /// </summary>
    private static string? ChooseColumn(string? requested, string? inferred, IReadOnlyList<string> actualColumns)
    {
        if (!string.IsNullOrWhiteSpace(requested) && ContainsColumn(actualColumns, requested))
        {
            return requested;
        }

        if (!string.IsNullOrWhiteSpace(inferred) && ContainsColumn(actualColumns, inferred))
        {
            return inferred;
        }

        return !string.IsNullOrWhiteSpace(requested) ? requested : inferred;
    }

    /// <summary>
    /// Linear case-insensitive search, matching the case-insensitive comparer that MergeColumns
    /// uses.
    /// </summary>
    private static bool ContainsColumn(IReadOnlyList<string> columns, string column)
    {
        return columns.Any(item => string.Equals(item, column, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Derives the five identity columns for one table. Mapped columns missing from this table
    /// leave their column variable null, which ReadTrimmed and the null-conditional reads turn into
    /// null values.
    /// </summary>
    private static AnalysisTable NormalizeFeatureTable(AnalysisTable table, FeatureColumnMapping mapping)
    {
        _ = table.TryGetColumn(mapping.PlateColumn, out var sourcePlateColumn);
        _ = table.TryGetColumn(mapping.WellColumn, out var sourceWellColumn);
        _ = table.TryGetColumn(mapping.RowColumn, out var sourceRowColumn);
        _ = table.TryGetColumn(mapping.ColumnColumn, out var sourceColumnColumn);
        _ = table.TryGetColumn(mapping.FieldColumn, out var sourceFovColumn);

        var plates = new string?[table.RowCount];
        var wells = new string?[table.RowCount];
        var rows = new string?[table.RowCount];
        var columns = new string?[table.RowCount];
        var fieldsOfView = new string?[table.RowCount];

        // A full well label is tried first; the separate row and column fields are used only when
        // it does not parse. If neither parses, the row's well, row and column stay null. Each
        // call writes only index rowIndex of each array, so calls for different rows never touch
        // the same element.
        void NormalizeRow(int rowIndex)
        {
            plates[rowIndex] = ReadTrimmed(sourcePlateColumn, rowIndex);
            fieldsOfView[rowIndex] = ReadTrimmed(sourceFovColumn, rowIndex);

            if (WellLabelNormalizer.TryParseWell(sourceWellColumn?.GetString(rowIndex), out var parsedWell))
            {
                SetWellValues(rowIndex, parsedWell, wells, rows, columns);
                return;
            }

            var rowText = sourceRowColumn?.GetString(rowIndex);
            var columnText = sourceColumnColumn?.GetString(rowIndex);
            if (WellLabelNormalizer.TryParseRowColumn(rowText, columnText, out var candidate))
            {
                SetWellValues(rowIndex, candidate, wells, rows, columns);
            }
        }

        // Tables of 2000 rows or more are normalized with Parallel.For; smaller ones run
        // sequentially.
        if (table.RowCount >= 2000)
        {
            Parallel.For(0, table.RowCount, NormalizeRow);
        }
        else
        {
            for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
            {
                NormalizeRow(rowIndex);
            }
        }

        // The source columns are kept and the five derived columns are added under the Talbevia_*
        // names.
        return table.WithColumns(
            new[]
            {
                BuildInferredColumn(PlateOutputColumn, plates),
                BuildInferredColumn(WellOutputColumn, wells),
                BuildInferredColumn(RowOutputColumn, rows),
                BuildInferredColumn(ColumnOutputColumn, columns),
                BuildInferredColumn(FovOutputColumn, fieldsOfView)
            });
    }

    /// <summary>
    /// Writes the parsed address into the three output arrays. The column number is formatted with
    /// the invariant culture so that downstream text keys do not depend on locale.
    /// </summary>
    private static void SetWellValues(
        int rowIndex,
        WellAddress address,
        string?[] wells,
        string?[] rows,
        string?[] columns)
    {
        wells[rowIndex] = address.NormalizedWell;
        rows[rowIndex] = address.Row;
        columns[rowIndex] = address.Column.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies values in row order into a builder sized to the row count; null entries are appended
    /// as they are.
    /// </summary>
    private static TableColumn BuildInferredColumn(string name, IReadOnlyList<string?> values)
    {
        var builder = new TableColumnBuilder(name, values.Count);
        for (var rowIndex = 0; rowIndex < values.Count; rowIndex++)
        {
            builder.Append(values[rowIndex]);
        }

        return builder.Build();
    }

    /// <summary>
    /// Skips the join when the path is blank or the file does not exist, returning the table
    /// unchanged with null diagnostics. Blank metadata row and column names default to "Row" and
    /// "Column".
    /// </summary>
    private async Task<MetadataJoinRunResult> TryJoinMetadataAsync(
        AnalysisTable table,
        MetadataMapping mapping,
        string? metadataFilePath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(metadataFilePath) || !File.Exists(metadataFilePath))
        {
            return new MetadataJoinRunResult(table, null);
        }

        var metadataTable = await _metadataLoader.LoadAsync(metadataFilePath, cancellationToken).ConfigureAwait(false);
        var normalizedMetadata = _metadataNormalizer.NormalizeFlatTable(
            metadataTable,
            mapping.MetadataWellColumn,
            string.IsNullOrWhiteSpace(mapping.MetadataRowColumn) ? "Row" : mapping.MetadataRowColumn,
            string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn) ? "Column" : mapping.MetadataColumnColumn);
        // A blank feature plate column defaults to Talbevia_Plate. A feature well column missing
        // from the table is replaced by Talbevia_Well, so the join always has a well key to read.
        var resolvedMapping = mapping with
        {
            FeaturePlateColumn = string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn)
                ? PlateOutputColumn
                : mapping.FeaturePlateColumn,
            FeatureWellColumn = table.TryGetColumn(mapping.FeatureWellColumn, out _)
                ? mapping.FeatureWellColumn
                : WellOutputColumn
        };
        // Diagnostics are computed from the raw metadata table, while the join itself uses the
        // normalized one.
        var diagnostics = _metadataJoinDiagnosticsService.Analyze(table, metadataTable, resolvedMapping);
        return new MetadataJoinRunResult(
            _metadataJoiner.JoinByMapping(table, normalizedMetadata, resolvedMapping),
            diagnostics);
    }

    /// <summary>
    /// Adds one text column per named definition. Each row gets the value for its plate and well,
    /// or an empty string when none resolves. Definitions with blank names are ignored, and the
    /// table is returned as is when none remain.
    /// </summary>
    private static AnalysisTable ApplyManualMetadataColumns(
        AnalysisTable table,
        IReadOnlyList<ManualMetadataColumnDefinition> columns)
    {
        var indexedColumns = new List<ManualMetadataColumnIndex>(columns.Count);
        foreach (var column in columns)
        {
            if (!string.IsNullOrWhiteSpace(column.Name))
            {
                indexedColumns.Add(new ManualMetadataColumnIndex(column));
            }
        }

        if (indexedColumns.Count == 0)
        {
            return table;
        }

        _ = table.TryGetColumn(PlateOutputColumn, out var plateColumn);
        _ = table.TryGetColumn(WellOutputColumn, out var wellColumn);
        var outputColumns = new TableColumn[indexedColumns.Count];
        for (var columnIndex = 0; columnIndex < indexedColumns.Count; columnIndex++)
        {
            var column = indexedColumns[columnIndex];
            var values = new string?[table.RowCount];
            for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
            {
                // Reads the normalized identity columns; TryResolve parses the well again so that
                // both sides compare in the same normalized form.
                var plate = ReadTrimmed(plateColumn, rowIndex);
                var well = ReadTrimmed(wellColumn, rowIndex);
                values[rowIndex] = column.TryResolve(plate, well, out var resolved)
                    ? resolved
                    : string.Empty;
            }

            outputColumns[columnIndex] = TableColumn.FromString(column.Name, values);
        }

        return table.WithColumns(outputColumns);
    }

    /// <summary>
    /// Fills a blank X axis with the nuclear area column and a blank Y axis with the nuclear
    /// intensity column. When those are unset, the axis becomes an empty string.
    /// </summary>
    private static IReadOnlyList<GateDefinition> ResolveGates(
        IReadOnlyList<GateDefinition> gates,
        FeatureColumnMapping featureColumns)
    {
        return gates
            .Select(gate => gate with
            {
                XColumn = !string.IsNullOrWhiteSpace(gate.XColumn)
                    ? gate.XColumn
                    : featureColumns.NuclearAreaColumn ?? string.Empty,
                YColumn = !string.IsNullOrWhiteSpace(gate.YColumn)
                    ? gate.YColumn
                    : featureColumns.NuclearIntensityColumn ?? string.Empty
            })
            .ToArray();
    }

    /// <summary>
    /// Returns copies of the thresholds whose only change is the resolved source column.
    /// </summary>
    private static IReadOnlyList<ThresholdDefinition> ResolveThresholds(
        IReadOnlyList<ThresholdDefinition> thresholds,
        FeatureColumnMapping featureColumns)
    {
        return thresholds
            .Select(threshold => threshold with
            {
                SourceColumn = ResolveThresholdSourceColumn(threshold, featureColumns)
            })
            .ToArray();
    }

    /// <summary>
    /// Precedence: an explicit source column, then the marker map entry for the threshold's marker
    /// name, then the only marker column when the map has exactly one entry, else "". With map
    /// {CD3: "Int_CD3", CD8: "Int_CD8"}, a Ki67 threshold gets ""; with only {CD3: "Int_CD3"}, it
    /// gets "Int_CD3".
    /// </summary>
    private static string ResolveThresholdSourceColumn(
        ThresholdDefinition threshold,
        FeatureColumnMapping featureColumns)
    {
        if (!string.IsNullOrWhiteSpace(threshold.SourceColumn))
        {
            return threshold.SourceColumn;
        }

        if (featureColumns.MarkerIntensityColumns.TryGetValue(threshold.MarkerName, out var markerColumn))
        {
            return markerColumn;
        }

        return featureColumns.MarkerIntensityColumns.Count == 1
            ? featureColumns.MarkerIntensityColumns.Values.Single()
            : string.Empty;
    }

    /// <summary>
    /// Sets every row to population "Ungated" and included "true"; used only when no rectangular
    /// gate is configured.
    /// </summary>
    private static AnalysisTable MarkAllRowsIncluded(AnalysisTable table)
    {
        var population = new string[table.RowCount];
        var included = new string[table.RowCount];
        Array.Fill(population, "Ungated");
        Array.Fill(included, "true");
        return table.WithColumns(
            TableColumn.FromString(DefaultPopulationColumn, population),
            TableColumn.FromString(IncludeColumn, included));
    }

    /// <summary>
    /// Writes "true" to the inclusion column for every row, leaving other columns as they are.
    /// </summary>
    private static AnalysisTable MarkRowsIncluded(AnalysisTable table)
    {
        var included = new string[table.RowCount];
        Array.Fill(included, "true");
        return table.WithColumns(TableColumn.FromString(IncludeColumn, included));
    }

    /// <summary>
    /// Counts cells per plate/well/FOV key and adds three columns for each rule: the count, the
    /// rule's label for that count, and the rule version. When useIncludedRowsOnly is set, only
    /// included rows are counted, but every row still gets its key's count. A FOV with 10 rows of
    /// which 7 are included gives all 10 rows a count of 7.
    /// </summary>
    private AnalysisTable ApplyDensityQc(
        AnalysisTable table,
        IReadOnlyList<DensityQcRule> rules,
        bool useIncludedRowsOnly)
    {
        _ = table.TryGetColumn(PlateOutputColumn, out var plateColumn);
        _ = table.TryGetColumn(WellOutputColumn, out var wellColumn);
        _ = table.TryGetColumn(FovOutputColumn, out var fovColumn);
        _ = table.TryGetColumn(IncludeColumn, out var includeColumn);

        var densityKeys = new string[table.RowCount];
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // First pass: stores each row's key and tallies the counts. Keys are compared ignoring
        // case.
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var key = BuildDensityKey(plateColumn, wellColumn, fovColumn, rowIndex);
            densityKeys[rowIndex] = key;
            if (useIncludedRowsOnly && !IsIncluded(includeColumn, rowIndex))
            {
                continue;
            }

            counts.TryGetValue(key, out var current);
            counts[key] = current + 1;
        }

        var cellCounts = new int[table.RowCount];
        // Second pass: copies each row's key count. A key with no counted rows is absent from the
        // dictionary, and TryGetValue then writes 0.
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            counts.TryGetValue(densityKeys[rowIndex], out cellCounts[rowIndex]);
        }

        var outputColumns = new List<TableColumn>(rules.Count * 3);
        foreach (var rule in rules)
        {
            var labels = new string[table.RowCount];
            var versions = new string[table.RowCount];
            for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
            {
                labels[rowIndex] = _densityQcEngine.CategorizeCellCount(cellCounts[rowIndex], rule);
                versions[rowIndex] = rule.Version;
            }

            // Column prefix from the sanitized rule name, so rule "High density" yields
            // "Density_High_density_CellCount", "_Label" and "_Version".
            var prefix = "Density_" + SanitizeColumnPart(rule.Name);
            outputColumns.Add(TableColumn.FromInt(prefix + "_CellCount", cellCounts));
            outputColumns.Add(TableColumn.FromString(prefix + "_Label", labels));
            outputColumns.Add(TableColumn.FromString(prefix + "_Version", versions));
        }

        return table.WithColumns(outputColumns.ToArray());
    }

    /// <summary>
    /// Blank parts become fixed fallbacks: plate "", well "Unknown", FOV "All". Plate P1, well B03
    /// and no FOV gives "P1::B03::All", so rows of a well without FOV values form one group.
    /// </summary>
    private static string BuildDensityKey(
        TableColumn? plateColumn,
        TableColumn? wellColumn,
        TableColumn? fieldOfViewColumn,
        int rowIndex)
    {
        var plate = ReadTrimmed(plateColumn, rowIndex) ?? string.Empty;
        var well = ReadTrimmed(wellColumn, rowIndex) ?? "Unknown";
        var field = ReadTrimmed(fieldOfViewColumn, rowIndex) ?? "All";
        return $"{plate}::{well}::{field}";
    }

    /// <summary>
    /// Chooses the columns and options for the FOV spatial summary and runs it. Returns null when
    /// the table is empty or the chosen FOV column has no non-blank value.
    /// </summary>
    private FieldOfViewSpatialRunResult? BuildFieldOfViewSpatialAnalysis(
        AnalysisTable table,
        FeatureColumnMapping featureColumns,
        AnalysisSettings settings)
    {
        if (table.RowCount == 0)
        {
            return null;
        }

        var availableColumns = table.Columns.ToArray();
        var requested = settings.FieldOfViewSpatialSummary;
        // FOV candidates in order: the requested column, Talbevia_FOV, the mapped field column,
        // then "FOV". The first candidate that exists is taken even if it is empty; if it is, the
        // method returns null without trying later candidates.
        var fovColumn = ResolveExistingColumn(
            availableColumns,
            requested?.FieldOfViewColumn,
            FovOutputColumn,
            featureColumns.FieldColumn,
            "FOV");
        if (string.IsNullOrWhiteSpace(fovColumn) || !TableHasAnyValue(table, fovColumn))
        {
            return null;
        }

        // An explicitly requested center column wins; otherwise a center-of-gravity column is
        // searched by name for each axis.
        var centerX = ResolveExistingColumn(
            availableColumns,
            requested?.CenterXColumn,
            FindCenterOfGravityColumn(availableColumns, "X"));
        var centerY = ResolveExistingColumn(
            availableColumns,
            requested?.CenterYColumn,
            FindCenterOfGravityColumn(availableColumns, "Y"));

        // Coordinates are used only as a pair; if either axis is missing, both are cleared.
        if (string.IsNullOrWhiteSpace(centerX) || string.IsNullOrWhiteSpace(centerY))
        {
            centerX = null;
            centerY = null;
        }

        // Precedence for the density rule: the first configured density QC rule, then the one in
        // the requested spatial options, then a default rule.
        var densityRule = settings.DensityQcRules.FirstOrDefault()
            ?? requested?.DensityRule
            ?? new DensityQcRule();
        var options = new FieldOfViewSpatialSummaryOptions
        {
            PlateColumn = ResolveExistingColumn(
                availableColumns,
                requested?.PlateColumn,
                PlateOutputColumn,
                featureColumns.PlateColumn),
            WellColumn = ResolveExistingColumn(
                availableColumns,
                requested?.WellColumn,
                WellOutputColumn,
                featureColumns.WellColumn,
                "Well") ?? WellOutputColumn,
            FieldOfViewColumn = fovColumn,
            CellCountColumn = ResolveExistingColumn(
                availableColumns,
                requested?.CellCountColumn,
                "CELLSPERFIELD",
                "CellsPerField",
                "Cells Per Field"),
            CenterXColumn = centerX,
            CenterYColumn = centerY,
            NormalizeWellLabels = requested?.NormalizeWellLabels ?? true,
            DensityRule = densityRule,
            GridLayout = requested?.GridLayout ?? (centerX is null || centerY is null
                ? null
                : new FieldOfViewGridLayout
                {
                    Columns = 4,
                    FieldWidth = 2048d,
                    FieldHeight = 2048d,
                    FirstFieldIndex = 1
                })
        };

        // Receives the gated-area-only flag and the inclusion column name, so that it can restrict
        // its counts the same way density QC does.
        var result = _fieldOfViewSpatialSummarizer.Summarize(
            table,
            options,
            settings.UseGatedAreaOnly,
            IncludeColumn);
        return new FieldOfViewSpatialRunResult(options, result);
    }

    /// <summary>
    /// Precedence: the last population gate with an assignment column, then the output column of
    /// the last category across all rule pipelines, then the first rectangular gate's output
    /// column, then Population_NuclearGate. With no population gates or pipelines and gates [G1,
    /// G2], the result is G1's output column.
    /// </summary>
    private static string ResolvePrimaryPopulationColumn(
        IReadOnlyList<PopulationGateDefinition> populationGates,
        IReadOnlyList<PopulationRulePipelineDefinition> pipelines,
        IReadOnlyList<GateDefinition> gates)
    {
        var gateColumn = populationGates
            .LastOrDefault(gate => !string.IsNullOrWhiteSpace(gate.AssignmentColumn))
            ?.AssignmentColumn;
        if (!string.IsNullOrWhiteSpace(gateColumn))
        {
            return gateColumn;
        }

        var ruleColumn = pipelines
            .SelectMany(pipeline => pipeline.Categories)
            .LastOrDefault()
            ?.GetOutputColumn();
        return string.IsNullOrWhiteSpace(ruleColumn)
            ? gates.Count > 0 ? gates[0].OutputColumn : DefaultPopulationColumn
            : ruleColumn;
    }

    /// <summary>
    /// Turns join and FOV diagnostics into plain warning lines; either input may be null, which
    /// adds nothing for it.
    /// </summary>
    private static IReadOnlyList<string> BuildRunWarnings(
        MetadataJoinDiagnostics? metadataJoinDiagnostics,
        FieldOfViewSpatialSummaryResult? fieldOfViewSpatialSummary)
    {
        var warnings = new List<string>();
        if (metadataJoinDiagnostics is not null)
        {
            if (metadataJoinDiagnostics.DuplicateMetadataKeys.Count > 0)
            {
                warnings.Add($"Metadata contains {metadataJoinDiagnostics.DuplicateMetadataKeys.Count:N0} duplicate join key(s); affected feature rows were left unmatched.");
            }

            if (metadataJoinDiagnostics.FeatureRowsMissingMetadataCount > 0)
            {
                warnings.Add($"{metadataJoinDiagnostics.FeatureRowsMissingMetadataCount:N0} feature row(s) did not match metadata.");
            }

            if (metadataJoinDiagnostics.InvalidFeatureJoinRows.Count > 0 ||
                metadataJoinDiagnostics.InvalidMetadataJoinRows.Count > 0)
            {
                warnings.Add("Some feature or metadata rows had missing/invalid well join values.");
            }

            // At most five plate-handling messages are added, in the order the diagnostics list
            // them.
            foreach (var plateDiagnostic in metadataJoinDiagnostics.PlateHandlingDiagnostics.Take(5))
            {
                warnings.Add(plateDiagnostic.Message);
            }
        }

        if (fieldOfViewSpatialSummary is not null)
        {
            // Rows are summed by reason text, compared ignoring case. Diagnostics with other
            // reasons do not produce warnings here.
            var missingCoordinates = fieldOfViewSpatialSummary.MissingCoordinateDiagnostics
                .Where(diagnostic => string.Equals(diagnostic.Reason, "MissingOrInvalidCoordinate", StringComparison.OrdinalIgnoreCase))
                .Sum(diagnostic => diagnostic.RowCount);
            if (missingCoordinates > 0)
            {
                warnings.Add($"{missingCoordinates:N0} row(s) were missing valid FOV center coordinates.");
            }

            var invalidFields = fieldOfViewSpatialSummary.MissingCoordinateDiagnostics
                .Where(diagnostic => string.Equals(diagnostic.Reason, "FieldOutsideGridLayout", StringComparison.OrdinalIgnoreCase))
                .Sum(diagnostic => diagnostic.RowCount);
            if (invalidFields > 0)
            {
                warnings.Add($"{invalidFields:N0} row(s) used FOV indexes outside the configured grid layout.");
            }
        }

        return warnings;
    }

    /// <summary>
    /// Counts included rows with a positive call, per marker name. Every threshold's marker starts
    /// at 0 so that it appears even with no positives. Thresholds sharing a marker name, ignoring
    /// case, add into one counter. A threshold whose output column is missing contributes nothing.
    /// </summary>
    private static IReadOnlyDictionary<string, long> CountMarkerPositiveRows(
        AnalysisTable rowData,
        IReadOnlyList<ThresholdDefinition> thresholds,
        string includeColumn)
    {
        var counts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var positiveColumns = new TableColumn?[thresholds.Count];
        for (var index = 0; index < thresholds.Count; index++)
        {
            var threshold = thresholds[index];
            counts[threshold.MarkerName] = 0;
            positiveColumns[index] = rowData.TryGetColumn(threshold.GetOutputColumn(), out var column)
                ? column
                : null;
        }

        _ = rowData.TryGetColumn(includeColumn, out var includeCol);
        for (var rowIndex = 0; rowIndex < rowData.RowCount; rowIndex++)
        {
            // Without an inclusion column no row is counted, so every marker stays at 0.
            if (includeCol is null || !string.Equals(includeCol.GetString(rowIndex), "true", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            for (var index = 0; index < thresholds.Count; index++)
            {
                var positiveColumn = positiveColumns[index];
                if (positiveColumn is not null && IsPositiveMarkerCall(positiveColumn, rowIndex))
                {
                    counts[thresholds[index].MarkerName]++;
                }
            }
        }

        return counts;
    }

    /// <summary>
    /// One summary row per plate and well key. The SortedDictionary with a case-insensitive
    /// comparer orders rows by the "plate::well" key text. Rows with no well fall into the
    /// "Unknown" well of their plate.
    /// </summary>
    private static AnalysisTable BuildWellSummaryTable(
        AnalysisTable rowData,
        IReadOnlyList<ThresholdDefinition> thresholds)
    {
        _ = rowData.TryGetColumn(PlateOutputColumn, out var plateColumn);
        _ = rowData.TryGetColumn(WellOutputColumn, out var wellColumn);
        _ = rowData.TryGetColumn(IncludeColumn, out var includeColumn);
        var positiveColumns = ResolveThresholdColumns(rowData, thresholds);

        var accumulators = new SortedDictionary<string, WellAccumulator>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < rowData.RowCount; rowIndex++)
        {
            var plate = ReadTrimmed(plateColumn, rowIndex) ?? string.Empty;
            var well = ReadTrimmed(wellColumn, rowIndex) ?? "Unknown";
            // Key is plate and well joined with "::"; a row with no plate gives "::B03".
            var key = plate + "::" + well;
            if (!accumulators.TryGetValue(key, out var accumulator))
            {
                accumulator = new WellAccumulator(plate, well, thresholds);
                accumulators[key] = accumulator;
            }

            accumulator.Add(rowIndex, includeColumn, positiveColumns, thresholds);
        }

        // Six fixed columns, then two per threshold, named after the marker.
        var columns = new List<string>(6 + thresholds.Count * 2)
        {
            "Plate",
            "Well",
            "TotalCells",
            "IncludedCells",
            "ExcludedCells",
            "IncludedFraction"
        };
        foreach (var threshold in thresholds)
        {
            columns.Add(threshold.MarkerName + "_PositiveCells");
            columns.Add(threshold.MarkerName + "_PositiveFractionIncluded");
        }

        var rows = new IReadOnlyDictionary<string, string>[accumulators.Count];
        var writeIndex = 0;
        foreach (var accumulator in accumulators.Values)
        {
            rows[writeIndex++] = accumulator.ToRow(thresholds);
        }

        return new AnalysisTable(columns, rows);
    }

    /// <summary>
    /// Looks up each threshold's output column by name, index-aligned with the thresholds list; the
    /// entry is null when the column does not exist.
    /// </summary>
    private static TableColumn?[] ResolveThresholdColumns(
        AnalysisTable table,
        IReadOnlyList<ThresholdDefinition> thresholds)
    {
        var columns = new TableColumn?[thresholds.Count];
        for (var index = 0; index < thresholds.Count; index++)
        {
            columns[index] = table.TryGetColumn(thresholds[index].GetOutputColumn(), out var column)
                ? column
                : null;
        }

        return columns;
    }

    /// <summary>
    /// Missing column, null, empty and whitespace-only values all become null; any other value is
    /// trimmed. Every reader here therefore treats blank and missing cells the same.
    /// </summary>
    private static string? ReadTrimmed(TableColumn? column, int rowIndex)
    {
        var value = column?.GetString(rowIndex);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// One summary row per combination of grouping values. Grouping names missing from the table
    /// are dropped. With no usable grouping column, all rows form a single "All" group. Each row
    /// reports totals, inclusion, a count and fraction for every population label, and marker
    /// positives.
    /// </summary>
    private static AnalysisTable BuildConditionSummaryTable(
        AnalysisTable rowData,
        string populationColumn,
        IReadOnlyList<ThresholdDefinition> thresholds,
        IReadOnlyList<string> requestedGroupingColumns)
    {
        // Keyed by the requested name, ignoring case, so a repeated request keeps its first
        // spelling and the header uses that spelling.
        var groupingColumns = new OrderedDictionary<string, TableColumn>(requestedGroupingColumns.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var column in requestedGroupingColumns)
        {
            if (!string.IsNullOrWhiteSpace(column) && rowData.TryGetColumn(column, out var metadataColumn))
            {
                groupingColumns.TryAdd(column, metadataColumn);
            }
        }

        IReadOnlyList<string> activeGroupingNames = groupingColumns.Keys;
        IReadOnlyList<TableColumn> groupingData = groupingColumns.Values;
        _ = rowData.TryGetColumn(populationColumn, out var populationCol);
        _ = rowData.TryGetColumn(IncludeColumn, out var includeCol);
        var positiveColumns = ResolveThresholdColumns(rowData, thresholds);

        var populationLabelSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Population labels are collected in a first pass so that every group starts with all
        // labels at zero. Every output row then carries the same population columns, and labels
        // are sorted ignoring case.
        for (var rowIndex = 0; rowIndex < rowData.RowCount; rowIndex++)
        {
            populationLabelSet.Add(ReadTrimmed(populationCol, rowIndex) ?? "Unknown");
        }

        var populationLabels = new string[populationLabelSet.Count];
        populationLabelSet.CopyTo(populationLabels);
        Array.Sort(populationLabels, StringComparer.OrdinalIgnoreCase);

        var accumulators = new SortedDictionary<string, ConditionAccumulator>(StringComparer.OrdinalIgnoreCase);
        for (var rowIndex = 0; rowIndex < rowData.RowCount; rowIndex++)
        {
            string[] groupingValues;
            if (activeGroupingNames.Count == 0)
            {
                // Without grouping columns every row shares the single key "All".
                groupingValues = ["All"];
            }
            else
            {
                groupingValues = new string[groupingData.Count];
                for (var columnIndex = 0; columnIndex < groupingData.Count; columnIndex++)
                {
                    // A blank grouping value becomes "Unassigned". Values "DMSO" and blank for
                    // Treatment and Dose give key "DMSO||Unassigned".
                    groupingValues[columnIndex] = ReadTrimmed(groupingData[columnIndex], rowIndex) ?? "Unassigned";
                }
            }

            var key = string.Join("||", groupingValues);
            if (!accumulators.TryGetValue(key, out var accumulator))
            {
                accumulator = new ConditionAccumulator(groupingValues, thresholds, populationLabels);
                accumulators[key] = accumulator;
            }

            accumulator.Add(rowIndex, populationCol, includeCol, positiveColumns, thresholds);
        }

        var columns = new List<string>();
        if (activeGroupingNames.Count == 0)
        {
            // The header is "Group" when there are no grouping columns; otherwise it lists the
            // grouping column names in their kept order.
            columns.Add("Group");
        }
        else
        {
            columns.AddRange(activeGroupingNames);
        }

        columns.Add("TotalCells");
        columns.Add("IncludedCells");
        columns.Add("ExcludedCells");
        columns.Add("IncludedFraction");

        foreach (var population in populationLabels)
        {
            // Population labels are sanitized for column names, so "CD3+ high" becomes
            // "Population_CD3__high_Cells".
            columns.Add("Population_" + SanitizeColumnPart(population) + "_Cells");
            columns.Add("Population_" + SanitizeColumnPart(population) + "_Fraction");
        }

        foreach (var threshold in thresholds)
        {
            columns.Add(threshold.MarkerName + "_PositiveCells");
            columns.Add(threshold.MarkerName + "_PositiveFractionIncluded");
        }

        var rows = new IReadOnlyDictionary<string, string>[accumulators.Count];
        var writeIndex = 0;
        foreach (var accumulator in accumulators.Values)
        {
            rows[writeIndex++] = accumulator.ToRow(activeGroupingNames, thresholds, populationLabels);
        }

        return new AnalysisTable(columns, rows);
    }

    /// <summary>
    /// Reorders columns: source columns in merged first-seen order, then the fixed identity,
    /// population, inclusion, GateVersion and MetadataMatched columns, then every remaining column
    /// in current order. The table's own spelling of each name is used.
    /// </summary>
    private static AnalysisTable OrderOutputColumns(
        AnalysisTable table,
        IReadOnlyList<string> sourceColumns)
    {
        var orderedColumns = new OrderedDictionary<string, bool>(table.ColumnCount, StringComparer.OrdinalIgnoreCase);
        foreach (var sourceColumn in sourceColumns)
        {
            if (table.TryGetColumn(sourceColumn, out var column))
            {
                orderedColumns.TryAdd(column.Name, true);
            }
        }

        foreach (var specialColumn in new[]
        {
            PlateOutputColumn,
            WellOutputColumn,
            RowOutputColumn,
            ColumnOutputColumn,
            FovOutputColumn,
            DefaultPopulationColumn,
            IncludeColumn,
            "GateVersion",
            "MetadataMatched"
        })
        {
            if (table.TryGetColumn(specialColumn, out var column))
            {
                orderedColumns.TryAdd(column.Name, true);
            }
        }

        foreach (var columnName in table.Columns)
        {
            orderedColumns.TryAdd(columnName, true);
        }

        return table.SelectColumns(orderedColumns.Keys);
    }

    /// <summary>
    /// Candidates are tried in order. For each, an exact ordinal match is tried first and then a
    /// case-insensitive one, so candidate order outweighs exact case. With columns ["fov", "Field"]
    /// and candidates ("FOV", "Field"), the result is "fov".
    /// </summary>
    private static string? ResolveExistingColumn(
        IReadOnlyList<string> columns,
        params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var exact = columns.FirstOrDefault(column =>
                string.Equals(column, candidate, StringComparison.Ordinal));
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }

            var ignoreCase = columns.FirstOrDefault(column =>
                string.Equals(column, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(ignoreCase))
            {
                return ignoreCase;
            }
        }

        return null;
    }

    /// <summary>
    /// True when the column exists and at least one row has a non-blank value; stops at the first
    /// such row.
    /// </summary>
    private static bool TableHasAnyValue(AnalysisTable table, string column)
    {
        if (!table.TryGetColumn(column, out var values))
        {
            return false;
        }

        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (ReadTrimmed(values, rowIndex) is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries three fixed names for the axis first, then falls back to the first column containing
    /// both "CENTER" and "GRAVITY" (ignoring case) and the axis as a separate token.
    /// "Nuclei_Center_Of_Gravity_X" matches axis X; "CenterOfGravityXY" does not.
    /// </summary>
    private static string? FindCenterOfGravityColumn(IReadOnlyList<string> columns, string axis)
    {
        var exact = ResolveExistingColumn(
            columns,
            $"NUCLEI CENTER OF GRAVITY {axis} WVH",
            $"NUCLEI CENTER OF GRAVITY {axis}",
            $"CENTER OF GRAVITY {axis}");
        if (!string.IsNullOrWhiteSpace(exact))
        {
            return exact;
        }

        return columns.FirstOrDefault(column =>
            ContainsAll(column, "CENTER", "GRAVITY") &&
            ContainsColumnToken(column, axis));
    }

    private static bool ContainsAll(string value, params string[] fragments)
    {
        return fragments.All(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits on common separators and compares whole parts ignoring case, so "X" does not match
    /// inside "MAX".
    /// </summary>
    private static bool ContainsColumnToken(string value, string token)
    {
        return value.Split([' ', '_', '-', '/', '\\', '.', ':', ';', '(', ')', '[', ']'], StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Root precedence: the override, then the settings root, then an "outputs" folder under the
    /// current directory. Name precedence: the dataset name, then the primary file name without
    /// extension, then "talbevia-analysis". The folder is "&lt;name&gt;_yyyyMMdd_HHmmss" in local
    /// time.
    /// </summary>
    private static string CreateOutputFolder(
        string? outputRootOverride,
        string settingsOutputRoot,
        string? datasetName,
        string featurePath)
    {
        // Each part is chosen with FirstNonBlank, which also trims it.
        // TalbeviaOutputPath.NormalizeOutputRoot then shapes the chosen root.
        var outputRoot = TalbeviaOutputPath.NormalizeOutputRoot(
            FirstNonBlank(outputRootOverride, settingsOutputRoot, Path.Combine(Environment.CurrentDirectory, "outputs")));
        var folderName = SanitizePathPart(FirstNonBlank(
            datasetName,
            Path.GetFileNameWithoutExtension(featurePath),
            "talbevia-analysis"));
        // The timestamp has one-second resolution and uses local time.
        var timestamp = DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss");
        var outputFolder = Path.Combine(outputRoot, $"{folderName}_{timestamp}");
        // Directory.CreateDirectory also creates any missing parent folders and does not fail when
        // the folder already exists.
        Directory.CreateDirectory(outputFolder);
        return outputFolder;
    }

    /// <summary>
    /// Same test as the inline checks elsewhere: a missing column or any value other than "true",
    /// ignoring case, counts as excluded.
    /// </summary>
    private static bool IsIncluded(TableColumn? includeColumn, int rowIndex)
    {
        return includeColumn is not null && string.Equals(includeColumn.GetString(rowIndex), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Text form of a positive call: after trimming, "1", "true" or "yes", ignoring case. Blank or
    /// null is negative.
    /// </summary>
    private static bool IsPositiveMarkerCall(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return string.Equals(trimmed, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When the cell reads as an integer, only 1 counts as positive, so 2 or -1 are negative.
    /// Otherwise the text rules apply.
    /// </summary>
    private static bool IsPositiveMarkerCall(TableColumn column, int rowIndex)
    {
        return column.TryGetInt32(rowIndex, out var integer)
            ? integer == 1
            : IsPositiveMarkerCall(column.GetString(rowIndex));
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or "" when every value is blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Running totals for one plate and well, filled row by row and then turned into one summary
    /// row.
    /// </summary>
    private sealed class WellAccumulator
    {
        private readonly Dictionary<string, long> _positiveCounts;

        public WellAccumulator(string plate, string well, IReadOnlyList<ThresholdDefinition> thresholds)
        {
            Plate = plate;
            Well = well;
            // Counters are keyed by distinct marker name, ignoring case, because ToDictionary
            // throws on duplicate keys. Thresholds sharing a marker therefore share a counter.
            _positiveCounts = thresholds.DistinctBy(threshold => threshold.MarkerName, StringComparer.OrdinalIgnoreCase).ToDictionary(
                threshold => threshold.MarkerName,
                _ => 0L,
                StringComparer.OrdinalIgnoreCase);
        }

        public string Plate { get; }

        public string Well { get; }

        public long TotalCells { get; private set; }

        public long IncludedCells { get; private set; }

        /// <summary>
        /// Every row adds to the total. Only included rows add to the included count and can add
        /// marker positives; positiveColumns must be index-aligned with thresholds.
        /// </summary>
        public void Add(
            int rowIndex,
            TableColumn? includeColumn,
            TableColumn?[] positiveColumns,
            IReadOnlyList<ThresholdDefinition> thresholds)
        {
            TotalCells++;
            if (includeColumn is null || !string.Equals(includeColumn.GetString(rowIndex), "true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            IncludedCells++;
            for (var index = 0; index < thresholds.Count; index++)
            {
                var positiveColumn = positiveColumns[index];
                if (positiveColumn is not null && IsPositiveMarkerCall(positiveColumn, rowIndex))
                {
                    _positiveCounts[thresholds[index].MarkerName]++;
                }
            }
        }

        /// <summary>
        /// ExcludedCells is derived as total minus included. Marker fractions divide by included
        /// cells, not by total cells.
        /// </summary>
        public IReadOnlyDictionary<string, string> ToRow(IReadOnlyList<ThresholdDefinition> thresholds)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Plate"] = Plate,
                ["Well"] = Well,
                ["TotalCells"] = TotalCells.ToString(CultureInfo.InvariantCulture),
                ["IncludedCells"] = IncludedCells.ToString(CultureInfo.InvariantCulture),
                ["ExcludedCells"] = (TotalCells - IncludedCells).ToString(CultureInfo.InvariantCulture),
                ["IncludedFraction"] = FormatFraction(IncludedCells, TotalCells)
            };

            foreach (var threshold in thresholds)
            {
                var positiveCount = _positiveCounts.TryGetValue(threshold.MarkerName, out var count)
                    ? count
                    : 0L;
                row[threshold.MarkerName + "_PositiveCells"] = positiveCount.ToString(CultureInfo.InvariantCulture);
                row[threshold.MarkerName + "_PositiveFractionIncluded"] = FormatFraction(positiveCount, IncludedCells);
            }

            return row;
        }

        /// <summary>
        /// A zero denominator gives "0". Otherwise the fraction is written with up to six decimals
        /// and no trailing zeros: 1/3 gives "0.333333", 1/2 gives "0.5" and 3/3 gives "1".
        /// </summary>
        private static string FormatFraction(long numerator, long denominator)
        {
            return denominator == 0
                ? "0"
                : ((double)numerator / denominator).ToString("0.######", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Running totals for one grouping-value combination, including per-population counts over all
    /// rows and marker positives over included rows only.
    /// </summary>
    private sealed class ConditionAccumulator
    {
        private readonly IReadOnlyList<string> _groupingValues;
        private readonly Dictionary<string, long> _populationCounts;
        private readonly Dictionary<string, long> _positiveCounts;

        public ConditionAccumulator(
            IReadOnlyList<string> groupingValues,
            IReadOnlyList<ThresholdDefinition> thresholds,
            IReadOnlyList<string> populationLabels)
        {
            _groupingValues = groupingValues;
            // Seeded with every known population label at zero, ignoring case.
            _populationCounts = populationLabels.ToDictionary(
                label => label,
                _ => 0L,
                StringComparer.OrdinalIgnoreCase);
            _positiveCounts = thresholds.DistinctBy(threshold => threshold.MarkerName, StringComparer.OrdinalIgnoreCase).ToDictionary(
                threshold => threshold.MarkerName,
                _ => 0L,
                StringComparer.OrdinalIgnoreCase);
        }

        public long TotalCells { get; private set; }

        public long IncludedCells { get; private set; }

        public void Add(
            int rowIndex,
            TableColumn? populationColumn,
            TableColumn? includeColumn,
            TableColumn?[] positiveColumns,
            IReadOnlyList<ThresholdDefinition> thresholds)
        {
            TotalCells++;
            // Population counts use every row, included or not, so population fractions are taken
            // of total cells. A label missing from the seeded set is added with count 1.
            var population = ReadTrimmed(populationColumn, rowIndex) ?? "Unknown";
            _populationCounts[population] = _populationCounts.TryGetValue(population, out var currentPopulationCount)
                ? currentPopulationCount + 1
                : 1;

            if (includeColumn is null || !string.Equals(includeColumn.GetString(rowIndex), "true", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            IncludedCells++;
            for (var index = 0; index < thresholds.Count; index++)
            {
                var positiveColumn = positiveColumns[index];
                if (positiveColumn is not null && IsPositiveMarkerCall(positiveColumn, rowIndex))
                {
                    _positiveCounts[thresholds[index].MarkerName]++;
                }
            }
        }

        /// <summary>
        /// Builds one output row. The grouping names must be in the same order as the values given
        /// to the constructor; missing positions are filled with "Unassigned".
        /// </summary>
        public IReadOnlyDictionary<string, string> ToRow(
            IReadOnlyList<string> groupingColumns,
            IReadOnlyList<ThresholdDefinition> thresholds,
            IReadOnlyList<string> populationLabels)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (groupingColumns.Count == 0)
            {
                // With no grouping columns this is the single "All" value set when the group was
                // created.
                row["Group"] = _groupingValues.FirstOrDefault() ?? "All";
            }
            else
            {
                for (var index = 0; index < groupingColumns.Count; index++)
                {
                    row[groupingColumns[index]] = index < _groupingValues.Count
                        ? _groupingValues[index]
                        : "Unassigned";
                }
            }

            row["TotalCells"] = TotalCells.ToString(CultureInfo.InvariantCulture);
            row["IncludedCells"] = IncludedCells.ToString(CultureInfo.InvariantCulture);
            row["ExcludedCells"] = (TotalCells - IncludedCells).ToString(CultureInfo.InvariantCulture);
            row["IncludedFraction"] = FormatFraction(IncludedCells, TotalCells);

            foreach (var population in populationLabels)
            {
                var count = _populationCounts.TryGetValue(population, out var value)
                    ? value
                    : 0L;
                row["Population_" + SanitizeColumnPart(population) + "_Cells"] = count.ToString(CultureInfo.InvariantCulture);
                // Population fractions divide by total cells, while marker fractions below divide
                // by included cells.
                row["Population_" + SanitizeColumnPart(population) + "_Fraction"] = FormatFraction(count, TotalCells);
            }

            foreach (var threshold in thresholds)
            {
                var positiveCount = _positiveCounts.TryGetValue(threshold.MarkerName, out var count)
                    ? count
                    : 0L;
                row[threshold.MarkerName + "_PositiveCells"] = positiveCount.ToString(CultureInfo.InvariantCulture);
                row[threshold.MarkerName + "_PositiveFractionIncluded"] = FormatFraction(positiveCount, IncludedCells);
            }

            return row;
        }

        /// <summary>
        /// Same formatting as WellAccumulator.FormatFraction: "0" for a zero denominator, otherwise
        /// up to six decimals.
        /// </summary>
        private static string FormatFraction(long numerator, long denominator)
        {
            return denominator == 0
                ? "0"
                : ((double)numerator / denominator).ToString("0.######", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Lookup tables for one manual metadata column: plate-specific values keyed by uppercased
    /// "plate::well", and well-only values that apply to any plate.
    /// </summary>
    private sealed class ManualMetadataColumnIndex
    {
        private readonly Dictionary<string, string> _plateWellValues = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _wellValues = new(StringComparer.OrdinalIgnoreCase);

        public ManualMetadataColumnIndex(ManualMetadataColumnDefinition column)
        {
            Name = column.Name.Trim();
            // Entries with a blank well or value, or a well that does not parse, are skipped. A
            // later entry with the same key overwrites an earlier one.
            foreach (var value in column.Values)
            {
                if (string.IsNullOrWhiteSpace(value.Well) || string.IsNullOrWhiteSpace(value.Value))
                {
                    continue;
                }

                var well = NormalizeWell(value.Well);
                if (string.IsNullOrWhiteSpace(well))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(value.Plate))
                {
                    _wellValues[well] = value.Value.Trim();
                }
                else
                {
                    _plateWellValues[BuildPlateWellKey(value.Plate, well)] = value.Value.Trim();
                }
            }
        }

        public string Name { get; }

        /// <summary>
        /// Tries the plate-specific value first and falls back to the well-only value. With entries
        /// {P1/A1 → "X", A1 → "Y"}, plate P1 well A1 gives "X" and plate P2 well A1 gives "Y". A
        /// well that does not parse resolves nothing.
        /// </summary>
        public bool TryResolve(string? plate, string? well, out string value)
        {
            value = string.Empty;
            var normalizedWell = NormalizeWell(well);
            if (string.IsNullOrWhiteSpace(normalizedWell))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(plate) &&
                   _plateWellValues.TryGetValue(BuildPlateWellKey(plate, normalizedWell), out value)
                ? true
                : _wellValues.TryGetValue(normalizedWell, out value);
        }

        /// <summary>
        /// Parses any well text into its normalized label, or returns "" when it is blank or cannot
        /// be parsed.
        /// </summary>
        private static string NormalizeWell(string? well)
        {
            return string.IsNullOrWhiteSpace(well) || !WellLabelNormalizer.TryParseWell(well, out var address)
                ? string.Empty
                : address.NormalizedWell;
        }

        /// <summary>
        /// Trimmed and uppercased, so that plate and well case never affects a match.
        /// </summary>
        private static string BuildPlateWellKey(string plate, string well)
        {
            return plate.Trim().ToUpperInvariant() + "::" + well.Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Pairs the possibly joined table with its diagnostics; Diagnostics is null when no join ran.
    /// </summary>
    private sealed record MetadataJoinRunResult(
        AnalysisTable Table,
        MetadataJoinDiagnostics? Diagnostics);

    /// <summary>
    /// Keeps the options actually used next to the result, so that they can be recorded in the
    /// effective settings.
    /// </summary>
    private sealed record FieldOfViewSpatialRunResult(
        FieldOfViewSpatialSummaryOptions Options,
        FieldOfViewSpatialSummaryResult Result);

    /// <summary>
    /// Characters invalid in file names become '_'. A blank result falls back to "talbevia-analysis".
    /// </summary>
    private static string SanitizePathPart(string value)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized)
            ? "talbevia-analysis"
            : sanitized;
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '_', so "CD3+ high" becomes
    /// "CD3__high". Only an empty input yields the "Density" fallback, because underscores are not
    /// whitespace; this applies to population labels as well as to density rule names.
    /// </summary>
    internal static string SanitizeColumnPart(string value)
    {
        var sanitized = new string(value.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        return string.IsNullOrWhiteSpace(sanitized)
            ? "Density"
            : sanitized;
    }
}
