/*
 * Gathers per-scan plate layouts for an analysis launch and merges them into one metadata table
 * with its key mapping, grouping columns and column scopes. TryResolveForLaunch visits each scan
 * folder. It reads the folder's sidecar through ResolveItem, or failing that its legacy plate-map
 * memory through TryResolveLegacy, and records folders that yield neither. It then picks a source
 * kind, falling back to the manifest's own entries when no sidecar layout and at most one legacy
 * layout resolved, and hands the surviving layouts to BuildResult. BuildResult concatenates their
 * tables, keys wells by the first layout's mapping, and turns grouping values into manual metadata
 * columns when no layout came from a file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// Resolves plate metadata for a launch from the scan layouts. Each scan folder may hold a
/// FIV_ScanLayout.json sidecar with the same shape as a manifest plate/well/field entry: inline
/// columns and rows, or a reference to a linked plate-map file. Without any sidecar the manifest's
/// own plate/well/field snapshot is used. A scan folder without a sidecar falls back to its legacy
/// whole-plate map (Talbevia/plate-map-memory.json) only when more than one scan resolves; a
/// single legacy plate map is left to the caller's plate-map memory.
/// </summary>
public sealed class ScanLayoutMetadataService
{
    /// <summary>
    /// Looked up directly inside each scan folder; its presence decides whether ResolveItem runs
    /// before the legacy lookup.
    /// </summary>
    private const string SidecarFileName = "FIV_ScanLayout.json";
    /// <summary>
    /// Name given to the plate column synthesised for inline rows that carry no plate of their own.
    /// </summary>
    private const string InlinePlateColumn = "Plate";

    /// <summary>
    /// Candidate lists are tried in order and the first header the table has wins, so "Plate"
    /// outranks "PlateID" when both exist.
    /// </summary>
    private static readonly string[] PlateColumnCandidates = ["Plate", "PlateID", "Plate ID", "PlateId"];
    private static readonly string[] WellColumnCandidates = ["Well", "WELL LABEL", "Well Label", "WellLabel", "Position"];
    private static readonly string[] RowColumnCandidates = ["Row"];
    private static readonly string[] ColumnColumnCandidates = ["Column", "Col"];

    /// <summary>
    /// Same reading rules as the manifest (camelCase, case-insensitive names).
    /// </summary>
    private static readonly JsonSerializerOptions SidecarJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The plate-map memory file is written in snake_case.
    /// </summary>
    private static readonly JsonSerializerOptions LegacyJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// One loader per service instance, reused for every linked plate map and legacy metadata file
    /// this instance reads.
    /// </summary>
    private readonly MetadataLoader _metadataLoader = new();

    /// <summary>
    /// Returns null when no layout applies. A sidecar or linked file that cannot be read throws,
    /// and the caller reports the failure. normalizedWells, the feature table's wells, only feeds
    /// a coverage warning.
    /// </summary>
    public ScanLayoutMetadataResult? TryResolveForLaunch(
        IReadOnlyList<PlateWellFieldManifestItem>? plateWellFields,
        IReadOnlyList<string> scanFolders,
        string manifestPath,
        IReadOnlyList<string>? normalizedWells = null)
    {
        // Blank or whitespace folder entries are skipped below rather than rejected.
        ArgumentNullException.ThrowIfNull(scanFolders);
        var resolved = new List<ResolvedLayout>();
        var unresolved = new List<string>();
        var legacyFolders = new List<string>();
        // Folders are visited in the given order, which fixes which layout is first and so whose
        // mapping keys the merged table.
        foreach (var scanFolder in scanFolders.Where(folder => !string.IsNullOrWhiteSpace(folder)))
        {
            var sidecarPath = Path.Combine(scanFolder, SidecarFileName);
            if (File.Exists(sidecarPath))
            {
                // A sidecar holding JSON null throws here, and malformed JSON throws from the
                // serializer; neither case falls back to the legacy map.
                var item = JsonSerializer.Deserialize<PlateWellFieldManifestItem>(File.ReadAllText(sidecarPath), SidecarJsonOptions)
                    ?? throw new InvalidDataException($"Scan layout '{sidecarPath}' is empty.");
                // The scan folder serves both as the reported source path and as the base for
                // relative linked-file paths.
                var layout = ResolveItem(item, scanFolder, scanFolder);
                // A sidecar with neither a reference nor rows resolves to null and drops through
                // to the legacy lookup below, exactly as if it were absent.
                if (layout is not null)
                {
                    resolved.Add(layout);
                    continue;
                }
            }

            // legacyFolders tracks which resolved entries came from plate-map memory, so the kind
            // choice below can tell a lone legacy layout from a lone sidecar layout.
            var legacy = TryResolveLegacy(scanFolder);
            if (legacy is not null)
            {
                resolved.Add(legacy);
                legacyFolders.Add(scanFolder);
            }
            else
            {
                unresolved.Add(scanFolder);
            }
        }

        ScanLayoutMetadataSourceKind kind;
        // Example: folder A with an inline sidecar and folder B with only a legacy map give two
        // layouts, so the kind is Combined and UsedLegacyFallback is true.
        if (resolved.Count > 1)
        {
            kind = ScanLayoutMetadataSourceKind.Combined;
        }
        else if (resolved.Count == 1 && legacyFolders.Count == 0)
        {
            // A single sidecar layout keeps its own kind, Inline or External.
            kind = resolved[0].Kind;
        }
        else
        {
            // No sidecar and at most one legacy plate map: use the manifest snapshot.
            var manifestFolder = Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? Environment.CurrentDirectory;
            // Each manifest entry resolves with the manifest path as its source and the manifest's
            // folder as base for relative links; entries with no reference and no rows are
            // dropped.
            resolved = (plateWellFields ?? [])
                .Select(item => ResolveItem(item, manifestPath, manifestFolder))
                .OfType<ResolvedLayout>()
                .ToList();
            // Also reached with one legacy layout: if the manifest has no usable entries, that
            // legacy layout is discarded and null is returned.
            if (resolved.Count == 0)
            {
                return null;
            }

            kind = ScanLayoutMetadataSourceKind.Manifest;
            // Folder bookkeeping is cleared because the manifest snapshot replaces the scans, so
            // no folder is reported unresolved and UsedLegacyFallback ends up false.
            unresolved.Clear();
            legacyFolders.Clear();
        }

        // resolved is never empty here, since every path above leaves at least one layout;
        // BuildResult relies on that when it reads layouts[0].
        return BuildResult(resolved, kind, unresolved, legacyFolders.Count > 0, normalizedWells);
    }

    /// <summary>
    /// A reference to a plate-map file wins over inline rows. An entry with neither resolves to
    /// nothing.
    /// </summary>
    private ResolvedLayout? ResolveItem(PlateWellFieldManifestItem item, string sourcePath, string baseFolder)
    {
        // Entry-level grouping columns come first; reference grouping columns are appended below
        // and the class column is put in front of all of them.
        var grouping = item.GroupingColumns.ToList();
        var reference = item.Reference;
        if (!string.IsNullOrWhiteSpace(reference?.FilePath))
        {
            // Whitespace and surrounding double quotes are stripped and environment variables
            // expanded before the path is made absolute against baseFolder; an already absolute
            // path ignores the base.
            var filePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(reference.FilePath.Trim().Trim('"')), baseFolder);
            var table = LoadMetadataFile(filePath);
            // An explicit column name in the reference wins; otherwise the header candidates are
            // searched, and an empty result means no plate column.
            var plateColumn = FirstNonBlank(reference.PlateColumn, FindColumn(table, PlateColumnCandidates));
            // The linked plate map may cover more plates than this scan; only the listed ones are kept.
            if (reference.Plates.Count > 0 && !string.IsNullOrWhiteSpace(plateColumn) && table.TryGetColumn(plateColumn, out var plates))
            {
                // Matching ignores case and trims the table's values, so a cell "p01 " keeps a row
                // listed as "P01"; with no plate column found, no filtering happens and every row
                // stays.
                var listed = reference.Plates.ToHashSet(StringComparer.OrdinalIgnoreCase);
                table = table.SelectRows(Enumerable.Range(0, table.RowCount)
                    .Where(row => listed.Contains(plates!.GetString(row)?.Trim() ?? string.Empty))
                    .ToArray());
            }

            grouping.AddRange(reference.GroupingColumns);
            if (!string.IsNullOrWhiteSpace(reference.ClassColumn))
            {
                // Example: entry grouping ["Batch"], reference grouping ["Dose"] and class column
                // "Treatment" give ["Treatment", "Batch", "Dose"].
                grouping.Insert(0, reference.ClassColumn);
            }

            // Well, row and column lookups run on the filtered table; a lookup that finds nothing
            // leaves that mapping entry empty.
            var mapping = new MetadataMapping
            {
                MetadataPlateColumn = plateColumn,
                MetadataWellColumn = FirstNonBlank(reference.WellColumn, FindColumn(table, WellColumnCandidates)),
                MetadataRowColumn = FirstNonBlank(reference.RowColumn, FindColumn(table, RowColumnCandidates)),
                MetadataColumnColumn = FirstNonBlank(reference.ColumnColumn, FindColumn(table, ColumnColumnCandidates))
            };
            return new ResolvedLayout(sourcePath, ScanLayoutMetadataSourceKind.External, item.PlateId, table, mapping, grouping, item.ColumnScopes, filePath);
        }

        // An inline entry needs rows; declared columns alone give nothing to join.
        if (item.Rows.Count == 0)
        {
            return null;
        }

        // Without declared columns, headers are the union of row keys in first-seen order, merged
        // case-insensitively.
        var columns = item.Columns.Count > 0
            ? item.Columns
            : item.Rows.SelectMany(row => row.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var inline = new AnalysisTable(columns, item.Rows);
        var inlinePlateColumn = FindColumn(inline, PlateColumnCandidates);
        // Rows that carry no plate take the entry's plate, so combined scans keep their plates apart.
        if (string.IsNullOrWhiteSpace(inlinePlateColumn) && !string.IsNullOrWhiteSpace(item.PlateId))
        {
            // Example: PlateId "P2" with three rows and no plate header gains a "Plate" column
            // holding "P2" three times.
            inline = inline.WithColumns(TableColumn.FromString(InlinePlateColumn, Enumerable.Repeat<string?>(item.PlateId, inline.RowCount).ToArray()));
            inlinePlateColumn = InlinePlateColumn;
        }

        var inlineMapping = new MetadataMapping
        {
            MetadataPlateColumn = inlinePlateColumn,
            MetadataWellColumn = FindColumn(inline, WellColumnCandidates),
            MetadataRowColumn = FindColumn(inline, RowColumnCandidates),
            MetadataColumnColumn = FindColumn(inline, ColumnColumnCandidates)
        };
        // MetadataFilePath stays null for inline layouts; BuildResult uses that to decide whether
        // manual columns are needed.
        return new ResolvedLayout(sourcePath, ScanLayoutMetadataSourceKind.Inline, item.PlateId, inline, inlineMapping, grouping, item.ColumnScopes, null);
    }

    private ResolvedLayout? TryResolveLegacy(string scanFolder)
    {
        // Fixed relative location of the legacy memory under the scan folder.
        var memoryPath = Path.Combine(scanFolder, "Talbevia", "plate-map-memory.json");
        if (!File.Exists(memoryPath))
        {
            return null;
        }

        var memory = JsonSerializer.Deserialize<LegacyPlateMapMemory>(File.ReadAllText(memoryPath), LegacyJsonOptions);
        // A missing memory file, an empty path or a metadata file that no longer exists all
        // resolve to null rather than throwing; malformed memory JSON still throws from the
        // serializer.
        if (string.IsNullOrWhiteSpace(memory?.MetadataFilePath) || !File.Exists(memory.MetadataFilePath))
        {
            return null;
        }

        var table = LoadMetadataFile(memory.MetadataFilePath);
        var columns = memory.MetadataColumns ?? new LegacyPlateMapColumns();
        // A stored mapping is used as is; otherwise it is rebuilt from the saved column names, and
        // only the well column falls back to header candidates, leaving plate, row and column
        // empty when unset.
        var mapping = memory.MetadataMapping ?? new MetadataMapping
        {
            MetadataPlateColumn = columns.PlateColumn ?? string.Empty,
            MetadataWellColumn = FirstNonBlank(columns.WellColumn, FindColumn(table, WellColumnCandidates)),
            MetadataRowColumn = columns.RowColumn ?? string.Empty,
            MetadataColumnColumn = columns.ColumnColumn ?? string.Empty
        };
        // Class layout column first, then the saved grouping columns, matching the order
        // ResolveItem produces.
        var grouping = new List<string>();
        if (!string.IsNullOrWhiteSpace(columns.ClassLayoutColumn))
        {
            grouping.Add(columns.ClassLayoutColumn);
        }

        grouping.AddRange(columns.GroupingColumns ?? []);
        // Legacy layouts contribute no column scopes to the merge.
        return new ResolvedLayout(scanFolder, ScanLayoutMetadataSourceKind.Legacy, memory.PlateId, table, mapping, grouping,
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), memory.MetadataFilePath);
    }

    /// <summary>
    /// The loader is awaited synchronously; it never resumes on the caller's context.
    /// </summary>
    private AnalysisTable LoadMetadataFile(string path)
    {
        // The existence check raises a FileNotFoundException naming the linked map before the
        // loader runs.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Linked plate map '{path}' was not found.", path);
        }

        return _metadataLoader.LoadAsync(path).GetAwaiter().GetResult();
    }

    private static ScanLayoutMetadataResult BuildResult(
        IReadOnlyList<ResolvedLayout> layouts,
        ScanLayoutMetadataSourceKind kind,
        IReadOnlyList<string> unresolved,
        bool usedLegacyFallback,
        IReadOnlyList<string>? normalizedWells)
    {
        // Callers guarantee at least one layout; wells in every layout of the merged table are
        // read only through the first layout's mapping and header names.
        var first = layouts[0];
        var table = AnalysisTable.Concatenate(layouts.Select(layout => layout.Table).ToArray());
        var keyColumns = new[]
            {
                first.Mapping.MetadataPlateColumn, first.Mapping.MetadataWellColumn,
                first.Mapping.MetadataRowColumn, first.Mapping.MetadataColumnColumn
            }
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Grouping columns keep their first-seen order across layouts, are deduplicated ignoring
        // case, and survive only if the merged table has them.
        var grouping = layouts.SelectMany(layout => layout.GroupingColumns)
            .Where(column => !string.IsNullOrWhiteSpace(column) && table.TryGetColumn(column, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Example: a table with Plate, Well, Dose and Treatment and no declared grouping groups by
        // Dose and Treatment.
        if (grouping.Length == 0)
        {
            // Without declared grouping, every non-key column groups.
            grouping = table.Columns.Where(column => !keyColumns.Contains(column)).ToArray();
        }

        var columnScopes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (column, scope) in layouts.SelectMany(layout => layout.ColumnScopes))
        {
            // TryAdd lets the earliest layout's scope win when two layouts scope the same column.
            columnScopes.TryAdd(column, scope);
        }

        // Only one file path is reported even for Combined results; it is null only when every
        // layout is inline.
        var metadataFilePath = layouts.Select(layout => layout.MetadataFilePath).FirstOrDefault(path => path is not null);
        var wells = ReadNormalizedWells(table, first.Mapping);
        var warnings = new List<string>();
        // Feature wells are matched case-insensitively against the normalised wells found in the
        // table; a null normalizedWells gives no warning.
        var uncovered = (normalizedWells ?? []).Count(well => !wells.ContainsKey(well));
        if (uncovered > 0)
        {
            warnings.Add($"{uncovered:N0} feature-table well(s) have no scan layout row.");
        }

        // PlateId is the first layout's id, else the first non-blank id among all layouts,
        // trimmed, or empty. The mapping is copied with the final grouping so it groups by the
        // columns reported here. Manual columns are built only when no layout has a metadata file.
        return new ScanLayoutMetadataResult
        {
            SourcePath = first.SourcePath,
            SourcePaths = layouts.Select(layout => layout.SourcePath).ToArray(),
            UnresolvedScanFolders = unresolved,
            SourceKind = kind,
            ResolvedScanCount = layouts.Count,
            UsedLegacyFallback = usedLegacyFallback,
            PlateId = FirstNonBlank(first.PlateId, layouts.Select(layout => layout.PlateId).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id))),
            Columns = table.Columns,
            GroupingColumns = grouping,
            ColumnScopes = columnScopes,
            Warnings = warnings,
            MetadataFilePath = metadataFilePath!,
            MetadataMapping = first.Mapping with { GroupingColumns = grouping },
            MetadataTable = table,
            ManualMetadataColumns = metadataFilePath is null
                ? BuildManualColumns(table, first.Mapping, grouping, wells)
                : []
        };
    }

    /// <summary>
    /// Normalised well per row index, for rows whose well (or row and column) parses.
    /// </summary>
    private static Dictionary<string, List<int>> ReadNormalizedWells(AnalysisTable table, MetadataMapping mapping)
    {
        var wells = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var row = 0; row < table.RowCount; row++)
        {
            // Return values are ignored; the parsing below decides whether the row counts.
            table.TryGetString(row, mapping.MetadataWellColumn, out var well);
            table.TryGetString(row, mapping.MetadataRowColumn, out var rowLabel);
            table.TryGetString(row, mapping.MetadataColumnColumn, out var columnLabel);
            // The well label is tried first; row and column labels are used only when it fails to
            // parse, and rows where both fail are skipped.
            if (WellLabelNormalizer.TryParseWell(well!, out var address)
                || WellLabelNormalizer.TryParseRowColumn(rowLabel!, columnLabel!, out address))
            {
                if (!wells.TryGetValue(address.NormalizedWell, out var rows))
                {
                    // Several rows can share one well, such as the same well on two plates in a
                    // Combined table, so each well keeps a list of row indices.
                    wells[address.NormalizedWell] = rows = [];
                }

                rows.Add(row);
            }
        }

        return wells;
    }

    /// <summary>
    /// Inline layouts have no file to join, so their grouping values travel as manual metadata
    /// columns keyed by plate and well.
    /// </summary>
    private static IReadOnlyList<ManualMetadataColumnDefinition> BuildManualColumns(
        AnalysisTable table,
        MetadataMapping mapping,
        IReadOnlyList<string> grouping,
        IReadOnlyDictionary<string, List<int>> wells)
    {
        // Produces one definition per grouping column, with one value per row that has a parsed
        // well, tagged by that row's trimmed plate; rows whose value is blank are left out.
        return grouping
            .Select(column => new ManualMetadataColumnDefinition
            {
                Name = column,
                Values = wells
                    .SelectMany(well => well.Value.Select(row => new ManualMetadataValueDefinition
                    {
                        Plate = table.TryGetString(row, mapping.MetadataPlateColumn, out var plate) ? plate?.Trim()! : null!,
                        Well = well.Key,
                        Value = table.TryGetString(row, column, out var value) ? value?.Trim() ?? string.Empty : string.Empty
                    }))
                    .Where(value => value.Value.Length > 0)
                    .ToArray()
            })
            .ToArray();
    }

    /// <summary>
    /// Returns the table's own spelling of the first candidate it finds, or an empty string when
    /// none match.
    /// </summary>
    private static string FindColumn(AnalysisTable table, IEnumerable<string> candidates)
        => candidates.Select(candidate => table.TryGetColumnIndex(candidate, out var index) ? table.Columns[index] : null)
            .FirstOrDefault(column => column is not null) ?? string.Empty;

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is null or
    /// blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// One scan's or manifest entry's layout before merging; MetadataFilePath is null for inline
    /// rows.
    /// </summary>
    private sealed record ResolvedLayout(
        string SourcePath,
        ScanLayoutMetadataSourceKind Kind,
        string? PlateId,
        AnalysisTable Table,
        MetadataMapping Mapping,
        IReadOnlyList<string> GroupingColumns,
        IReadOnlyDictionary<string, string> ColumnScopes,
        string? MetadataFilePath);

    /// <summary>
    /// Shape of the snake_case plate-map memory file, read with LegacyJsonOptions.
    /// </summary>
    private sealed record LegacyPlateMapMemory
    {
        public string? PlateId { get; init; }
        public string? MetadataFilePath { get; init; }
        public MetadataMapping? MetadataMapping { get; init; }
        public LegacyPlateMapColumns? MetadataColumns { get; init; }
    }

    /// <summary>
    /// Column names saved alongside the legacy map, used only when no full mapping was stored.
    /// </summary>
    private sealed record LegacyPlateMapColumns
    {
        public string? PlateColumn { get; init; }
        public string? WellColumn { get; init; }
        public string? RowColumn { get; init; }
        public string? ColumnColumn { get; init; }
        public string? ClassLayoutColumn { get; init; }
        public IReadOnlyList<string>? GroupingColumns { get; init; }
    }
}
