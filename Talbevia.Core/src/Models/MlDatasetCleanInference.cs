namespace Talbevia.Core.Models;

/// <summary>
/// Join-key column names assumed for an ML class-complete source that names none; the same
/// names the metadata normaliser and joiner fall back to.
/// </summary>
public static class MlDatasetCleanInference
{
    public const string DefaultPlateColumn = "Plate";
    public const string DefaultWellColumn = "Well";
    public const string DefaultRowColumn = "Row";
    public const string DefaultColumnColumn = "Column";
}
