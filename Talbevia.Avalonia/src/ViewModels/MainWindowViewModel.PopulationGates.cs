/*
 * Manages the ordered list of population gates on the main window: creating, copying, removing and
 * reordering them, and keeping an up-to-date preview of how the loaded sample rows fall into those
 * gates. Each gate in the list has OnPopulationGatePropertyChanged subscribed for as long as it is
 * a member, so edits flow into a bounds conversion on a log-scale toggle, an option resync for the
 * selected gate, a preview rebuild and a queued save. BuildPopulationPreview compiles every gate
 * against the sample table and assigns each row one label, with later gates in list order
 * overriding earlier matches. It also counts pass, total and missing rows for the selected gate.
 * The scatter overlays for the Health gate plots are built here too, while the population overlay
 * collection is always emptied.
 */
using System.ComponentModel;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Copies every setting of the selected gate except the name, which is made unique, and the
    /// colour, which comes from the next palette entry. The polygon points go into a new array, so
    /// the copy has its own point list.
    /// </summary>
    private void DuplicatePopulationGate()
    {
        if (SelectedPopulationGate is null)
        {
            return;
        }

        var source = SelectedPopulationGate;
        var duplicate = new PopulationGateViewModel(
            BuildUniquePopulationGateName(source.Name),
            ToHex(NextPopulationColor()),
            source.SourceKey,
            source.XColumn,
            source.YColumn,
            source.XMinimum,
            source.XMaximum,
            source.YMinimum,
            source.YMaximum,
            source.Shape,
            source.UseLog10,
            source.PolygonPoints.ToArray());
        // AddPopulationGate selects a gate only when nothing is selected, so the copy is selected
        // explicitly afterwards.
        AddPopulationGate(duplicate);
        SelectedPopulationGate = duplicate;
        BuildPopulationPreview();
        SavePlateMapMemoryIfReady(force: true);
        StatusMessage = $"Copied population gate {source.Name}.";
    }

    private void RemovePopulationGate()
    {
        if (SelectedPopulationGate is null)
        {
            return;
        }

        // The index is taken before removal so the selection can move to a neighbour. Removing
        // index 2 of three gates leaves two, and Clamp(2, 0, 1) = 1 selects the new last gate.
        // Removing index 0 selects the gate that moved into slot 0.
        var removedIndex = PopulationGates.IndexOf(SelectedPopulationGate);
        RemovePopulationGate(SelectedPopulationGate);
        SelectedPopulationGate = PopulationGates.Count == 0
            ? null
            : PopulationGates[Math.Clamp(removedIndex, 0, PopulationGates.Count - 1)];
        BuildPopulationPreview();
        SavePlateMapMemoryIfReady(force: true);
    }

    private void MovePopulationGateUp()
    {
        MoveSelectedPopulationGate(-1);
    }

    private void MovePopulationGateDown()
    {
        MoveSelectedPopulationGate(1);
    }

    /// <summary>
    /// CanExecute check for moving up: the selected gate must be in the list and not already first.
    /// </summary>
    private bool CanMoveSelectedPopulationGateUp()
    {
        return SelectedPopulationGate is not null
            && PopulationGates.IndexOf(SelectedPopulationGate) > 0;
    }

    /// <summary>
    /// When nothing is selected, or the selection is not in the list, IndexOf gives -1 and the
    /// check fails, so the command is disabled.
    /// </summary>
    private bool CanMoveSelectedPopulationGateDown()
    {
        var currentIndex = SelectedPopulationGate is null
            ? -1
            : PopulationGates.IndexOf(SelectedPopulationGate);
        return currentIndex >= 0 && currentIndex < PopulationGates.Count - 1;
    }

    /// <summary>
    /// delta is -1 for up and +1 for down. Any move that would leave the list bounds, or a
    /// selection not found in the list, is ignored without a message.
    /// </summary>
    private void MoveSelectedPopulationGate(int delta)
    {
        if (SelectedPopulationGate is null)
        {
            return;
        }

        var currentIndex = PopulationGates.IndexOf(SelectedPopulationGate);
        var targetIndex = currentIndex + delta;
        if (currentIndex < 0 || targetIndex < 0 || targetIndex >= PopulationGates.Count)
        {
            return;
        }

        // The selection is held before the move and set again afterwards, so it stays on the moved
        // gate.
        var selected = SelectedPopulationGate;
        PopulationGates.Move(currentIndex, targetIndex);
        SelectedPopulationGate = selected;
        BuildPopulationPreview();
        UpdatePopulationGateCommandState();
        SavePlateMapMemoryIfReady(force: true);
        // The position is shown 1-based: moving the gate at index 1 up gives targetIndex 0 and the
        // message "priority 1".
        StatusMessage = $"Moved {selected.Name} to priority {targetIndex + 1:N0}.";
    }

    /// <summary>
    /// Builds a new gate using the selected gate as its template, or the last gate when nothing is
    /// selected. Each column falls back through the listed candidates: the template's value, then
    /// the main gate columns, the inferred nuclear columns and the threshold column. The Y column
    /// can also fall back to the chosen X column. Bounds and shape come from the template when
    /// there is one. Otherwise they come from the loaded data.
    /// </summary>
    private PopulationGateViewModel CreateDefaultPopulationGate(string name)
    {
        var source = SelectedPopulationGate ?? PopulationGates.LastOrDefault();
        var sourceKey = FirstNonBlank(source?.SourceKey, "health");
        var xColumn = FirstNonBlank(
            source?.XColumn,
            GateXColumn,
            _lastProfile?.InferredMapping.NuclearAreaColumn,
            ThresholdSourceColumn);
        var yColumn = FirstNonBlank(
            source?.YColumn,
            GateYColumn,
            _lastProfile?.InferredMapping.NuclearIntensityColumn,
            ThresholdSourceColumn,
            xColumn);
        var useLog10 = source?.UseLog10 ?? GateUseLog10;
        // Bounds are measured from the rows of the gate's source when a table and both columns
        // exist. They are still computed when a template exists, but the template's bound text is
        // listed first below.
        var sourceRowIndices = GetPopulationSourceRowIndices(sourceKey);
        var bounds = _lastSampleTable is not null
            && !string.IsNullOrWhiteSpace(xColumn)
            && !string.IsNullOrWhiteSpace(yColumn)
                ? BuildDefaultGateBounds(_lastSampleTable, sourceRowIndices, xColumn, yColumn, useLog10)
                : new GateBounds("1", "4", "1", "6");
        return new PopulationGateViewModel(
            name,
            ToHex(NextPopulationColor()),
            sourceKey,
            xColumn,
            yColumn,
            FirstNonBlank(source?.XMinimum, bounds.XMinimum),
            FirstNonBlank(source?.XMaximum, bounds.XMaximum),
            FirstNonBlank(source?.YMinimum, bounds.YMinimum),
            FirstNonBlank(source?.YMaximum, bounds.YMaximum),
            source?.Shape ?? PopulationGateShape.Rectangle,
            useLog10,
            source?.PolygonPoints.ToArray() ?? Array.Empty<PopulationGatePoint>());
    }

    /// <summary>
    /// The handler is attached before the gate joins the list, so no edit to a member goes unseen.
    /// The four commands are refreshed because their CanExecute depends on the count and on the
    /// selection.
    /// </summary>
    private void AddPopulationGate(PopulationGateViewModel gate)
    {
        gate.PropertyChanged += OnPopulationGatePropertyChanged;
        PopulationGates.Add(gate);
        SelectedPopulationGate ??= gate;
        DuplicatePopulationGateCommand.RaiseCanExecuteChanged();
        RemovePopulationGateCommand.RaiseCanExecuteChanged();
        MovePopulationGateUpCommand.RaiseCanExecuteChanged();
        MovePopulationGateDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Detaches the handler so edits to a removed gate no longer rebuild the preview. The selection
    /// is left unchanged, and callers pick a new one.
    /// </summary>
    private void RemovePopulationGate(PopulationGateViewModel gate)
    {
        gate.PropertyChanged -= OnPopulationGatePropertyChanged;
        PopulationGates.Remove(gate);
        DuplicatePopulationGateCommand.RaiseCanExecuteChanged();
        RemovePopulationGateCommand.RaiseCanExecuteChanged();
        MovePopulationGateUpCommand.RaiseCanExecuteChanged();
        MovePopulationGateDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Clear does not detach the handlers itself, so every gate is unsubscribed first.
    /// </summary>
    private void ClearPopulationGates()
    {
        foreach (var gate in PopulationGates)
        {
            gate.PropertyChanged -= OnPopulationGatePropertyChanged;
        }

        PopulationGates.Clear();
        SelectedPopulationGate = null;
        UpdatePopulationGateCommandState();
    }

    /// <summary>
    /// Adds "Population 1" only when no gates were remembered, the list is empty and a sample table
    /// is loaded. Called from BuildPopulationPreview once data is present.
    /// </summary>
    private void EnsureDefaultPopulationGate()
    {
        if (_hasRememberedPopulationGates || PopulationGates.Count > 0 || _lastSampleTable is null)
        {
            return;
        }

        AddPopulationGate(CreateDefaultPopulationGate("Population 1"));
    }

    /// <summary>
    /// The order of checks matters. Preview outputs are ignored first. Then edits made while
    /// converting scales are ignored, because each of the four bound assignments would otherwise
    /// rebuild the preview. A log toggle is then converted and falls through to a single rebuild.
    /// </summary>
    private void OnPopulationGatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The count and summary properties are results of the preview. Reacting to them would
        // rebuild the preview from its own output.
        if (IsPopulationGatePreviewProperty(e.PropertyName))
        {
            return;
        }

        if (_isTransformingGateScale)
        {
            return;
        }

        if (string.Equals(e.PropertyName, nameof(PopulationGateViewModel.UseLog10), StringComparison.Ordinal)
            && sender is PopulationGateViewModel gate)
        {
            // UseLog10 already holds the new value, so the old scale is its negation. Turning log
            // on passes fromLog10 false and toLog10 true.
            TransformPopulationGateBounds(gate, fromLog10: !gate.UseLog10, toLog10: gate.UseLog10);
        }

        // A rename only refreshes labels and overlays and queues a save. The preview counts are
        // not rebuilt.
        if (string.Equals(e.PropertyName, nameof(PopulationGateViewModel.Name), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(PopulationGateViewModel.DisplayName), StringComparison.Ordinal))
        {
            OnPopulationGateSelectionChanged();
            QueuePlateMapMemorySave();
            return;
        }

        // Only edits to the selected gate resync the source and shape pickers. Edits to any gate
        // still rebuild the preview below.
        if (sender == SelectedPopulationGate)
        {
            SyncSelectedPopulationOptions();
        }

        BuildPopulationPreview();
        QueuePlateMapMemorySave();
        RefreshConfigurationStatuses();
    }

    /// <summary>
    /// Rewrites the four bound texts and any polygon points from one scale to the other. Nothing
    /// happens when the two scales are the same.
    /// </summary>
    private void TransformPopulationGateBounds(
        PopulationGateViewModel gate,
        bool fromLog10,
        bool toLog10)
    {
        if (fromLog10 == toLog10)
        {
            return;
        }

        // The flag makes OnPopulationGatePropertyChanged ignore the bound assignments below. The
        // finally block clears it even if a conversion throws, so later edits are not silently
        // ignored.
        _isTransformingGateScale = true;
        try
        {
            gate.XMinimum = TransformGateBoundText(gate.XMinimum, fromLog10, toLog10);
            gate.XMaximum = TransformGateBoundText(gate.XMaximum, fromLog10, toLog10);
            gate.YMinimum = TransformGateBoundText(gate.YMinimum, fromLog10, toLog10);
            gate.YMaximum = TransformGateBoundText(gate.YMaximum, fromLog10, toLog10);
            if (gate.PolygonPoints.Count > 0)
            {
                gate.ReplacePolygon(gate.PolygonPoints
                    .Select(point => TransformGatePoint(point, fromLog10, toLog10))
                    .ToArray());
            }
        }
        finally
        {
            _isTransformingGateScale = false;
        }
    }

    /// <summary>
    /// Names the properties that the preview writes. They are matched with an ordinal comparison
    /// against the PropertyChanged name.
    /// </summary>
    private static bool IsPopulationGatePreviewProperty(string? propertyName)
    {
        return string.Equals(propertyName, nameof(PopulationGateViewModel.PassCount), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(PopulationGateViewModel.TotalCount), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(PopulationGateViewModel.MissingCount), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(PopulationGateViewModel.FractionLabel), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(PopulationGateViewModel.Summary), StringComparison.Ordinal);
    }

    private void UpdatePopulationGateCommandState()
    {
        DuplicatePopulationGateCommand.RaiseCanExecuteChanged();
        RemovePopulationGateCommand.RaiseCanExecuteChanged();
        MovePopulationGateUpCommand.RaiseCanExecuteChanged();
        MovePopulationGateDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Rebuilds the three fixed source choices with their row counts. The selected key comes from
    /// the selected gate, then from the previous option, then from "health".
    /// </summary>
    private void RefreshPopulationSourceOptions()
    {
        var selectedKey = SelectedPopulationGate?.SourceKey ?? _selectedPopulationSourceOption?.Key ?? "health";
        var rowCount = _lastSampleTable?.RowCount ?? 0;
        int primaryCount;
        int includedCount;
        // The cached counts are used only when the snapshot was computed for this exact table
        // instance. Otherwise every row is tested against the primary gate and against all enabled
        // Health gates.
        if (_lastSampleTable is not null
            && _healthGatePreviewSnapshot is not null
            && ReferenceEquals(_healthGatePreviewSnapshot.Table, _lastSampleTable))
        {
            primaryCount = _healthGatePreviewSnapshot.PrimaryCount;
            includedCount = _healthGatePreviewSnapshot.IncludedCount;
        }
        else
        {
            primaryCount = 0;
            includedCount = 0;
            if (_lastSampleTable is not null)
            {
                for (var i = 0; i < _lastSampleTable.RowCount; i++)
                {
                    if (IsInsidePrimaryGate(_lastSampleTable, i))
                    {
                        primaryCount++;
                    }

                    if (IsInsideAllEnabledHealthGates(_lastSampleTable, i))
                    {
                        includedCount++;
                    }
                }
            }
        }

        var options = new List<PopulationSourceOptionViewModel>
        {
            new("health", "Health gate", $"{primaryCount:N0} / {rowCount:N0} preview cells"),
            new("included", "All Health gates", $"{includedCount:N0} / {rowCount:N0} preview cells"),
            new("all", "All detected cells", $"{rowCount:N0} preview cells")
        };

        // A gate saved with a key outside the three fixed ones gets an extra "Saved source" entry,
        // so its key can still be selected.
        if (SelectedPopulationGate is not null
            && !options.Any(option => string.Equals(option.Key, SelectedPopulationGate.SourceKey, StringComparison.OrdinalIgnoreCase)))
        {
            options.Add(new PopulationSourceOptionViewModel(
                SelectedPopulationGate.SourceKey,
                SelectedPopulationGate.SourceKey,
                "Saved source"));
        }

        ReplaceCollection(PopulationSourceOptions, options);
        // If the key matches no option, the first option ("health") is chosen.
        var selectedOption = options.FirstOrDefault(option => string.Equals(option.Key, selectedKey, StringComparison.OrdinalIgnoreCase))
            ?? options.FirstOrDefault();
        if (!ReferenceEquals(_selectedPopulationSourceOption, selectedOption))
        {
            _selectedPopulationSourceOption = selectedOption;
            OnPropertyChanged(nameof(SelectedPopulationSourceOption));
        }
    }

    /// <summary>
    /// The shape picker falls back to the first shape option when no gate is selected.
    /// </summary>
    private void SyncSelectedPopulationOptions()
    {
        RefreshPopulationSourceOptions();

        var shapeOption = PopulationShapeOptions
            .FirstOrDefault(option => option.Shape == SelectedPopulationGate?.Shape)
            ?? PopulationShapeOptions.FirstOrDefault();
        if (!ReferenceEquals(_selectedPopulationShapeOption, shapeOption))
        {
            _selectedPopulationShapeOption = shapeOption;
            OnPropertyChanged(nameof(SelectedPopulationShapeOption));
        }

        OnPopulationGateSelectionChanged();
    }

    /// <summary>
    /// Raises change notifications for the computed bound and axis-label properties, then rebuilds
    /// the overlays.
    /// </summary>
    private void OnPopulationGateSelectionChanged()
    {
        OnPropertyChanged(nameof(PopulationGateXMinimumValue));
        OnPropertyChanged(nameof(PopulationGateXMaximumValue));
        OnPropertyChanged(nameof(PopulationGateYMinimumValue));
        OnPropertyChanged(nameof(PopulationGateYMaximumValue));
        OnPropertyChanged(nameof(PopulationGateXAxisLabel));
        OnPropertyChanged(nameof(PopulationGateYAxisLabel));
        RefreshScatterGateOverlays();
    }

    /// <summary>
    /// The main Health scatter shows the steps without the primary gate. The step plot is filled
    /// only when a step is selected, and the population overlay list is always emptied.
    /// </summary>
    private void RefreshScatterGateOverlays()
    {
        ReplaceCollection(
            HealthScatterGateOverlays,
            BuildScatterGateOverlays(GateXColumn, GateYColumn, includePrimaryHealthGate: false, currentHealthGateStep: null));
        ReplaceCollection(
            HealthGateStepGateOverlays,
            SelectedHealthGateStep is null
                ? Array.Empty<ScatterGateOverlayViewModel>()
                : BuildScatterGateOverlays(
                    SelectedHealthGateStep.XColumn,
                    SelectedHealthGateStep.YColumn,
                    includePrimaryHealthGate: true,
                    currentHealthGateStep: SelectedHealthGateStep));
        ReplaceCollection(PopulationScatterGateOverlays, Array.Empty<ScatterGateOverlayViewModel>());
    }

    /// <summary>
    /// With no current step, every step that has its overlay switched on and the same axes is
    /// drawn. With a current step, only the steps before it are drawn, and the primary gate is
    /// added first when the caller asks for it and its axes match.
    /// </summary>
    private IReadOnlyList<ScatterGateOverlayViewModel> BuildScatterGateOverlays(
        string xColumn,
        string yColumn,
        bool includePrimaryHealthGate,
        HealthGateStepViewModel? currentHealthGateStep)
    {
        if (!ShowGateOverlays
            || string.IsNullOrWhiteSpace(xColumn)
            || string.IsNullOrWhiteSpace(yColumn))
        {
            return Array.Empty<ScatterGateOverlayViewModel>();
        }

        var overlays = new List<ScatterGateOverlayViewModel>();
        if (includePrimaryHealthGate
            && ShowPrimaryHealthGateOverlay
            && AxesMatch(GateXColumn, GateYColumn, xColumn, yColumn))
        {
            var primaryName = currentHealthGateStep is null
                ? "Primary Health gate"
                : "Primary Health gate (upstream)";
            if (TryBuildScatterGateOverlay(
                    primaryName,
                    "#62C7B4",
                    GateXColumn,
                    GateYColumn,
                    GateXMinimumValue,
                    GateXMaximumValue,
                    GateYMinimumValue,
                    GateYMaximumValue,
                    PopulationGateShape.Rectangle,
                    Array.Empty<PopulationGatePoint>(),
                    GateUseLog10,
                    isPrimary: true,
                    out var primaryOverlay))
            {
                overlays.Add(primaryOverlay!);
            }
        }

        // overlayIndex advances for every step, including skipped ones, so each step keeps the
        // same number and palette colour whichever steps are drawn. For steps A, B and C with C
        // current, A and B get indices 0 and 1, and C is skipped.
        var overlayIndex = 0;
        foreach (var step in HealthGateSteps)
        {
            var isPreviousHealthStep = IsPreviousHealthGateStep(step, currentHealthGateStep);
            if (currentHealthGateStep is not null && !isPreviousHealthStep)
            {
                overlayIndex++;
                continue;
            }

            if (ReferenceEquals(step, currentHealthGateStep)
                || !step.ShowOverlay
                || !AxesMatch(step.XColumn, step.YColumn, xColumn, yColumn))
            {
                overlayIndex++;
                continue;
            }

            // Palette entries are offset by two from the step index.
            var color = ToHex(PopulationPalette(overlayIndex + 2));
            if (TryBuildScatterGateOverlay(
                    BuildHealthGateOverlayName(step, overlayIndex, isPreviousHealthStep),
                    color,
                    step.XColumn,
                    step.YColumn,
                    ParseUnboundedMinimum(step.XMinimum),
                    ParseUnboundedMaximum(step.XMaximum),
                    ParseUnboundedMinimum(step.YMinimum),
                    ParseUnboundedMaximum(step.YMaximum),
                    PopulationGateShape.Rectangle,
                    Array.Empty<PopulationGatePoint>(),
                    step.UseLog10,
                    isPrimary: false,
                    out var overlay))
            {
                overlays.Add(overlay!);
            }

            overlayIndex++;
        }

        return overlays;
    }

    /// <summary>
    /// Returns true only when both steps are in HealthGateSteps and the step comes earlier in the
    /// list. Returns false when there is no current step.
    /// </summary>
    private bool IsPreviousHealthGateStep(
        HealthGateStepViewModel step,
        HealthGateStepViewModel? currentHealthGateStep)
    {
        if (currentHealthGateStep is null)
        {
            return false;
        }

        var stepIndex = HealthGateSteps.IndexOf(step);
        var currentIndex = HealthGateSteps.IndexOf(currentHealthGateStep);
        return stepIndex >= 0
            && currentIndex >= 0
            && stepIndex < currentIndex;
    }

    /// <summary>
    /// A step named "Nuclei" at index 1 gives "Health gate 2: Nuclei", or "Previous gate 2: Nuclei"
    /// when it precedes the current step.
    /// </summary>
    private static string BuildHealthGateOverlayName(
        HealthGateStepViewModel step,
        int zeroBasedIndex,
        bool isPreviousHealthStep)
    {
        var healthGateNumber = zeroBasedIndex + 1;
        var name = FirstNonBlank(step.Name, $"Health gate {healthGateNumber:N0}");
        return isPreviousHealthStep
            ? $"Previous gate {healthGateNumber:N0}: {name}"
            : $"Health gate {healthGateNumber:N0}: {name}";
    }

    /// <summary>
    /// The overlay is always created. The result says whether it is drawable: a polygon needs at
    /// least three points, and a rectangle needs valid bounds. Callers add the overlay only on
    /// true.
    /// </summary>
    private static bool TryBuildScatterGateOverlay(
        string name,
        string colorHex,
        string xColumn,
        string yColumn,
        double xMinimum,
        double xMaximum,
        double yMinimum,
        double yMaximum,
        PopulationGateShape shape,
        IReadOnlyList<PopulationGatePoint> polygonPoints,
        bool useLog10,
        bool isPrimary,
        out ScatterGateOverlayViewModel? overlay)
    {
        overlay = new ScatterGateOverlayViewModel(
            name,
            colorHex,
            xColumn,
            yColumn,
            xMinimum,
            xMaximum,
            yMinimum,
            yMaximum,
            shape,
            polygonPoints,
            useLog10,
            isPrimary,
            IsVisible: true);
        return shape == PopulationGateShape.Polygon
            ? polygonPoints.Count >= 3
            : HasValidRectangleBounds(xMinimum, xMaximum, yMinimum, yMaximum);
    }

    /// <summary>
    /// The bounds must be ordered, may be equal, and must contain no NaN. The rectangle is rejected
    /// only when all four sides are unbounded: (-∞, +∞, -∞, +∞) fails, while (-∞, 5, -∞, +∞)
    /// passes.
    /// </summary>
    private static bool HasValidRectangleBounds(
        double xMinimum,
        double xMaximum,
        double yMinimum,
        double yMaximum)
    {
        return xMinimum <= xMaximum
            && yMinimum <= yMaximum
            && !double.IsNaN(xMinimum)
            && !double.IsNaN(xMaximum)
            && !double.IsNaN(yMinimum)
            && !double.IsNaN(yMaximum)
            && (!double.IsNegativeInfinity(xMinimum)
                || !double.IsPositiveInfinity(xMaximum)
                || !double.IsNegativeInfinity(yMinimum)
                || !double.IsPositiveInfinity(yMaximum));
    }

    /// <summary>
    /// A blank left axis never matches. Column names are compared ignoring case.
    /// </summary>
    private static bool AxesMatch(string leftX, string leftY, string rightX, string rightY)
    {
        return !string.IsNullOrWhiteSpace(leftX)
            && !string.IsNullOrWhiteSpace(leftY)
            && string.Equals(leftX, rightX, StringComparison.OrdinalIgnoreCase)
            && string.Equals(leftY, rightY, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets a rectangle on the selected gate from two corners given in any order. For x values 8
    /// and 2, the minimum becomes the formatted 2 and the maximum the formatted 8. The shape is
    /// switched to Rectangle before the bounds are written.
    /// </summary>
    public void SetPopulationGateBounds(
        double xMinimum,
        double xMaximum,
        double yMinimum,
        double yMaximum)
    {
        if (SelectedPopulationGate is null)
        {
            return;
        }

        SelectedPopulationGate.Shape = PopulationGateShape.Rectangle;
        SelectedPopulationGate.XMinimum = FormatUserNumber(Math.Min(xMinimum, xMaximum));
        SelectedPopulationGate.XMaximum = FormatUserNumber(Math.Max(xMinimum, xMaximum));
        SelectedPopulationGate.YMinimum = FormatUserNumber(Math.Min(yMinimum, yMaximum));
        SelectedPopulationGate.YMaximum = FormatUserNumber(Math.Max(yMinimum, yMaximum));
        BuildPopulationPreview();
        SavePlateMapMemoryIfReady(force: true);
    }

    /// <summary>
    /// Lists with fewer than three points are ignored and leave the gate unchanged.
    /// </summary>
    public void SetPopulationGatePolygon(IReadOnlyList<PopulationGatePoint> points)
    {
        if (SelectedPopulationGate is null || points.Count < 3)
        {
            return;
        }

        SelectedPopulationGate.Shape = PopulationGateShape.Polygon;
        SelectedPopulationGate.ReplacePolygon(points);
        BuildPopulationPreview();
        SavePlateMapMemoryIfReady(force: true);
        RefreshConfigurationStatuses();
    }

    /// <summary>
    /// Source options are refreshed first, so the label lookup at the end sees the current counts.
    /// Every gate is then compiled in list order, with its index as priority. Each row's population
    /// is assigned lazily, once per rebuild. The bars and the scatter facets share those
    /// assignments, while the counts are taken for the selected gate alone.
    /// </summary>
    private void BuildPopulationPreview()
    {
        RefreshPopulationSourceOptions();

        if (_lastSampleTable is null || _lastProfile is null)
        {
            ReplaceCollection(PopulationPlotPoints, Array.Empty<ScatterPlotPoint>());
            ReplaceCollection(PopulationClassBars, Array.Empty<PopulationClassBarViewModel>());
            ReplaceCollection(PopulationLegend, Array.Empty<PopulationSegmentViewModel>());
            PopulationSummary = "Inspect a feature table to define populations.";
            return;
        }

        // May add the first default gate now that a table and profile are loaded.
        EnsureDefaultPopulationGate();
        var gate = SelectedPopulationGate;
        if (gate is null || string.IsNullOrWhiteSpace(gate.XColumn) || string.IsNullOrWhiteSpace(gate.YColumn))
        {
            ReplaceCollection(PopulationPlotPoints, Array.Empty<ScatterPlotPoint>());
            PopulationSummary = "Choose a population gate and X/Y columns.";
            return;
        }

        var gates = PopulationGates.ToArray();
        var compiledGates = new CompiledPopulationGate[gates.Length];
        for (var i = 0; i < gates.Length; i++)
        {
            compiledGates[i] = CompilePopulationGate(gates[i], priority: i);
        }

        // If the selected gate is not in the list, it is compiled on its own with priority 0 so it
        // can still be counted.
        var selectedCompiledGate = compiledGates.FirstOrDefault(candidate => candidate.ViewModel == gate)
            ?? CompilePopulationGate(gate, priority: 0);
        // The cache starts with every entry null. ??= fills an entry on the first request for that
        // row.
        var assignmentCache = new PopulationPreviewAssignment[_lastSampleTable.RowCount];
        // Each row is assigned once per preview and reused by the bars, the scatter and the counts.
        PopulationPreviewAssignment GetAssignment(int rowIndex) =>
            assignmentCache[rowIndex] ??= AssignPreviewPopulation(rowIndex, compiledGates);
        BuildPopulationClassBars(compiledGates, GetAssignment);
        var colorLookup = BuildPopulationColors(gates);
        var sourceCount = 0;
        var missingCount = 0;
        var passCount = 0;

        // Only rows in the selected gate's source are counted. With 100 rows, 60 of them in the
        // Health gate, 5 of those with an invalid X or Y, and 30 inside the gate, the summary
        // reads 30 / 60 and the missing count is 5.
        for (var rowIndex = 0; rowIndex < _lastSampleTable.RowCount; rowIndex++)
        {
            if (!IsPopulationSourceMatch(rowIndex, gate.SourceKey))
            {
                continue;
            }

            sourceCount++;
            if (!TryGetPopulationGateValues(rowIndex, selectedCompiledGate, out var x, out var y))
            {
                missingCount++;
                continue;
            }

            if (selectedCompiledGate.Definition.Contains(x, y))
            {
                passCount++;
            }
        }

        RebuildPopulationScatterFacets(gate, selectedCompiledGate, colorLookup, GetAssignment);
        gate.SetPreview(passCount, sourceCount, missingCount);
        OnPopulationGateSelectionChanged();

        var sourceLabel = PopulationSourceOptions.FirstOrDefault(option => string.Equals(option.Key, gate.SourceKey, StringComparison.OrdinalIgnoreCase))?.Label ?? gate.SourceKey;
        PopulationSummary =
            $"{passCount:N0} / {sourceCount:N0} loaded preview cells assigned to {gate.Name} from {sourceLabel}. Export applies the saved gate to all matching rows.";
    }

    /// <summary>
    /// Lists the table rows whose source matches the key, in row order. The result is empty when no
    /// table is loaded.
    /// </summary>
    private IReadOnlyList<int> GetPopulationSourceRowIndices(string sourceKey)
    {
        if (_lastSampleTable is null)
        {
            return Array.Empty<int>();
        }

        var rows = new List<int>(_lastSampleTable.RowCount);
        for (var rowIndex = 0; rowIndex < _lastSampleTable.RowCount; rowIndex++)
        {
            if (IsPopulationSourceMatch(rowIndex, sourceKey))
            {
                rows.Add(rowIndex);
            }
        }

        return rows;
    }

    /// <summary>
    /// Any key other than "all" and "included", including "health" and unknown saved keys, uses the
    /// primary gate test.
    /// </summary>
    private bool IsPopulationSourceMatch(int rowIndex, string sourceKey)
    {
        if (_lastSampleTable is null)
        {
            return false;
        }

        return sourceKey switch
        {
            "all" => true,
            "included" => IsInsideAllEnabledHealthGates(_lastSampleTable, rowIndex),
            _ => IsInsidePrimaryGate(_lastSampleTable, rowIndex)
        };
    }

    /// <summary>
    /// Pairs the gate definition with the numeric value and validity arrays of its two columns.
    /// When a column is absent or not numeric, its arrays stay null and every row counts as missing
    /// for this gate.
    /// </summary>
    private CompiledPopulationGate CompilePopulationGate(PopulationGateViewModel gate, int priority)
    {
        var definition = BuildPopulationGateDefinition(gate, priority, gate.GetOutputColumn());
        double[]? xValues = null;
        bool[]? xValid = null;
        double[]? yValues = null;
        bool[]? yValid = null;
        if (_lastSampleTable is not null)
        {
            if (_lastSampleTable.TryGetNumericColumn(gate.XColumn, out var xColumn))
            {
                xValues = xColumn.Values;
                xValid = xColumn.IsValid;
            }

            if (_lastSampleTable.TryGetNumericColumn(gate.YColumn, out var yColumn))
            {
                yValues = yColumn.Values;
                yValid = yColumn.IsValid;
            }
        }

        return new CompiledPopulationGate(gate, definition, xValues, xValid, yValues, yValid);
    }

    /// <summary>
    /// Returns values only when both columns resolved and both cells in this row are valid. In
    /// every other case x and y are set to 0 and the result is false.
    /// </summary>
    private static bool TryGetPopulationGateValues(
        int rowIndex,
        CompiledPopulationGate gate,
        out double x,
        out double y)
    {
        if (gate.XValues is not null
            && gate.XIsValid is not null
            && gate.YValues is not null
            && gate.YIsValid is not null)
        {
            if (gate.XIsValid[rowIndex] && gate.YIsValid[rowIndex])
            {
                x = gate.XValues[rowIndex];
                y = gate.YValues[rowIndex];
                return true;
            }
            x = 0;
            y = 0;
            return false;
        }

        x = 0;
        y = 0;
        return false;
    }

    /// <summary>
    /// Gathers the gate view models in priority order so the fraction facets use the same colours
    /// as the scatter.
    /// </summary>
    private void BuildPopulationClassBars(
        IReadOnlyList<CompiledPopulationGate> gates,
        Func<int, PopulationPreviewAssignment> getAssignment)
    {
        if (_lastSampleTable is null || _lastProfile is null)
        {
            ReplaceCollection(PopulationClassBars, Array.Empty<PopulationClassBarViewModel>());
            ReplaceCollection(PopulationLegend, Array.Empty<PopulationSegmentViewModel>());
            return;
        }

        var gateViewModels = new PopulationGateViewModel[gates.Count];
        for (var index = 0; index < gates.Count; index++)
        {
            gateViewModels[index] = gates[index].ViewModel;
        }

        var colorLookup = BuildPopulationColors(gateViewModels);
        RebuildPopulationFractionFacets(colorLookup, getAssignment);
    }

    /// <summary>
    /// Labels a row with the name of the last gate in list order whose source contains the row and
    /// whose shape contains its values. For gate A with source "health" and gate B with source
    /// "all", a row inside both gets B's name. A row inside some gate's source but no gate gets
    /// "Healthy". A row outside every gate's source keeps "Debris".
    /// </summary>
    private PopulationPreviewAssignment AssignPreviewPopulation(
        int rowIndex,
        IReadOnlyList<CompiledPopulationGate> gates)
    {
        if (gates.Count == 0)
        {
            // With no gates, every row is "Ungated".
            return new PopulationPreviewAssignment("Ungated", false);
        }

        var matchedAnySource = false;
        var debrisLabel = "Debris";
        var healthyLabel = "Healthy";
        var selectedLabel = string.Empty;
        foreach (var compiledGate in gates)
        {
            var gate = compiledGate.ViewModel;
            var matchesSource = IsPopulationSourceMatch(rowIndex, gate.SourceKey);
            matchedAnySource |= matchesSource;
            if (matchesSource)
            {
                var source = ResolvePopulationGateSource(gate.SourceKey);
                debrisLabel = FirstNonBlank(source.OutsideLabel, debrisLabel);
            }

            if (matchesSource
                && TryGetPopulationGateValues(rowIndex, compiledGate, out var x, out var y)
                && compiledGate.Definition.Contains(x, y))
            {
                // A later match overwrites an earlier one, which is what gives later gates
                // priority. A blank gate name is labelled "Population".
                selectedLabel = FirstNonBlank(gate.Name, "Population");
            }
        }

        if (!string.IsNullOrWhiteSpace(selectedLabel))
        {
            return new PopulationPreviewAssignment(selectedLabel, true);
        }

        return new PopulationPreviewAssignment(matchedAnySource ? healthyLabel : debrisLabel, false);
    }

    /// <summary>
    /// The four reserved labels get fixed colours. Gate names are matched ignoring case, so a gate
    /// named "healthy" keeps the reserved grey, and of two gates with the same name only the first
    /// sets the colour.
    /// </summary>
    private Dictionary<string, Color> BuildPopulationColors(IReadOnlyList<PopulationGateViewModel> gates)
    {
        var colors = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase)
        {
            ["Debris"] = Color.Parse("#D98C7A"),
            ["Healthy"] = Color.Parse("#7F8A94"),
            ["Other"] = Color.Parse("#7F8A94"),
            ["Ungated"] = Color.Parse("#7F8A94")
        };
        foreach (var gate in gates)
        {
            if (!colors.ContainsKey(gate.Name))
            {
                // The palette index is the current dictionary count, so the first gate passes
                // PopulationPalette(4) as the fallback for a colour text that does not parse.
                colors[gate.Name] = TryParseColor(gate.ColorHex, PopulationPalette(colors.Count));
            }
        }

        return colors;
    }
}
