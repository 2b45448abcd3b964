using Talbevia.Core.Models;

namespace Talbevia.Core.Services;

/// <summary>
/// One density source: a table with one row per field of view.
/// </summary>
public sealed record DensityPreviewLoadResult(
    AnalysisTable Table,
    string SourcePath,
    bool UsedCompanionAggregate);

/// <summary>
/// Loads exact per-FOV cell counts for the density preview. A companion aggregate beside the
/// feature table ("&lt;name&gt;_aggregate&lt;ext&gt;") is read as it stands; otherwise the whole
/// feature table is read, identity and cell-count columns only, and its cell rows are counted per
/// field of view.
/// </summary>
public sealed class DensityPreviewTableLoader
{
    private const string CellCountColumn = "CELLSPERFIELD";
    private const string CompanionAggregateSuffix = "_aggregate";

    /// <summary>
    /// The companion aggregate when it exists, else the feature table path itself.
    /// </summary>
    public static string ResolveDensitySourcePath(string featurePath)
        => TryFindCompanionAggregate(featurePath) ?? featurePath;

    public async Task<DensityPreviewLoadResult> LoadAsync(
        string featurePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featurePath);
        var companion = TryFindCompanionAggregate(featurePath);
        if (companion is not null)
        {
            var aggregate = await DelimitedText.LoadAsync(companion, null, null, cancellationToken).ConfigureAwait(false);
            return new DensityPreviewLoadResult(aggregate, companion, UsedCompanionAggregate: true);
        }

        var schema = await new FeatureTableProfiler().ReadSchemaAsync(featurePath, cancellationToken).ConfigureAwait(false);
        var mapping = schema.InferredMapping;
        var identityColumns = new[] { mapping.PlateColumn, mapping.WellColumn, mapping.RowColumn, mapping.ColumnColumn, mapping.FieldColumn }
            .OfType<string>()
            .ToArray();
        var loadedColumns = FeatureColumnLoadPolicy.BuildRequiredColumnSet(
            identityColumns.Concat(ResolvedFeatureColumns.DefaultCellCountColumns));
        var cells = await DelimitedText.LoadAsync(featurePath, null, loadedColumns.Contains, cancellationToken).ConfigureAwait(false);
        return new DensityPreviewLoadResult(
            CountCellsPerField(cells, mapping, identityColumns),
            featurePath,
            UsedCompanionAggregate: false);
    }

    /// <summary>
    /// Loads each path in order and stacks the tables; columns merge by name.
    /// </summary>
    public async Task<DensityPreviewBatchLoadResult> LoadManyAsync(
        IReadOnlyList<string> featurePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(featurePaths);
        var results = new List<DensityPreviewLoadResult>(featurePaths.Count);
        foreach (var featurePath in featurePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await LoadAsync(featurePath, cancellationToken).ConfigureAwait(false));
        }

        return new DensityPreviewBatchLoadResult(
            AnalysisTable.Concatenate(results.Select(result => result.Table).ToArray()),
            results.Select(result => result.SourcePath).ToArray(),
            results.Any(result => result.UsedCompanionAggregate));
    }

    private static string? TryFindCompanionAggregate(string featurePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(featurePath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(featurePath)) ?? string.Empty;
        var companion = Path.Combine(
            folder,
            Path.GetFileNameWithoutExtension(featurePath) + CompanionAggregateSuffix + Path.GetExtension(featurePath));
        return File.Exists(companion) ? companion : null;
    }

    /// <summary>
    /// One row per distinct plate/well/row/column/FOV text, in first-seen order, keeping those
    /// identity columns. CELLSPERFIELD is the largest count the table reports for the field, or the
    /// number of cell rows when it reports none.
    /// </summary>
    private static AnalysisTable CountCellsPerField(
        AnalysisTable cells,
        FeatureColumnMapping mapping,
        IReadOnlyList<string> identityColumns)
    {
        var keyColumns = new List<TableColumn>();
        foreach (var column in identityColumns)
        {
            if (cells.TryGetColumn(column, out var tableColumn) && !keyColumns.Contains(tableColumn!))
            {
                keyColumns.Add(tableColumn!);
            }
        }

        var reported = ResolvedFeatureColumns.Create(cells, mapping);

        var fieldIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var firstRows = new List<int>();
        var rowCounts = new List<int>();
        var reportedCounts = new List<int?>();
        for (var row = 0; row < cells.RowCount; row++)
        {
            var key = string.Join('\u001f', keyColumns.Select(column => column.GetString(row)?.Trim()));
            if (!fieldIndex.TryGetValue(key, out var field))
            {
                field = firstRows.Count;
                fieldIndex.Add(key, field);
                firstRows.Add(row);
                rowCounts.Add(0);
                reportedCounts.Add(null);
            }

            rowCounts[field]++;
            if (reported.ReadCellCount(row) is { } count)
            {
                reportedCounts[field] = Math.Max(reportedCounts[field] ?? 0, count);
            }
        }

        var cellCounts = rowCounts.Select((rowCount, field) => reportedCounts[field] ?? rowCount).ToArray();
        return cells
            .SelectColumns(keyColumns.Select(column => column.Name).ToArray())
            .SelectRows(firstRows)
            .WithColumns(TableColumn.FromInt(CellCountColumn, cellCounts));
    }
}
