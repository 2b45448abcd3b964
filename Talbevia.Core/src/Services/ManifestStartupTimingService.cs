/*
 * Measures how long each step of opening an analysis manifest takes and records, for each step, a
 * named stage with its elapsed time and a one-line summary. TimeAsync runs the stages in a fixed
 * order: manifest parse, feature table discovery, a cumulative UI checkpoint, the feature preview
 * profile, the metadata load, and then several counting passes that stand in for scatter, plate
 * grid, QA, density and threshold setup. Later stages read locals that earlier stage lambdas
 * assign (featureTablePath, scanLayoutMetadata, memory, profile), so the order of the stages
 * cannot be changed freely. Two TimeStageAsync overloads time each action with its own Stopwatch
 * and append the stage to one shared list, and the private helpers count parseable values and
 * normalize well labels through a per-call cache.
 */
using System.Diagnostics;
using System.Linq;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

public sealed class ManifestStartupTimingService
{
    private readonly FiveAnalysisManifestService _manifestService = new();
    private readonly FeatureTableLoader _featureTableLoader = new();
    private readonly DensityPreviewTableLoader _densityPreviewTableLoader = new();
    private readonly MetadataLoader _metadataLoader = new();
    private readonly ScanLayoutMetadataService _scanLayoutMetadataService = new();

