/*
 * Keeps a set of datasets keyed by Id, with one cell-level source dataset and aggregates derived
 * from it. The active pointer marks the dataset currently in use. SetCellDataset must run before
 * SetAggregatedDataset, because every aggregate's ParentId must equal the current cell dataset's
 * Id. RemoveDerivedDatasets clears the aggregates and returns the active pointer to the cell
 * dataset.
 */
namespace Talbevia.Core.Models;

public sealed class AnalysisDatasetWorkspace
{
    /// <summary>
    /// Ids are compared ignoring case, so registering "A1" after "a1" replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, AnalysisDataset> _datasets =
        new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<AnalysisDataset> Datasets => _datasets.Values;

    public string? CellDatasetId { get; private set; }

    public string? ActiveDatasetId { get; private set; }

    /// <summary>
    /// Null when no id is set or the id is not in the dictionary.
    /// </summary>
    public AnalysisDataset? CellDataset => TryGet(CellDatasetId);

    public AnalysisDataset? ActiveDataset => TryGet(ActiveDatasetId);

    public void SetCellDataset(AnalysisDataset dataset)
    {
        ArgumentNullException.ThrowIfNull(dataset);

        if (dataset.Level != DatasetHierarchyLevel.Cell)
        {
            throw new ArgumentException(
                "The source dataset must be cell-level.", nameof(dataset));
        }

        // Register throws on a blank Id before either pointer changes. Aggregates registered for
        // an earlier cell dataset stay in the dictionary.
        Register(dataset);
        CellDatasetId = dataset.Id;
        ActiveDatasetId = dataset.Id;
    }

    public void SetAggregatedDataset(AnalysisDataset dataset, bool makeActive = true)
    {
        ArgumentNullException.ThrowIfNull(dataset);

        if (dataset.Level == DatasetHierarchyLevel.Cell)
        {
            throw new ArgumentException(
                "Use SetCellDataset for a cell-level dataset.", nameof(dataset));
        }

        // Checked before the parent link, so a missing source dataset throws this error rather
        // than the mismatch error.
        if (string.IsNullOrWhiteSpace(CellDatasetId))
        {
            throw new InvalidOperationException(
                "Register the source cell dataset before an aggregate.");
        }

        // A null ParentId never matches, because CellDatasetId is known not to be blank here.
        if (!string.Equals(
            dataset.ParentId,
            CellDatasetId,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The aggregate does not reference the current cell dataset.");
        }

        Register(dataset);

        // With makeActive false, the aggregate is stored but the active dataset stays as it was.
        if (makeActive)
        {
            ActiveDatasetId = dataset.Id;
        }
    }

    public bool SetActiveDataset(string datasetId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(datasetId);

        // An unknown id returns false and leaves ActiveDatasetId unchanged; a blank id throws
        // instead.
        if (!_datasets.ContainsKey(datasetId))
        {
            return false;
        }

        ActiveDatasetId = datasetId;
        return true;
    }

    public void RemoveDerivedDatasets()
    {
        // The ids are copied into an array first, so that no entry is removed while the dictionary
        // is being enumerated.
        var derivedIds = _datasets.Values
            .Where(dataset => dataset.Level != DatasetHierarchyLevel.Cell)
            .Select(dataset => dataset.Id)
            .ToArray();

        foreach (var id in derivedIds)
        {
            _datasets.Remove(id);
        }

        // This becomes null if no cell dataset was ever set.
        ActiveDatasetId = CellDatasetId;
    }

    private void Register(AnalysisDataset dataset)
    {
        if (string.IsNullOrWhiteSpace(dataset.Id))
        {
            throw new ArgumentException("Dataset IDs cannot be blank.", nameof(dataset));
        }

        _datasets[dataset.Id] = dataset;
    }

    private AnalysisDataset? TryGet(string? id)
        => string.IsNullOrWhiteSpace(id) || !_datasets.TryGetValue(id, out var dataset)
            ? null
            : dataset;
}
