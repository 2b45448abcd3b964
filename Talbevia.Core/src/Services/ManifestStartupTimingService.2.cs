/*
 * Times each step of opening an analysis manifest, using the same loaders a launch would use, and
 * records a named stage with its elapsed time and a short summary. TimeAsync runs the stages in a
 * fixed order: manifest parse, feature table discovery, a cumulative UI estimate, preview load and
 * profile, metadata load, and then counting passes for the scatter, plate grid, QA, density and
 * threshold previews. Later stages depend on locals that earlier closures assign:
 * featureTablePath, memory, scanLayoutMetadata and profile. Each TimeStageAsync call appends its
 * stage only after its step completes, so a step that throws adds no stage and the exception
 * leaves TimeAsync.
 */
using Talbevia.Core.Models;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Talbevia.Core.Services;

public sealed class ManifestStartupTimingService
{
    /// <summary>
    /// Each service instance creates its own loaders; the static helpers below do not touch them.
    /// </summary>
    private readonly FiveAnalysisManifestService _manifestService = new();
    private readonly FeatureTableLoader _featureTableLoader = new();
    private readonly DensityPreviewTableLoader _densityPreviewTableLoader = new();
    private readonly MetadataLoader _metadataLoader = new();
    private readonly ScanLayoutMetadataService _scanLayoutMetadataService = new();

