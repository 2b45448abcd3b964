/*
 * Metadata conflict policies plus string identifiers for metadata pseudo-column kinds and
 * transforms.
 */
namespace Talbevia.Core.Models;

/// <summary>
/// WarnAndBlank is zero, so an unset policy defaults to warning and blanking.
/// </summary>
public enum MetadataConflictPolicy
{
    WarnAndBlank = 0,
    WarnAndUseFirst = 1,
    Error = 2
}

public static class MetadataPseudoColumnKinds
{
    public const string Source = "source";
    public const string Concatenate = "concatenate";
    public const string NormalizedPlate = "normalized_plate";
    public const string NormalizedWell = "normalized_well";
    public const string Row = "row";
    public const string Column = "column";
}

public static class MetadataPseudoColumnTransforms
{
    public const string RemoveDilution = "remove_dilution";
}
