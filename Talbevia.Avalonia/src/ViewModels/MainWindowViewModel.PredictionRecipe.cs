/*
 * Handles prediction recipes for the main window view model. A recipe file is loaded, matched
 * against the current columns, and its class column, features, holdout, normalization, class roles
 * and backend are copied into view-model state. The same state can be turned back into a recipe to
 * save or to show as an example, and prediction visualizations can be exported. Class roles are
 * rebuilt as subscribed PredictionClassRoleViewModel items, so toggling IsTraining renumbers
 * training indices, drops the cached feature selection and refreshes command availability. Slow
 * work runs on Task.Run and resumes with ConfigureAwait(true) so bound properties and collections
 * are set on the captured context.
 */
using System.Buffers;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public async Task ExportPredictionVisualizationsAsync(string folder, PredictionVisualizationExportScope scope)
    {
        // Returns without any status change when no folder is given or there is nothing to export.
        if (string.IsNullOrWhiteSpace(folder) || !HasPredictionVisualizations)
            return;

        try
        {
            IsBusy = true;
            StatusMessage = scope == PredictionVisualizationExportScope.All
                ? "Exporting all prediction visualizations and their source data..."
                : $"Exporting {scope.ToString().ToLowerInvariant()} visualizations and their source data...";
            // Yields once after setting the busy flag and status, so they can be shown before the
            // export starts.
            await Task.Yield();

            // Each name falls back through the listed candidates to a fixed label, so the export
            // request always carries some dataset and model name.
            var request = new PredictionVisualizationExportRequest
            {
                DatasetName = FirstNonBlank(DatasetName, ActiveDownstreamDatasetLabel, "Talbevia dataset"),
                ModelName = FirstNonBlank(SelectedPredictionModelOption?.Label, "Prediction model"),
                ClassColumn = PredictionClassColumn,
                Visualizations = PredictionVisualizationData,
                ConfusionMatrix = PredictionConfusionMatrix
            };

            // A new export service is created for each call and run on the thread pool. Resuming
            // on the captured context keeps the ExportedFiles updates below off the worker thread.
            var result = await Task.Run(() => new PredictionVisualizationExportService().Export(folder, request, scope))
                .ConfigureAwait(true);

            // New files are appended, so files from earlier exports stay in the list.
            foreach (var file in result.Files)
                ExportedFiles.Add(file);
            StatusMessage = $"Exported {result.Files.Count:N0} prediction visualization file(s) to {folder}.";
        }
        catch (Exception ex)
        {
            // Failures are only reported in the status text and are not rethrown to the caller.
            StatusMessage = $"Prediction visualization export failed: {ex.Message}";
        }
        finally
        {
            // Clears the busy flag on both the success and the failure path.
            IsBusy = false;
        }
    }

    public async Task LoadPredictionRecipeAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        try
        {
            IsBusy = true;
            PredictionSummary = "Loading prediction recipe...";
            // Only reading the file runs off the calling thread. Everything after it touches bound
            // state and runs on the resumed context.
            var recipe = await Task.Run(() => _predictionRecipeService.Load(path)).ConfigureAwait(true);
            // Builds the candidate columns the recipe is resolved against: sample-table columns,
            // metadata layout columns and fixed plate/well/FOV/row/column names. Distinct is
            // case-insensitive, so "FOV" and "fov" keep whichever came first. With no sample
            // loaded, only the last two sources are used.
            var availableColumns = (_lastSampleTable?.Columns ?? Array.Empty<string>())
                .Concat(MetadataClassLayoutColumnOptions)
                .Concat(new[] { "Talbevia_Plate", "Talbevia_Well", "Talbevia_FOV", "Talbevia_Row", "Talbevia_Column", "PlateID", "WELL LABEL", "FOV", "ROW", "COLUMN" })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var resolved = _predictionRecipeService.Resolve(recipe, availableColumns);

            // The recipe's scope value is applied only when its scope column is the image-check
            // scope column. Otherwise the current effective annotation option is kept.
            PredictionAnnotationScope = string.Equals(resolved.Recipe.OutcomeScopeColumn, ImageCheckScopeColumnName, StringComparison.OrdinalIgnoreCase)
                ? resolved.Recipe.OutcomeScopeValue
                : EffectivePredictionAnnotationOption;
            PredictionClassColumn = resolved.ClassColumn;
            PredictionFeatureColumns = string.Join(Environment.NewLine, resolved.FeatureColumns);
            // Passing invalidateFeatureSelection true clears any feature ranking that depended on
            // the previous holdout.
            ApplyPredictionHoldoutContract(resolved.GroupColumns, resolved.Recipe.HoldoutFraction, invalidateFeatureSelection: true,
                useCellObjectHoldout: resolved.UseCellObjectHoldout);
            // These backing fields are written directly, so the matching PropertyChanged events
            // are raised by hand. The clip value uses invariant "0.###", for example 1.5 gives
            // "1.5", 2.0 gives "2" and 1.23456 gives "1.235".
            _predictionNormalizationOptions = resolved.Normalization;
            _predictionRobustClipIqr = resolved.Normalization.RobustClipIqr.ToString("0.###", CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(PredictionRobustClipIqr));
            // First throws if no option has the resolved kind. The catch below then reports the
            // whole load as failed, after earlier properties have already been changed.
            SelectedPredictionNormalizationOption = PredictionNormalizationOptions.First(
                option => option.Kind == resolved.Normalization.Kind);
            OnPropertyChanged(nameof(PredictionNormalizationSummary));
            ApplyPredictionClassSelection(resolved.ClassSelection);
            // An unrecognized backend returns null, which leaves the selected model as it is and
            // adds a warning further down.
            var recipeFamily = ResolvePredictionRecipeModelFamily(resolved.Recipe.Backend);
            if (recipeFamily.HasValue)
            {
                SelectedPredictionModelOption = PredictionModelOptions.First(option => option.Family == recipeFamily.Value);
            }

            // The cached feature selection is cleared before the feature options are rebuilt,
            // because the feature list has just been replaced.
            _predictionFeatureSelectionResult = null;
            RebuildPredictionFeatureOptions();
            PredictionRecipePath = Path.GetFullPath(path);
            var warnings = resolved.Warnings.ToList();
            if (!recipeFamily.HasValue)
                warnings.Add($"Recipe backend '{resolved.Recipe.Backend}' is not recognized; the current model backend was left unchanged.");
            // Warnings are appended after a single leading space so they read as extra sentences
            // of the summary, or nothing when there are none.
            var warningText = warnings.Count == 0 ? string.Empty : " " + string.Join(" ", warnings);
            // Recipes derived from model metadata are worded as imported settings and note that
            // weights still need a separate load.
            var message = resolved.Recipe.IsDerivedFromModelMetadata
                ? $"Imported recipe settings from {Path.GetFileName(path)}"
                : $"Loaded {Path.GetFileName(path)}";
            var weightsNote = resolved.Recipe.IsDerivedFromModelMetadata
                ? " Model weights were not loaded; use Load model to run inference."
                : string.Empty;
            PredictionRecipeSummary = $"{message}: {resolved.FeatureColumns.Count:N0} feature(s), {resolved.ClassSelection.TrainingClassLabels.Count:N0} training class(es), {resolved.ClassSelection.ScoreOnlyClassLabels.Count:N0} score-only control(s).{weightsNote}{warningText}";
            PredictionSummary = PredictionRecipeSummary;
            StatusMessage = PredictionRecipeSummary;
        }
        catch (Exception ex)
        {
            // The same failure text goes to all three summary properties, matching the success
            // path.
            PredictionRecipeSummary = $"Prediction recipe load failed: {ex.Message}";
            PredictionSummary = PredictionRecipeSummary;
            StatusMessage = PredictionRecipeSummary;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task SavePredictionRecipeAsync(string path)
    {
        // Saving is refused silently when no path is given or the current setup cannot form a
        // recipe.
        if (string.IsNullOrWhiteSpace(path) || !CanSavePredictionRecipe)
            return;

        try
        {
            // The recipe is built on the calling thread because it reads view-model state. Only
            // the file write runs on the thread pool. Unlike load and export, IsBusy is not set
            // here.
            var recipe = BuildCurrentPredictionRecipe();
            await Task.Run(() => _predictionRecipeService.Save(path, recipe)).ConfigureAwait(true);
            PredictionRecipePath = Path.GetFullPath(path);
            PredictionRecipeSummary = $"Saved reusable recipe {Path.GetFileName(path)} with {recipe.FeatureColumns.Count:N0} feature(s), {recipe.TrainingClassLabels.Count:N0} training class(es), and {recipe.ScoreOnlyClassLabels.Count:N0} score-only control(s).";
            PredictionSummary = PredictionRecipeSummary;
            StatusMessage = PredictionRecipeSummary;
        }
        catch (Exception ex)
        {
            PredictionRecipeSummary = $"Prediction recipe save failed: {ex.Message}";
            PredictionSummary = PredictionRecipeSummary;
            StatusMessage = PredictionRecipeSummary;
        }
    }

    /// <summary>
    /// Serializes the example recipe with the same service used for saving, so the text matches the
    /// saved file format.
    /// </summary>
    public string BuildPredictionExampleRecipeJson()
        => _predictionRecipeService.Serialize(BuildPredictionExampleRecipe());

    private PredictionRecipe BuildPredictionExampleRecipe()
    {
        // XGBoost is assumed when no model is selected.
        var family = SelectedPredictionModelOption?.Family ?? ClassificationModelFamily.XGBoost;
        if (CanSavePredictionRecipe)
        {
            // When the current setup is saveable, the example is a renamed copy of the real
            // recipe, made with a record `with` expression.
            return BuildCurrentPredictionRecipe() with { Name = $"{GetPredictionModelDisplayName(family)} example from the current Prediction setup" };
        }

        // Otherwise a fixed recipe with three features, a two-class Genotype column, FOV grouping,
        // a 0.33 holdout and no normalization is returned.
        return new PredictionRecipe
        {
            Name = $"{GetPredictionModelDisplayName(family)} FIW-style example recipe",
            Backend = GetPredictionRecipeBackend(family),
            FeatureColumns = new[]
            {
                "COLLAR MEAN INTENSITY WVL",
                "COLLAR KURTOSIS INTENSITY WVL",
                "NUCLEI MEAN INTENSITY WVL"
            },
            ClassColumn = "Genotype",
            TrainingClassLabels = new[] { "KO", "WT" },
            ScoreOnlyClassLabels = Array.Empty<string>(),
            GroupColumns = DefaultPredictionFovHoldoutGroupColumns,
            HoldoutFraction = 0.33,
            Normalization = new PredictionRecipeNormalization
            {
                Method = "none",
                GroupColumns = Array.Empty<string>()
            }
        };
    }

    private PredictionRecipe BuildCurrentPredictionRecipe()
    {
        // Group columns are resolved first because the normalization options are built from them.
        var classSelection = BuildPredictionClassSelection();
        var groupColumns = ResolvePredictionGroupColumnsForCurrentSelection();
        var normalization = BuildPredictionNormalizationOptions(groupColumns);
        var family = SelectedPredictionModelOption?.Family ?? ClassificationModelFamily.XGBoost;
        var backend = GetPredictionRecipeBackend(family);

        return new PredictionRecipe
        {
            Name = $"{FirstNonBlank(DatasetName, "Talbevia")} prediction recipe",
            Backend = backend,
            FeatureColumns = ParsePredictionFeatureColumns(PredictionFeatureColumns),
            ClassColumn = PredictionClassColumn,
            TrainingClassLabels = classSelection.TrainingClassLabels,
            ScoreOnlyClassLabels = classSelection.ScoreOnlyClassLabels,
            GroupColumns = groupColumns,
            UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout,
            OutcomeScopeColumn = EffectivePredictionAnnotationScope == null ? string.Empty : ImageCheckScopeColumnName,
            OutcomeScopeValue = EffectivePredictionAnnotationScope ?? string.Empty,
            HoldoutFraction = PredictionHoldoutFractionValue,
            Normalization = new PredictionRecipeNormalization
            {
                Method = GetPredictionNormalizationRecipeMethod(normalization.Kind),
                GroupColumns = normalization.GroupColumns,
                LowerQuantile = normalization.LowerQuantile,
                UpperQuantile = normalization.UpperQuantile,
                RobustClipIqr = normalization.RobustClipIqr
            }
        };
    }

    /// <summary>
    /// Underscores become hyphens, so logistic regression yields
    /// "logistic-regression-example-recipe.json".
    /// </summary>
    public string PredictionExampleRecipeFileName
        => $"{GetPredictionRecipeBackend(SelectedPredictionModelOption?.Family ?? ClassificationModelFamily.XGBoost).Replace('_', '-')}-example-recipe.json";

    /// <summary>
    /// Any family outside the four listed is written as "xgboost".
    /// </summary>
    private static string GetPredictionRecipeBackend(ClassificationModelFamily family) => family switch
    {
        ClassificationModelFamily.StandardizedNearestCentroid => "nearest_centroid",
        ClassificationModelFamily.LogisticRegression => "logistic_regression",
        ClassificationModelFamily.XGBoost => "xgboost",
        ClassificationModelFamily.NeuralNetwork => "neural_network",
        _ => "xgboost"
    };

    /// <summary>
    /// Keeps only lowercased letters and digits, so "XGBoost-v2" becomes "xgboostv2" and "Tabular
    /// ONNX" becomes "tabularonnx". Checks run in order, so a name containing both "xgboost" and
    /// "neural" maps to XGBoost. Null or unmatched text returns null.
    /// </summary>
    private static ClassificationModelFamily? ResolvePredictionRecipeModelFamily(string? backend)
    {
        var normalized = new string((backend ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        if (normalized.Contains("xgboost", StringComparison.Ordinal))
            return ClassificationModelFamily.XGBoost;
        if (normalized.Contains("logistic", StringComparison.Ordinal) || normalized.Equals("logreg", StringComparison.Ordinal))
            return ClassificationModelFamily.LogisticRegression;
        if (normalized.Contains("neural", StringComparison.Ordinal) || normalized.Equals("ann", StringComparison.Ordinal)
            || normalized.Equals("onnx", StringComparison.Ordinal) || normalized.Equals("tabularonnx", StringComparison.Ordinal))
            return ClassificationModelFamily.NeuralNetwork;
        if (normalized.Contains("centroid", StringComparison.Ordinal))
            return ClassificationModelFamily.StandardizedNearestCentroid;
        return null;
    }

    private void RefreshPredictionClassRoles()
    {
        // Without a class column, a sample table or a profile, the role list is cleared.
        if (string.IsNullOrWhiteSpace(PredictionClassColumn) || _lastSampleTable is null || _lastProfile is null)
        {
            ReplacePredictionClassRoles(Array.Empty<(string, bool)>());
            return;
        }

        var table = BuildPredictionTrainingTable(_lastSampleTable, PredictionClassColumn);
        var labels = ResolveOutcomeClassLabels(table, PredictionClassColumn);
        // A fresh refresh marks every outcome label as training.
        ReplacePredictionClassRoles(labels.Select(label => (label, true)));
    }

    /// <summary>
    /// Merges existing role labels with the selection's training and score-only labels,
    /// de-duplicated and sorted ordinally. A label is training when the training set is empty or
    /// lists it. Otherwise it becomes score-only. Example: roles {A,B,C}, training {A}, score-only
    /// {C} gives A training, B and C score-only.
    /// </summary>
    private void ApplyPredictionClassSelection(PredictionClassSelection selection)
    {
        var training = new HashSet<string>(selection.TrainingClassLabels, StringComparer.Ordinal);
        var scoreOnly = new HashSet<string>(selection.ScoreOnlyClassLabels, StringComparer.Ordinal);
        var labels = PredictionClassRoles.Select(role => role.ClassLabel)
            .Concat(training)
            .Concat(scoreOnly)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(label => label, StringComparer.Ordinal)
            .ToArray();
        ReplacePredictionClassRoles(labels.Select(label => (label, IsTraining: training.Count == 0 || training.Contains(label))));
    }

    private void ReplacePredictionClassRoles(IEnumerable<(string Label, bool IsTraining)> roles)
    {
        // Unsubscribes the outgoing roles so discarded items no longer trigger the handler below.
        foreach (var role in PredictionClassRoles)
            role.PropertyChanged -= PredictionClassRole_PropertyChanged;

        // Roles with blank labels are dropped.
        var replacements = roles
            .Where(role => !string.IsNullOrWhiteSpace(role.Label))
            .Select(role => new PredictionClassRoleViewModel(role.Label, role.IsTraining))
            .ToArray();
        foreach (var role in replacements)
            role.PropertyChanged += PredictionClassRole_PropertyChanged;

        ReplaceCollection(PredictionClassRoles, replacements);
        // Indices are renumbered before notifications, so listeners see consistent indices.
        RefreshPredictionTrainingClassIndices();
        NotifyPredictionClassRoleStateChanged();
    }

    private void PredictionClassRole_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to IsTraining affect indices, cached features or command state.
        if (e.PropertyName != nameof(PredictionClassRoleViewModel.IsTraining))
            return;

        RefreshPredictionTrainingClassIndices();
        _predictionFeatureSelectionResult = null;
        NotifyPredictionClassRoleStateChanged();
    }

    /// <summary>
    /// Walks roles in ordinal label order and gives each the current counter, which advances only
    /// after a training role. Example: A training, B score-only, C training gives A 0, B 1, C 1.
    /// </summary>
    private void RefreshPredictionTrainingClassIndices()
    {
        var index = 0;
        foreach (var role in PredictionClassRoles.OrderBy(role => role.ClassLabel, StringComparer.Ordinal))
        {
            role.SetTrainingClassIndex(index);
            if (role.IsTraining)
                index++;
        }
    }

    private void NotifyPredictionClassRoleStateChanged()
    {
        OnPropertyChanged(nameof(PredictionTrainingClassCount));
        OnPropertyChanged(nameof(PredictionScoreOnlyClassCount));
        OnPropertyChanged(nameof(PredictionClassRoleSummary));
        OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
        // Both commands depend on the class roles, so their can-execute state is re-queried.
        RunPredictionCommand.RaiseCanExecuteChanged();
        RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
    }

    private PredictionClassSelection BuildPredictionClassSelection()
    {
        // With no role rows, every label is treated as training. Labels come from existing class
        // metrics, or from the sample table when there are none, and score-only labels keep their
        // default.
        if (PredictionClassRoles.Count == 0)
        {
            var fallbackLabels = PredictionClassMetrics
                .Select(metric => metric.ClassLabel)
                .Where(label => !string.IsNullOrWhiteSpace(label))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(label => label, StringComparer.Ordinal)
                .ToArray();
            if (fallbackLabels.Length == 0 && _lastSampleTable is not null && !string.IsNullOrWhiteSpace(PredictionClassColumn))
                fallbackLabels = ResolveOutcomeClassLabels(BuildPredictionTrainingTable(_lastSampleTable, PredictionClassColumn), PredictionClassColumn).ToArray();
            return new PredictionClassSelection { TrainingClassLabels = fallbackLabels };
        }

        return new PredictionClassSelection
        {
            TrainingClassLabels = PredictionClassRoles.Where(role => role.IsTraining).Select(role => role.ClassLabel).ToArray(),
            ScoreOnlyClassLabels = PredictionClassRoles.Where(role => !role.IsTraining).Select(role => role.ClassLabel).ToArray()
        };
    }

    private void SetPredictionHoldoutPercentage(string? value)
    {
        // Null becomes empty and the value is trimmed. Dependents are notified only when the
        // stored text actually changed.
        if (SetProperty(ref _predictionHoldoutPercentage, value?.Trim() ?? string.Empty, nameof(PredictionHoldoutPercentage)))
            NotifyPredictionHoldoutStateChanged();
    }

    private void SelectPredictionHoldoutUnit(PredictionHoldoutUnitOptionViewModel? option)
    {
        // Null or unchanged selections do nothing. A real change replaces the recipe group columns
        // with that unit's defaults.
        if (option is null || !SetProperty(ref _selectedPredictionHoldoutUnit, option))
            return;

        _predictionRecipeGroupColumns = GetPredictionHoldoutGroupColumns(option.Unit);
        NotifyPredictionHoldoutStateChanged();
    }

    private void RefreshPredictionHoldoutUnitOptions()
    {
        // A null profile counts as a single plate, because a lifted comparison with null is false.
        // Plate IDs are counted as distinct, non-blank and case-insensitive.
        var currentUnit = _selectedPredictionHoldoutUnit?.Unit ?? PredictionHoldoutUnit.FieldOfView;
        var hasMultiplePlates = _lastProfile?.PlateIds.Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() > 1;

        // A Plate selection that is no longer offered falls back to FOV, along with its group
        // columns.
        if (currentUnit == PredictionHoldoutUnit.Plate && !hasMultiplePlates)
        {
            currentUnit = PredictionHoldoutUnit.FieldOfView;
            _predictionRecipeGroupColumns = DefaultPredictionFovHoldoutGroupColumns;
        }

        // Options are always FOV, Well and Cell / object, with Plate inserted only when several
        // plates exist. Row, Column and Raft units are never offered as options.
        var options = new List<PredictionHoldoutUnitOptionViewModel>
        {
            new(PredictionHoldoutUnit.FieldOfView, "FOV"),
            new(PredictionHoldoutUnit.Well, "Well")
        };
        if (hasMultiplePlates)
            options.Add(new PredictionHoldoutUnitOptionViewModel(PredictionHoldoutUnit.Plate, "Plate"));
        options.Add(new PredictionHoldoutUnitOptionViewModel(PredictionHoldoutUnit.CellObject, "Cell / object"));

        ReplaceCollection(PredictionHoldoutUnitOptions, options);
        // Selection is reassigned to the matching new instance, because the replaced collection
        // holds fresh objects.
        SetProperty(ref _selectedPredictionHoldoutUnit, options.First(option => option.Unit == currentUnit), nameof(SelectedPredictionHoldoutUnit));
        NotifyPredictionHoldoutStateChanged(invalidateFeatureSelection: false);
    }

    /// <summary>
    /// Cell/object holdout has no group columns. Unknown units fall back to the FOV columns.
    /// </summary>
    private static IReadOnlyList<string> GetPredictionHoldoutGroupColumns(PredictionHoldoutUnit unit) => unit switch
    {
        PredictionHoldoutUnit.FieldOfView => DefaultPredictionFovHoldoutGroupColumns,
        PredictionHoldoutUnit.Well => DefaultPredictionWellHoldoutGroupColumns,
        PredictionHoldoutUnit.Plate => DefaultPredictionPlateHoldoutGroupColumns,
        PredictionHoldoutUnit.CellObject => Array.Empty<string>(),
        PredictionHoldoutUnit.Row => DefaultPredictionRowHoldoutGroupColumns,
        PredictionHoldoutUnit.Column => DefaultPredictionColumnHoldoutGroupColumns,
        PredictionHoldoutUnit.Raft => DefaultPredictionRaftHoldoutGroupColumns,
        _ => DefaultPredictionFovHoldoutGroupColumns
    };

    private void ApplyPredictionHoldoutContract(IReadOnlyList<string> groupColumns, double fraction, bool invalidateFeatureSelection,
        bool useCellObjectHoldout = false)
    {
        // Unit precedence: the cell-object flag wins. Then any FOV, raft, row or column column
        // maps to FieldOfView. A single plate column maps to Plate, any other non-empty list to
        // Well, and an empty list to FieldOfView.
        var unit = useCellObjectHoldout ? PredictionHoldoutUnit.CellObject
            : groupColumns.Any(IsFovGroupColumn) || groupColumns.Any(IsRaftGroupColumn)
                || groupColumns.Any(IsRowGroupColumn) || groupColumns.Any(IsColumnGroupColumn) ? PredictionHoldoutUnit.FieldOfView
            : groupColumns.Count == 1 && groupColumns.Any(IsPlateGroupColumn) ? PredictionHoldoutUnit.Plate
            : groupColumns.Count >= 1 ? PredictionHoldoutUnit.Well
            : PredictionHoldoutUnit.FieldOfView;
        if (unit == PredictionHoldoutUnit.Plate && !PredictionHoldoutUnitOptions.Any(option => option.Unit == PredictionHoldoutUnit.Plate))
        {
            unit = PredictionHoldoutUnit.FieldOfView;
        }

        // The fraction is clamped to 0.05–0.75 and shown as a percentage, for example 0.33 gives
        // "33", 0.9 gives "75" and 0.125 gives "12.5".
        var percentage = (Math.Clamp(fraction, 0.05, 0.75) * 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        var option = PredictionHoldoutUnitOptions.First(option => option.Unit == unit);
        SetProperty(ref _selectedPredictionHoldoutUnit, option, nameof(SelectedPredictionHoldoutUnit));
        SetProperty(ref _predictionHoldoutPercentage, percentage, nameof(PredictionHoldoutPercentage));
        // Recipe group columns are copied when present, with unit defaults otherwise. Cell-object
        // holdout always stores none.
        _predictionRecipeGroupColumns = useCellObjectHoldout
            ? Array.Empty<string>()
            : groupColumns.Count > 0
                ? groupColumns.ToArray()
                : GetPredictionHoldoutGroupColumns(unit);
        NotifyPredictionHoldoutStateChanged(invalidateFeatureSelection);
    }
}
