/*
 * Runs one cell-level image-analysis pass from start to finish. It profiles the first feature file
 * and loads every listed feature table into string-keyed row dictionaries. It adds normalized
 * plate, well, row, column and FOV columns and joins optional plate-map metadata. It then labels
 * rows with manual metadata, population pipelines, rectangular and population gates, an inclusion
 * flag and density QC labels, followed by FOV diagnostics and marker thresholds. RunAsync passes
 * the row list through these stages in a fixed order, because later stages read columns that
 * earlier ones write, and it records a timing per stage. PrepareAsync stops before writing files,
 * and ExportPreparedAsync writes such a prepared result later.
 */
using System.Diagnostics;
using System.Globalization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// The runner keeps one instance of each stage service and assigns its fields only in the
/// constructor; every run's rows, tables and timings live in locals of RunAsync rather than in
/// fields.
/// </summary>
public sealed class AnalysisRunner
{
    /// <summary>
    /// Column names the runner writes into every normalized row. Later steps read these names
    /// instead of the source file's headers: the metadata join fallback, manual metadata lookup,
    /// density keys, FOV options and the well summary. Renaming one changes the annotated table's
    /// column list.
    /// </summary>
    private const string PlateOutputColumn = "Talbevia_Plate";
    private const string WellOutputColumn = "Talbevia_Well";
    private const string RowOutputColumn = "Talbevia_Row";
    private const string ColumnOutputColumn = "Talbevia_Column";
    private const string FovOutputColumn = "Talbevia_FOV";
    /// <summary>
    /// Every row gets the value "Ungated" in this column when no rectangular gate is configured.
    /// The summaries also group populations by this column when no population gate, pipeline
    /// category or rectangular gate supplies one.
    /// </summary>
    private const string DefaultPopulationColumn = "Population_NuclearGate";
    /// <summary>
    /// A row counts as included only when this key holds "true", ignoring case; any other value or
    /// a missing key counts as excluded in density counts, FOV rows, marker counts and both summary
    /// tables.
    /// </summary>
    private const string IncludeColumn = "IncludeInAnalysis";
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
    /// Builds every stage service with its parameterless constructor; the internal overload takes
    /// them ready-made, so other code in the assembly can pass substitutes.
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
    /// Runs every stage in order and returns the in-memory tables together with the settings
    /// actually used. maxRows caps the total rows loaded across all feature files, not per file.
    /// With exportOutputs false no folder is created, OutputFolder is an empty string and
    /// ExportedFiles is empty. The token goes to the awaited loaders and the exporter and is
    /// checked before each feature file; the synchronous labeling stages in between do not check
    /// it.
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

        var timings = new List<AnalysisStageTiming>();
        // Blank entries are dropped, then the paths are trimmed and deduplicated ignoring case,
        // keeping first-seen order. For example, " a.csv", "A.CSV" and "" reduce to the single
        // path "a.csv", which becomes the primary path.
        var featurePaths = settings.Manifest.FeatureFilePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty or all-blank path list stops the run here, before any file is opened.
        if (featurePaths.Length == 0)
        {
            throw new InvalidOperationException("Analysis settings must include at least one feature file path.");
        }

        // Only this first file is profiled. Its inferred mapping is applied to the rows of every
        // other file too, so later files with different headers depend on explicitly requested
        // columns.
        var primaryFeaturePath = featurePaths[0];

        var stage = Stopwatch.StartNew();
        Report(progress, "Profile feature table", $"Profiling {Path.GetFileName(primaryFeaturePath)}...");
        var profile = await _profiler.ProfileAsync(primaryFeaturePath, 10000, cancellationToken).ConfigureAwait(false);
        AddTiming(timings, stage, "Profile feature table", $"Profiled {profile.DataRowCount:N0} row(s), {profile.ColumnCount:N0} column(s).");

        stage.Restart();
        Report(progress, "Load feature rows", $"Loading {featurePaths.Length:N0} feature table(s)...");
        // The required set is built before loading and includes columns from both the requested
        // and the inferred mapping. Which of the two wins is only decided after the real headers
        // are merged below.
        var requiredFeatureColumns = BuildRequiredFeatureColumns(settings, profile.InferredMapping);
        var featureTables = await LoadFeatureTablesAsync(featurePaths, maxRows, requiredFeatureColumns, cancellationToken).ConfigureAwait(false);
        AddTiming(timings, stage, "Load feature rows", $"Loaded {featureTables.Sum(table => table.Rows.Count):N0} feature row(s).");

        stage.Restart();
        Report(progress, "Normalize feature rows", "Normalizing plate, well, and FOV columns...");
        // Headers from all tables are merged ignoring case in first-seen order, so a column
        // present in any one file counts as available when columns are resolved.
        var sourceColumns = MergeColumns(featureTables.SelectMany(table => table.Columns));
        var featureColumns = ResolveFeatureColumns(settings.FeatureColumns, profile.InferredMapping, sourceColumns);
        // Every table's rows are normalized with the same resolved mapping and flattened into one
        // list. From here on, rows is reassigned to each stage's returned list.
        IReadOnlyList<Dictionary<string, string>> rows = featureTables
            .SelectMany(table => NormalizeFeatureRows(table.Rows, featureColumns))
            .ToArray();
        AddTiming(timings, stage, "Normalize feature rows", $"Normalized {rows.Count:N0} cell row(s).");

        stage.Restart();
        Report(progress, "Join metadata", "Joining plate-map metadata...");
        // A blank or nonexistent metadata path returns the rows unchanged with null diagnostics;
        // the timing text, warnings and export all treat that as no metadata joined.
        var metadataJoinResult = await TryJoinMetadataAsync(rows, settings.Metadata, settings.Manifest.MetadataFilePath, cancellationToken).ConfigureAwait(false);
        rows = metadataJoinResult.Rows;
        AddTiming(timings, stage, "Join metadata", metadataJoinResult.Diagnostics is null ? "No metadata file was joined." : $"Joined metadata; {metadataJoinResult.Diagnostics.FeatureKeysMissingMetadata.Count:N0} feature key(s) had no metadata match.");

        stage.Restart();
        Report(progress, "Apply gates and labels", "Applying metadata columns, gates, populations, and density labels...");
        // Manual metadata runs after the join, so it is looked up by the normalized plate and well
        // columns and replaces any same-named column the join produced.
        rows = ApplyManualMetadataColumns(rows, settings.ManualMetadataColumns);
        if (settings.PopulationRulePipelines.Count > 0)
        {
            rows = _populationRuleEngine.ApplyPipelines(rows, settings.PopulationRulePipelines);
        }

        // Gates with blank X or Y columns default to the resolved nuclear area and intensity
        // columns. Resolving them here lets the effective settings show the columns actually used.
        var gates = ResolveGates(settings.Gates, featureColumns);
        // With no rectangular gate, every row is labeled Ungated and included. Otherwise the gates
        // are applied one after another, each receiving the previous gate's output rows.
        if (gates.Count == 0)
        {
            rows = MarkAllRowsIncluded(rows);
        }
        else
        {
            foreach (var gate in gates)
            {
                rows = _gateEngine.ApplyRectangularGate(rows, gate);
            }
        }

