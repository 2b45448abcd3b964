/*
 * Immutable dataset record: identifier, optional parent identifier, hierarchy level, table and
 * column descriptors.
 */
namespace Talbevia.Core.Models;

public sealed record AnalysisDataset
{
    public string Id { get; init; } = string.Empty;
    public string? ParentId { get; init; }
    public string Name { get; init; } = string.Empty;
    public DatasetHierarchyLevel Level { get; init; }
    /// <summary>
    /// Without an initializer value, this defaults to a table with no columns and no rows.
    /// </summary>
    public AnalysisTable Table { get; init; } = new(
        Array.Empty<string>(),
        Array.Empty<IReadOnlyDictionary<string, string?>>());
    public IReadOnlyList<DataColumnDescriptor> Columns { get; init; } =
        Array.Empty<DataColumnDescriptor>();
}
