/*
 * Implements the aggregation workflow of the main window view model; the fields cover the other
 * workflows too, such as gating, thresholds, density QC, prediction, dose-response and metadata.
 * PrepareAggregationSourceAsync loads annotated cells from the local cache, or runs the analysis
 * runner and caches the result. It registers those cells as the workspace's Cell dataset and
 * stores a fingerprint of the settings used. CreateAggregationAsync turns the prepared table into
 * an aggregated dataset, caches it, makes it active and refreshes dependent views. Create and both
 * exports require the stored fingerprint to still equal the current one, so any later settings
 * change marks the source stale. InitializeAggregation must run before any of the four commands is
 * used.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Avalonia.Media.Imaging;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly AggregationService _aggregationService;
    private readonly DataHierarchyInferenceService _dataHierarchyInferenceService;
    private readonly LocalAnalysisCache _localAnalysisCache;
    private readonly AnalysisTableCsvExporter _analysisTableCsvExporter;
    private readonly AggregatedAnalysisPlotPreviewService _aggregatedAnalysisPreviewService;
    private readonly AnalysisDatasetWorkspace _datasetWorkspace;
    private readonly FiveAnalysisManifestService _manifestService;
    private readonly AnalysisSettingsService _settingsService;
    private readonly FeatureTableProfiler _profiler;
    private readonly FeatureTableLoader _featureTableLoader;
    private readonly DensityPreviewTableLoader _densityPreviewTableLoader;
    private readonly MetadataLoader _metadataLoader;
    private readonly ScanLayoutMetadataService _scanLayoutMetadataService;
    private readonly MetadataJoinDiagnosticsService _metadataJoinDiagnosticsService;
    private readonly AnalysisRunner _analysisRunner;
    private readonly ClassificationEngine _classificationEngine;
    private readonly LogisticRegressionOnnxService _logisticRegressionOnnxService;
    private readonly XGBoostModelService _xgBoostModelService;
    private readonly PredictionFeatureSelectionService _predictionFeatureSelectionService;
    private readonly PredictionRecipeService _predictionRecipeService;
    private readonly DoseResponseEngine _doseResponseEngine;
    /// <summary>
    /// Undo history for gate edits; being a stack, the most recently pushed snapshot is the first
    /// one taken back out.
    /// </summary>
    private readonly Stack<GateUndoSnapshot> _gateUndoStack = new();
    private FeatureColumnMapping? _loadedFeatureColumnMapping;
    private NavigationItemViewModel? _selectedNavigationItem;
    private NavigationItemViewModel? _lastWorkflowNavigationItem;
    private bool _isSidebarExpanded;
    private string _navigationMessage = string.Empty;
    private string _manifestPath = string.Empty;
    private string _settingsPath = string.Empty;
    private string _featureTablePath = string.Empty;
    private string _metadataPath = string.Empty;
    private string _metadataPlateColumn = "Metadata_Plate";
    private string _metadataWellColumn = "Metadata_Well";
    private string _metadataRowColumn = string.Empty;
    private string _metadataColumnColumn = string.Empty;
    /// <summary>
    /// Starts on the manual class layout pseudo-column rather than a column read from a metadata
    /// file.
    /// </summary>
    private string _metadataClassLayoutColumn = ManualClassLayoutMetadataColumn;
    private string _metadataStatus = "Load a metadata table before using plate map memory.";
    private string _mlClassCompleteAdditionalFiles = string.Empty;
    private string _mlClassCompleteSelectedColumns = string.Empty;
    private string _mlClassCompleteColumnToAdd = "Class";
    private string _mlClassCompleteJoinKeys = string.Empty;
    private string _mlClassCompleteDerivedColumns = "Dose_Conc";
    private string _mlClassCompleteOutputPath = string.Empty;
    private string _mlClassCompleteStatus = "Preview ML_complete.csv before using it as feature-table metadata.";
    private string _manualClassLayout = string.Empty;
    private string _segmentationSettingsLine = "Not recorded";
    private string _outputFolderPath = string.Empty;
    private string _datasetName = "Load Five_Analysis";
    private string _datasetSubtitle = "Open an analysis manifest or four individual CSV inputs to preview data.";
    private string _statusMessage = string.Empty;
    private string _projectId = "-";
    private string _analysisId = "-";
    private string _sourceLine = "-";
    private string _sourceLineTooltip = string.Empty;
    private string _manifestLoadedAt = "-";
    private string _tableShape = "-";
    private string _channelsLine = "-";
    private string _plateIdsLine = "-";
    private string _fieldOfViewLine = "-";
    private string _gateXColumn = string.Empty;
    private string _gateYColumn = string.Empty;
    private string _gateXMinimum = "0";
    private string _gateXMaximum = "1000";
    private string _gateYMinimum = "0";
    private string _gateYMaximum = "1000";
    private bool _gateUseLog10;
    private double _gatePointOpacity = 0.5;
    private double _gatePointSize = 3;
    private bool _gateAutoFitView = true;
    private bool _healthGateStepAutoFitView = true;
    private bool _useGatedAreaOnly;
    private bool _enableHoverImagePreview;
    private bool _showGateOverlays = true;
    private bool _showPrimaryHealthGateOverlay;
    private Bitmap? _hoverImagePreviewBitmap;
    private string? _hoverImagePreviewPath;
    private string _hoverImagePreviewTitle = "No preview selected";
    private string _hoverImagePreviewSubtitle = "Hover a single plate on Plate preview after Image lookup is enabled.";
    private string _hoverImagePreviewMessage = "Single-plate preview only";
    private string _hoverImagePreviewDiagnostics = "-";
    private string _imageSearchFolderPath = string.Empty;
    private string _gateXRawRange = "Range: -";
    private string _gateYRawRange = "Range: -";
    private string _gatePlotSummary = "0/0";
    private string _healthGateSummary = "Health-gate diagnostics are waiting for analysis data.";
    private string _populationSummary = "Population view is waiting for analysis data.";
    private string _densityMinimumCellCount = "100";
    private string _densityMaximumCellCount = "400";
    private string _densitySummary = "Density QC labels are waiting for spatial data.";
    private string _selectedPreviewPlate = AllPreviewPlatesOption;
    private string _markerName = string.Empty;
    private string _thresholdSourceColumn = string.Empty;
    private string _thresholdValue = DefaultThresholdValue;
    private ThresholdDirection _thresholdDirection = ThresholdDirection.GreaterThanOrEqual;
    private bool _thresholdUseLog10;
    private string _thresholdColorColumn = string.Empty;
    private string _thresholdSummary = "Threshold view is waiting for feature data.";
    private string _thresholdCandidateSummary = "Load feature data to rank selectable threshold columns.";
    private string _predictionClassColumn = string.Empty;
    private string _predictionAnnotationScope = EffectivePredictionAnnotationOption;
    private string _predictionFeatureColumns = string.Empty;
    private string _predictionHoldoutPercentage = DefaultPredictionHoldoutPercentage;
    private PredictionHoldoutUnitOptionViewModel? _selectedPredictionHoldoutUnit;
    private bool _predictionExportOnlySelectedFeatures;
    private bool _predictionExportGroupedSplit;
    private string _predictionRobustClipIqr = "3";
    private string _predictionRecipePath = string.Empty;
    private string _predictionRecipeSummary = "Use Train or Apply control to infer features, annotation controls, threshold rules, ratio controls, and ON normalization units from the current columns.";
    private IReadOnlyList<string> _predictionRecipeGroupColumns = Array.Empty<string>();
    private PredictionNormalizationOptions? _predictionNormalizationOptions;
    private string _predictionSummary = "Train a model to review backend diagnostics, per-class performance, feature ranking, feature-count AUC, and distributions.";
    private string _predictionObservedClassSummary = "Load a feature table to show observed classes and annotation coverage.";
    private string _predictionBackendSummary = "Backend: -";
    private string _predictionModelPath = string.Empty;
    private string _predictionModelMetadataPath = string.Empty;
    private string _predictionModelSummary = "Model: not loaded";
    private string _predictionTrainingStatus = "Ready to train";
    private string _predictionTrainingElapsed = string.Empty;
    private double _predictionTrainingProgress;
    private bool _isPredictionTraining;
    private string _predictionFeatureSearch = string.Empty;
    private bool _predictionShowIntegerFeatures = true;
    private bool _predictionShowFloatingPointFeatures = true;
    private bool _predictionShowStringFeatures = true;
    private bool _predictionFeatureRanking;
    private bool _predictionAutomaticPruning;
    private bool _predictionIncludePipelineScoring;
    private string _predictionTopFeatureCount = "3";
    private PredictionRankingMethodOptionViewModel? _selectedPredictionRankingMethod;
    private PredictionNormalizationOptionViewModel? _selectedPredictionNormalizationOption;
    private PredictionFeatureSelectionResult? _predictionFeatureSelectionResult;
    private ClassificationVisualizationData? _predictionVisualizationData;
    private ClassificationConfusionMatrix? _predictionConfusionMatrix;
    private ClassificationProbabilityDisplayMode _predictionProbabilityDisplayMode = ClassificationProbabilityDisplayMode.Density;
    private ClassificationConfusionDisplayMode _predictionConfusionDisplayMode = ClassificationConfusionDisplayMode.RowPercent;
    private string _doseResponseDoseColumn = string.Empty;
    private string _doseResponseResponseColumns = string.Empty;
    private string _doseResponseFixedFloor = "0";
    private string _doseResponseFixedCeiling = "100";
    private string _doseResponseSummary = "Dose-response fits are waiting for analysis data.";
    private string _metadataQaSummary = "Metadata QA diagnostics are waiting for analysis data.";
    private string? _lastOutputFolder;
    private string _runSummary = string.Empty;
    private AggregationPopulationFilterOptionViewModel? _selectedAggregationPopulationFilter;
    private bool _exportDensityQcLabels;
    private bool _densityUseQcColors = true;
    private string _densityGroupingColumn = string.Empty;
    /// <summary>
    /// Interpolated with the N0 format in the current culture, so under an English culture the
    /// default reads "Preview first 5,000 cells".
    /// </summary>
    private string _previewCellLimit = $"Preview first {DefaultPreviewCellLimit:N0} cells";
    /// <summary>
    /// Kept as text and formatted with the invariant culture, so the default is the plain string
    /// "3" whatever the user's locale.
    /// </summary>
    private string _numericPrecision = DefaultNumericPrecision.ToString(CultureInfo.InvariantCulture);
    private int _plateGridColumnCount = 48;
    private int _densityGridColumnCount = 48;
    private int _thresholdGridColumnCount = 48;
    private bool _isBusy;
    private bool _isCellDataLoading;
    private string _cellDataLoadStatus = "Cell data not loaded";
    private bool _isSyncingThresholdScheme;
    private bool _isApplyingGateUndo;
    private bool _isApplyingThresholdProposal;
    private bool _isTransformingGateScale;
    private bool _isApplyingPrimaryGateBounds;
    private bool _isApplyingFeatureProfile;
    private bool _isInferringHealthGates;
    private bool _isApplyingHealthGateStepBounds;
    private bool _thresholdHasUserEdited;
    private bool _densityRangeHasUserEdited;
    private bool _densityRangeAutoProposalActive;
    private bool _isDensityPreviewRefreshQueued;
    private bool _isDensityPreviewRefreshing;
    private bool _populationPreviewDirty;
    private bool _densityPreviewDirty;
    private bool _thresholdPreviewDirty;
    private string _autoDensityMinimumCellCount = "100";
    private string _autoDensityMaximumCellCount = "400";
    private CancellationTokenSource? _metadataPreviewRefreshCts;
    private CancellationTokenSource? _backgroundCellLoadCts;
    private long _hoverImagePreviewRequestVersion;
    private CancellationTokenSource? _gateMemorySaveCts;
    private string _gateUndoSummary = "Undo: switch gate modes to create an undo step.";
    private ThresholdSchemeViewModel? _selectedThresholdScheme;
    private HealthGateStepViewModel? _selectedHealthGateStep;
    private PopulationGateViewModel? _selectedPopulationGate;
    private PopulationSourceOptionViewModel? _selectedPopulationSourceOption;
    private PopulationShapeOptionViewModel? _selectedPopulationShapeOption;
    private MetadataClassLayoutOptionViewModel? _selectedMetadataClassLayoutOption;
    private PredictionModelOptionViewModel? _selectedPredictionModelOption;
    private DoseResponseFitResultViewModel? _selectedDoseResponseFit;
    private FeatureTableProfile? _lastProfile;
    private FiveAnalysisManifest? _launchManifest;
    private AnalysisTable? _lastSampleTable;
    private FeatureColumnMapping? _resolvedPreviewFeatureMapping;
    /// <summary>
    /// Keyed by object identity through ReferenceEqualityComparer. Two different table instances
    /// with equal contents get separate entries, and any Equals override on AnalysisTable is
    /// ignored for lookup.
    /// </summary>
    private readonly Dictionary<AnalysisTable, ResolvedFeatureColumns> _resolvedPreviewFeatureColumns = new(ReferenceEqualityComparer.Instance);
    private AnalysisTable? _lastDensityTable;
    private string? _densityPreviewSourcePath;
    private bool _densityPreviewUsesExactFovCounts;
    private AnalysisTable? _metadataTable;
    private AnalysisTable? _metadataLookupIndexTable;
    private string? _metadataLookupPlateColumn;
    private string? _metadataLookupWellColumn;
    private string? _metadataLookupRowColumn;
    private string? _metadataLookupColumnColumn;
    private Dictionary<string, IReadOnlyDictionary<string, string>>? _metadataByWellCache;
    private Dictionary<string, IReadOnlyDictionary<string, string>>? _metadataByPlateWellCache;
    /// <summary>
    /// Readonly, so every lock taken on it uses the same object for the life of the view model.
    /// </summary>
    private readonly object _plateMapMemorySaveLock = new();
    /// <summary>
    /// Ordinal comparer, so plate-map keys are case-sensitive: "A01" and "a01" are distinct
    /// entries.
    /// </summary>
    private readonly Dictionary<string, string> _manualPlateMap = new(StringComparer.Ordinal);
    private IReadOnlyList<ManualMetadataColumnDefinition> _scanLayoutManualMetadataColumns = Array.Empty<ManualMetadataColumnDefinition>();
    /// <summary>
    /// Concurrent and case-insensitive. Lookups from several threads can share it, "Plate1" and
    /// "PLATE1" hit the same entry, and values are nullable, so an entry may store null.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _imageReferencePathCache = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<MetadataPseudoColumnDefinition> _metadataPseudoColumnsCache = Array.Empty<MetadataPseudoColumnDefinition>();
    private IReadOnlyList<ThresholdColumnCandidate> _thresholdColumnCandidates = Array.Empty<ThresholdColumnCandidate>();
    private FeatureTableProfile? _thresholdCandidateProfile;
    private string? _plateMapMemoryPath;
    private bool _isApplyingPlateMapMemory;
    private bool _isRestoringLaunchState;
    private bool _isRestoringManifestSettings;
    private bool _isLoadingMetadata;
    private bool _isApplyingMlClassCompleteDefinition;
    private bool _hasRememberedHealthGateSteps;
    private bool _hasRememberedPopulationGates;
    private MlClassCompleteDefinition? _lastMlClassCompleteDefinition;
    private IReadOnlyList<MetadataPseudoColumnDefinition> _rememberedMetadataPseudoColumns = Array.Empty<MetadataPseudoColumnDefinition>();
    private const string AllMetadataClassLayoutOption = "All metadata";
    private const string ManualClassLayoutMetadataColumn = "Manual class layout";
    private const string ImageCheckColumnName = "ImageCheck";
    private const string ImageCheckScopeColumnName = "ImageCheckScope";
    private const string AnnotationMissingValue = "-";
    public const string EffectivePredictionAnnotationOption = "Effective annotation (ImageCheck precedence)";
    /// <summary>
    /// Holds the same string as EffectivePredictionAnnotationOption, so code comparing against
    /// either name matches the same selection.
    /// </summary>
    public const string AllPredictionAnnotationScopesOption = EffectivePredictionAnnotationOption;
    private const string AllPreviewPlatesOption = "All plates";
    private HealthGatePreviewSnapshot? _healthGatePreviewSnapshot;
    private readonly PlotDataSelectionService _plotDataSelectionService = new();
    private readonly PlotFacetLayoutService _plotFacetLayoutService = new();
    private string _thresholdPlotSubsetColumn = string.Empty;
    private string _thresholdPlotSubsetValue = string.Empty;
    private bool _isSynchronizingThresholdPlotConfiguration;
    private IReadOnlyList<DensityPreviewCell>? _densityPlotSourceCells;
    /// <summary>
    /// Upper bound on groups drawn in a grouped chart; it is a count, not pixels.
    /// </summary>
    private const int GroupedChartDisplayLimit = 24;
    private const int DefaultPreviewCellLimit = 5000;
    private const int DefaultNumericPrecision = 3;
    /// <summary>
    /// Debounce delays in milliseconds: 350 for metadata preview refresh, 120 for hover image
    /// lookup and 500 for saving gate memory.
    /// </summary>
    private const int MetadataPreviewDebounceMilliseconds = 350;
    private const int HoverImagePreviewDebounceMilliseconds = 120;
    private const int GateMemoryDebounceMilliseconds = 500;
    private const string DefaultThresholdValue = "1000";
    /// <summary>
    /// Keys that identify individual charts; each one is a distinct string so charts can be told
    /// apart by key.
    /// </summary>
    private const string HealthScatterChartKey = "health-scatter";
    private const string HealthGateScatterChartKey = "health-gate-scatter";
    private const string PopulationScatterChartKey = "population-scatter";
    private const string PopulationFractionsChartKey = "population-fractions";
    private const string DensityDistributionChartKey = "density-distribution";
    private const string DensityBarsChartKey = "density-bars";
    private const string DensityHeatmapChartKey = "density-heatmap";
    private const string ThresholdCphChartKey = "threshold-cph";
    private const string ThresholdBarsChartKey = "threshold-bars";
    private const string ThresholdPlateChartKey = "threshold-plate";
    private const string DoseResponseCurveChartKey = "dose-response-curve";
    private const int DefaultDoseResponseSelectedFeatureCount = 20;
    private const int MaximumDoseResponseFeatureOptionCount = 80;
    /// <summary>
    /// Stored as text like the other editable numbers, so "33" is what the user first sees in the
    /// holdout box.
    /// </summary>
    private const string DefaultPredictionHoldoutPercentage = "33";
    private const string MetadataPseudoColumnsFileName = "metadata-pseudo-columns.json";

    /// <summary>
    /// Bulk collections bound by the aggregation view for column choices, population filters,
    /// preview rows, diagnostics and filter column names.
    /// </summary>
    public BulkObservableCollection<AggregationColumnChoiceViewModel> AggregationColumnChoices { get; } = [];
    public BulkObservableCollection<AggregationPopulationFilterOptionViewModel> AggregationPopulationFilterOptions { get; } = [];
    public BulkObservableCollection<AggregationPreviewRowViewModel> AggregationPreviewRows { get; } = [];
    public BulkObservableCollection<AggregationDiagnosticViewModel> AggregationDiagnostics { get; } = [];
    public BulkObservableCollection<string> AggregationFilterColumnOptions { get; } = [];
    public AnalysisWorkspaceViewModel AggregatedAnalysisWorkspace { get; }
    /// <summary>
    /// Lists the levels offered as aggregation targets, from finest to coarsest. The default target
    /// is Custom (the summary grouping columns).
    /// </summary>
    public IReadOnlyList<DatasetHierarchyLevel> AggregationTargetLevels { get; } = [
        DatasetHierarchyLevel.FieldOfView,
        DatasetHierarchyLevel.Well,
        DatasetHierarchyLevel.Plate,
        DatasetHierarchyLevel.Custom
    ];
    /// <summary>
    /// Enum.GetValues returns every declared operator, so the operator picker always offers the
    /// full enum.
    /// </summary>
    public IReadOnlyList<AggregationFilterOperator> AggregationFilterOperators { get; } = Enum.GetValues<AggregationFilterOperator>();
    /// <summary>
    /// Declared with null! and assigned only in InitializeAggregation, so reading a command before
    /// that call yields null.
    /// </summary>
    public AsyncRelayCommand PrepareAggregationSourceCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateAggregationCommand { get; private set; } = null!;
    public AsyncRelayCommand ExportPreparedCellsCommand { get; private set; } = null!;
    public AsyncRelayCommand ExportAggregatedDataCommand { get; private set; } = null!;
    /// <summary>
    /// Null when the prepared cells came from the cache; ExportPreparedCellsAsync rebuilds it on
    /// demand in that case.
    /// </summary>
    private AnalysisRunResult? _preparedAnalysisResult;
    private AnalysisTable? _preparedCellTable;
    private AggregationPlan? _aggregationPlan;
    private AggregationResult? _aggregationResult;
    private AggregationDefinition? _restoredAggregationDefinition;
    /// <summary>
    /// Settings fingerprint recorded when the prepared table was built;
    /// IsPreparedAggregationSourceCurrent compares it with the live fingerprint.
    /// </summary>
    private string? _preparedAnalysisFingerprint;
    private string _aggregationStatus = "Prepare cell data to create a reproducible cluster aggregation.";
    private string _aggregationSummary = "No aggregation has been created yet.";
    private string _aggregationPreviewColumns = string.Empty;
    /// <summary>
    /// Defaults to Custom, which groups by the summary grouping columns, matching the last entry of
    /// AggregationTargetLevels.
    /// </summary>
    private DatasetHierarchyLevel _aggregationTargetLevel = DatasetHierarchyLevel.Custom;
    private bool _useDefaultAggregationSelection = true;
    private bool _excludeDebris = true;
    private string _additionalAggregationFilterColumn = string.Empty;
    private AggregationFilterOperator _additionalAggregationFilterOperator = AggregationFilterOperator.Equals;
    private string _additionalAggregationFilterValues = string.Empty;
    private readonly AnalysisWorkspacePlotPreviewService _analysisWorkspacePreviewService;
    private AnalysisTable? _analysisWorkspaceTable;

    public DatasetHierarchyLevel AggregationTargetLevel
    {
        get => _aggregationTargetLevel;
        // Rebuilds the plan only when the level actually changes and a prepared table exists;
        // before preparation the choice is just stored.
        set { if (SetProperty(ref _aggregationTargetLevel, value) && _preparedCellTable is not null) RefreshAggregationPlan(); }
    }
    public bool UseDefaultAggregationSelection
    {
        get => _useDefaultAggregationSelection;
        // This setter and the filter setters below re-check command availability rather than
        // rebuilding the plan; filters are read when Create builds its definition.
        set { if (SetProperty(ref _useDefaultAggregationSelection, value)) RaiseAggregationCommandState(); }
    }
    public bool ExcludeDebris
    {
        get => _excludeDebris;
        set { if (SetProperty(ref _excludeDebris, value)) RaiseAggregationCommandState(); }
    }
    public string AdditionalAggregationFilterColumn
    {
        get => _additionalAggregationFilterColumn;
        // Null from the binding is stored as an empty string, so later code never sees a null
        // filter column.
        set { if (SetProperty(ref _additionalAggregationFilterColumn, value ?? string.Empty)) RaiseAggregationCommandState(); }
    }
    public AggregationFilterOperator AdditionalAggregationFilterOperator
    {
        get => _additionalAggregationFilterOperator;
        set { if (SetProperty(ref _additionalAggregationFilterOperator, value)) RaiseAggregationCommandState(); }
    }
    public string AdditionalAggregationFilterValues
    {
        get => _additionalAggregationFilterValues;
        set { if (SetProperty(ref _additionalAggregationFilterValues, value ?? string.Empty)) RaiseAggregationCommandState(); }
    }
    public AggregationPopulationFilterOptionViewModel? SelectedAggregationPopulationFilter
    {
        get => _selectedAggregationPopulationFilter;
        set { if (SetProperty(ref _selectedAggregationPopulationFilter, value)) RaiseAggregationCommandState(); }
    }
    /// <summary>
    /// Private setters: only this class writes the status, summary and preview column texts; the
    /// view only reads them.
    /// </summary>
    public string AggregationStatus { get => _aggregationStatus; private set => SetProperty(ref _aggregationStatus, value); }
    public string AggregationSummary { get => _aggregationSummary; private set => SetProperty(ref _aggregationSummary, value); }
    public string AggregationPreviewColumns { get => _aggregationPreviewColumns; private set => SetProperty(ref _aggregationPreviewColumns, value); }
    public bool HasPreparedAggregationSource => _preparedCellTable is not null;
    public bool HasAggregationResult => _aggregationResult is not null;
    /// <summary>
    /// Ordinal string comparison of the stored and live fingerprints. Changing any setting the
    /// fingerprint covers after preparing turns this false and disables Create and both exports
    /// until Prepare runs again.
    /// </summary>
    public bool IsPreparedAggregationSourceCurrent =>
        HasPreparedAggregationSource &&
        string.Equals(_preparedAnalysisFingerprint, BuildCurrentAnalysisFingerprint(), StringComparison.Ordinal);
    /// <summary>
    /// An aggregation counts as current only while the source it was built from is still current,
    /// so a settings change invalidates both at once.
    /// </summary>
    public bool IsAggregationCurrent => HasAggregationResult && IsPreparedAggregationSourceCurrent;
    /// <summary>
    /// Example: a Well aggregation of 1234 rows shows as "Well aggregation (1,234 rows)"; otherwise
    /// the fixed text is shown.
    /// </summary>
    public string ActiveDownstreamDatasetLabel => IsAggregationCurrent
        ? $"{_aggregationResult!.Dataset.Level} aggregation ({_aggregationResult.Dataset.Table.RowCount:N0} rows)"
        : "No current aggregation";
    /// <summary>
    /// Null whenever the aggregation is missing or stale, so downstream consumers cannot read an
    /// outdated aggregated table.
    /// </summary>
    private AnalysisTable? ActiveDownstreamTable => IsAggregationCurrent ? _aggregationResult!.Dataset.Table : null;

    /// <summary>
    /// Creates the four aggregation commands and subscribes to workspace changes; the commands stay
    /// null until this runs.
    /// </summary>
    private void InitializeAggregation()
    {
        PrepareAggregationSourceCommand = new AsyncRelayCommand(PrepareAggregationSourceAsync, CanPrepareAggregationSource);
        // Create needs all of these: not busy, a plan, a current source, and at least one column
        // marked as a grouping key. Without a key there is nothing to group rows by.
        CreateAggregationCommand = new AsyncRelayCommand(
            CreateAggregationAsync,
            () => !IsBusy && _aggregationPlan is not null && IsPreparedAggregationSourceCurrent &&
                  AggregationColumnChoices.Any(choice => choice.IsGroupingKey));
        // Both exports also need a non-blank output folder, since the export methods write into
        // OutputFolderPath.
        ExportPreparedCellsCommand = new AsyncRelayCommand(
            ExportPreparedCellsAsync,
            () => !IsBusy && IsPreparedAggregationSourceCurrent && !string.IsNullOrWhiteSpace(OutputFolderPath));
        ExportAggregatedDataCommand = new AsyncRelayCommand(
            ExportAggregatedDataAsync,
            () => !IsBusy && IsAggregationCurrent && !string.IsNullOrWhiteSpace(OutputFolderPath));
        // Adding or removing workspace blocks only refreshes configuration statuses; previews are
        // left alone here.
        AggregatedAnalysisWorkspace.Blocks.CollectionChanged += (_, _) => RefreshConfigurationStatuses();
        AggregatedAnalysisWorkspace.WorkspaceChanged += (_, _) =>
        {
            RefreshConfigurationStatuses();
            // Previews are rebuilt only while the aggregated analysis view is showing, so edits
            // made elsewhere do not trigger preview work.
            if (IsAggregatedAnalysisView)
            {
                RefreshAggregatedAnalysisWorkspacePreviews();
            }
        };
    }

    /// <summary>
    /// Order matters: build settings, fingerprint them, read or build the annotated table, register
    /// it as the Cell dataset, refresh the plan, and then record the fingerprint again. Errors end
    /// up only in AggregationStatus.
    /// </summary>
    public async Task PrepareAggregationSourceAsync()
    {
        // Rechecks the can-execute rule because this method is public and can be called without
        // going through the command.
        if (!CanPrepareAggregationSource()) return;
        try
        {
            // Stops any background cell-data load first, so that load does not keep running
            // alongside this full preparation.
            CancelBackgroundCellDataLoad();
            IsBusy = true;
            AggregationStatus = "Preparing full annotated cell data locally...";
            // Settings are built once and used for both the fingerprint and the cache key, so both
            // describe the same snapshot even if the UI changes meanwhile.
            var settings = BuildSettings();
            var fingerprint = BuildAnalysisFingerprint(settings);
            // Feature files plus the metadata file. A blank metadata path adds nothing, so a run
            // without metadata hashes only the feature files.
            IEnumerable<string> fingerprintFiles = settings.Manifest.FeatureFilePaths.Concat(
                string.IsNullOrWhiteSpace(settings.Manifest.MetadataFilePath) ? Array.Empty<string>() : [settings.Manifest.MetadataFilePath]);
            // The version tag keeps this cache's keys apart from the aggregation cache below,
            // which uses a different tag with otherwise similar inputs.
            var cacheKey = _localAnalysisCache.BuildCacheKey(fingerprintFiles, fingerprint, "talbevia.analysis-cache.v2");
            // A null result means a cache miss and is what selects the full preparation path.
            var table = await _localAnalysisCache.TryReadAsync(cacheKey);
            var usedCache = table is not null;
            if (table is null)
            {
                // Progress<T> raises its handler on the synchronization context captured when it
                // is created, so runner messages reach AggregationStatus on the caller's context.
                var progress = new Progress<AnalysisProgressUpdate>(update => AggregationStatus = update.Message);
                // The full run happens only on a miss; its annotated cells are written back so the
                // next preparation with the same files and fingerprint can load them.
                _preparedAnalysisResult = await _analysisRunner.PrepareAsync(settings, progress: progress);
                table = _preparedAnalysisResult.AnnotatedCells;
                await _localAnalysisCache.WriteAsync(cacheKey, table);
            }
            else
            {
                // Cleared on a cache hit so no result from an earlier, possibly different run
                // stays attached to the newly loaded table.
                _preparedAnalysisResult = null;
            }
            _preparedCellTable = table;
            // Stored before RefreshAggregationPlan runs, so code reached from the refresh already
            // sees a fingerprint for this table. The value may be overwritten once the plan is
            // built.
            _preparedAnalysisFingerprint = fingerprint;
            // Any earlier aggregation was built from the previous source, so it is dropped before
            // the new source is registered.
            _aggregationResult = null;
            // The annotated cells are registered at Cell level, with the analysis cache key
            // as their Id. That Id becomes ParentId of later aggregations.
            var cellInference = _dataHierarchyInferenceService.Infer(table, settings, null);
            // Columns come from hierarchy inference run on this same table, so the dataset's
            // column roles match its contents.
            _datasetWorkspace.SetCellDataset(new AnalysisDataset { Id = cacheKey, Name = "Annotated cells", Level = DatasetHierarchyLevel.Cell, Table = table, Columns = cellInference.Columns });
            // Taken before the plan refresh. It is true only if the UI settings still match what
            // this preparation started from.
            var settingsUnchangedDuringPreparation = string.Equals(fingerprint, BuildCurrentAnalysisFingerprint(), StringComparison.Ordinal);
            RefreshAggregationPlan();
            // Recomputed after RefreshAggregationPlan, when the settings did not change during
            // preparation, so the stored fingerprint matches what IsPreparedAggregationSourceCurrent
            // compares against. If the plan refresh changed any state the fingerprint covers,
            // keeping only the earlier value would mark the freshly prepared source as stale and
            // disable Create and Export.
            if (settingsUnchangedDuringPreparation)
            {
                _preparedAnalysisFingerprint = BuildCurrentAnalysisFingerprint();
            }
            // Status text tells the user whether the rows came from the cache or from a fresh run.
            AggregationStatus = usedCache
                ? $"Loaded {table.RowCount:N0} annotated cell rows from the local cache. Review the proposed keys and filters."
                : $"Prepared and locally cached {table.RowCount:N0} annotated cell rows. Review the proposed keys and filters.";
            OnAggregationStateChanged();
        }
        catch (Exception ex)
        {
            // Failures are shown only in the status text; fields assigned before the exception
            // keep the values they had at that point.
            AggregationStatus = "Aggregation preparation failed: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag is always cleared and command
            // availability re-evaluated.
            IsBusy = false;
            RaiseAggregationCommandState();
        }
    }

    /// <summary>
    /// Aggregates the prepared cells with a definition built from the current UI, caches the output
    /// under a key derived from that definition, and makes it the active dataset.
    /// </summary>
    public async Task CreateAggregationAsync()
    {
        // Repeats the command's guard because this public method may be invoked directly.
        if (_preparedCellTable is null || _aggregationPlan is null || !IsPreparedAggregationSourceCurrent)
        {
            AggregationStatus = "The annotated source is missing or stale. Prepare it again before aggregating.";
            return;
        }
        try
        {
            IsBusy = true;
            AggregationStatus = $"Creating {AggregationTargetLevel} aggregation...";
            var definition = BuildAggregationDefinition();
            // Works on a copy carrying the definition built from the current UI. The stored plan
            // stays the prepared one, so the next Create starts again from its default clauses.
            var plan = _aggregationPlan with { Definition = definition };
            var sourceId = _datasetWorkspace.CellDatasetId;
            // Aggregation runs through Task.Run so the calling thread is free while rows are
            // grouped.
            var result = await Task.Run(() => _aggregationService.Aggregate(_preparedCellTable, plan, sourceId));
            var definitionJson = JsonSerializer.Serialize(definition);
            // Key inputs are the feature files, the prepared fingerprint, a newline and the
            // definition JSON. The same source with a different definition gets a different key.
            var cacheKey = _localAnalysisCache.BuildCacheKey(
                BuildSettings().Manifest.FeatureFilePaths,
                _preparedAnalysisFingerprint + "\n" + definitionJson,
                "talbevia.aggregation-cache.v1");
            // The with expressions produce new records carrying the cache key as Id and the cell
            // dataset as ParentId; the rest of the result is kept.
            result = result with { Dataset = result.Dataset with { Id = cacheKey, ParentId = sourceId } };
            _aggregationResult = result;
            // makeActive makes the new aggregation the selected dataset, matching the status
            // text that calls it the active downstream dataset.
            _datasetWorkspace.SetAggregatedDataset(result.Dataset, makeActive: true);
            // Written to the cache after the dataset is set active, so a failed write reports an
            // error even though the aggregation is already registered.
            await _localAnalysisCache.WriteAsync(cacheKey, result.Dataset.Table);
            PublishAggregationResult(result);
            EnsureDefaultAggregatedBarChart(definition);
            RefreshAggregatedAnalysisWorkspacePreviews();
            // onlyIfEmpty is false here, so dose-response defaults are replaced to follow the new
            // aggregation rather than kept from earlier.
            RefreshDoseResponseDefaults(onlyIfEmpty: false);
            AggregationStatus = $"Created {result.Summary.TargetLevel} dataset with {result.Summary.AggregatedRowCount:N0} rows; it is now the active downstream dataset.";
            OnAggregationStateChanged();
        }
        catch (Exception ex)
        {
            AggregationStatus = "Aggregation failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RaiseAggregationCommandState();
        }
    }

    /// <summary>
    /// Exports the prepared annotated cells, rebuilding the prepared summaries first when the cells
    /// were loaded from the cache.
    /// </summary>
    private async Task ExportPreparedCellsAsync()
    {
        if (!IsPreparedAggregationSourceCurrent)
        {
            AggregationStatus = "Prepare the current annotated cell data before exporting it.";
            return;
        }
        try
        {
            IsBusy = true;
            // A cache hit leaves no prepared result, and the runner's export needs one, so
            // preparation is run again here.
            if (_preparedAnalysisResult is null)
            {
                AggregationStatus = "Rebuilding prepared summaries for export...";
                _preparedAnalysisResult = await _analysisRunner.PrepareAsync(BuildSettings());
            }
            AggregationStatus = "Exporting the current annotated cell dataset...";
            var result = await _analysisRunner.ExportPreparedAsync(_preparedAnalysisResult, OutputFolderPath);
            // The returned result replaces the stored one, so a later export starts from the
            // exported state.
            _preparedAnalysisResult = result;
            LastOutputFolder = result.OutputFolder;
            // Only files not already listed are added, so exporting twice into the same folder
            // does not show duplicate entries.
            foreach (var file in result.ExportedFiles.Where(file => !ExportedFiles.Contains(file)))
            {
                ExportedFiles.Add(file);
            }
            // Reports the count from this export, which can be larger than the number of entries
            // newly added to the list.
            AggregationStatus = $"Exported {result.ExportedFiles.Count:N0} cell-level analysis file(s).";
        }
        catch (Exception ex)
        {
            AggregationStatus = "Cell-level export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RaiseAggregationCommandState();
        }
    }
}
