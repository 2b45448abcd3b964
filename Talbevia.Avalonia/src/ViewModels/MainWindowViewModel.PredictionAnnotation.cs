/*
 * Collects the prediction helpers of the main window view model. It builds the feature-selection
 * contract used for ranking and decides when the rank, run, train and dose-response commands may
 * execute. It also derives model output paths and load summaries, fetches the full cell table
 * (from the prepared table, the local analysis cache or a fresh preparation), and keeps the
 * annotation-scope options and explanatory text in step with the loaded sample table. The methods
 * share the fields _lastSampleTable, _lastProfile, _predictionAnnotationScope and
 * _predictionFeatureSelectionResult. A scope change clears the cached selection result, so the
 * next contract is rebuilt from the current UI settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Merges the previous selection result, if any, with current UI state. When a previous result
    /// exists, its ranking method, pruning, pipeline scoring, top count, metadata columns and split
    /// seed are kept. Class selection, normalization, group columns, cell-object holdout and
    /// validation fraction are always overwritten from the current settings.
    /// </summary>
    private PredictionFeatureSelectionResult BuildCurrentPredictionFeatureSelectionContract()
    {
        if (PredictionFeatureGroups.Count == 0)
        {
            // With no groups the feature list below would be empty, so the options are rebuilt
            // first.
            RebuildPredictionFeatureOptions();
        }

        // The fixed SplitSeed of 17 applies only when no previous result exists; otherwise the
        // previous seed carries over.
        var options = _predictionFeatureSelectionResult?.Options ?? new PredictionFeatureSelectionOptions
        {
            RankingMethod = SelectedPredictionRankingMethod?.Method ?? PredictionFeatureRankingMethod.KruskalWallis,
            AutomaticPruning = PredictionAutomaticPruning,
            IncludePipelineScoring = PredictionIncludePipelineScoring,
            TopFeatureCount = PredictionTopFeatureCountValue,
            ValidationFraction = PredictionHoldoutFractionValue,
            MetadataColumns = BuildMetadataValueColumnOptions(),
            SplitSeed = 17
        };
        var outcomeColumn = PredictionClassColumn;
        // Resolved once so the normalization options and the returned GroupColumns use the same
        // list.
        var groupColumns = ResolvePredictionGroupColumnsForCurrentSelection();
        options = options with
        {
            ClassSelection = BuildPredictionClassSelection(),
            Normalization = BuildPredictionNormalizationOptions(groupColumns),
            GroupColumns = groupColumns,
            UseCellObjectHoldout = PredictionUsesEffectiveCellObjectHoldout,
            ValidationFraction = PredictionHoldoutFractionValue
        };
        // Matching is case-insensitive. Names typed here that belong to no group still appear in
        // IncludedFeatureColumns but produce no descriptor. Descriptors not named here get
        // IsIncluded = false.
        var includedColumns = ParsePredictionFeatureColumns(PredictionFeatureColumns);
        var included = new HashSet<string>(includedColumns, StringComparer.OrdinalIgnoreCase);
        var features = PredictionFeatureGroups
            .SelectMany(group => group.Features)
            .Select(feature => feature.Descriptor with
            {
                IsIncluded = included.Contains(feature.ColumnName)
            })
            .ToArray();
        // Only Options, OutcomeColumn, GroupColumns, Features and IncludedFeatureColumns are
        // replaced. Every other member of a previous result is kept as it was.
        return (_predictionFeatureSelectionResult ?? new PredictionFeatureSelectionResult
        {
            OutcomeColumn = outcomeColumn,
            GroupColumns = groupColumns,
            Options = options
        }) with
        {
            Options = options,
            OutcomeColumn = outcomeColumn,
            GroupColumns = groupColumns,
            Features = features,
            IncludedFeatureColumns = includedColumns
        };
    }


    private bool CanRankPredictionFeatures()
    {
        // The last condition groups as (roles > 0 && training classes < 2), so the training-class
        // count is only checked once class roles exist.
        if (IsBusy ||
            _lastProfile is null ||
            _lastSampleTable is null ||
            string.IsNullOrWhiteSpace(PredictionClassColumn) ||
            !HasValidPredictionHoldout ||
            HasInvalidPredictionAnnotationDesign ||
            PredictionClassRoles.Count > 0 && PredictionTrainingClassCount < 2)
        {
            return false;
        }

        // Only linear regression needs a numeric outcome; every other method, including no
        // selection, passes here.
        return SelectedPredictionRankingMethod?.Method != PredictionFeatureRankingMethod.LinearRegression ||
               IsPredictionOutcomeNumeric();
    }

    private bool IsPredictionOutcomeNumeric()
    {
        // A missing table, blank outcome name or absent column all count as non-numeric.
        if (_lastSampleTable is null ||
            string.IsNullOrWhiteSpace(PredictionClassColumn) ||
            !_lastSampleTable.TryGetColumn(PredictionClassColumn, out var outcome))
        {
            return false;
        }
        // Int and Double columns are accepted without scanning values.
        switch (outcome.Kind)
        {
            case TableColumnKind.Int:
            case TableColumnKind.Double:
                return true;
        }

        var numericValues = 0;
        // Blank cells are skipped and not counted. The scan stops after 256 numeric values, and
        // any non-blank value that does not parse before that point returns false. With invariant
        // culture and AllowThousands, "1,234" parses as 1234. A column with only blanks ends with
        // zero numeric values and returns false.
        for (var row = 0; row < outcome.Count && numericValues < 256; row++)
        {
            var value = outcome.GetString(row);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }
            if (!double.TryParse(
                    value,
                    NumberStyles.Float | NumberStyles.AllowThousands,
                    CultureInfo.InvariantCulture,
                    out _))
            {
                return false;
            }

            numericValues++;
        }

        return numericValues > 0;
    }

    /// <summary>
    /// Five families get spaced display names; any other family falls back to its enum name.
    /// </summary>
    private static string FormatPredictionFeatureFamily(PredictionFeatureFamily family) => family switch
    {
        PredictionFeatureFamily.Autocorrelation => "Autocorrelation",
        PredictionFeatureFamily.RunLengthMatrix => "Run Length Matrix",
        PredictionFeatureFamily.ColocalizationPearson => "Colocalization / Pearson",
        PredictionFeatureFamily.CountsDensity => "Counts / Density",
        PredictionFeatureFamily.MetadataIdentifiers => "Metadata / Identifiers",
        _ => family.ToString()
    };

    private static string BuildThresholdCandidateSummary(
        IReadOnlyList<ThresholdColumnCandidate> candidates)
    {
        if (candidates.Count == 0)
        {
            // Returned instead of an empty list so the summary never ends in a dangling label.
            return "No numeric wavelength-specific source columns were found.";
        }

        // Takes the first five candidates in the order given. The score is shown with up to three
        // decimals and the value count with group separators.
        var top = candidates
            .Take(5)
            .Select(candidate =>
                $"{candidate.Wavelength} | {candidate.SourceColumn} | score {candidate.Score:0.###} | n={candidate.ValueCount:N0}");
        return "Top candidates (KW-style score | values): " + string.Join("; ", top);
    }

    /// <summary>
    /// Requires a current aggregation, an active downstream table, a profile, a dose column and at
    /// least one selected response column.
    /// </summary>
    private bool CanRunDoseResponse() =>
        !IsBusy &&
        IsAggregationCurrent &&
        ActiveDownstreamTable is not null &&
        _lastProfile is not null &&
        !string.IsNullOrWhiteSpace(DoseResponseDoseColumn) &&
        GetSelectedDoseResponseColumns().Count > 0;

    /// <summary>
    /// Returns the active table with a dose column whose blank cells are filled from metadata. Each
    /// row falls back to the metadata found for its plate and well, read through the resolved well
    /// and plate columns.
    /// </summary>
    private AnalysisTable BuildDoseResponseEvaluationTable()
    {
        var table = ActiveDownstreamTable;
        if (table is null || _lastProfile is null)
        {
            // An empty table stands in when there is no active table or profile.
            return new AnalysisTable([], []);
        }

        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        var resolved = GetResolvedPreviewFeatureColumns(table, _lastProfile.InferredMapping);
        var dose = new string[table.RowCount];
        for (var row = 0; row < table.RowCount; row++)
        {
            // The boolean result is ignored: a missing column or a blank cell both leave value
            // blank and trigger the metadata fallback.
            table.TryGetString(row, DoseResponseDoseColumn, out var value);
            if (string.IsNullOrWhiteSpace(value))
            {
                var well = resolved.ReadWell(row);
                var plate = resolved.ReadPlate(row);
                var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
                value = TryReadMetadataValue(metadata, DoseResponseDoseColumn);
            }

            // value may still be blank or null here if metadata has no entry; the row keeps that
            // value.
            dose[row] = value;
        }

        // The filled values are turned into a single-column table and only its column is passed to
        // WithColumns.
        var column = AnalysisTable.FromCells([DoseResponseDoseColumn], dose, table.RowCount);
        return table.WithColumns([column.TableColumns[0]]);
    }

    private void ClearDoseResponseResults()
    {
        // Clears the fit list and the selection together so no detail view points at a removed
        // fit.
        ReplaceCollection(DoseResponseFits, []);
        SelectedDoseResponseFit = null;
    }

    /// <summary>
    /// For logistic regression, XGBoost and neural-network options, running needs a loaded model
    /// and metadata rather than a training setup. Any other option, or none, needs a class column,
    /// at least one feature, a valid holdout and design, and an available option; a null option
    /// fails through IsAvailable ?? false.
    /// </summary>
    private bool CanRunPrediction() =>
        SelectedPredictionModelOption?.Family is ClassificationModelFamily.LogisticRegression
            or ClassificationModelFamily.XGBoost
            or ClassificationModelFamily.NeuralNetwork
            ? !IsBusy &&
              !IsPredictionTraining &&
              _lastProfile is not null &&
              HasLoadedPredictionModel &&
              HasLoadedPredictionMetadata
            : !IsBusy &&
              _lastProfile is not null &&
              !string.IsNullOrWhiteSpace(PredictionClassColumn) &&
              ParsePredictionFeatureColumns(PredictionFeatureColumns).Count > 0 &&
              HasValidPredictionHoldout &&
              !HasInvalidPredictionAnnotationDesign &&
              (SelectedPredictionModelOption?.IsAvailable ?? false);

    /// <summary>
    /// Training is offered only for logistic regression and XGBoost; neural networks can be run
    /// from a loaded model but not trained here. Unlike ranking, the training-class check passes
    /// when no class roles are defined.
    /// </summary>
    private bool CanTrainPredictionModel() =>
        !IsBusy &&
        !IsPredictionTraining &&
        _lastProfile is not null &&
        SelectedPredictionModelOption?.Family is
            ClassificationModelFamily.LogisticRegression or
            ClassificationModelFamily.XGBoost &&
        !string.IsNullOrWhiteSpace(PredictionClassColumn) &&
        (PredictionClassRoles.Count == 0 || PredictionTrainingClassCount >= 2) &&
        HasValidPredictionHoldout &&
        !HasInvalidPredictionAnnotationDesign &&
        ParsePredictionFeatureColumns(PredictionFeatureColumns).Count > 0;

    /// <summary>
    /// Creates a new timestamped folder under the chosen folder and returns the model file path
    /// inside it. For dataset "Plate A" and class column "Treatment", the folder is &lt;full
    /// path&gt;/&lt;sanitized name&gt;_&lt;sanitized class&gt;_&lt;yyyyMMdd_HHmmss_fff&gt;. Blank
    /// names fall back to "Talbevia" and "Metadata". Millisecond precision keeps repeated saves
    /// apart.
    /// </summary>
    private string BuildPredictionModelPath(string selectedFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(selectedFolder);

        var baseName = SanitizeFileName(FirstNonBlank(DatasetName, "Talbevia"));
        var classFileStem = SanitizeFileName(FirstNonBlank(PredictionClassColumn, "Metadata"));
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        var folder = Path.Combine(
            Path.GetFullPath(selectedFolder),
            $"{baseName}_{classFileStem}_{timestamp}");
        // The folder is created here, so callers can write the model and its metadata without
        // checking the folder.
        Directory.CreateDirectory(folder);

        // XGBoost models get a .json file; every other family gets a .onnx file name with the
        // logistic_regression suffix.
        return Path.Combine(
            folder,
            SelectedPredictionModelOption?.Family == ClassificationModelFamily.XGBoost
                ? $"{classFileStem}_xgboost.json"
                : $"{classFileStem}_logistic_regression.onnx");
    }

    /// <summary>
    /// Both overloads build the same one-line status text; the XGBoost version below adds tree
    /// count and maximum depth.
    /// </summary>
    private static string BuildLoadedModelSummary(
        LogisticRegressionModelMetadata metadata,
        string modelPath,
        string metadataPath,
        string action)
    {
        var groups = metadata.GroupColumns.Count == 0
            ? "no recorded grouping"
            : string.Join(" + ", metadata.GroupColumns);
        return string.Concat(
            $"{action}: model {Path.GetFileName(modelPath)} + metadata {Path.GetFileName(metadataPath)} | ",
            $"{metadata.ClassLabels.Count:N0} classes | {metadata.FeatureColumns.Count:N0} ordered features | ",
            $"validation grouped by {groups}. Model folder: {Path.GetDirectoryName(modelPath)}");
    }

    private static string BuildLoadedModelSummary(
        XGBoostModelMetadata metadata,
        string modelPath,
        string metadataPath,
        string action)
    {
        var groups = metadata.GroupColumns.Count == 0
            ? "no recorded grouping"
            : string.Join(" + ", metadata.GroupColumns);
        return string.Concat(
            $"{action}: model {Path.GetFileName(modelPath)} + metadata {Path.GetFileName(metadataPath)} | ",
            $"{metadata.ClassLabels.Count:N0} classes | {metadata.FeatureColumns.Count:N0} ordered features | ",
            $"validation grouped by {groups} | {metadata.NumberOfTrees:N0} trees, depth {metadata.MaximumDepth:N0}. ",
            $"Model folder: {Path.GetDirectoryName(modelPath)}");
    }

    /// <summary>
    /// A .json or .ubj extension means XGBoost whatever option is selected. Other files count as
    /// neural networks only when that option is selected, and as logistic regression otherwise.
    /// </summary>
    private ClassificationModelFamily GetPredictionModelFamily(string modelPath)
    {
        var extension = Path.GetExtension(modelPath);
        if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".ubj", StringComparison.OrdinalIgnoreCase))
        {
            return ClassificationModelFamily.XGBoost;
        }

        return SelectedPredictionModelOption?.Family == ClassificationModelFamily.NeuralNetwork
            ? ClassificationModelFamily.NeuralNetwork
            : ClassificationModelFamily.LogisticRegression;
    }

    /// <summary>
    /// Reads the family recorded in ONNX metadata. It keeps letters and digits and lowercases them,
    /// so "Neural-Network" becomes "neuralnetwork" and "MLP" becomes "mlp". "neuralnetwork" may
    /// appear anywhere, while "ann" and "mlp" must be the whole value; anything else is treated as
    /// logistic regression.
    /// </summary>
    private static ClassificationModelFamily GetOnnxModelFamily(
        LogisticRegressionModelMetadata metadata)
    {
        var normalized = new string(
            metadata.ModelFamily
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        return normalized.Contains("neuralnetwork", StringComparison.Ordinal) ||
               normalized is "ann" or "mlp"
            ? ClassificationModelFamily.NeuralNetwork
            : ClassificationModelFamily.LogisticRegression;
    }

    private static string GetPredictionModelDisplayName(ClassificationModelFamily family) => family switch
    {
        ClassificationModelFamily.XGBoost => "XGBoost JSON model",
        ClassificationModelFamily.NeuralNetwork => "neural network ONNX model",
        _ => "Logistic Regression ONNX model"
    };

    /// <summary>
    /// Under one hour the result is minutes and seconds (75 seconds gives "01:15"); otherwise hours
    /// are added in front.
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) =>
        elapsed.TotalHours < 1d
            ? elapsed.ToString("mm\\:ss", CultureInfo.InvariantCulture)
            : elapsed.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Splits on commas, semicolons and line breaks and trims each entry. Duplicates are removed
    /// case-insensitively, keeping the first spelling, so "A, b;a\nC" gives [A, b, C]. Blank text
    /// yields an empty list.
    /// </summary>
    private static IReadOnlyList<string> ParsePredictionFeatureColumns(string text)
    {
        return text
            .Split(
                new[] { ',', ';', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns the full cell table in three steps: the prepared table if its source is current,
    /// then the local cache, then a fresh preparation that is written back to the cache.
    /// </summary>
    private async Task<AnalysisTable> LoadFullCellTableForPredictionAsync()
    {
        if (IsPreparedAggregationSourceCurrent && _preparedCellTable is not null)
        {
            return _preparedCellTable;
        }

        var settings = BuildSettings();
        var fingerprint = BuildAnalysisFingerprint(settings);
        // The metadata file joins the cache key only when one is set, so changing it gives a
        // different key.
        var sourcePaths = settings.Manifest.FeatureFilePaths
            .Concat(
                string.IsNullOrWhiteSpace(settings.Manifest.MetadataFilePath)
                    ? []
                    : [settings.Manifest.MetadataFilePath]);
        var cacheKey = _localAnalysisCache.BuildCacheKey(
            sourcePaths,
            fingerprint,
            "talbevia.analysis-cache.v2");
        // ConfigureAwait(true) resumes on the captured context, so the code after each await runs
        // where view-model properties can be set.
        var cachedTable = await _localAnalysisCache.TryReadAsync(cacheKey).ConfigureAwait(true);
        if (cachedTable is not null)
        {
            return cachedTable;
        }

        // Preparation progress messages are shown through PredictionSummary while the table is
        // built.
        var preparationProgress = new Progress<AnalysisProgressUpdate>(update =>
        {
            PredictionSummary = update.Message;
        });
        // A default token is passed, so this preparation cannot be cancelled from here.
        var preparation = await _analysisRunner
            .PrepareAsync(settings, cancellationToken: default, progress: preparationProgress)
            .ConfigureAwait(true);
        var table = preparation.AnnotatedCells;
        await _localAnalysisCache.WriteAsync(cacheKey, table).ConfigureAwait(true);
        return table;
    }

    /// <summary>
    /// Rebuilds the outcome-column options and the annotation-scope options from the current sample
    /// table. It then re-checks the stored scope against the new scope list.
    /// </summary>
    private void RefreshPredictionAnnotationOptions()
    {
        var table = _lastSampleTable;
        var metadataColumns = MetadataClassLayoutColumnOptions
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .ToArray();
        var additions = new List<string>();
        // ImageCheck is offered as an outcome only when the table has a usable value in it or in
        // any scoped ImageCheck column.
        if (table is not null && HasUsableAnnotationLabels(table))
        {
            additions.Add(ImageCheckColumnName);
        }

        additions.AddRange(metadataColumns);
        // The current outcome stays in the list even if no longer found elsewhere, so the
        // selection is not lost.
        if (!string.IsNullOrWhiteSpace(PredictionClassColumn))
        {
            additions.Add(PredictionClassColumn);
        }

        // Duplicates are removed case-insensitively, ImageCheck is placed first and the rest are
        // sorted alphabetically.
        ReplaceCollection(
            PredictionClassColumnOptions,
            additions
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(column =>
                    string.Equals(column, ImageCheckColumnName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(column => column, StringComparer.OrdinalIgnoreCase));
        // The effective option is always offered and always first.
        List<string> availableScopes =
        [
            EffectivePredictionAnnotationOption
        ];
        if (table is not null && HasUsableAnnotationLabels(table))
        {
            var scopeValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scope names come from the scope column's values, ignoring blanks and missing
            // markers.
            if (table.TryGetColumnIndex(ImageCheckScopeColumnName, out var scopeColumn))
            {
                for (var row = 0; row < table.RowCount; row++)
                {
                    var scope = table.GetString(row, scopeColumn)?.Trim();
                    if (!string.IsNullOrWhiteSpace(scope) && !IsMissingAnnotationValue(scope))
                    {
                        scopeValues.Add(scope);
                    }
                }
            }

            // Scopes are added in the order of PredictionAnnotationScopes. A scope qualifies if
            // its own ImageCheck_ column has values or if its name appears in the scope column.
            foreach (var scope in PredictionAnnotationScopes)
            {
                if (HasUsableColumnValues(table, GetScopedImageCheckColumnName(scope)))
                {
                    scopeValues.Add(scope);
                }

                if (scopeValues.Contains(scope))
                {
                    availableScopes.Add(scope);
                }
            }
        }

        ReplaceCollection(PredictionAnnotationScopeOptions, availableScopes);
        // Must run after the options are replaced, since normalization looks up the new list.
        var normalizedScope = NormalizePredictionAnnotationScope(_predictionAnnotationScope);
        // If the stored scope is no longer offered, it falls back to the effective option. The
        // cached selection result is dropped because its class selection depends on the scope, and
        // the class roles are rebuilt.
        if (!string.Equals(_predictionAnnotationScope, normalizedScope, StringComparison.Ordinal))
        {
            _predictionAnnotationScope = normalizedScope;
            OnPropertyChanged(nameof(PredictionAnnotationScope));
            _predictionFeatureSelectionResult = null;
            RefreshPredictionClassRoles();
        }
        OnPropertyChanged(nameof(HasPredictionAnnotationScopes));
        OnPropertyChanged(nameof(PredictionAnnotationScopeSummary));
        OnPropertyChanged(nameof(PredictionHoldoutSummary));
        OnPropertyChanged(nameof(PredictionUsesEffectiveCellObjectHoldout));
        OnPropertyChanged(nameof(CanExportTrainingBundle));
        RunPredictionCommand.RaiseCanExecuteChanged();
        RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A blank value or the effective option gives the effective option. Otherwise the option
    /// list's own spelling is returned for a trimmed, case-insensitive match, and an unmatched
    /// scope falls back to the effective option.
    /// </summary>
    private string NormalizePredictionAnnotationScope(string? scope)
    {
        if (string.IsNullOrWhiteSpace(scope) ||
            string.Equals(scope, EffectivePredictionAnnotationOption, StringComparison.OrdinalIgnoreCase))
        {
            return EffectivePredictionAnnotationOption;
        }

        return PredictionAnnotationScopeOptions.FirstOrDefault(
                   option => string.Equals(option, scope.Trim(), StringComparison.OrdinalIgnoreCase)) ??
               EffectivePredictionAnnotationOption;
    }

    /// <summary>
    /// Raises the same notifications as the end of RefreshPredictionAnnotationOptions, plus the
    /// train and save-recipe flags.
    /// </summary>
    private void NotifyPredictionAnnotationScopeStateChanged()
    {
        OnPropertyChanged(nameof(HasPredictionAnnotationScopes));
        OnPropertyChanged(nameof(PredictionAnnotationScopeSummary));
        OnPropertyChanged(nameof(PredictionHoldoutSummary));
        OnPropertyChanged(nameof(PredictionUsesEffectiveCellObjectHoldout));
        OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
        OnPropertyChanged(nameof(CanExportTrainingBundle));
        OnPropertyChanged(nameof(CanSavePredictionRecipe));
        RunPredictionCommand.RaiseCanExecuteChanged();
        RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Counts distinct non-blank plate IDs case-insensitively; with no profile the count is 0, so
    /// this is false.
    /// </summary>
    private bool HasMultiplePredictionPlates =>
        (_lastProfile?.PlateIds
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() ?? 0) > 1;

    /// <summary>
    /// Invalid only when the outcome is ImageCheck, the holdout groups by plate alone and just one
    /// plate is loaded, so validation cannot hold out any whole plate.
    /// </summary>
    private bool HasInvalidPredictionAnnotationDesign =>
        string.Equals(PredictionClassColumn, ImageCheckColumnName, StringComparison.OrdinalIgnoreCase) &&
        IsPlateOnlyHoldout(ResolvePredictionGroupColumnsForCurrentSelection()) &&
        !HasMultiplePredictionPlates;

    /// <summary>
    /// Null unless the outcome is ImageCheck and a specific scope other than the effective option
    /// is chosen.
    /// </summary>
    private string? EffectivePredictionAnnotationScope =>
        !string.Equals(PredictionClassColumn, ImageCheckColumnName, StringComparison.OrdinalIgnoreCase)
            ? null
            : !string.Equals(
                PredictionAnnotationScope,
                EffectivePredictionAnnotationOption,
                StringComparison.OrdinalIgnoreCase)
                ? PredictionAnnotationScope
                : null;

    public string PredictionAnnotationScopeSummary
    {
        get
        {
            // Checked first, so the invalid-design message takes precedence over every scope
            // description.
            if (HasInvalidPredictionAnnotationDesign)
            {
                return "This annotation choice requires whole-plate validation, but only one plate is loaded. Load multiple plates or choose a more specific annotation outcome.";
            }

            var scope = EffectivePredictionAnnotationScope;
            if (string.Equals(scope, "Raft", StringComparison.OrdinalIgnoreCase))
            {
                return "Raft labels come directly from ImageCheck_Raft and validation holds out whole physical rafts.";
            }

            if (string.Equals(scope, "FOV", StringComparison.OrdinalIgnoreCase))
            {
                return "FOV labels come directly from ImageCheck_FOV and validation holds out whole fields of view.";
            }

            if (string.Equals(scope, "Cell", StringComparison.OrdinalIgnoreCase))
            {
                return "Cell labels come directly from ImageCheck_Cell.";
            }

            if (string.Equals(scope, "Well", StringComparison.OrdinalIgnoreCase))
            {
                return "Well labels come directly from ImageCheck_Well and validation holds out whole wells.";
            }

            if (string.Equals(scope, "Row", StringComparison.OrdinalIgnoreCase))
            {
                return BuildLayoutAnnotationScopeSummary(
                    "Row",
                    "ImageCheck_Row",
                    "Plate + Row");
            }

            if (string.Equals(scope, "Column", StringComparison.OrdinalIgnoreCase))
            {
                return BuildLayoutAnnotationScopeSummary(
                    "Column",
                    "ImageCheck_Column",
                    "Plate + Column");
            }

            if (string.Equals(scope, "Plate", StringComparison.OrdinalIgnoreCase))
            {
                return "Plate labels come directly from ImageCheck_Plate and validation holds out whole plates.";
            }

            // Reached when no specific scope applies, including outcomes other than ImageCheck.
            return "Uses ImageCheck exactly as exported: Cell > Raft > FOV > Well > Row > Column > Plate. Dedicated scope columns remain available as exact-scope outcomes.";
        }
    }

    /// <summary>
    /// Adds a warning when between one and three independent layout groups exist. With zero groups,
    /// such as when there is no table or no parseable well, there is no warning. Two groups give
    /// "Warning: only 2 independent Plate + Row group(s) were found…".
    /// </summary>
    private string BuildLayoutAnnotationScopeSummary(
        string scope,
        string sourceColumn,
        string groups)
    {
        var independentGroups = CountIndependentLayoutAnnotationGroups(scope);
        var summary =
            $"{scope} labels come directly from {sourceColumn} and validation holds out whole " +
            $"{scope.ToLowerInvariant()} groups ({groups}).";
        return independentGroups > 0 && independentGroups < 4
            ? summary +
              $" Warning: only {independentGroups:N0} independent {groups} group(s) were found; at least 4 are recommended for a useful validation split."
            : summary;
    }

    /// <summary>
    /// Counts distinct plate-plus-row or plate-plus-column pairs in the annotated training table.
    /// Any scope other than "Row" counts by column.
    /// </summary>
    private int CountIndependentLayoutAnnotationGroups(string scope)
    {
        if (_lastSampleTable is null || _lastProfile is null)
        {
            return 0;
        }

        var annotatedTable = BuildPredictionTrainingTable(
            _lastSampleTable,
            ImageCheckColumnName);
        var resolved = GetResolvedPreviewFeatureColumns(
            annotatedTable,
            _lastProfile.InferredMapping);
        var groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var row = 0; row < annotatedTable.RowCount; row++)
        {
            // Rows whose well cannot be parsed are left out of the count.
            if (!WellLabelNormalizer.TryParseWell(
                    resolved.ReadWell(row),
                    out var address))
            {
                continue;
            }

            var plate = resolved.ReadPlate(row);
            var layoutId = string.Equals(scope, "Row", StringComparison.OrdinalIgnoreCase)
                ? address.Row
                : address.Column.ToString(CultureInfo.InvariantCulture);
            // The unit-separator character keeps the key parts apart, so plate "P1" with id "12"
            // and plate "P11" with id "2" stay distinct.
            groups.Add(plate + "\u001F" + layoutId);
        }

        return groups.Count;
    }

    /// <summary>
    /// True if the plain ImageCheck column or any scoped ImageCheck_ column has at least one
    /// non-missing value.
    /// </summary>
    private static bool HasUsableAnnotationLabels(AnalysisTable table)
    {
        if (HasUsableColumnValues(table, ImageCheckColumnName))
        {
            return true;
        }

        return PredictionAnnotationScopes.Any(
            scope => HasUsableColumnValues(table, GetScopedImageCheckColumnName(scope)));
    }

    /// <summary>
    /// Returns on the first non-missing value; a missing column or an all-missing column gives
    /// false.
    /// </summary>
    private static bool HasUsableColumnValues(
        AnalysisTable table,
        string columnName)
    {
        if (!table.TryGetColumnIndex(columnName, out var columnIndex))
        {
            return false;
        }

        for (var row = 0; row < table.RowCount; row++)
        {
            if (!IsMissingAnnotationValue(table.GetString(row, columnIndex)))
            {
                return true;
            }
        }

        return false;
    }

    private static string GetScopedImageCheckColumnName(string scope) =>
        "ImageCheck_" + scope;

    /// <summary>
    /// Missing means blank, or equal after trimming to AnnotationMissingValue using a
    /// case-sensitive comparison.
    /// </summary>
    private static bool IsMissingAnnotationValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ||
        string.Equals(value.Trim(), AnnotationMissingValue, StringComparison.Ordinal);
}