    /// <summary>
    /// manifestPath must be non-blank or an ArgumentException is thrown. An exception from any
    /// stage propagates, so the caller gets no partial result. The cancellation token reaches only
    /// the delimiter detection, preview load, metadata load and density load; the synchronous
    /// counting stages do not observe it.
    /// </summary>
    public async Task<ManifestStartupTimingResult> TimeAsync(
        string manifestPath,
        ManifestStartupTimingOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        // Beyond PreviewRows, CountAllFeatureRows is only copied into the result here.
        options ??= new ManifestStartupTimingOptions();

        var stages = new List<ManifestStartupTimingStage>();
        // Runs across every stage until it is stopped just before the result is built, so it also
        // includes list and summary overhead between stages.
        var total = Stopwatch.StartNew();
        string? featureTablePath = null;

        // LoadForLaunch runs synchronously inside the stage; Task.FromResult only adapts it to the
        // async signature. The summary falls back from DatasetName to AnalysisId to the manifest
        // file name.
        var manifest = await TimeStageAsync(
                stages,
                "manifest parse",
                () => Task.FromResult(_manifestService.LoadForLaunch(manifestPath)),
                loaded => loaded.DatasetName ?? loaded.AnalysisId ?? Path.GetFileName(manifestPath) ?? string.Empty)
            .ConfigureAwait(false);

        PlateMapMemorySnapshot? memory = null;
        ScanLayoutMetadataResult? scanLayoutMetadata = null;
        await TimeStageAsync(
                stages,
                "feature table discovery",
                () =>
                {
                    // OrderByDescending(File.Exists) puts existing paths (true) ahead of missing
                    // ones, and the sort is stable, so manifest order is kept within each group.
                    // For [a missing, b present], b is chosen. If no path exists, the first
                    // non-blank missing path is still chosen.
                    featureTablePath = manifest.SelectedAnalyses
                        .SelectMany(item => item.FeatureTablePaths)
                        .OrderByDescending(File.Exists)
                        .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
                    // Throwing here means the discovery stage is never recorded and TimeAsync
                    // fails. Past this point featureTablePath is known to be non-blank.
                    if (string.IsNullOrWhiteSpace(featureTablePath))
                    {
                        throw new InvalidOperationException("Manifest does not reference a feature table.");
                    }

                    var manifestScanFolders = ResolveManifestScanFolders(manifest, manifestPath, featureTablePath);
                    // Scan-layout metadata takes precedence. When it resolves, a memory snapshot
                    // is built from its source path and mapping columns so later steps can read
                    // memory.Columns in one way. The plate-map memory JSON is read only when it
                    // does not resolve.
                    scanLayoutMetadata = _scanLayoutMetadataService.TryResolveForLaunch(
                        manifest.PlateWellFields,
                        manifestScanFolders,
                        manifestPath);
                    memory = scanLayoutMetadata == null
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
                () =>
                {
                    // Runs after the action completes, so it sees the values the action assigned
                    // to the captured locals.
                    var memorySummary = scanLayoutMetadata != null
                        ? $"scan layout metadata found ({scanLayoutMetadata.ResolvedScanCount} scan(s), {scanLayoutMetadata.SourceKind})"
                        : memory == null ? "no plate-map memory" : "plate-map memory found";
                    if (scanLayoutMetadata?.Warnings.Count > 0)
                    {
                        memorySummary += "; warning: " + string.Join(" ", scanLayoutMetadata.Warnings);
                    }

                    return Path.GetFileName(featureTablePath) + "; " + memorySummary;
                })
            .ConfigureAwait(false);

        // Not a timed stage: its duration is the cumulative total so far, so it must not be summed
        // with the other stage durations.
        stages.Add(new ManifestStartupTimingStage(
            "first responsive UI estimate",
            total.Elapsed,
            "Manifest context is available; heavy previews should continue in the background."));

        FeatureTableProfile? profile = null;
        // Loads the feature table with options.PreviewRows and profiles it. The profile is
        // assigned as a side effect so that the summary and the later stages can use it alongside
        // the returned table.
        var sampleTable = await TimeStageAsync(
                stages,
                "feature preview load/profile",
                async () =>
                {
                    // featureTablePath is non-null here because feature table discovery throws
                    // when it finds no path.
                    var delimiter = await FeatureTableLoader.DetectDelimiterAsync(featureTablePath, cancellationToken).ConfigureAwait(false);
                    var loaded = await _featureTableLoader.LoadAsync(featureTablePath, options.PreviewRows, cancellationToken).ConfigureAwait(false);
                    profile = FeatureTableProfiler.ProfileLoadedTable(featureTablePath, loaded, delimiter, options.PreviewRows);
                    return loaded;
                },
                table => $"{table.RowCount:N0} rows x {table.ColumnCount:N0} columns; {profile?.NormalizedWells.Count ?? 0:N0} wells")
            .ConfigureAwait(false);

        // Every later stage dereferences profile, so a failed profile stops the run here.
        if (profile == null)
        {
            throw new InvalidOperationException("Feature table preview did not produce a profile.");
        }

        AnalysisTable? metadataTable = null;
        // Each of the three branches adds exactly one "metadata/plate-map load" stage, so the
        // stage list keeps the same names from run to run. This branch records zero time because
        // the table was already produced during discovery.
        if (scanLayoutMetadata != null)
        {
            metadataTable = scanLayoutMetadata.MetadataTable;
            stages.Add(new ManifestStartupTimingStage(
                "metadata/plate-map load",
                TimeSpan.Zero,
                $"{Path.GetFileName(scanLayoutMetadata.SourcePath)}; {metadataTable.RowCount:N0} resolved scan-layout rows x {metadataTable.ColumnCount:N0} columns"));
        }
        else if (!string.IsNullOrWhiteSpace(memory?.MetadataFilePath) && File.Exists(memory.MetadataFilePath))
        {
            // Reached only when a remembered metadata path is set and the file exists on disk.
            metadataTable = await TimeStageAsync(
                    stages,
                    "metadata/plate-map load",
                    () => _metadataLoader.LoadAsync(memory.MetadataFilePath, cancellationToken),
                    table => $"{Path.GetFileName(memory.MetadataFilePath)}; {table.RowCount:N0} rows x {table.ColumnCount:N0} columns")
                .ConfigureAwait(false);
        }
        else
        {
            stages.Add(new ManifestStartupTimingStage(
                "metadata/plate-map load",
                TimeSpan.Zero,
                string.IsNullOrWhiteSpace(memory?.MetadataFilePath)
                    ? "Skipped; no remembered metadata path."
                    : "Skipped; remembered metadata path not found: " + memory.MetadataFilePath));
        }

        // This and the following counting stages wrap synchronous work in Task.FromResult; they
        // time a scan over the preview table only.
        await TimeStageAsync(
                stages,
                "preview scatter setup",
                () => Task.FromResult(CountScatterPoints(sampleTable, profile.InferredMapping)),
                count => $"{count:N0} plottable points")
            .ConfigureAwait(false);

        await TimeStageAsync(
                stages,
                "plate grid build",
                () => Task.FromResult(CountPlateGridWells(profile, metadataTable, memory)),
                count => $"{count:N0} grid wells")
            .ConfigureAwait(false);

        if (metadataTable != null)
        {
            await TimeStageAsync(
                    stages,
                    "metadata QA diagnostics",
                    () => Task.FromResult(BuildMetadataDiagnostics(sampleTable, metadataTable, profile.InferredMapping, memory?.Columns)),
                    diagnostics =>
                    {
                        // A zero denominator yields 0 rather than NaN. For example, 45 matched of
                        // 60 keyed rows gives 0.75, which is shown as 75.0%.
                        var matchRate = diagnostics.FeatureRowsWithJoinKey == 0
                            ? 0
                            : diagnostics.MatchedFeatureRowCount / (double)diagnostics.FeatureRowsWithJoinKey;
                        return $"{diagnostics.MatchedFeatureRowCount:N0} / {diagnostics.FeatureRowsWithJoinKey:N0} feature rows matched ({matchRate:P1}); {diagnostics.ControlledVocabularyCandidates.Count:N0} class/layout candidates";
                    })
                .ConfigureAwait(false);
        }
        else
        {
            // As in the metadata load branches, a skipped stage is still listed with zero
            // duration.
            stages.Add(new ManifestStartupTimingStage("metadata QA diagnostics", TimeSpan.Zero, "Skipped; no metadata table loaded."));
        }

        await TimeStageAsync(
                stages,
                "density preview setup",
                () => Task.FromResult(CountDensityWells(sampleTable, profile.InferredMapping)),
                count => $"{count:N0} populated wells")
            .ConfigureAwait(false);

        // Reads from featureTablePath through the density loader rather than the PreviewRows
        // sample. The summary reports whether a companion aggregate was used instead of the
        // feature table.
        await TimeStageAsync(
                stages,
                "exact density preview load",
                () => _densityPreviewTableLoader.LoadAsync(featureTablePath, cancellationToken),
                loaded =>
                {
                    var sourceName = Path.GetFileName(loaded.SourcePath);
                    var sourceKind = loaded.UsedCompanionAggregate ? "aggregate" : "feature table";
                    return $"{loaded.Table.RowCount:N0} FOV(s) from {sourceKind} {sourceName}";
                })
            .ConfigureAwait(false);

        await TimeStageAsync(
                stages,
                "threshold candidate ranking",
                () => Task.FromResult(CountThresholdCandidates(profile, sampleTable)),
                count => $"{count:N0} numeric marker-like columns")
            .ConfigureAwait(false);

        await TimeStageAsync(
                stages,
                "threshold preview setup",
                () => Task.FromResult(CountThresholdValues(sampleTable, profile.InferredMapping)),
                count => $"{count:N0} marker values")
            .ConfigureAwait(false);

        total.Stop();
        // Holds the full manifest path, the feature table path or an empty string, and the
        // metadata path, which is null when no memory was found.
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
    /// Only the action is timed; summarize runs after the stopwatch stops, so the cost of building
    /// the summary is excluded. If the action throws, no stage is added.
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
    /// Variant for actions without a result; its summarize reads the state that the action left in
    /// captured variables.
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
    /// Returns null when no plate root resolves or the memory file is absent. Malformed JSON throws
    /// from JsonDocument.Parse. A missing "metadata_columns" object gives a snapshot whose four
    /// column names are all null.
    /// </summary>
    private static PlateMapMemorySnapshot? LoadPlateMapMemory(string manifestPath, string featureTablePath)
    {
        var plateRoot = ResolvePlateRootPath(manifestPath, featureTablePath);
        if (string.IsNullOrWhiteSpace(plateRoot))
        {
            return null;
        }

        // The memory file lives at <plate root>/Talbevia/plate-map-memory.json.
        var memoryPath = Path.Combine(plateRoot, "Talbevia", "plate-map-memory.json");
        if (!File.Exists(memoryPath))
        {
            return null;
        }

        using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(memoryPath));
        var root = document.RootElement;
        var metadataPath = ReadString(root, "metadata_file_path");
        var columns = root.TryGetProperty("metadata_columns", out var columnsElement)
            ? new PlateMapMemoryColumnsSnapshot(
                ReadString(columnsElement, "plate_column"),
                ReadString(columnsElement, "well_column"),
                ReadString(columnsElement, "row_column"),
                ReadString(columnsElement, "column_column"))
            : new PlateMapMemoryColumnsSnapshot(null, null, null, null);
        return new PlateMapMemorySnapshot(memoryPath, metadataPath, columns);
    }

    /// <summary>
    /// A manifest inside a folder named "Talbevia" makes that folder's parent the plate root.
    /// Otherwise the search walks up from the feature table to the nearest "Seg" folder and returns
    /// its parent, so Plates/P1/Seg/run/cells.csv gives Plates/P1. The result is empty when neither
    /// rule applies.
    /// </summary>
    private static string ResolvePlateRootPath(string manifestPath, string featureTablePath)
    {
        var manifestFolder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        if (!string.IsNullOrWhiteSpace(manifestFolder) &&
            string.Equals(Path.GetFileName(manifestFolder), "Talbevia", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Directory.GetParent(manifestFolder);
            if (parent != null)
            {
                return parent.FullName;
            }
        }

        // GetDirectoryName returns null for a root path, in which case the walk starts from the
        // current directory.
        var directory = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(featureTablePath)) ?? Environment.CurrentDirectory);
        while (directory != null)
        {
            // The name match ignores case. A "Seg" folder without a parent (a drive root) is
            // passed over and the walk goes on upward.
            if (string.Equals(directory.Name, "Seg", StringComparison.OrdinalIgnoreCase) && directory.Parent != null)
            {
                return directory.Parent.FullName;
            }

            directory = directory.Parent;
        }

        return string.Empty;
    }

