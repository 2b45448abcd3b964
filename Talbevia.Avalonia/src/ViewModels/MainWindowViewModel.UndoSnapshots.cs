/*
 * Declares private nested records for the view model: preview sample rows and groups, and
 * immutable snapshots of gate, threshold and health-gate step settings.
 */
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using System.Collections.Generic;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Value type pairing a row index with its score; record equality compares both fields.
    /// </summary>
    private readonly record struct PreviewSampleRow(int Index, ulong Score);
    private sealed record PreviewSampleGroup(string Key, ulong Score, IReadOnlyList<PreviewSampleRow> Rows);
    /// <summary>
    /// Axis bounds and the threshold value are stored as strings, not parsed numbers. Record
    /// equality compares the two list members with their own Equals, not item by item.
    /// </summary>
    private sealed record GateUndoSnapshot(
        string Label,
        string GateXColumn,
        string GateYColumn,
        string GateXMinimum,
        string GateXMaximum,
        string GateYMinimum,
        string GateYMaximum,
        bool GateUseLog10,
        string MarkerName,
        string ThresholdSourceColumn,
        string ThresholdValue,
        ThresholdDirection ThresholdDirection,
        bool ThresholdUseLog10,
        int SelectedHealthGateStepIndex,
        IReadOnlyList<HealthGateStepSnapshot> HealthGateSteps,
        IReadOnlyList<PopulationGateViewModel> PopulationGates);

    /// <summary>
    /// Holds one step's axis columns and bounds, plus its enabled flag and source key.
    /// </summary>
    private sealed record HealthGateStepSnapshot(
        string Name,
        string XColumn,
        string YColumn,
        string XMinimum,
        string XMaximum,
        string YMinimum,
        string YMaximum,
        bool UseLog10,
        bool IsEnabled,
        string SourceKey);

    private sealed partial record MetadataPointerColumnTemplate(string Name, string[] Candidates);
}