    /// <summary>
    /// Returns the full manifest path, the chosen feature table, any remembered metadata path, the
    /// options echoed back, the total time and the stages in run order. The token reaches only the
    /// delimiter, preview, metadata and density loaders, so the counting stages run without
    /// checking it.
    /// </summary>
    public async Task<ManifestStartupTimingResult> TimeAsync(
        string manifestPath,
        ManifestStartupTimingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        // With no options, the preview is limited to 5000 rows.
        options ??= new ManifestStartupTimingOptions(5000, CountAllFeatureRows: false);
        var stages = new List<ManifestStartupTimingStage>();
        var total = Stopwatch.StartNew();
        // The parse runs synchronously inside Task.FromResult, so its whole cost falls inside the
        // stage stopwatch. The summary uses DatasetName, then AnalysisId, then the manifest file
        // name.
        var manifest = await TimeStageAsync(
            stages,
            "manifest parse",
            () => Task.FromResult(_manifestService.LoadForLaunch(manifestPath)),
            loaded => loaded.DatasetName ?? loaded.AnalysisId ?? Path.GetFileName(manifestPath) ?? string.Empty)
            .ConfigureAwait(false);

        string? featureTablePath = null;
        PlateMapMemorySnapshot? memory = null;
        ScanLayoutMetadataResult? scanLayoutMetadata = null;
        // The closure assigns the outer locals rather than returning them, so every later stage
        // reads the discovered path and metadata sources from these captured variables.
        await TimeStageAsync(stages, "feature table discovery", () =>
        {
            // OrderByDescending on a bool puts true first and keeps manifest order within each
            // group. For example, with paths a (missing), b (exists) and c (exists), the order
            // becomes b, c, a and b is chosen. If no path exists, the first non-blank one is still
            // used.
            featureTablePath = manifest.SelectedAnalyses
                .SelectMany(item => item.FeatureTablePaths)
                .OrderByDescending(File.Exists)
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
            if (string.IsNullOrWhiteSpace(featureTablePath))
            {
                throw new InvalidOperationException("Manifest does not reference a feature table.");
            }

            // The root may be an empty string when neither layout rule matches; LoadPlateMapMemory
            // resolves it again on its own.
            var plateRoot = ResolvePlateRootPath(manifestPath, featureTablePath);
            scanLayoutMetadata = _scanLayoutMetadataService.TryResolve(plateRoot);
            // Scan-layout metadata takes precedence over remembered plate-map memory. When it is
            // found, its join columns are copied into the same snapshot shape, so the well lookups
            // further down work the same way for either source.
            memory = scanLayoutMetadata is null
                ? LoadPlateMapMemory(manifestPath, featureTablePath)
                : new PlateMapMemorySnapshot(
                    scanLayoutMetadata.SourcePath,
                    scanLayoutMetadata.MetadataFilePath,
                    new PlateMapMemoryColumnsSnapshot(
                        scanLayoutMetadata.MetadataMapping.MetadataPlateColumn,
                        scanLayoutMetadata.MetadataMapping.MetadataWellColumn,
                        scanLayoutMetadata.MetadataMapping.MetadataRowColumn,
                        scanLayoutMetadata.MetadataMapping.MetadataColumnColumn));
            return Task.CompletedTask;
        },
        () => $"{Path.GetFileName(featureTablePath)}; {(scanLayoutMetadata is not null ? $"scan layout metadata found ({scanLayoutMetadata.SourceKind})" : memory is null ? "no plate-map memory" : "plate-map memory found")}")
            .ConfigureAwait(false);

        // This stage has no stopwatch of its own. It records the total time elapsed so far, which
        // is parse plus discovery, as the point when the manifest context is ready.
        stages.Add(new ManifestStartupTimingStage(
            "first responsive UI estimate",
            total.Elapsed,
            "Manifest context is available; heavy previews should continue in the background."));

        FeatureTableProfile? profile = null;
        // profile is assigned inside the closure so the summary lambda can report its well count.
        // Delimiter detection and the row-limited load both count toward this stage.
        var sampleTable = await TimeStageAsync(
            stages,
            "feature preview load/profile",
            async () =>
            {
                var delimiter = await FeatureTableLoader.DetectDelimiterAsync(featureTablePath!, cancellationToken)
                    .ConfigureAwait(false);
                var table = await _featureTableLoader.LoadAsync(featureTablePath!, options.PreviewRows, cancellationToken)
                    .ConfigureAwait(false);
                profile = FeatureTableProfiler.ProfileLoadedTable(featureTablePath!, table, delimiter, options.PreviewRows);
                return table;
            },
            table => $"{table.Rows.Count:N0} rows x {table.Columns.Count:N0} columns; {profile?.NormalizedWells.Count ?? 0:N0} wells")
            .ConfigureAwait(false);

        // Every later stage dereferences profile, so a missing profile stops the run here.
        if (profile is null)
        {
            throw new InvalidOperationException("Feature table preview did not produce a profile.");
        }

        AnalysisTable? metadataTable = null;
        // The scan-layout table was already loaded during discovery. Its cost therefore sits in
        // the discovery stage, and the zero duration is recorded here only to keep the stage list
        // complete.
        if (scanLayoutMetadata is not null)
        {
            metadataTable = scanLayoutMetadata.MetadataTable;
            stages.Add(new ManifestStartupTimingStage(
                "metadata/plate-map load",
                TimeSpan.Zero,
                $"{Path.GetFileName(scanLayoutMetadata.SourcePath)}; {metadataTable.Rows.Count:N0} resolved scan-layout rows x {metadataTable.Columns.Count:N0} columns"));
        }
        else if (!string.IsNullOrWhiteSpace(memory?.MetadataFilePath) && File.Exists(memory.MetadataFilePath))
        {
            metadataTable = await TimeStageAsync(
                stages,
                "metadata/plate-map load",
                () => _metadataLoader.LoadAsync(memory.MetadataFilePath!, cancellationToken),
                table => $"{Path.GetFileName(memory.MetadataFilePath!)}; {table.Rows.Count:N0} rows x {table.Columns.Count:N0} columns")
                .ConfigureAwait(false);
        }
        else
        {
            // A null memory and a memory without a path both produce the first message. Only a
            // remembered path whose file is missing produces the second.
            stages.Add(new ManifestStartupTimingStage(
                "metadata/plate-map load",
                TimeSpan.Zero,
                string.IsNullOrWhiteSpace(memory?.MetadataFilePath)
                    ? "Skipped; no remembered metadata path."
                    : $"Skipped; remembered metadata path not found: {memory.MetadataFilePath}"));
        }

        // This stage and the counting stages after it work on sampleTable, so their counts are
        // bounded by PreviewRows and do not cover the whole feature table.
        await TimeStageAsync(stages, "preview scatter setup", () => Task.FromResult(CountScatterPoints(sampleTable, profile.InferredMapping)), count => $"{count:N0} plottable points")
            .ConfigureAwait(false);
        // Counts the union of profile wells and metadata wells. For example, {A01, A02} and {A02,
        // B01} give 3.
        await TimeStageAsync(stages, "plate grid build", () => Task.FromResult(CountPlateGridWells(profile, metadataTable, memory)), count => $"{count:N0} grid wells")
            .ConfigureAwait(false);
        if (metadataTable is not null)
        {
            await TimeStageAsync(
                stages,
                "metadata QA diagnostics",
                () => Task.FromResult(BuildMetadataDiagnostics(
                    sampleTable,
                    metadataTable,
                    profile.InferredMapping,
                    memory?.Columns)),
                diagnostics =>
                {
                    // The guard avoids dividing by zero when no feature row has a join key. For
                    // example, 450 matched of 500 keyed rows gives 0.9, which is shown as a
                    // percentage with one decimal place.
                    var matchRate = diagnostics.FeatureRowsWithJoinKey == 0
                        ? 0d
                        : (double)diagnostics.MatchedFeatureRowCount / diagnostics.FeatureRowsWithJoinKey;
                    return $"{diagnostics.MatchedFeatureRowCount:N0} / {diagnostics.FeatureRowsWithJoinKey:N0} feature rows matched ({matchRate:P1}); {diagnostics.ControlledVocabularyCandidates.Count:N0} class/layout candidates";
                })
                .ConfigureAwait(false);
        }
        else
        {
            stages.Add(new ManifestStartupTimingStage("metadata QA diagnostics", TimeSpan.Zero, "Skipped; no metadata table loaded."));
        }

        await TimeStageAsync(stages, "density preview setup", () => Task.FromResult(CountDensityWells(sampleTable, profile.InferredMapping)), count => $"{count:N0} populated wells")
            .ConfigureAwait(false);
        // Unlike the preview, this load gets no row limit. The summary says whether the loader
        // read a companion aggregate or the feature table itself.
        await TimeStageAsync(
            stages,
            "exact density preview load",
            () => _densityPreviewTableLoader.LoadAsync(featureTablePath!, cancellationToken),
            loaded =>
            {
                var source = Path.GetFileName(loaded.SourcePath);
                var unit = loaded.UsedCompanionAggregate ? "aggregate" : "feature table";
                return $"{loaded.Table.Rows.Count:N0} FOV(s) from {unit} {source}";
            })
            .ConfigureAwait(false);

        await TimeStageAsync(stages, "threshold candidate ranking", () => Task.FromResult(CountThresholdCandidates(profile, sampleTable)), count => $"{count:N0} numeric marker-like columns")
            .ConfigureAwait(false);
        await TimeStageAsync(stages, "threshold preview setup", () => Task.FromResult(CountThresholdValues(sampleTable, profile.InferredMapping)), count => $"{count:N0} marker values")
            .ConfigureAwait(false);

        // The total covers every stage plus the work between stages, so it can exceed the sum of
        // the stage times.
        total.Stop();
        return new ManifestStartupTimingResult(
            Path.GetFullPath(manifestPath),
            featureTablePath ?? string.Empty,
            memory?.MetadataFilePath,
            options.PreviewRows,
            options.CountAllFeatureRows,
            total.Elapsed,
            stages);
    }

