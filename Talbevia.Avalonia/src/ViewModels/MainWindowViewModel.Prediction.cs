/*
 * Bindable state for the classifier workflow and for dose-response preview fits on the main
 * window's view model. Setters store values through SetProperty and, only when the value really
 * changed, raise notifications for the computed properties that read it, refresh command
 * CanExecute state, and often set _predictionFeatureSelectionResult to null so a stored ranking is
 * not reused with settings it was not computed for. Free-text inputs such as counts, percentages
 * and clip widths stay as strings and are parsed with the invariant culture, then clamped or
 * replaced by a default. Paired booleans act like radio buttons over one display-mode enum. The
 * holdout summary picks its message from the resolved grouping columns in a fixed priority order.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The class column drives class roles, the annotation-scope options, the holdout wording and
    /// whether training, export or saving is possible, so a change resets the stored ranking,
    /// recomputes roles and notifies each of those dependents.
    /// </summary>
    public string PredictionClassColumn
    {
        get => _predictionClassColumn;
        set
        {
            // An unchanged value returns here, so none of the rebuilding, notification or command
            // refresh below runs.
            if (!SetProperty(ref _predictionClassColumn, value, nameof(PredictionClassColumn)))
            {
                return;
            }

            // The stored ranking was computed for the previous class column, so it is dropped
            // before roles and features are rebuilt.
            _predictionFeatureSelectionResult = null;
            RefreshPredictionClassRoles();
            OnPropertyChanged(nameof(HasPredictionAnnotationScopes));
            OnPropertyChanged(nameof(PredictionAnnotationScopeSummary));
            OnPropertyChanged(nameof(PredictionHoldoutSummary));
            OnPropertyChanged(nameof(PredictionUsesEffectiveCellObjectHoldout));

            // Feature options are rebuilt only while the prediction view is showing; in any other
            // view only the column and roles are updated here.
            if (IsPredictionView)
            {
                RebuildPredictionFeatureOptions();
            }

            // Command and capability refreshes come after the roles and feature options are
            // rebuilt, so their checks read the new state.
            RunPredictionCommand.RaiseCanExecuteChanged();
            RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
            OnPropertyChanged(nameof(CanExportTrainingBundle));
            OnPropertyChanged(nameof(CanSavePredictionRecipe));
        }
    }

    /// <summary>
    /// Holds the chosen predictors as text; ParsePredictionFeatureColumns turns it into the name
    /// list used by PredictionSelectedFeatureNames and CanSavePredictionRecipe, which is why both
    /// are notified on change.
    /// </summary>
    public string PredictionFeatureColumns
    {
        get => _predictionFeatureColumns;
        set
        {
            if (SetProperty(ref _predictionFeatureColumns, value, nameof(PredictionFeatureColumns)))
            {
                RunPredictionCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(PredictionSelectedFeatureNames));
                OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
                OnPropertyChanged(nameof(CanSavePredictionRecipe));
            }
        }
    }

    /// <summary>
    /// The search text and the three type toggles below only re-run ApplyPredictionFeatureFilters;
    /// none of them resets the stored ranking.
    /// </summary>
    public string PredictionFeatureSearch
    {
        get => _predictionFeatureSearch;
        set
        {
            if (SetProperty(ref _predictionFeatureSearch, value, nameof(PredictionFeatureSearch)))
            {
                ApplyPredictionFeatureFilters();
            }
        }
    }

    public bool PredictionShowIntegerFeatures
    {
        get => _predictionShowIntegerFeatures;
        set
        {
            if (SetProperty(ref _predictionShowIntegerFeatures, value, nameof(PredictionShowIntegerFeatures)))
            {
                ApplyPredictionFeatureFilters();
            }
        }
    }

    public bool PredictionShowFloatingPointFeatures
    {
        get => _predictionShowFloatingPointFeatures;
        set
        {
            if (SetProperty(ref _predictionShowFloatingPointFeatures, value, nameof(PredictionShowFloatingPointFeatures)))
            {
                ApplyPredictionFeatureFilters();
            }
        }
    }

    public bool PredictionShowStringFeatures
    {
        get => _predictionShowStringFeatures;
        set
        {
            if (SetProperty(ref _predictionShowStringFeatures, value, nameof(PredictionShowStringFeatures)))
            {
                ApplyPredictionFeatureFilters();
            }
        }
    }

    /// <summary>
    /// SetProperty is evaluated first, so the flag is always stored; the options are rebuilt only
    /// when it changed, a sample table is loaded and there is at least one feature group to
    /// reorder.
    /// </summary>
    public bool PredictionFeatureRanking
    {
        get => _predictionFeatureRanking;
        set
        {
            if (SetProperty(ref _predictionFeatureRanking, value, nameof(PredictionFeatureRanking))
                && _lastSampleTable is not null
                && PredictionFeatureGroups.Count > 0)
            {
                RebuildPredictionFeatureOptions();
            }
        }
    }

    /// <summary>
    /// Turning pruning on or off only drops the stored ranking result; no other property is
    /// notified.
    /// </summary>
    public bool PredictionAutomaticPruning
    {
        get => _predictionAutomaticPruning;
        set
        {
            if (SetProperty(ref _predictionAutomaticPruning, value, nameof(PredictionAutomaticPruning)))
            {
                _predictionFeatureSelectionResult = null;
            }
        }
    }

    /// <summary>
    /// PredictionRankingMethodDescription appends the 75%/25% scoring sentence only while this flag
    /// is true, so the description is notified along with the reset.
    /// </summary>
    public bool PredictionIncludePipelineScoring
    {
        get => _predictionIncludePipelineScoring;
        set
        {
            if (SetProperty(ref _predictionIncludePipelineScoring, value, nameof(PredictionIncludePipelineScoring)))
            {
                _predictionFeatureSelectionResult = null;
                OnPropertyChanged(nameof(PredictionRankingMethodDescription));
            }
        }
    }

    /// <summary>
    /// Kept as raw text so partly typed entries can be held; PredictionTopFeatureCountValue turns
    /// it into a number on each read.
    /// </summary>
    public string PredictionTopFeatureCount
    {
        get => _predictionTopFeatureCount;
        set
        {
            if (SetProperty(ref _predictionTopFeatureCount, value, nameof(PredictionTopFeatureCount)))
            {
                _predictionFeatureSelectionResult = null;
            }
        }
    }

    /// <summary>
    /// NumberStyles.Integer allows a sign and surrounding spaces but no group separators or
    /// decimals, so "1,000" or "2.5" fail to parse and give 50, while " 7 " gives 7.
    /// </summary>
    public int PredictionTopFeatureCountValue
    {
        get
        {
            // An unparsable entry yields 50. Parsed values are clamped to at least 1 and at most
            // 5000, so "0" and "-3" both become 1.
            return int.TryParse(PredictionTopFeatureCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? Math.Clamp(value, 1, 5000)
                : 50;
        }
    }

    /// <summary>
    /// A new ranking method invalidates the stored ranking, changes the description text and can
    /// change whether the rank command may run.
    /// </summary>
    public PredictionRankingMethodOptionViewModel SelectedPredictionRankingMethod
    {
        get => _selectedPredictionRankingMethod;
        set
        {
            if (SetProperty(ref _selectedPredictionRankingMethod, value, nameof(SelectedPredictionRankingMethod)))
            {
                _predictionFeatureSelectionResult = null;
                OnPropertyChanged(nameof(PredictionRankingMethodDescription));
                RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string PredictionRankingMethodDescription
    {
        get
        {
            // With no method selected the description falls back to a prompt, and the scoring
            // sentence may still be appended to it.
            var method = SelectedPredictionRankingMethod?.Description ?? "Choose a feature-ranking method.";
            var scoring = PredictionIncludePipelineScoring
                ? " Final order is 75% method score and 25% grouped cross-validation score."
                : string.Empty;
            return method + scoring;
        }
    }

    /// <summary>
    /// Walks every feature of every group on each read; nothing is cached, so the count is current
    /// whenever a binding asks.
    /// </summary>
    public int PredictionSelectedFeatureCount =>
        PredictionFeatureGroups
            .SelectMany(group => group.Features)
            .Count(feature => feature.IsSelected);

    /// <summary>
    /// Counted the same way as the selected total, but over IsEligible, so the two totals can be
    /// shown side by side.
    /// </summary>
    public int PredictionEligibleFeatureCount =>
        PredictionFeatureGroups
            .SelectMany(group => group.Features)
            .Count(feature => feature.IsEligible);

    /// <summary>
    /// Comes from the PredictionFeatureColumns text, not from the IsSelected flags counted in
    /// PredictionSelectedFeatureCount.
    /// </summary>
    public IReadOnlyList<string> PredictionSelectedFeatureNames => ParsePredictionFeatureColumns(PredictionFeatureColumns);

    /// <summary>
    /// With 12 selected and 340 eligible features this reads "12 / 340 eligible predictor(s)
    /// included."; N0 uses the current culture's group separator for larger numbers.
    /// </summary>
    public string PredictionFeatureSelectionSummary =>
        $"{PredictionSelectedFeatureCount:N0} / {PredictionEligibleFeatureCount:N0} eligible predictor(s) included.";

    /// <summary>
    /// Exposes CanTrainPredictionModel as a property so setters can raise a change notification for
    /// it by name.
    /// </summary>
    public bool CanTrainSelectedPredictionModel => CanTrainPredictionModel();

    /// <summary>
    /// A null selection is stored but leaves _predictionNormalizationOptions untouched, because the
    /// update below runs only for a non-null value.
    /// </summary>
    public PredictionNormalizationOptionViewModel SelectedPredictionNormalizationOption
    {
        get => _selectedPredictionNormalizationOption;
        set
        {
            if (SetProperty(ref _selectedPredictionNormalizationOption, value, nameof(SelectedPredictionNormalizationOption))
                && value is not null)
            {
                // The with expression builds a new options record: fitted per-feature parameters
                // survive only when the new kind is training-fitted robust scaling, and any other
                // kind gets an empty list.
                _predictionNormalizationOptions = _predictionNormalizationOptions with
                {
                    Kind = value.Kind,
                    FittedFeatureParameters = value.Kind == PredictionNormalizationKind.TrainingFittedRobustScaling
                        ? _predictionNormalizationOptions.FittedFeatureParameters
                        : []
                };
                _predictionFeatureSelectionResult = null;
                OnPropertyChanged(nameof(PredictionUsesTrainingFittedRobustScaling));
                OnPropertyChanged(nameof(PredictionNormalizationSummary));
            }
        }
    }

    /// <summary>
    /// No selection compares null with the enum value and yields false.
    /// </summary>
    public bool PredictionUsesTrainingFittedRobustScaling =>
        SelectedPredictionNormalizationOption?.Kind == PredictionNormalizationKind.TrainingFittedRobustScaling;

    /// <summary>
    /// Any change to the clip text rebuilds the options with the parsed clip and always empties the
    /// fitted parameters, since they were fitted under the previous clip width.
    /// </summary>
    public string PredictionRobustClipIqr
    {
        get => _predictionRobustClipIqr;
        set
        {
            if (SetProperty(ref _predictionRobustClipIqr, value, nameof(PredictionRobustClipIqr)))
            {
                _predictionNormalizationOptions = _predictionNormalizationOptions with
                {
                    RobustClipIqr = PredictionRobustClipIqrValue,
                    FittedFeatureParameters = []
                };
                _predictionFeatureSelectionResult = null;
                OnPropertyChanged(nameof(PredictionNormalizationSummary));
            }
        }
    }

    /// <summary>
    /// Unparsable text gives 5; parsed values are clamped to 0.1 through 100, so "0" becomes 0.1
    /// and "250" becomes 100.
    /// </summary>
    public double PredictionRobustClipIqrValue =>
        double.TryParse(
            PredictionRobustClipIqr,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var clip)
            ? Math.Clamp(clip, 0.1d, 100d)
            : 5d;

    /// <summary>
    /// For training-fitted robust scaling the summary is built from the clip value, where the 0.###
    /// format shows 5 as "5" and 2.5 as "2.5"; otherwise it shows the selected option's
    /// description, or the first listed option's description when nothing is selected.
    /// </summary>
    public string PredictionNormalizationSummary =>
        PredictionUsesTrainingFittedRobustScaling
            ? $"Fit median/IQR on training rows only, clip values to ±{PredictionRobustClipIqrValue:0.###} IQR, "
              + "then freeze the transform for validation and inference."
            : SelectedPredictionNormalizationOption?.Description
              ?? PredictionNormalizationOptions[0].Description;

    /// <summary>
    /// The recipe path, recipe summary and other private setters below can be changed only inside
    /// this class; bindings see them as read-only.
    /// </summary>
    public string PredictionRecipePath
    {
        get => _predictionRecipePath;
        private set => SetProperty(ref _predictionRecipePath, value, nameof(PredictionRecipePath));
    }

    public string PredictionRecipeSummary
    {
        get => _predictionRecipeSummary;
        private set => SetProperty(ref _predictionRecipeSummary, value, nameof(PredictionRecipeSummary));
    }

    /// <summary>
    /// Every role has IsTraining either true or false, so this count and the score-only count
    /// together always equal the number of roles.
    /// </summary>
    public int PredictionTrainingClassCount =>
        PredictionClassRoles.Count(role => role.IsTraining);

    public int PredictionScoreOnlyClassCount =>
        PredictionClassRoles.Count(role => !role.IsTraining);

    /// <summary>
    /// Read-only text; it is recomputed from PredictionClassRoles each time it is read.
    /// </summary>
    public string PredictionClassRoleSummary =>
        $"{PredictionTrainingClassCount:N0} training class(es); "
        + $"{PredictionScoreOnlyClassCount:N0} score-only control class(es). "
        + "Score-only rows receive predictions but never enter ranking, fitting, validation, or accuracy.";

    /// <summary>
    /// Saving a recipe needs a class column, at least one parsed feature name and a valid
    /// annotation design; it does not look at IsBusy or at any loaded data.
    /// </summary>
    public bool CanSavePredictionRecipe =>
        !string.IsNullOrWhiteSpace(PredictionClassColumn)
        && ParsePredictionFeatureColumns(PredictionFeatureColumns).Count > 0
        && !HasInvalidPredictionAnnotationDesign;

    /// <summary>
    /// Exporting a training bundle needs loaded profile and sample data and a class column, but
    /// does not check that any feature has been chosen.
    /// </summary>
    public bool CanExportTrainingBundle =>
        !IsBusy
        && _lastProfile is not null
        && _lastSampleTable is not null
        && !string.IsNullOrWhiteSpace(PredictionClassColumn)
        && !HasInvalidPredictionAnnotationDesign;

    /// <summary>
    /// Entered as a percentage and returned as a fraction: "20" gives 0.20, "2" is clamped to 5 and
    /// gives 0.05, "90" gives 0.75 and unparsable text gives 0.33.
    /// </summary>
    public double PredictionHoldoutFractionValue =>
        double.TryParse(
            PredictionHoldoutPercentage,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var percentage)
            ? Math.Clamp(percentage, 5d, 75d) / 100d
            : 0.33d;

    /// <summary>
    /// Unlike the fraction above, nothing is clamped here, so "2" counts as invalid even though the
    /// fraction would read it as 0.05.
    /// </summary>
    public bool HasValidPredictionHoldout =>
        double.TryParse(
            PredictionHoldoutPercentage,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var percentage)
        && percentage >= 5d
        && percentage <= 75d;

    /// <summary>
    /// Checks run in a fixed order and the first match wins: invalid percentage, invalid annotation
    /// design, then raft, row, column, plate-only, whole-well and FOV grouping, and otherwise
    /// single cells. A raft column therefore takes precedence over any row or column columns in the
    /// same set. P0 formats 0.33 as a whole percentage such as "33%", spaced according to the
    /// current culture.
    /// </summary>
    public string PredictionHoldoutSummary
    {
        get
        {
            if (!HasValidPredictionHoldout)
            {
                return "Enter a holdout percentage between 5 and 75.";
            }

            if (HasInvalidPredictionAnnotationDesign)
            {
                return "This annotation design requires whole-plate validation, but only one plate is loaded.";
            }

            // Resolved once and reused by every check below, so all branches judge the same column
            // set.
            var groupColumns = ResolvePredictionGroupColumnsForCurrentSelection();
            if (groupColumns.Any(IsRaftGroupColumn))
            {
                return $"Approximately {PredictionHoldoutFractionValue:P0} of whole rafts "
                    + "(Plate + Well + RaftID) will be reserved. Raft-scoped annotations are never split across training and test rows.";
            }

            if (groupColumns.Any(IsRowGroupColumn))
            {
                return $"Approximately {PredictionHoldoutFractionValue:P0} of whole plate rows "
                    + "(Plate + Row) will be reserved. Row-scoped labels cannot cross training and validation.";
            }

            if (groupColumns.Any(IsColumnGroupColumn))
            {
                return $"Approximately {PredictionHoldoutFractionValue:P0} of whole plate columns "
                    + "(Plate + Column) will be reserved. Column-scoped labels cannot cross training and validation.";
            }

            if (IsPlateOnlyHoldout(groupColumns))
            {
                return $"Approximately {PredictionHoldoutFractionValue:P0} of whole plates will be reserved. "
                    + "This is the strictest cross-plate validation option.";
            }

            if (IsWholeWellHoldout(groupColumns))
            {
                return $"Approximately {PredictionHoldoutFractionValue:P0} of whole wells "
                    + "(Plate + Well) will be reserved. Cells from one well remain on the same side of validation.";
            }

            if (groupColumns.Any(IsFovGroupColumn))
            {
                return $"Approximately {PredictionHoldoutFractionValue:P0} of whole FOV groups "
                    + "(Plate + Well + FOV) will be reserved. This reproduces the script-style split.";
            }

            // Reached when the resolved columns match none of the grouping checks above, including
            // an empty set.
            return $"Approximately {PredictionHoldoutFractionValue:P0} of individual cells / objects will be reserved. "
                + "This is the weakest option and can overfit this dataset because cells from the same FOV or well can appear on both sides.";
        }
    }

    /// <summary>
    /// The setter delegates to SetPredictionHoldoutPercentage, so any notifications for a changed
    /// percentage happen there, not here.
    /// </summary>
    public string PredictionHoldoutPercentage
    {
        get => _predictionHoldoutPercentage;
        set => SetPredictionHoldoutPercentage(value);
    }

    /// <summary>
    /// As with the percentage, the setter hands the new unit to SelectPredictionHoldoutUnit.
    /// </summary>
    public PredictionHoldoutUnitOptionViewModel SelectedPredictionHoldoutUnit
    {
        get => _selectedPredictionHoldoutUnit;
        set => SelectPredictionHoldoutUnit(value);
    }

    /// <summary>
    /// These four flags compare the selected unit; with no unit selected, all four are false.
    /// </summary>
    public bool PredictionUsesFovHoldout =>
        SelectedPredictionHoldoutUnit?.Unit == PredictionHoldoutUnit.FieldOfView;

    public bool PredictionUsesWellHoldout =>
        SelectedPredictionHoldoutUnit?.Unit == PredictionHoldoutUnit.Well;

    public bool PredictionUsesPlateHoldout =>
        SelectedPredictionHoldoutUnit?.Unit == PredictionHoldoutUnit.Plate;

    public bool PredictionUsesCellObjectHoldout =>
        SelectedPredictionHoldoutUnit?.Unit == PredictionHoldoutUnit.CellObject;

    /// <summary>
    /// Reads the resolved grouping columns rather than the selected unit, so it is true whenever
    /// resolution yields no columns, whichever unit is selected.
    /// </summary>
    public bool PredictionUsesEffectiveCellObjectHoldout =>
        ResolvePredictionGroupColumnsForCurrentSelection().Count == 0;

    /// <summary>
    /// The value is normalized before it is stored, so text that normalizes to the current scope
    /// counts as no change and triggers nothing.
    /// </summary>
    public string PredictionAnnotationScope
    {
        get => _predictionAnnotationScope;
        set
        {
            var normalized = NormalizePredictionAnnotationScope(value);
            if (SetProperty(ref _predictionAnnotationScope, normalized, nameof(PredictionAnnotationScope)))
            {
                // Scope changes reset the stored ranking and the class roles just like a
                // class-column change, and rebuild feature options only while the prediction view
                // is showing.
                _predictionFeatureSelectionResult = null;
                RefreshPredictionClassRoles();
                if (IsPredictionView)
                {
                    RebuildPredictionFeatureOptions();
                }

                NotifyPredictionAnnotationScopeStateChanged();
            }
        }
    }

    /// <summary>
    /// Scope choices are offered only when there is more than one scope option and the class column
    /// equals ImageCheckColumnName, ignoring case.
    /// </summary>
    public bool HasPredictionAnnotationScopes =>
        PredictionAnnotationScopeOptions.Count > 1
        && string.Equals(PredictionClassColumn, ImageCheckColumnName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both export flags are plain stored values with no dependent properties or commands.
    /// </summary>
    public bool PredictionExportOnlySelectedFeatures
    {
        get => _predictionExportOnlySelectedFeatures;
        set => SetProperty(ref _predictionExportOnlySelectedFeatures, value, nameof(PredictionExportOnlySelectedFeatures));
    }

    public bool PredictionExportGroupedSplit
    {
        get => _predictionExportGroupedSplit;
        set => SetProperty(ref _predictionExportGroupedSplit, value, nameof(PredictionExportGroupedSplit));
    }

    public string PredictionSummary
    {
        get => _predictionSummary;
        private set => SetProperty(ref _predictionSummary, value, nameof(PredictionSummary));
    }

    public string PredictionObservedClassSummary
    {
        get => _predictionObservedClassSummary;
        private set => SetProperty(ref _predictionObservedClassSummary, value, nameof(PredictionObservedClassSummary));
    }

    /// <summary>
    /// New visualization data changes whether any chart can be shown and what the source line says,
    /// so those three properties are notified.
    /// </summary>
    public ClassificationVisualizationData PredictionVisualizationData
    {
        get => _predictionVisualizationData;
        private set
        {
            if (SetProperty(ref _predictionVisualizationData, value, nameof(PredictionVisualizationData)))
            {
                OnPropertyChanged(nameof(HasPredictionVisualizations));
                OnPropertyChanged(nameof(HasNoPredictionVisualizations));
                OnPropertyChanged(nameof(PredictionVisualizationSourceSummary));
            }
        }
    }

    /// <summary>
    /// The confusion matrix affects only the visibility pair; PredictionVisualizationSourceSummary
    /// reads only the visualization data and is not notified.
    /// </summary>
    public ClassificationConfusionMatrix PredictionConfusionMatrix
    {
        get => _predictionConfusionMatrix;
        private set
        {
            if (SetProperty(ref _predictionConfusionMatrix, value, nameof(PredictionConfusionMatrix)))
            {
                OnPropertyChanged(nameof(HasPredictionVisualizations));
                OnPropertyChanged(nameof(HasNoPredictionVisualizations));
            }
        }
    }

    /// <summary>
    /// The mode has a private setter; bindings change it through the two boolean properties that
    /// follow, and each mode change notifies both.
    /// </summary>
    public ClassificationProbabilityDisplayMode PredictionProbabilityDisplayMode
    {
        get => _predictionProbabilityDisplayMode;
        private set
        {
            if (SetProperty(ref _predictionProbabilityDisplayMode, value, nameof(PredictionProbabilityDisplayMode)))
            {
                OnPropertyChanged(nameof(PredictionProbabilityIsDensity));
                OnPropertyChanged(nameof(PredictionProbabilityIsCumulative));
            }
        }
    }

    public bool PredictionProbabilityIsDensity
    {
        get => PredictionProbabilityDisplayMode == ClassificationProbabilityDisplayMode.Density;
        set
        {
            // Only a true value switches the mode; false is ignored, so unchecking one option
            // cannot leave neither mode active, and the other flag's update comes from the mode
            // setter's notifications.
            if (value)
            {
                PredictionProbabilityDisplayMode = ClassificationProbabilityDisplayMode.Density;
            }
        }
    }

    public bool PredictionProbabilityIsCumulative
    {
        get => PredictionProbabilityDisplayMode == ClassificationProbabilityDisplayMode.Cumulative;
        set
        {
            if (value)
            {
                PredictionProbabilityDisplayMode = ClassificationProbabilityDisplayMode.Cumulative;
            }
        }
    }

    public ClassificationConfusionDisplayMode PredictionConfusionDisplayMode
    {
        get => _predictionConfusionDisplayMode;
        private set
        {
            if (SetProperty(ref _predictionConfusionDisplayMode, value, nameof(PredictionConfusionDisplayMode)))
            {
                OnPropertyChanged(nameof(PredictionConfusionShowsCounts));
                OnPropertyChanged(nameof(PredictionConfusionShowsRowPercent));
            }
        }
    }

    /// <summary>
    /// Same radio-button pattern as the probability flags, applied to the confusion-matrix display
    /// mode.
    /// </summary>
    public bool PredictionConfusionShowsCounts
    {
        get => PredictionConfusionDisplayMode == ClassificationConfusionDisplayMode.Counts;
        set
        {
            if (value)
            {
                PredictionConfusionDisplayMode = ClassificationConfusionDisplayMode.Counts;
            }
        }
    }

    public bool PredictionConfusionShowsRowPercent
    {
        get => PredictionConfusionDisplayMode == ClassificationConfusionDisplayMode.RowPercent;
        set
        {
            if (value)
            {
                PredictionConfusionDisplayMode = ClassificationConfusionDisplayMode.RowPercent;
            }
        }
    }

    public string PredictionVisualizationSourceSummary
    {
        get
        {
            // Held-out and current-dataset sources report the row count with N0 formatting; any
            // other source gets a fixed "not available" sentence.
            var source = PredictionVisualizationData.Source switch
            {
                ClassificationVisualizationSource.HeldOutValidation =>
                    $"Held-out validation | {PredictionVisualizationData.RowCount:N0} reserved row(s)",
                ClassificationVisualizationSource.CurrentDataset =>
                    $"Current labeled dataset | {PredictionVisualizationData.RowCount:N0} scored row(s)",
                _ => "No probability diagnostics are available for this result."
            };

            // A blank confidence method leaves the source text alone; otherwise " | Confidence: "
            // and the method are appended.
            if (string.IsNullOrWhiteSpace(PredictionVisualizationData.ConfidenceMethod))
            {
                return source;
            }

            return source + " | Confidence: " + PredictionVisualizationData.ConfidenceMethod;
        }
    }

    public string PredictionBackendSummary
    {
        get => _predictionBackendSummary;
        private set => SetProperty(ref _predictionBackendSummary, value, nameof(PredictionBackendSummary));
    }

    public string PredictionModelPath
    {
        get => _predictionModelPath;
        private set
        {
            // A new model path changes whether a model counts as loaded and whether the run
            // command may run, so both are refreshed.
            if (SetProperty(ref _predictionModelPath, value, nameof(PredictionModelPath)))
            {
                OnPropertyChanged(nameof(HasLoadedPredictionModel));
                OnPropertyChanged(nameof(PredictionRunButtonLabel));
                RunPredictionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string PredictionModelSummary
    {
        get => _predictionModelSummary;
        private set => SetProperty(ref _predictionModelSummary, value, nameof(PredictionModelSummary));
    }

    public string PredictionModelMetadataPath
    {
        get => _predictionModelMetadataPath;
        private set
        {
            // The metadata path likewise feeds HasLoadedPredictionMetadata and the run command.
            if (SetProperty(ref _predictionModelMetadataPath, value, nameof(PredictionModelMetadataPath)))
            {
                OnPropertyChanged(nameof(HasLoadedPredictionMetadata));
                RunPredictionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string PredictionTrainingStatus
    {
        get => _predictionTrainingStatus;
        private set => SetProperty(ref _predictionTrainingStatus, value, nameof(PredictionTrainingStatus));
    }

    public string PredictionTrainingElapsed
    {
        get => _predictionTrainingElapsed;
        private set => SetProperty(ref _predictionTrainingElapsed, value, nameof(PredictionTrainingElapsed));
    }

    public double PredictionTrainingProgress
    {
        get => _predictionTrainingProgress;
        private set => SetProperty(ref _predictionTrainingProgress, value, nameof(PredictionTrainingProgress));
    }

    public bool IsPredictionTraining
    {
        get => _isPredictionTraining;
        private set
        {
            // Starting or finishing training changes whether the run command and training are
            // allowed.
            if (SetProperty(ref _isPredictionTraining, value, nameof(IsPredictionTraining)))
            {
                RunPredictionCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
            }
        }
    }

    /// <summary>
    /// File.Exists is checked on every read, but bindings re-read it only when PredictionModelPath
    /// raises its notification.
    /// </summary>
    public bool HasLoadedPredictionModel =>
        !string.IsNullOrWhiteSpace(PredictionModelPath) && File.Exists(PredictionModelPath);

    public bool HasLoadedPredictionMetadata =>
        !string.IsNullOrWhiteSpace(PredictionModelMetadataPath) && File.Exists(PredictionModelMetadataPath);

    /// <summary>
    /// The label depends only on the model family: logistic regression, XGBoost and neural network
    /// show "Run loaded model", while any other family or no selection shows "Evaluate preview".
    /// </summary>
    public string PredictionRunButtonLabel =>
        SelectedPredictionModelOption?.Family
            is ClassificationModelFamily.LogisticRegression
            or ClassificationModelFamily.XGBoost
            or ClassificationModelFamily.NeuralNetwork
            ? "Run loaded model"
            : "Evaluate preview";

    /// <summary>
    /// Each dose-response input here and below clears previous fit results when changed, because
    /// those fits used the old inputs, and then refreshes the run command.
    /// </summary>
    public string DoseResponseDoseColumn
    {
        get => _doseResponseDoseColumn;
        set
        {
            if (SetProperty(ref _doseResponseDoseColumn, value, nameof(DoseResponseDoseColumn)))
            {
                ClearDoseResponseResults();
                RunDoseResponseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DoseResponseResponseColumns
    {
        get => _doseResponseResponseColumns;
        set
        {
            if (SetProperty(ref _doseResponseResponseColumns, value, nameof(DoseResponseResponseColumns)))
            {
                ClearDoseResponseResults();
                RunDoseResponseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The fixed floor and ceiling are stored as text; this file does not parse them.
    /// </summary>
    public string DoseResponseFixedFloor
    {
        get => _doseResponseFixedFloor;
        set
        {
            if (SetProperty(ref _doseResponseFixedFloor, value, nameof(DoseResponseFixedFloor)))
            {
                ClearDoseResponseResults();
                RunDoseResponseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DoseResponseFixedCeiling
    {
        get => _doseResponseFixedCeiling;
        set
        {
            if (SetProperty(ref _doseResponseFixedCeiling, value, nameof(DoseResponseFixedCeiling)))
            {
                ClearDoseResponseResults();
                RunDoseResponseCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string DoseResponseSummary
    {
        get => _doseResponseSummary;
        private set => SetProperty(ref _doseResponseSummary, value, nameof(DoseResponseSummary));
    }

    /// <summary>
    /// Counts options with IsSelected set; the summary below pairs it with the total number of
    /// options.
    /// </summary>
    public int DoseResponseSelectedFeatureCount =>
        DoseResponseFeatureOptions.Count(option => option.IsSelected);

    public string DoseResponseFeatureSelectionSummary =>
        $"{DoseResponseSelectedFeatureCount:N0} / {DoseResponseFeatureOptions.Count:N0} response feature(s) selected.";

    /// <summary>
    /// Selecting a different fit notifies the point lists, axis label and detail text, which all
    /// read from the selected fit.
    /// </summary>
    public DoseResponseFitResultViewModel SelectedDoseResponseFit
    {
        get => _selectedDoseResponseFit;
        set
        {
            if (SetProperty(ref _selectedDoseResponseFit, value, nameof(SelectedDoseResponseFit)))
            {
                OnPropertyChanged(nameof(SelectedDoseResponseObservedPoints));
                OnPropertyChanged(nameof(SelectedDoseResponseCurvePoints));
                OnPropertyChanged(nameof(SelectedDoseResponseYAxisLabel));
                OnPropertyChanged(nameof(SelectedDoseResponseDetail));
            }
        }
    }

    /// <summary>
    /// With no fit selected, both point lists are empty rather than null, so charts bound to them
    /// have nothing to draw.
    /// </summary>
    public IReadOnlyList<DoseResponseObservedPoint> SelectedDoseResponseObservedPoints =>
        SelectedDoseResponseFit?.Result.ObservedPoints ?? [];

    public IReadOnlyList<DoseResponseCurvePoint> SelectedDoseResponseCurvePoints =>
        SelectedDoseResponseFit?.Result.CurvePoints ?? [];

    /// <summary>
    /// Falls back to "Response" when no fit is selected or its response column is blank.
    /// </summary>
    public string SelectedDoseResponseYAxisLabel =>
        string.IsNullOrWhiteSpace(SelectedDoseResponseFit?.ResponseColumn)
            ? "Response"
            : SelectedDoseResponseFit.ResponseColumn;

    /// <summary>
    /// Builds a pipe-separated line from the selected fit's preformatted labels; with no selection
    /// it shows instructions instead.
    /// </summary>
    public string SelectedDoseResponseDetail =>
        SelectedDoseResponseFit is null
            ? "Run preview fits and select a ranked feature to inspect EC50, slope, fit quality, and the curve preview."
            : $"{SelectedDoseResponseFit.ResponseColumn}"
              + $" | model {SelectedDoseResponseFit.ModelLabel}"
              + $" | EC50 {SelectedDoseResponseFit.EC50Label}"
              + $" | hill {SelectedDoseResponseFit.HillSlopeLabel}"
              + $" | R2 {SelectedDoseResponseFit.RSquaredLabel}";

    public PredictionModelOptionViewModel SelectedPredictionModelOption
    {
        get => _selectedPredictionModelOption;
        set
        {
            if (SetProperty(ref _selectedPredictionModelOption, value, nameof(SelectedPredictionModelOption)))
            {
                // Three cases: no selection asks for a backend, an available option shows its
                // label and status, and an unavailable one is described as not implemented.
                PredictionBackendSummary = value is null
                    ? "Choose a classifier backend."
                    : value.IsAvailable
                        ? $"Current method: {value.Label}. {value.Status}"
                        : $"{value.Label} is listed for workflow planning but is not implemented yet.";
                OnPropertyChanged(nameof(PredictionRunButtonLabel));
                OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
                OnPropertyChanged(nameof(PredictionExampleRecipeFileName));
                RunPredictionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Like the other summaries here, it is set only from inside the class and read by bindings.
    /// </summary>
    public string MetadataQaSummary
    {
        get => _metadataQaSummary;
        private set => SetProperty(ref _metadataQaSummary, value, nameof(MetadataQaSummary));
    }
}