        if (settings.PopulationGates.Count > 0)
        {
            rows = _populationGateEngine.ApplyGates(rows, settings.PopulationGates);
        }

        // When gates exist but UseGatedAreaOnly is false, every row is flagged as included after
        // gating. Gate labels stay on the rows, but no cell is excluded from counts. This runs
        // after population gates, so the flag is true on every row whatever earlier stages wrote.
        if (gates.Count > 0 && !settings.UseGatedAreaOnly)
        {
            rows = MarkRowsIncluded(rows);
        }

        // When UseGatedAreaOnly is set, density QC counts only included rows, so it must follow
        // the include-flag step above.
        if (settings.DensityQcRules.Count > 0)
        {
            rows = ApplyDensityQc(rows, settings.DensityQcRules, settings.UseGatedAreaOnly);
        }
        AddTiming(timings, stage, "Apply gates and labels", $"Labeled {rows.Count:N0} cell row(s).");

        stage.Restart();
        Report(progress, "Build FOV diagnostics", "Building FOV density and spatial diagnostics...");
        // Runs before thresholds, so the rows it summarizes carry no threshold output columns yet;
        // it relies on the include flag set above.
        var fieldOfViewSpatialAnalysis = BuildFieldOfViewSpatialAnalysis(rows, featureColumns, settings);
        AddTiming(timings, stage, "Build FOV diagnostics", fieldOfViewSpatialAnalysis is null ? "No FOV diagnostics were configured." : $"Built diagnostics for {fieldOfViewSpatialAnalysis.Result.Fields.Count:N0} FOV(s).");

        stage.Restart();
        Report(progress, "Apply thresholds", $"Applying {settings.Thresholds.Count:N0} threshold definition(s)...");
        // Thresholds without a source column are bound to a marker intensity column here. The
        // resolved list, not settings.Thresholds, drives the threshold engine, the marker counts
        // and both summary tables.
        var thresholds = ResolveThresholds(settings.Thresholds, featureColumns);
        if (thresholds.Count > 0)
        {
            rows = _thresholdEngine.ApplyThresholds(rows, thresholds);
        }
        AddTiming(timings, stage, "Apply thresholds", $"Applied {thresholds.Count:N0} threshold definition(s).");

        stage.Restart();
        Report(progress, "Summarize", "Building well and condition summaries...");
        // Column order in the annotated table is the source headers first, then the runner's own
        // columns, then any key the stages added.
        var annotatedCells = new AnalysisTable(
            BuildColumns(sourceColumns, rows),
            rows);
        // Chooses the label column that the summaries group populations by;
        // ResolvePrimaryPopulationColumn sets the precedence.
        var populationColumn = ResolvePrimaryPopulationColumn(settings.PopulationGates, settings.PopulationRulePipelines, gates);
        var summary = _summaryEngine.SummarizePopulationColumn(
            annotatedCells.Rows,
            populationColumn,
            IncludeColumn);
        // Marker-positive counts and warnings are computed by this class rather than the summary
        // engine, and they replace those two properties on the engine's result.
        summary = summary with
        {
            MarkerPositiveCounts = CountMarkerPositiveRows(annotatedCells.Rows, thresholds, IncludeColumn),
            Warnings = BuildRunWarnings(metadataJoinResult.Diagnostics, fieldOfViewSpatialAnalysis?.Result)
        };

        // Both tables read the thresholded rows, so their marker columns depend on the threshold
        // output columns written above.
        var wellSummary = BuildWellSummaryTable(annotatedCells.Rows, thresholds);
        var conditionSummary = BuildConditionSummaryTable(
            annotatedCells.Rows,
            populationColumn,
            thresholds,
            settings.SummaryGroupingColumns);
        AddTiming(timings, stage, "Summarize", $"Built {wellSummary.Rows.Count:N0} well row(s) and {conditionSummary.Rows.Count:N0} condition row(s).");

        // The folder name uses local time, while ExportTimestamp in the effective settings uses
        // UTC.
        var outputFolder = exportOutputs ? CreateOutputFolder(outputRootOverride, settings.Manifest.OutputRoot, settings.Manifest.DatasetName, primaryFeaturePath) : string.Empty;
        // The effective settings record the resolved mapping, gates and thresholds, plus the FOV
        // options actually derived when diagnostics ran, so ExportPreparedAsync can reuse them
        // without resolving anything again.
        var effectiveSettings = settings with
        {
            FeatureColumns = featureColumns,
            Gates = gates,
            Thresholds = thresholds,
            FieldOfViewSpatialSummary = fieldOfViewSpatialAnalysis?.Options ?? settings.FieldOfViewSpatialSummary,
            ExportTimestamp = DateTimeOffset.UtcNow
        };

