/*
 * Restores a saved analysis setup into the main window view model and manages the list of marker
 * threshold schemes. ApplySettings copies the manifest, metadata, gates, population gates,
 * thresholds and density rules into view-model state, and rebuilds every preview only after all of
 * that is in place. The scheme commands add, duplicate, remove and load schemes, with naming
 * helpers that keep names unique and derive default names from wavelengths. Static helpers score
 * candidate columns by header text, spread and Kruskal-Wallis H, and FormatUserNumber renders
 * numbers at the configured significant-digit precision.
 */
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Talbevia.Core.Services;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using OpenCvSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Overwrites current state from saved settings. Most manifest fields fall back to the current
    /// value when the saved one is blank or null, so a partial file keeps what is already loaded.
    /// </summary>
    private void ApplySettings(AnalysisSettings settings)
    {
        DatasetName = FirstNonBlank(settings.Manifest.DatasetName, DatasetName);
        FeatureTablePath = settings.Manifest.FeatureFilePaths.FirstOrDefault() ?? FeatureTablePath;
        _loadedFeatureColumnMapping = settings.FeatureColumns;
        // A blank dataset name, or the placeholder "No dataset loaded", is replaced by the feature
        // file name without its extension, e.g. "data/plate1.csv" gives "plate1".
        if (!string.IsNullOrWhiteSpace(FeatureTablePath) && (string.IsNullOrWhiteSpace(DatasetName) || string.Equals(DatasetName, "No dataset loaded", StringComparison.OrdinalIgnoreCase)))
        {
            DatasetName = Path.GetFileNameWithoutExtension(FeatureTablePath);
        }
        MetadataPath = settings.Manifest.MetadataFilePath ?? MetadataPath;
        ApplyMlClassCompleteDefinition(settings.Manifest.MlClassComplete);
        // A saved output root is normalized before use; a blank one leaves the current folder
        // untouched.
        OutputFolderPath = string.IsNullOrWhiteSpace(settings.Manifest.OutputRoot) ? OutputFolderPath : TalbeviaOutputPath.NormalizeOutputRoot(settings.Manifest.OutputRoot);
        ApplyManualMetadataColumns(settings.ManualMetadataColumns);
        ApplyMetadataMapping(settings.Metadata);
        ApplyPlotConfigurations(settings.PlotConfigurations);
        AnalysisWorkspace.Replace(settings.AnalysisWorkspace);
        ApplyAggregationSettings(settings);
        // When no main column was saved, the first grouping column without the "Talbevia_" prefix is
        // used.
        MetadataClassLayoutColumn = FirstNonBlank(settings.Metadata.MainMetadataColumn, settings.Metadata.GroupingColumns.FirstOrDefault(column => !column.StartsWith("Talbevia_", StringComparison.OrdinalIgnoreCase)), MetadataClassLayoutColumn);
        // Must run after the layout column is chosen. An existing colour column is kept, and an
        // empty one takes the layout column.
        ThresholdColorColumn = FirstNonBlank(ThresholdColorColumn, MetadataClassLayoutColumn);
        UseGatedAreaOnly = settings.UseGatedAreaOnly;

        // The first saved gate fills the primary gate fields, and every later gate becomes a
        // health gate step. Bounds go through FormatUserNumber, so NaN or infinite bounds become
        // empty text.
        var firstGate = settings.Gates.FirstOrDefault();
        if (firstGate is not null)
        {
            GateXColumn = firstGate.XColumn;
            GateYColumn = firstGate.YColumn;
            GateXMinimum = FormatUserNumber(firstGate.XMinimum);
            GateXMaximum = FormatUserNumber(firstGate.XMaximum);
            GateYMinimum = FormatUserNumber(firstGate.YMinimum);
            GateYMaximum = FormatUserNumber(firstGate.YMaximum);
            GateUseLog10 = firstGate.UseLog10;
        }
        // Steps from an earlier load are removed first, so loading twice does not duplicate them.
        ClearHealthGateSteps();
        foreach (var gate in settings.Gates.Skip(1))
        {
            var step = CreateHealthGateStep(
                gate.Name,
                gate.XColumn,
                gate.YColumn,
                FormatUserNumber(gate.XMinimum),
                FormatUserNumber(gate.XMaximum),
                FormatUserNumber(gate.YMinimum),
                FormatUserNumber(gate.YMaximum),
                gate.UseLog10,
                "settings");
            AddHealthGateStep(step);
        }
        // Set only when at least one gate exists beyond the primary one.
        _hasRememberedHealthGateSteps = settings.Gates.Count > 1;

        ClearPopulationGates();
        // Gates are added in Priority order. The saved list index breaks ties, so gates with equal
        // priority keep their saved order.
        foreach (var gate in settings.PopulationGates
            .Select((gate, index) => new { Gate = gate, Index = index })
            .OrderBy(item => item.Gate.Priority)
            .ThenBy(item => item.Index)
            .Select(item => item.Gate))
        {
            var gateViewModel = new PopulationGateViewModel(
                gate.Name,
                gate.ColorHex,
                ResolvePopulationGateSourceKey(gate),
                gate.XColumn,
                gate.YColumn,
                FormatUserNumber(gate.XMinimum),
                FormatUserNumber(gate.XMaximum),
                FormatUserNumber(gate.YMinimum),
                FormatUserNumber(gate.YMaximum),
                gate.Shape,
                gate.UseLog10,
                gate.PolygonPoints);
            AddPopulationGate(gateViewModel);
        }
        _hasRememberedPopulationGates = settings.PopulationGates.Count > 0;

        // With no saved thresholds, one "Marker" scheme is built from the current marker fields,
        // so the collection is never empty after this block.
        ThresholdSchemes.Clear();
        if (settings.Thresholds.Count > 0)
        {
            foreach (var threshold in settings.Thresholds)
            {
                // The wavelength comes from the source column when one can be inferred, otherwise
                // from the saved marker name.
                var wavelength = FirstNonBlank(InferWavelengthFromColumn(threshold.SourceColumn), threshold.MarkerName);
                ThresholdSchemes.Add(new ThresholdSchemeViewModel(ResolveRestoredThresholdSchemeName(threshold, wavelength), wavelength, threshold.SourceColumn, FormatUserNumber(threshold.Threshold), threshold.Direction));
            }
        }
        else
        {
            ThresholdSchemes.Add(new ThresholdSchemeViewModel("Marker", MarkerName, ThresholdSourceColumn, ThresholdValue, ThresholdDirection));
        }
        // As after an inspection: a restored threshold is kept, not replaced by the median proposal.
        _thresholdHasUserEdited = HasThresholdOverride();
        // At least one scheme exists here, so this always selects a scheme.
        SelectedThresholdScheme = ThresholdSchemes.FirstOrDefault();

        // Only the first density rule is read. Its presence turns on density label export and
        // marks the range as user-edited. A null minimum or maximum becomes empty text.
        var firstDensityRule = settings.DensityQcRules.FirstOrDefault();
        ExportDensityQcLabels = firstDensityRule is not null;
        if (firstDensityRule is not null)
        {
            _densityRangeHasUserEdited = true;
            DensityMinimumCellCount = firstDensityRule.MinimumCellCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            DensityMaximumCellCount = firstDensityRule.MaximumCellCount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        // Previews are rebuilt last, once every input above has been restored.
        BuildDensityPreview();
        BuildHealthGatePreview();
        BuildPopulationPreview();
        BuildMetadataQa();
        BuildThresholdPreview();
        UpdateNavigationAvailability();
    }

    /// <summary>
    /// Keeps a custom saved name, taken from the group name first and then the marker name. A
    /// default-looking name such as "Scheme 2" is replaced by the wavelength plus "+", e.g.
    /// wavelength "W2" gives "W2+". The result is not made unique here.
    /// </summary>
    private string ResolveRestoredThresholdSchemeName(ThresholdDefinition savedThreshold, string wavelength)
    {
        var savedName = FirstNonBlank(savedThreshold.ThresholdGroup, savedThreshold.MarkerName, "Scheme");
        if (!IsDefaultThresholdSchemeName(savedName))
        {
            return savedName;
        }

        return BuildThresholdSchemeName(FirstNonBlank(wavelength, savedThreshold.MarkerName, "Marker"));
    }

    /// <summary>
    /// The field is cleared before Cancel, so a second call returns early. The cancellation source
    /// is not disposed here.
    /// </summary>
    private void CancelBackgroundCellDataLoad()
    {
        var cancellation = _backgroundCellLoadCts;
        if (cancellation is null)
        {
            return;
        }

        _backgroundCellLoadCts = null;
        cancellation.Cancel();
        IsCellDataLoading = false;
        CellDataLoadStatus = "Background FOV density load canceled.";
    }

    /// <summary>
    /// With nothing queued, all three steps do nothing.
    /// </summary>
    private void CancelQueuedPlateMapMemorySave()
    {
        _gateMemorySaveCts?.Cancel();
        _gateMemorySaveCts?.Dispose();
        _gateMemorySaveCts = null;
    }

    /// <summary>
    /// When clearCollection is true, values is ignored and Clear runs only if the collection has
    /// items. Any failure is traced with the collection's type name and rethrown unchanged.
    /// </summary>
    private static void ReplaceCollection<T>(BulkObservableCollection<T> collection, IEnumerable<T> values, bool clearCollection = false)
    {
        try
        {
            if (clearCollection)
            {
                if (collection.Count != 0)
                {
                    collection.Clear();
                }
                return;
            }

            collection.ReplaceRange(values);
        }
        catch (Exception ex)
        {
            var operation = clearCollection ? "clear" : "replace";
            Trace.TraceError($"[Talbevia Collections] Failed to {operation} {collection.GetType().FullName}: {ex}");
            throw;
        }
    }

    /// <summary>
    /// Trims and upper-cases both parts, e.g. " p1 " and "a01" give "P1::A01".
    /// </summary>
    private static string BuildPlateWellKey(string plate, string well) => $"{plate.Trim().ToUpperInvariant()}::{well.Trim().ToUpperInvariant()}";

    /// <summary>
    /// An empty key is returned if the well normalizes to blank. Without a plate, the key is the
    /// bare well, so the same well with and without a plate yields different keys.
    /// </summary>
    private static string BuildManualAssignmentKey(string? plate, string well)
    {
        var normalizedWell = NormalizeManualWell(well);
        if (string.IsNullOrWhiteSpace(normalizedWell))
        {
            return string.Empty;
        }

        return string.IsNullOrWhiteSpace(plate) ? normalizedWell : BuildPlateWellKey(plate, normalizedWell);
    }

    /// <summary>
    /// Splits at the first "::" only, e.g. "P1::A01" gives ("P1", "A01"). A key without the
    /// separator returns a null plate and the whole key as the well.
    /// </summary>
    private static (string? Plate, string Well) ParseManualAssignmentKey(string key)
    {
        var parts = key.Split("::", 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? (parts[0], parts[1]) : (null, key);
    }

    /// <summary>
    /// Small cache of resolved columns per table. A different mapping instance (compared by
    /// reference) empties it, and it is cleared before a third table is added, so it holds at most
    /// two tables.
    /// </summary>
    private ResolvedFeatureColumns GetResolvedPreviewFeatureColumns(AnalysisTable table, FeatureColumnMapping mapping)
    {
        if (!ReferenceEquals(mapping, _resolvedPreviewFeatureMapping))
        {
            _resolvedPreviewFeatureColumns.Clear();
            _resolvedPreviewFeatureMapping = mapping;
        }

        if (!_resolvedPreviewFeatureColumns.TryGetValue(table, out var resolved))
        {
            if (_resolvedPreviewFeatureColumns.Count >= 2)
            {
                _resolvedPreviewFeatureColumns.Clear();
            }

            resolved = ResolvedFeatureColumns.Create(table, mapping);
            _resolvedPreviewFeatureColumns.Add(table, resolved);
        }

        return resolved;
    }

    /// <summary>
    /// With UseGatedAreaOnly off, every row counts; with it on, a row must lie inside all enabled
    /// health gates.
    /// </summary>
    private bool IsRowIncludedByCurrentScope(AnalysisTable table, int rowIndex)
        => !UseGatedAreaOnly || IsInsideAllEnabledHealthGates(table, rowIndex);

    /// <summary>
    /// Zero is checked first, so 0 is "No cells" even below the minimum. Example with minimum 50
    /// and maximum 500: 30 gives "Sparse", 600 gives "Dense", 200 gives "Acceptable". A null bound
    /// skips its check.
    /// </summary>
    private static string CategorizeDensity(int cellCount, int? minimum, int? maximum)
    {
        if (cellCount == 0)
        {
            return "No cells";
        }
        if (minimum.HasValue && cellCount < minimum.Value)
        {
            return "Sparse";
        }
        if (maximum.HasValue && cellCount > maximum.Value)
        {
            return "Dense";
        }
        return "Acceptable";
    }

    /// <summary>
    /// Plain case-insensitive substring tests, so a token also matches inside longer words in the
    /// header.
    /// </summary>
    private static bool LooksLikeThresholdSourceColumn(string column)
    {
        return column.Contains("INTENSITY", StringComparison.OrdinalIgnoreCase)
            || column.Contains("CPH", StringComparison.OrdinalIgnoreCase)
            || column.Contains("MEAN", StringComparison.OrdinalIgnoreCase)
            || column.Contains("MAX", StringComparison.OrdinalIgnoreCase)
            || column.Contains("TOTAL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A column must pass the threshold test, contain none of the texture or spread exclusions, and
    /// carry a space-delimited statistic token. "Cell W2 Mean Intensity" passes; "Cell W2 SD
    /// Intensity" fails on " SD ".
    /// </summary>
    private static bool LooksLikeDoseResponseFeatureColumn(string column)
    {
        return LooksLikeThresholdSourceColumn(column)
            && !column.Contains("ACF", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("TEXTURE", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("GREY", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("GRAY", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("RUN EMPHASIS", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("KURTOSIS", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("ENTROPY", StringComparison.OrdinalIgnoreCase)
            && !column.Contains("ENERGY", StringComparison.OrdinalIgnoreCase)
            && !column.Contains(" Q1 ", StringComparison.OrdinalIgnoreCase)
            && !column.Contains(" Q3 ", StringComparison.OrdinalIgnoreCase)
            && !column.Contains(" SD ", StringComparison.OrdinalIgnoreCase)
            && !column.Contains(" CV ", StringComparison.OrdinalIgnoreCase)
            && !column.Contains(" MIN ", StringComparison.OrdinalIgnoreCase)
            && (column.Contains(" MEAN ", StringComparison.OrdinalIgnoreCase)
                || column.Contains(" TOTAL ", StringComparison.OrdinalIgnoreCase)
                || column.Contains(" MAX ", StringComparison.OrdinalIgnoreCase)
                || column.Contains(" MEDIAN ", StringComparison.OrdinalIgnoreCase)
                || column.Contains(" CPH", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A passing column gets 10, plus the first matching compartment bonus (Cell 1.2, Collar 1.0,
    /// Nuclei 0.8) and the first matching statistic bonus (Mean 0.4, Total 0.3, Max 0.2). "Cell W2
    /// Mean Intensity" scores 11.6.
    /// </summary>
    private static double CalculateDoseResponseFeaturePreference(string column)
    {
        var score = 0.0;
        if (LooksLikeDoseResponseFeatureColumn(column))
        {
            score += 10;
        }

        if (column.Contains("CELL ", StringComparison.OrdinalIgnoreCase))
        {
            score += 1.2;
        }
        else if (column.Contains("COLLAR ", StringComparison.OrdinalIgnoreCase))
        {
            score += 1.0;
        }
        else if (column.Contains("NUCLEI ", StringComparison.OrdinalIgnoreCase))
        {
            score += 0.8;
        }

        if (column.Contains(" MEAN ", StringComparison.OrdinalIgnoreCase))
        {
            score += 0.4;
        }
        else if (column.Contains(" TOTAL ", StringComparison.OrdinalIgnoreCase))
        {
            score += 0.3;
        }
        else if (column.Contains(" MAX ", StringComparison.OrdinalIgnoreCase))
        {
            score += 0.2;
        }

        return score;
    }

    /// <summary>
    /// Sample variance (n−1) of the finite values, compressed as log10(variance + 1). Fewer than
    /// two finite values, or zero variance, gives 0. For {1, 3}: mean 2, variance 2, score log10(3)
    /// ≈ 0.477.
    /// </summary>
    private static double CalculateSpreadScore(IEnumerable<double> values)
    {
        var finiteValues = values.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToArray();
        if (finiteValues.Length < 2)
        {
            return 0;
        }

        var mean = finiteValues.Average();
        var variance = finiteValues.Sum(value => Math.Pow(value - mean, 2)) / (finiteValues.Length - 1);
        return variance <= 0 ? 0 : Math.Log10(variance + 1);
    }

    /// <summary>
    /// Pools all finite values, ranks them across groups, and computes H = 12/(N(N+1))·Σ(R²/n) −
    /// 3(N+1), floored at 0. For A={1,2} and B={3,4}: N=4, R_A=3, R_B=7, Σ=29, H=0.6·29−15=2.4.
    /// </summary>
    private static double CalculateKruskalWallisScore(IReadOnlyDictionary<string, List<double>> groupedValues)
    {
        var ranked = groupedValues
            .SelectMany(group => group.Value.Select(value => new RankedThresholdValue(group.Key, value)))
            .Where(item => !double.IsNaN(item.Value) && !double.IsInfinity(item.Value))
            .OrderBy(item => item.Value)
            .ToArray();
        if (ranked.Length < 2)
        {
            return 0;
        }

        // A group with no finite values keeps count 0 and adds nothing to the sum.
        var rankSums = groupedValues.Keys.ToDictionary(key => key, _ => 0.0, StringComparer.OrdinalIgnoreCase);
        var groupCounts = groupedValues.Keys.ToDictionary(key => key, _ => 0, StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < ranked.Length;)
        {
            var next = index + 1;
            // Treats values closer than double.Epsilon as ties, which in practice means exact
            // equality.
            while (next < ranked.Length && Math.Abs(ranked[next].Value - ranked[index].Value) < double.Epsilon)
            {
                next++;
            }

            // Sorted positions index..next−1 hold ranks index+1..next, so their average is
            // (index+1+next)/2. For 5, 7, 7, 9, both 7s get (1+1+3)/2 = 2.5.
            var averageRank = (index + 1 + next) / 2.0;
            for (var item = index; item < next; item++)
            {
                rankSums[ranked[item].Group] += averageRank;
                groupCounts[ranked[item].Group]++;
            }

            index = next;
        }

        var total = (double)ranked.Length;
        var sumSquaredTerms = rankSums.Sum(item =>
        {
            var count = groupCounts[item.Key];
            return count == 0 ? 0 : item.Value * item.Value / count;
        });

        var h = (12.0 / (total * (total + 1.0))) * sumSquaredTerms - (3.0 * (total + 1.0));
        return Math.Max(0, h);
    }

    /// <summary>
    /// Rounds to NumericPrecisionValue significant digits. Non-finite values give empty text and
    /// zero gives "0". Magnitudes of 7 or more, or −5 or less, use G format. Otherwise the value is
    /// rounded away from zero to a step of 10^(magnitude−digits+1). With 3 digits, 1234.5 becomes
    /// "1230" and 0.012345 becomes "0.0123".
    /// </summary>
    private string FormatUserNumber(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return string.Empty;
        }
        if (value == 0)
        {
            return "0";
        }

        var significantDigits = NumericPrecisionValue;
        var magnitude = Math.Floor(Math.Log10(Math.Abs(value)));
        if (magnitude >= 7 || magnitude <= -5)
        {
            return value.ToString($"G{significantDigits.ToString(CultureInfo.InvariantCulture)}", CultureInfo.InvariantCulture);
        }

        var roundingStep = Math.Pow(10, magnitude - significantDigits + 1);
        var rounded = Math.Round(value / roundingStep, MidpointRounding.AwayFromZero) * roundingStep;
        // Magnitude is measured again because rounding can carry into the next power. With 3
        // digits, 999.6 rounds to 1000, and the decimals become clamp(3−1−3) = 0.
        var roundedMagnitude = rounded == 0 ? 0 : Math.Floor(Math.Log10(Math.Abs(rounded)));
        var decimals = Math.Clamp(significantDigits - 1 - (int)roundedMagnitude, 0, 6);
        return TrimTrailingZeros(rounded.ToString($"F{decimals.ToString(CultureInfo.InvariantCulture)}", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Only text with a decimal point is trimmed, so "1200" keeps its zeros while "1.500" becomes
    /// "1.5" and "2.000" becomes "2".
    /// </summary>
    private static string TrimTrailingZeros(string value)
    {
        if (!value.Contains(".", StringComparison.Ordinal))
        {
            return value;
        }

        return value.TrimEnd('0').TrimEnd('.');
    }
    /// <summary>
    /// An undo entry is pushed only when the value actually changes. The text is stored formatted
    /// either way.
    /// </summary>
    public void SetThresholdValue(double value)
    {
        if (!NearlyEqual(ThresholdValueNumber, value))
        {
            PushGateUndo("Marker threshold");
        }
        ThresholdValue = FormatUserNumber(value);
    }

    /// <summary>
    /// The new scheme takes the next unused wavelength and the best source column for it (falling
    /// back to the current column). It also takes the current threshold value and direction and a
    /// unique name.
    /// </summary>
    private void AddThresholdScheme()
    {
        var wavelength = ChooseNextThresholdWavelength();
        var sourceColumn = FirstNonBlank(FindBestThresholdSourceColumn(wavelength), ThresholdSourceColumn);
        var scheme = new ThresholdSchemeViewModel(BuildUniqueThresholdSchemeName(BuildThresholdSchemeName(wavelength)), wavelength, sourceColumn, ThresholdValue, ThresholdDirection);
        ThresholdSchemes.Add(scheme);
        SelectedThresholdScheme = scheme;
        // Remove is refused at one scheme, so its availability changes whenever the count does.
        RemoveThresholdSchemeCommand.RaiseCanExecuteChanged();
    }

    private void DuplicateThresholdScheme()
    {
        if (SelectedThresholdScheme is null)
        {
            return;
        }

        var duplicate = new ThresholdSchemeViewModel(BuildUniqueThresholdSchemeName(SelectedThresholdScheme.Name), SelectedThresholdScheme.Wavelength, SelectedThresholdScheme.SourceColumn, SelectedThresholdScheme.ThresholdValue, SelectedThresholdScheme.Direction);
        ThresholdSchemes.Add(duplicate);
        SelectedThresholdScheme = duplicate;
        RemoveThresholdSchemeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// At least one scheme always remains. The scheme now at the removed index is selected, or the
    /// last one if the last was removed; removing index 2 of 3 selects index 1.
    /// </summary>
    private void RemoveThresholdScheme()
    {
        if (SelectedThresholdScheme is null || ThresholdSchemes.Count <= 1)
        {
            return;
        }

        var currentIndex = ThresholdSchemes.IndexOf(SelectedThresholdScheme);
        ThresholdSchemes.Remove(SelectedThresholdScheme);
        SelectedThresholdScheme = ThresholdSchemes[Math.Clamp(currentIndex, 0, ThresholdSchemes.Count - 1)];
        RemoveThresholdSchemeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Copies the selected scheme into the editable marker fields. _isSyncingThresholdScheme is
    /// raised around the four assignments and lowered before the wavelength notification,
    /// source-column update and preview rebuild.
    /// </summary>
    private void LoadSelectedThresholdScheme()
    {
        if (SelectedThresholdScheme is null)
        {
            return;
        }

        _isSyncingThresholdScheme = true;
        MarkerName = SelectedThresholdScheme.Wavelength;
        ThresholdSourceColumn = SelectedThresholdScheme.SourceColumn;
        ThresholdValue = SelectedThresholdScheme.ThresholdValue;
        ThresholdDirection = SelectedThresholdScheme.Direction;
        _isSyncingThresholdScheme = false;
        OnPropertyChanged(nameof(ThresholdWavelength));
        UpdateThresholdSourceColumnOptions(chooseBestIfMissing: false);
        BuildThresholdPreview();
    }

    /// <summary>
    /// Prefers the first default wavelength not used by any scheme, compared case-insensitively.
    /// When all are taken, it falls back to the first listed wavelength, then the marker name, then
    /// "Marker".
    /// </summary>
    private string ChooseNextThresholdWavelength()
    {
        foreach (var wavelength in GetDefaultThresholdWavelengths())
        {
            if (!ThresholdSchemes.Any(scheme => string.Equals(scheme.Wavelength, wavelength, StringComparison.OrdinalIgnoreCase)))
            {
                return wavelength;
            }
        }

        return FirstNonBlank(ThresholdWavelengths.FirstOrDefault(), MarkerName, "Marker");
    }

    /// <summary>
    /// Lists non-counterstain wavelengths first and counterstain ones last, each group keeping its
    /// original order.
    /// </summary>
    private IEnumerable<string> GetDefaultThresholdWavelengths()
    {
        return ThresholdWavelengths.Where(wavelength => !IsLikelyCounterstainWavelength(wavelength))
            .Concat(ThresholdWavelengths.Where(IsLikelyCounterstainWavelength));
    }

    /// <summary>
    /// Removes non-alphanumerics and upper-cases before comparing, so "dapi" or "W-V-H" match. Null
    /// is treated as empty.
    /// </summary>
    private static bool IsLikelyCounterstainWavelength(string wavelength)
    {
        var normalized = new string((wavelength ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return normalized is "WVH" or "H" or "HOECHST" or "DAPI";
    }

    /// <summary>
    /// Appends " 2", " 3" and so on until no other scheme (excluding ignoredScheme) has the name,
    /// case-insensitively. If "W2+" is taken, the result is "W2+ 2".
    /// </summary>
    private string BuildUniqueThresholdSchemeName(string baseName, ThresholdSchemeViewModel? ignoredScheme = null)
    {
        var cleanBase = FirstNonBlank(baseName, "Marker+");
        var candidate = cleanBase;
        var suffix = 1;
        while (ThresholdSchemes.Any(scheme => !ReferenceEquals(scheme, ignoredScheme) && string.Equals(scheme.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            suffix++;
            candidate = $"{cleanBase} {suffix}";
        }

        return candidate;
    }

    private static string BuildThresholdSchemeName(string wavelength)
        => $"{FirstNonBlank(wavelength, "Marker")}+";

    /// <summary>
    /// Renames only a scheme whose name looks default and whose wavelength is set. The scheme
    /// itself is excluded from the uniqueness check so it can keep its own name.
    /// </summary>
    private void RenameDefaultThresholdSchemeFromWavelength(ThresholdSchemeViewModel? scheme = null)
    {
        scheme ??= SelectedThresholdScheme;
        if (scheme is null || !IsDefaultThresholdSchemeName(scheme.Name) || string.IsNullOrWhiteSpace(scheme.Wavelength))
        {
            return;
        }

        scheme.Name = BuildUniqueThresholdSchemeName(BuildThresholdSchemeName(scheme.Wavelength), scheme);
    }

    /// <summary>
    /// Blank, "Marker", "Marker+", or "Scheme" followed by optional digits (e.g. "Scheme 3") count
    /// as default; "W2+" does not.
    /// </summary>
    private static bool IsDefaultThresholdSchemeName(string? name)
    {
        var value = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        return string.IsNullOrWhiteSpace(value)
            || string.Equals(value, "Marker", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Marker+", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(value, @"^Scheme\s*\d*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// True when the trimmed name equals the automatic name, e.g. "w2+" for wavelength "W2".
    /// </summary>
    private static bool IsAutoThresholdSchemeNameForWavelength(string name, string wavelength)
        => !string.IsNullOrWhiteSpace(wavelength) && string.Equals(name.Trim(), BuildThresholdSchemeName(wavelength), StringComparison.OrdinalIgnoreCase);

    private bool CanAddThresholdToGating()
        => !string.IsNullOrWhiteSpace(ThresholdSourceColumn);

    /// <summary>
    /// Full ranking needs both the last profile and the last sample table; without either, the
    /// options are cleared with a prompt.
    /// </summary>
    private void BuildThresholdCandidateOptions(bool chooseBestIfMissing)
    {
        if (_lastProfile is null || _lastSampleTable is null)
        {
            ClearThresholdCandidateOptions("Inspect a feature table to rank source columns.");
            return;
        }

        var candidates = BuildThresholdColumnCandidates(_lastProfile, _lastSampleTable);
        ApplyThresholdCandidateOptions(_lastProfile, candidates, chooseBestIfMissing, BuildThresholdCandidateSummary(candidates));
    }

    /// <summary>
    /// Skips the work when candidates were already built for this same profile instance, compared
    /// by reference.
    /// </summary>
    private void BuildForegroundThresholdCandidateOptions(bool chooseBestIfMissing)
    {
        if (_lastProfile is null)
        {
            ClearThresholdCandidateOptions("Inspect a feature table to rank source columns.");
            return;
        }

        if (ReferenceEquals(_thresholdCandidateProfile, _lastProfile))
        {
            return;
        }

        BuildFastThresholdCandidateOptions(_lastProfile, chooseBestIfMissing);
    }

    /// <summary>
    /// Works from headers only. Each column is paired with the first channel token it contains, and
    /// columns with no channel or no marker-like token are dropped. Both scores are 0 because no
    /// data is read. Channels come from the profile, or are inferred from the columns when the
    /// profile lists none.
    /// </summary>
    private void BuildFastThresholdCandidateOptions(FeatureTableProfile profile, bool chooseBestIfMissing)
    {
        var channels = profile.ChannelTokens.Count > 0 ? profile.ChannelTokens : FeatureTableSchemaInferer.FindChannelTokens(profile.Columns);
        var candidates = new List<ThresholdColumnCandidate>(profile.Columns.Count);

        foreach (var column in profile.Columns)
        {
            string? channel = null;
            foreach (var candidateChannel in channels)
            {
                if (column.Contains(candidateChannel, StringComparison.OrdinalIgnoreCase))
                {
                    channel = candidateChannel;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(channel) || !LooksLikeThresholdSourceColumn(column))
            {
                continue;
            }

            candidates.Add(new ThresholdColumnCandidate(channel, column, 0, 0));
        }

        var candidateArray = candidates.ToArray();
        ApplyThresholdCandidateOptions(
            profile,
            candidateArray,
            chooseBestIfMissing,
            candidateArray.Length == 0
                ? "No marker-like source columns were found in the feature table headers."
                : $"Listed {candidateArray.Length:N0} marker-like source column(s) from headers; ranking continues in the background.");
    }
}
