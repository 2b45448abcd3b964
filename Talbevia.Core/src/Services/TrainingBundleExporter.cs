/*
 * Turns an analysis table into a folder of three files for fitting a model elsewhere. ExportAsync
 * resolves the outcome, feature and group columns against the table and marks each row train or
 * score-only from its trimmed outcome label. It collects the train rows into groups and, when a
 * grouped split is requested, AssignValidationGroups moves whole groups into validation.
 * Normalization is then fitted on the final train rows only and applied to every row before the
 * data, schema and readme are written. The split array and the group dictionary carry state
 * between these steps, so the split must be complete before normalization is fitted. The result
 * counts are built before the schema and readme because both read them.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>What goes into a training bundle and how its rows are split.</summary>
public sealed record TrainingBundleOptions
{
    /// <summary>
    /// Required: ExportAsync throws when this does not resolve to a table column, whereas unknown
    /// feature and group names are only filtered out.
    /// </summary>
    public string OutcomeColumn { get; init; } = string.Empty;
    /// <summary>
    /// Names missing from the table are dropped with a warning, and so is the outcome column
    /// itself; export throws when no feature remains.
    /// </summary>
    public IReadOnlyList<string> FeatureColumns { get; init; } = [];
    /// <summary>Rows sharing these values (e.g. plate + well) stay on one side of the split.</summary>
    public IReadOnlyList<string> GroupColumns { get; init; } = [];
    /// <summary>When set, every row is its own group.</summary>
    public bool UseCellObjectHoldout { get; init; }
    /// <summary>
    /// Only copied into schema.json; the export itself does not filter rows by this column or
    /// value.
    /// </summary>
    public string OutcomeScopeColumn { get; init; } = string.Empty;
    public string OutcomeScopeValue { get; init; } = string.Empty;
    /// <summary>
    /// Used as the training classes only when ClassSelection lists no training labels; when both
    /// are empty, every observed non-empty label trains.
    /// </summary>
    public IReadOnlyList<string> ClassLabels { get; init; } = [];
    /// <summary>
    /// Its training labels take precedence over ClassLabels, and its score-only labels are removed
    /// from the training set afterwards.
    /// </summary>
    public PredictionClassSelection ClassSelection { get; init; } = new();
    /// <summary>
    /// Fitted on train rows only, then applied to every row.
    /// </summary>
    public PredictionNormalizationOptions Normalization { get; init; } = new();
    /// <summary>When false, every fit-eligible row is marked train.</summary>
    public bool IncludeGroupedSplit { get; init; }
    /// <summary>
    /// Clamped to 0..1 and rounded to a row target in AssignValidationGroups.
    /// </summary>
    public double ValidationFraction { get; init; } = 0.3;
    /// <summary>
    /// Seeds the group shuffle, so the same table, options and seed give the same split.
    /// </summary>
    public int SplitSeed { get; init; } = 17;
    public string DatasetName { get; init; } = string.Empty;
}

/// <summary>
/// Counts describing one export; the same values are also written into schema.json and the readme.
/// </summary>
public sealed record TrainingBundleExportResult
{
    public IReadOnlyList<string> Files { get; init; } = [];
    public int RowCount { get; init; }
    public int TrainRowCount { get; init; }
    public int ValidationRowCount { get; init; }
    /// <summary>
    /// Every row that is not fit-eligible: unlabelled rows and rows whose label is not a training
    /// class.
    /// </summary>
    public int ScoreOnlyRowCount { get; init; }
    /// <summary>
    /// Number of distinct group keys among fit-eligible rows; with per-row groups this equals the
    /// fit-eligible row count.
    /// </summary>
    public int GroupCount { get; init; }
    public int FeatureCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

/// <summary>
/// Writes a self-describing training bundle for fitting a model outside Talbevia: data.csv (outcome,
/// split, group and feature columns, features already normalized), schema.json (the contract:
/// columns, classes, split and fitted normalization) and README.md.
/// </summary>
public sealed class TrainingBundleExporter
{
    /// <summary>
    /// Name of the column added to data.csv; its three possible values are the constants below.
    /// </summary>
    public const string SplitColumn = "split";
    public const string TrainSplit = "train";
    public const string ValidationSplit = "validation";
    public const string ScoreOnlySplit = "score_only";

    /// <summary>
    /// Web defaults give camelCase property names in schema.json, and enums are written as their
    /// names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public async Task<TrainingBundleExportResult> ExportAsync(
        AnalysisTable table,
        string folder,
        TrainingBundleOptions options)
    {
        ArgumentNullException.ThrowIfNull(table);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(options);
        var warnings = new List<string>();

        // The outcome is mandatory, unlike features and groups, which are only filtered.
        var outcomeColumn = ResolveColumn(table, options.OutcomeColumn)
            ?? throw new InvalidOperationException($"Outcome column '{options.OutcomeColumn}' was not found in the table.");
        var missingFeatures = options.FeatureColumns.Where(column => ResolveColumn(table, column) is null).ToArray();
        if (missingFeatures.Length > 0)
        {
            warnings.Add($"{missingFeatures.Length:N0} feature(s) were not found and were left out: {string.Join(", ", missingFeatures)}.");
        }
        // Resolved names keep the table's spelling; the outcome is excluded so it never doubles as
        // a feature, and case-insensitive duplicates collapse to the first.
        var features = options.FeatureColumns
            .Select(column => ResolveColumn(table, column))
            .OfType<string>()
            .Where(column => !string.Equals(column, outcomeColumn, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (features.Length == 0)
        {
            throw new InvalidOperationException("None of the requested feature columns exist in the table.");
        }
        // Unknown group columns are dropped without a warning; if none remain, each row becomes
        // its own group.
        var groupColumns = options.GroupColumns
            .Select(column => ResolveColumn(table, column))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A row may be fitted only when its trimmed label is a training class. Training classes are
        // the explicit selection, else the outcome labels, else every observed label; score-only
        // classes never train. All other rows, unlabelled ones included, are kept as score-only.
        var labels = new string[table.RowCount];
        table.TryGetColumnIndex(outcomeColumn, out var outcomeIndex);
        for (var row = 0; row < table.RowCount; row++)
        {
            // Null cells become empty strings, which later mark the row score-only.
            labels[row] = table.GetString(row, outcomeIndex)?.Trim() ?? string.Empty;
        }
        // For example, with no selected training labels, ClassLabels A and B, and observed labels
        // A, B and C, the training classes are A and B, so C rows become score-only.
        IEnumerable<string> trainingLabels = options.ClassSelection.TrainingClassLabels.Count > 0
            ? options.ClassSelection.TrainingClassLabels
            : options.ClassLabels.Count > 0
                ? options.ClassLabels
                : labels.Where(label => label.Length > 0).Distinct(StringComparer.Ordinal);
        var trainingSet = trainingLabels.Select(label => label.Trim()).ToHashSet(StringComparer.Ordinal);
        // Score-only classes are removed last, so they win even when they are also listed as
        // training classes.
        trainingSet.ExceptWith(options.ClassSelection.ScoreOnlyClassLabels.Select(label => label.Trim()));

        // Every row gets train or score-only in the loop below, and validation only ever replaces
        // train.
        var split = new string?[table.RowCount];
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var groupIndices = groupColumns.Select(column => table.TryGetColumnIndex(column, out var index) ? index : -1).ToArray();
        for (var row = 0; row < table.RowCount; row++)
        {
            // Labels are compared ordinally, so case must match exactly after trimming.
            if (labels[row].Length == 0 || !trainingSet.Contains(labels[row]))
            {
                split[row] = ScoreOnlySplit;
                continue;
            }
            split[row] = TrainSplit;
            // Without group columns, or with cell-object holdout, each row is its own group.
            var key = options.UseCellObjectHoldout || groupIndices.Length == 0
                ? row.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Join("\u001f", groupIndices.Select(index => table.GetString(row, index)?.Trim() ?? string.Empty));
            if (!groups.TryGetValue(key, out var rows))
            {
                groups.Add(key, rows = []);
            }
            rows.Add(row);
        }
        // Counts the rows placed in groups, which at this point are exactly the train rows.
        var eligibleCount = groups.Values.Sum(rows => rows.Count);
        if (eligibleCount == 0)
        {
            warnings.Add("No row carries a training class, so every row is score-only.");
        }

        // Skipped when no row can train, so AssignValidationGroups always sees at least one group.
        if (options.IncludeGroupedSplit && eligibleCount > 0)
        {
            AssignValidationGroups(groups, split, eligibleCount, options, warnings);
        }
        // Read after validation is assigned, so normalization never learns from validation rows.
        var trainRows = Enumerable.Range(0, table.RowCount).Where(row => split[row] == TrainSplit).ToArray();
        var validationCount = split.Count(value => value == ValidationSplit);

        // Fitted normalization learns from train rows only; validation and score-only rows are
        // transformed with the frozen parameters.
        var normalizationService = new PredictionFeatureNormalizationService();
        var normalization = normalizationService.Fit(table, features, options.Normalization, trainRows, out var fitMessages);
        // Every row, score-only rows included, is transformed with the parameters fitted on the
        // train rows.
        var normalized = normalizationService.Apply(table, features, normalization, out var applyMessages);
        warnings.AddRange(fitMessages);
        warnings.AddRange(applyMessages);

        // Outcome first, then groups, then features; a group column that is also a feature appears
        // only once.
        var dataColumns = new[] { outcomeColumn }
            .Concat(groupColumns)
            .Concat(features)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The split column is built from the per-row array, one value per table row.
        var data = normalized.SelectColumns(dataColumns)
            .WithColumns(TableColumn.FromString(SplitColumn, split));
        // The split column goes second, right after the outcome.
        data = data.SelectColumns(new[] { outcomeColumn, SplitColumn }.Concat(dataColumns.Skip(1)).ToArray());

        // The path is made absolute so the returned Files list does not depend on the current
        // directory.
        var fullFolder = Path.GetFullPath(folder);
        Directory.CreateDirectory(fullFolder);
        var dataPath = Path.Combine(fullFolder, "data.csv");
        var schemaPath = Path.Combine(fullFolder, "schema.json");
        var readmePath = Path.Combine(fullFolder, "README.md");
        await new AnalysisTableCsvExporter().ExportAsync(data, dataPath).ConfigureAwait(false);

        // Built before the schema so that the schema and readme reuse the same counts and warning
        // list.
        var result = new TrainingBundleExportResult
        {
            Files = [dataPath, schemaPath, readmePath],
            RowCount = table.RowCount,
            TrainRowCount = trainRows.Length,
            ValidationRowCount = validationCount,
            ScoreOnlyRowCount = table.RowCount - eligibleCount,
            GroupCount = groups.Count,
            FeatureCount = features.Length,
            Warnings = warnings
        };
        // Property names of this anonymous object become the JSON keys, camelCased by JsonOptions,
        // so renaming a member changes the file's contract.
        var schema = new
        {
            SchemaVersion = 1,
            BundleKind = "talbevia-training-bundle",
            options.DatasetName,
            CreatedUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            DataFile = "data.csv",
            OutcomeColumn = outcomeColumn,
            SplitColumn,
            SplitValues = new[] { TrainSplit, ValidationSplit, ScoreOnlySplit },
            FeatureColumns = features,
            GroupColumns = groupColumns,
            options.UseCellObjectHoldout,
            options.OutcomeScopeColumn,
            options.OutcomeScopeValue,
            options.ClassLabels,
            TrainingClassLabels = trainingSet.Order(StringComparer.Ordinal).ToArray(),
            options.ClassSelection,
            Normalization = normalization,
            options.IncludeGroupedSplit,
            options.ValidationFraction,
            options.SplitSeed,
            result.RowCount,
            result.TrainRowCount,
            result.ValidationRowCount,
            result.ScoreOnlyRowCount,
            result.GroupCount,
            result.FeatureCount,
            result.Warnings
        };
        await File.WriteAllTextAsync(schemaPath, JsonSerializer.Serialize(schema, JsonOptions)).ConfigureAwait(false);
        await File.WriteAllTextAsync(readmePath, BuildReadme(options, outcomeColumn, groupColumns, normalization, result)).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Groups are ordered by key, shuffled with the seed, and moved whole into validation until it
    /// holds the requested share of fit-eligible rows. At least one group always stays in train.
    /// </summary>
    private static void AssignValidationGroups(
        Dictionary<string, List<int>> groups,
        string?[] split,
        int eligibleCount,
        TrainingBundleOptions options,
        List<string> warnings)
    {
        // A single group cannot be split while still keeping one group in train.
        if (groups.Count < 2)
        {
            warnings.Add("All fit-eligible rows share one group, so no validation rows were held out.");
            return;
        }

        // Dictionary order is not guaranteed, so groups are sorted by key first; only then does
        // the seeded shuffle give a repeatable split.
        var ordered = groups.OrderBy(group => group.Key, StringComparer.Ordinal).Select(group => group.Value).ToArray();
        new Random(options.SplitSeed).Shuffle(ordered);
        // For example, 100 eligible rows at 0.3 give a target of 30; with groups of 12 rows, three
        // groups move and validation holds 36 rows, because groups are never cut.
        var target = (int)Math.Round(eligibleCount * Math.Clamp(options.ValidationFraction, 0.0, 1.0));
        var validationRows = 0;
        // The last shuffled group is never moved, which keeps at least one group in train even at
        // a fraction of 1.
        for (var index = 0; index < ordered.Length - 1 && validationRows < target; index++)
        {
            foreach (var row in ordered[index])
            {
                split[row] = ValidationSplit;
            }
            validationRows += ordered[index].Count;
        }
    }

    /// <summary>
    /// Trims the requested name and returns the column name as stored in the table, or null when
    /// the lookup fails; a null request looks up an empty name.
    /// </summary>
    private static string? ResolveColumn(AnalysisTable table, string column)
        => table.TryGetColumnIndex(column?.Trim() ?? string.Empty, out var index) ? table.Columns[index] : null;

    /// <summary>
    /// Builds the readme from the same counts as schema.json and appends each warning as a quoted
    /// line.
    /// </summary>
    private static string BuildReadme(
        TrainingBundleOptions options,
        string outcomeColumn,
        IReadOnlyList<string> groupColumns,
        PredictionNormalizationOptions normalization,
        TrainingBundleExportResult result)
    {
        var text = new StringBuilder()
            .AppendLine($"# {(string.IsNullOrWhiteSpace(options.DatasetName) ? "Talbevia" : options.DatasetName)} training bundle")
            .AppendLine()
            .AppendLine("- `data.csv`: one row per cell. Columns: the outcome, `split`, the group columns, then the features.")
            .AppendLine("- `schema.json`: the columns, class labels, split settings and fitted normalization parameters.")
            .AppendLine()
            .AppendLine($"Outcome column: `{outcomeColumn}`. Features: {result.FeatureCount:N0}, normalization: {normalization.Kind} (already applied to the feature values).")
            .AppendLine()
            .AppendLine($"`split` is `{TrainSplit}` ({result.TrainRowCount:N0} rows), `{ValidationSplit}` ({result.ValidationRowCount:N0} rows) " +
                $"or `{ScoreOnlySplit}` ({result.ScoreOnlyRowCount:N0} rows). Score-only rows have no training class " +
                "(unlabelled or a score-only control) and must not be used for fitting.");
        // The validation sentence is written only for a grouped split, and its wording follows the
        // same per-row grouping choice made in ExportAsync.
        if (options.IncludeGroupedSplit)
        {
            text.AppendLine()
                .AppendLine(options.UseCellObjectHoldout || groupColumns.Count == 0
                    ? $"Validation rows are individual cells, about {options.ValidationFraction:P0} of fit-eligible rows (seed {options.SplitSeed})."
                    : $"Validation holds whole groups of {string.Join(" + ", groupColumns.Select(column => $"`{column}`"))}, " +
                      $"about {options.ValidationFraction:P0} of fit-eligible rows across {result.GroupCount:N0} group(s) (seed {options.SplitSeed}); " +
                      "no group appears on both sides.");
        }
        foreach (var warning in result.Warnings)
        {
            text.AppendLine().AppendLine("> " + warning);
        }
        return text.ToString();
    }
}