    /// <summary>
    /// Each selected analysis's PlatePath is trimmed, stripped of surrounding quotes and given
    /// environment-variable expansion; relative results resolve against the manifest's folder.
    /// Duplicates are removed ignoring case, so "%DATA%\P1" and "C:\Data\p1" collapse to one entry
    /// when DATA is C:\Data. With no plate paths, the method falls back to the single resolved
    /// plate root, or to an empty list.
    /// </summary>
    private static IReadOnlyList<string> ResolveManifestScanFolders(
        FiveAnalysisManifest manifest,
        string manifestPath,
        string featureTablePath)
    {
        var manifestFolder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        var folders = manifest.SelectedAnalyses
            .Select(item => item.PlatePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path =>
            {
                var expanded = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
                return Path.IsPathFullyQualified(expanded)
                    ? Path.GetFullPath(expanded)
                    : Path.GetFullPath(expanded, manifestFolder ?? Environment.CurrentDirectory);
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (folders.Length > 0)
        {
            return folders;
        }

        var fallback = ResolvePlateRootPath(manifestPath, featureTablePath);
        return string.IsNullOrWhiteSpace(fallback) ? Array.Empty<string>() : new[] { fallback };
    }

    /// <summary>
    /// Returns null for a missing property and for a non-string value such as a number or an
    /// object.
    /// </summary>
    private static string? ReadString(System.Text.Json.JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            return property.GetString();
        }

        return null;
    }

    /// <summary>
    /// Counts rows where both the nuclear area and the intensity values pass TryGetDouble. It
    /// returns 0 when either column is unmapped or absent from the table.
    /// </summary>
    private static int CountScatterPoints(AnalysisTable table, FeatureColumnMapping mapping)
    {
        if (string.IsNullOrWhiteSpace(mapping.NuclearAreaColumn) ||
            string.IsNullOrWhiteSpace(mapping.NuclearIntensityColumn))
        {
            return 0;
        }

        if (!table.TryGetColumn(mapping.NuclearAreaColumn, out var areaColumn) ||
            !table.TryGetColumn(mapping.NuclearIntensityColumn, out var intensityColumn))
        {
            return 0;
        }

        var count = 0;
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (areaColumn.TryGetDouble(rowIndex, out _) && intensityColumn.TryGetDouble(rowIndex, out _))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Unions the profile's wells with the wells read from the metadata rows, ignoring case, so a
    /// well found in both sources counts once. For example, profile {A01, A02} plus metadata rows
    /// A02, a02 and B01 gives 3.
    /// </summary>
    private static int CountPlateGridWells(
        FeatureTableProfile profile,
        AnalysisTable? metadataTable,
        PlateMapMemorySnapshot? memory)
    {
        var grid = new HashSet<string>(profile.NormalizedWells, StringComparer.OrdinalIgnoreCase);
        if (metadataTable != null)
        {
            var normalizationCache = new WellNormalizationCache();
            // With null memory all three columns are null, and TryReadWell then gets no well label
            // from this table.
            var wellColumn = ResolveColumn(metadataTable, memory?.Columns.WellColumn);
            var rowColumn = ResolveColumn(metadataTable, memory?.Columns.RowColumn);
            var columnColumn = ResolveColumn(metadataTable, memory?.Columns.ColumnColumn);
            for (var rowIndex = 0; rowIndex < metadataTable.RowCount; rowIndex++)
            {
                var well = TryReadWell(wellColumn, rowColumn, columnColumn, rowIndex, normalizationCache);
                if (!string.IsNullOrWhiteSpace(well))
                {
                    grid.Add(well);
                }
            }
        }

        return grid.Count;
    }

    /// <summary>
    /// Counts distinct normalized wells in the preview table, using the profile's inferred well,
    /// row and column columns.
    /// </summary>
    private static int CountDensityWells(AnalysisTable table, FeatureColumnMapping mapping)
    {
        var wells = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizationCache = new WellNormalizationCache();
        var wellColumn = ResolveColumn(table, mapping.WellColumn);
        var rowColumn = ResolveColumn(table, mapping.RowColumn);
        var columnColumn = ResolveColumn(table, mapping.ColumnColumn);
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            var well = TryReadWell(wellColumn, rowColumn, columnColumn, rowIndex, normalizationCache);
            if (!string.IsNullOrWhiteSpace(well))
            {
                wells.Add(well);
            }
        }

        return wells.Count;
    }

    private static int CountThresholdCandidates(FeatureTableProfile profile, AnalysisTable table)
    {
        // Channel tokens come from the profile and are inferred from the column names only when
        // the profile has none.
        var channelTokens = profile.ChannelTokens.Count > 0
            ? profile.ChannelTokens
            : FeatureTableSchemaInferer.FindChannelTokens(profile.Columns);
        var count = 0;
        foreach (var column in profile.Columns)
        {
            // With no channel tokens, Any is false for every column, so the method returns 0.
            if (!channelTokens.Any(token => column.Contains(token, StringComparison.OrdinalIgnoreCase)) ||
                !LooksLikeThresholdSourceColumn(column) ||
                !table.TryGetColumn(column, out var values))
            {
                continue;
            }

            // A column counts once it has three values that TryGetDouble accepts; the scan stops
            // at the third, so long columns are not read to the end.
            var finiteSeen = 0;
            for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
            {
                if (values.TryGetDouble(rowIndex, out _))
                {
                    finiteSeen++;
                    if (finiteSeen >= 3)
                    {
                        count++;
                        break;
                    }
                }
            }
        }

        return count;
    }

    private static int CountThresholdValues(AnalysisTable table, FeatureColumnMapping mapping)
    {
        // Only the first marker intensity column, in the dictionary's enumeration order, is
        // counted.
        var column = mapping.MarkerIntensityColumns.Values.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(column) || !table.TryGetColumn(column, out var values))
        {
            return 0;
        }

        var count = 0;
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (values.TryGetDouble(rowIndex, out _))
            {
                count++;
            }
        }

