/*
 * Adds to the main window view model a private record bundling an analysis table, boolean arrays
 * and two counts.
 */
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Record equality compares the arrays and the list by reference, not by their contents.
    /// </summary>
    private sealed record HealthGatePreviewSnapshot(
        AnalysisTable Table,
        bool[] PrimaryMembership,
        bool[] IncludedMembership,
        IReadOnlyList<bool[]> RowsBeforeSteps,
        int PrimaryCount,
        int IncludedCount);
}
