using System.ComponentModel;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Rebuilds the grouped feature checklist of the prediction page: one group per family, one
    /// option per column of the sample table (outcome, group and metadata columns described as
    /// ineligible). A column the last ranking result covers takes its descriptor, with rank and
    /// pruning, from there. The options named in PredictionFeatureColumns are ticked.
    /// </summary>
    private void RebuildPredictionFeatureOptions()
    {
        var ranked = (_predictionFeatureSelectionResult?.Features ?? [])
            .DistinctBy(descriptor => descriptor.ColumnName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(descriptor => descriptor.ColumnName, StringComparer.OrdinalIgnoreCase);
        var described = _lastSampleTable is null
            ? []
            : _predictionFeatureSelectionService.Describe(
                _lastSampleTable,
                BuildMetadataValueColumnOptions()
                    .Append(PredictionClassColumn)
                    .Concat(ResolvePredictionGroupColumns(_lastSampleTable)));
        // Ranked descriptors replace the table's; ranked columns the sample table lacks follow.
        var descriptors = described
            .Select(descriptor => ranked.Remove(descriptor.ColumnName, out var rankedDescriptor) ? rankedDescriptor : descriptor)
            .ToList();
        descriptors.AddRange(ranked.Values);
        var selected = new HashSet<string>(ParsePredictionFeatureColumns(PredictionFeatureColumns), StringComparer.OrdinalIgnoreCase);
        foreach (var feature in PredictionFeatureGroups.SelectMany(group => group.Features))
        {
            feature.PropertyChanged -= PredictionFeatureOption_PropertyChanged;
        }

        var groups = descriptors
            .GroupBy(descriptor => descriptor.Family)
            .OrderBy(group => group.Key)
            .Select(group => new PredictionFeatureGroupViewModel(
                group.Key,
                FormatPredictionFeatureFamily(group.Key),
                group.Select(descriptor => new PredictionFeatureOptionViewModel(descriptor, selected.Contains(descriptor.ColumnName)))))
            .ToArray();
        foreach (var feature in groups.SelectMany(group => group.Features))
        {
            feature.PropertyChanged += PredictionFeatureOption_PropertyChanged;
        }

        ReplaceCollection(PredictionFeatureGroups, groups);
        ApplyPredictionFeatureFilters();
        NotifyPredictionFeatureSelectionChanged();
    }

    /// <summary>
    /// A ticked box adds its column to the end of PredictionFeatureColumns and a cleared one
    /// removes it; the other names keep their order.
    /// </summary>
    private void PredictionFeatureOption_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PredictionFeatureOptionViewModel.IsSelected) || sender is not PredictionFeatureOptionViewModel option)
        {
            return;
        }

        var names = ParsePredictionFeatureColumns(PredictionFeatureColumns)
            .Where(name => !string.Equals(name, option.ColumnName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (option.IsSelected)
        {
            names.Add(option.ColumnName);
        }

        PredictionFeatureColumns = string.Join(Environment.NewLine, names);
        NotifyPredictionFeatureSelectionChanged();
    }

    private void NotifyPredictionFeatureSelectionChanged()
    {
        OnPropertyChanged(nameof(PredictionSelectedFeatureCount));
        OnPropertyChanged(nameof(PredictionEligibleFeatureCount));
        OnPropertyChanged(nameof(PredictionFeatureSelectionSummary));
    }

    /// <summary>
    /// A feature is shown when its data type is switched on and its name contains the search text
    /// (ignoring case); a group is shown while any of its features is.
    /// </summary>
    private void ApplyPredictionFeatureFilters()
    {
        var search = PredictionFeatureSearch.Trim();
        foreach (var group in PredictionFeatureGroups)
        {
            foreach (var feature in group.Features)
            {
                var typeShown = feature.DataType switch
                {
                    PredictionFeatureDataType.Integer => PredictionShowIntegerFeatures,
                    PredictionFeatureDataType.FloatingPoint => PredictionShowFloatingPointFeatures,
                    PredictionFeatureDataType.String => PredictionShowStringFeatures,
                    _ => true
                };
                feature.IsVisible = typeShown
                    && (search.Length == 0 || feature.ColumnName.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            group.RefreshVisibility();
        }
    }

    /// <summary>
    /// Picks the outcome column when none is set, when the current one is no longer offered, or
    /// when the selection is not to be preserved: ImageCheck when offered, else the class layout
    /// column, else the first real column ("All metadata" is not an outcome). Then refreshes the
    /// class roles and observed classes, rebuilds the feature checklist and, when no feature of it
    /// is selected (or the selection is not to be preserved), selects every eligible feature.
    /// </summary>
    private void BuildPredictionDefaults(bool preserveSelection)
    {
        var options = PredictionClassColumnOptions
            .Where(column => !IsAllMetadataClassLayout(column))
            .ToArray();
        if (options.Length == 0)
        {
            return;
        }

        var keptClassColumn = PredictionClassColumn;
        if (!preserveSelection
            || string.IsNullOrWhiteSpace(PredictionClassColumn)
            || !options.Contains(PredictionClassColumn, StringComparer.OrdinalIgnoreCase))
        {
            PredictionClassColumn = FirstNonBlank(
                FindColumn(options, ImageCheckColumnName),
                FindColumn(options, MetadataClassLayoutColumn),
                options[0]);
        }

        // The class column setter refreshes the roles only when the column changes.
        if (string.Equals(keptClassColumn, PredictionClassColumn, StringComparison.Ordinal))
        {
            RefreshPredictionClassRoles();
        }

        PredictionObservedClassSummary = BuildObservedClassSummary(PredictionClassRoles.Select(role => role.ClassLabel).ToArray());
        RebuildPredictionFeatureOptions();
        if (!preserveSelection || PredictionSelectedFeatureCount == 0)
        {
            PredictionFeatureColumns = string.Join(
                Environment.NewLine,
                PredictionFeatureGroups
                    .SelectMany(group => group.Features)
                    .Where(feature => feature.IsEligible)
                    .Select(feature => feature.ColumnName));
            RebuildPredictionFeatureOptions();
        }
    }

    /// <summary>
    /// The selected normalization with the given group columns and the current clip width.
    /// </summary>
    private PredictionNormalizationOptions BuildPredictionNormalizationOptions(IReadOnlyList<string> groupColumns) =>
        (_predictionNormalizationOptions ?? new PredictionNormalizationOptions()) with
        {
            Kind = SelectedPredictionNormalizationOption?.Kind ?? PredictionNormalizationKind.None,
            GroupColumns = groupColumns.ToArray(),
            RobustClipIqr = PredictionRobustClipIqrValue
        };

    private static string GetPredictionNormalizationRecipeMethod(PredictionNormalizationKind kind) => kind switch
    {
        PredictionNormalizationKind.PerGroupMeanDivideClipMinMax => PredictionRecipeServiceNames.PerGroupMeanDivideClipMinMax,
        PredictionNormalizationKind.TrainingFittedRobustScaling => PredictionRecipeServiceNames.TrainingFittedRobustScaling,
        _ => PredictionRecipeServiceNames.NoNormalization
    };

    /// <summary>
    /// An exact ImageCheck scope holds out whole groups of that scope; the effective ImageCheck
    /// annotation mixes scopes and so holds out whole plates. Otherwise the holdout unit's (or the
    /// recipe's) columns apply, and none for cell / object holdout.
    /// </summary>
    private IReadOnlyList<string> ResolvePredictionGroupColumnsForCurrentSelection()
    {
        if (string.Equals(PredictionClassColumn, ImageCheckColumnName, StringComparison.OrdinalIgnoreCase))
        {
            var scopeColumns = EffectivePredictionAnnotationScope switch
            {
                null => DefaultPredictionPlateHoldoutGroupColumns,
                var scope when scope.Equals("Raft", StringComparison.OrdinalIgnoreCase) => DefaultPredictionRaftHoldoutGroupColumns,
                var scope when scope.Equals("FOV", StringComparison.OrdinalIgnoreCase) => DefaultPredictionFovHoldoutGroupColumns,
                var scope when scope.Equals("Well", StringComparison.OrdinalIgnoreCase) => DefaultPredictionWellHoldoutGroupColumns,
                var scope when scope.Equals("Row", StringComparison.OrdinalIgnoreCase) => DefaultPredictionRowHoldoutGroupColumns,
                var scope when scope.Equals("Column", StringComparison.OrdinalIgnoreCase) => DefaultPredictionColumnHoldoutGroupColumns,
                var scope when scope.Equals("Plate", StringComparison.OrdinalIgnoreCase) => DefaultPredictionPlateHoldoutGroupColumns,
                _ => null
            };
            if (scopeColumns is not null)
            {
                return scopeColumns;
            }
        }

        var unit = SelectedPredictionHoldoutUnit?.Unit ?? PredictionHoldoutUnit.FieldOfView;
        if (unit == PredictionHoldoutUnit.CellObject)
        {
            return Array.Empty<string>();
        }

        return _predictionRecipeGroupColumns.Count > 0
            ? _predictionRecipeGroupColumns
            : GetPredictionHoldoutGroupColumns(unit);
    }

    /// <summary>
    /// The current group columns as named in the table: the same name ignoring case, else a column
    /// of the same kind (plate, well, FOV, row, column, raft). Columns the table lacks are dropped.
    /// </summary>
    private string[] ResolvePredictionGroupColumns(AnalysisTable table)
    {
        return ResolvePredictionGroupColumnsForCurrentSelection()
            .Select(column =>
                table.Columns.FirstOrDefault(candidate => string.Equals(candidate, column, StringComparison.OrdinalIgnoreCase))
                ?? table.Columns.FirstOrDefault(candidate => IsSameGroupColumnKind(candidate, column)))
            .Where(column => column is not null)
            .Select(column => column!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Distinct non-missing outcome values, in ordinal order.
    /// </summary>
    private static IReadOnlyList<string> ResolveOutcomeClassLabels(AnalysisTable table, string classColumn)
    {
        if (!table.TryGetColumnIndex(classColumn, out var columnIndex))
        {
            return Array.Empty<string>();
        }

        var labels = new SortedSet<string>(StringComparer.Ordinal);
        for (var row = 0; row < table.RowCount; row++)
        {
            var value = table.GetString(row, columnIndex);
            if (!IsMissingAnnotationValue(value))
            {
                labels.Add(value!.Trim());
            }
        }

        return labels.ToArray();
    }

    /// <summary>
    /// The selected features when only those are exported, otherwise every eligible feature of the
    /// checklist (the selected ones while it is empty); the outcome and group columns and columns
    /// the table lacks are left out.
    /// </summary>
    private IReadOnlyList<string> ResolveExportFeatureColumns(AnalysisTable table, IReadOnlyList<string> groupColumns)
    {
        var eligible = PredictionFeatureGroups
            .SelectMany(group => group.Features)
            .Where(feature => feature.IsEligible)
            .Select(feature => feature.ColumnName)
            .ToArray();
        var candidates = PredictionExportOnlySelectedFeatures || eligible.Length == 0
            ? ParsePredictionFeatureColumns(PredictionFeatureColumns)
            : eligible;
        return candidates
            .Where(column => table.TryGetColumnIndex(column, out _))
            .Where(column => !string.Equals(column, PredictionClassColumn, StringComparison.OrdinalIgnoreCase))
            .Where(column => !groupColumns.Contains(column, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// The holdout choice changed: its summaries and checks are raised again and, unless told
    /// otherwise, a ranking made under the old split is dropped.
    /// </summary>
    private void NotifyPredictionHoldoutStateChanged(bool invalidateFeatureSelection = true)
    {
        if (invalidateFeatureSelection)
        {
            _predictionFeatureSelectionResult = null;
        }

        OnPropertyChanged(nameof(PredictionHoldoutFractionValue));
        OnPropertyChanged(nameof(HasValidPredictionHoldout));
        OnPropertyChanged(nameof(PredictionHoldoutSummary));
        OnPropertyChanged(nameof(PredictionUsesFovHoldout));
        OnPropertyChanged(nameof(PredictionUsesWellHoldout));
        OnPropertyChanged(nameof(PredictionUsesPlateHoldout));
        OnPropertyChanged(nameof(PredictionUsesCellObjectHoldout));
        OnPropertyChanged(nameof(PredictionUsesEffectiveCellObjectHoldout));
        OnPropertyChanged(nameof(PredictionAnnotationScopeSummary));
        OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
        OnPropertyChanged(nameof(CanExportTrainingBundle));
        OnPropertyChanged(nameof(CanSavePredictionRecipe));
        RunPredictionCommand.RaiseCanExecuteChanged();
        RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
    }

    private static bool IsPlateOnlyHoldout(IReadOnlyList<string> groupColumns) =>
        groupColumns.Count > 0 && groupColumns.All(IsPlateGroupColumn);

    /// <summary>
    /// Whole wells: a well column without any finer FOV, raft, row or column key.
    /// </summary>
    private static bool IsWholeWellHoldout(IReadOnlyList<string> groupColumns) =>
        groupColumns.Any(IsWellGroupColumn)
        && !groupColumns.Any(column => IsFovGroupColumn(column) || IsRaftGroupColumn(column) || IsRowGroupColumn(column) || IsColumnGroupColumn(column));

    private static bool IsPlateGroupColumn(string column) => IsGroupColumnOf(column, "TALBEVIAPLATE", "PLATE", "PLATEID");

    private static bool IsWellGroupColumn(string column) => IsGroupColumnOf(column, "TALBEVIAWELL", "WELL", "WELLLABEL");

    private static bool IsFovGroupColumn(string column) => IsGroupColumnOf(column, "TALBEVIAFOV", "FOV", "FIELDOFVIEW");

    private static bool IsRowGroupColumn(string column) => IsGroupColumnOf(column, "TALBEVIAROW", "ROW");

    private static bool IsColumnGroupColumn(string column) => IsGroupColumnOf(column, "TALBEVIACOLUMN", "COLUMN");

    private static bool IsRaftGroupColumn(string column) => IsGroupColumnOf(column, "RAFTID", "RAFT");

    /// <summary>
    /// Compares letters and digits only, ignoring case, so "Talbevia_FOV" and "WELL LABEL" match.
    /// </summary>
    private static bool IsGroupColumnOf(string column, params string[] keys) =>
        keys.Contains(NormalizeColumnKey(column ?? string.Empty).ToUpperInvariant(), StringComparer.Ordinal);

    private static bool IsSameGroupColumnKind(string candidate, string column) =>
        (IsPlateGroupColumn(column) && IsPlateGroupColumn(candidate))
        || (IsWellGroupColumn(column) && IsWellGroupColumn(candidate))
        || (IsFovGroupColumn(column) && IsFovGroupColumn(candidate))
        || (IsRowGroupColumn(column) && IsRowGroupColumn(candidate))
        || (IsColumnGroupColumn(column) && IsColumnGroupColumn(candidate))
        || (IsRaftGroupColumn(column) && IsRaftGroupColumn(candidate));
}
