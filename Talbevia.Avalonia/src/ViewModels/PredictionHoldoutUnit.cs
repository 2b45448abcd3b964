namespace Talbevia.Avalonia.ViewModels;

/// <summary>
/// Requested unit for the evaluation-holdout selection.
/// </summary>
public enum PredictionHoldoutUnit
{
    /// <summary>
    /// FieldOfView is zero, so it is the default holdout unit.
    /// </summary>
    FieldOfView,
    Well,
    Plate,
    CellObject,
    Row,
    Column,
    Raft
}
