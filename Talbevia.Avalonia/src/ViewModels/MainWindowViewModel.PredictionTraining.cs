/*
 * Drives the preview-plate selector, dose-response curve fitting and the classification prediction
 * workflow for the main window. Prediction works in one of three ways: it evaluates a model
 * through the classification engine, it trains and saves an XGBoost or logistic-regression model
 * and then scores the same table with it, or it loads a saved model plus its metadata and applies
 * them. A model file must be loaded before its metadata, because the metadata loader refuses to
 * run without one. Every long step runs inside Task.Run. Each one resumes on the captured context,
 * so properties such as IsBusy, PredictionSummary and StatusMessage, and the step updates made
 * through SetStep, are always set back on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
	/// <summary>
	/// Returns "Showing plate X." when one plate is selected. With all plates selected, it counts
	/// the distinct non-blank plate ids in the last profile, ignoring case, and returns an empty
	/// string when that count is zero or one, which includes a null profile. For example, plate ids
	/// "P1", "p1", "P2" and "" count as 2 plates and produce the aggregation sentence.
	/// </summary>
	private string BuildPlateAggregationNote()
	{
		if (!IsAllPreviewPlatesSelected())
		{
			return string.Concat("Showing plate ", SelectedPreviewPlate, ".");
		}
		FeatureTableProfile? profile = _lastProfile;
		int plateCount;
		if (profile == null)
		{
			plateCount = 0;
		}
		else
		{
			// Blank ids are dropped before the distinct count, so empty plate cells never add a
			// phantom plate.
			plateCount = Enumerable.Count(Enumerable.Distinct(Enumerable.Where<string>(profile.PlateIds, (string value) => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase));
		}
		if (plateCount <= 1)
		{
			return string.Empty;
		}
		return $"Wells with the same row/column are aggregated across {plateCount:N0} plates.";
	}

	/// <summary>
	/// Rebuilds the plate options as the all-plates entry followed by the distinct non-blank ids,
	/// sorted case-insensitively. It then picks a selection: the previous specific plate if it
	/// still exists, otherwise the only plate when there is exactly one, otherwise all plates.
	/// </summary>
	private void UpdatePreviewPlateOptions(IEnumerable<string> plateIds)
	{
		// Captured before the options are replaced, so the keep-selection check below tests the
		// selection from before this update.
		string selectedPreviewPlate = SelectedPreviewPlate;
		// With OrdinalIgnoreCase, the first spelling added wins; ids "a", "A" and "B" give the
		// sorted pair "a", "B".
		SortedSet<string> distinctPlateIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (string plateId in plateIds)
		{
			if (!string.IsNullOrWhiteSpace(plateId))
			{
				distinctPlateIds.Add(plateId);
			}
		}
		string[] sortedPlateIds = new string[distinctPlateIds.Count];
		distinctPlateIds.CopyTo(sortedPlateIds);
		string[] values = new string[sortedPlateIds.Length + 1];
		// AllPreviewPlatesOption always sits at index 0, and IsAllPreviewPlatesSelected and the
		// check below compare against it.
		values[0] = AllPreviewPlatesOption;
		Array.Copy(sortedPlateIds, 0, values, 1, sortedPlateIds.Length);
		ReplaceCollection(PreviewPlateOptions, values);
		// An earlier all-plates choice is deliberately not kept, so a new plate list with a single
		// plate switches to that plate instead of staying on all plates.
		bool keepPreviousSelection = Enumerable.Contains(PreviewPlateOptions, selectedPreviewPlate, StringComparer.OrdinalIgnoreCase) && !string.Equals(selectedPreviewPlate, AllPreviewPlatesOption, StringComparison.OrdinalIgnoreCase);
		// Writes the backing field and raises the change notification directly, rather than
		// assigning through the SelectedPreviewPlate property.
		_selectedPreviewPlate = (keepPreviousSelection ? selectedPreviewPlate : ((sortedPlateIds.Length != 1) ? AllPreviewPlatesOption : sortedPlateIds[0]));
		OnPropertyChanged("SelectedPreviewPlate");
	}

	/// <summary>
	/// With all plates selected, every plate matches; otherwise only a case-insensitive match of
	/// the selected plate does.
	/// </summary>
	private bool IsPreviewPlateMatch(string plate)
	{
		if (!IsAllPreviewPlatesSelected())
		{
			return string.Equals(plate, SelectedPreviewPlate, StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	/// <summary>
	/// A null or blank selection counts as all plates, so filtering stays open before the options
	/// are first built.
	/// </summary>
	private bool IsAllPreviewPlatesSelected()
	{
		if (!string.IsNullOrWhiteSpace(SelectedPreviewPlate))
		{
			return string.Equals(SelectedPreviewPlate, AllPreviewPlatesOption, StringComparison.OrdinalIgnoreCase);
		}
		return true;
	}

	/// <summary>
	/// Fits dose-response curves for the selected aggregated response columns against the chosen
	/// dose column. The fit runs on a background task, and the results are published with a
	/// successful fit preselected where one exists. On failure it clears the results and marks the
	/// step as an error; IsBusy is reset in every case.
	/// </summary>
	public async Task RunDoseResponseAsync()
	{
		if (!CanRunDoseResponse())
		{
			DoseResponseSummary = "Create a current aggregate, choose its dose column, and keep at least one aggregated response column selected.";
			return;
		}
		try
		{
			IsBusy = true;
			IReadOnlyList<string> selectedColumns = GetSelectedDoseResponseColumns();
			DoseResponseOptions options = new DoseResponseOptions
			{
				DoseColumn = DoseResponseDoseColumn,
				ResponseColumns = selectedColumns,
				FixedFloor = ParseOptionalDouble(DoseResponseFixedFloor),
				FixedCeiling = ParseOptionalDouble(DoseResponseFixedCeiling)
			};
			// The row count is used only in the progress message; a missing active table shows as
			// 0.
			int rowCount = ActiveDownstreamTable?.RowCount ?? 0;
			DoseResponseSummary = $"Fitting {selectedColumns.Count:N0} dose-response curve(s) from {rowCount:N0} {ActiveDownstreamDatasetLabel} row(s) in the background...";
			StatusMessage = DoseResponseSummary;
			// Yields once so the busy state and the progress text can be handled before the heavy
			// work is queued.
			await Task.Yield();
			IReadOnlyList<DoseResponseFitResult> fits = await Task.Run(() =>
			{
				// The evaluation table is built inside the background task, so building it does
				// not block the calling thread either.
				AnalysisTable table = BuildDoseResponseEvaluationTable();
				return _doseResponseEngine.Fit(table, options);
			}).ConfigureAwait(continueOnCapturedContext: true);
			ReplaceCollection(DoseResponseFits, fits.Select((DoseResponseFitResult fit) => new DoseResponseFitResultViewModel(fit)));
			// Prefers the first successful fit; if none succeeded, it takes the first fit of any
			// status, and null when the list is empty.
			SelectedDoseResponseFit = Enumerable.FirstOrDefault(DoseResponseFits, (DoseResponseFitResultViewModel fit) => fit.Result.Status == DoseResponseFitStatus.Success) ?? Enumerable.FirstOrDefault(DoseResponseFits);
			int successfulFitCount = Enumerable.Count(DoseResponseFits, (DoseResponseFitResultViewModel fit) => fit.Result.Status == DoseResponseFitStatus.Success);
			DoseResponseSummary = ((DoseResponseFits.Count == 0) ? "No WV response columns were available for dose-response fitting." : $"Fit {successfulFitCount:N0} / {DoseResponseFits.Count:N0} response column(s) using {DoseResponseDoseColumn}; ranked by quality score and R2.");
			// The step counts as Done when at least one curve fitted and as Warning otherwise; an
			// exception goes to the Error state in the catch block below.
			SetStep("Dose response", (successfulFitCount > 0) ? WorkflowStepState.Done : WorkflowStepState.Warning, (successfulFitCount > 0) ? "Fit" : "No fit");
			StatusMessage = ((successfulFitCount > 0) ? $"Dose-response fitting complete: {successfulFitCount:N0} successful curve(s)." : "Dose-response fitting finished without a successful curve.");
		}
		catch (Exception ex)
		{
			ClearDoseResponseResults();
			DoseResponseSummary = "Dose-response fitting failed: " + ex.Message;
			StatusMessage = DoseResponseSummary;
			SetStep("Dose response", WorkflowStepState.Error, "Failed");
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Runs prediction for the selected model option. The logistic regression, XGBoost and neural
	/// network families are applied from a loaded model file and its metadata, and are never
	/// trained here. Any other family, or no selection at all, goes through an in-memory evaluation
	/// by the classification engine.
	/// </summary>
	public async Task RunPredictionAsync()
	{
		ClassificationModelFamily? family = SelectedPredictionModelOption?.Family;
		if (family.HasValue)
		{
			switch (family.GetValueOrDefault())
			{
			case ClassificationModelFamily.LogisticRegression:
			case ClassificationModelFamily.XGBoost:
			case ClassificationModelFamily.NeuralNetwork:
				if (!HasLoadedPredictionModel || !HasLoadedPredictionMetadata)
				{
					PredictionSummary = "Train a model or load both its model file and Talbevia metadata before running prediction.";
				}
				else
				{
					await ApplyLoadedPredictionModelAsync().ConfigureAwait(continueOnCapturedContext: true);
				}
				// This return ends the file-based families whether or not a model was applied, so
				// they never reach the evaluation path below.
				return;
			}
		}
		// When the run is not allowed, a message is shown only for an invalid annotation design;
		// otherwise the method returns silently.
		if (!CanRunPrediction())
		{
			if (HasInvalidPredictionAnnotationDesign)
			{
				ClearPredictionResults();
				PredictionSummary = PredictionAnnotationScopeSummary;
				StatusMessage = PredictionSummary;
			}
			return;
		}
		try
		{
			IsBusy = true;
			IReadOnlyList<string> features = ParsePredictionFeatureColumns(PredictionFeatureColumns);
			PredictionSummary = "Loading the full annotated cell table for prediction...";
			StatusMessage = PredictionSummary;
			AnalysisTable fullTable = await LoadFullCellTableForPredictionAsync().ConfigureAwait(continueOnCapturedContext: true);
			AnalysisTable table = BuildPredictionTrainingTable(fullTable, PredictionClassColumn);
			string[] groupColumns = ResolvePredictionGroupColumns(table);
			// The fixed split seed of 17 and the minimum of 2 rows per class make repeated
			// evaluations split the same table the same way. The model family falls back to the
			// standardized nearest centroid when no option is selected.
			ClassificationEvaluationResult evaluation = await Task.Run(() => _classificationEngine.Evaluate(table, PredictionClassColumn, features, new ClassificationEvaluationOptions
			{
				ModelFamily = (SelectedPredictionModelOption?.Family ?? ClassificationModelFamily.StandardizedNearestCentroid),
				TestFraction = PredictionHoldoutFractionValue,
				SplitSeed = 17,
				MinimumRowsPerClass = 2,
				GroupColumns = groupColumns,
				UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout
			})).ConfigureAwait(continueOnCapturedContext: true);
			ApplyPredictionResult(evaluation);
			SetStep("Prediction", evaluation.IsTrained ? WorkflowStepState.Done : WorkflowStepState.Warning, evaluation.IsTrained ? "Evaluated" : "Needs more data");
			// The accuracy is formatted as a percentage with one decimal; when nothing was
			// trained, the engine's warnings are joined into the status text instead.
			StatusMessage = ((evaluation.IsTrained ? $"Prediction evaluated: {evaluation.Accuracy:P1} accuracy across {evaluation.TestRowCount:N0} test row(s)." : ("Prediction evaluation did not train: " + string.Join(" ", evaluation.Warnings))));
		}
		catch (Exception ex)
		{
			ClearPredictionResults();
			PredictionSummary = "Prediction failed: " + ex.Message;
			StatusMessage = PredictionSummary;
			SetStep("Prediction", WorkflowStepState.Error, "Failed");
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Trains a model on the full annotated cell table, saves it under the chosen folder and
	/// applies it back to the same table, so the score-only control rows get scored. A dispatcher
	/// timer refreshes the elapsed-time text once a second while the work runs. Training progress
	/// is reported through Progress&lt;T&gt;.
	/// </summary>
	public async Task TrainPredictionModelAsync(string selectedFolder)
	{
		if (!CanTrainPredictionModel())
		{
			PredictionSummary = (HasInvalidPredictionAnnotationDesign ? PredictionAnnotationScopeSummary : "Choose Logistic regression or XGBoost, a metadata outcome, and at least one numeric feature column before training.");
			return;
		}
		System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
		global::Avalonia.Threading.DispatcherTimer timer = new global::Avalonia.Threading.DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(1.0)
		};
		// Tick handlers run on the dispatcher thread, so writing the bound property here needs no
		// marshalling.
		timer.Tick += delegate
		{
			PredictionTrainingElapsed = "Elapsed " + FormatElapsed(stopwatch.Elapsed);
		};
		try
		{
			IsBusy = true;
			IsPredictionTraining = true;
			PredictionTrainingProgress = 0.0;
			PredictionTrainingElapsed = "Elapsed 00:00";
			PredictionTrainingStatus = "Preparing the full annotated cell table...";
			PredictionSummary = PredictionTrainingStatus;
			StatusMessage = PredictionTrainingStatus;
			timer.Start();
			IReadOnlyList<string> features = ParsePredictionFeatureColumns(PredictionFeatureColumns);
			AnalysisTable fullTable = await LoadFullCellTableForPredictionAsync().ConfigureAwait(continueOnCapturedContext: true);
			AnalysisTable table = BuildPredictionTrainingTable(fullTable, PredictionClassColumn);
			string[] groupColumns = ResolvePredictionGroupColumns(table);
			PredictionClassSelection classSelection = BuildPredictionClassSelection();
			PredictionNormalizationOptions normalization = BuildPredictionNormalizationOptions(groupColumns);
			string modelPath = BuildPredictionModelPath(selectedFolder);
			// Progress<T> captures the current synchronization context when it is created, and the
			// awaits before this line resume on the captured context. Reports therefore reach the
			// properties on that context. The fraction is clamped, so a reported 1.2 shows as 1.0
			// and -0.1 shows as 0.0.
			Progress<LogisticRegressionTrainingProgress> progress = new Progress<LogisticRegressionTrainingProgress>(delegate(LogisticRegressionTrainingProgress update)
			{
				PredictionTrainingProgress = Math.Clamp(update.Fraction, 0.0, 1.0);
				PredictionTrainingStatus = update.Phase + ": " + update.Message;
				PredictionSummary = PredictionTrainingStatus;
				StatusMessage = PredictionTrainingStatus;
			});
			// A missing option defaults to logistic regression; every family other than XGBoost
			// takes the logistic regression path after this block.
			ClassificationModelFamily family = SelectedPredictionModelOption?.Family ?? ClassificationModelFamily.LogisticRegression;
			if (family == ClassificationModelFamily.XGBoost)
			{
				// One thread is left free for the interface, but at least one is used: 8
				// processors give 7 threads and 1 processor gives 1. With no annotation scope,
				// both the scope column and the scope value are empty strings.
				XGBoostTrainingOptions xgOptions = new XGBoostTrainingOptions
				{
					TestFraction = PredictionHoldoutFractionValue,
					SplitSeed = 17,
					MinimumRowsPerClass = 2,
					NumberOfThreads = Math.Max(1, Environment.ProcessorCount - 1),
					GroupColumns = groupColumns,
					UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout,
					OutcomeScopeColumn = (EffectivePredictionAnnotationScope == null) ? string.Empty : ImageCheckScopeColumnName,
					OutcomeScopeValue = (EffectivePredictionAnnotationScope ?? string.Empty),
					FeatureSelection = BuildCurrentPredictionFeatureSelectionContract(),
					ClassSelection = classSelection,
					Normalization = normalization
				};
				XGBoostTrainingResult result = await Task.Run(() => _xgBoostModelService.TrainAndSave(table, PredictionClassColumn, features, modelPath, xgOptions, progress)).ConfigureAwait(continueOnCapturedContext: true);
				PredictionModelPath = result.ModelPath;
				PredictionModelMetadataPath = result.MetadataPath;
				PredictionModelSummary = BuildLoadedModelSummary(result.Metadata, result.ModelPath, result.MetadataPath, "Trained");
				// Applying the saved model right after training supplies the score-only class
				// summaries; the validation metrics still come from the training result.
				XGBoostApplicationResult application = await Task.Run(() => _xgBoostModelService.Apply(table, result.ModelPath, result.MetadataPath)).ConfigureAwait(continueOnCapturedContext: true);
				ApplyPredictionResult(result.Evaluation);
				ApplyPredictionScoreOnlySummaries(application.ScoreOnlyClassSummaries);
				PredictionTrainingProgress = 1.0;
				PredictionTrainingStatus = "Complete: model saved to " + PredictionModelPath;
				// There is no await between here and the finally block, and ticks run on the same
				// thread, so no Tick can overwrite this completion text before the timer stops.
				PredictionTrainingElapsed = "Completed in " + FormatElapsed(stopwatch.Elapsed);
				PredictionSummary = $"Trained and loaded {GetPredictionModelDisplayName(family)} in {FormatElapsed(stopwatch.Elapsed)}. Grouped validation accuracy {result.Evaluation.Accuracy:P1}, macro F1 {result.Evaluation.MacroF1:P1}; {result.Metadata.TrainingRowCount:N0} final training rows. {application.ScoreOnlyClassSummaries.Sum((PredictionScoreOnlyClassSummary summary) => summary.RowCount):N0} score-only control rows were scored.";
				SetStep("Prediction", WorkflowStepState.Done, "Model trained");
				StatusMessage = GetPredictionModelDisplayName(family) + " training completed.";
				// Returning here still runs the finally block, which stops the timer and clears
				// the busy flags.
				return;
			}
			// Uses the same seed, minimum rows, thread count and scope rules as the XGBoost
			// branch, so the two families see identical splits for the same table.
			LogisticRegressionTrainingOptions options = new LogisticRegressionTrainingOptions
			{
				TestFraction = PredictionHoldoutFractionValue,
				SplitSeed = 17,
				MinimumRowsPerClass = 2,
				NumberOfThreads = Math.Max(1, Environment.ProcessorCount - 1),
				GroupColumns = groupColumns,
				UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout,
				OutcomeScopeColumn = (EffectivePredictionAnnotationScope == null) ? string.Empty : ImageCheckScopeColumnName,
				OutcomeScopeValue = (EffectivePredictionAnnotationScope ?? string.Empty),
				FeatureSelection = BuildCurrentPredictionFeatureSelectionContract(),
				ClassSelection = classSelection,
				Normalization = normalization
			};
			LogisticRegressionTrainingResult logisticResult = await Task.Run(() => _logisticRegressionOnnxService.TrainAndSave(table, PredictionClassColumn, features, modelPath, options, progress)).ConfigureAwait(continueOnCapturedContext: true);
			PredictionModelPath = logisticResult.ModelPath;
			PredictionModelMetadataPath = logisticResult.MetadataPath;
			PredictionModelSummary = BuildLoadedModelSummary(logisticResult.Metadata, logisticResult.ModelPath, logisticResult.MetadataPath, "Trained");
			LogisticRegressionApplicationResult logisticApplication = await Task.Run(() => _logisticRegressionOnnxService.Apply(table, logisticResult.ModelPath, logisticResult.MetadataPath)).ConfigureAwait(continueOnCapturedContext: true);
			ApplyPredictionResult(logisticResult.Evaluation);
			ApplyPredictionScoreOnlySummaries(logisticApplication.ScoreOnlyClassSummaries);
			PredictionTrainingProgress = 1.0;
			PredictionTrainingStatus = "Complete: model saved to " + PredictionModelPath;
			PredictionTrainingElapsed = "Completed in " + FormatElapsed(stopwatch.Elapsed);
			PredictionSummary = $"Trained and loaded {GetPredictionModelDisplayName(family)} in {FormatElapsed(stopwatch.Elapsed)}. Grouped validation accuracy {logisticResult.Evaluation.Accuracy:P1}, macro F1 {logisticResult.Evaluation.MacroF1:P1}; {logisticResult.Metadata.TrainingRowCount:N0} final training rows. {logisticApplication.ScoreOnlyClassSummaries.Sum((PredictionScoreOnlyClassSummary summary) => summary.RowCount):N0} score-only control rows were scored.";
			SetStep("Prediction", WorkflowStepState.Done, "Model trained");
			StatusMessage = GetPredictionModelDisplayName(family) + " training completed.";
		}
		catch (Exception ex)
		{
			ClearPredictionResults();
			PredictionTrainingStatus = "Training failed: " + ex.Message;
			PredictionSummary = PredictionTrainingStatus;
			StatusMessage = PredictionTrainingStatus;
			SetStep("Prediction", WorkflowStepState.Error, "Training failed");
		}
		finally
		{
			// Stopping the timer on every path keeps the elapsed label from ticking after the work
			// has ended or failed.
			timer.Stop();
			stopwatch.Stop();
			IsPredictionTraining = false;
			IsBusy = false;
		}
	}

	/// <summary>
	/// Selects a model file, switches the model option to the family derived from its full path,
	/// and clears the earlier results. It then looks for the metadata file the service expects
	/// beside the model. When that file exists it is loaded and applied straight away; when it does
	/// not, the step is left as a warning until the user supplies the metadata.
	/// </summary>
	public async Task LoadAndApplyPredictionModelAsync(string modelPath)
	{
		if (string.IsNullOrWhiteSpace(modelPath))
		{
			return;
		}
		string normalizedPath = Path.GetFullPath(modelPath);
		ClassificationModelFamily family = GetPredictionModelFamily(normalizedPath);
		PredictionModelPath = normalizedPath;
		// Clears the earlier metadata path so the newly selected model is never paired with
		// another model's metadata.
		PredictionModelMetadataPath = string.Empty;
		// Enumerable.First throws when no option has this family, and that happens before any
		// state below is changed.
		SelectedPredictionModelOption = Enumerable.First(PredictionModelOptions, (PredictionModelOptionViewModel option) => option.Family == family);
		ClearPredictionResults();
		PredictionModelSummary = "Model selected: " + Path.GetFileName(normalizedPath) + ". Looking for matching metadata.";
		string metadataPath = ((family == ClassificationModelFamily.XGBoost) ? XGBoostModelService.GetMetadataPath(normalizedPath) : LogisticRegressionOnnxService.GetMetadataPath(normalizedPath));
		if (!File.Exists(metadataPath))
		{
			PredictionModelSummary = "Model selected: " + Path.GetFileName(normalizedPath) + ". No matching .meta.json file was found beside it.";
			PredictionSummary = "Load the model metadata file to supply its ordered features and class labels.";
			StatusMessage = PredictionSummary;
			SetStep("Prediction", WorkflowStepState.Warning, "Metadata required");
			return;
		}
		await LoadAndApplyPredictionMetadataAsync(metadataPath).ConfigureAwait(continueOnCapturedContext: true);
	}

	/// <summary>
	/// Loads a metadata file for the already selected model and copies its stored contract into the
	/// view model. The contract covers the class column, features, selections, normalization, group
	/// columns, holdout settings and scope. The method then rebuilds the table with the metadata's
	/// class column and applies the model. On failure the model stays selected but its metadata
	/// path is cleared.
	/// </summary>
	public async Task LoadAndApplyPredictionMetadataAsync(string metadataPath)
	{
		if (string.IsNullOrWhiteSpace(metadataPath))
		{
			return;
		}
		// Metadata is only meaningful for a loaded model, so this call is refused until a model
		// path exists.
		if (!HasLoadedPredictionModel)
		{
			PredictionSummary = "Load the prediction model before selecting its metadata file.";
			StatusMessage = PredictionSummary;
			return;
		}
		string normalizedMetadataPath = Path.GetFullPath(metadataPath);
		AnalysisTable fullTable;
		AnalysisTable table;
		try
		{
			IsBusy = true;
			PredictionSummary = "Loading the prediction model metadata...";
			StatusMessage = PredictionSummary;
			ClassificationModelFamily family = GetPredictionModelFamily(PredictionModelPath);
			if (family == ClassificationModelFamily.XGBoost)
			{
				XGBoostModelMetadata metadata = await Task.Run(() => _xgBoostModelService.LoadMetadata(PredictionModelPath, normalizedMetadataPath)).ConfigureAwait(continueOnCapturedContext: true);
				ApplyLoadedModelContract(family, metadata.ClassColumn, metadata.FeatureColumns, metadata.FeatureSelection, metadata.ClassSelection, metadata.Normalization, metadata.GroupColumns, metadata.TestFraction, metadata.UseCellObjectHoldout, metadata.OutcomeScopeColumn, metadata.OutcomeScopeValue, metadata.ClassLabels, normalizedMetadataPath, BuildLoadedModelSummary(metadata, PredictionModelPath, normalizedMetadataPath, "Loaded"));
				fullTable = await LoadFullCellTableForPredictionAsync().ConfigureAwait(continueOnCapturedContext: true);
				table = BuildPredictionTrainingTable(fullTable, metadata.ClassColumn);
				ApplyLoadedPredictionResult(await Task.Run(() => _xgBoostModelService.Apply(table, PredictionModelPath, PredictionModelMetadataPath)).ConfigureAwait(continueOnCapturedContext: true));
			}
			else
			{
				LogisticRegressionModelMetadata onnxMetadata = await Task.Run(() => _logisticRegressionOnnxService.LoadMetadata(PredictionModelPath, normalizedMetadataPath)).ConfigureAwait(continueOnCapturedContext: true);
				// On this branch the family is taken from the loaded metadata instead of from the
				// model path.
				family = GetOnnxModelFamily(onnxMetadata);
				ApplyLoadedModelContract(family, onnxMetadata.ClassColumn, onnxMetadata.FeatureColumns, onnxMetadata.FeatureSelection, onnxMetadata.ClassSelection, onnxMetadata.Normalization, onnxMetadata.GroupColumns, onnxMetadata.TestFraction, onnxMetadata.UseCellObjectHoldout, onnxMetadata.OutcomeScopeColumn, onnxMetadata.OutcomeScopeValue, onnxMetadata.ClassLabels, normalizedMetadataPath, BuildLoadedModelSummary(onnxMetadata, PredictionModelPath, normalizedMetadataPath, "Loaded"));
				fullTable = await LoadFullCellTableForPredictionAsync().ConfigureAwait(continueOnCapturedContext: true);
				// The table uses the class column stored in the metadata rather than the current
				// class selection, so the model is applied to the outcome it was trained on.
				table = BuildPredictionTrainingTable(fullTable, onnxMetadata.ClassColumn);
				ApplyLoadedPredictionResult(await Task.Run(() => _logisticRegressionOnnxService.Apply(table, PredictionModelPath, PredictionModelMetadataPath)).ConfigureAwait(continueOnCapturedContext: true));
			}
		}
		catch (Exception ex)
		{
			ClearPredictionResults();
			PredictionModelMetadataPath = string.Empty;
			PredictionModelSummary = "Model selected: " + Path.GetFileName(PredictionModelPath) + ". Model metadata is not loaded.";
			PredictionSummary = "Could not load the metadata or run the prediction model: " + ex.Message;
			StatusMessage = PredictionSummary;
			SetStep("Prediction", WorkflowStepState.Error, "Model failed");
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Applies the loaded model and metadata to a freshly loaded full cell table. This path uses
	/// the evaluation-table builder and the current class column, and it picks the XGBoost or the
	/// other service from the family of the model path.
	/// </summary>
	private async Task ApplyLoadedPredictionModelAsync()
	{
		if (!HasLoadedPredictionModel || !HasLoadedPredictionMetadata)
		{
			PredictionSummary = "Both the prediction model and its metadata file must be available. Load the missing file before prediction.";
			return;
		}
		try
		{
			IsBusy = true;
			ClassificationModelFamily family = GetPredictionModelFamily(PredictionModelPath);
			PredictionSummary = "Loading the full annotated cell table and running " + GetPredictionModelDisplayName(family) + " prediction...";
			StatusMessage = PredictionSummary;
			AnalysisTable fullTable = await LoadFullCellTableForPredictionAsync().ConfigureAwait(continueOnCapturedContext: true);
			AnalysisTable table = BuildPredictionEvaluationTable(fullTable, PredictionClassColumn);
			if (family == ClassificationModelFamily.XGBoost)
			{
				ApplyLoadedPredictionResult(await Task.Run(() => _xgBoostModelService.Apply(table, PredictionModelPath, PredictionModelMetadataPath)).ConfigureAwait(continueOnCapturedContext: true));
			}
			else
			{
				ApplyLoadedPredictionResult(await Task.Run(() => _logisticRegressionOnnxService.Apply(table, PredictionModelPath, PredictionModelMetadataPath)).ConfigureAwait(continueOnCapturedContext: true));
			}
		}
		catch (Exception ex)
		{
			ClearPredictionResults();
			PredictionSummary = "Loaded-model prediction failed: " + ex.Message;
			StatusMessage = PredictionSummary;
			SetStep("Prediction", WorkflowStepState.Error, "Prediction failed");
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>
	/// Publishes an application result: its evaluation, its score-only summaries, and a summary
	/// line that lists the 8 most frequent predicted classes. Classes are sorted by count in
	/// descending order and ties are broken by ordinal label order, so counts A 5, B 5 and C 9 read
	/// "C 9, A 5, B 5".
	/// </summary>
	private void ApplyLoadedPredictionResult(LogisticRegressionApplicationResult result)
	{
		ApplyPredictionResult(result.Evaluation);
		ApplyPredictionScoreOnlySummaries(result.ScoreOnlyClassSummaries);
		string predictedClassSummary = string.Join(", ", Enumerable.Select(Enumerable.Take<System.Collections.Generic.KeyValuePair<string, int>>(Enumerable.ThenBy<System.Collections.Generic.KeyValuePair<string, int>, string>(Enumerable.OrderByDescending<System.Collections.Generic.KeyValuePair<string, int>, int>(result.PredictionCounts, (System.Collections.Generic.KeyValuePair<string, int> item) => item.Value), (System.Collections.Generic.KeyValuePair<string, int> item) => item.Key, StringComparer.Ordinal), 8), (System.Collections.Generic.KeyValuePair<string, int> item) => $"{item.Key} {item.Value:N0}"));
		string metricSummary = FormatLoadedModelMetrics(result.Evaluation);
		string modelDisplayName = GetPredictionModelDisplayName(GetPredictionModelFamily(PredictionModelPath));
		string scoreOnlySummary = FormatScoreOnlySummaries(result.ScoreOnlyClassSummaries);
		// The metric and score-only texts are appended directly after the sentence periods, with
		// no separator added here.
		PredictionSummary = $"Applied loaded {modelDisplayName} to {result.PredictionRowCount:N0} row(s); {result.SkippedRowCount:N0} skipped.{metricSummary} Predicted classes: {predictedClassSummary}.{scoreOnlySummary}";
		SetStep("Prediction", WorkflowStepState.Done, "Model applied");
		StatusMessage = $"ONNX prediction completed for {result.PredictionRowCount:N0} row(s).";
	}
}