    /// <summary>
    /// The stopwatch covers only the awaited action. summarize runs after it stops, so formatting
    /// the summary is never counted. If the action throws, the stage is not added.
    /// </summary>
    private static async Task<T> TimeStageAsync<T>(
        ICollection<ManifestStartupTimingStage> stages,
        string name,
        Func<Task<T>> action,
        Func<T, string> summarize)
    {
        var stage = Stopwatch.StartNew();
        var result = await action().ConfigureAwait(false);
        stage.Stop();
        stages.Add(new ManifestStartupTimingStage(name, stage.Elapsed, summarize(result)));
        return result;
    }

    /// <summary>
    /// This overload is for steps that return nothing. Its summarize takes no argument and reads
    /// whatever state the action captured.
    /// </summary>
    private static async Task TimeStageAsync(
        ICollection<ManifestStartupTimingStage> stages,
        string name,
        Func<Task> action,
        Func<string> summarize)
    {
        var stage = Stopwatch.StartNew();
        await action().ConfigureAwait(false);
        stage.Stop();
        stages.Add(new ManifestStartupTimingStage(name, stage.Elapsed, summarize()));
    }

    /// <summary>
    /// Returns null when no plate root can be resolved or when Talbevia/plate-map-memory.json is
    /// absent. Malformed JSON throws from JsonDocument.Parse and aborts discovery.
    /// </summary>
    private static PlateMapMemorySnapshot? LoadPlateMapMemory(string manifestPath, string featureTablePath)
    {
        // An empty root means neither the Talbevia nor the Seg layout matched.
        var plateRoot = ResolvePlateRootPath(manifestPath, featureTablePath);
        if (string.IsNullOrWhiteSpace(plateRoot))
        {
            return null;
        }

        var memoryPath = Path.Combine(plateRoot, "Talbevia", "plate-map-memory.json");
        if (!File.Exists(memoryPath))
        {
            return null;
        }

        // The whole file is read into memory before parsing. Properties missing from it become
        // null rather than errors.
        using var document = JsonDocument.Parse(File.ReadAllText(memoryPath));
        var root = document.RootElement;
        var metadataFilePath = ReadString(root, "metadata_file_path");
        // When metadata_columns is absent, all four columns stay null, so metadata well lookups
        // find nothing and the QA step falls back to its default well column name.
        PlateMapMemoryColumnsSnapshot? columns = new PlateMapMemoryColumnsSnapshot(null, null, null, null);
        if (root.TryGetProperty("metadata_columns", out var metadataColumns))
        {
            columns = new PlateMapMemoryColumnsSnapshot(
                ReadString(metadataColumns, "plate_column"),
                ReadString(metadataColumns, "well_column"),
                ReadString(metadataColumns, "row_column"),
                ReadString(metadataColumns, "column_column"));
        }

        return new PlateMapMemorySnapshot(memoryPath, metadataFilePath, columns);
    }

