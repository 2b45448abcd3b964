/*
 * Infers default Health gate steps from a feature table's column names, then treats the primary
 * scatter gate and each enabled step as a chain of row filters and keeps the previews, plots and
 * labels that depend on them current. BuildHealthGatePreview walks the steps in list order, so
 * each enabled step sees only rows that passed every earlier enabled step, and caches the per-step
 * membership in _healthGatePreviewSnapshot. The membership helpers use that cache when it belongs
 * to the current table and recompute row by row otherwise. Step edits flow through
 * OnHealthGateStepPropertyChanged into one refresh path, with flags muting handlers during
 * multi-field bound rewrites.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Avalonia.Views;
using Talbevia.Core.Models;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns the text before the first " AREA" (any case), trimmed, e.g. "Nuclei Area" gives
    /// "Nuclei". Returns empty when the marker is absent or at index 0, because an empty prefix
    /// names no family.
    /// </summary>
    private static string GetSegmentedMaskFamily(string areaColumn)
    {
        var areaIndex = areaColumn.IndexOf(" AREA", StringComparison.OrdinalIgnoreCase);
        return areaIndex > 0 ? areaColumn[..areaIndex].Trim() : string.Empty;
    }

    /// <summary>
    /// Returns the measurement part of a column name without its leading space, e.g. "Nuclei Radius
    /// of Gyration" gives "Radius of Gyration". Returns empty when no suffix is found past index 0.
    /// </summary>
    private static string GetSegmentedMaskMeasurementSuffix(string column)
    {
        // Order matters because the first suffix found anywhere in the name wins. Multi-word forms
        // come before " RADIUS" and " AREA" so that "Cell Gyration Radius" matches " GYRATION
        // RADIUS" and returns "Gyration Radius" rather than just "Radius".
        string[] suffixes =
        [
            " GYRATION RADIUS",
            " RADIUS OF GYRATION",
            " MEAN INTENSITY",
            " TOTAL INTENSITY",
            " MAJOR MINOR RATIO",
            " MAJOR/MINOR RATIO",
            " MAJOR TO MINOR RATIO",
            " ASPECT RATIO",
            " FORMFACTOR",
            " FORM FACTOR",
            " MAJOR AXIS",
            " MINOR AXIS",
            " DURATION",
            " LIFETIME",
            " AREA",
            " RADIUS",
        ];

        foreach (var suffix in suffixes)
        {
            var suffixIndex = column.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            if (suffixIndex > 0)
            {
                // The slice starts one past the match to drop the leading space. It keeps
                // everything after the match, so trailing text such as units stays in the result.
                return column[(suffixIndex + 1)..].Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Adds inferred gate steps only when no remembered steps were restored, so user-saved gates
    /// are never mixed with inferred ones.
    /// </summary>
    private void EnsureInferredHealthGates(AnalysisTable table)
    {
        if (_hasRememberedHealthGateSteps)
        {
            return;
        }

        var previousCount = HealthGateSteps.Count;
        // The flag is held only for the duration of inference. The finally block clears it even if
        // inference throws.
        _isInferringHealthGates = true;
        try
        {
            InferDefaultHealthGates(table);
        }
        finally
        {
            _isInferringHealthGates = false;
        }

        // Notifications and status refresh run only when inference actually added steps. A table
        // whose pairs already exist, or whose columns are missing, causes no UI churn.
        if (HealthGateSteps.Count != previousCount)
        {
            OnHealthGateStepSelectionChanged();
            RefreshConfigurationStatuses();
        }
    }

    /// <summary>
    /// Tries up to five column pairs in a fixed order. Each pair is skipped when a column is
    /// missing, when both sides resolve to the same column, or when a step with the same source key
    /// already exists. Column lookups try exact candidate lists first, then name fragments, in the
    /// order listed.
    /// </summary>
    private void InferDefaultHealthGates(AnalysisTable table)
    {
        var preferredGyrationColumn = FirstNonBlank(
            FindColumn(table.Columns, GyrationRadiusColumnCandidates),
            FindColumnContaining(table.Columns, "GYRATION", "RADIUS"),
            FindColumnContaining(table.Columns, "RADIUS", "GYRATION"));
        var preferredMajorMinorColumn = FindMajorMinorAxisRatioColumn(table.Columns);
        // The gyration/ratio pair uses log10 axes and needs both columns. Its source-key check is
        // repeated inside AddInferredHealthGatePair, so the outer check only avoids the call.
        if (!string.IsNullOrWhiteSpace(preferredGyrationColumn)
            && !string.IsNullOrWhiteSpace(preferredMajorMinorColumn)
            && !HasHealthGateSource("gyration-axis-ratio"))
        {
            AddInferredHealthGatePair(
                table,
                "Gyration + major/minor ratio",
                preferredGyrationColumn,
                preferredMajorMinorColumn,
                useLog10: true,
                sourceKey: "gyration-axis-ratio");
        }

        AddInferredHealthGatePair(
            table,
            "Duration + radius",
            FirstNonBlank(
                FindColumn(table.Columns, DurationColumnCandidates),
                FindColumnContaining(table.Columns, "DURATION"),
                FindColumnContaining(table.Columns, "LIFETIME")),
            FirstNonBlank(
                FindColumn(table.Columns, RadiusColumnCandidates),
                FindColumnContaining(table.Columns, "RADIUS"),
                FindColumnContaining(table.Columns, "GYRATION", "RADIUS")),
            useLog10: false,
            sourceKey: "duration-radius");

        var preferredShapeX = FirstNonBlank(
            FindColumnExcept(table.Columns, string.Empty, NuclearShapeXColumnCandidates),
            FindColumnContaining(table.Columns, "FORMFACTOR"),
            FindColumnContaining(table.Columns, "FORM", "FACTOR"),
            FindColumnContaining(table.Columns, "MAJOR", "AXIS"));
        var preferredShapeY = FirstNonBlank(
            FindColumn(table.Columns, NuclearShapeYColumnCandidates),
            FindColumnContaining(table.Columns, "ASPECT", "RATIO"),
            FindColumnContaining(table.Columns, "MINOR", "AXIS"),
            FindColumnContaining(table.Columns, "MAJOR", "MINOR", "RATIO"),
            FindColumnContaining(table.Columns, "ELONGATION"));
        // The shape X and Y lookups can land on the same column, for example when a major/minor
        // ratio name matches both lists. Y is then searched again excluding X.
        if (!string.IsNullOrWhiteSpace(preferredShapeX)
            && string.Equals(preferredShapeX, preferredShapeY, StringComparison.OrdinalIgnoreCase))
        {
            preferredShapeY = FirstNonBlank(
                FindColumnExcept(table.Columns, preferredShapeX, NuclearShapeYColumnCandidates),
                FindColumnContainingExcept(table.Columns, preferredShapeX, "ASPECT", "RATIO"),
                FindColumnContainingExcept(table.Columns, preferredShapeX, "MAJOR", "MINOR", "RATIO"),
                FindColumnContainingExcept(table.Columns, preferredShapeX, "ELONGATION"));
        }

        // Mask shape is added only when the two resolved columns differ, ignoring case.
        if (!string.IsNullOrWhiteSpace(preferredShapeX)
            && !string.IsNullOrWhiteSpace(preferredShapeY)
            && !string.Equals(preferredShapeX, preferredShapeY, StringComparison.OrdinalIgnoreCase)
            && !HasHealthGateSource("nuclear-shape"))
        {
            AddInferredHealthGatePair(
                table,
                "Mask shape",
                preferredShapeX,
                preferredShapeY,
                useLog10: false,
                sourceKey: "nuclear-shape");
        }

        AddInferredHealthGatePair(
            table,
            "Major + minor axis",
            FirstNonBlank(
                FindColumn(table.Columns, MajorAxisColumnCandidates),
                FindColumnContaining(table.Columns, "MAJOR", "AXIS")),
            FirstNonBlank(
                FindColumn(table.Columns, MinorAxisColumnCandidates),
                FindColumnContaining(table.Columns, "MINOR", "AXIS")),
            useLog10: false,
            sourceKey: "major-minor-axis");

        var preferredTotal = FirstNonBlank(
            FindColumn(table.Columns, NuclearTotalIntensityColumnCandidates),
            FindColumnContaining(table.Columns, "NUCLEI", "TOTAL", "INTENSITY"));
        // The gyration/total-intensity pair is a fallback. It is added only when no major/minor
        // ratio column exists, so a table that got the gyration/ratio gate does not also get this
        // one.
        if (!string.IsNullOrWhiteSpace(preferredGyrationColumn)
            && !string.IsNullOrWhiteSpace(preferredTotal)
            && string.IsNullOrWhiteSpace(preferredMajorMinorColumn)
            && !HasHealthGateSource("gyration-intensity"))
        {
            AddInferredHealthGatePair(
                table,
                "Gyration + total intensity",
                preferredGyrationColumn,
                preferredTotal,
                useLog10: true,
                sourceKey: "gyration-intensity");
        }
    }

    private static string FindMajorMinorAxisRatioColumn(IReadOnlyList<string> columns)
    {
        // Prefer explicit segmentation output first, then generic major/minor ratio names.
        return FirstNonBlank(
            FindColumn(columns, MajorMinorAxisRatioColumnCandidates),
            FindColumnContaining(columns, "NUCLEI", "MAJOR", "MINOR", "RATIO"),
            FindColumnContaining(columns, "NUCLEAR", "MAJOR", "MINOR", "RATIO"),
            FindColumnContaining(columns, "MAJOR", "MINOR", "RATIO"),
            FindColumnContaining(columns, "MAJOR/MINOR"),
            FindColumnContaining(columns, "AXIS", "RATIO"),
            FindColumnContaining(columns, "ASPECT", "RATIO"));
    }

    private void AddInferredHealthGatePair(
        AnalysisTable table,
        string name,
        string? xColumn,
        string? yColumn,
        bool useLog10,
        string sourceKey)
    {
        // Guards against blank columns, a degenerate pair that uses one column twice (compared
        // case-insensitively) and a duplicate source key. Together these make repeated inference
        // idempotent.
        if (string.IsNullOrWhiteSpace(xColumn)
            || string.IsNullOrWhiteSpace(yColumn)
            || string.Equals(xColumn, yColumn, StringComparison.OrdinalIgnoreCase)
            || HasHealthGateSource(sourceKey))
        {
            return;
        }

        // Default bounds come from the table's data for the two columns, on the log10 scale when
        // useLog10 is set.
        var bounds = BuildDefaultGateBounds(table, xColumn, yColumn, useLog10);
        var step = CreateHealthGateStep(
            name,
            xColumn,
            yColumn,
            bounds.XMinimum,
            bounds.XMaximum,
            bounds.YMinimum,
            bounds.YMaximum,
            useLog10,
            sourceKey);
        AddHealthGateStep(step);
        // AddHealthGateStep selects only the first step added, so this explicitly moves the
        // selection to the gyration/ratio gate whenever it is created.
        if (string.Equals(sourceKey, "gyration-axis-ratio", StringComparison.OrdinalIgnoreCase))
        {
            SelectedHealthGateStep = step;
        }
    }

    /// <summary>
    /// Linear, case-insensitive scan of the step list by source key. It is called once or twice per
    /// inferred pair.
    /// </summary>
    private bool HasHealthGateSource(string sourceKey)
    {
        foreach (var step in HealthGateSteps)
        {
            if (string.Equals(step.SourceKey, sourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recomputes the whole gate chain. Each step's preview gets pass, total and missing counts,
    /// and the results are cached as row-membership arrays for the plot and for the row tests.
    /// </summary>
    private void BuildHealthGatePreview()
    {
        // Without a sampled table and profile, the stale snapshot is dropped. Each step still gets
        // its position and an "after ..." label built from enabled earlier steps, with zero
        // counts.
        if (_lastSampleTable is null || _lastProfile is null)
        {
            _healthGatePreviewSnapshot = null;
            var absoluteEnabledGateNumbers = new List<int>();
            for (var i = 0; i < HealthGateSteps.Count; i++)
            {
                var step = HealthGateSteps[i];
                step.SetSequenceContext(i + 1, BuildHealthGateStepSequenceSourceLabel(absoluteEnabledGateNumbers));
                step.SetPreview(0, 0, 0);
                if (step.IsEnabled)
                {
                    absoluteEnabledGateNumbers.Add(i + 1);
                }
            }

            HealthGateSummary = "Inspect a feature table to preview Health gate steps.";
            return;
        }

        var table = _lastSampleTable;
        var rowCount = table.RowCount;
        var primary = BuildPrimaryHealthGateMembership(table);
        var primaryCount = CountMembership(primary);
        var includedAfterSteps = primary;
        var includedCount = primaryCount;
        // Holds the membership entering each step, one entry per step including disabled ones, so
        // index i lines up with HealthGateSteps[i].
        var rowsBeforeSteps = new List<bool[]>(HealthGateSteps.Count);
        var enabledGateNumbers = new List<int>();
        var enabledStepCount = 0;

        for (var i = 0; i < HealthGateSteps.Count; i++)
        {
            var step = HealthGateSteps[i];
            // Recorded before evaluating the step. A disabled step passes the same array to the
            // next entry, which is safe because each enabled step allocates a new array rather
            // than mutating the previous one.
            rowsBeforeSteps.Add(includedAfterSteps);
            // The label is built from enabled gates before this one, since the current number is
            // appended only after the step is evaluated.
            step.SetSequenceContext(i + 1, BuildHealthGateStepSequenceSourceLabel(enabledGateNumbers));
            if (!step.IsEnabled)
            {
                // A disabled step filters nothing. It reports every incoming row as passing with
                // none missing, and membership carries forward unchanged.
                step.SetPreview(includedCount, includedCount, 0);
                continue;
            }

            enabledStepCount++;
            var nextMembership = new bool[rowCount];
            // The step's total is the number of rows entering it, not the table size.
            var totalCount = includedCount;
            var passCount = 0;
            var missingCount = 0;
            var hasX = table.TryGetNumericColumn(step.XColumn, out var xColumn);
            var hasY = table.TryGetNumericColumn(step.YColumn, out var yColumn);
            var xValues = hasX ? xColumn.Values : Array.Empty<double>();
            var xValid = hasX ? xColumn.IsValid : Array.Empty<bool>();
            var yValues = hasY ? yColumn.Values : Array.Empty<double>();
            var yValid = hasY ? yColumn.IsValid : Array.Empty<bool>();
            var xMinimum = ParseUnboundedMinimum(step.XMinimum);
            var xMaximum = ParseUnboundedMaximum(step.XMaximum);
            var yMinimum = ParseUnboundedMinimum(step.YMinimum);
            var yMaximum = ParseUnboundedMaximum(step.YMaximum);

            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                if (!includedAfterSteps[rowIndex])
                {
                    continue;
                }

                // A missing column or an invalid value in either axis counts as missing and the
                // row fails the step. One absent column therefore makes every incoming row
                // missing.
                if (!hasX || !hasY || !xValid[rowIndex] || !yValid[rowIndex])
                {
                    missingCount++;
                    continue;
                }

                var x = xValues[rowIndex];
                var y = yValues[rowIndex];
                if (step.UseLog10)
                {
                    // The logarithm is undefined for non-positive values. Such rows fail silently
                    // without being counted as missing, so pass + missing can be less than total.
                    if (x <= 0 || y <= 0)
                    {
                        continue;
                    }

                    x = Math.Log10(x);
                    y = Math.Log10(y);
                }

                // Bounds are inclusive on both ends and compared on the step's own scale, log10
                // when UseLog10 is set.
                if (x >= xMinimum && x <= xMaximum && y >= yMinimum && y <= yMaximum)
                {
                    nextMembership[rowIndex] = true;
                    passCount++;
                }
            }

            step.SetPreview(passCount, totalCount, missingCount);
            includedAfterSteps = nextMembership;
            includedCount = passCount;
            enabledGateNumbers.Add(i + 1);
        }

        _healthGatePreviewSnapshot = new HealthGatePreviewSnapshot(
            table,
            primary,
            includedAfterSteps,
            rowsBeforeSteps,
            primaryCount,
            includedCount);

        // The fraction is taken over all sampled rows, not over rows that passed the primary gate.
        // For example, 1000 rows with 450 passing every gate gives 45.0%. It falls back to 0 when
        // the table is empty.
        var fraction = rowCount == 0 ? 0 : (double)includedCount / rowCount;
        HealthGateSummary = enabledStepCount == 0
            ? $"{primaryCount:N0} / {rowCount:N0} sampled cells pass the scatter gate ({(rowCount == 0 ? 0 : (double)primaryCount / rowCount):P1}). Add shape/intensity gates to narrow this further."
            : $"{includedCount:N0} / {rowCount:N0} sampled cells pass the scatter gate plus {enabledStepCount:N0} additional Health gate(s) ({fraction:P1}).";
    }

    /// <summary>
    /// Builds the primary scatter-gate membership per row. With no primary axes chosen, every row
    /// passes. If either axis is not a numeric column, no row passes.
    /// </summary>
    private bool[] BuildPrimaryHealthGateMembership(AnalysisTable table)
    {
        var membership = new bool[table.RowCount];
        if (string.IsNullOrWhiteSpace(GateXColumn) || string.IsNullOrWhiteSpace(GateYColumn))
        {
            Array.Fill(membership, true);
            return membership;
        }

        if (!table.TryGetNumericColumn(GateXColumn, out var xColumn)
            || !table.TryGetNumericColumn(GateYColumn, out var yColumn))
        {
            return membership;
        }

        var xValues = xColumn.Values;
        var xValid = xColumn.IsValid;
        var yValues = yColumn.Values;
        var yValid = yColumn.IsValid;
        var xMinimum = GateXMinimumValue;
        var xMaximum = GateXMaximumValue;
        var yMinimum = GateYMinimumValue;
        var yMaximum = GateYMaximumValue;

        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (!xValid[rowIndex] || !yValid[rowIndex])
            {
                continue;
            }

            var x = xValues[rowIndex];
            var y = yValues[rowIndex];
            // Gate bounds are held on the gate's current scale, so values are transformed the same
            // way before comparison. Rows whose values cannot be transformed are left out.
            if (!TryTransformGateValue(x, GateUseLog10, out x)
                || !TryTransformGateValue(y, GateUseLog10, out y))
            {
                continue;
            }

            membership[rowIndex] = x >= xMinimum && x <= xMaximum && y >= yMinimum && y <= yMaximum;
        }

        return membership;
    }

    private static int CountMembership(bool[] membership)
    {
        var count = 0;
        for (var i = 0; i < membership.Length; i++)
        {
            if (membership[i])
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Describes which rows feed a step: [] gives "after primary", [2] gives "after Gate 2",
    /// [1,2,3] gives "after Gates 1-3" and [1,3] gives "after Gates 1, 3".
    /// </summary>
    private static string BuildHealthGateStepSequenceSourceLabel(IReadOnlyList<int> enabledPriorGateNumbers)
    {
        if (enabledPriorGateNumbers.Count == 0)
        {
            return "after primary";
        }

        if (enabledPriorGateNumbers.Count == 1)
        {
            return $"after Gate {enabledPriorGateNumbers[0]:N0}";
        }

        return "after Gates " + FormatHealthGateNumbers(enabledPriorGateNumbers);
    }

    /// <summary>
    /// Needs at least one number, because gateNumbers[0] is read unconditionally. The only caller
    /// passes two or more.
    /// </summary>
    private static string FormatHealthGateNumbers(IReadOnlyList<int> gateNumbers)
    {
        // The list is a run when every element equals the first plus its index, e.g. 4,5,6. That
        // collapses to "4-6"; any gap falls back to a comma list.
        var isSequential = gateNumbers
            .Select((number, index) => number == gateNumbers[0] + index)
            .All(matches => matches);
        if (isSequential)
        {
            return $"{gateNumbers[0]:N0}-{gateNumbers[^1]:N0}";
        }

        return string.Join(", ", gateNumbers.Select(number =>
            number.ToString("N0", CultureInfo.CurrentCulture)));
    }

    /// <summary>
    /// Refreshes the selected step's scatter plot with the rows that reach that step and have valid
    /// values in both of its columns.
    /// </summary>
    private void BuildHealthGateStepPlot()
    {
        var step = SelectedHealthGateStep;
        if (_lastSampleTable is null
            || _lastProfile is null
            || step is null
            || string.IsNullOrWhiteSpace(step.XColumn)
            || string.IsNullOrWhiteSpace(step.YColumn))
        {
            // Missing prerequisites clear the plot and still raise the axis and bound
            // notifications, so labels do not keep showing a previous step.
            ReplaceCollection(HealthGateStepPlotPoints, Array.Empty<ScatterPlotPoint>(), true);
            OnHealthGateStepSelectionChanged();
            return;
        }

        var rowsBeforeStep = BuildRowIndicesBeforeHealthGateStep(step);
        var rowIndices = new List<int>(rowsBeforeStep.Count);
        // If either step column is not numeric, rowIndices stays empty and the plot is rebuilt
        // with no points rather than skipped.
        if (_lastSampleTable.TryGetNumericColumn(step.XColumn, out var xColumn)
            && _lastSampleTable.TryGetNumericColumn(step.YColumn, out var yColumn))
        {
            var xValid = xColumn.IsValid;
            var yValid = yColumn.IsValid;
            foreach (var rowIndex in rowsBeforeStep)
            {
                if (xValid[rowIndex] && yValid[rowIndex])
                {
                    rowIndices.Add(rowIndex);
                }
            }
        }

        RebuildHealthGateScatterFacets(rowIndices, step);
        HealthGateStepAutoFitView = true;
        OnHealthGateStepSelectionChanged();
    }

    /// <summary>
    /// Returns row indices that pass the primary gate and every enabled step listed before
    /// selectedStep.
    /// </summary>
    private IReadOnlyList<int> BuildRowIndicesBeforeHealthGateStep(HealthGateStepViewModel selectedStep)
    {
        if (_lastSampleTable is null)
        {
            return Array.Empty<int>();
        }

        var selectedIndex = HealthGateSteps.IndexOf(selectedStep);
        // The cached path applies only when the snapshot was built from this exact table instance
        // and has an entry for the step. Any other case recomputes from scratch.
        if (_healthGatePreviewSnapshot is not null
            && ReferenceEquals(_healthGatePreviewSnapshot.Table, _lastSampleTable)
            && selectedIndex >= 0
            && selectedIndex < _healthGatePreviewSnapshot.RowsBeforeSteps.Count)
        {
            var membership = _healthGatePreviewSnapshot.RowsBeforeSteps[selectedIndex];
            // PrimaryCount only sizes the list. The rows reaching a later step are never more than
            // those passing the primary gate.
            var cached = new List<int>(_healthGatePreviewSnapshot.PrimaryCount);
            for (var i = 0; i < membership.Length; i++)
            {
                if (membership[i])
                {
                    cached.Add(i);
                }
            }

            return cached;
        }

        var rows = new List<int>(_lastSampleTable.RowCount);
        for (var i = 0; i < _lastSampleTable.RowCount; i++)
        {
            if (IsInsidePrimaryGate(_lastSampleTable, i))
            {
                rows.Add(i);
            }
        }

        // A step that is not in the list never triggers the break, so every enabled step is
        // applied and the result equals the rows passing all gates.
        foreach (var priorStep in HealthGateSteps)
        {
            if (ReferenceEquals(priorStep, selectedStep))
            {
                break;
            }

            if (!priorStep.IsEnabled)
            {
                continue;
            }

            // Walks backwards so RemoveAt does not shift rows that have not been checked yet.
            for (var i = rows.Count - 1; i >= 0; i--)
            {
                if (!IsInsideHealthGate(_lastSampleTable, rows[i], priorStep))
                {
                    rows.RemoveAt(i);
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Raises change notifications for the selected step's bound values and axis labels, which are
    /// computed from SelectedHealthGateStep.
    /// </summary>
    private void OnHealthGateStepSelectionChanged()
    {
        OnPropertyChanged(nameof(HealthGateStepXMinimumValue));
        OnPropertyChanged(nameof(HealthGateStepXMaximumValue));
        OnPropertyChanged(nameof(HealthGateStepYMinimumValue));
        OnPropertyChanged(nameof(HealthGateStepYMaximumValue));
        OnPropertyChanged(nameof(HealthGateStepXAxisLabel));
        OnPropertyChanged(nameof(HealthGateStepYAxisLabel));
    }

    /// <summary>
    /// Applies bounds drawn on the step plot. Each pair is put in min/max order first, so a
    /// reversed drag from 5 to 2 stores minimum 2 and maximum 5.
    /// </summary>
    public void SetHealthGateStepBounds(double xMinimum, double xMaximum, double yMinimum, double yMaximum)
    {
        if (SelectedHealthGateStep is null)
        {
            return;
        }

        var nextXMinimum = FormatUserNumber(Math.Min(xMinimum, xMaximum));
        var nextXMaximum = FormatUserNumber(Math.Max(xMinimum, xMaximum));
        var nextYMinimum = FormatUserNumber(Math.Min(yMinimum, yMaximum));
        var nextYMaximum = FormatUserNumber(Math.Max(yMinimum, yMaximum));
        // Compares the formatted texts, so a drag that rounds to the current bounds adds no undo
        // entry and causes no refresh.
        if (string.Equals(SelectedHealthGateStep.XMinimum, nextXMinimum, StringComparison.Ordinal)
            && string.Equals(SelectedHealthGateStep.XMaximum, nextXMaximum, StringComparison.Ordinal)
            && string.Equals(SelectedHealthGateStep.YMinimum, nextYMinimum, StringComparison.Ordinal)
            && string.Equals(SelectedHealthGateStep.YMaximum, nextYMaximum, StringComparison.Ordinal))
        {
            return;
        }

        // The undo entry is pushed before any bound changes, so it captures the previous bounds.
        PushGateUndo(SelectedHealthGateStep.Name);
        // While set, OnHealthGateStepPropertyChanged ignores the four setter notifications. The
        // single refresh afterwards replaces four separate chain rebuilds.
        _isApplyingHealthGateStepBounds = true;
        try
        {
            SelectedHealthGateStep.XMinimum = nextXMinimum;
            SelectedHealthGateStep.XMaximum = nextXMaximum;
            SelectedHealthGateStep.YMinimum = nextYMinimum;
            SelectedHealthGateStep.YMaximum = nextYMaximum;
        }
        finally
        {
            _isApplyingHealthGateStepBounds = false;
        }

        RefreshAfterHealthGateStepChange(SelectedHealthGateStep);
    }

    /// <summary>
    /// The cached primary membership is used only for the same table instance and an in-range row.
    /// The row-wise fallback mirrors BuildPrimaryHealthGateMembership, including passing every row
    /// when no primary axes are chosen.
    /// </summary>
    private bool IsInsidePrimaryGate(AnalysisTable table, int rowIndex)
    {
        if (_healthGatePreviewSnapshot is not null
            && ReferenceEquals(_healthGatePreviewSnapshot.Table, table)
            && rowIndex >= 0
            && rowIndex < _healthGatePreviewSnapshot.PrimaryMembership.Length)
        {
            return _healthGatePreviewSnapshot.PrimaryMembership[rowIndex];
        }

        if (string.IsNullOrWhiteSpace(GateXColumn) || string.IsNullOrWhiteSpace(GateYColumn))
        {
            return true;
        }

        return table.TryGetDouble(rowIndex, GateXColumn, out var x)
            && table.TryGetDouble(rowIndex, GateYColumn, out var y)
            && TryTransformGateValue(x, GateUseLog10, out x)
            && TryTransformGateValue(y, GateUseLog10, out y)
            && x >= GateXMinimumValue
            && x <= GateXMaximumValue
            && y >= GateYMinimumValue
            && y <= GateYMaximumValue;
    }

    /// <summary>
    /// Reads the cached final membership when it matches the table. Otherwise it checks the primary
    /// gate, then stops at the first enabled step the row fails.
    /// </summary>
    private bool IsInsideAllEnabledHealthGates(AnalysisTable table, int rowIndex)
    {
        if (_healthGatePreviewSnapshot is not null
            && ReferenceEquals(_healthGatePreviewSnapshot.Table, table)
            && rowIndex >= 0
            && rowIndex < _healthGatePreviewSnapshot.IncludedMembership.Length)
        {
            return _healthGatePreviewSnapshot.IncludedMembership[rowIndex];
        }

        if (!IsInsidePrimaryGate(table, rowIndex))
        {
            return false;
        }

        foreach (var step in HealthGateSteps)
        {
            if (step.IsEnabled && !IsInsideHealthGate(table, rowIndex, step))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Evaluates one step for one row with the same rules as the preview loop: a missing value or a
    /// non-positive value on a log10 step fails, and bounds are inclusive.
    /// </summary>
    private static bool IsInsideHealthGate(AnalysisTable table, int rowIndex, HealthGateStepViewModel step)
    {
        if (!table.TryGetDouble(rowIndex, step.XColumn, out var x)
            || !table.TryGetDouble(rowIndex, step.YColumn, out var y))
        {
            return false;
        }

        if (step.UseLog10)
        {
            if (x <= 0 || y <= 0)
            {
                return false;
            }

            x = Math.Log10(x);
            y = Math.Log10(y);
        }

        return x >= ParseUnboundedMinimum(step.XMinimum)
            && x <= ParseUnboundedMaximum(step.XMaximum)
            && y >= ParseUnboundedMinimum(step.YMinimum)
            && y <= ParseUnboundedMaximum(step.YMaximum);
    }

    private HealthGateStepViewModel CreateHealthGateStep(
        string name,
        string xColumn,
        string yColumn,
        string xMinimum,
        string xMaximum,
        string yMinimum,
        string yMaximum,
        bool useLog10,
        string sourceKey)
    {
        return new HealthGateStepViewModel(name, xColumn, yColumn, xMinimum, xMaximum, yMinimum, yMaximum, useLog10, sourceKey);
    }

    /// <summary>
    /// Subscribes before adding so later edits to the step reach the refresh path. The first step
    /// added becomes selected only when nothing is selected yet.
    /// </summary>
    private void AddHealthGateStep(HealthGateStepViewModel step)
    {
        step.PropertyChanged += OnHealthGateStepPropertyChanged;
        HealthGateSteps.Add(step);
        SelectedHealthGateStep ??= step;
        RemoveHealthGateCommand.RaiseCanExecuteChanged();
        DuplicateHealthGateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unsubscribes so a removed step no longer triggers refreshes. The selection is not changed
    /// here.
    /// </summary>
    private void RemoveHealthGateStep(HealthGateStepViewModel step)
    {
        step.PropertyChanged -= OnHealthGateStepPropertyChanged;
        HealthGateSteps.Remove(step);
        RemoveHealthGateCommand.RaiseCanExecuteChanged();
        DuplicateHealthGateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Unsubscribes every step before clearing so no detached step keeps a handler on this view
    /// model.
    /// </summary>
    private void ClearHealthGateSteps()
    {
        foreach (var step in HealthGateSteps)
        {
            step.PropertyChanged -= OnHealthGateStepPropertyChanged;
        }

        HealthGateSteps.Clear();
        SelectedHealthGateStep = null;
    }

    private void OnHealthGateStepPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Counts and summary text are outputs of the preview, not gate settings. Reacting to them
        // would rebuild the chain from its own results.
        if (IsHealthGateStepPreviewProperty(e.PropertyName))
        {
            return;
        }

        // Bound rewrites made by scale conversion or by SetHealthGateStepBounds are skipped here.
        // Their callers handle the refresh once.
        if (_isTransformingGateScale || _isApplyingHealthGateStepBounds)
        {
            return;
        }

        if (string.Equals(e.PropertyName, nameof(HealthGateStepViewModel.UseLog10), StringComparison.Ordinal)
            && sender is HealthGateStepViewModel step)
        {
            // The property already holds the new value, so the old scale is its negation. There is
            // no return afterwards: the Name check below is false, so the single full refresh
            // follows.
            TransformHealthGateStepBounds(step, fromLog10: !step.UseLog10, toLog10: step.UseLog10);
        }
        // A rename changes no membership, so only the overlays and the saved state are updated.
        if (string.Equals(e.PropertyName, nameof(HealthGateStepViewModel.Name), StringComparison.Ordinal))
        {
            RefreshScatterGateOverlays();
            QueuePlateMapMemorySave();
            return;
        }

        RefreshAfterHealthGateStepChange(sender);
    }

    /// <summary>
    /// Rewrites all four bound texts from one scale to the other while _isTransformingGateScale
    /// mutes the per-property handler.
    /// </summary>
    private void TransformHealthGateStepBounds(HealthGateStepViewModel step, bool fromLog10, bool toLog10)
    {
        if (fromLog10 == toLog10)
        {
            return;
        }

        _isTransformingGateScale = true;
        try
        {
            step.XMinimum = TransformGateBoundText(step.XMinimum, fromLog10, toLog10);
            step.XMaximum = TransformGateBoundText(step.XMaximum, fromLog10, toLog10);
            step.YMinimum = TransformGateBoundText(step.YMinimum, fromLog10, toLog10);
            step.YMaximum = TransformGateBoundText(step.YMaximum, fromLog10, toLog10);
        }
        finally
        {
            _isTransformingGateScale = false;
        }
    }

    private static bool IsHealthGateStepPreviewProperty(string? propertyName)
    {
        return string.Equals(propertyName, nameof(HealthGateStepViewModel.PassCount), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(HealthGateStepViewModel.TotalCount), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(HealthGateStepViewModel.MissingCount), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(HealthGateStepViewModel.FractionLabel), StringComparison.Ordinal)
            || string.Equals(propertyName, nameof(HealthGateStepViewModel.Summary), StringComparison.Ordinal);
    }

    /// <summary>
    /// The selected plot needs a rebuild when the edited step is the selected one or comes before
    /// it, because earlier steps decide which rows reach it. Edits to later steps, or from non-step
    /// senders, do not.
    /// </summary>
    private bool ShouldRefreshSelectedHealthGateStepPlot(object? sender)
    {
        if (SelectedHealthGateStep is null)
        {
            return false;
        }

        if (ReferenceEquals(sender, SelectedHealthGateStep))
        {
            return true;
        }

        if (sender is not HealthGateStepViewModel step)
        {
            return false;
        }

        var stepIndex = HealthGateSteps.IndexOf(step);
        var selectedIndex = HealthGateSteps.IndexOf(SelectedHealthGateStep);
        return stepIndex >= 0 && selectedIndex >= 0 && stepIndex < selectedIndex;
    }

    /// <summary>
    /// Uses "Gate" when the base is blank. It appends 2, 3 and so on until no step has the name,
    /// ignoring case, e.g. an existing "Mask shape" yields "Mask shape 2".
    /// </summary>
    private string BuildUniqueHealthGateName(string baseName)
    {
        var normalizedBaseName = FirstNonBlank(baseName, "Gate");
        var candidate = normalizedBaseName;
        var suffix = 1;
        while (HealthGateSteps.Any(step => string.Equals(step.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            suffix++;
            candidate = $"{normalizedBaseName} {suffix}";
        }

        return candidate;
    }

    private void OnGateAxisChanged()
    {
        // While a feature profile is being applied, only the fit flag and axis labels are updated.
        // The rebuild, preview and save are skipped.
        if (_isApplyingFeatureProfile)
        {
            GateAutoFitView = true;
            OnPropertyChanged(nameof(GateXAxisLabel));
            OnPropertyChanged(nameof(GateYAxisLabel));
            return;
        }

        if (_lastSampleTable is not null && _lastProfile is not null)
        {
            BuildScatterSample(_lastSampleTable, _lastProfile.InferredMapping);
        }
        else
        {
            UpdateGateLabels();
        }

        GateAutoFitView = true;
        OnGateBoundsChanged();
        OnPropertyChanged(nameof(GateXAxisLabel));
        OnPropertyChanged(nameof(GateYAxisLabel));
        RefreshScatterGateOverlays();
        QueuePlateMapMemorySave();
    }

    /// <summary>
    /// Writes the backing fields through SetProperty so notifications still fire. The flag makes
    /// OnGateBoundsChanged return early until all four texts are on the new scale.
    /// </summary>
    private void TransformPrimaryGateBounds(bool fromLog10, bool toLog10)
    {
        if (fromLog10 == toLog10)
        {
            return;
        }

        _isTransformingGateScale = true;
        try
        {
            SetProperty(ref _gateXMinimum, TransformGateBoundText(GateXMinimum, fromLog10, toLog10), nameof(GateXMinimum));
            SetProperty(ref _gateXMaximum, TransformGateBoundText(GateXMaximum, fromLog10, toLog10), nameof(GateXMaximum));
            SetProperty(ref _gateYMinimum, TransformGateBoundText(GateYMinimum, fromLog10, toLog10), nameof(GateYMinimum));
            SetProperty(ref _gateYMaximum, TransformGateBoundText(GateYMaximum, fromLog10, toLog10), nameof(GateYMaximum));
        }
        finally
        {
            _isTransformingGateScale = false;
        }
    }

    /// <summary>
    /// Order matters here. BuildHealthGatePreview must run before the step plot refresh, because
    /// the plot reads RowsBeforeSteps from the snapshot, which would otherwise still be cached for
    /// the same table.
    /// </summary>
    private void OnGateBoundsChanged()
    {
        if (_isTransformingGateScale || _isApplyingPrimaryGateBounds)
        {
            return;
        }

        OnPropertyChanged(nameof(GateXMinimumValue));
        OnPropertyChanged(nameof(GateXMaximumValue));
        OnPropertyChanged(nameof(GateYMinimumValue));
        OnPropertyChanged(nameof(GateYMaximumValue));
        UpdateGateLabels();
        BuildHealthGatePreview();
        RefreshHealthGateStepPlotAfterGateChange();
        MarkGateDependentPreviewsDirty();
        RefreshVisibleGateDependentPreviews();
        RefreshScatterGateOverlays();
        QueuePlateMapMemorySave();
        RefreshConfigurationStatuses();
    }

    private void RefreshAfterHealthGateStepChange(object? sender)
    {
        // The chain preview is rebuilt first, so the step plot and the dependent previews read the
        // new membership.
        BuildHealthGatePreview();
        if (ShouldRefreshSelectedHealthGateStepPlot(sender))
        {
            OnHealthGateStepSelectionChanged();
            RefreshHealthGateStepPlotAfterGateChange();
        }

        MarkGateDependentPreviewsDirty();
        RefreshVisibleGateDependentPreviews();
        RefreshScatterGateOverlays();
        QueuePlateMapMemorySave();
        RefreshConfigurationStatuses();
    }

    /// <summary>
    /// The step plot is rebuilt only while the Health gates view is shown.
    /// </summary>
    private void RefreshHealthGateStepPlotAfterGateChange()
    {
        if (IsHealthGatesView)
        {
            BuildHealthGateStepPlot();
        }
    }

    /// <summary>
    /// All three gate-dependent previews are marked stale together. Only visible ones are rebuilt
    /// right away; the rest stay dirty.
    /// </summary>
    private void MarkGateDependentPreviewsDirty()
    {
        _populationPreviewDirty = true;
        _densityPreviewDirty = true;
        _thresholdPreviewDirty = true;
    }

    private void RefreshVisibleGateDependentPreviews()
    {
        if (IsPopulationsView && _populationPreviewDirty)
        {
            // The flag is cleared before rebuilding, so a later change during or after the rebuild
            // can mark it dirty again.
            _populationPreviewDirty = false;
            BuildPopulationPreview();
        }

        if (IsDensityView && _densityPreviewDirty)
        {
            _densityPreviewDirty = false;
            QueueDensityPreviewRefresh();
        }

        if (IsThresholdsView && _thresholdPreviewDirty)
        {
            _thresholdPreviewDirty = false;
            BuildThresholdPreview();
        }
    }

    /// <summary>
    /// Updates the raw-range labels and counts how many plotted scatter points fall inside the
    /// primary gate.
    /// </summary>
    private void UpdateGateLabels()
    {
        GateXRawRange = FormatRawGateRange("X raw", GateXMinimumValue, GateXMaximumValue, GateUseLog10);
        GateYRawRange = FormatRawGateRange("Y raw", GateYMinimumValue, GateYMaximumValue, GateUseLog10);

        if (GatePlotPoints.Count == 0)
        {
            GatePlotSummary = "Inspect a feature table to preview the gate.";
            return;
        }

        var inside = GatePlotPoints.Count(IsInsideGate);
        var fraction = GatePlotPoints.Count == 0 ? 0 : (double)inside / GatePlotPoints.Count;
        GatePlotSummary = $"{inside:N0} / {GatePlotPoints.Count:N0} sampled cells inside gate ({fraction:P1}).";
    }

    /// <summary>
    /// Tests a plotted point against the primary gate on the gate's current scale. A point whose
    /// values cannot be transformed counts as outside.
    /// </summary>
    private bool IsInsideGate(ScatterPlotPoint point)
    {
        if (!TryTransformGateValue(point.X, GateUseLog10, out var x)
            || !TryTransformGateValue(point.Y, GateUseLog10, out var y))
        {
            return false;
        }

        return x >= GateXMinimumValue
            && x <= GateXMaximumValue
            && y >= GateYMinimumValue
            && y <= GateYMaximumValue;
    }
}
