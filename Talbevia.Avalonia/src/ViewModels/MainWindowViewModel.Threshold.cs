/*
 * Finds candidate marker columns for each wavelength, keeps threshold schemes pointed at
 * wavelengths and columns that still exist, and builds the threshold preview of positive cells per
 * series, facet and well. BuildThresholdColumnCandidates scores and ranks numeric columns.
 * ApplyThresholdCandidateOptions stores that ranking in _thresholdColumnCandidates, then fills
 * ThresholdWavelengths, reconciles schemes and refreshes ThresholdSourceColumnOptions from it, so
 * the candidates must be in place before those steps run. BuildThresholdPreview reads
 * _lastSampleTable, _lastProfile and the chosen source column, may propose a median threshold, and
 * then replaces every preview collection together.
 */
using System.Text.RegularExpressions;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Wavelength options keep candidate wavelengths first, in ranking order, then any channel
    /// tokens not seen yet, deduplicated case-insensitively with the first spelling kept; e.g.
    /// candidates "WV1", "wv1" and tokens "WV1", "WV2" give ["WV1", "WV2"].
    /// </summary>
    private void ApplyThresholdCandidateOptions(
        FeatureTableProfile profile,
        IReadOnlyList<ThresholdColumnCandidate> candidates,
        bool chooseBestIfMissing,
        string summary)
    {
        // Assigned first because the reconcile and option-update calls below read this field
        // rather than the parameter.
        _thresholdColumnCandidates = candidates;
        // Used as an insertion-ordered, case-insensitive set; the bool values are never read.
        var wavelengthOptions = new OrderedDictionary<string, bool>(
            _thresholdColumnCandidates.Count + profile.ChannelTokens.Count,
            StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in _thresholdColumnCandidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate.Wavelength))
            {
                wavelengthOptions.TryAdd(candidate.Wavelength, true);
            }
        }

        foreach (var channelToken in profile.ChannelTokens)
        {
            if (!string.IsNullOrWhiteSpace(channelToken))
            {
                wavelengthOptions.TryAdd(channelToken, true);
            }
        }

        ReplaceCollection(ThresholdWavelengths, wavelengthOptions.Keys);
        // Schemes are realigned to the new wavelength list before any scheme is loaded, so the
        // selected scheme never refers to a wavelength that has disappeared.
        ReconcileThresholdSchemesWithCurrentColumns();
        if (SelectedThresholdScheme is not null)
        {
            LoadSelectedThresholdScheme();
        }
        else if (ThresholdWavelengths.Count > 0)
        {
            // With no scheme selected, MarkerName falls back to the first wavelength when it is
            // blank or not among the current options.
            if (string.IsNullOrWhiteSpace(MarkerName)
                || !ThresholdWavelengths.Contains(MarkerName, StringComparer.OrdinalIgnoreCase))
            {
                MarkerName = ThresholdWavelengths[0];
            }
        }

        // Must follow the MarkerName update above, because the source-column options are filtered
        // by MarkerName.
        UpdateThresholdSourceColumnOptions(chooseBestIfMissing);
        RenameDefaultThresholdSchemeFromWavelength(null);

        ThresholdCandidateSummary = summary;
        _thresholdCandidateProfile = profile;
    }

    /// <summary>
    /// Resets the candidate state that ApplyThresholdCandidateOptions sets, leaving only the given
    /// summary text.
    /// </summary>
    private void ClearThresholdCandidateOptions(string summary)
    {
        ReplaceCollection(ThresholdWavelengths, Array.Empty<string>());
        ReplaceCollection(ThresholdSourceColumnOptions, Array.Empty<string>());
        _thresholdColumnCandidates = Array.Empty<ThresholdColumnCandidate>();
        _thresholdCandidateProfile = null;

        ThresholdCandidateSummary = summary;
    }

    /// <summary>
    /// Walks the schemes in order: a scheme keeps its wavelength if it is still offered, otherwise
    /// it takes the first default wavelength not yet claimed by an earlier scheme. Kept wavelengths
    /// are also recorded as claimed, but two schemes that both request a valid wavelength both keep
    /// it.
    /// </summary>
    private void ReconcileThresholdSchemesWithCurrentColumns()
    {
        // Returning early matters: ChooseFirstUnassignedThresholdWavelength falls back to
        // ThresholdWavelengths[0], which would throw on an empty list.
        if (ThresholdWavelengths.Count == 0)
        {
            return;
        }

        var assignedWavelengths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var scheme in ThresholdSchemes)
        {
            var requestedWavelength = scheme.Wavelength;
            // Evaluated against the old wavelength before it is reassigned, so a name built
            // automatically for that wavelength follows the scheme to its new one.
            var shouldRenameToAssignedWavelength = IsDefaultThresholdSchemeName(scheme.Name)
                || IsAutoThresholdSchemeNameForWavelength(scheme.Name, requestedWavelength);
            var assignedWavelength = ThresholdWavelengths.Contains(requestedWavelength, StringComparer.OrdinalIgnoreCase)
                ? requestedWavelength
                : ChooseFirstUnassignedThresholdWavelength(assignedWavelengths);
            assignedWavelengths.Add(assignedWavelength);

            if (!string.Equals(scheme.Wavelength, assignedWavelength, StringComparison.OrdinalIgnoreCase))
            {
                scheme.Wavelength = assignedWavelength;
            }

            var sourceColumns = GetThresholdSourceColumnsForWavelength(assignedWavelength);
            // The source column is replaced only when candidates exist for the wavelength and the
            // current column is not among them; with no candidates the old column is left as it
            // is.
            if (sourceColumns.Length > 0 && !sourceColumns.Contains(scheme.SourceColumn, StringComparer.OrdinalIgnoreCase))
            {
                scheme.SourceColumn = sourceColumns[0];
            }

            if (shouldRenameToAssignedWavelength)
            {
                scheme.Name = BuildUniqueThresholdSchemeName(BuildThresholdSchemeName(assignedWavelength), scheme);
            }
        }
    }

    /// <summary>
    /// The set's own comparer decides membership, which is case-insensitive when called from the
    /// reconcile loop. Once every default wavelength is claimed, the first wavelength is reused.
    /// </summary>
    private string ChooseFirstUnassignedThresholdWavelength(ISet<string> assignedWavelengths)
    {
        return GetDefaultThresholdWavelengths()
                   .FirstOrDefault(wavelength => !assignedWavelengths.Contains(wavelength))
               ?? ThresholdWavelengths[0];
    }

    /// <summary>
    /// Candidate columns are those that contain a channel token and pass
    /// LooksLikeThresholdSourceColumn. Each is scored from its grouped values, and the result is
    /// ranked by score, then value count, then column name.
    /// </summary>
    private IReadOnlyList<ThresholdColumnCandidate> BuildThresholdColumnCandidates(
        FeatureTableProfile profile,
        AnalysisTable table)
    {
        // When the profile has no channel tokens, they are inferred from the column names instead.
        var channelTokens = profile.ChannelTokens.Count > 0
            ? profile.ChannelTokens
            : FeatureTableSchemaInferer.FindChannelTokens(profile.Columns);

        var candidates = new List<ThresholdColumnCandidate>();
        // The metadata lookups are built once here and shared by every column, unlike the short
        // overload below.
        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        foreach (var column in profile.Columns)
        {
            // The first token in list order that appears anywhere in the column name, ignoring
            // case, decides the column's wavelength.
            var wavelength = channelTokens.FirstOrDefault(token => column.Contains(token, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(wavelength) || !LooksLikeThresholdSourceColumn(column))
            {
                continue;
            }

            var groups = BuildGroupedNumericValues(table, column, metadataByWell, metadataByPlateWell);
            var valueCount = groups.Values.Sum(static group => group.Count);
            // Columns with fewer than three included, valid values are dropped; a missing or
            // non-numeric column yields no groups and so a count of zero.
            if (valueCount < 3)
            {
                continue;
            }

            // With two or more metadata groups, the score measures separation between groups; with
            // a single group, it falls back to the spread of all values.
            var score = groups.Count >= 2
                ? CalculateKruskalWallisScore(groups)
                : CalculateSpreadScore(groups.Values.SelectMany(static group => group));
            candidates.Add(new ThresholdColumnCandidate(wavelength, column, score, valueCount));
        }

        return candidates
            .OrderByDescending(static candidate => candidate.Score)
            .ThenByDescending(static candidate => candidate.ValueCount)
            .ThenBy(static candidate => candidate.SourceColumn, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Convenience overload that rebuilds both metadata lookups on every call.
    /// </summary>
    private Dictionary<string, List<double>> BuildGroupedNumericValues(AnalysisTable table, string sourceColumn)
    {
        return BuildGroupedNumericValues(
            table,
            sourceColumn,
            BuildMetadataByWell(),
            BuildMetadataByPlateWell());
    }

    /// <summary>
    /// Groups the column's valid, in-scope values by the class-layout metadata value of each row's
    /// plate and well. Rows with a blank value go into "All". A missing or non-numeric column
    /// returns an empty dictionary.
    /// </summary>
    private Dictionary<string, List<double>> BuildGroupedNumericValues(
        AnalysisTable table,
        string sourceColumn,
        Dictionary<string, IReadOnlyDictionary<string, string>> metadataByWell,
        Dictionary<string, IReadOnlyDictionary<string, string>> metadataByPlateWell)
    {
        var groups = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        if (!table.TryGetNumericColumn(sourceColumn, out var numericColumn))
        {
            return groups;
        }

        // Without a profile, well and plate are read as empty strings for every row.
        var resolvedColumns = _lastProfile is null
            ? null
            : GetResolvedPreviewFeatureColumns(table, _lastProfile.InferredMapping);

        var values = numericColumn.Values;
        var valid = numericColumn.IsValid;
        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (!IsRowIncludedByCurrentScope(table, rowIndex) || !valid[rowIndex])
            {
                continue;
            }

            var well = resolvedColumns?.ReadWell(rowIndex) ?? string.Empty;
            var plate = resolvedColumns?.ReadPlate(rowIndex) ?? string.Empty;
            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
            var metadataGroup = FirstNonBlank(
                TryReadMetadataValue(metadata, MetadataClassLayoutColumn),
                "All");
            if (!groups.TryGetValue(metadataGroup, out var metadataGroupValues))
            {
                metadataGroupValues = [];
                groups[metadataGroup] = metadataGroupValues;
            }

            metadataGroupValues.Add(values[rowIndex]);
        }

        return groups;
    }

    /// <summary>
    /// Offers the source columns of candidates whose wavelength matches MarkerName, or of every
    /// candidate when MarkerName is blank, in ranking order, so index 0 is the best-scored match.
    /// </summary>
    private void UpdateThresholdSourceColumnOptions(bool chooseBestIfMissing)
    {
        var options = new OrderedDictionary<string, bool>(_thresholdColumnCandidates.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in _thresholdColumnCandidates)
        {
            if (!string.IsNullOrWhiteSpace(MarkerName)
                && !string.Equals(candidate.Wavelength, MarkerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(candidate.SourceColumn))
            {
                options.TryAdd(candidate.SourceColumn, true);
            }
        }

        ReplaceCollection(ThresholdSourceColumnOptions, options.Keys);
        // The current choice is overwritten only on request, and only when it is blank or no
        // longer offered.
        if (chooseBestIfMissing
            && ThresholdSourceColumnOptions.Count > 0
            && (string.IsNullOrWhiteSpace(ThresholdSourceColumn)
                || !ThresholdSourceColumnOptions.Contains(ThresholdSourceColumn, StringComparer.OrdinalIgnoreCase)))
        {
            ThresholdSourceColumn = ThresholdSourceColumnOptions[0];
        }
    }

    /// <summary>
    /// Returns the top-ranked column for the wavelength, or an empty string when none exists.
    /// </summary>
    private string FindBestThresholdSourceColumn(string wavelength)
    {
        return GetThresholdSourceColumnsForWavelength(wavelength).FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// A blank wavelength matches every candidate; order follows the candidate ranking, and the
    /// first spelling of each column is kept.
    /// </summary>
    private string[] GetThresholdSourceColumnsForWavelength(string wavelength)
    {
        return _thresholdColumnCandidates
            .Where(candidate => string.IsNullOrWhiteSpace(wavelength) || string.Equals(candidate.Wavelength, wavelength, StringComparison.OrdinalIgnoreCase))
            .Select(static candidate => candidate.SourceColumn)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private void BuildThresholdPreview()
    {
        // Raised before the early returns, so bound threshold text refreshes even while a profile
        // is being applied or no table is loaded.
        OnPropertyChanged(nameof(ThresholdValueNumber));
        OnPropertyChanged(nameof(ThresholdAxisLabel));
        if (_isApplyingFeatureProfile)
        {
            return;
        }

        if (_lastSampleTable is null || _lastProfile is null || string.IsNullOrWhiteSpace(ThresholdSourceColumn))
        {
            ClearThresholdPreviewCollections();
            ThresholdSummary = "Inspect a feature table and choose a marker column.";
            return;
        }

        SynchronizeThresholdCphPlotConfiguration();
        // The stored plot settings are copied into a model whose x column is forced to the
        // selected marker column.
        var plotConfiguration = GetThresholdCphPlotConfiguration().ToModel() with { XColumn = ThresholdSourceColumn };
        // The preview table needs only the filter, colour, panel and x columns; blank names are
        // dropped and duplicates removed ignoring case.
        var requiredColumns = plotConfiguration.Subset.Filters
            .Select(static filter => filter.Column)
            .Append(plotConfiguration.ColorColumn)
            .Append(plotConfiguration.PanelColumn)
            .Append(plotConfiguration.XColumn)
            .Where(static column => !string.IsNullOrWhiteSpace(column))
            .Select(static column => column!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var previewValues = new List<double>(_lastSampleTable.RowCount);
        var previewRowWells = new List<string>(_lastSampleTable.RowCount);
        // A row-major buffer sized for every row, where each kept row fills requiredColumns.Length
        // consecutive cells; checked turns an oversized product into an exception instead of a
        // wrong size.
        var previewPlotCategoryValues = new string[checked(_lastSampleTable.RowCount * requiredColumns.Length)];
        var metadataByWell = BuildMetadataByWell();
        var metadataByPlateWell = BuildMetadataByPlateWell();
        var metadataValueColumns = BuildMetadataValueColumnOptions().ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!_lastSampleTable.TryGetColumn(ThresholdSourceColumn, out var sourceColumn))
        {
            ClearThresholdPreviewCollections();
            ThresholdSummary = "The selected marker column is not available in the preview table.";
            return;
        }
        var resolvedColumns = GetResolvedPreviewFeatureColumns(_lastSampleTable, _lastProfile.InferredMapping);
        for (var rowIndex = 0; rowIndex < _lastSampleTable.RowCount; rowIndex++)
        {
            // A row needs to be inside the current scope and have a value readable as a double in
            // the marker column.
            if (!IsRowIncludedByCurrentScope(_lastSampleTable, rowIndex) || !sourceColumn.TryGetDouble(rowIndex, out var value))
            {
                continue;
            }

            var well = resolvedColumns.ReadWell(rowIndex);
            var plate = resolvedColumns.ReadPlate(rowIndex);
            if (!IsPreviewPlateMatch(plate))
            {
                continue;
            }

            var metadata = LookupMetadata(metadataByPlateWell, metadataByWell, plate, well);
            // The offset is the number of rows kept so far, so preview rows are numbered densely
            // from 0; e.g. with 3 required columns, the third kept row fills cells 6 to 8.
            var plotCategoryOffset = previewValues.Count;
            for (var columnIndex = 0; columnIndex < requiredColumns.Length; columnIndex++)
            {
                previewPlotCategoryValues[checked(plotCategoryOffset * requiredColumns.Length + columnIndex)] =
                    ResolveThresholdPlotCategoryValue(
                        _lastSampleTable,
                        rowIndex,
                        metadata,
                        plate,
                        well,
                        requiredColumns[columnIndex],
                        metadataValueColumns);
            }

            previewValues.Add(value);
            previewRowWells.Add(well);
        }

        // Trims the buffer to the rows actually kept, so FromCells receives exactly
        // previewValues.Count rows.
        Array.Resize(ref previewPlotCategoryValues, checked(previewValues.Count * requiredColumns.Length));
        var previewTable = AnalysisTable.FromCells(requiredColumns, previewPlotCategoryValues, previewValues.Count);
        // Layout row indices refer to previewTable rows, which line up one-to-one with
        // previewValues and previewRowWells.
        var layout = _plotFacetLayoutService.Create(previewTable, plotConfiguration, new PlotFacetPageRequest
        {
            PageIndex = ThresholdCphPlotSettings.PageIndex,
            PanelsPerPage = ThresholdCphPlotSettings.PanelsPerPage
        });
        // Only rows the layout renders, after subset and paging, count as sampled.
        var sampled = layout.RenderableRowIndices.Select(rowIndex => previewValues[rowIndex]).ToArray();
        // Must run before the definition below reads ThresholdValueNumber, so a newly proposed
        // median applies to this preview.
        ApplyMedianThresholdProposalIfNeeded(sampled, sampled.Length);
        var thresholdDefinition = new ThresholdDefinition
        {
            Threshold = ThresholdValueNumber,
            Direction = ThresholdDirection
        };
        var wellAccumulators = new Dictionary<string, ThresholdWellAccumulator>(Math.Max(0, _lastProfile.NormalizedWells.Count), StringComparer.OrdinalIgnoreCase);
        var positiveCount = 0;
        // Every sampled row counts towards positiveCount, but rows with a blank well add nothing
        // to the well tiles.
        foreach (var rowIndex in layout.RenderableRowIndices)
        {
            var value = previewValues[rowIndex];
            var isPositive = thresholdDefinition.IsPositive(value);
            if (isPositive)
            {
                positiveCount++;
            }

            var well = previewRowWells[rowIndex];
            if (!string.IsNullOrWhiteSpace(well))
            {
                if (!wellAccumulators.TryGetValue(well, out var accumulator))
                {
                    accumulator = new ThresholdWellAccumulator(well);
                    wellAccumulators[well] = accumulator;
                }

                accumulator.Add(isPositive);
            }
        }

        var multiplePanels = layout.Panels.Count > 1;
        // Series from all panels are flattened, not only visible ones, and colours cycle through
        // GroupPalette by flat index; with a palette of N colours, series N reuses the first
        // colour.
        var seriesKeys = layout.Panels
            .SelectMany(panel => panel.Series.Select(series => (Panel: panel, Series: series)))
            .ToArray();
        var cphSeries = new ThresholdCphSeriesViewModel[seriesKeys.Length];
        var groupBars = new ThresholdGroupBarViewModel[seriesKeys.Length];
        for (var seriesIndex = 0; seriesIndex < seriesKeys.Length; seriesIndex++)
        {
            var key = seriesKeys[seriesIndex];
            var panel = key.Panel;
            var series = key.Series;
            var color = GroupPalette[seriesIndex % GroupPalette.Length];
            var values = series.RowIndices.Select(rowIndex => previewValues[rowIndex]).ToArray();
            var seriesPositiveCount = values.Count(thresholdDefinition.IsPositive);
            // The panel label is prefixed only when there is more than one panel, so series names
            // stay distinct across panels.
            var name = multiplePanels ? $"{panel.Label} | {series.Label}" : series.Label;
            cphSeries[seriesIndex] = new ThresholdCphSeriesViewModel(name, values, color);
            groupBars[seriesIndex] = new ThresholdGroupBarViewModel(name, values.Length, seriesPositiveCount, color);
        }

        // Facet colours are looked up by series label; a label without a colour falls back to the
        // first palette colour.
        var facetColors = BuildSeriesColors(layout.SeriesLabels);
        // Each end of the shared x range becomes null when it is missing or cannot be moved onto
        // the threshold axis.
        var transformedSharedMinimum = TransformThresholdAxis(layout.XAxisRange?.Minimum);
        var transformedSharedMaximum = TransformThresholdAxis(layout.XAxisRange?.Maximum);
        var cphFacets = layout.VisiblePanels
            .Select(panel => CreateThresholdCphFacet(panel, transformedSharedMinimum, transformedSharedMaximum, facetColors))
            .ToArray();
        var barFacets = layout.VisiblePanels
            .Select(panel => CreateThresholdBarFacet(panel, facetColors))
            .ToArray();
        // Metadata wells are added so that wells with no sampled values still get a zero tile; the
        // selected plate limits them unless all plates are shown.
        IEnumerable<string> plateWells = IsAllPreviewPlatesSelected()
            ? metadataByWell.Keys
            : GetMetadataWellsForPreviewPlate(SelectedPreviewPlate);
        var wells = BuildWellGrid(_lastProfile, wellAccumulators.Keys.Concat(plateWells), IsAllPreviewPlatesSelected());
        ThresholdGridColumnCount = InferPlateColumnCount(wells);
        var wellTiles = new ThresholdWellTileViewModel[wells.Count];
        for (var wellIndex = 0; wellIndex < wells.Count; wellIndex++)
        {
            var well = wells[wellIndex];
            // Wells without sampled rows get an empty accumulator, so their tile shows zero cells.
            var accumulator = wellAccumulators.TryGetValue(well, out var value)
                ? value
                : new ThresholdWellAccumulator(well);
            wellTiles[wellIndex] = new ThresholdWellTileViewModel(accumulator.Well, accumulator.TotalCells, accumulator.PositiveCells);
        }

        // All collections are replaced only after everything is computed, so an exception above
        // leaves the previous preview intact.
        ReplaceCollection(ThresholdCphValues, sampled);
        ReplaceCollection(ThresholdCphSeries, cphSeries);
        ReplaceCollection(ThresholdGroupBars, groupBars);
        ReplaceCollection(ThresholdWells, wellTiles);
        ReplaceCollection(ThresholdCphFacets, cphFacets);
        ReplaceCollection(ThresholdBarFacets, barFacets);
        ApplyLayoutStatus(ThresholdCphPlotSettings, layout);

        // Set to zero when nothing is sampled, avoiding a division by zero.
        var positiveRate = sampled.Length == 0 ? 0 : (double)positiveCount / sampled.Length;
        // Reports rows removed by the plot subset; e.g. 120 kept preview rows and 100 layout rows
        // give "excluded 20 applicable row(s)".
        var subsetNote = layout.RowIndices.Count < previewValues.Count
            ? $" Subset: {ThresholdPlotSubsetSummary}; excluded {previewValues.Count - layout.RowIndices.Count:N0} applicable row(s)."
            : string.Empty;
        var warningNote = layout.Warnings.Count == 0 ? string.Empty : " " + string.Join(" ", layout.Warnings);
        ThresholdSummary = sampled.Length == 0
            ? "No numeric marker values found for the selected column."
            : $"{positiveCount:N0} / {sampled.Length:N0} sampled cells positive ({positiveRate:P1}) using {ThresholdDirectionSymbol} {ThresholdValue} across {wellAccumulators.Count:N0} well tile(s). {BuildPlateAggregationNote()} Colored by {FirstNonBlank(plotConfiguration.ColorColumn, "All data")}.{subsetNote}{warningNote}";

        // One facet per visible panel: its values, one curve or bar per colour series, and the
        // shared x range already moved onto the threshold axis scale.
        ThresholdCphFacetViewModel CreateThresholdCphFacet(PlotPanelSelection panel, double? xMinimum, double? xMaximum, IReadOnlyDictionary<string, Color> colors) =>
            new(panel.Label,
                panel.RowIndices.Select(rowIndex => previewValues[rowIndex]).ToArray(),
                panel.Series
                    .Select(series => new ThresholdCphSeriesViewModel(
                        series.Label,
                        series.RowIndices.Select(rowIndex => previewValues[rowIndex]).ToArray(),
                        colors.TryGetValue(series.Label, out var color) ? color : GroupPalette[0]))
                    .ToArray(),
                xMinimum,
                xMaximum);

        // One bar per series in a visible panel, counting positives with the same definition used
        // for the overall total.
        ThresholdBarFacetViewModel CreateThresholdBarFacet(PlotPanelSelection panel, IReadOnlyDictionary<string, Color> colors) =>
            new(panel.Label,
                panel.Series
                    .Select(series =>
                    {
                        var values = series.RowIndices.Select(rowIndex => previewValues[rowIndex]).ToArray();
                        return new ThresholdGroupBarViewModel(
                            series.Label,
                            values.Length,
                            values.Count(thresholdDefinition.IsPositive),
                            colors.TryGetValue(series.Label, out var color) ? color : GroupPalette[0]);
                    })
                    .ToArray());
    }

    /// <summary>
    /// Returns null when there is no value or when TryTransformThresholdValue rejects it.
    /// </summary>
    private double? TransformThresholdAxis(double? value)
    {
        return value.HasValue && TryTransformThresholdValue(value.Value, out var transformed)
            ? transformed
            : null;
    }

    private void ClearThresholdPreviewCollections()
    {
        ReplaceCollection(ThresholdCphValues, Array.Empty<double>());
        ReplaceCollection(ThresholdCphSeries, Array.Empty<ThresholdCphSeriesViewModel>());
        ReplaceCollection(ThresholdGroupBars, Array.Empty<ThresholdGroupBarViewModel>());
        ReplaceCollection(ThresholdWells, Array.Empty<ThresholdWellTileViewModel>());
        ReplaceCollection(ThresholdCphFacets, Array.Empty<ThresholdCphFacetViewModel>());
        ReplaceCollection(ThresholdBarFacets, Array.Empty<ThresholdBarFacetViewModel>());
    }

    /// <summary>
    /// Proposes the median of the sampled values as the threshold, but only while the user has not
    /// edited it and there is at least one value.
    /// </summary>
    private void ApplyMedianThresholdProposalIfNeeded(double[] sourceValues, int sourceValueCount)
    {
        if (_thresholdHasUserEdited || sourceValueCount == 0)
        {
            return;
        }

        // Sorts a copy so the caller's array, later shown as ThresholdCphValues, keeps its layout
        // order.
        var values = new double[sourceValueCount];
        Array.Copy(sourceValues, values, sourceValueCount);
        Array.Sort(values);
        var median = CalculateMedian(values);
        var proposedThreshold = FormatUserNumber(median);
        // Formatted texts are compared ordinally, so an unchanged proposal raises no
        // notifications.
        if (string.Equals(ThresholdValue, proposedThreshold, StringComparison.Ordinal))
        {
            return;
        }

        // The flag stays raised during the update and is reset in finally, even if a change
        // handler throws.
        _isApplyingThresholdProposal = true;
        try
        {
            // Writing the backing field skips the ThresholdValue setter, so the selected scheme,
            // the numeric value and the command state are updated here by hand.
            if (SetProperty(ref _thresholdValue, proposedThreshold, nameof(ThresholdValue)))
            {
                if (SelectedThresholdScheme is not null)
                {
                    SelectedThresholdScheme.ThresholdValue = proposedThreshold;
                }

                OnPropertyChanged(nameof(ThresholdValueNumber));
                AddThresholdToGatingCommand.RaiseCanExecuteChanged();
            }
        }
        finally
        {
            _isApplyingThresholdProposal = false;
        }
    }

    /// <summary>
    /// Expects sorted input; e.g. [1, 3, 5] gives 3, and [1, 3, 5, 7] gives (3 + 5) / 2 = 4. An
    /// empty array gives 0.
    /// </summary>
    private static double CalculateMedian(double[] sortedValues)
    {
        if (sortedValues.Length == 0)
        {
            return 0;
        }

        var middle = sortedValues.Length / 2;
        return sortedValues.Length % 2 == 1
            ? sortedValues[middle]
            : (sortedValues[middle - 1] + sortedValues[middle]) / 2d;
    }

    /// <summary>
    /// Known wavelengths come first, then profile channel tokens, and the first that appears in the
    /// column name wins. Otherwise the name is searched for a standalone word starting with "WV",
    /// which is returned upper-cased; e.g. "Nuclei wv488 mean" gives "WV488".
    /// </summary>
    private string InferWavelengthFromColumn(string sourceColumn)
    {
        if (string.IsNullOrWhiteSpace(sourceColumn))
        {
            return string.Empty;
        }

        var wavelength = ThresholdWavelengths
            .Concat(_lastProfile?.ChannelTokens ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(token => sourceColumn.Contains(token, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(wavelength))
        {
            return wavelength;
        }

        // The word boundaries treat underscores as word characters, so a name like "mean_wv2"
        // yields no match.
        var match = Regex.Match(sourceColumn, @"\bWV[A-Z0-9]+\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
    }
}
