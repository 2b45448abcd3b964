/*
 * Builds the main window's view model in a fixed order. It creates its own service instances, then
 * fills the navigation, workflow and option lists, then ties every command to its action and,
 * where given, its can-execute check. After that it subscribes to collection and workspace
 * changes, and only then sets the first selections. The order matters because later steps use
 * earlier ones: the SelectedThresholdScheme setter refreshes threshold commands, and the scheme
 * added at the end already reaches the ThresholdSchemes change handler. The defaults set here are
 * the XGBoost model, the first ranking and normalization options, one "Marker" threshold scheme,
 * an expanded sidebar and the first navigation page.
 */
using System.Collections.ObjectModel;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    public MainWindowViewModel()
    {
        // Each collaborator is made with its parameterless constructor, so this view model holds
        // its own instances and none are passed in from outside.
        _aggregationService = new();
        _dataHierarchyInferenceService = new();
        _localAnalysisCache = new();
        _analysisTableCsvExporter = new();
        _aggregatedAnalysisPreviewService = new();
        _datasetWorkspace = new();
        _manifestService = new();
        _settingsService = new();
        _profiler = new();
        _featureTableLoader = new();
        _densityPreviewTableLoader = new();
        _metadataLoader = new();
        _scanLayoutMetadataService = new();
        _metadataJoinDiagnosticsService = new();
        _analysisRunner = new();
        _classificationEngine = new();
        _logisticRegressionOnnxService = new();
        _xgBoostModelService = new();
        _predictionFeatureSelectionService = new();
        _predictionRecipeService = new();
        _doseResponseEngine = new();
        _analysisWorkspacePreviewService = new();

        ApplicationNameDisplay = "Talbevia";
        ApplicationTagline = "High-content-screening cell analysis";
        ApplicationVersionDisplay = BuildApplicationVersionDisplay();
        ApplicationBuildTooltip = BuildApplicationBuildTooltip();

        // Every page but Settings is a workflow step; "Plate map" is the "Plate layout" step.
        WorkflowNavigationItems = new ObservableCollection<NavigationItemViewModel>(NavigationItems.Where(item => item != SettingsNavigationItem));
        // Adds one workflow step per workflow item, in the same order. Each step takes the item's
        // Status and State as they are at this point.
        foreach (var item in WorkflowNavigationItems)
        {
            // Only the "Plate map" title is renamed; every other step keeps its page title.
            WorkflowSteps.Add(new WorkflowStepViewModel(item.Title == "Plate map" ? "Plate layout" : item.Title, item.Status, item.State));
        }

        AdvancedGatingItems = new ObservableCollection<RoadmapItemViewModel>();
        AnalysisWorkspace = new AnalysisWorkspaceViewModel();
        // The aggregated workspace starts from an empty definition with the AggregatedAnalysis
        // configuration. Only the main AnalysisWorkspace is subscribed to further down.
        AggregatedAnalysisWorkspace = new AnalysisWorkspaceViewModel(new AnalysisWorkspaceDefinition(), configuration: AnalysisWorkspaceConfiguration.AggregatedAnalysis);

        // Every model option passes true as its last argument, the neural network included, even
        // though its description says it is only applied from a loaded model and not trained.
        PredictionModelOptions =
        [
            new PredictionModelOptionViewModel(ClassificationModelFamily.StandardizedNearestCentroid, "Nearest centroid", "Evaluates standardized class centroids on a held-out split.", true),
            new PredictionModelOptionViewModel(ClassificationModelFamily.LogisticRegression, "Logistic regression", "Trains an ONNX logistic-regression model and applies it with its metadata.", true),
            new PredictionModelOptionViewModel(ClassificationModelFamily.XGBoost, "XGBoost", "Trains a gradient-boosted tree model and applies it with its metadata.", true),
            new PredictionModelOptionViewModel(ClassificationModelFamily.NeuralNetwork, "Neural network", "Applies a loaded ONNX model with its Talbevia metadata; training is not available here.", true),
        ];
        // List order matters: index 0, Kruskal-Wallis, becomes the default ranking method further
        // down.
        PredictionRankingMethodOptions =
        [
            new PredictionRankingMethodOptionViewModel(PredictionFeatureRankingMethod.KruskalWallis, "Kruskal-Wallis", "Ranks features by the Kruskal-Wallis H statistic across classes."),
            new PredictionRankingMethodOptionViewModel(PredictionFeatureRankingMethod.Anova, "ANOVA F-test", "Ranks features by the one-way ANOVA F statistic across classes."),
            new PredictionRankingMethodOptionViewModel(PredictionFeatureRankingMethod.RandomForest, "Random forest", "Ranks features by random-forest importance on the training rows."),
            new PredictionRankingMethodOptionViewModel(PredictionFeatureRankingMethod.Lasso, "Lasso", "Ranks features by the size of their L1-penalised coefficients."),
            new PredictionRankingMethodOptionViewModel(PredictionFeatureRankingMethod.ChiSquare, "Chi-square", "Ranks features by the chi-square association of their binned values with the class."),
            new PredictionRankingMethodOptionViewModel(PredictionFeatureRankingMethod.LinearRegression, "Linear regression", "Ranks features by their linear fit to a numeric outcome."),
        ];
        // Index 0, None, becomes the default normalization further down.
        PredictionNormalizationOptions =
        [
            new PredictionNormalizationOptionViewModel(PredictionNormalizationKind.None, "None", "Features are used as measured."),
            new PredictionNormalizationOptionViewModel(PredictionNormalizationKind.PerGroupMeanDivideClipMinMax, "Per-group mean divide, clip min/max", "Divide each feature by its mean within each normalization group, then clip to the quantile range and scale to 0-1."),
            new PredictionNormalizationOptionViewModel(PredictionNormalizationKind.TrainingFittedRobustScaling, "Training-fitted robust scaling", "Fit median/IQR on training rows only, clip, then freeze the transform for validation and inference."),
        ];

        // Commands are created before any subscription or selection below, because the
        // SelectedThresholdScheme setter and RaiseCommandStates call RaiseCanExecuteChanged on
        // them. A command built with a second delegate gets that delegate as its can-execute
        // check.
        InspectFeatureTableCommand = new AsyncRelayCommand(InspectFeatureTableAsync, CanInspectFeatureTable);
        RunAnalysisCommand = new AsyncRelayCommand(RunAnalysisAsync, CanRunAnalysis);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync, CanExecuteWhenIdle);
        LoadSettingsCommand = new AsyncRelayCommand(LoadSettingsAsync, CanUseSettingsPath);
        LoadMetadataCommand = new AsyncRelayCommand(LoadMetadataAsync, CanLoadMetadata);
        GenerateMlClassCompleteCommand = new AsyncRelayCommand(GenerateMlClassCompleteAsync, CanGenerateMlClassComplete);
        AddMlClassCompleteColumnCommand = new RelayCommand(AddMlClassCompleteColumn, CanAddMlClassCompleteColumn);
        ApplyManualClassToSelectedWellsCommand = new RelayCommand(ApplyManualClassToSelectedWells, HasSelectedPlateWells);
        ClearPlateSelectionCommand = new RelayCommand(ClearPlateSelection, HasAnySelectedPlateWells);
        ClearSelectedCellsCommand = new RelayCommand(ClearSelectedCells, CanUseSelectedCells);
        AddHealthGateCommand = new RelayCommand(AddHealthGate);
        DuplicateHealthGateCommand = new RelayCommand(DuplicateHealthGate, CanEditHealthGateStep);
        RemoveHealthGateCommand = new RelayCommand(RemoveHealthGate, CanRemoveHealthGateStep);
        ClearAllGatesCommand = new RelayCommand(ClearAllGates);
        AddPopulationGateCommand = new RelayCommand(AddPopulationGate);
        DuplicatePopulationGateCommand = new RelayCommand(DuplicatePopulationGate, CanEditPopulationGate);
        RemovePopulationGateCommand = new RelayCommand(RemovePopulationGate, CanRemovePopulationGate);
        MovePopulationGateUpCommand = new RelayCommand(MovePopulationGateUp, CanMoveSelectedPopulationGateUp);
        MovePopulationGateDownCommand = new RelayCommand(MovePopulationGateDown, CanMoveSelectedPopulationGateDown);
        UndoGateEditCommand = new RelayCommand(UndoLastGateEdit, CanUndoGateEdit);
        AddThresholdSchemeCommand = new RelayCommand(AddThresholdScheme);
        DuplicateThresholdSchemeCommand = new RelayCommand(DuplicateThresholdScheme, CanEditThresholdScheme);
        RemoveThresholdSchemeCommand = new RelayCommand(RemoveThresholdScheme, CanRemoveThresholdScheme);
        AddThresholdToGatingCommand = new RelayCommand(AddThresholdToGating, CanAddThresholdToGating);
        SelectTopDoseResponseFeaturesCommand = new RelayCommand(SelectDefaultDoseResponseFeatures);
        ClearDoseResponseFeaturesCommand = new RelayCommand(ClearDoseResponseFeatureSelections);
        RunDoseResponseCommand = new AsyncRelayCommand(RunDoseResponseAsync, CanRunDoseResponse);
        RunPredictionCommand = new AsyncRelayCommand(RunPredictionAsync, CanRunPrediction);
        ShowPredictionProbabilityDensityCommand = new RelayCommand(ShowProbabilityDensity);
        ShowPredictionProbabilityCumulativeCommand = new RelayCommand(ShowCumulativeProbabilities);
        ShowPredictionConfusionCountsCommand = new RelayCommand(ShowConfusionCounts);
        ShowPredictionConfusionRowPercentCommand = new RelayCommand(ShowConfusionPercent);
        RankPredictionFeaturesCommand = new AsyncRelayCommand(RankPredictionFeaturesAsync, CanRankPredictionFeatures);
        ToggleSidebarCommand = new RelayCommand(ToggleSidebar);
        NavigateBackCommand = new RelayCommand(NavigateBack, CanNavigateBack);
        NavigateNextCommand = new RelayCommand(NavigateNext, CanNavigateNext);
        OpenSettingsCommand = new RelayCommand(OpenSettings);

        // Handlers are attached after the collections and commands exist but before the first
        // items are added. This is why the "Marker" scheme added below already raises
        // OnThresholdSchemesCollectionChanged.
        DoseResponseFits.CollectionChanged += OnDoseResponseFitsChanged;
        PredictionClassMetrics.CollectionChanged += OnPredictionClassMetricsChanged;
        PredictionScoreOnlyClassSummaries.CollectionChanged += OnPredictionScoreOnlyClassSummariesChanged;
        ExportedFiles.CollectionChanged += OnExportedFilesChanged;
        HealthGateSteps.CollectionChanged += OnHealthGateStepsChanged;
        PopulationGates.CollectionChanged += OnPopulationGatesCollectionChanged;
        ThresholdSchemes.CollectionChanged += OnThresholdSchemesCollectionChanged;
        // Block changes and edits in the main analysis workspace feed the configuration handlers;
        // the aggregated workspace is not wired up here.
        AnalysisWorkspace.Blocks.CollectionChanged += OnConfigurationSourcesCollectionChanged;
        AnalysisWorkspace.WorkspaceChanged += OnConfigurationItemChanged;

        // Aggregation and plot configuration setup run after the subscriptions and before the
        // default selections.
        InitializeAggregation();
        InitializePlotConfigurations();

        // The robust clip setting is read from PredictionRobustClipIqrValue once here, before the
        // prediction defaults are selected.
        _predictionNormalizationOptions = new PredictionNormalizationOptions { RobustClipIqr = PredictionRobustClipIqrValue };
        // First would throw if no option matched, but the XGBoost entry in the list above
        // guarantees a match.
        SelectedPredictionModelOption = PredictionModelOptions.First(option => option.Family == ClassificationModelFamily.XGBoost);
        SelectedPredictionRankingMethod = PredictionRankingMethodOptions[0];
        SelectedPredictionNormalizationOption = PredictionNormalizationOptions[0];

        // The threshold list is never empty: one "Marker" scheme stands for the current threshold
        // fields until settings or the user add more.
        ThresholdSchemes.Add(new ThresholdSchemeViewModel("Marker", MarkerName, ThresholdSourceColumn, ThresholdValue, ThresholdDirection));
        // Assigning the scheme runs its setter, which loads it and refreshes the duplicate and
        // remove threshold commands.
        SelectedThresholdScheme = ThresholdSchemes[0];

        IsSidebarExpanded = true;
        // The first page is selected only once all lists, commands and defaults are set.
        // UpdateNavigationAvailability then runs on the fully built state.
        SelectedNavigationItem = NavigationItems[0];
        UpdateNavigationAvailability();
    }
}
