/*
 * Turns the window's editable state (file paths, column mapping, seed and health gates, population
 * gates, threshold schemes, density rules and manual plate layout) into one core AnalysisSettings
 * object through BuildSettings, which calls the other Build* helpers. ApplyManualMetadataColumns
 * goes the other way for manual metadata, splitting loaded columns back into
 * _scanLayoutManualMetadataColumns and _manualPlateMap, the same fields BuildManualMetadataColumns
 * reads. Gate output columns and threshold marker names are made unique against per-call sets, so
 * repeated builds from the same state give the same names. The remaining helpers suggest defaults
 * for new gates: bounds from per-axis 2% and 98% quantiles of the data, and colours and names that
 * avoid those already in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Avalonia.Media;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Euclidean distance in RGB space, ignoring alpha; the byte channels are widened to int, so
    /// negative deltas are fine. Black against (90,0,0) gives 90, and the largest possible value is
    /// about 441.7.
    /// </summary>
    private static double ColorDistance(Color left, Color right)
    {
        var deltaR = left.R - right.R;
        var deltaG = left.G - right.G;
        var deltaB = left.B - right.B;
        return Math.Sqrt((deltaR * deltaR) + (deltaG * deltaG) + (deltaB * deltaB));
    }

    /// <summary>
    /// Blank input falls back to "Population". The bare name is tried first, then "Name 2", "Name
    /// 3" and so on, because copyIndex is raised before use. Matching is case-insensitive, so with
    /// gates "CD4" and "cd4 2" the result is "CD4 3".
    /// </summary>
    private string BuildUniquePopulationGateName(string? baseName)
    {
        var normalizedBase = FirstNonBlank(baseName, "Population");
        var candidate = normalizedBase;
        var copyIndex = 1;
        while (PopulationGates.Any(gate =>
                   string.Equals(gate.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            copyIndex++;
            candidate = $"{normalizedBase} {copyIndex}";
        }

        return candidate;
    }

    /// <summary>
    /// Colours that fail to parse become Transparent and are dropped by the alpha filter, so they
    /// never block a palette entry. The first of the 16 palette entries lying at least 90 from
    /// every used colour wins; if all of them are too close, the entry for the current gate count
    /// is returned even though it may clash.
    /// </summary>
    private Color NextPopulationColor()
    {
        var usedColors = PopulationGates
            .Select(gate => TryParseColor(gate.ColorHex, Colors.Transparent))
            .Where(color => color.A > 0)
            .ToArray();

        for (var paletteIndex = 0; paletteIndex < 16; paletteIndex++)
        {
            var candidate = PopulationPalette(paletteIndex);
            if (!usedColors.Any(color => ColorDistance(color, candidate) < 90d))
            {
                return candidate;
            }
        }

        return PopulationPalette(PopulationGates.Count);
    }

    /// <summary>
    /// When source is null it is resolved from the gate's SourceKey. Priority comes from the caller
    /// and also builds Version, so priority 0 gives "ui-population-1". PolygonPoints is copied into
    /// a new array, so later edits to the gate's list do not change the definition.
    /// </summary>
    private static Talbevia.Core.Models.PopulationGateDefinition BuildPopulationGateDefinition(
        PopulationGateViewModel gate,
        int priority,
        string outputColumn,
        PopulationGateSourceContract? source = null)
    {
        source ??= ResolvePopulationGateSource(gate.SourceKey);
        return new Talbevia.Core.Models.PopulationGateDefinition
        {
            Name = FirstNonBlank(gate.Name, "Population"),
            ColorHex = FirstNonBlank(gate.ColorHex, "#62C7B4"),
            OutputColumn = outputColumn,
            AssignmentColumn = "Population_Assignment",
            SourceColumn = source.SourceColumn,
            SourceValue = source.SourceValue,
            SourceName = source.Label,
            OutsideSourceLabel = source.OutsideLabel,
            UnassignedSourceLabel = "Healthy",
            XColumn = gate.XColumn,
            YColumn = gate.YColumn,
            Shape = gate.Shape,
            XMinimum = ParseUnboundedMinimum(gate.XMinimum),
            XMaximum = ParseUnboundedMaximum(gate.XMaximum),
            YMinimum = ParseUnboundedMinimum(gate.YMinimum),
            YMaximum = ParseUnboundedMaximum(gate.YMaximum),
            PolygonPoints = gate.PolygonPoints.ToArray(),
            UseLog10 = gate.UseLog10,
            IncludeBoundary = true,
            Priority = priority,
            Version = $"ui-population-{priority + 1}"
        };
    }

    /// <summary>
    /// Any key other than "all" or "included", null included, maps to the health-gate source. Only
    /// the "all" entry carries a null column and value, which ResolvePopulationGateSourceKey reads
    /// back as "all".
    /// </summary>
    private static PopulationGateSourceContract ResolvePopulationGateSource(string? sourceKey) =>
        sourceKey switch
        {
            "all" => new("all", "All detected cells", null, null, "Outside source"),
            "included" => new("included", "All Health gates", "IncludeInAnalysis", "true", "Debris"),
            _ => new("health", "Health gate", "Population_NuclearGate", "Keep", "Debris")
        };

    /// <summary>
    /// Reverse of ResolvePopulationGateSource. A blank column means "all", "IncludeInAnalysis"
    /// (case-insensitive) means "included", and any other column is treated as "health", so the
    /// three built-in sources survive a save and load.
    /// </summary>
    private static string ResolvePopulationGateSourceKey(Talbevia.Core.Models.PopulationGateDefinition gate)
    {
        if (string.IsNullOrWhiteSpace(gate.SourceColumn))
        {
            return "all";
        }

        return string.Equals(gate.SourceColumn, "IncludeInAnalysis", StringComparison.OrdinalIgnoreCase)
            ? "included"
            : "health";
    }

    /// <summary>
    /// Returns zero bounds if either column is not a numeric column. A row is skipped when either
    /// value is flagged invalid, when log10 is on and either value is zero or negative, or when the
    /// (transformed) value is not finite. Kept pairs are packed into the front of the arrays, with
    /// validCount marking the filled prefix.
    /// </summary>
    private static GateBounds BuildDefaultGateBounds(
        Talbevia.Core.Models.AnalysisTable table,
        string xColumn,
        string yColumn,
        bool useLog10)
    {
        if (!table.TryGetNumericColumn(xColumn, out var xNumericColumn) ||
            !table.TryGetNumericColumn(yColumn, out var yNumericColumn))
        {
            return EmptyGateBounds();
        }

        var xValues = xNumericColumn.Values;
        var xIsValid = xNumericColumn.IsValid;
        var yValues = yNumericColumn.Values;
        var yIsValid = yNumericColumn.IsValid;

        // Sized to the row count as an upper bound; only the first validCount slots are filled and
        // later sorted.
        var transformedX = new double[table.RowCount];
        var transformedY = new double[table.RowCount];
        var validCount = 0;

        for (var rowIndex = 0; rowIndex < table.RowCount; rowIndex++)
        {
            if (!xIsValid[rowIndex] || !yIsValid[rowIndex])
            {
                continue;
            }

            var xValue = xValues[rowIndex];
            var yValue = yValues[rowIndex];

            if (useLog10)
            {
                if (xValue <= 0d || yValue <= 0d)
                {
                    continue;
                }

                xValue = Math.Log10(xValue);
                yValue = Math.Log10(yValue);
            }

            // Checked after the log step so that NaN or infinity coming from the input is rejected
            // as well.
            if (!double.IsFinite(xValue) || !double.IsFinite(yValue))
            {
                continue;
            }

            transformedX[validCount] = xValue;
            transformedY[validCount] = yValue;
            validCount++;
        }

        return BuildSortedGateBounds(transformedX, transformedY, validCount);
    }

    /// <summary>
    /// Same filtering as the whole-table overload, but over the given row indices only; every index
    /// must be within the column arrays.
    /// </summary>
    private static GateBounds BuildDefaultGateBounds(
        Talbevia.Core.Models.AnalysisTable table,
        IReadOnlyList<int> rowIndices,
        string xColumn,
        string yColumn,
        bool useLog10)
    {
        if (!table.TryGetNumericColumn(xColumn, out var xNumericColumn) ||
            !table.TryGetNumericColumn(yColumn, out var yNumericColumn))
        {
            return EmptyGateBounds();
        }

        var xValues = xNumericColumn.Values;
        var xIsValid = xNumericColumn.IsValid;
        var yValues = yNumericColumn.Values;
        var yIsValid = yNumericColumn.IsValid;
        var transformedX = new double[rowIndices.Count];
        var transformedY = new double[rowIndices.Count];
        var validCount = 0;

        foreach (var rowIndex in rowIndices)
        {
            if (!xIsValid[rowIndex] || !yIsValid[rowIndex])
            {
                continue;
            }

            var xValue = xValues[rowIndex];
            var yValue = yValues[rowIndex];

            if (useLog10)
            {
                if (xValue <= 0d || yValue <= 0d)
                {
                    continue;
                }

                xValue = Math.Log10(xValue);
                yValue = Math.Log10(yValue);
            }

            if (!double.IsFinite(xValue) || !double.IsFinite(yValue))
            {
                continue;
            }

            transformedX[validCount] = xValue;
            transformedY[validCount] = yValue;
            validCount++;
        }

        return BuildSortedGateBounds(transformedX, transformedY, validCount);
    }

    /// <summary>
    /// Each axis is sorted on its own, only over the filled prefix, so x/y pairing is lost. That is
    /// harmless here because each axis only needs its own 2% and 98% quantiles, given as X minimum,
    /// X maximum, then Y. No valid rows gives zero bounds.
    /// </summary>
    private static GateBounds BuildSortedGateBounds(double[] xValues, double[] yValues, int validCount)
    {
        if (validCount == 0)
        {
            return EmptyGateBounds();
        }

        Array.Sort(xValues, 0, validCount);
        Array.Sort(yValues, 0, validCount);

        return new GateBounds(
            FormatStaticUserNumber(CalculateSortedQuantile(xValues, validCount, 0.02)),
            FormatStaticUserNumber(CalculateSortedQuantile(xValues, validCount, 0.98)),
            FormatStaticUserNumber(CalculateSortedQuantile(yValues, validCount, 0.02)),
            FormatStaticUserNumber(CalculateSortedQuantile(yValues, validCount, 0.98)));
    }

    /// <summary>
    /// All four bounds get the same formatted zero so the fields still show a number when there is
    /// no data.
    /// </summary>
    private static GateBounds EmptyGateBounds()
    {
        var value = FormatStaticUserNumber(0d);
        return new GateBounds(value, value, value, value);
    }

    /// <summary>
    /// Linear interpolation between neighbouring ranks at position (n-1)*q; valueCount must be at
    /// least 1, which BuildSortedGateBounds guarantees. With n=51 and q=0.02, position 1.0 returns
    /// values[1]. With n=11 and q=0.98, position 9.8 returns values[9] +
    /// 0.8*(values[10]-values[9]).
    /// </summary>
    private static double CalculateSortedQuantile(double[] values, int valueCount, double quantile)
    {
        var position = Math.Clamp((valueCount - 1) * quantile, 0d, valueCount - 1);
        var lowerIndex = (int)Math.Floor(position);
        var upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
        {
            return values[lowerIndex];
        }

        var weight = position - lowerIndex;
        return values[lowerIndex] + (((values[upperIndex] - values[lowerIndex]) * weight));
    }

    /// <summary>
    /// Same interpolation as CalculateSortedQuantile, but it sorts the caller's list in place and
    /// returns 0 for an empty list.
    /// </summary>
    private static double CalculateQuantile(List<double> values, double quantile)
    {
        if (values.Count == 0)
        {
            return 0d;
        }

        values.Sort();
        var position = Math.Clamp((values.Count - 1) * quantile, 0d, values.Count - 1);
        var lowerIndex = (int)Math.Floor(position);
        var upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
        {
            return values[lowerIndex];
        }

        var weight = position - lowerIndex;
        return values[lowerIndex] + (((values[upperIndex] - values[lowerIndex]) * weight));
    }

    /// <summary>
    /// Copies into a new list first so the caller's collection is not reordered. For {7,1,5,3} the
    /// sorted list 1,3,5,7 gives position 1.5, so the median is 3 + 0.5*2 = 4.
    /// </summary>
    private static double CalculateMedian(IReadOnlyCollection<double> values) =>
        CalculateQuantile(values.ToList(), 0.5);

    private Talbevia.Core.Models.AnalysisSettings BuildSettings()
    {
        // Materialised once because the lazy iterator's result is used twice, for the
        // marker-column dictionary and for Thresholds.
        var thresholds = BuildThresholdDefinitionsFromSchemes().ToArray();
        var groupingColumns = BuildSelectedMetadataGroupingColumns();
        var metadata = BuildMetadataMapping();
        // The mapping inferred from the last profile takes precedence over the one loaded with the
        // feature table; when both are null, every column falls back to its default name.
        var columns = _lastProfile?.InferredMapping ?? _loadedFeatureColumnMapping;
        var featureFilePaths = ResolveAnalysisFeatureFilePaths();

        // Marker names are already unique case-insensitively, so ToDictionary cannot meet a
        // duplicate key. The output root is normalised only when not blank. The nuclear area and
        // intensity columns reuse the seed gate's X and Y axes, and the field-of-view grid is
        // fixed at four columns of 2048 by 2048 fields numbered from 1.
        return new Talbevia.Core.Models.AnalysisSettings
        {
            Manifest = new Talbevia.Core.Models.DatasetManifest
            {
                DatasetName = DatasetName,
                FeatureFilePaths = featureFilePaths,
                MetadataFilePath = string.IsNullOrWhiteSpace(MetadataPath) ? null : MetadataPath,
                MlClassComplete = null,
                OutputRoot = string.IsNullOrWhiteSpace(OutputFolderPath)
                    ? OutputFolderPath
                    : Talbevia.Core.Services.TalbeviaOutputPath.NormalizeOutputRoot(OutputFolderPath)
            },
            FeatureColumns = new Talbevia.Core.Models.FeatureColumnMapping
            {
                PlateColumn = FirstNonBlank(columns?.PlateColumn, "PlateID"),
                WellColumn = FirstNonBlank(columns?.WellColumn, "WELL LABEL"),
                RowColumn = BlankToNull(FirstNonBlank(columns?.RowColumn, "ROW")),
                ColumnColumn = BlankToNull(FirstNonBlank(columns?.ColumnColumn, "COLUMN")),
                FieldColumn = BlankToNull(FirstNonBlank(columns?.FieldColumn, "FOV")),
                ImageColumn = BlankToNull(columns?.ImageColumn),
                NuclearAreaColumn = GateXColumn,
                NuclearIntensityColumn = GateYColumn,
                MarkerIntensityColumns = thresholds.Length == 0
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    : thresholds.ToDictionary(
                        threshold => threshold.MarkerName,
                        threshold => threshold.SourceColumn,
                        StringComparer.OrdinalIgnoreCase)
            },
            Metadata = metadata,
            Gates = BuildGateDefinitions(),
            PopulationGates = BuildPopulationGateDefinitions(),
            UseGatedAreaOnly = UseGatedAreaOnly,
            ManualMetadataColumns = BuildManualMetadataColumns(),
            DensityQcRules = BuildDensityQcRules(),
            FieldOfViewSpatialSummary = new Talbevia.Core.Models.FieldOfViewSpatialSummaryOptions
            {
                PlateColumn = "Talbevia_Plate",
                WellColumn = "Talbevia_Well",
                FieldOfViewColumn = "Talbevia_FOV",
                CellCountColumn = "CELLSPERFIELD",
                GridLayout = new Talbevia.Core.Models.FieldOfViewGridLayout
                {
                    Columns = 4,
                    FieldWidth = 2048d,
                    FieldHeight = 2048d,
                    FirstFieldIndex = 1
                }
            },
            Thresholds = thresholds,
            SummaryGroupingColumns = groupingColumns,
            PlotConfigurations = BuildPlotConfigurations(),
            AnalysisWorkspace = AnalysisWorkspace.ToModel(),
            Aggregation = GetAggregationDefinitionForSettings(),
            AggregatedAnalysisWorkspace = AggregatedAnalysisWorkspace.ToModel()
        };
    }

    /// <summary>
    /// Manifest paths are trimmed, blanks dropped and duplicates removed case-insensitively,
    /// keeping the first spelling. The current feature table is put first unless already listed.
    /// Manifest [" a.csv", "A.CSV", "b.csv"] with table "c.csv" gives [c.csv, a.csv, b.csv]. With
    /// no usable paths at all, FeatureTablePath is returned alone, untrimmed.
    /// </summary>
    private IReadOnlyList<string> ResolveAnalysisFeatureFilePaths()
    {
        var selectedPaths = (_launchManifest?.SelectedAnalyses ?? Array.Empty<Talbevia.Core.Models.SelectedAnalysisManifestItem>())
            .SelectMany(item => item.FeatureTablePaths)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!string.IsNullOrWhiteSpace(FeatureTablePath) &&
            !selectedPaths.Contains(FeatureTablePath.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            selectedPaths.Insert(0, FeatureTablePath.Trim());
        }

        return selectedPaths.Count > 0 ? selectedPaths : [FeatureTablePath];
    }

    /// <summary>
    /// Returns no rules when density labels are off; otherwise returns one rule whose limits come
    /// from the current minimum and maximum cell count values.
    /// </summary>
    private IReadOnlyList<Talbevia.Core.Models.DensityQcRule> BuildDensityQcRules()
    {
        if (!ExportDensityQcLabels)
        {
            return Array.Empty<Talbevia.Core.Models.DensityQcRule>();
        }

        return new[]
        {
            new Talbevia.Core.Models.DensityQcRule
            {
                Name = "FieldDensity",
                MinimumCellCount = DensityMinimumCellCountValue,
                MaximumCellCount = DensityMaximumCellCountValue,
                TooSparseLabel = "Sparse",
                AcceptableLabel = "Acceptable",
                TooDenseLabel = "Dense",
                Version = "loaded-density-1"
            }
        };
    }

    /// <summary>
    /// Starts from scan-layout columns that have a name and at least one value. When the manual
    /// plate map has entries, it becomes one more column: blank keys or values are dropped, entries
    /// are ordered by key, and each key is split into plate and well.
    /// </summary>
    private IReadOnlyList<Talbevia.Core.Models.ManualMetadataColumnDefinition> BuildManualMetadataColumns()
    {
        var columns = _scanLayoutManualMetadataColumns
            .Where(column => !string.IsNullOrWhiteSpace(column.Name) && column.Values.Count > 0)
            .ToList();

        if (_manualPlateMap.Count == 0)
        {
            return columns;
        }

        // The null-conditional chain yields null when there is no profile, and the ?? turns that
        // into an empty array.
        var plates = _lastProfile?.PlateIds
            .Where(plate => !string.IsNullOrWhiteSpace(plate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();
        // A key without a plate is pinned to the only plate when the profile has exactly one
        // distinct plate id; otherwise its plate stays null.
        var fallbackPlate = plates.Length == 1 ? plates[0] : null;
        var manualColumn = new Talbevia.Core.Models.ManualMetadataColumnDefinition
        {
            Name = ManualClassLayoutMetadataColumn,
            Values = _manualPlateMap
                .Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value))
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item =>
                {
                    var (plate, well) = ParseManualAssignmentKey(item.Key);
                    return new Talbevia.Core.Models.ManualMetadataValueDefinition
                    {
                        Plate = plate ?? fallbackPlate,
                        Well = well,
                        Value = item.Value
                    };
                })
                .ToArray()
        };

        // Removing any same-named column first means the class-layout column appears exactly once,
        // always last.
        columns.RemoveAll(column => string.Equals(column.Name, manualColumn.Name, StringComparison.OrdinalIgnoreCase));
        columns.Add(manualColumn);
        return columns;
    }

    /// <summary>
    /// Non-class-layout columns always replace the scan-layout list. Without a class-layout column
    /// the method returns early, leaving _manualPlateMap as it was and skipping the refresh.
    /// </summary>
    private void ApplyManualMetadataColumns(
        IReadOnlyList<Talbevia.Core.Models.ManualMetadataColumnDefinition> columns)
    {
        _scanLayoutManualMetadataColumns = columns
            .Where(column => !string.Equals(column.Name, ManualClassLayoutMetadataColumn, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var manualColumn = columns.FirstOrDefault(column =>
            string.Equals(column.Name, ManualClassLayoutMetadataColumn, StringComparison.OrdinalIgnoreCase));
        if (manualColumn is null)
        {
            return;
        }

        // The map is rebuilt from scratch. Values are trimmed, and a later value whose plate and
        // well build the same key overwrites an earlier one.
        _manualPlateMap.Clear();
        foreach (var value in manualColumn.Values.Where(value =>
                     !string.IsNullOrWhiteSpace(value.Well) &&
                     !string.IsNullOrWhiteSpace(value.Value)))
        {
            var key = BuildManualAssignmentKey(value.Plate, value.Well);
            if (!string.IsNullOrWhiteSpace(key))
            {
                _manualPlateMap[key] = value.Value.Trim();
            }
        }

        // Runs after the map is filled, because both the class-layout options and the plate grid
        // are rebuilt from it.
        RefreshMetadataClassLayoutOptions();
        BuildPlateGrid(_lastProfile);
    }

    /// <summary>
    /// Returns an empty string instead of throwing when the well label cannot be parsed.
    /// </summary>
    private static string NormalizeManualWell(string well)
    {
        return Talbevia.Core.Services.WellLabelNormalizer.TryParseWell(well, out var position)
            ? position.NormalizedWell
            : string.Empty;
    }

    /// <summary>
    /// The seed gate is added first, only when both axis columns are set, and takes its bounds from
    /// the *Value properties rather than parsed text.
    /// </summary>
    private IReadOnlyList<Talbevia.Core.Models.GateDefinition> BuildGateDefinitions()
    {
        var gates = new List<Talbevia.Core.Models.GateDefinition>();
        if (!string.IsNullOrWhiteSpace(GateXColumn) && !string.IsNullOrWhiteSpace(GateYColumn))
        {
            gates.Add(new Talbevia.Core.Models.GateDefinition
            {
                Name = "NuclearSeed",
                PopulationLabel = "Keep",
                OutsideLabel = "OutsideNuclearGate",
                OutputColumn = "Population_NuclearGate",
                XColumn = GateXColumn,
                YColumn = GateYColumn,
                XMinimum = GateXMinimumValue,
                XMaximum = GateXMaximumValue,
                YMinimum = GateYMinimumValue,
                YMaximum = GateYMaximumValue,
                UseLog10 = GateUseLog10,
                IncludeBoundary = true,
                Version = "ui-seed-1"
            });
        }

        // Counts only the health steps actually emitted, so default names and versions stay
        // consecutive even when steps are skipped.
        var healthGateIndex = 0;
        // Seeded with the seed gate's column even when no seed gate was added, so a health step
        // named "NuclearGate" gets a suffixed column instead.
        var usedOutputColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Population_NuclearGate"
        };
        // Disabled steps and steps missing an axis column produce no gate. The outside label is
        // built from the normalised step name and, unlike the output column, is not made unique.
        foreach (var step in HealthGateSteps.Where(step => step.IsEnabled))
        {
            if (string.IsNullOrWhiteSpace(step.XColumn) || string.IsNullOrWhiteSpace(step.YColumn))
            {
                continue;
            }

            healthGateIndex += 1;
            var outputColumn = BuildUniqueOutputColumn(
                "Population_" + NormalizeIdentifier(step.Name, "HealthGate"),
                usedOutputColumns);

            gates.Add(new Talbevia.Core.Models.GateDefinition
            {
                Name = FirstNonBlank(step.Name, $"HealthGate{healthGateIndex}"),
                PopulationLabel = "Keep",
                OutsideLabel = "Outside" + NormalizeIdentifier(step.Name, "HealthGate"),
                OutputColumn = outputColumn,
                XColumn = step.XColumn,
                YColumn = step.YColumn,
                XMinimum = ParseUnboundedMinimum(step.XMinimum),
                XMaximum = ParseUnboundedMaximum(step.XMaximum),
                YMinimum = ParseUnboundedMinimum(step.YMinimum),
                YMaximum = ParseUnboundedMaximum(step.YMaximum),
                UseLog10 = step.UseLog10,
                IncludeBoundary = true,
                Version = $"ui-health-{healthGateIndex}"
            });
        }

        return gates;
    }

    /// <summary>
    /// Gates missing an axis column, and polygons with fewer than three points, are skipped.
    /// Priority is the position in PopulationGates, not a count of kept gates, so keeping gates 0
    /// and 2 gives priorities 0 and 2 and versions ui-population-1 and ui-population-3.
    /// </summary>
    private IReadOnlyList<Talbevia.Core.Models.PopulationGateDefinition> BuildPopulationGateDefinitions()
    {
        // Seeded with the assignment column every population gate writes to, so no gate output
        // column can take that name.
        var usedOutputColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Population_Assignment"
        };
        var gates = new List<Talbevia.Core.Models.PopulationGateDefinition>();

        for (var index = 0; index < PopulationGates.Count; index++)
        {
            var gate = PopulationGates[index];
            if (string.IsNullOrWhiteSpace(gate.XColumn) || string.IsNullOrWhiteSpace(gate.YColumn))
            {
                continue;
            }

            if (gate.Shape == Talbevia.Core.Models.PopulationGateShape.Polygon && gate.PolygonPoints.Count < 3)
            {
                continue;
            }

            var outputColumn = BuildUniqueOutputColumn(
                "Population_" + NormalizeIdentifier(gate.Name, "Gate"),
                usedOutputColumns);
            var source = ResolvePopulationGateSource(gate.SourceKey);
            gates.Add(BuildPopulationGateDefinition(gate, index, outputColumn, source));
        }

        return gates;
    }

    /// <summary>
    /// A lazy iterator that starts from fresh state on each enumeration. Schemes without a source
    /// column are skipped and do not advance the version index, and an unparsable threshold value
    /// becomes 0.
    /// </summary>
    private IEnumerable<Talbevia.Core.Models.ThresholdDefinition> BuildThresholdDefinitionsFromSchemes()
    {
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var scheme in ThresholdSchemes)
        {
            if (string.IsNullOrWhiteSpace(scheme.SourceColumn))
            {
                continue;
            }

            index++;
            // Names are unique case-insensitively across this enumeration, and each name doubles
            // as its ThresholdGroup.
            var thresholdName = BuildUniqueThresholdMarkerName(ResolveThresholdMarkerName(scheme), usedNames);

            yield return new Talbevia.Core.Models.ThresholdDefinition
            {
                MarkerName = thresholdName,
                SourceColumn = scheme.SourceColumn,
                Threshold = ParseDouble(scheme.ThresholdValue, 0d),
                Direction = scheme.Direction,
                ThresholdGroup = thresholdName,
                Version = $"ui-threshold-{index}"
            };
        }
    }

    /// <summary>
    /// A scheme still carrying a default name prefers its wavelength; a renamed one prefers its own
    /// name. "Marker" is the last fallback for both.
    /// </summary>
    private string ResolveThresholdMarkerName(ThresholdSchemeViewModel scheme)
    {
        return IsDefaultThresholdSchemeName(scheme.Name)
            ? FirstNonBlank(scheme.Wavelength, scheme.Name, "Marker")
            : FirstNonBlank(scheme.Name, scheme.Wavelength, "Marker");
    }

    /// <summary>
    /// Blank requests become "Marker", and the name is trimmed. Add both tests and reserves the
    /// name, so the returned name is already in usedNames. With "DAPI" used, a request for "dapi"
    /// returns "dapi_2" under the case-insensitive set the caller passes.
    /// </summary>
    private static string BuildUniqueThresholdMarkerName(string requestedName, ISet<string> usedNames)
    {
        var normalizedBase = string.IsNullOrWhiteSpace(requestedName) ? "Marker" : requestedName.Trim();
        var candidate = normalizedBase;
        var copyIndex = 1;
        while (!usedNames.Add(candidate))
        {
            copyIndex++;
            candidate = $"{normalizedBase}_{copyIndex}";
        }

        return candidate;
    }
}
