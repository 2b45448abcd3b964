/*
 * Names which source columns carry plate, well, image and intensity data; only the well column has
 * a default name.
 */
namespace Talbevia.Core.Models;

/// <summary>
/// Maps source columns to canonical Talbevia semantics.
/// </summary>
public sealed record FeatureColumnMapping
{
    public string? PlateColumn { get; init; }
    public string WellColumn { get; init; } = "Well";
    public string? RowColumn { get; init; }
    public string? ColumnColumn { get; init; }
    public string? FieldColumn { get; init; }
    public string? ImageColumn { get; init; }
    public string? NuclearAreaColumn { get; init; }
    public string? NuclearIntensityColumn { get; init; }
    /// <summary>
    /// The default dictionary matches keys ordinally ignoring case; a caller-supplied dictionary
    /// keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> MarkerIntensityColumns { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
