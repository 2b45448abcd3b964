/*
 * Applies a loaded XGBoost prediction result and its saved model contract to the view model, keeps
 * the dose-response feature checklist in step with the active downstream table, and runs feature
 * ranking and training-bundle export as background jobs. The dose-response members share the
 * DoseResponseFeatureOptions collection and the _doseResponseResponseColumns backing text.
 * RefreshDoseResponseDefaults captures the current selection and hands it to
 * RebuildDoseResponseFeatureOptions, which orders candidates through
 * BuildDoseResponseFeatureCandidates. Each option's IsSelected change reaches
 * DoseResponseFeatureOption_PropertyChanged, which rewrites that text. The two async methods set
 * IsBusy first and clear it in finally, even when they fail or return early.
 */
using System.Globalization;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Pushes the evaluation and the score-only summaries into their own displays, then builds one
    /// summary line. Predicted classes are listed by count, highest first, with ordinal key order
    /// breaking ties, and only the first eight are kept; counts {B:5, A:5, C:9} give "C 9, A 5, B
    /// 5".
    /// </summary>
    private void ApplyLoadedPredictionResult(
        XGBoostApplicationResult result)
    {
        ApplyPredictionResult(result.Evaluation);
        ApplyPredictionScoreOnlySummaries(
            result.ScoreOnlyClassSummaries);

        var predictedClasses = string.Join(", ", result.PredictionCounts
            .OrderByDescending(item => item.Value)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Take(8)
            .Select(item => $"{item.Key} {item.Value:N0}"));
        // Both formatters return either an empty string or text that starts with a space, so the
        // concatenation below needs no extra separators.
        var evaluationSummary = FormatLoadedModelMetrics(result.Evaluation);
        var scoreOnlySummary = FormatScoreOnlySummaries(
            result.ScoreOnlyClassSummaries);

        PredictionSummary =
            $"Applied loaded XGBoost model to {result.PredictionRowCount:N0} row(s); " +
            $"{result.SkippedRowCount:N0} skipped." +
            $"{evaluationSummary} Predicted classes: {predictedClasses}." +
            scoreOnlySummary;
        // Marks the Prediction workflow step as done only after the summary text is in place.
        SetStep(
            "Prediction",
            WorkflowStepState.Done,
            "Model applied");
        StatusMessage =
            $"XGBoost prediction completed for " +
            $"{result.PredictionRowCount:N0} row(s).";
    }

    /// <summary>
    /// Chooses between three outcomes. With zero or negative test rows it returns an empty string.
    /// When MetricsAreHeldOut is false, it labels the metrics as measured on labeled cells of this
    /// dataset. Otherwise it labels them as held-out validation. P1 formats as a percentage with
    /// one decimal in the current culture, so 0.9234 becomes about "92.3%".
    /// </summary>
    private static string FormatLoadedModelMetrics(
        ClassificationEvaluationResult evaluation)
    {
        if (evaluation.TestRowCount <= 0)
        {
            return string.Empty;
        }

        if (!evaluation.MetricsAreHeldOut)
        {
            return
                $" Evaluated on {evaluation.TestRowCount:N0} labeled " +
                $"cell(s) of this dataset: " +
                $"accuracy {evaluation.Accuracy:P1}, " +
                $"macro F1 {evaluation.MacroF1:P1}.";
        }

        return
            $" Held-out validation: accuracy {evaluation.Accuracy:P1}, " +
            $"macro F1 {evaluation.MacroF1:P1} on " +
            $"{evaluation.TestRowCount:N0} reserved row(s).";
    }

    /// <summary>
    /// Renders each score-only control class as the share of its rows predicted as each class,
    /// largest share first. Math.Max(1, RowCount) keeps a zero row count from dividing by zero. For
    /// RowCount 40 and counts {X:30, Y:10} the text is "X 75.0%, Y 25.0%", and separate classes are
    /// joined with "; ".
    /// </summary>
    private static string FormatScoreOnlySummaries(
        IReadOnlyList<PredictionScoreOnlyClassSummary> summaries)
    {
        if (summaries.Count == 0)
        {
            return string.Empty;
        }

        var details = string.Join(
            "; ",
            summaries.Select(summary =>
                $"{summary.ClassLabel} {summary.RowCount:N0} row(s): " +
                string.Join(", ", summary.PredictionCounts
                    .OrderByDescending(item => item.Value)
                    .ThenBy(item => item.Key, StringComparer.Ordinal)
                    .Select(item =>
                        $"{item.Key} " +
                        $"{(double)item.Value / Math.Max(1, summary.RowCount):P1}"))));

        return $" Score-only controls: {details}.";
    }

    /// <summary>
    /// Restores the prediction settings stored with a loaded model so the form matches the contract
    /// the model was trained under. First throws InvalidOperationException if no model or
    /// normalization option matches the stored family or kind.
    /// </summary>
    private void ApplyLoadedModelContract(
        ClassificationModelFamily family,
        string classColumn,
        IReadOnlyList<string> featureColumns,
        PredictionFeatureSelectionResult featureSelection,
        PredictionClassSelection classSelection,
        PredictionNormalizationOptions normalization,
        IReadOnlyList<string> groupColumns,
        double testFraction,
        bool useCellObjectHoldout,
        string outcomeScopeColumn,
        string outcomeScopeValue,
        IReadOnlyList<string> modelClassLabels,
        string metadataPath,
        string modelSummary)
    {
        SelectedPredictionModelOption = PredictionModelOptions
            .First(option => option.Family == family);

        // The stored scope value is reused only when the scope column matches
        // ImageCheckScopeColumnName, ignoring case, and the value is not blank. In every other
        // case the effective annotation option is used.
        if (string.Equals(
                outcomeScopeColumn,
                ImageCheckScopeColumnName,
                StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(outcomeScopeValue))
        {
            PredictionAnnotationScope = outcomeScopeValue;
        }
        else
        {
            PredictionAnnotationScope =
                EffectivePredictionAnnotationOption;
        }

        PredictionClassColumn = classColumn;
        PredictionFeatureColumns = string.Join(
            Environment.NewLine,
            featureColumns);
        // The feature selection is assigned before the holdout contract is applied, and that call
        // passes invalidateFeatureSelection false.
        _predictionFeatureSelectionResult = featureSelection;
        // A test fraction outside the open range (0, 1) is replaced by 0.33. For example, 0 or 1.0
        // becomes 0.33, while 0.25 is kept.
        ApplyPredictionHoldoutContract(
            groupColumns,
            testFraction > 0.0 && testFraction < 1.0
                ? testFraction
                : 0.33,
            invalidateFeatureSelection: false,
            useCellObjectHoldout: useCellObjectHoldout);
        // These assignments go to backing fields directly, so the matching change notifications
        // are raised by hand. "0.###" with the invariant culture turns 2.0 into "2" and 1.23456
        // into "1.235".
        _predictionNormalizationOptions = normalization;
        _predictionRobustClipIqr = normalization.RobustClipIqr.ToString(
            "0.###",
            CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(PredictionRobustClipIqr));
        SelectedPredictionNormalizationOption = PredictionNormalizationOptions
            .First(option => option.Kind == normalization.Kind);
        OnPropertyChanged(nameof(PredictionNormalizationSummary));
        // When the stored selection has no training labels, a record copy made with `with`
        // supplies the model's own class labels instead.
        ApplyPredictionClassSelection(
            classSelection.TrainingClassLabels.Count > 0
                ? classSelection
                : classSelection with
                {
                    TrainingClassLabels = modelClassLabels
                });
        // Runs after the feature text, selection result and class selection are all set, so the
        // rebuilt options reflect the restored contract.
        RebuildPredictionFeatureOptions();

        PredictionModelMetadataPath = metadataPath;
        PredictionModelSummary = modelSummary;
    }

    /// <summary>
    /// Rebuilds the dose-column choices and the feature checklist from the active table. When
    /// onlyIfEmpty is true, an existing dose column and an existing option list are left alone. The
    /// choices combine table columns with metadata columns, and Distinct drops later
    /// case-insensitive duplicates.
    /// </summary>
    private void RefreshDoseResponseDefaults(bool onlyIfEmpty)
    {
        var table = ActiveDownstreamTable;
        var doseColumnOptions = (table?.Columns ?? [])
            .Concat(BuildMetadataValueColumnOptions())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        ReplaceCollection(
            DoseResponseDoseColumnOptions,
            doseColumnOptions);

        if (!onlyIfEmpty || string.IsNullOrWhiteSpace(DoseResponseDoseColumn))
        {
            // The candidate array is in priority order, so the first name that FindColumn matches
            // among the choices wins. For example, if both "Conc" and "uM" exist, "Conc" is
            // chosen.
            var inferredDose = new[]
            {
                "Dose", "DOSE", "Concentration", "CONCENTRATION", "Conc",
                "CompoundDose", "TR compound dose", "trCompoundDose",
                "Treatment Dose", "Compound Dose", "SecondDose",
                "Second Dose", "CompoundDoseRank", "Compound Dose Rank",
                "Drug Dose", "uM", "nM"
            }
            .Select(candidate => FindColumn(doseColumnOptions, candidate))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .FirstOrDefault();
            DoseResponseDoseColumn = FirstNonBlank(inferredDose, DoseResponseDoseColumn);
        }

        // Captures the selection before any rebuild. Checked options are used when there are any,
        // and otherwise the delimited response-column text is parsed.
        var selectedBefore = DoseResponseSelectedFeatureCount > 0
            ? GetSelectedDoseResponseColumns()
            : ParseDelimitedValues(DoseResponseResponseColumns);

        // Rebuilds when forced or when no options exist yet. Without a table, the options are
        // cleared. With existing options and a table, only the selection text is resynced.
        if (!onlyIfEmpty ||
            DoseResponseFeatureOptions.Count == 0)
        {
            if (table is not null)
            {
                RebuildDoseResponseFeatureOptions(selectedBefore);
            }
            else
            {
                ClearDoseResponseFeatureOptions();
            }
        }
        else if (table is null)
        {
            ClearDoseResponseFeatureOptions();
        }
        else
        {
            SyncDoseResponseSelectedColumnsText();
        }

        RunDoseResponseCommand.RaiseCanExecuteChanged();
        // The summary is rewritten only while no fits exist, so the summary of completed fits
        // stays visible.
        if (DoseResponseFits.Count == 0)
        {
            DoseResponseSummary = table is null
                ? "Create an aggregated dataset before fitting dose-response curves."
                : string.IsNullOrWhiteSpace(DoseResponseDoseColumn)
                    ? "Choose a dose column to fit EC50 curves across WV response features."
                    : $"Ready to fit {DoseResponseSelectedFeatureCount:N0} selected " +
                        $"WV response column(s) against {DoseResponseDoseColumn}.";
        }
    }

    /// <summary>
    /// Replaces every option with freshly ranked candidates, capped at
    /// MaximumDoseResponseFeatureOptionCount. When there was an earlier selection, matching columns
    /// stay checked, compared without regard to case. With no earlier selection, the first
    /// DefaultDoseResponseSelectedFeatureCount candidates are checked.
    /// </summary>
    private void RebuildDoseResponseFeatureOptions(
        IReadOnlyList<string> selectedBefore)
    {
        var selectedColumns = new HashSet<string>(
            selectedBefore,
            StringComparer.OrdinalIgnoreCase);
        var hadExplicitSelection = selectedColumns.Count > 0;
        var candidates = BuildDoseResponseFeatureCandidates()
            .Take(MaximumDoseResponseFeatureOptionCount)
            .ToArray();

        // Clearing first unsubscribes the handler from the old options before new ones replace
        // them.
        ClearDoseResponseFeatureOptions();
        var options = new List<DoseResponseFeatureOptionViewModel>(candidates.Length);
        for (var index = 0; index < candidates.Length; index++)
        {
            var candidate = candidates[index];
            var isSelected = hadExplicitSelection
                ? selectedColumns.Contains(candidate.ResponseColumn)
                : index < DefaultDoseResponseSelectedFeatureCount;
            var option = new DoseResponseFeatureOptionViewModel(
                candidate.ResponseColumn,
                candidate.Wavelength,
                candidate.Score,
                isSelected);
            // IsSelected is set through the constructor before this subscription, so building an
            // option does not trigger the handler; the sync below updates the text once instead.
            option.PropertyChanged += DoseResponseFeatureOption_PropertyChanged;
            options.Add(option);
        }

        ReplaceCollection(DoseResponseFeatureOptions, options);
        SyncDoseResponseSelectedColumnsText();
    }

    /// <summary>
    /// Returns an empty list when there is no active table. Each column's score is the highest
    /// Score among threshold candidates whose SourceColumn matches it, ignoring case.
    /// </summary>
    private IReadOnlyList<DoseResponseFeatureCandidateScore>
        BuildDoseResponseFeatureCandidates()
    {
        var table = ActiveDownstreamTable;
        if (table is null)
        {
            return [];
        }

        var scoreByColumn = _thresholdColumnCandidates
            .GroupBy(
                candidate => candidate.SourceColumn,
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Max(candidate => candidate.Score),
                StringComparer.OrdinalIgnoreCase);
        var allCandidates = _doseResponseEngine
            .FindResponseColumns(table.Columns)
            .Select(candidate =>
            {
                // When a column has no threshold score, TryGetValue leaves score at its default of
                // zero.
                scoreByColumn.TryGetValue(candidate.ResponseColumn, out var score);
                return new DoseResponseFeatureCandidateScore(
                    candidate.ResponseColumn,
                    candidate.Wavelength,
                    score,
                    CalculateDoseResponseFeaturePreference(
                        candidate.ResponseColumn));
            })
            .ToArray();

        // If any column passes LooksLikeDoseResponseFeatureColumn, only those columns are kept;
        // otherwise all response columns are used. They are ordered by preference, then score
        // (both highest first), then wavelength and column name (both ascending, ignoring case).
        var semanticCandidates = allCandidates
            .Where(candidate => LooksLikeDoseResponseFeatureColumn(
                candidate.ResponseColumn))
            .ToArray();
        return (semanticCandidates.Length > 0 ? semanticCandidates : allCandidates)
            .OrderByDescending(candidate => candidate.Preference)
            .ThenByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Wavelength, StringComparer.OrdinalIgnoreCase)
            .ThenBy(
                candidate => candidate.ResponseColumn,
                StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Reacts only to IsSelected changes. A changed selection discards existing dose-response
    /// results, rewrites the column text, refreshes the run command and, when no fits remain,
    /// updates the ready message.
    /// </summary>
    private void DoseResponseFeatureOption_PropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (!string.Equals(
                e.PropertyName,
                nameof(DoseResponseFeatureOptionViewModel.IsSelected),
                StringComparison.Ordinal))
        {
            return;
        }

        ClearDoseResponseResults();
        SyncDoseResponseSelectedColumnsText();
        RunDoseResponseCommand.RaiseCanExecuteChanged();
        if (DoseResponseFits.Count == 0)
        {
            DoseResponseSummary = string.IsNullOrWhiteSpace(DoseResponseDoseColumn)
                ? "Choose a dose column to fit EC50 curves across WV response features."
                : $"Ready to fit {DoseResponseSelectedFeatureCount:N0} selected " +
                    $"WV response column(s) against {DoseResponseDoseColumn}.";
        }
    }

    /// <summary>
    /// Checks the first count options and unchecks the rest. A count of zero or less unchecks every
    /// option, and a count beyond the list length checks them all.
    /// </summary>
    private void SelectTopDoseResponseFeatures(int count)
    {
        for (var index = 0; index < DoseResponseFeatureOptions.Count; index++)
        {
            DoseResponseFeatureOptions[index].IsSelected = index < count;
        }

        SyncDoseResponseSelectedColumnsText();
        RunDoseResponseCommand.RaiseCanExecuteChanged();
    }

    private void ClearDoseResponseFeatureSelections()
    {
        foreach (var option in DoseResponseFeatureOptions)
        {
            option.IsSelected = false;
        }

        SyncDoseResponseSelectedColumnsText();
        RunDoseResponseCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Detaches the handler from each option before clearing, so removed options no longer call
    /// into this view model. The count and summary are derived from the collection, so both are
    /// renotified.
    /// </summary>
    private void ClearDoseResponseFeatureOptions()
    {
        foreach (var option in DoseResponseFeatureOptions)
        {
            option.PropertyChanged -= DoseResponseFeatureOption_PropertyChanged;
        }

        DoseResponseFeatureOptions.Clear();
        OnPropertyChanged(nameof(DoseResponseSelectedFeatureCount));
        OnPropertyChanged(nameof(DoseResponseFeatureSelectionSummary));
    }

    /// <summary>
    /// Returns the checked columns, removing case-insensitive duplicates. When nothing is checked,
    /// it parses the current DoseResponseResponseColumns text instead.
    /// </summary>
    private IReadOnlyList<string> GetSelectedDoseResponseColumns()
    {
        var selected = DoseResponseFeatureOptions
            .Where(option => option.IsSelected)
            .Select(option => option.ResponseColumn)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return selected.Length > 0
            ? selected
            : ParseDelimitedValues(DoseResponseResponseColumns);
    }

    /// <summary>
    /// Writes the backing field rather than the property, then raises notifications for the text
    /// and for the two properties derived from the selection.
    /// </summary>
    private void SyncDoseResponseSelectedColumnsText()
    {
        _doseResponseResponseColumns = string.Join(
            Environment.NewLine,
            GetSelectedDoseResponseColumns());
        OnPropertyChanged(nameof(DoseResponseResponseColumns));
        OnPropertyChanged(nameof(DoseResponseSelectedFeatureCount));
        OnPropertyChanged(nameof(DoseResponseFeatureSelectionSummary));
    }

    /// <summary>
    /// Ranks predictor columns against the chosen outcome on a worker thread and stores the result
    /// as the current feature selection. If CanRankPredictionFeatures fails, it only writes
    /// guidance text and returns.
    /// </summary>
    public async Task RankPredictionFeaturesAsync()
    {
        if (!CanRankPredictionFeatures())
        {
            PredictionSummary =
                "Inspect a feature table and choose a metadata outcome " +
                "before ranking predictor columns.";
            return;
        }

        try
        {
            IsBusy = true;
            IsPredictionTraining = true;
            PredictionTrainingProgress = 0.0;
            PredictionTrainingElapsed = "";
            PredictionTrainingStatus =
                "Ranking: loading the full annotated cell table...";
            PredictionSummary = PredictionTrainingStatus;
            StatusMessage = PredictionTrainingStatus;
            var fullTable = await LoadFullCellTableForPredictionAsync()
                .ConfigureAwait(true);
            var table = BuildPredictionTrainingTable(
                fullTable,
                PredictionClassColumn);
            var groupColumns = ResolvePredictionGroupColumns(table);
            // Candidates come from the current feature text only when a recipe path is set or
            // normalization is not None. Otherwise null is passed to Rank.
            IReadOnlyList<string>? recipeCandidates = null;
            if (!string.IsNullOrWhiteSpace(PredictionRecipePath) ||
                _predictionNormalizationOptions.Kind !=
                    PredictionNormalizationKind.None)
            {
                recipeCandidates = ParsePredictionFeatureColumns(
                    PredictionFeatureColumns);
            }
            // The ranking method defaults to Kruskal-Wallis when none is selected. SplitSeed is
            // fixed at 17, the same value the bundle export uses.
            var options = new PredictionFeatureSelectionOptions
            {
                RankingMethod = SelectedPredictionRankingMethod?.Method ??
                    PredictionFeatureRankingMethod.KruskalWallis,
                AutomaticPruning = PredictionAutomaticPruning,
                IncludePipelineScoring = PredictionIncludePipelineScoring,
                TopFeatureCount = PredictionTopFeatureCountValue,
                ValidationFraction = PredictionHoldoutFractionValue,
                MetadataColumns = BuildMetadataValueColumnOptions(),
                SplitSeed = 17,
                GroupColumns = groupColumns,
                UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout,
                ClassSelection = BuildPredictionClassSelection(),
                Normalization = BuildPredictionNormalizationOptions(
                    groupColumns)
            };

            // Progress<T> captures the synchronization context it is created on and posts
            // callbacks there, so these property updates run on the calling thread. The fraction
            // is clamped to the range 0 to 1.
            var progress = new Progress<LogisticRegressionTrainingProgress>(
                update =>
                {
                    PredictionTrainingProgress = Math.Clamp(update.Fraction, 0.0, 1.0);
                    PredictionTrainingStatus = update.Phase + ": " + update.Message;
                    PredictionSummary = PredictionTrainingStatus;
                    StatusMessage = PredictionTrainingStatus;
                });
            // Task.Run moves ranking off the calling thread. ConfigureAwait(true) resumes on the
            // captured context before the view-model state below is set.
            var result = await Task.Run(() =>
                    _predictionFeatureSelectionService.Rank(
                        table,
                        PredictionClassColumn,
                        recipeCandidates,
                        options,
                        progress))
                .ConfigureAwait(true);
            _predictionFeatureSelectionResult = result;
            PredictionFeatureColumns = string.Join(
                Environment.NewLine,
                result.IncludedFeatureColumns);
            PredictionFeatureRanking = false;
            RebuildPredictionFeatureOptions();
            PredictionTrainingProgress = 1.0;
            var pipelineText = options.IncludePipelineScoring
                ? " with group-aware pipeline scoring"
                : "";
            // Only features with a rank above zero are counted as ranked.
            PredictionTrainingStatus =
                $"Complete: ranked {result.Features.Count(feature => feature.Rank > 0):N0} " +
                $"predictor(s){pipelineText}.";
            PredictionSummary =
                $"{PredictionTrainingStatus} Included the top " +
                $"{result.IncludedFeatureColumns.Count:N0}; " +
                $"{result.Features.Count(feature => feature.IsAutoPruned):N0} " +
                "automatically pruned. " +
                "Pruning reasons and scores remain visible, and every " +
                "eligible checkbox is editable.";
            if (result.Warnings.Count > 0)
            {
                PredictionSummary += " " +
                    string.Join(" ", result.Warnings);
            }
            StatusMessage = PredictionTrainingStatus;
        }
        catch (Exception exception)
        {
            PredictionTrainingStatus =
                "Feature ranking failed: " + exception.Message;
            PredictionSummary = PredictionTrainingStatus;
            StatusMessage = PredictionTrainingStatus;
        }
        finally
        {
            IsPredictionTraining = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the prediction training table to a folder in the background. It returns silently when
    /// the folder is blank, no profile is loaded, or no class column is chosen.
    /// </summary>
    public async Task ExportTrainingBundleAsync(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) ||
            _lastProfile is null ||
            string.IsNullOrWhiteSpace(PredictionClassColumn))
        {
            return;
        }

        try
        {
            IsBusy = true;
            PredictionSummary =
                "Preparing the training bundle from the full annotated " +
                "cell table...";
            StatusMessage = PredictionSummary;
            // Yields once so the preparing message can be shown before the full table is loaded.
            await Task.Yield();
            var fullTable = await LoadFullCellTableForPredictionAsync()
                .ConfigureAwait(true);
            var table = BuildPredictionTrainingTable(
                fullTable,
                PredictionClassColumn);
            var groupColumns = ResolvePredictionGroupColumns(table);
            var exportFeatures = ResolveExportFeatureColumns(table, groupColumns);
            // With no features to export, the method reports this and returns; the finally block
            // still clears IsBusy.
            if (exportFeatures.Count == 0)
            {
                PredictionSummary =
                    "No feature columns to export. Select features or rank first.";
                StatusMessage = PredictionSummary;
                return;
            }

            // The scope column is written only when an effective annotation scope exists, and both
            // scope fields become empty strings otherwise.
            var options = new Talbevia.Core.Services.TrainingBundleOptions
            {
                OutcomeColumn = PredictionClassColumn,
                FeatureColumns = exportFeatures,
                GroupColumns = groupColumns,
                UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout,
                OutcomeScopeColumn = EffectivePredictionAnnotationScope is null
                    ? string.Empty
                    : ImageCheckScopeColumnName,
                OutcomeScopeValue = EffectivePredictionAnnotationScope ?? string.Empty,
                ClassLabels = ResolveOutcomeClassLabels(table, PredictionClassColumn),
                ClassSelection = BuildPredictionClassSelection(),
                Normalization = BuildPredictionNormalizationOptions(groupColumns),
                IncludeGroupedSplit = PredictionExportGroupedSplit,
                ValidationFraction = PredictionHoldoutFractionValue,
                SplitSeed = 17,
                DatasetName = FirstNonBlank(
                    DatasetName,
                    "Talbevia dataset")
            };
            PredictionSummary =
                $"Writing the training bundle with " +
                $"{exportFeatures.Count:N0} feature(s) in the background...";
            StatusMessage = PredictionSummary;
            // Task.Run unwraps the async export, so awaiting it yields the exporter's result. New
            // files are appended to ExportedFiles without clearing earlier entries.
            var result = await Task.Run(() =>
                    new Talbevia.Core.Services.TrainingBundleExporter()
                        .ExportAsync(table, folder, options))
                .ConfigureAwait(true);
            foreach (var file in result.Files)
            {
                ExportedFiles.Add(file);
            }

            // Split details appear only when the exporter reports validation rows.
            var splitText = result.ValidationRowCount > 0
                ? $" Grouped split: {result.TrainRowCount:N0} train / " +
                    $"{result.ValidationRowCount:N0} validation " +
                    $"row(s) across {result.GroupCount:N0} group(s)."
                : string.Empty;
            var warningText = result.Warnings.Count > 0
                ? " " + string.Join(" ", result.Warnings)
                : string.Empty;
            PredictionSummary =
                $"Exported training bundle ({result.FeatureCount:N0} feature(s), " +
                $"{result.RowCount:N0} row(s)): " +
                $"data.csv + schema.json + README.md in {folder}. " +
                $"{result.ScoreOnlyRowCount:N0} score-only row(s) were retained " +
                $"but marked ineligible for fitting." +
                splitText + warningText;
            StatusMessage = PredictionSummary;
        }
        catch (Exception exception)
        {
            PredictionSummary =
                "Training bundle export failed: " + exception.Message;
            StatusMessage = PredictionSummary;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
