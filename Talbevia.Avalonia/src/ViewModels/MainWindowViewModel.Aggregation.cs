/*
 * Handles the aggregation stage: a finished analysis run is taken as the cell-level source, a
 * proposed aggregation plan is built from it, the user's column choices and filters are turned
 * back into a definition, and results are published, previewed, charted and exported. The fields
 * _preparedCellTable, _aggregationPlan, _restoredAggregationDefinition, _aggregationResult and
 * _preparedAnalysisFingerprint carry state between these steps. A SHA-256 fingerprint of the
 * settings, with presentation and session fields blanked, ties the prepared cells to the settings
 * that produced them. After each state change the aggregation commands re-raise CanExecuteChanged
 * so their availability follows IsBusy and the current state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Avalonia.Services;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Exports only a current result, as a CSV named after the dataset level in lower case under
    /// the normalized output root; for example, DatasetHierarchyLevel.Cell gives
    /// talbevia_aggregated_cell.csv.
    /// </summary>
    private async Task ExportAggregatedDataAsync()
    {
        if (!IsAggregationCurrent || _aggregationResult is null)
        {
            AggregationStatus = "Create a current aggregation before exporting it.";
            return;
        }
        try
        {
            IsBusy = true;
            var root = TalbeviaOutputPath.NormalizeOutputRoot(OutputFolderPath);
            var outputPath = Path.Combine(root, $"talbevia_aggregated_{_aggregationResult.Dataset.Level.ToString().ToLowerInvariant()}.csv");
            await _analysisTableCsvExporter.ExportAsync(_aggregationResult.Dataset.Table, outputPath).ConfigureAwait(true);
            // The file name depends only on the level, so exporting the same level again
            // overwrites that file; the check keeps ExportedFiles free of duplicates.
            if (!ExportedFiles.Contains(outputPath)) ExportedFiles.Add(outputPath);
            AggregationStatus = $"Exported {_aggregationResult.Dataset.Table.RowCount:N0} aggregated row(s) to {outputPath}.";
        }
        catch (Exception ex)
        {
            // A failure is reported in the status text and not rethrown, and the finally block
            // still clears IsBusy and refreshes command state.
            AggregationStatus = "Aggregated export failed: " + ex.Message;
        }
        finally { IsBusy = false; RaiseAggregationCommandState(); }
    }
    /// <summary>
    /// The fingerprint and cache key come from the settings the run was started with, not from the
    /// current ones. The key combines the feature file paths, the metadata file when one is set,
    /// the fingerprint and a fixed cache version tag.
    /// </summary>
    private async Task AdoptCompletedAnalysisForAggregationAsync(AnalysisRunResult result, AnalysisSettings requestedSettings)
    {
        var fingerprint = BuildAnalysisFingerprint(requestedSettings);
        var sourcePaths = requestedSettings.Manifest.FeatureFilePaths
            .Concat(string.IsNullOrWhiteSpace(requestedSettings.Manifest.MetadataFilePath) ? [] : [requestedSettings.Manifest.MetadataFilePath]);
        var cacheKey = _localAnalysisCache.BuildCacheKey(
            sourcePaths,
            fingerprint,
            "talbevia.analysis-cache.v2");
        _preparedAnalysisResult = result;
        _preparedCellTable = result.AnnotatedCells;
        _preparedAnalysisFingerprint = fingerprint;
        // Any earlier aggregation result is dropped so a result built from older cells cannot stay
        // in use.
        _aggregationResult = null;
        _datasetWorkspace.SetCellDataset(new AnalysisDataset
        {
            Id = cacheKey,
            Name = "Annotated cells",
            Level = DatasetHierarchyLevel.Cell,
            Table = result.AnnotatedCells,
            Columns = _dataHierarchyInferenceService
                .Infer(result.AnnotatedCells, requestedSettings)
                .Columns
        });
        // ConfigureAwait(true) resumes on the captured context, which matters because the
        // following steps update bound properties and collections.
        await _localAnalysisCache.WriteAsync(cacheKey, result.AnnotatedCells).ConfigureAwait(true);
        // This is compared before the plan refresh, against the settings as they are now. If the
        // user changed settings while the run was executing, the stored fingerprint stays that of
        // the run's settings and so does not match the current settings.
        var settingsUnchangedDuringRun = string.Equals(fingerprint, BuildCurrentAnalysisFingerprint(), StringComparison.Ordinal);
        RefreshAggregationPlan();
        // When the settings did not change during the run, the fingerprint is rebuilt from the
        // current settings after the plan refresh, as PrepareAggregationSourceAsync does.
        if (settingsUnchangedDuringRun)
        {
            _preparedAnalysisFingerprint = BuildCurrentAnalysisFingerprint();
        }
        OnAggregationStateChanged();
    }

    /// <summary>
    /// Does nothing until cells are prepared. A restored definition from loaded settings replaces
    /// the proposed one only when its target level matches and every grouping column exists in the
    /// cell table. The choice, filter and population collections are then rebuilt from the plan.
    /// </summary>
    private void RefreshAggregationPlan()
    {
        if (_preparedCellTable is null) return;
        var settings = BuildSettings();
        var plan = _aggregationService.CreatePlan(
            _preparedCellTable,
            AggregationTargetLevel,
            settings,
            BuildMetadataValueColumnOptions());
        var restored = _restoredAggregationDefinition;
        if (restored is not null
            && restored.TargetLevel == AggregationTargetLevel
            && restored.GroupingColumns.All(column =>
                _preparedCellTable.TryGetColumnIndex(column, out _)))
        {
            plan = plan with { Definition = restored };
            // Clearing the restored definition after use means any later refresh uses the
            // service's fresh proposal instead of applying the loaded one again.
            _restoredAggregationDefinition = null;
        }
        _aggregationPlan = plan;
        // Only identity and metadata columns can be grouping keys or retained metadata.
        ReplaceCollection(AggregationColumnChoices, plan.SourceColumns
            .Where(descriptor => descriptor.Role is DataColumnRole.Identity or DataColumnRole.Metadata)
            .Select(descriptor => new AggregationColumnChoiceViewModel(
                descriptor,
                plan.Definition.GroupingColumns.Contains(descriptor.Name, StringComparer.OrdinalIgnoreCase),
                plan.Definition.RetainedMetadataColumns.Contains(descriptor.Name, StringComparer.OrdinalIgnoreCase),
                RaiseAggregationCommandState)));
        // Unlike the grouping choices, the filter column list offers every cell column, sorted
        // without regard to case.
        ReplaceCollection(AggregationFilterColumnOptions,
            _preparedCellTable.Columns.OrderBy(column => column, StringComparer.OrdinalIgnoreCase));
        BuildAggregationPopulationFilterOptions(plan);
        // Each refresh turns the default row selection back on and sets the backing fields
        // directly, raising the change notifications by hand.
        _useDefaultAggregationSelection = true;
        OnPropertyChanged(nameof(UseDefaultAggregationSelection));
        // The debris checkbox starts checked when the proposed row selection has any clause whose
        // values mention debris.
        _excludeDebris = plan.Definition.RowSelection.Clauses.Any(IsDebrisClause);
        OnPropertyChanged(nameof(ExcludeDebris));
        // With no warnings the status gives the proposed counts; otherwise it shows the warnings
        // joined by spaces.
        AggregationStatus = plan.Warnings.Count == 0
            ? $"Proposed {plan.Definition.GroupingColumns.Count:N0} grouping key(s), {plan.Definition.RetainedMetadataColumns.Count:N0} metadata column(s), and {plan.Definition.Measures.Count:N0} aggregate feature(s)."
            : string.Join(" ", plan.Warnings);
        RaiseAggregationCommandState();
    }

    /// <summary>
    /// Throws when no plan exists. Clauses are added in order: the plan's default clauses (debris
    /// clauses dropped unless ExcludeDebris is set), then the selected population clause, then the
    /// free-text filter. All clauses must hold, because the combination is always All.
    /// </summary>
    private AggregationDefinition BuildAggregationDefinition()
    {
        if (_aggregationPlan is null) throw new InvalidOperationException("No aggregation plan is available.");
        var clauses = new List<AggregationFilterClause>();
        if (UseDefaultAggregationSelection)
        {
            clauses.AddRange(_aggregationPlan.Definition.RowSelection.Clauses
                .Where(clause => ExcludeDebris || !IsDebrisClause(clause)));
        }
        if (SelectedAggregationPopulationFilter?.Clause is { } populationClause) clauses.Add(populationClause);
        if (!string.IsNullOrWhiteSpace(AdditionalAggregationFilterColumn))
        {
            // For the input "A; b\n a;", the text is split on ';' and newline, trimmed and
            // stripped of empty entries to give A, b, a, and the case-insensitive Distinct reduces
            // this to A, b. A named column with blank values still adds a clause with an empty
            // value list.
            var additionalValues = AdditionalAggregationFilterValues
                .Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            clauses.Add(new AggregationFilterClause
            {
                Column = AdditionalAggregationFilterColumn.Trim(),
                Operator = AdditionalAggregationFilterOperator,
                Values = additionalValues
            });
        }
        return _aggregationPlan.Definition with
        {
            TargetLevel = AggregationTargetLevel,
            GroupingColumns = AggregationColumnChoices.Where(choice => choice.IsGroupingKey).Select(choice => choice.Name).ToArray(),
            RetainedMetadataColumns = AggregationColumnChoices.Where(choice => choice.IsRetainedMetadata && !choice.IsGroupingKey).Select(choice => choice.Name).ToArray(),
            RowSelection = new AggregationRowSelection
            {
                Combination = AggregationFilterCombination.All,
                Clauses = clauses
            }
        };
    }
    /// <summary>
    /// The first option, with a null clause, adds no extra filter. Each binary indicator column
    /// adds an IsTrue option, and each population category column adds one In option per distinct
    /// value. The selection is reset to the first option on every rebuild.
    /// </summary>
    private void BuildAggregationPopulationFilterOptions(AggregationPlan plan)
    {
        var options = new List<AggregationPopulationFilterOptionViewModel>
        {
            new("All default valid cells", null)
        };
        if (_preparedCellTable is not null)
        {
            foreach (var descriptor in plan.SourceColumns.Where(descriptor =>
                         descriptor.Role == DataColumnRole.BinaryIndicator))
            {
                options.Add(new AggregationPopulationFilterOptionViewModel(
                    $"Only {descriptor.Name} = true",
                    new AggregationFilterClause
                    {
                        Column = descriptor.Name,
                        Operator = AggregationFilterOperator.IsTrue
                    }));
            }

            foreach (var descriptor in plan.SourceColumns.Where(descriptor =>
                         descriptor.Role == DataColumnRole.PopulationCategory))
            {
                // Values equal to Debris, compared without regard to case, are skipped. Because
                // the values arrive sorted, Take(32) keeps the first 32 in alphabetical order.
                foreach (var value in ReadDistinctValues(_preparedCellTable, descriptor.Name)
                             .Where(value => !string.Equals(
                                 value,
                                 "Debris",
                                 StringComparison.OrdinalIgnoreCase))
                             .Take(32))
                {
                    options.Add(new AggregationPopulationFilterOptionViewModel(
                        $"Only {descriptor.Name} = {value}",
                        new AggregationFilterClause
                        {
                            Column = descriptor.Name,
                            Operator = AggregationFilterOperator.In,
                            Values = [value]
                        }));
                }
            }
        }
        ReplaceCollection(AggregationPopulationFilterOptions, options);
        SelectedAggregationPopulationFilter = options[0];
    }

    /// <summary>
    /// Builds the summary line, a header of column names and up to ten preview rows. Each value is
    /// formatted by its column's display semantic, then any value longer than 32 characters is cut
    /// to 31 characters plus an ellipsis, giving 32 in all.
    /// </summary>
    private void PublishAggregationResult(AggregationResult result)
    {
        var summary = result.Summary;
        AggregationSummary = $"Level: {summary.TargetLevel} | rows/units: {summary.AggregatedRowCount:N0} | selected cells: {summary.SelectedRowCount:N0} of {summary.SourceRowCount:N0} | average cells/unit: {summary.AverageSourceRowsPerAggregatedRow:N1} | features: {summary.FeatureCount:N0} | metadata: {summary.MetadataColumnCount:N0}";
        AggregationPreviewColumns = string.Join(" | ", result.Dataset.Table.Columns);
        var descriptorByName = result.Dataset.Columns.ToDictionary(descriptor => descriptor.Name, StringComparer.OrdinalIgnoreCase);
        var previewRows = new List<AggregationPreviewRowViewModel>(Math.Min(10, result.Dataset.Table.RowCount));
        for (var row = 0; row < Math.Min(10, result.Dataset.Table.RowCount); row++)
        {
            var displayValues = result.Dataset.Table.Columns
                .Select(column => result.Dataset.Table.TryGetString(row, column, out var value) ? value ?? string.Empty : string.Empty)
                .Select((value, index) => FormatAggregationPreviewValue(value, descriptorByName.GetValueOrDefault(result.Dataset.Table.Columns[index])?.DisplaySemantic ?? DataColumnDisplaySemantic.Text))
                .Select(value => value.Length <= 32 ? value : value[..31] + "…");
            previewRows.Add(new AggregationPreviewRowViewModel(row + 1, string.Join(" | ", displayValues)));
        }
        ReplaceCollection(AggregationPreviewRows, previewRows);
        ReplaceCollection(AggregationDiagnostics, result.Diagnostics.Select(diagnostic => new AggregationDiagnosticViewModel(diagnostic)));
        AggregatedAnalysisWorkspace.SetAvailableColumns(result.Dataset.Table.Columns);
    }

    /// <summary>
    /// The category is the first of these columns that exists in the table: the main metadata
    /// column, the first retained metadata column, then the last grouping column. The measure is
    /// the first percentage measure fed by a user population gate's output column. Failing that, it
    /// is a percentage measure whose match value contains Healthy or Keep, or whose source is
    /// IncludeInAnalysis, then any percentage measure, then any measure present in the table. No
    /// plot is added if either the category or the measure is missing.
    /// </summary>
    private void EnsureDefaultAggregatedBarChart(AggregationDefinition definition)
    {
        // The default chart is added only to an empty workspace, so user plots are never replaced.
        if (_aggregationResult is null || AggregatedAnalysisWorkspace.Blocks.Count > 0) return;
        var table = _aggregationResult.Dataset.Table;
        var mainMetadata = BuildSettings().Metadata.MainMetadataColumn;
        var category = FirstExistingColumn(
            table,
            mainMetadata,
            definition.RetainedMetadataColumns.FirstOrDefault(),
            definition.GroupingColumns.LastOrDefault());
        var userPopulationSources = BuildSettings().PopulationGates
            .Select(gate => gate.GetOutputColumn())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var percentageMeasures = definition.Measures
            .Where(measure => measure.DisplaySemantic == DataColumnDisplaySemantic.Percentage
                              && table.TryGetColumnIndex(measure.OutputColumn, out _))
            .ToArray();
        var selected = percentageMeasures.FirstOrDefault(measure => userPopulationSources.Contains(measure.SourceColumn))?.OutputColumn
                       ?? percentageMeasures.FirstOrDefault(measure =>
                               measure.MatchValue?.Contains("Healthy", StringComparison.OrdinalIgnoreCase) == true
                               || measure.MatchValue?.Contains("Keep", StringComparison.OrdinalIgnoreCase) == true
                               || measure.SourceColumn.Equals("IncludeInAnalysis", StringComparison.OrdinalIgnoreCase))?.OutputColumn
                       ?? percentageMeasures.FirstOrDefault()?.OutputColumn
                       ?? definition.Measures.FirstOrDefault(measure =>
                               table.TryGetColumnIndex(measure.OutputColumn, out _))?.OutputColumn;
        if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(selected)) return;
        var block = AggregatedAnalysisWorkspace.AddPlot(PlotType.Bar);
        block.Plot.Title = $"{selected} by {category}";
        block.Plot.XColumn = category;
        block.Plot.YColumn = selected;
    }

    /// <summary>
    /// Previews are computed only while the aggregation is current. Otherwise each plot block gets
    /// a null preview, which clears it. Non-plot blocks are left alone.
    /// </summary>
    private void RefreshAggregatedAnalysisWorkspacePreviews()
    {
        var table = IsAggregationCurrent ? _aggregationResult?.Dataset.Table : null;
        foreach (var block in AggregatedAnalysisWorkspace.Blocks
                     .Where(block => block.IsPlot && block.Plot is not null))
        {
            block.SetPreview(table is null
                ? null
                : _aggregatedAnalysisPreviewService.Create(
                    table,
                    block.Plot!.ToModel(),
                    block.Statistics?.ToModel(),
                    block.GetPageRequest(),
                    _aggregationResult!.Dataset.Columns));
        }
    }

    /// <summary>
    /// Without a profile this returns an empty string, which never equals a real fingerprint
    /// because the hex digest is always 64 characters.
    /// </summary>
    private string BuildCurrentAnalysisFingerprint()
    {
        return _lastProfile is null ? string.Empty : BuildAnalysisFingerprint(BuildSettings());
    }

    private static string BuildAnalysisFingerprint(AnalysisSettings settings)
    {
        // Presentation/session metadata must not invalidate the reusable hierarchy cache.
        return HashFingerprintPayload(BuildAnalysisFingerprintPayload(settings));
    }

    /// <summary>
    /// Blanks the output root, creation time, plot configurations, both workspaces, the aggregation
    /// definition and the export timestamp before serializing. Changing only these fields leaves
    /// the fingerprint unchanged, while any other serialized setting changes it.
    /// </summary>
    private static string BuildAnalysisFingerprintPayload(AnalysisSettings settings)
    {
        var payloadSettings = settings with
        {
            Manifest = settings.Manifest with
            {
                OutputRoot = string.Empty,
                CreatedAt = default
            },
            PlotConfigurations = [],
            AnalysisWorkspace = new AnalysisWorkspaceDefinition(),
            Aggregation = null,
            AggregatedAnalysisWorkspace = new AnalysisWorkspaceDefinition(),
            ExportTimestamp = default
        };
        return JsonSerializer.Serialize(payloadSettings);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 uppercase hex characters, so equal
    /// payloads always give equal fingerprints.
    /// </summary>
    private static string HashFingerprintPayload(string payload)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    /// <summary>
    /// Raises change notifications for the derived aggregation properties, then refreshes
    /// dose-response defaults, configuration statuses and command state.
    /// </summary>
    private void OnAggregationStateChanged()
    {
        OnPropertyChanged(nameof(HasPreparedAggregationSource));
        OnPropertyChanged(nameof(HasAggregationResult));
        OnPropertyChanged(nameof(IsPreparedAggregationSourceCurrent));
        OnPropertyChanged(nameof(IsAggregationCurrent));
        OnPropertyChanged(nameof(ActiveDownstreamDatasetLabel));
        RefreshDoseResponseDefaults(false);
        RefreshConfigurationStatuses();
        RaiseAggregationCommandState();
    }

    private void RaiseAggregationCommandState()
    {
        // The null-conditional calls skip any command that has not been assigned yet.
        PrepareAggregationSourceCommand?.RaiseCanExecuteChanged();
        CreateAggregationCommand?.RaiseCanExecuteChanged();
        ExportPreparedCellsCommand?.RaiseCanExecuteChanged();
        ExportAggregatedDataCommand?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Preparing needs an idle view model, a loaded profile, a feature table path that exists on
    /// disk, and no blocking configuration error.
    /// </summary>
    private bool CanPrepareAggregationSource()
    {
        return !IsBusy
               && _lastProfile is not null
               && !string.IsNullOrWhiteSpace(FeatureTablePath)
               && File.Exists(FeatureTablePath)
               && !HasBlockingConfigurationError();
    }

    /// <summary>
    /// Before a plan exists, the loaded definition is returned unchanged (possibly null), so
    /// settings saved at that point keep it. Once a plan exists, the definition is rebuilt from the
    /// current UI choices.
    /// </summary>
    private AggregationDefinition? GetAggregationDefinitionForSettings()
    {
        return _aggregationPlan is null
            ? _restoredAggregationDefinition
            : BuildAggregationDefinition();
    }

    /// <summary>
    /// The restored definition is held until the next RefreshAggregationPlan, which applies it if
    /// it still fits the cells. The target level is set through its backing field and then
    /// notified.
    /// </summary>
    private void ApplyAggregationSettings(AnalysisSettings settings)
    {
        _restoredAggregationDefinition = settings.Aggregation;
        AggregatedAnalysisWorkspace.Replace(settings.AggregatedAnalysisWorkspace);
        if (settings.Aggregation is not null)
        {
            _aggregationTargetLevel = settings.Aggregation.TargetLevel;
            OnPropertyChanged(nameof(AggregationTargetLevel));
        }
    }

    /// <summary>
    /// Matches any clause with a value containing debris as a substring, ignoring case, so both
    /// Debris and NonDebris match.
    /// </summary>
    private static bool IsDebrisClause(AggregationFilterClause clause)
        => clause.Values.Any(value => value.Contains("debris", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Collects trimmed, non-blank values. When values differ only in case, the first spelling seen
    /// is kept, and the results are returned in case-insensitive alphabetical order.
    /// </summary>
    private static IEnumerable<string> ReadDistinctValues(AnalysisTable table, string column)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var row = 0; row < table.RowCount; row++)
            if (table.TryGetString(row, column, out var value)
                && !string.IsNullOrWhiteSpace(value))
                values.Add(value.Trim());
        return values.OrderBy(value => value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first candidate that is non-blank and exists as a column, or null when none do.
    /// </summary>
    private static string? FirstExistingColumn(AnalysisTable table, params string?[] candidates)
        => candidates.FirstOrDefault(candidate =>
            !string.IsNullOrWhiteSpace(candidate) && table.TryGetColumnIndex(candidate, out _));

    /// <summary>
    /// Only percentage columns are reformatted: the value is parsed with invariant culture and
    /// printed with P1 in the current culture, so 0.256 becomes 25.6% under en-US. Values that fail
    /// to parse are returned unchanged.
    /// </summary>
    private static string FormatAggregationPreviewValue(
        string value,
        DataColumnDisplaySemantic semantic)
    {
        return semantic == DataColumnDisplaySemantic.Percentage
               && double.TryParse(
                   value,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out var number)
            ? number.ToString("P1", CultureInfo.CurrentCulture)
            : value;
    }
}