    /// <summary>
    /// Two layouts are recognised. If the manifest sits in a folder named Talbevia, the root is that
    /// folder's parent. Otherwise the code walks up from the feature table to the nearest ancestor
    /// named Seg and uses its parent, for example root/Seg/a/t.csv gives root. If neither matches,
    /// it returns an empty string.
    /// </summary>
    private static string ResolvePlateRootPath(string manifestPath, string featureTablePath)
    {
        var manifestDirectory = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        if (!string.IsNullOrWhiteSpace(manifestDirectory) &&
            string.Equals(Path.GetFileName(manifestDirectory), "Talbevia", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Directory.GetParent(manifestDirectory);
            if (parent is not null)
            {
                return parent.FullName;
            }
        }

        // GetDirectoryName returns null for a filesystem root, so the walk starts from the current
        // directory in that case.
        var featureDirectory = Path.GetDirectoryName(Path.GetFullPath(featureTablePath)) ?? Environment.CurrentDirectory;
        var current = new DirectoryInfo(featureDirectory);
        while (current is not null)
        {
            // A Seg folder with no parent does not match, and the walk continues upward until it
            // runs out of parents.
            if (string.Equals(current.Name, "Seg", StringComparison.OrdinalIgnoreCase) && current.Parent is not null)
            {
                return current.Parent.FullName;
            }

            current = current.Parent;
        }

        return string.Empty;
    }

    private static string? ReadString(JsonElement element, string propertyName)
    {
        // Values of any other JSON kind, such as numbers or null, are read as null.
        return element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// A row counts only if both the area and the intensity cell parse as numbers. If either column
    /// is unmapped, the result is 0 without scanning any rows.
    /// </summary>
    private static int CountScatterPoints(AnalysisTable table, FeatureColumnMapping mapping)
    {
        if (string.IsNullOrWhiteSpace(mapping.NuclearAreaColumn) || string.IsNullOrWhiteSpace(mapping.NuclearIntensityColumn))
        {
            return 0;
        }

        return table.Rows.Count(row =>
            TryGetDouble(row, mapping.NuclearAreaColumn, out _) &&
            TryGetDouble(row, mapping.NuclearIntensityColumn, out _));
    }

    private static int CountPlateGridWells(FeatureTableProfile profile, AnalysisTable? metadataTable, PlateMapMemorySnapshot? memory)
    {
        // The case-insensitive set makes a well that differs only in letter case count once.
        var wells = new HashSet<string>(profile.NormalizedWells, StringComparer.OrdinalIgnoreCase);
        if (metadataTable is not null)
        {
            foreach (var row in metadataTable.Rows)
            {
                var well = TryReadMetadataWell(row, memory?.Columns);
                if (!string.IsNullOrWhiteSpace(well))
                {
                    wells.Add(well);
                }
            }
        }

        return wells.Count;
    }

    /// <summary>
    /// Counts distinct wells found in the preview rows. Rows with no readable well are ignored.
    /// </summary>
    private static int CountDensityWells(AnalysisTable table, FeatureColumnMapping mapping)
    {
        var wells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in table.Rows)
        {
            var well = TryReadFeatureWell(row, mapping);
            if (!string.IsNullOrWhiteSpace(well))
            {
                wells.Add(well);
            }
        }

        return wells.Count;
    }

    /// <summary>
    /// A column counts when its name contains a channel token and a threshold keyword, and at least
    /// three preview rows parse as numbers. For example, a matching column whose first three rows
    /// are 1.2, blank, 3 and 4 counts once, at the fourth row. If there are no channel tokens at
    /// all, no column can qualify and the result is 0.
    /// </summary>
    private static int CountThresholdCandidates(FeatureTableProfile profile, AnalysisTable table)
    {
        var channels = profile.ChannelTokens.Count > 0
            ? profile.ChannelTokens
            : FeatureTableSchemaInferer.FindChannelTokens(profile.Columns);
        var np = 0;
        foreach (var column in profile.Columns)
        {
            if (!channels.Any(token => column.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                !LooksLikeThresholdSourceColumn(column))
            {
                continue;
            }

            var numeric = 0;
            foreach (var row in table.Rows)
            {
                if (TryGetDouble(row, column, out _))
                {
                    numeric++;
                }

                // The check follows the increment, so scanning stops as soon as the third numeric
                // value is seen instead of reading the rest of the rows.
                if (numeric >= 3)
                {
                    np++;
                    break;
                }
            }
        }
        return np;
    }

    /// <summary>
    /// Only the first marker intensity column that the mapping enumerates is used. The result is
    /// the number of preview rows holding a numeric value in it.
    /// </summary>
    private static int CountThresholdValues(AnalysisTable table, FeatureColumnMapping mapping)
    {
        var sourceColumn = mapping.MarkerIntensityColumns.Values.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(sourceColumn))
        {
            return 0;
        }

        return table.Rows.Count(row => TryGetDouble(row, sourceColumn, out _));
    }

    /// <summary>
    /// Prefers the single well label cell. If it is missing or does not parse, the row and column
    /// cells get a chance. Returns an empty string when neither parses, and the callers skip those
    /// rows.
    /// </summary>
    private static string TryReadFeatureWell(IReadOnlyDictionary<string, string> row, FeatureColumnMapping mapping)
    {
        if (TryGetString(row, mapping.WellColumn, out var well) &&
            WellLabelNormalizer.TryParseWell(well, out var parsed))
        {
            return parsed.NormalizedWell;
        }

        if (TryGetString(row, mapping.RowColumn, out var rowValue) &&
            TryGetString(row, mapping.ColumnColumn, out var columnValue) &&
            WellLabelNormalizer.TryParseRowColumn(rowValue, columnValue, out var rowColumnAddress))
        {
            return rowColumnAddress.NormalizedWell;
        }

        return string.Empty;
    }

    /// <summary>
    /// Unmapped well columns fall back to the names WELL LABEL and Well, so the join can still be
    /// attempted. Plate, row and column mappings pass through as given, including nulls.
    /// </summary>
    private static MetadataJoinDiagnostics BuildMetadataDiagnostics(
        AnalysisTable sampleTable,
        AnalysisTable metadataTable,
        FeatureColumnMapping featureMapping,
        PlateMapMemoryColumnsSnapshot? metadataColumns)
    {
        var featureWell = string.IsNullOrWhiteSpace(featureMapping.WellColumn)
            ? "WELL LABEL"
            : featureMapping.WellColumn;
        var metadataWell = string.IsNullOrWhiteSpace(metadataColumns?.WellColumn)
            ? "Well"
            : metadataColumns.WellColumn;
        var service = new MetadataJoinDiagnosticsService();
        return service.Analyze(
            sampleTable,
            metadataTable,
            new MetadataMapping
            {
                FeaturePlateColumn = featureMapping.PlateColumn,
                FeatureWellColumn = featureWell,
                MetadataPlateColumn = metadataColumns?.PlateColumn,
                MetadataWellColumn = metadataWell,
                MetadataRowColumn = metadataColumns?.RowColumn,
                MetadataColumnColumn = metadataColumns?.ColumnColumn
            });
    }

    /// <summary>
    /// Same order as TryReadFeatureWell, but it uses the remembered or scan-layout metadata columns
    /// instead of the feature mapping.
    /// </summary>
    private static string TryReadMetadataWell(
        IReadOnlyDictionary<string, string> row,
        PlateMapMemoryColumnsSnapshot? columns)
    {
        if (TryGetString(row, columns?.WellColumn, out var well) &&
            WellLabelNormalizer.TryParseWell(well, out var parsed))
        {
            return parsed.NormalizedWell;
        }

        if (TryGetString(row, columns?.RowColumn, out var rowValue) &&
            TryGetString(row, columns?.ColumnColumn, out var columnValue) &&
            WellLabelNormalizer.TryParseRowColumn(rowValue, columnValue, out var rowColumnAddress))
        {
            return rowColumnAddress.NormalizedWell;
        }

        return string.Empty;
    }

    /// <summary>
    /// This is a case-insensitive substring test, so longer names that contain a keyword, such as
    /// MAXIMUM or SUMMARY, also match.
    /// </summary>
    private static bool LooksLikeThresholdSourceColumn(string column)
    {
        return column.Contains("INTENSITY", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("CPH", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("MEAN", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("TOTAL", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("MAX", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("SUM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rows that implement IAnalysisTableRow do their own lookup. Plain dictionaries need a
    /// non-blank column name and a key the dictionary's comparer accepts.
    /// </summary>
    private static bool TryGetString(IReadOnlyDictionary<string, string> row, string column, out string? value)
    {
        if (row is IAnalysisTableRow analysisRow)
        {
            return analysisRow.TryGetString(column, out value);
        }

        if (!string.IsNullOrWhiteSpace(column) && row.TryGetValue(column, out value))
        {
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// value is set first so it is defined on every path. Plain dictionary cells are parsed with
    /// the invariant culture and NumberStyles.Float, so 1.5e3 parses while 1,5 does not.
    /// </summary>
    private static bool TryGetDouble(IReadOnlyDictionary<string, string> row, string column, out double value)
    {
        value = 0;
        if (row is IAnalysisTableRow analysisRow)
        {
            return analysisRow.TryGetDouble(column, out value);
        }

        return TryGetString(row, column, out var text) &&
               double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Path holds the plate-map memory file, or the scan-layout source path when the snapshot was
    /// built from scan-layout metadata.
    /// </summary>
    private sealed record PlateMapMemorySnapshot(
        string Path,
        string? MetadataFilePath,
        PlateMapMemoryColumnsSnapshot? Columns);

    /// <summary>
    /// Null entries mean the column was not remembered. Lookups through them find no value.
    /// </summary>
    private sealed record PlateMapMemoryColumnsSnapshot(
        string? PlateColumn,
        string? WellColumn,
        string? RowColumn,
        string? ColumnColumn);
}
