/*
 * Record tying a value to a plate and well; only Plate lacks an empty-string default.
 */
namespace Talbevia.Core.Models;

public sealed record ManualMetadataValueDefinition
{
    public string Plate { get; init; }
    public string Well { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
}