        // Stays empty when export is off, which lets callers tell a prepared result from an
        // exported one.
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
            AddTiming(timings, stage, "Write exports", $"Wrote {exportedFiles.Count:N0} output file(s).");
            Report(progress, "Complete", "Analysis export complete.");
        }
        else
        {
            Report(progress, "Complete", "Annotated cell data is ready in memory.");
        }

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
            StageTimings = timings
        };
    }

    /// <summary>
    /// Runs every analysis stage with export switched off, so no output folder is created; pass the
    /// result to ExportPreparedAsync to write the files.
    /// </summary>
    public Task<AnalysisRunResult> PrepareAsync(
        AnalysisSettings settings,
        int? maxRows = null,
        CancellationToken cancellationToken = default,
        IProgress<AnalysisProgressUpdate>? progress = null)
    {
        return RunAsync(settings, outputRootOverride: null, maxRows, cancellationToken, progress, exportOutputs: false);
    }

    /// <summary>
    /// Writes a prepared result without rerunning any stage. The feature path and dataset name come
    /// from the prepared effective settings, whose manifest paths were not trimmed or deduplicated,
    /// so the first non-blank path is used as it stands. Each call creates a new timestamped folder
    /// and appends one export timing to the prepared timings. The tables, summary and diagnostics
    /// are returned unchanged.
    /// </summary>
    public async Task<AnalysisRunResult> ExportPreparedAsync(
        AnalysisRunResult prepared,
        string? outputRootOverride = null,
        CancellationToken cancellationToken = default,
        IProgress<AnalysisProgressUpdate>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(prepared);

        // Only the export timestamp is refreshed. The returned record carries these settings, so
        // its timestamp reflects this export rather than the preparation.
        var settings = prepared.EffectiveSettings with
        {
            ExportTimestamp = DateTimeOffset.UtcNow
        };
        var featurePath = settings.Manifest.FeatureFilePaths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path))
            ?? throw new InvalidOperationException("Prepared settings do not contain a feature file path.");
        var outputFolder = CreateOutputFolder(outputRootOverride, settings.Manifest.OutputRoot, settings.Manifest.DatasetName, featurePath);
        var stopwatch = Stopwatch.StartNew();
        Report(progress, "Write exports", $"Writing outputs to {outputFolder}...");
        var exportedFiles = await _exportService.ExportAsync(
            prepared.AnnotatedCells,
            prepared.WellSummary,
            prepared.ConditionSummary,
            prepared.Summary,
            settings,
            outputFolder,
            cancellationToken,
            prepared.MetadataJoinDiagnostics,
            prepared.FieldOfViewSpatialSummary,
            progress).ConfigureAwait(false);
        stopwatch.Stop();
        Report(progress, "Complete", "Analysis export complete.");

        return prepared with
        {
            EffectiveSettings = settings,
            OutputFolder = outputFolder,
            ExportedFiles = exportedFiles,
            StageTimings = prepared.StageTimings.Concat(new[]
            {
                new AnalysisStageTiming("Write exports", stopwatch.Elapsed, $"Wrote {exportedFiles.Count:N0} output file(s).")
            }).ToArray()
        };
    }

    /// <summary>
    /// A null progress sink turns every report into a no-op.
    /// </summary>
    private static void Report(IProgress<AnalysisProgressUpdate>? progress, string stage, string message)
    {
        progress?.Report(new AnalysisProgressUpdate(stage, message));
    }

    /// <summary>
    /// Stops the shared stopwatch before reading it. Each stage calls Restart before starting, so
    /// the elapsed time covers only that stage, including its progress report.
    /// </summary>
    private static void AddTiming(ICollection<AnalysisStageTiming> timings, Stopwatch stopwatch, string stage, string summary)
    {
        stopwatch.Stop();
        timings.Add(new AnalysisStageTiming(stage, stopwatch.Elapsed, summary));
    }

    /// <summary>
    /// Loads files in order with a shared row budget. With maxRows 1000 and a first file returning
    /// 700 rows, the second file is asked for 300; once the budget reaches 0, the remaining files
    /// are skipped. A null maxRows passes null to every load.
    /// </summary>
    private async Task<IReadOnlyList<AnalysisTable>> LoadFeatureTablesAsync(
        IReadOnlyList<string> featurePaths,
        int? maxRows,
        IReadOnlySet<string> requiredColumns,
        CancellationToken cancellationToken)
    {
        var tables = new List<AnalysisTable>();
        int? remainingRows = maxRows;
        foreach (var path in featurePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (remainingRows.HasValue && remainingRows.Value <= 0)
            {
                break;
            }

            var table = await _featureTableLoader.LoadAsync(path, remainingRows, requiredColumns, true, cancellationToken).ConfigureAwait(false);
            tables.Add(table);

            if (remainingRows.HasValue)
            {
                // Math.Max keeps the budget at 0 rather than negative if a loader returns more
                // rows than were asked for.
                remainingRows = Math.Max(0, remainingRows.Value - table.Rows.Count);
            }
        }

        return tables;
    }

    /// <summary>
    /// Collects every column any configured stage may read: both mappings, gate axes, pipeline rule
    /// conditions, population gate source and axes, threshold sources and the FOV option columns.
    /// Gates with blank axes, which later default to the nuclear columns, are still covered because
    /// both mappings' nuclear columns are added. Entries from unset settings are passed on as
    /// collected, and FeatureColumnLoadPolicy builds the final set.
    /// </summary>
    private static IReadOnlySet<string> BuildRequiredFeatureColumns(AnalysisSettings settings, FeatureColumnMapping inferredMapping)
    {
        var columns = new List<string>();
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

        if (settings.FieldOfViewSpatialSummary is { } fovSpatialOptions)
        {
            columns.Add(fovSpatialOptions.PlateColumn);
            columns.Add(fovSpatialOptions.WellColumn);
            columns.Add(fovSpatialOptions.FieldOfViewColumn);
            columns.Add(fovSpatialOptions.CellCountColumn);
            columns.Add(fovSpatialOptions.CenterXColumn);
            columns.Add(fovSpatialOptions.CenterYColumn);
        }

        return FeatureColumnLoadPolicy.BuildRequiredColumnSet(columns);
    }

    /// <summary>
    /// Nullable mapping entries are added as they are. Marker intensity columns contribute their
    /// column values, not their marker-name keys.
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
        foreach (var column in mapping.MarkerIntensityColumns.Values)
        {
            columns.Add(column);
        }
    }

    /// <summary>
    /// Keeps the first spelling seen for each name, ignoring case, so "Well" followed by "WELL"
    /// yields only "Well".
    /// </summary>
    private static IReadOnlyList<string> MergeColumns(IEnumerable<string> columns)
    {
        var merged = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in columns)
        {
            if (seen.Add(column))
            {
                merged.Add(column);
            }
        }

        return merged;
    }

    /// <summary>
    /// Picks each mapping column from the requested or the inferred mapping by checking the names
    /// against the real headers. For WellColumn, a null result falls back to the requested value;
    /// by ChooseColumn's last step that only happens when the requested value is blank. Marker
    /// intensity columns are not checked against headers, and a non-empty requested map replaces
    /// the inferred map entirely.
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
    /// Prefers a requested name present in the headers, ignoring case, then an inferred name
    /// present in them. If neither is present, it returns the requested name when one was given,
    /// else the inferred name. Example: requested "Well" and inferred "WELL_ID", with headers
    /// containing "well_id" but not "Well", gives "WELL_ID". If neither name is present, it gives
    /// "Well".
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

        return string.IsNullOrWhiteSpace(requested) ? inferred : requested;
    }

    private static bool ContainsColumn(IReadOnlyList<string> columns, string column)
    {
        return columns.Any(item => string.Equals(item, column, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Copies each source row and adds the runner's plate, well, row, column and FOV columns. A
    /// single well label is tried first; if it is missing or does not parse, separate row and
    /// column values are tried. If both fail, the well, row and column keys are not written, and
    /// later readers treat them as missing, for example "Unknown" in the well summary. Plate and
    /// FOV keys are written on every row, holding null when the source value is blank or missing.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> NormalizeFeatureRows(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        FeatureColumnMapping mapping)
    {
        var normalizedRows = new List<Dictionary<string, string>>();
        foreach (var source in rows)
        {
            var normalized = RowValues.Copy(source);
            var plate = TryReadTrimmed(source, mapping.PlateColumn);
            normalized[PlateOutputColumn] = plate;

            if (RowValues.TryGetString(source, mapping.WellColumn, out var wellValue) &&
                WellLabelNormalizer.TryParseWell(wellValue, out var parsedWell))
            {
                SetWellColumns(normalized, parsedWell);
            }
            else if (RowValues.TryGetString(source, mapping.RowColumn ?? string.Empty, out var rowValue) &&
                     RowValues.TryGetString(source, mapping.ColumnColumn ?? string.Empty, out var columnValue) &&
                     WellLabelNormalizer.TryParseRowColumn(rowValue, columnValue, out var parsedRowColumn))
            {
                SetWellColumns(normalized, parsedRowColumn);
            }

            normalized[FovOutputColumn] = TryReadTrimmed(source, mapping.FieldColumn);
            normalizedRows.Add(normalized);
        }

        return normalizedRows;
    }

    /// <summary>
    /// Loads and normalizes the plate map, then computes diagnostics and joins the rows using the
    /// same effective mapping; the diagnostics see the rows before the join. Blank metadata row and
    /// column names default to "Row" and "Column". The feature plate key defaults to the runner's
    /// plate column. The requested feature well column is kept only if the first row has it,
    /// ignoring case; otherwise the runner's well column is used.
    /// </summary>
    private async Task<MetadataJoinRunResult> TryJoinMetadataAsync(
        IReadOnlyList<Dictionary<string, string>> rows,
        MetadataMapping mapping,
        string? metadataFilePath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(metadataFilePath) || !File.Exists(metadataFilePath))
        {
            return new MetadataJoinRunResult(rows, null);
        }

        var metadataTable = await _metadataLoader.LoadAsync(metadataFilePath, cancellationToken).ConfigureAwait(false);
        var normalizedMetadata = _metadataNormalizer.NormalizeFlatRows(
            metadataTable.Rows,
            mapping.MetadataWellColumn,
            string.IsNullOrWhiteSpace(mapping.MetadataRowColumn) ? "Row" : mapping.MetadataRowColumn,
            string.IsNullOrWhiteSpace(mapping.MetadataColumnColumn) ? "Column" : mapping.MetadataColumnColumn);
        var effectiveMapping = mapping with
        {
            FeaturePlateColumn = string.IsNullOrWhiteSpace(mapping.FeaturePlateColumn) ? PlateOutputColumn : mapping.FeaturePlateColumn,
            FeatureWellColumn = ContainsColumn(rows.FirstOrDefault()?.Keys.ToArray() ?? Array.Empty<string>(), mapping.FeatureWellColumn)
                ? mapping.FeatureWellColumn
                : WellOutputColumn
        };
        var diagnostics = _metadataJoinDiagnosticsService.Analyze(
            new AnalysisTable(BuildColumnsFromRows(rows), rows),
            metadataTable,
            effectiveMapping);
        var joinedRows = _metadataJoiner.JoinByMapping(rows, normalizedMetadata, effectiveMapping);
        return new MetadataJoinRunResult(joinedRows, diagnostics);
    }

    /// <summary>
    /// Pairs the rows after the join with their diagnostics; Diagnostics is null when no metadata
    /// file was joined.
    /// </summary>
    private sealed record MetadataJoinRunResult(
        IReadOnlyList<Dictionary<string, string>> Rows,
        MetadataJoinDiagnostics? Diagnostics);

    /// <summary>
    /// Adds one column per named manual definition to every row, looked up by the row's normalized
    /// plate and well. A failed lookup writes an empty string, so the column exists on every row.
    /// With no named definitions, the input list is returned as is without copying. The indexes are
    /// built once per run, not once per row.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> ApplyManualMetadataColumns(
        IReadOnlyList<Dictionary<string, string>> rows,
        IReadOnlyList<ManualMetadataColumnDefinition> columns)
    {
        var definedColumns = columns
            .Where(column => !string.IsNullOrWhiteSpace(column.Name))
            .ToArray();
        if (definedColumns.Length == 0)
        {
            return rows;
        }

        var columnIndexes = definedColumns
            .Select(column => new ManualMetadataColumnIndex(column))
            .ToArray();
        var annotated = new List<Dictionary<string, string>>(rows.Count);
        foreach (var source in rows)
        {
            var row = RowValues.MutableCopy(source);
            var plate = TryReadTrimmed(source, PlateOutputColumn);
            var well = TryReadTrimmed(source, WellOutputColumn);

            foreach (var columnIndex in columnIndexes)
            {
                row[columnIndex.Name] = columnIndex.TryResolve(plate, well, out var value)
                    ? value
                    : string.Empty;
            }

            annotated.Add(row);
        }

        return annotated;
    }

    /// <summary>
    /// Two lookups per manual column: plate-specific values keyed by plate and normalized well, and
    /// plate-less values keyed by well alone. Entries with a blank well or value, or a well label
    /// that does not parse, are skipped. A later entry for the same key replaces an earlier one.
    /// </summary>
    private sealed class ManualMetadataColumnIndex
    {
        private readonly Dictionary<string, string> _plateWellValues = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _wellValues = new(StringComparer.OrdinalIgnoreCase);

        public ManualMetadataColumnIndex(ManualMetadataColumnDefinition column)
        {
            Name = column.Name.Trim();
            foreach (var value in column.Values)
            {
                if (string.IsNullOrWhiteSpace(value.Well) || string.IsNullOrWhiteSpace(value.Value))
                {
                    continue;
                }

                var normalizedWell = NormalizeWell(value.Well);
                if (string.IsNullOrWhiteSpace(normalizedWell))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(value.Plate))
                {
                    _wellValues[normalizedWell] = value.Value.Trim();
                }
                else
                {
                    _plateWellValues[BuildPlateWellKey(value.Plate, normalizedWell)] = value.Value.Trim();
                }
            }
        }

        public string Name { get; }

        /// <summary>
        /// A plate-specific value wins over a plate-less one for the same well. For example,
        /// entries (P1, A01 → "drug") and (no plate, A01 → "ctrl") give "drug" for plate P1 and
        /// "ctrl" for any other plate or a blank plate. Both sides pass through NormalizeWell, so
        /// equivalent well spellings meet on the same key.
        /// </summary>
        public bool TryResolve(string? plate, string? well, out string value)
        {
            value = string.Empty;
            var normalizedWell = NormalizeWell(well);
            if (string.IsNullOrWhiteSpace(normalizedWell))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(plate) &&
                _plateWellValues.TryGetValue(BuildPlateWellKey(plate, normalizedWell), out value!))
            {
                return true;
            }

            return _wellValues.TryGetValue(normalizedWell, out value!);
        }

        private static string NormalizeWell(string? well)
        {
            return string.IsNullOrWhiteSpace(well) || !WellLabelNormalizer.TryParseWell(well, out var parsedWell)
                ? string.Empty
                : parsedWell.NormalizedWell;
        }

        /// <summary>
        /// Plate and well are trimmed and upper-cased, so keys match despite differences in case or
        /// surrounding spaces.
        /// </summary>
        private static string BuildPlateWellKey(string plate, string well)
        {
            return $"{plate.Trim().ToUpperInvariant()}::{well.Trim().ToUpperInvariant()}";
        }
    }

    /// <summary>
    /// Each gate is copied with a with-expression before its blank axes are filled, so
    /// settings.Gates is left unchanged even though the axis properties are settable. A blank axis
    /// with no nuclear column mapped becomes an empty string.
    /// </summary>
    private static IReadOnlyList<GateDefinition> ResolveGates(
        IReadOnlyList<GateDefinition> gates,
        FeatureColumnMapping featureColumns)
    {
        return gates.Select(gate =>
        {
            var resolved = gate with { };
            resolved.XColumn = string.IsNullOrWhiteSpace(gate.XColumn) ? featureColumns.NuclearAreaColumn ?? string.Empty : gate.XColumn;
            resolved.YColumn = string.IsNullOrWhiteSpace(gate.YColumn) ? featureColumns.NuclearIntensityColumn ?? string.Empty : gate.YColumn;
            return resolved;
        }).ToArray();
    }

    private static IReadOnlyList<ThresholdDefinition> ResolveThresholds(
        IReadOnlyList<ThresholdDefinition> thresholds,
        FeatureColumnMapping featureColumns)
    {
        return thresholds.Select(threshold => threshold with
        {
            SourceColumn = ResolveThresholdSourceColumn(threshold, featureColumns)
        }).ToArray();
    }

    /// <summary>
    /// An explicit source column wins. Otherwise the marker name is looked up among the mapping's
    /// marker intensity columns. Failing that, a mapping holding exactly one marker column supplies
    /// it, and otherwise the source stays empty. Example: marker "CD3" with the map {"CD8":
    /// "Int_CD8"} resolves to "Int_CD8"; if the map had a second entry, it would resolve to empty.
    /// </summary>
    private static string ResolveThresholdSourceColumn(ThresholdDefinition threshold, FeatureColumnMapping featureColumns)
    {
        if (!string.IsNullOrWhiteSpace(threshold.SourceColumn))
        {
            return threshold.SourceColumn;
        }

        if (featureColumns.MarkerIntensityColumns.TryGetValue(threshold.MarkerName, out var mappedColumn))
        {
            return mappedColumn;
        }

        return featureColumns.MarkerIntensityColumns.Count == 1
            ? featureColumns.MarkerIntensityColumns.Values.Single()
            : string.Empty;
    }

    /// <summary>
    /// Used only when no rectangular gate exists; each row is copied rather than edited in place.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> MarkAllRowsIncluded(IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        var included = new List<Dictionary<string, string>>();
        foreach (var source in rows)
        {
            var row = RowValues.MutableCopy(source);
            row[DefaultPopulationColumn] = "Ungated";
            row[IncludeColumn] = "true";
            included.Add(row);
        }

        return included;
    }

    /// <summary>
    /// Sets the include flag on copies of every row and leaves population labels as they are.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> MarkRowsIncluded(IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        var included = new List<Dictionary<string, string>>();
        foreach (var source in rows)
        {
            var row = RowValues.MutableCopy(source);
            row[IncludeColumn] = "true";
            included.Add(row);
        }

        return included;
    }

    /// <summary>
    /// Works on one copy of every row, so earlier row lists stay unchanged. For each rule it counts
    /// cells per plate, well and FOV key, counting only included rows when useIncludedRowsOnly is
    /// set. It then writes count, label and version columns on every row, excluded rows too. A
    /// later rule whose sanitized name matches an earlier one overwrites that rule's columns.
    /// </summary>
    private IReadOnlyList<Dictionary<string, string>> ApplyDensityQc(
        IReadOnlyList<Dictionary<string, string>> rows,
        IReadOnlyList<DensityQcRule> rules,
        bool useIncludedRowsOnly)
    {
        var annotatedRows = rows.Select(RowValues.MutableCopy).ToArray();
        foreach (var rule in rules)
        {
            var countsByField = annotatedRows
                .Where(row => !useIncludedRowsOnly || IsIncluded(row, IncludeColumn))
                .GroupBy(BuildDensityKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

            foreach (var row in annotatedRows)
            {
                var key = BuildDensityKey(row);
                // Rows whose key has no counted rows, such as a FOV where every row is excluded
                // while only included rows are counted, get a count of 0.
                countsByField.TryGetValue(key, out var cellCount);
                var label = _densityQcEngine.CategorizeCellCount(cellCount, rule);
                // Example: a rule named "Low density" writes Density_Low_density_CellCount,
                // Density_Low_density_Label and Density_Low_density_Version, while an empty name
                // becomes Density_Density_….
                var prefix = "Density_" + SanitizeColumnPart(rule.Name);
                row[prefix + "_CellCount"] = cellCount.ToString(CultureInfo.InvariantCulture);
                row[prefix + "_Label"] = label;
                row[prefix + "_Version"] = rule.Version;
            }
        }

        return annotatedRows;
    }

    /// <summary>
    /// Missing parts get fixed placeholders: an empty plate, an "Unknown" well and an "All" FOV.
    /// Rows without a FOV are therefore counted together per well. Keys compare ignoring case.
    /// </summary>
    private static string BuildDensityKey(IReadOnlyDictionary<string, string> row)
    {
        var plate = TryReadTrimmed(row, PlateOutputColumn) ?? string.Empty;
        var well = TryReadTrimmed(row, WellOutputColumn) ?? "Unknown";
        var fov = TryReadTrimmed(row, FovOutputColumn) ?? "All";
        return $"{plate}::{well}::{fov}";
    }

    /// <summary>
    /// Returns null, meaning no FOV diagnostics, when there are no rows or no FOV column holds at
    /// least one non-blank value. Each option column is taken from the requested options if that
    /// column exists in the rows, else from a list of fallback names. If either center column is
    /// missing, both X and Y are dropped together. The density rule comes from the first density QC
    /// rule, then the requested options, then a default rule.
    /// </summary>
    private FieldOfViewSpatialRunResult? BuildFieldOfViewSpatialAnalysis(
        IReadOnlyList<Dictionary<string, string>> rows,
        FeatureColumnMapping featureColumns,
        AnalysisSettings settings)
    {
        if (rows.Count == 0)
        {
            return null;
        }

        var availableColumns = BuildColumnsFromRows(rows);
        var requestedOptions = settings.FieldOfViewSpatialSummary;
        var fieldOfViewColumn = ResolveExistingColumn(
            availableColumns,
            requestedOptions?.FieldOfViewColumn,
            FovOutputColumn,
            featureColumns.FieldColumn,
            "FOV");
        if (string.IsNullOrWhiteSpace(fieldOfViewColumn) || !RowsHaveAnyValue(rows, fieldOfViewColumn))
        {
            return null;
        }

        var xColumn = ResolveExistingColumn(availableColumns, requestedOptions?.CenterXColumn, FindCenterOfGravityColumn(availableColumns, "X"));
        var yColumn = ResolveExistingColumn(availableColumns, requestedOptions?.CenterYColumn, FindCenterOfGravityColumn(availableColumns, "Y"));
        if (string.IsNullOrWhiteSpace(xColumn) || string.IsNullOrWhiteSpace(yColumn))
        {
            xColumn = null;
            yColumn = null;
        }

        var densityRule = settings.DensityQcRules.FirstOrDefault()
            ?? requestedOptions?.DensityRule
            ?? new DensityQcRule();
        // When no grid layout is requested, a default layout is supplied only if both center
        // columns were found; without coordinates, no layout is set.
        var options = new FieldOfViewSpatialSummaryOptions
        {
            PlateColumn = ResolveExistingColumn(availableColumns, requestedOptions?.PlateColumn, PlateOutputColumn, featureColumns.PlateColumn),
            WellColumn = ResolveExistingColumn(availableColumns, requestedOptions?.WellColumn, WellOutputColumn, featureColumns.WellColumn, "Well") ?? WellOutputColumn,
            FieldOfViewColumn = fieldOfViewColumn,
            CellCountColumn = ResolveExistingColumn(availableColumns, requestedOptions?.CellCountColumn, "CELLSPERFIELD", "CellsPerField", "Cells Per Field"),
            CenterXColumn = xColumn,
            CenterYColumn = yColumn,
            NormalizeWellLabels = requestedOptions?.NormalizeWellLabels ?? true,
            DensityRule = densityRule,
            GridLayout = requestedOptions?.GridLayout ?? (xColumn is not null && yColumn is not null
                ? new FieldOfViewGridLayout
                {
                    Columns = 4,
                    FieldWidth = 2048,
                    FieldHeight = 2048,
                    FirstFieldIndex = 1
                }
                : null)
        };
        // With UseGatedAreaOnly, only included rows are summarized; otherwise all rows are,
        // excluded ones too.
        var analysisRows = settings.UseGatedAreaOnly
            ? rows.Where(row => IsIncluded(row, IncludeColumn)).ToArray()
            : rows;
        var result = _fieldOfViewSpatialSummarizer.Summarize(analysisRows, options);
        return new FieldOfViewSpatialRunResult(options, result);
    }

    private sealed record FieldOfViewSpatialRunResult(
        FieldOfViewSpatialSummaryOptions Options,
        FieldOfViewSpatialSummaryResult Result);

    /// <summary>
    /// Precedence is the last population gate with a non-blank assignment column, then the output
    /// column of the last category across all pipelines, then the first rectangular gate's output
    /// column, and finally Population_NuclearGate. Example: rectangular gates with no population
    /// gates or pipelines give gates[0].OutputColumn. If the last pipeline category yields a blank
    /// output column, earlier categories are not consulted.
    /// </summary>
    private static string ResolvePrimaryPopulationColumn(
        IReadOnlyList<PopulationGateDefinition> populationGates,
        IReadOnlyList<PopulationRulePipelineDefinition> pipelines,
        IReadOnlyList<GateDefinition> gates)
    {
        var postGate = populationGates.LastOrDefault(gate => !string.IsNullOrWhiteSpace(gate.AssignmentColumn))?.AssignmentColumn;
        if (!string.IsNullOrWhiteSpace(postGate))
        {
            return postGate;
        }

        var pipelineGate = pipelines.SelectMany(pipeline => pipeline.Categories).LastOrDefault()?.GetOutputColumn();
        return string.IsNullOrWhiteSpace(pipelineGate)
            ? gates.Count > 0 ? gates[0].OutputColumn : DefaultPopulationColumn
            : pipelineGate;
    }

    /// <summary>
    /// Turns join and FOV diagnostics into readable warning lines. Plate handling messages are
    /// capped at the first five. Each FOV warning sums the row counts of all diagnostics whose
    /// reason matches, ignoring case.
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

            if (metadataJoinDiagnostics.InvalidFeatureJoinRows.Count > 0 || metadataJoinDiagnostics.InvalidMetadataJoinRows.Count > 0)
            {
                warnings.Add("Some feature or metadata rows had missing/invalid well join values.");
            }

            foreach (var diagnostic in metadataJoinDiagnostics.PlateHandlingDiagnostics.Take(5))
            {
                warnings.Add(diagnostic.Message);
            }
        }

        if (fieldOfViewSpatialSummary is not null)
        {
            var missingCoordinates = fieldOfViewSpatialSummary.MissingCoordinateDiagnostics
                .Where(diagnostic => string.Equals(diagnostic.Reason, "MissingOrInvalidCoordinate", StringComparison.OrdinalIgnoreCase))
                .Sum(diagnostic => diagnostic.RowCount);
            if (missingCoordinates > 0)
            {
                warnings.Add($"{missingCoordinates:N0} row(s) were missing valid FOV center coordinates.");
            }

            var outsideGrid = fieldOfViewSpatialSummary.MissingCoordinateDiagnostics
                .Where(diagnostic => string.Equals(diagnostic.Reason, "FieldOutsideGridLayout", StringComparison.OrdinalIgnoreCase))
                .Sum(diagnostic => diagnostic.RowCount);
            if (outsideGrid > 0)
            {
                warnings.Add($"{outsideGrid:N0} row(s) used FOV indexes outside the configured grid layout.");
            }
        }

        return warnings;
    }

    /// <summary>
    /// Counts included rows whose threshold output column holds a positive call. Two thresholds
    /// with the same marker name, ignoring case, make the ToDictionary call throw, as they do in
    /// both accumulators.
    /// </summary>
    private static IReadOnlyDictionary<string, long> CountMarkerPositiveRows(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IReadOnlyList<ThresholdDefinition> thresholds,
        string includeColumn)
    {
        var counts = thresholds.ToDictionary(threshold => threshold.MarkerName, _ => 0L, StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (!IsIncluded(row, includeColumn))
            {
                continue;
            }

            foreach (var threshold in thresholds)
            {
                if (RowValues.TryGetString(row, threshold.GetOutputColumn(), out var value) && IsPositiveMarkerCall(value))
                {
                    counts[threshold.MarkerName]++;
                }
            }
        }

        return counts;
    }

    /// <summary>
    /// Groups rows by normalized plate and well, in plain text order of the "plate::well" key
    /// ignoring case. Rows without a parsed well fall into one "Unknown" well per plate. The column
    /// list gives fixed counts first and then two columns per threshold, matching the keys ToRow
    /// writes.
    /// </summary>
    private static AnalysisTable BuildWellSummaryTable(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        IReadOnlyList<ThresholdDefinition> thresholds)
    {
        var summaries = new SortedDictionary<string, WellAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var plate = TryReadTrimmed(row, PlateOutputColumn) ?? string.Empty;
            var well = TryReadTrimmed(row, WellOutputColumn) ?? "Unknown";
            var key = $"{plate}::{well}";
            if (!summaries.TryGetValue(key, out var accumulator))
            {
                accumulator = new WellAccumulator(plate, well, thresholds);
                summaries[key] = accumulator;
            }

            accumulator.Add(row, thresholds);
        }

        var columns = new List<string>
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

        var outputRows = summaries.Values.Select(accumulator => accumulator.ToRow(thresholds)).ToArray();
        return new AnalysisTable(columns, outputRows);
    }

    /// <summary>
    /// Grouping columns are the requested ones that are non-blank, distinct ignoring case and
    /// present in at least one row; with none, all rows form one group named "All". Population
    /// labels are collected from every row before accumulation, so each group gets the same
    /// population columns, zeros included. Example: grouping by Treatment with some rows set to
    /// "DMSO" and others lacking the column gives the groups "DMSO" and "Unassigned".
    /// </summary>
    private static AnalysisTable BuildConditionSummaryTable(
        IEnumerable<IReadOnlyDictionary<string, string>> rows,
        string populationColumn,
        IReadOnlyList<ThresholdDefinition> thresholds,
        IReadOnlyList<string> requestedGroupingColumns)
    {
        var rowArray = rows.ToArray();
        var groupingColumns = requestedGroupingColumns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(column => rowArray.Any(row => RowValues.TryGetString(row, column, out _)))
            .ToArray();

        // A missing population value becomes "Unknown", so that label becomes a column whenever
        // any row lacks a population.
        var populationLabels = rowArray
            .Select(row => TryReadTrimmed(row, populationColumn) ?? "Unknown")
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(label => label, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var summaries = new SortedDictionary<string, ConditionAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rowArray)
        {
            var groupingValues = groupingColumns.Length == 0
                ? ["All"]
                : groupingColumns.Select(column => TryReadTrimmed(row, column) ?? "Unassigned").ToArray();
            // Values are joined with "||" to form the group key. Keys compare ignoring case, so
            // "DMSO" and "dmso" share one group, shown with the first spelling seen.
            var key = string.Join("||", groupingValues);
            if (!summaries.TryGetValue(key, out var accumulator))
            {
                accumulator = new ConditionAccumulator(groupingValues, thresholds, populationLabels);
                summaries[key] = accumulator;
            }

            accumulator.Add(row, populationColumn, thresholds);
        }

        var columns = new List<string>();
        if (groupingColumns.Length == 0)
        {
            columns.Add("Group");
        }
        else
        {
            columns.AddRange(groupingColumns);
        }

        columns.Add("TotalCells");
        columns.Add("IncludedCells");
        columns.Add("ExcludedCells");
        columns.Add("IncludedFraction");
        foreach (var label in populationLabels)
        {
            columns.Add("Population_" + SanitizeColumnPart(label) + "_Cells");
            columns.Add("Population_" + SanitizeColumnPart(label) + "_Fraction");
        }

        foreach (var threshold in thresholds)
        {
            columns.Add(threshold.MarkerName + "_PositiveCells");
            columns.Add(threshold.MarkerName + "_PositiveFractionIncluded");
        }

        var outputRows = summaries.Values
            .Select(accumulator => accumulator.ToRow(groupingColumns, thresholds, populationLabels))
            .ToArray();
        return new AnalysisTable(columns, outputRows);
    }

    /// <summary>
    /// Running counts for one plate and well. Every row adds to TotalCells, but only included rows
    /// add to IncludedCells and the positive counts, so positive fractions are over included cells.
    /// Example: 10 rows, 8 of them included and 2 positive for a marker, give IncludedFraction 0.8
    /// and PositiveFractionIncluded 0.25.
    /// </summary>
    private sealed class WellAccumulator
    {
        private readonly Dictionary<string, long> _positiveCounts;

        public WellAccumulator(string plate, string well, IReadOnlyList<ThresholdDefinition> thresholds)
        {
            Plate = plate;
            Well = well;
            _positiveCounts = thresholds.ToDictionary(threshold => threshold.MarkerName, _ => 0L, StringComparer.OrdinalIgnoreCase);
        }

        public string Plate { get; }

        public string Well { get; }

        public long TotalCells { get; private set; }

        public long IncludedCells { get; private set; }

        public void Add(IReadOnlyDictionary<string, string> row, IReadOnlyList<ThresholdDefinition> thresholds)
        {
            TotalCells++;
            if (!IsIncluded(row, IncludeColumn))
            {
                return;
            }

            IncludedCells++;
            foreach (var threshold in thresholds)
            {
                if (RowValues.TryGetString(row, threshold.GetOutputColumn(), out var value) && IsPositiveMarkerCall(value))
                {
                    _positiveCounts[threshold.MarkerName]++;
                }
            }
        }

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
                var count = _positiveCounts.TryGetValue(threshold.MarkerName, out var value) ? value : 0L;
                row[threshold.MarkerName + "_PositiveCells"] = count.ToString(CultureInfo.InvariantCulture);
                row[threshold.MarkerName + "_PositiveFractionIncluded"] = FormatFraction(count, IncludedCells);
            }

            return row;
        }

        /// <summary>
        /// Returns "0" for a zero denominator. Otherwise it gives at most six decimals with
        /// trailing zeros dropped, in invariant culture, so 1/3 becomes "0.333333" and 1/2 becomes
        /// "0.5".
        /// </summary>
        private static string FormatFraction(long numerator, long denominator)
        {
            return denominator == 0
                ? "0"
                : (numerator / (double)denominator).ToString("0.######", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Like WellAccumulator, but it also counts population labels over all rows, included or not.
    /// Population fractions therefore divide by TotalCells, while marker fractions divide by
    /// IncludedCells.
    /// </summary>
    private sealed class ConditionAccumulator
    {
        private readonly IReadOnlyList<string> _groupingValues;
        private readonly Dictionary<string, long> _populationCounts;
        private readonly Dictionary<string, long> _positiveCounts;

        public ConditionAccumulator(IReadOnlyList<string> groupingValues, IReadOnlyList<ThresholdDefinition> thresholds, IReadOnlyList<string> populationLabels)
        {
            _groupingValues = groupingValues;
            _populationCounts = populationLabels.ToDictionary(label => label, _ => 0L, StringComparer.OrdinalIgnoreCase);
            _positiveCounts = thresholds.ToDictionary(threshold => threshold.MarkerName, _ => 0L, StringComparer.OrdinalIgnoreCase);
        }

        public long TotalCells { get; private set; }

        public long IncludedCells { get; private set; }

        public void Add(IReadOnlyDictionary<string, string> row, string populationColumn, IReadOnlyList<ThresholdDefinition> thresholds)
        {
            TotalCells++;
            var population = TryReadTrimmed(row, populationColumn) ?? "Unknown";
            _populationCounts[population] = _populationCounts.TryGetValue(population, out var count)
                ? count + 1
                : 1;

            if (!IsIncluded(row, IncludeColumn))
            {
                return;
            }

            IncludedCells++;
            foreach (var threshold in thresholds)
            {
                if (RowValues.TryGetString(row, threshold.GetOutputColumn(), out var value) && IsPositiveMarkerCall(value))
                {
                    _positiveCounts[threshold.MarkerName]++;
                }
            }
        }

        public IReadOnlyDictionary<string, string> ToRow(
            IReadOnlyList<string> groupingColumns,
            IReadOnlyList<ThresholdDefinition> thresholds,
            IReadOnlyList<string> populationLabels)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Grouping values are stored in the same order as groupingColumns; if the value list
            // is shorter, the remaining columns are filled with "Unassigned".
            if (groupingColumns.Count == 0)
            {
                row["Group"] = _groupingValues.FirstOrDefault() ?? "All";
            }
            else
            {
                for (var index = 0; index < groupingColumns.Count; index++)
                {
                    row[groupingColumns[index]] = index < _groupingValues.Count ? _groupingValues[index] : "Unassigned";
                }
            }

            row["TotalCells"] = TotalCells.ToString(CultureInfo.InvariantCulture);
            row["IncludedCells"] = IncludedCells.ToString(CultureInfo.InvariantCulture);
            row["ExcludedCells"] = (TotalCells - IncludedCells).ToString(CultureInfo.InvariantCulture);
            row["IncludedFraction"] = FormatFraction(IncludedCells, TotalCells);

            foreach (var label in populationLabels)
            {
                var populationCount = _populationCounts.TryGetValue(label, out var count) ? count : 0L;
                row["Population_" + SanitizeColumnPart(label) + "_Cells"] = populationCount.ToString(CultureInfo.InvariantCulture);
                row["Population_" + SanitizeColumnPart(label) + "_Fraction"] = FormatFraction(populationCount, TotalCells);
            }

            foreach (var threshold in thresholds)
            {
                var count = _positiveCounts.TryGetValue(threshold.MarkerName, out var value) ? value : 0L;
                row[threshold.MarkerName + "_PositiveCells"] = count.ToString(CultureInfo.InvariantCulture);
                row[threshold.MarkerName + "_PositiveFractionIncluded"] = FormatFraction(count, IncludedCells);
            }

            return row;
        }

        private static string FormatFraction(long numerator, long denominator)
        {
            return denominator == 0
                ? "0"
                : (numerator / (double)denominator).ToString("0.######", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Source headers are listed first whether or not any row still has them. The runner and stage
    /// columns listed below are added only when at least one row has that key. Any remaining row
    /// keys follow in the order they are first seen.
    /// </summary>
    private static IReadOnlyList<string> BuildColumns(
        IReadOnlyList<string> sourceColumns,
        IReadOnlyList<Dictionary<string, string>> rows)
    {
        var columns = new List<string>(sourceColumns);
        var seen = new HashSet<string>(sourceColumns, StringComparer.OrdinalIgnoreCase);
        foreach (var column in new[]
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
            AddColumn(columns, seen, rows, column);
        }

        foreach (var row in rows)
        {
            foreach (var key in row.Keys)
            {
                if (seen.Add(key))
                {
                    columns.Add(key);
                }
            }
        }

        return columns;
    }

    /// <summary>
    /// Union of row keys ignoring case, keeping the first spelling and first-seen order; every row
    /// is scanned.
    /// </summary>
    private static IReadOnlyList<string> BuildColumnsFromRows(IReadOnlyList<Dictionary<string, string>> rows)
    {
        var columns = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            foreach (var column in row.Keys)
            {
                if (seen.Add(column))
                {
                    columns.Add(column);
                }
            }
        }

        return columns;
    }

    /// <summary>
    /// Presence is tested before the seen set is updated, so a column absent from all rows is
    /// neither listed nor marked as seen.
    /// </summary>
    private static void AddColumn(
        ICollection<string> columns,
        ISet<string> seen,
        IReadOnlyList<Dictionary<string, string>> rows,
        string column)
    {
        if (rows.Any(row => row.ContainsKey(column)) && seen.Add(column))
        {
            columns.Add(column);
        }
    }

    /// <summary>
    /// Tries the candidates in order, preferring an exact-case match over a case-insensitive one,
    /// and returns the header's own spelling. A later candidate is tried only when the earlier one
    /// matches in neither form. Example: candidates ("FOV", "Field") with headers ["fov", "Field"]
    /// return "fov".
    /// </summary>
    private static string? ResolveExistingColumn(IReadOnlyList<string> columns, params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var exact = columns.FirstOrDefault(column => string.Equals(column, candidate, StringComparison.Ordinal));
            if (!string.IsNullOrWhiteSpace(exact))
            {
                return exact;
            }

            var fuzzy = columns.FirstOrDefault(column => string.Equals(column, candidate, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(fuzzy))
            {
                return fuzzy;
            }
        }

        return null;
    }

    /// <summary>
    /// True when at least one row has a non-blank value in the column.
    /// </summary>
    private static bool RowsHaveAnyValue(IReadOnlyList<Dictionary<string, string>> rows, string column)
    {
        return rows.Any(row => TryReadTrimmed(row, column) is not null);
    }

    /// <summary>
    /// Tries three fixed header spellings first. Failing those, it takes the first header
    /// containing both CENTER and GRAVITY with the axis letter as a separate token. Example:
    /// "Nuclei_Center_Of_Gravity_X" matches axis X, but "CenterOfGravityX" does not, because the X
    /// is not split off as its own token.
    /// </summary>
    private static string? FindCenterOfGravityColumn(IReadOnlyList<string> columns, string axis)
    {
        var explicitCandidates = new[]
        {
            "NUCLEI CENTER OF GRAVITY " + axis + " WVH",
            "NUCLEI CENTER OF GRAVITY " + axis,
            "CENTER OF GRAVITY " + axis
        };
        var explicitMatch = ResolveExistingColumn(columns, explicitCandidates);
        if (!string.IsNullOrWhiteSpace(explicitMatch))
        {
            return explicitMatch;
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
    /// Matching whole tokens keeps an axis letter inside a word, such as the X in "MAX", from
    /// counting.
    /// </summary>
    private static bool ContainsColumnToken(string value, string token)
    {
        return value
            .Split(new[] { ' ', '_', '-', '/', '\\', '.', ':', ';', '(', ')', '[', ']' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The root is the override, then the manifest root, then an outputs folder under the current
    /// directory, whichever is first non-blank, trimmed. The folder name ends in a local time stamp
    /// to the second. CreateDirectory does not fail when the folder already exists.
    /// </summary>
    private static string CreateOutputFolder(
        string? outputRootOverride,
        string? settingsOutputRoot,
        string datasetName,
        string featurePath)
    {
        var outputRoot = TalbeviaOutputPath.NormalizeOutputRoot(FirstNonBlank(outputRootOverride, settingsOutputRoot, Path.Combine(Environment.CurrentDirectory, "outputs")));
        // The dataset name falls back to the primary file's name without extension, then to
        // "talbevia-analysis".
        var safeDataset = SanitizePathPart(FirstNonBlank(datasetName, Path.GetFileNameWithoutExtension(featurePath), "talbevia-analysis"));
        var outputFolder = Path.Combine(outputRoot, $"{safeDataset}_{DateTimeOffset.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(outputFolder);
        return outputFolder;
    }

    /// <summary>
    /// Both parsing routes in NormalizeFeatureRows call this, so they produce the same three
    /// columns, with the column number written in invariant digits.
    /// </summary>
    private static void SetWellColumns(Dictionary<string, string> row, WellAddress address)
    {
        row[WellOutputColumn] = address.NormalizedWell;
        row[RowOutputColumn] = address.Row;
        row[ColumnOutputColumn] = address.Column.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null for a blank column name, a missing key or a blank value, and the trimmed value
    /// otherwise; callers substitute their own defaults for null.
    /// </summary>
    private static string? TryReadTrimmed(IReadOnlyDictionary<string, string> row, string column)
    {
        return !string.IsNullOrWhiteSpace(column) &&
               RowValues.TryGetString(row, column, out var value) &&
               !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
    }

    private static bool IsIncluded(IReadOnlyDictionary<string, string> row, string includeColumn)
    {
        return RowValues.TryGetString(row, includeColumn, out var value) &&
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only "1", "true" or "yes", trimmed and in any case, count as positive; any other text, such
    /// as "positive" or "0", counts as negative.
    /// </summary>
    private static bool IsPositiveMarkerCall(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        return string.Equals(trimmed, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when every value is blank.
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
    /// Replaces each character that is invalid in file names on the current platform with an
    /// underscore; a blank result falls back to "talbevia-analysis".
    /// </summary>
    private static string SanitizePathPart(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sanitized = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "talbevia-analysis" : sanitized;
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with an underscore, so "CD4+ T"
    /// becomes "CD4__T". Only an empty input gives "Density", because whitespace becomes
    /// underscores first.
    /// </summary>
    private static string SanitizeColumnPart(string value)
    {
        var sanitized = new string(value.Select(character => char.IsLetterOrDigit(character) ? character : '_').ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "Density" : sanitized;
    }
}
