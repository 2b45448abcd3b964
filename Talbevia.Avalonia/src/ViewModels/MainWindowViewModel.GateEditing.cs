/*
 * Prepares class-labelled tables for prediction and shows prediction results, and edits the gates
 * drawn on the health scatter plots: the primary gate bounds, the list of health gate steps, the
 * population gates and the set of selected cells. Gate edits call PushGateUndo before they change
 * anything, so each snapshot on _gateUndoStack holds the state from before that edit.
 * UndoLastGateEdit pops a snapshot and rebuilds the steps and population gates from it. While it
 * does so, _isApplyingGateUndo makes PushGateUndo ignore any push. Code that sets all four primary
 * bounds raises _isApplyingPrimaryGateBounds around the assignments, and SetGateBounds and
 * ResetPrimaryHealthGate then call OnGateBoundsChanged once. ReconcileSegmentedMaskGates remaps
 * remembered gate columns onto the columns of a newly loaded table.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using OpenCvSharp;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Builds on the evaluation table and narrows it only when the class column is the image-check
    /// column and a scope is set. If the table has a scoped image-check column, its labels become
    /// the class column and only rows with a label are kept. If not, rows are kept when their scope
    /// cell matches the scope. Example: for scope "Nuclei", scope cells "nuclei", " Nuclei " and
    /// "Cells" keep rows 0 and 1, because each cell is trimmed and compared ignoring case. With
    /// neither column, the full evaluation table is returned.
    /// </summary>
    private AnalysisTable BuildPredictionTrainingTable(
        AnalysisTable sourceTable, string classColumn)
    {
        AnalysisTable evaluationTable = BuildPredictionEvaluationTable(sourceTable, classColumn);
        string scope = EffectivePredictionAnnotationScope;
        // Other class columns, or a blank scope, train on every row of the evaluation table.
        if (!string.Equals(classColumn, ImageCheckColumnName, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(scope))
        {
            return evaluationTable;
        }

        string scopedColumn = GetScopedImageCheckColumnName(scope);
        if (evaluationTable.TryGetColumnIndex(scopedColumn, out int scopedIndex))
        {
            // The array spans every row, so the new column lines up with evaluationTable.
            // SelectRows runs only after WithColumns, which keeps each label on its own row.
            string?[] active = new string?[evaluationTable.RowCount];
            List<int> labelledRows = new();
            for (int row = 0; row < evaluationTable.RowCount; row++)
            {
                // The trimmed value is what gets stored, so " good " is kept as "good".
                string? value = evaluationTable.GetString(row, scopedIndex)?.Trim();
                if (IsMissingAnnotationValue(value))
                {
                    continue;
                }
                active[row] = value;
                labelledRows.Add(row);
            }
            AnalysisTable activeColumn = AnalysisTable.FromCells(
                new[] { ImageCheckColumnName }, active, evaluationTable.RowCount);
            return evaluationTable.WithColumns(new[] { activeColumn.TableColumns[0] })
                .SelectRows(labelledRows);
        }

        // With no scoped column, rows are filtered by the shared scope column. If that column is
        // missing too, nothing is filtered.
        if (!evaluationTable.TryGetColumnIndex(
            ImageCheckScopeColumnName,
            out int scopeIndex))
        {
            return evaluationTable;
        }
        List<int> evidenceRows = new();
        for (int row = 0; row < evaluationTable.RowCount; row++)
        {
            if (string.Equals(
                evaluationTable.GetString(row, scopeIndex)?.Trim(),
                scope,
                StringComparison.OrdinalIgnoreCase))
            {
                evidenceRows.Add(row);
            }
        }
        return evaluationTable.SelectRows(evidenceRows);
    }

    /// <summary>
    /// Returns a copy of sourceTable with the class column rebuilt, or an empty table when no
    /// profile has been loaded. Image-check labels are taken as they are, and missing annotations
    /// become null. For any other class column, a blank cell is filled from the well's metadata or
    /// the manual plate map.
    /// </summary>
    private AnalysisTable BuildPredictionEvaluationTable(
        AnalysisTable sourceTable,
        string classColumn)
    {
        if (_lastProfile == null)
        {
            return new AnalysisTable(Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>());
        }

        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        ResolvedFeatureColumns resolved = GetResolvedPreviewFeatureColumns(sourceTable, _lastProfile.InferredMapping);
        // One entry per source row. This array becomes the single replacement column passed to
        // WithColumns.
        string?[] values = new string?[sourceTable.RowCount];
        bool isImageCheckColumn = string.Equals(
            classColumn,
            ImageCheckColumnName,
            StringComparison.OrdinalIgnoreCase);
        for (int row = 0; row < sourceTable.RowCount; row++)
        {
            // The boolean result is not checked. A non-blank value read here is kept unchanged.
            sourceTable.TryGetString(row, classColumn, out string? value);
            if (isImageCheckColumn)
            {
                // Image-check labels are never filled from metadata or the plate map.
                values[row] = IsMissingAnnotationValue(value) ? null : value;
                continue;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                string well = resolved.ReadWell(row);
                string plate = resolved.ReadPlate(row);
                IReadOnlyDictionary<string, string>? metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
                // The order of preference is the metadata value under the class column name, then
                // the metadata class-layout value, then the well's manual plate-map marker.
                // Example: a blank cell whose metadata has no class entry but has layout "B" gets
                // "B". The plate map is used only when both metadata values are blank.
                value = FirstNonBlank(
                    TryReadMetadataValue(metadata, classColumn),
                    TryReadMetadataValue(metadata, MetadataClassLayoutColumn),
                    _manualPlateMap.TryGetValue(well, out var marker) ? marker : string.Empty);
            }
            values[row] = value;
        }
        // The column keeps the name classColumn, and it is the only column handed to WithColumns.
        AnalysisTable activeClassColumn = AnalysisTable.FromCells(
            new[] { classColumn }, values, sourceTable.RowCount);
        return sourceTable.WithColumns(new[] { activeClassColumn.TableColumns[0] });
    }

    /// <summary>
    /// Copies a finished evaluation into the bound collections and the summary line. When no class
    /// roles exist yet, they are seeded from the result's labels. Roles that already exist are left
    /// as they are and are used for the observed-class text.
    /// </summary>
    private void ApplyPredictionResult(ClassificationEvaluationResult result)
    {
        if (PredictionClassRoles.Count == 0 && result.ClassLabels.Count > 0)
        {
            ApplyPredictionClassSelection(new PredictionClassSelection
            {
                TrainingClassLabels = result.ClassLabels
            });
        }
        IReadOnlyList<string> observedLabels = PredictionClassRoles.Count > 0
            ? PredictionClassRoles.Select(role => role.ClassLabel).ToArray()
            : result.ClassLabels;
        PredictionObservedClassSummary = BuildObservedClassSummary(observedLabels);
        ReplaceCollection(
            PredictionClassMetrics,
            result.ClassMetrics.Select(metric => new PredictionClassMetricViewModel(metric)));
        // Only non-empty confusion cells are shown, up to 100 of them. Feature statistics are cut
        // to the first 16 below.
        ReplaceCollection(
            PredictionConfusionCells,
            result.ConfusionMatrix.Cells
                .Where(cell => cell.Count > 0)
                .Take(100)
                .Select(cell => new PredictionConfusionCellViewModel(cell)));
        ReplaceCollection(
            PredictionFeatureStatistics,
            result.FeatureStatistics
                .Take(16)
                .Select(statistic => new PredictionFeatureStatisticViewModel(statistic)));
        PredictionVisualizationData = result.Visualizations;
        PredictionConfusionMatrix = result.ConfusionMatrix;
        string warningText = result.Warnings.Count == 0
            ? string.Empty
            : " " + string.Join(" ", result.Warnings);
        // Skipped rows and skipped features are added into one count. For example, 3 skipped rows
        // and 2 skipped features are shown as "5 skipped diagnostics".
        int skippedCount = result.SkippedRows.Count + result.SkippedFeatures.Count;
        PredictionSummary = result.IsTrained
            ? $"{result.LayoutKind} {result.ModelFamily}: accuracy {result.Accuracy:P1}, macro F1 {result.MacroF1:P1}; " +
              $"{result.TrainingRowCount:N0} train / {result.TestRowCount:N0} test rows; {skippedCount:N0} skipped diagnostics.{warningText}"
            : $"No model trained. Usable rows {result.UsableRowCount:N0}; " +
              $"skipped diagnostics {skippedCount:N0}.{warningText}";
    }

    private void ApplyPredictionScoreOnlySummaries(
        IReadOnlyList<PredictionScoreOnlyClassSummary> summaries)
    {
        ReplaceCollection(
            PredictionScoreOnlyClassSummaries,
            summaries.Select(
                summary => new PredictionScoreOnlyClassSummaryViewModel(summary)));
    }
    /// <summary>
    /// Puts back the placeholder text, empties every result collection, and replaces the
    /// visualization data and confusion matrix with new empty objects. PredictionSummary is not
    /// changed here.
    /// </summary>
    private void ClearPredictionResults()
    {
        PredictionObservedClassSummary =
            "Observed outcome classes will appear after the dataset is evaluated.";
        ReplaceCollection(
            PredictionClassMetrics,
            Array.Empty<PredictionClassMetricViewModel>());
        ReplaceCollection(
            PredictionScoreOnlyClassSummaries,
            Array.Empty<PredictionScoreOnlyClassSummaryViewModel>());
        ReplaceCollection(
            PredictionConfusionCells,
            Array.Empty<PredictionConfusionCellViewModel>());
        ReplaceCollection(
            PredictionFeatureStatistics,
            Array.Empty<PredictionFeatureStatisticViewModel>());
        PredictionVisualizationData = new ClassificationVisualizationData();
        PredictionConfusionMatrix = new ClassificationConfusionMatrix();
    }

    /// <summary>
    /// Blank labels are dropped, then duplicates are removed and the rest sorted by ordinal
    /// comparison. When every label is a single ASCII letter and the upper-cased letters form an
    /// unbroken run, the summary is written as a range. Otherwise it lists up to 12 labels.
    /// </summary>
    private static string BuildObservedClassSummary(IReadOnlyList<string> classLabels)
    {
        string[] labels = classLabels
            .Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(label => label, StringComparer.Ordinal)
            .ToArray();
        if (labels.Length == 0)
        {
            return "No outcome classes were observed in the selected source column.";
        }

        bool singleLetterLabelsOnly = labels.All(
            label => label.Length == 1 && char.IsAsciiLetter(label[0]));
        if (singleLetterLabelsOnly)
        {
            // Upper-casing can merge labels: "a" and "A" are two distinct ordinal labels but
            // become the single letter A.
            char[] letters = labels.Select(label => char.ToUpperInvariant(label[0]))
                .Distinct()
                .Order()
                .ToArray();
            // The run is unbroken when each letter equals the first letter plus its index. B, C, D
            // passes, while A, C fails and falls through to the plain list.
            bool contiguousRange = letters.Select((letter, index) => letter == letters[0] + index)
                .All(value => value);
            if (contiguousRange)
            {
                string range = letters.Length == 1
                    ? letters[0].ToString()
                    : $"{letters[0]}–{letters[^1]}";
                // Example: letters B–D give "Observed outcome classes: B–D (3)." followed by the
                // note that no A records were present.
                string missingAText = letters[0] == 'A'
                    ? string.Empty
                    : " No A records were present.";
                return $"Observed outcome classes: {range} ({letters.Length:N0}). " +
                    $"Classes come directly from the source data.{missingAText}";
            }
        }
        string preview = string.Join(", ", labels.Take(12));
        // With 15 labels, the first 12 are listed followed by " and 3 more".
        string more = labels.Length > 12 ? $" and {labels.Length - 12:N0} more" : string.Empty;
        return $"Observed outcome classes ({labels.Length:N0}): {preview}{more}. " +
            "Classes come directly from the source data.";
    }

    /// <summary>
    /// The values are put in order before formatting, so a drag from right to left still stores min
    /// ≤ max. SetGateBounds(5, 2, …) gives an X minimum from 2 and a maximum from 5. The formatted
    /// strings are compared to the current ones, and a call that changes nothing returns early
    /// without adding an undo entry.
    /// </summary>
    public void SetGateBounds(double xMinimum, double xMaximum, double yMinimum, double yMaximum)
    {
        string xMin = FormatUserNumber(Math.Min(xMinimum, xMaximum));
        string xMax = FormatUserNumber(Math.Max(xMinimum, xMaximum));
        string yMin = FormatUserNumber(Math.Min(yMinimum, yMaximum));
        string yMax = FormatUserNumber(Math.Max(yMinimum, yMaximum));
        if (string.Equals(GateXMinimum, xMin, StringComparison.Ordinal) &&
            string.Equals(GateXMaximum, xMax, StringComparison.Ordinal) &&
            string.Equals(GateYMinimum, yMin, StringComparison.Ordinal) &&
            string.Equals(GateYMaximum, yMax, StringComparison.Ordinal))
        {
            return;
        }

        // The snapshot is taken before the four assignments, so undo brings back the previous
        // bounds.
        PushGateUndo("Primary Health gate");
        _isApplyingPrimaryGateBounds = true;
        try
        {
            GateXMinimum = xMin;
            GateXMaximum = xMax;
            GateYMinimum = yMin;
            GateYMaximum = yMax;
        }
        finally
        {
            // The finally block lowers the flag even if a setter throws. OnGateBoundsChanged then
            // runs once for all four values.
            _isApplyingPrimaryGateBounds = false;
        }
        OnGateBoundsChanged();
    }

    /// <summary>
    /// Selects or deselects the point by key, compared ignoring case. Deselecting removes the cell
    /// entry and every scatter point that builds the same key. Selecting adds the point to both
    /// collections.
    /// </summary>
    public void ToggleSelectedGatePoint(ScatterPlotPoint point)
    {
        string key = BuildSelectedCellKey(point);
        SelectedCellViewModel? existing = SelectedCells.FirstOrDefault(
            cell => string.Equals(cell.Key, key, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            SelectedCells.Remove(existing);
            ReplaceCollection(
                SelectedScatterPoints,
                SelectedScatterPoints.Where(selected =>
                    !string.Equals(BuildSelectedCellKey(selected), key, StringComparison.OrdinalIgnoreCase)));
            StatusMessage = "Removed selected cell " + existing.Title + ".";
        }
        else
        {
            SelectedCells.Add(new SelectedCellViewModel(point, key));
            SelectedScatterPoints.Add(point);
            // SelectedCells[^1] is the cell just added above.
            StatusMessage = "Selected cell " + SelectedCells[^1].Title + ".";
        }
        ClearSelectedCellsCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedCellsSummary));
    }

    /// <summary>
    /// Returns early when nothing is selected, so no command or property notifications are raised.
    /// </summary>
    private void ClearSelectedCells()
    {
        if (SelectedCells.Count == 0 && SelectedScatterPoints.Count == 0)
        {
            return;
        }
        SelectedCells.Clear();
        ReplaceCollection(SelectedScatterPoints, Array.Empty<ScatterPlotPoint>());
        ClearSelectedCellsCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedCellsSummary));
    }

    /// <summary>
    /// The key is the image reference, or else the label, or else a composite of well, field of
    /// view and coordinates. G17 keeps X and Y to full double precision, so two points that differ
    /// only in the last digit get different keys.
    /// </summary>
    private static string BuildSelectedCellKey(ScatterPlotPoint point)
    {
        return FirstNonBlank(
            point.ImageReference,
            point.Label,
            $"{point.Well}|{point.FieldOfView}|{point.X:G17}|{point.Y:G17}").Trim();
    }

    public void UndoLastGateEditFromShortcut()
    {
        if (CanUndoGateEdit())
        {
            UndoLastGateEdit();
        }
    }

    /// <summary>
    /// The undo snapshot is pushed first. The new step starts with empty bounds, no log scale and
    /// source "manual". X falls back from the gate column to the inferred nuclear-area column to
    /// the threshold source. Y tries the same kind of chain and finally uses the X column.
    /// </summary>
    private void AddHealthGate()
    {
        PushGateUndo("Add Health gate");
        string xColumn = FirstNonBlank(GateXColumn, _lastProfile?.InferredMapping.NuclearAreaColumn, ThresholdSourceColumn);
        string yColumn = FirstNonBlank(GateYColumn, _lastProfile?.InferredMapping.NuclearIntensityColumn, ThresholdSourceColumn, xColumn);
        HealthGateStepViewModel step = CreateHealthGateStep(
            BuildUniqueHealthGateName("Gate"),
            xColumn,
            yColumn,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            false,
            "manual");
        AddHealthGateStep(step);
        SelectedHealthGateStep = step;
        BuildHealthGatePreview();
        QueuePlateMapMemorySave();
    }

    private void DuplicateHealthGate()
    {
        if (SelectedHealthGateStep == null)
        {
            return;
        }

        // The copy takes every field of the selected step, and its name is made unique from the
        // source name.
        PushGateUndo("Copy Health gate");
        HealthGateStepViewModel source = SelectedHealthGateStep;
        HealthGateStepViewModel step = CreateHealthGateStep(
            BuildUniqueHealthGateName(source.Name),
            source.XColumn,
            source.YColumn,
            source.XMinimum,
            source.XMaximum,
            source.YMinimum,
            source.YMaximum,
            source.UseLog10,
            source.SourceKey);
        // IsEnabled is not a parameter of CreateHealthGateStep, so it is copied after the step is
        // created.
        step.IsEnabled = source.IsEnabled;
        AddHealthGateStep(step);
        SelectedHealthGateStep = step;
        BuildHealthGatePreview();
        QueuePlateMapMemorySave();
    }

    private void RemoveHealthGate()
    {
        if (SelectedHealthGateStep == null)
        {
            return;
        }

        PushGateUndo("Remove Health gate");
        // The index is read before removal, so the selection moves to the step that takes its
        // place. Example: with three steps, removing index 2 leaves two, and the clamp selects
        // index 1. Removing the only step clears the selection.
        int index = HealthGateSteps.IndexOf(SelectedHealthGateStep);
        RemoveHealthGateStep(SelectedHealthGateStep);
        SelectedHealthGateStep = HealthGateSteps.Count == 0
            ? null
            : HealthGateSteps[Math.Clamp(index, 0, HealthGateSteps.Count - 1)];
        BuildHealthGatePreview();
        QueuePlateMapMemorySave();
    }

    /// <summary>
    /// The undo push comes first, so this whole clear can be undone. The save is forced rather than
    /// queued, and both remembered-gate flags are set before the collections are emptied.
    /// </summary>
    private void ClearAllGates()
    {
        PushGateUndo("Clear all gates");
        ClearSelectedCells();
        ResetPrimaryHealthGate();
        _hasRememberedHealthGateSteps = true;
        _hasRememberedPopulationGates = true;
        ClearHealthGateSteps();
        ClearPopulationGates();
        SelectedHealthGateStep = null;
        SelectedPopulationGate = null;
        BuildHealthGatePreview();
        BuildHealthGateStepPlot();
        BuildPopulationPreview();
        MarkGateDependentPreviewsDirty();
        RefreshVisibleGateDependentPreviews();
        RefreshScatterGateOverlays();
        SavePlateMapMemoryIfReady(force: true);
        StatusMessage = "Cleared remembered gates for this analysis.";
    }

    private void ResetPrimaryHealthGate()
    {
        // Unlike AddHealthGate, neither fallback chain uses the threshold source column.
        string xColumn = FirstNonBlank(GateXColumn, _lastProfile?.InferredMapping.NuclearAreaColumn);
        string yColumn = FirstNonBlank(GateYColumn, _lastProfile?.InferredMapping.NuclearIntensityColumn, xColumn);
        // Default bounds are computed from the sample table only when it is loaded and both
        // columns are known. Otherwise the fixed bounds 1–4 on X and 1–6 on Y are used.
        GateBounds defaults = _lastSampleTable != null && !string.IsNullOrWhiteSpace(xColumn) && !string.IsNullOrWhiteSpace(yColumn)
            ? BuildDefaultGateBounds(_lastSampleTable, xColumn, yColumn, GateUseLog10)
            : new GateBounds("1", "4", "1", "6");
        _isApplyingPrimaryGateBounds = true;
        try
        {
            GateXColumn = xColumn;
            GateYColumn = yColumn;
            GateXMinimum = defaults.XMinimum;
            GateXMaximum = defaults.XMaximum;
            GateYMinimum = defaults.YMinimum;
            GateYMaximum = defaults.YMaximum;
        }
        finally
        {
            _isApplyingPrimaryGateBounds = false;
        }
        // Auto-fit is turned on and the axis labels are refreshed, because the columns may have
        // changed. This method pushes no undo entry of its own.
        GateAutoFitView = true;
        OnGateBoundsChanged();
        OnPropertyChanged(nameof(GateXAxisLabel));
        OnPropertyChanged(nameof(GateYAxisLabel));
    }

    private bool CanUndoGateEdit()
    {
        return _gateUndoStack.Count > 0;
    }

    /// <summary>
    /// Returns early while a snapshot is being applied, so property changes made during undo add no
    /// new entries.
    /// </summary>
    private void PushGateUndo(string label)
    {
        if (_isApplyingGateUndo)
        {
            return;
        }

        _gateUndoStack.Push(CaptureGateUndoSnapshot(label));
        UpdateGateUndoState();
    }

    private GateUndoSnapshot CaptureGateUndoSnapshot(string label)
    {
        // -1 records that no step was selected. UndoLastGateEdit turns it back into the first
        // step, if there is one.
        int selectedIndex = SelectedHealthGateStep == null ? -1 : HealthGateSteps.IndexOf(SelectedHealthGateStep);
        return new GateUndoSnapshot(
            FirstNonBlank(label, "Gate edit"),
            GateXColumn,
            GateYColumn,
            GateXMinimum,
            GateXMaximum,
            GateYMinimum,
            GateYMaximum,
            GateUseLog10,
            MarkerName,
            ThresholdSourceColumn,
            ThresholdValue,
            ThresholdDirection,
            ThresholdUseLog10,
            selectedIndex,
            HealthGateSteps.Select(step => new HealthGateStepSnapshot(
                step.Name,
                step.XColumn,
                step.YColumn,
                step.XMinimum,
                step.XMaximum,
                step.YMinimum,
                step.YMaximum,
                step.UseLog10,
                step.IsEnabled,
                step.SourceKey)).ToArray(),
            PopulationGates.ToArray());
    }

    /// <summary>
    /// Pops the newest snapshot and restores the primary gate, the steps, the selection, the
    /// population gates and the threshold settings. All of this happens while _isApplyingGateUndo
    /// is raised. The previews are rebuilt only after the flag is lowered.
    /// </summary>
    private void UndoLastGateEdit()
    {
        if (_gateUndoStack.Count == 0)
        {
            return;
        }

        GateUndoSnapshot snapshot = _gateUndoStack.Pop();
        _isApplyingGateUndo = true;
        try
        {
            GateXColumn = snapshot.GateXColumn;
            GateYColumn = snapshot.GateYColumn;
            GateXMinimum = snapshot.GateXMinimum;
            GateXMaximum = snapshot.GateXMaximum;
            GateYMinimum = snapshot.GateYMinimum;
            GateYMaximum = snapshot.GateYMaximum;
            GateUseLog10 = snapshot.GateUseLog10;
            ClearHealthGateSteps();
            foreach (HealthGateStepSnapshot stepSnapshot in snapshot.HealthGateSteps)
            {
                HealthGateStepViewModel step = CreateHealthGateStep(
                    stepSnapshot.Name,
                    stepSnapshot.XColumn,
                    stepSnapshot.YColumn,
                    stepSnapshot.XMinimum,
                    stepSnapshot.XMaximum,
                    stepSnapshot.YMinimum,
                    stepSnapshot.YMaximum,
                    stepSnapshot.UseLog10,
                    stepSnapshot.SourceKey);
                step.IsEnabled = stepSnapshot.IsEnabled;
                AddHealthGateStep(step);
            }
            // The index is checked against the rebuilt list. If it is out of range, the first step
            // is selected, or none when the list is empty.
            SelectedHealthGateStep = snapshot.SelectedHealthGateStepIndex >= 0 && snapshot.SelectedHealthGateStepIndex < HealthGateSteps.Count
                ? HealthGateSteps[snapshot.SelectedHealthGateStepIndex]
                : HealthGateSteps.FirstOrDefault();
            ClearPopulationGates();
            foreach (PopulationGateViewModel gate in snapshot.PopulationGates)
            {
                AddPopulationGate(gate);
            }
            MarkerName = snapshot.MarkerName;
            ThresholdSourceColumn = snapshot.ThresholdSourceColumn;
            ThresholdValue = snapshot.ThresholdValue;
            ThresholdDirection = snapshot.ThresholdDirection;
            ThresholdUseLog10 = snapshot.ThresholdUseLog10;
            _thresholdHasUserEdited = true;
        }
        finally
        {
            _isApplyingGateUndo = false;
        }

        BuildHealthGatePreview();
        BuildHealthGateStepPlot();
        BuildPopulationPreview();
        BuildDensityPreview();
        BuildThresholdPreview();
        UpdateGateUndoState();
        StatusMessage = "Undid " + snapshot.Label + ".";
    }

    /// <summary>
    /// Example: with three entries and "Add Health gate" on top, the text reads "3 gate edit(s) can
    /// be undone. Next: Add Health gate."
    /// </summary>
    private void UpdateGateUndoState()
    {
        UndoGateEditCommand.RaiseCanExecuteChanged();
        GateUndoSummary = _gateUndoStack.Count == 0
            ? "No gate edits to undo."
            : $"{_gateUndoStack.Count:N0} gate edit(s) can be undone. Next: {_gateUndoStack.Peek().Label}.";
    }

    /// <summary>
    /// Turns the current threshold into a health gate step on the threshold column. The step uses
    /// that column for both axes and leaves both Y bounds empty. A greater-than direction sets the
    /// X minimum, and a less-than direction sets the X maximum.
    /// </summary>
    private void AddThresholdToGating()
    {
        if (!CanAddThresholdToGating())
        {
            return;
        }

        PushGateUndo("Add threshold to gating");
        double threshold = ThresholdValueNumber;
        // Log scale is kept only for a finite positive threshold, because the log10 of zero or a
        // negative number is undefined.
        bool useLog10 = ThresholdUseLog10 && threshold > 0 && double.IsFinite(threshold);
        string thresholdText = FormatThresholdGateBound(threshold, useLog10);
        string xMinimum = string.Empty;
        string xMaximum = string.Empty;
        // Any other direction leaves both X bounds empty.
        switch (ThresholdDirection)
        {
            case ThresholdDirection.GreaterThanOrEqual:
            case ThresholdDirection.GreaterThan:
                xMinimum = thresholdText;
                break;
            case ThresholdDirection.LessThanOrEqual:
            case ThresholdDirection.LessThan:
                xMaximum = thresholdText;
                break;
        }
        string stepName = BuildUniqueHealthGateName(FirstNonBlank(
            SelectedThresholdScheme?.Name,
            MarkerName,
            "Threshold"));
        HealthGateStepViewModel step = CreateHealthGateStep(
            stepName,
            ThresholdSourceColumn,
            ThresholdSourceColumn,
            xMinimum,
            xMaximum,
            string.Empty,
            string.Empty,
            useLog10,
            "threshold");
        AddHealthGateStep(step);
        SelectedHealthGateStep = step;
        BuildHealthGatePreview();
        // The threshold preview is rebuilt directly, so its dirty flag is cleared again after
        // MarkGateDependentPreviewsDirty has set it.
        MarkGateDependentPreviewsDirty();
        BuildThresholdPreview();
        _thresholdPreviewDirty = false;
        RefreshVisibleGateDependentPreviews();
        QueuePlateMapMemorySave();
        StatusMessage = "Added " + step.Name + " to Health gating.";
    }

    /// <summary>
    /// Formats the threshold in linear units. When log scale is on, the text is converted with
    /// TransformGateBoundText so it matches a log10 axis.
    /// </summary>
    private string FormatThresholdGateBound(double threshold, bool useLog10)
    {
        string text = FormatUserNumber(threshold);
        if (!useLog10)
        {
            return text;
        }
        return TransformGateBoundText(text, fromLog10: false, toLog10: true);
    }

    /// <summary>
    /// Empties the plotted points when either axis column cannot be resolved. Otherwise it rebuilds
    /// the health scatter facets.
    /// </summary>
    private void BuildScatterSample(AnalysisTable table, FeatureColumnMapping mapping)
    {
        string xColumn = FirstNonBlank(GateXColumn, mapping.NuclearAreaColumn);
        string yColumn = FirstNonBlank(GateYColumn, mapping.NuclearIntensityColumn);
        if (string.IsNullOrWhiteSpace(xColumn) || string.IsNullOrWhiteSpace(yColumn))
        {
            ReplaceCollection(GatePlotPoints, Array.Empty<ScatterPlotPoint>());
            return;
        }

        RebuildHealthScatterFacets();
    }

    /// <summary>
    /// Adapts remembered gates to the columns of a new table. A gate column is kept when it exists.
    /// Otherwise it is rebuilt from the inferred mask family, and any gate whose columns change
    /// gets default bounds. Steps that cannot be resolved are disabled. Population gates that
    /// cannot be resolved are left untouched. Population gates that are remapped become empty
    /// rectangles.
    /// </summary>
    private void ReconcileSegmentedMaskGates(FeatureTableProfile profile, AnalysisTable table)
    {
        IReadOnlyList<string> columns = table.Columns;
        string nuclearAreaColumn = profile.InferredMapping.NuclearAreaColumn ?? string.Empty;
        string nuclearIntensityColumn = profile.InferredMapping.NuclearIntensityColumn ?? string.Empty;
        string primaryX = ResolveAvailableHealthColumn(columns, GateXColumn, nuclearAreaColumn);
        string primaryY = ResolveAvailableHealthColumn(columns, GateYColumn, nuclearIntensityColumn);
        // The primary gate changes only when at least one axis differs and both axes resolve. If
        // either column cannot be found, it keeps its old columns and bounds.
        if ((!string.Equals(primaryX, GateXColumn, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(primaryY, GateYColumn, StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(primaryX) &&
            !string.IsNullOrWhiteSpace(primaryY))
        {
            GateBounds defaults = BuildDefaultGateBounds(table, primaryX, primaryY, GateUseLog10);
            _isApplyingPrimaryGateBounds = true;
            try
            {
                GateXColumn = primaryX;
                GateYColumn = primaryY;
                GateXMinimum = defaults.XMinimum;
                GateXMaximum = defaults.XMaximum;
                GateYMinimum = defaults.YMinimum;
                GateYMaximum = defaults.YMaximum;
            }
            finally
            {
                _isApplyingPrimaryGateBounds = false;
            }
        }

        string maskFamily = GetSegmentedMaskFamily(nuclearAreaColumn);
        foreach (HealthGateStepViewModel step in HealthGateSteps)
        {
            // A step named "Nuclear shape", or with source key "nuclear-shape", is renamed here,
            // before its columns are checked.
            if (string.Equals(step.SourceKey, "nuclear-shape", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(step.Name, "Nuclear shape", StringComparison.OrdinalIgnoreCase))
            {
                step.Name = "Mask shape";
            }
            string xColumn = ResolveRememberedMaskColumn(columns, step.XColumn, maskFamily);
            string yColumn = ResolveRememberedMaskColumn(columns, step.YColumn, maskFamily);
            if (string.IsNullOrWhiteSpace(xColumn) || string.IsNullOrWhiteSpace(yColumn))
            {
                step.IsEnabled = false;
            }
            else if (!string.Equals(xColumn, step.XColumn, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(yColumn, step.YColumn, StringComparison.OrdinalIgnoreCase))
            {
                GateBounds defaults = BuildDefaultGateBounds(table, xColumn, yColumn, step.UseLog10);
                step.XColumn = xColumn;
                step.YColumn = yColumn;
                step.XMinimum = defaults.XMinimum;
                step.XMaximum = defaults.XMaximum;
                step.YMinimum = defaults.YMinimum;
                step.YMaximum = defaults.YMaximum;
            }
        }
        foreach (PopulationGateViewModel population in PopulationGates)
        {
            string xColumn = ResolveRememberedMaskColumn(columns, population.XColumn, maskFamily);
            string yColumn = ResolveRememberedMaskColumn(columns, population.YColumn, maskFamily);
            if (string.IsNullOrWhiteSpace(xColumn) || string.IsNullOrWhiteSpace(yColumn))
            {
                continue;
            }
            if (!string.Equals(xColumn, population.XColumn, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(yColumn, population.YColumn, StringComparison.OrdinalIgnoreCase))
            {
                GateBounds defaults = BuildDefaultGateBounds(table, xColumn, yColumn, population.UseLog10);
                population.XColumn = xColumn;
                population.YColumn = yColumn;
                population.XMinimum = defaults.XMinimum;
                population.XMaximum = defaults.XMaximum;
                population.YMinimum = defaults.YMinimum;
                population.YMaximum = defaults.YMaximum;
                // A polygon drawn on the old columns would not fit the new axes, so the shape is
                // reset to a rectangle and its points are cleared.
                population.Shape = PopulationGateShape.Rectangle;
                population.ReplacePolygon(Array.Empty<PopulationGatePoint>());
            }
        }
    }

    /// <summary>
    /// The configured column wins if the table has it. The inferred column is used next, and each
    /// is taken only when FindColumn finds it.
    /// </summary>
    private static string ResolveAvailableHealthColumn(
        IReadOnlyList<string> columns, string configuredColumn, string inferredColumn)
    {
        return FirstNonBlank(FindColumn(columns, configuredColumn), FindColumn(columns, inferredColumn));
    }

    /// <summary>
    /// An exact match is returned as it is. The same applies when no mask family is known, even if
    /// the match is blank. Otherwise the measurement suffix is moved to the family. Example: if
    /// "Cells Area" is absent, the family is "Nuclei" and the suffix taken is "Area", the method
    /// looks for "Nuclei Area".
    /// </summary>
    private static string ResolveRememberedMaskColumn(
        IReadOnlyList<string> columns, string configuredColumn, string maskFamily)
    {
        string exact = FindColumn(columns, configuredColumn);
        if (!string.IsNullOrWhiteSpace(exact) || string.IsNullOrWhiteSpace(maskFamily))
        {
            return exact;
        }
        string suffix = GetSegmentedMaskMeasurementSuffix(configuredColumn);
        return string.IsNullOrWhiteSpace(suffix)
            ? string.Empty
            : FindColumn(columns, maskFamily + " " + suffix);
    }
}