        return count;
    }

    private static MetadataJoinDiagnostics BuildMetadataDiagnostics(
        AnalysisTable sampleTable,
        AnalysisTable metadataTable,
        FeatureColumnMapping featureMapping,
        PlateMapMemoryColumnsSnapshot? metadataColumns)
    {
        // Falls back to "WELL LABEL" for the feature table and "Well" for the metadata table when
        // no well column name is known. The mapping is then handed to
        // MetadataJoinDiagnosticsService.
        var featureWellColumn = string.IsNullOrWhiteSpace(featureMapping.WellColumn)
            ? "WELL LABEL"
            : featureMapping.WellColumn;
        var metadataWellColumn = string.IsNullOrWhiteSpace(metadataColumns?.WellColumn)
            ? "Well"
            : metadataColumns.WellColumn;
        var mapping = new MetadataMapping
        {
            FeaturePlateColumn = featureMapping.PlateColumn,
            FeatureWellColumn = featureWellColumn,
            MetadataPlateColumn = metadataColumns?.PlateColumn,
            MetadataWellColumn = metadataWellColumn,
            MetadataRowColumn = metadataColumns?.RowColumn,
            MetadataColumnColumn = metadataColumns?.ColumnColumn
        };

        return new MetadataJoinDiagnosticsService().Analyze(sampleTable, metadataTable, mapping);
    }

    private static TableColumn? ResolveColumn(AnalysisTable table, string? columnName)
    {
        // Yields null both for a blank name and for a name the table does not contain, so callers
        // can pass unmapped names straight through.
        return string.IsNullOrWhiteSpace(columnName) || !table.TryGetColumn(columnName, out var column)
            ? null
            : column;
    }

    private static bool LooksLikeThresholdSourceColumn(string column)
    {
        // Matches substrings ignoring case, so "Ch2 Mean Intensity" qualifies through both MEAN
        // and INTENSITY.
        return column.Contains("INTENSITY", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("CPH", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("MEAN", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("TOTAL", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("MAX", StringComparison.OrdinalIgnoreCase) ||
               column.Contains("SUM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Created fresh for each counting call. It memoizes failed parses as an empty string as well
    /// as successful ones, so a repeated raw label is parsed once. Raw wells are keyed ordinally,
    /// so "a01" and "A01" are cached separately even when both normalize to the same value.
    /// </summary>
    private sealed class WellNormalizationCache
    {
        private readonly Dictionary<string, string> _wells = new(StringComparer.Ordinal);
        /// <summary>
        /// The tuple key allows null components, so missing row or column cells share cache
        /// entries.
        /// </summary>
        private readonly Dictionary<(string? RawRow, string? RawColumn), string> _rowColumns = new();

        public string NormalizeWell(string? rawWell)
        {
            // Blank labels return early and are never cached.
            if (string.IsNullOrWhiteSpace(rawWell))
            {
                return string.Empty;
            }

            if (!_wells.TryGetValue(rawWell, out var normalized))
            {
                normalized = WellLabelNormalizer.TryParseWell(rawWell, out var parsedWell)
                    ? parsedWell.NormalizedWell
                    : string.Empty;
                _wells[rawWell] = normalized;
            }

            return normalized;
        }

        public string NormalizeRowColumn(string? rawRow, string? rawColumn)
        {
            var key = (rawRow, rawColumn);
            if (!_rowColumns.TryGetValue(key, out var normalized))
            {
                normalized = WellLabelNormalizer.TryParseRowColumn(rawRow, rawColumn, out var parsedWell)
                    ? parsedWell.NormalizedWell
                    : string.Empty;
                _rowColumns[key] = normalized;
            }

            return normalized;
        }
    }

    /// <summary>
    /// Prefers the well label and falls back to the row and column cells only when the label is
    /// blank or unparseable. For example, a well cell "?" with row "B" and column "3" is resolved
    /// through NormalizeRowColumn.
    /// </summary>
    private static string TryReadWell(
        TableColumn? wellColumn,
        TableColumn? rowColumn,
        TableColumn? columnColumn,
        int rowIndex,
        WellNormalizationCache normalizationCache)
    {
        var rawWell = wellColumn?.GetStringUnchecked(rowIndex);
        var normalized = normalizationCache.NormalizeWell(rawWell);
        if (normalized.Length > 0)
        {
            return normalized;
        }

        var rawRow = rowColumn?.GetStringUnchecked(rowIndex);
        var rawColumn = columnColumn?.GetStringUnchecked(rowIndex);
        return normalizationCache.NormalizeRowColumn(rawRow, rawColumn);
    }

    /// <summary>
    /// Path is the memory JSON file or, when scan-layout metadata resolved, its source path.
    /// </summary>
    private sealed record PlateMapMemorySnapshot(
        string Path,
        string? MetadataFilePath,
        PlateMapMemoryColumnsSnapshot Columns);

    private sealed record PlateMapMemoryColumnsSnapshot(
        string? PlateColumn,
        string? WellColumn,
        string? RowColumn,
        string? ColumnColumn);
}
