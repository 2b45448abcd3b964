namespace Talbevia.Core.Models;

/// <summary>Describes a fields-of-view grid and its physical field dimensions.</summary>
public sealed record FieldOfViewGridLayout
{
    public int Columns { get; init; } = 1;
    /// <summary>
    /// Null leaves the row count unspecified.
    /// </summary>
    public int? Rows { get; init; }
    public double FieldWidth { get; init; }
    public double FieldHeight { get; init; }
    /// <summary>
    /// Field numbering starts at one unless an initializer sets it.
    /// </summary>
    public int FirstFieldIndex { get; init; } = 1;
}
