/*
 * Renders population and health gates into SVG markup and BMP canvases for chart export, and holds
 * the window's bindable collections, commands, navigation state and the path and metadata-column
 * settings. Both gate renderers first move each gate coordinate from the gate's own linear or
 * log10 scale into the chart's scale through TryConvertChartGatePoint or TryConvertChartGateBound,
 * which both rely on TryConvertChartGateValue, and only then map the result to SVG or pixel space.
 * Choosing a navigation item updates every item's selection flag and the Is*View properties before
 * RefreshSelectedWorkflowView runs. The path and column setters act only when SetProperty reports
 * a real change, and then clear cached state or re-run the refresh steps that depend on that
 * value.
 */
using Avalonia.Media;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core;
using Talbevia.Core.Models;
using Velopack;
using Vd = DocumentFormat.OpenXml.Drawing;
using Wdp = DocumentFormat.OpenXml.Wordprocessing;
using Xdr = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Writes one gate into the SVG builder: a closed, lightly filled path for a polygon gate, or
    /// else a filled rectangle with the gate name drawn at its top-left corner. A polygon gate gets
    /// no name label. An open side of a rectangle (an infinite bound) is drawn at the chart's edge.
    /// A gate with a bound that cannot be converted is left out of the output with no error.
    /// </summary>
    private static void AppendSvgGate(
        StringBuilder builder,
        string name,
        string colorHex,
        PopulationGateShape shape,
        IReadOnlyList<PopulationGatePoint> polygonPoints,
        double xMinimum,
        double xMaximum,
        double yMinimum,
        double yMaximum,
        bool gateUseLog10,
        bool chartUseLog10,
        SvgRect rect,
        ChartBounds bounds,
        double opacity)
    {
        // The gate colour is the colour passed in, with a fixed hex default given as the second
        // candidate; it is escaped with Xml wherever it is written into an attribute.
        var color = FirstNonBlank(colorHex, "#62C7B4");
        // A polygon needs at least three points to enclose an area. A polygon gate with fewer
        // points is not skipped: it falls through and is drawn as a rectangle from the min and max
        // bounds.
        if (shape == PopulationGateShape.Polygon && polygonPoints.Count >= 3)
        {
            var convertedPoints = new List<ChartPoint>();
            foreach (var point in polygonPoints)
            {
                // A point that cannot be converted is dropped on its own rather than failing the
                // whole gate. For example, a point with x = 0 on a linear gate has no log10 value
                // on a log chart and is skipped.
                if (!TryConvertChartGatePoint(point, gateUseLog10, chartUseLog10, out var converted))
                {
                    continue;
                }

                convertedPoints.Add(ToSvgPoint(converted.X, converted.Y, rect, bounds));
            }

            // Dropped points can leave fewer than three, and then nothing is drawn for this gate.
            if (convertedPoints.Count >= 3)
            {
                // Invariant formatting keeps '.' as the decimal separator in any culture, and 0.##
                // rounds to at most two decimals. For example, points (10, 20), (30, 20), (30.456,
                // 40) give "M 10 20 L 30 20 L 30.46 40 Z".
                var data = string.Join(" ",
                    convertedPoints.Select((point, index) => FormattableString.Invariant($"{(index == 0 ? "M" : "L")} {point.X:0.##} {point.Y:0.##}"))) + " Z";
                builder.AppendLine(FormattableString.Invariant($"<path d=\"{data}\" fill=\"{Xml(color)}\" fill-opacity=\"0.10\" stroke=\"{Xml(color)}\" stroke-width=\"2\" opacity=\"{opacity:0.##}\"/>"));
            }

            // A polygon gate always returns here, so it never reaches the rectangle code even when
            // too few points converted to draw anything.
            return;
        }

        // The four bounds are converted one by one, and the || chain stops at the first failure,
        // which skips the whole rectangle. An infinite bound such as an open-ended xMaximum is
        // replaced by the matching chart bound.
        if (!TryConvertChartGateBound(xMinimum, gateUseLog10, chartUseLog10, bounds.XMinimum, out var left) ||
            !TryConvertChartGateBound(xMaximum, gateUseLog10, chartUseLog10, bounds.XMaximum, out var right) ||
            !TryConvertChartGateBound(yMinimum, gateUseLog10, chartUseLog10, bounds.YMinimum, out var bottom) ||
            !TryConvertChartGateBound(yMaximum, gateUseLog10, chartUseLog10, bounds.YMaximum, out var top))
        {
            return;
        }

        // Min and Max put the corners in order even when a gate stores its bounds reversed. The
        // larger data y goes with the point named topLeft, and Math.Abs on width and height keeps
        // them non-negative whichever way ToSvgPoint orients the y axis.
        var topLeft = ToSvgPoint(Math.Min(left, right), Math.Max(bottom, top), rect, bounds);
        var bottomRight = ToSvgPoint(Math.Max(left, right), Math.Min(bottom, top), rect, bounds);
        builder.AppendLine(FormattableString.Invariant($"<rect x=\"{topLeft.X:0.##}\" y=\"{topLeft.Y:0.##}\" width=\"{Math.Abs(bottomRight.X - topLeft.X):0.##}\" height=\"{Math.Abs(bottomRight.Y - topLeft.Y):0.##}\" fill=\"{Xml(color)}\" fill-opacity=\"0.08\" stroke=\"{Xml(color)}\" stroke-width=\"2\" opacity=\"{opacity:0.##}\"/>"));
        // The label sits 4 units right of and 14 units below the rectangle's top-left corner, so
        // it falls inside the gate. The name is escaped so characters such as '<' or '&' do not
        // break the markup.
        builder.AppendLine(FormattableString.Invariant($"<text x=\"{topLeft.X + 4:0.##}\" y=\"{topLeft.Y + 14:0.##}\" fill=\"{Xml(color)}\" font-family=\"Inter, Arial\" font-size=\"10\">{Xml(name)}</text>"));
    }

    /// <summary>
    /// Draws the same gate geometry as AppendSvgGate onto a bitmap canvas, but as outlines only,
    /// with no fill and no name label. The scale conversion and skip rules match the SVG path, so
    /// both exports leave out the same gates.
    /// </summary>
    private static void DrawBmpGate(
        BmpCanvas canvas,
        string colorHex,
        PopulationGateShape shape,
        IReadOnlyList<PopulationGatePoint> polygonPoints,
        double xMinimum,
        double xMaximum,
        double yMinimum,
        double yMaximum,
        bool gateUseLog10,
        bool chartUseLog10,
        PixelRect rect,
        ChartBounds bounds)
    {
        // A colour string that fails to parse falls back to the same default colour, already
        // parsed.
        var color = TryParseColor(FirstNonBlank(colorHex, "#62C7B4"), Color.Parse("#62C7B4"));
        if (shape == PopulationGateShape.Polygon && polygonPoints.Count >= 3)
        {
            var convertedPoints = new List<PixelPointExport>();
            foreach (var point in polygonPoints)
            {
                if (!TryConvertChartGatePoint(point, gateUseLog10, chartUseLog10, out var converted))
                {
                    continue;
                }

                convertedPoints.Add(ToPixelPoint(converted.X, converted.Y, rect, bounds));
            }

            if (convertedPoints.Count >= 3)
            {
                // The modulo closes the outline by joining the last point back to the first. With
                // four points, index 3 pairs with index 0.
                for (var index = 0; index < convertedPoints.Count; index++)
                {
                    var current = convertedPoints[index];
                    var next = convertedPoints[(index + 1) % convertedPoints.Count];
                    canvas.DrawLine(current.X, current.Y, next.X, next.Y, color);
                }
            }

            return;
        }

        if (!TryConvertChartGateBound(xMinimum, gateUseLog10, chartUseLog10, bounds.XMinimum, out var left) ||
            !TryConvertChartGateBound(xMaximum, gateUseLog10, chartUseLog10, bounds.XMaximum, out var right) ||
            !TryConvertChartGateBound(yMinimum, gateUseLog10, chartUseLog10, bounds.YMinimum, out var bottom) ||
            !TryConvertChartGateBound(yMaximum, gateUseLog10, chartUseLog10, bounds.YMaximum, out var top))
        {
            return;
        }

        var topLeft = ToPixelPoint(Math.Min(left, right), Math.Max(bottom, top), rect, bounds);
        var bottomRight = ToPixelPoint(Math.Max(left, right), Math.Min(bottom, top), rect, bounds);
        // Width and height are kept at least 1 pixel, so a gate that collapses to one pixel column
        // or row, or whose pixel difference comes out negative, is still drawn as a visible
        // outline.
        canvas.DrawRectangleOutline(new PixelRect(topLeft.X, topLeft.Y, Math.Max(1, bottomRight.X - topLeft.X), Math.Max(1, bottomRight.Y - topLeft.Y)), color);
    }

    /// <summary>
    /// Converts both coordinates of a gate point between scales. It fails if either coordinate
    /// fails. On failure the out value still holds the unconverted point, which callers ignore.
    /// </summary>
    private static bool TryConvertChartGatePoint(
        PopulationGatePoint point,
        bool fromLog10,
        bool toLog10,
        out PopulationGatePoint converted)
    {
        converted = point;
        if (!TryConvertChartGateValue(point.X, fromLog10, toLog10, out var x) ||
            !TryConvertChartGateValue(point.Y, fromLog10, toLog10, out var y))
        {
            return false;
        }

        converted = new PopulationGatePoint(x, y);
        return true;
    }

    /// <summary>
    /// Moves one coordinate between linear and log10 scale and reports whether the result is
    /// finite. NaN and infinite inputs are rejected. Equal scales return the value unchanged. From
    /// log10, 2 becomes 100, while 400 overflows to infinity and is rejected. To log10, 1000
    /// becomes 3.
    /// </summary>
    private static bool TryConvertChartGateValue(double value, bool fromLog10, bool toLog10, out double converted)
    {
        converted = value;
        if (!double.IsFinite(value))
        {
            return false;
        }

        if (fromLog10 == toLog10)
        {
            return true;
        }

        if (fromLog10)
        {
            converted = Math.Pow(10.0, value);
            return double.IsFinite(converted);
        }

        // Log10 has no real value at zero or below, so such points cannot appear on a log chart.
        if (value <= 0)
        {
            return false;
        }

        converted = Math.Log10(value);
        return double.IsFinite(converted);
    }

    /// <summary>
    /// Converts a rectangle bound, where an infinite value means that side of the gate is open. An
    /// open side takes the given chart bound as it is, with no scale conversion, and is accepted
    /// only if that bound is finite. NaN is not treated as open; it reaches
    /// TryConvertChartGateValue and fails there.
    /// </summary>
    private static bool TryConvertChartGateBound(double value, bool fromLog10, bool toLog10, double fallback, out double converted)
    {
        if (double.IsNegativeInfinity(value) || double.IsPositiveInfinity(value))
        {
            converted = fallback;
            return double.IsFinite(converted);
        }

        return TryConvertChartGateValue(value, fromLog10, toLog10, out converted);
    }

    /// <summary>
    /// Plot-specific density values are used when there are any; otherwise the chart falls back to
    /// the raw distribution values.
    /// </summary>
    private IReadOnlyList<double> GetDensityDistributionChartValues()
    {
        return DensityDistributionPlotValues.Count > 0
            ? DensityDistributionPlotValues
            : DensityDistributionValues;
    }
    /// <summary>
    /// Titles here are matched exactly by the Is*View properties and case-insensitively by the
    /// Settings check in SelectedNavigationItem, so renaming a title also changes which view it
    /// selects. Settings must stay last, because SettingsNavigationItem takes the final entry.
    /// </summary>
    public ObservableCollection<NavigationItemViewModel> NavigationItems { get; } = new()
    {
        new NavigationItemViewModel("Import", "Feature Table Data Import", "Load feature table exports, confirm cell and well IDs, and inspect exact scope.") { Glyph = "↥" },
        new NavigationItemViewModel("Plate map", "Metadata & Plate Map Association", "Associate imported well IDs with metadata tables and plate-map layouts.") { Glyph = "▦" },
        new NavigationItemViewModel("Health", "Cell Image Gating", "Apply image-quality thresholds before downstream analysis.") { Glyph = "⌁" },
        new NavigationItemViewModel("Health gates", "Review Gate Plots", "Review cell-health gate overlays on linked scatter plots.") { Glyph = "▧" },
        new NavigationItemViewModel("Populations", "Cell Population Gating", "Define investigator-selected population gates and classes.") { Glyph = "◌" },
        new NavigationItemViewModel("Density", "Plate Heatmaps", "Compare post-control-gating cell counts across plate layouts.") { Glyph = "◍" },
        new NavigationItemViewModel("Thresholds", "Positivity Thresholds", "Apply thresholds to selected populations or marker channels; reuse schemes across density, aggregation, dose response, and prediction.") { Glyph = "T" },
        new NavigationItemViewModel("Analysis", "Feature Statistics", "Review per-feature per-well summaries from discovered feature columns.") { Glyph = "∫" },
        new NavigationItemViewModel("Aggregation", "Feature Aggregation + Normalization", "Aggregate cells to wells with optional normalization.") { Glyph = "Σ" },
        new NavigationItemViewModel("Aggregated analysis", "Feature Statistics", "Review post-aggregation feature statistics.") { Glyph = "∑" },
        new NavigationItemViewModel("Dose response", "Dose-Response Curve Fits", "Dose-response fitting over numeric featurewise summaries.") { Glyph = "≈" },
        new NavigationItemViewModel("Prediction", "Neural-Network Prediction", "Data, training, parameters, and neural network review.") { Glyph = "✦" },
        new NavigationItemViewModel("Export", "Export + Reproducibility", "Export and reproducibility summary over exported files.") { Glyph = "⇥" },
        new NavigationItemViewModel("Settings", "Diagnostics & Settings", "Diagnostics and settings settings.") { Glyph = "⚙" },
    };

    public ObservableCollection<NavigationItemViewModel> WorkflowNavigationItems { get; }

    /// <summary>
    /// This is the Settings entry only while Settings remains the last item in NavigationItems.
    /// </summary>
    public NavigationItemViewModel SettingsNavigationItem => NavigationItems[^1];

    public ObservableCollection<SelectedAnalysisViewModel> SelectedAnalyses { get; } = new();
    public ObservableCollection<WorkflowStepViewModel> WorkflowSteps { get; } = new();
    public BulkObservableCollection<WellTileViewModel> PlateWells { get; } = new();
    public BulkObservableCollection<ScatterPlotPoint> GatePlotPoints { get; } = new();
    public BulkObservableCollection<ScatterPlotPoint> SelectedScatterPoints { get; } = new();
    public ObservableCollection<SelectedCellViewModel> SelectedCells { get; } = new();
    public BulkObservableCollection<ScatterGateOverlayViewModel> HealthScatterGateOverlays { get; } = new();
    public ObservableCollection<HealthGateStepViewModel> HealthGateSteps { get; } = new();
    public BulkObservableCollection<ScatterPlotPoint> HealthGateStepPlotPoints { get; } = new();
    public BulkObservableCollection<ScatterGateOverlayViewModel> HealthGateStepGateOverlays { get; } = new();
    public ObservableCollection<PopulationGateViewModel> PopulationGates { get; } = new();
    public BulkObservableCollection<ScatterPlotPoint> PopulationPlotPoints { get; } = new();
    public BulkObservableCollection<ScatterGateOverlayViewModel> PopulationScatterGateOverlays { get; } = new();
    public BulkObservableCollection<PopulationSourceOptionViewModel> PopulationSourceOptions { get; } = new();
    public BulkObservableCollection<PopulationClassBarViewModel> PopulationClassBars { get; } = new();
    public BulkObservableCollection<PopulationSegmentViewModel> PopulationLegend { get; } = new();
    public BulkObservableCollection<DensityWellTileViewModel> DensityWells { get; } = new();
    public BulkObservableCollection<double> DensityDistributionValues { get; } = new();
    public BulkObservableCollection<DensityGroupBarViewModel> DensityGroupBars { get; } = new();
    public BulkObservableCollection<string> DensityGroupingColumnOptions { get; } = new();
    public BulkObservableCollection<string> PreviewPlateOptions { get; } = new();
    public BulkObservableCollection<double> ThresholdCphValues { get; } = new();
    public BulkObservableCollection<ThresholdCphSeriesViewModel> ThresholdCphSeries { get; } = new();
    public BulkObservableCollection<ThresholdGroupBarViewModel> ThresholdGroupBars { get; } = new();
    public BulkObservableCollection<ThresholdWellTileViewModel> ThresholdWells { get; } = new();
    public ObservableCollection<ThresholdSchemeViewModel> ThresholdSchemes { get; } = new();
    public BulkObservableCollection<string> ThresholdWavelengths { get; } = new();
    public BulkObservableCollection<string> ThresholdSourceColumnOptions { get; } = new();
    public BulkObservableCollection<string> FeatureColumnOptions { get; } = new();
    /// <summary>
    /// Two fixed choices that cover both sides of a threshold: strictly greater than, or less than
    /// or equal.
    /// </summary>
    public IReadOnlyList<ThresholdDirectionOptionViewModel> ThresholdDirectionOptions { get; } = new[]
    {
        new ThresholdDirectionOptionViewModel(ThresholdDirection.GreaterThan, "Positive if value > threshold"),
        new ThresholdDirectionOptionViewModel(ThresholdDirection.LessThanOrEqual, "Positive if value <= threshold"),
    };
    /// <summary>
    /// Gate shapes offered in the editor; Polygon is the shape the gate renderers draw as a path or
    /// line loop.
    /// </summary>
    public IReadOnlyList<PopulationShapeOptionViewModel> PopulationShapeOptions { get; } = new[]
    {
        new PopulationShapeOptionViewModel(PopulationGateShape.Rectangle, "Rectangle"),
        new PopulationShapeOptionViewModel(PopulationGateShape.Polygon, "Polygon"),
    };
    public BulkObservableCollection<string> MetadataColumns { get; } = new();
    public BulkObservableCollection<string> MetadataClassLayoutColumnOptions { get; } = new();
    public BulkObservableCollection<MetadataClassLayoutOptionViewModel> MetadataClassLayoutOptions { get; } = new();
    public BulkObservableCollection<MlClassCompleteSelectedColumnViewModel> MlClassCompleteSelectedColumnItems { get; } = new();
    public BulkObservableCollection<FeatureGroupViewModel> FeatureGroups { get; } = new();
    public BulkObservableCollection<PredictionClassMetricViewModel> PredictionClassMetrics { get; } = new();
    public BulkObservableCollection<PredictionScoreOnlyClassSummaryViewModel> PredictionScoreOnlyClassSummaries { get; } = new();
    public BulkObservableCollection<PredictionConfusionCellViewModel> PredictionConfusionCells { get; } = new();
    public BulkObservableCollection<PredictionFeatureStatisticViewModel> PredictionFeatureStatistics { get; } = new();
    public BulkObservableCollection<PredictionFeatureGroupViewModel> PredictionFeatureGroups { get; } = new();
    public BulkObservableCollection<PredictionClassRoleViewModel> PredictionClassRoles { get; } = new();
    public BulkObservableCollection<string> PredictionClassColumnOptions { get; } = new();
    public BulkObservableCollection<string> PredictionAnnotationScopeOptions { get; } = new();
    public BulkObservableCollection<PredictionHoldoutUnitOptionViewModel> PredictionHoldoutUnitOptions { get; } = new();
    public BulkObservableCollection<string> DoseResponseDoseColumnOptions { get; } = new();
    public BulkObservableCollection<DoseResponseFeatureOptionViewModel> DoseResponseFeatureOptions { get; } = new();
    public BulkObservableCollection<DoseResponseFitResultViewModel> DoseResponseFits { get; } = new();
    public BulkObservableCollection<MetadataQaItemViewModel> MetadataQaItems { get; } = new();
    public BulkObservableCollection<PlateMapLegendItemViewModel> PlateMapLegend { get; } = new();
    public ObservableCollection<string> ExportedFiles { get; } = new();
    public AnalysisWorkspaceViewModel AnalysisWorkspace { get; }
    public IReadOnlyList<PredictionModelOptionViewModel> PredictionModelOptions { get; }
    public IReadOnlyList<PredictionRankingMethodOptionViewModel> PredictionRankingMethodOptions { get; }
    public IReadOnlyList<PredictionNormalizationOptionViewModel> PredictionNormalizationOptions { get; }
    public ObservableCollection<RoadmapItemViewModel> AdvancedGatingItems { get; }

    public AsyncRelayCommand InspectFeatureTableCommand { get; }
    public AsyncRelayCommand RunAnalysisCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand LoadSettingsCommand { get; }
    public AsyncRelayCommand LoadMetadataCommand { get; }
    public AsyncRelayCommand GenerateMlClassCompleteCommand { get; }
    public RelayCommand AddMlClassCompleteColumnCommand { get; }
    public RelayCommand ApplyManualClassToSelectedWellsCommand { get; }
    public RelayCommand ClearPlateSelectionCommand { get; }
    public RelayCommand ClearSelectedCellsCommand { get; }
    public RelayCommand AddHealthGateCommand { get; }
    public RelayCommand DuplicateHealthGateCommand { get; }
    public RelayCommand RemoveHealthGateCommand { get; }
    public RelayCommand ClearAllGatesCommand { get; }
    public RelayCommand AddPopulationGateCommand { get; }
    public RelayCommand DuplicatePopulationGateCommand { get; }
    public RelayCommand RemovePopulationGateCommand { get; }
    public RelayCommand MovePopulationGateUpCommand { get; }
    public RelayCommand MovePopulationGateDownCommand { get; }
    public RelayCommand UndoGateEditCommand { get; }
    public RelayCommand AddThresholdSchemeCommand { get; }
    public RelayCommand DuplicateThresholdSchemeCommand { get; }
    public RelayCommand RemoveThresholdSchemeCommand { get; }
    public RelayCommand AddThresholdToGatingCommand { get; }
    public RelayCommand SelectTopDoseResponseFeaturesCommand { get; }
    public RelayCommand ClearDoseResponseFeaturesCommand { get; }
    public AsyncRelayCommand RunDoseResponseCommand { get; }
    public AsyncRelayCommand RunPredictionCommand { get; }
    public RelayCommand ShowPredictionProbabilityDensityCommand { get; }
    public RelayCommand ShowPredictionProbabilityCumulativeCommand { get; }
    public RelayCommand ShowPredictionConfusionCountsCommand { get; }
    public RelayCommand ShowPredictionConfusionRowPercentCommand { get; }
    public AsyncRelayCommand RankPredictionFeaturesCommand { get; }
    public RelayCommand ToggleSidebarCommand { get; }
    public RelayCommand NavigateBackCommand { get; }
    public RelayCommand NavigateNextCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    /// <summary>
    /// Currently shown workflow page. Each change updates every item's selection flag and the view
    /// flags, resets the navigation message and next-button state, and refreshes the newly selected
    /// page.
    /// </summary>
    public NavigationItemViewModel? SelectedNavigationItem
    {
        get => _selectedNavigationItem;
        set
        {
            // A disabled item is refused. The notification is raised with the old value still
            // stored, so a bound list reads it again and moves its highlight back to the current
            // page.
            if (value is not null && !value.IsEnabled)
            {
                OnPropertyChanged();
                return;
            }

            // Selecting the same item again raises no notifications and refreshes nothing.
            if (!SetProperty(ref _selectedNavigationItem, value))
            {
                return;
            }

            // Settings is not recorded as the last workflow item, so the stored workflow page
            // stays the one shown before Settings was opened. Clearing the selection leaves it
            // unchanged as well.
            if (value is not null && !string.Equals(value.Title, "Settings", StringComparison.OrdinalIgnoreCase))
            {
                _lastWorkflowNavigationItem = value;
            }

            // Only the item that is the same reference as the new value is marked selected; every
            // other item is cleared, including when the value is null.
            foreach (var item in NavigationItems)
            {
                item.IsSelected = ReferenceEquals(item, value);
            }

            // Every Is*View property reads the selected title, so all of them are raised after
            // each change.
            OnPropertyChanged(nameof(IsImportView));
            OnPropertyChanged(nameof(IsPlateMapView));
            OnPropertyChanged(nameof(IsGatingView));
            OnPropertyChanged(nameof(IsHealthGatesView));
            OnPropertyChanged(nameof(IsPopulationsView));
            OnPropertyChanged(nameof(IsDensityView));
            OnPropertyChanged(nameof(IsThresholdsView));
            OnPropertyChanged(nameof(IsAnalysisView));
            OnPropertyChanged(nameof(IsAggregationView));
            OnPropertyChanged(nameof(IsAggregatedAnalysisView));
            OnPropertyChanged(nameof(IsDoseResponseView));
            OnPropertyChanged(nameof(IsPredictionView));
            OnPropertyChanged(nameof(IsSettingsView));
            OnPropertyChanged(nameof(IsExportView));
            // Back and next availability and the next-button title depend on the new position, so
            // they are refreshed before the page itself. A cleared selection passes a null title.
            NavigationMessage = string.Empty;
            NavigateBackCommand.RaiseCanExecuteChanged();
            NavigateNextCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(NextNavigationTitle));
            RefreshSelectedWorkflowView(value?.Title);
        }
    }

    /// <summary>
    /// Only the view model can change this. Each change pushes ShowLabels to every navigation item
    /// and raises the width, glyph and tooltip properties that derive from it.
    /// </summary>
    public bool IsSidebarExpanded
    {
        get => _isSidebarExpanded;
        private set
        {
            if (SetProperty(ref _isSidebarExpanded, value))
            {
                foreach (var item in NavigationItems)
                {
                    item.ShowLabels = value;
                }

                OnPropertyChanged(nameof(SidebarWidth));
                OnPropertyChanged(nameof(SidebarToggleGlyph));
                OnPropertyChanged(nameof(SidebarToggleTooltip));
            }
        }
    }

    /// <summary>
    /// The expanded sidebar is 220 wide, and the collapsed sidebar is 64 wide.
    /// </summary>
    public double SidebarWidth => IsSidebarExpanded ? 220 : 64;

    public string SidebarToggleGlyph => IsSidebarExpanded ? "‹" : "›";

    public string SidebarToggleTooltip => IsSidebarExpanded
        ? "Collapse workflow navigation"
        : "Expand workflow navigation";

    public string NavigationMessage
    {
        get => _navigationMessage;
        private set
        {
            if (SetProperty(ref _navigationMessage, value))
            {
                OnPropertyChanged(nameof(HasNavigationMessage));
            }
        }
    }

    public bool HasNavigationMessage => !string.IsNullOrWhiteSpace(NavigationMessage);

    /// <summary>
    /// Shows, for example, "Next: Plate map" when the next workflow item is titled Plate map, and
    /// plain "Next" when there is no next item or it has no title.
    /// </summary>
    public string NextNavigationTitle => GetNextWorkflowItem()?.Title is { } title ? $"Next: {title}" : "Next";

    /// <summary>
    /// These comparisons are exact and case-sensitive, unlike the case-insensitive Settings check
    /// in SelectedNavigationItem.
    /// </summary>
    public bool IsImportView => SelectedNavigationItem?.Title == "Import";
    public bool IsPlateMapView => SelectedNavigationItem?.Title == "Plate map";
    public bool IsGatingView => SelectedNavigationItem?.Title == "Health";
    public bool IsHealthGatesView => SelectedNavigationItem?.Title == "Health gates";
    public bool IsPopulationsView => SelectedNavigationItem?.Title == "Populations";
    public bool IsDensityView => SelectedNavigationItem?.Title == "Density";
    public bool IsThresholdsView => SelectedNavigationItem?.Title == "Thresholds";
    public bool IsAnalysisView => SelectedNavigationItem?.Title == "Analysis";
    public bool IsAggregationView => SelectedNavigationItem?.Title == "Aggregation";
    public bool IsAggregatedAnalysisView => SelectedNavigationItem?.Title == "Aggregated analysis";
    public bool IsDoseResponseView => SelectedNavigationItem?.Title == "Dose response";
    public bool IsPredictionView => SelectedNavigationItem?.Title == "Prediction";
    public bool IsSettingsView => SelectedNavigationItem?.Title == "Settings";
    public bool IsExportView => SelectedNavigationItem?.Title == "Export";
    public bool HasDoseResponseFits => DoseResponseFits.Count > 0;
    public bool HasNoDoseResponseFits => !HasDoseResponseFits;
    public bool HasPredictionClassMetrics => PredictionClassMetrics.Count > 0;
    public bool HasNoPredictionClassMetrics => !HasPredictionClassMetrics;
    public bool HasPredictionScoreOnlyClassSummaries => PredictionScoreOnlyClassSummaries.Count > 0;
    /// <summary>
    /// Visualizations count as present if there is any visualization row, or if any
    /// confusion-matrix cell has a nonzero count.
    /// </summary>
    public bool HasPredictionVisualizations =>
        PredictionVisualizationData.RowCount > 0 ||
        PredictionConfusionMatrix.Cells.Any(cell => cell.Count > 0);
    public bool HasNoPredictionVisualizations => !HasPredictionVisualizations;
    public bool HasExportedFiles => ExportedFiles.Count > 0;
    public bool HasNoExportedFiles => !HasExportedFiles;
    public string ApplicationNameDisplay { get; }
    public string ApplicationTagline { get; }
    public string ApplicationVersionDisplay { get; }
    public string ApplicationBuildTooltip { get; }
    public string ManifestPath
    {
        get => _manifestPath;
        set => SetProperty(ref _manifestPath, value);
    }
    /// <summary>
    /// A changed settings path only updates whether the load-settings command can run.
    /// </summary>
    public string SettingsPath
    {
        get => _settingsPath;
        set
        {
            if (SetProperty(ref _settingsPath, value))
            {
                LoadSettingsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// A new feature table path makes everything derived from the previous table out of date. The
    /// background cell load is cancelled first, then the column mapping, profile, sample and
    /// density tables, density preview state, selected cells and image path cache are cleared. The
    /// commands, configuration statuses and navigation availability are updated last, so they see
    /// the cleared state.
    /// </summary>
    public string FeatureTablePath
    {
        get => _featureTablePath;
        set
        {
            if (SetProperty(ref _featureTablePath, value))
            {
                CancelBackgroundCellDataLoad();
                _loadedFeatureColumnMapping = null;
                _lastProfile = null;
                _lastSampleTable = null;
                _lastDensityTable = null;
                _densityPreviewSourcePath = string.Empty;
                _densityPreviewUsesExactFovCounts = false;
                CellDataLoadStatus = "Exact FOV density not loaded.";
                ClearSelectedCells();
                _imageReferencePathCache.Clear();
                ClearHoverImagePreview();
                InspectFeatureTableCommand.RaiseCanExecuteChanged();
                RunAnalysisCommand.RaiseCanExecuteChanged();
                RefreshConfigurationStatuses();
                UpdateNavigationAvailability();
            }
        }
    }

    /// <summary>
    /// A new metadata path re-runs QA and invalidates the class-complete definition. Its defaults
    /// are refreshed with onlyIfEmpty set to true, so values the user already filled in are kept,
    /// unlike the column setters below, which pass false.
    /// </summary>
    public string MetadataPath
    {
        get => _metadataPath;
        set
        {
            if (SetProperty(ref _metadataPath, value))
            {
                LoadMetadataCommand.RaiseCanExecuteChanged();
                GenerateMlClassCompleteCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(MlClassCompletePrimaryPlateMapDisplay));
                BuildMetadataQa();
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteDefaults(onlyIfEmpty: true);
                SavePlateMapMemoryIfReady();
                RefreshConfigurationStatuses();
            }
        }
    }

    /// <summary>
    /// Changing the plate identifier column rebuilds the plate grid from the last profile, which
    /// may be null after a new feature table path. It also queues a metadata preview refresh
    /// without rebuilding threshold candidates and replaces the class-complete defaults. The well,
    /// row and column setters below follow the same sequence.
    /// </summary>
    public string MetadataPlateColumn
    {
        get => _metadataPlateColumn;
        set
        {
            if (SetProperty(ref _metadataPlateColumn, value))
            {
                BuildPlateGrid(_lastProfile);
                QueueMetadataPreviewRefresh(rebuildThresholdCandidates: false);
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteDefaults(onlyIfEmpty: false);
                SavePlateMapMemoryIfReady();
            }
        }
    }

    public string MetadataWellColumn
    {
        get => _metadataWellColumn;
        set
        {
            if (SetProperty(ref _metadataWellColumn, value))
            {
                BuildPlateGrid(_lastProfile);
                QueueMetadataPreviewRefresh(rebuildThresholdCandidates: false);
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteDefaults(onlyIfEmpty: false);
                SavePlateMapMemoryIfReady();
            }
        }
    }

    public string MetadataRowColumn
    {
        get => _metadataRowColumn;
        set
        {
            if (SetProperty(ref _metadataRowColumn, value))
            {
                BuildPlateGrid(_lastProfile);
                QueueMetadataPreviewRefresh(rebuildThresholdCandidates: false);
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteDefaults(onlyIfEmpty: false);
                SavePlateMapMemoryIfReady();
            }
        }
    }

    public string MetadataColumnColumn
    {
        get => _metadataColumnColumn;
        set
        {
            if (SetProperty(ref _metadataColumnColumn, value))
            {
                BuildPlateGrid(_lastProfile);
                QueueMetadataPreviewRefresh(rebuildThresholdCandidates: false);
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteDefaults(onlyIfEmpty: false);
                SavePlateMapMemoryIfReady();
            }
        }
    }

    /// <summary>
    /// The class layout column drives plate colouring, so this setter, unlike the identifier-column
    /// setters, asks the preview refresh to rebuild threshold candidates.
    /// </summary>
    public string MetadataClassLayoutColumn
    {
        get => _metadataClassLayoutColumn;
        set
        {
            if (SetProperty(ref _metadataClassLayoutColumn, value))
            {
                SyncSelectedMetadataClassLayoutOption();
                // The threshold colour column follows the layout column when it is blank, or when
                // it no longer matches any metadata value column, compared case-insensitively. A
                // valid choice the user made is kept.
                if (string.IsNullOrWhiteSpace(ThresholdColorColumn) ||
                    !BuildMetadataValueColumnOptions().Contains(ThresholdColorColumn, StringComparer.OrdinalIgnoreCase))
                {
                    ThresholdColorColumn = value;
                }

                RefreshDensityGroupingColumnOptions();
                BuildPlateGrid(_lastProfile);
                QueueMetadataPreviewRefresh(rebuildThresholdCandidates: true);
                SavePlateMapMemoryIfReady();
            }
        }
    }

    public MetadataClassLayoutOptionViewModel? SelectedMetadataClassLayoutOption
    {
        get => _selectedMetadataClassLayoutOption;
        set
        {
            // The combo box writes back null when the options are replaced and no longer hold the
            // selected item. That null is ignored, so the layout column stays and is synced again.
            if (value is null && !MetadataClassLayoutOptions.Contains(_selectedMetadataClassLayoutOption!))
            {
                return;
            }

            // Setting the column goes back through MetadataClassLayoutColumn, which syncs the
            // selected option. The SetProperty check ends that round trip when the same option
            // comes back. A null value that is allowed through clears the column to an empty
            // string.
            if (SetProperty(ref _selectedMetadataClassLayoutOption, value))
            {
                MetadataClassLayoutColumn = value?.Column ?? string.Empty;
            }
        }
    }

    public string MetadataStatus
    {
        get => _metadataStatus;
        private set => SetProperty(ref _metadataStatus, value);
    }

    public string MlClassCompletePrimaryPlateMapDisplay => DisplayValue(MetadataPath);

    /// <summary>
    /// Changing the additional class-complete files invalidates the current definition and
    /// refreshes its status before the plate-map memory is saved.
    /// </summary>
    public string MlClassCompleteAdditionalFiles
    {
        get => _mlClassCompleteAdditionalFiles;
        set
        {
            if (SetProperty(ref _mlClassCompleteAdditionalFiles, value))
            {
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteCurrentStatus();
                SavePlateMapMemoryIfReady();
            }
        }
    }

    /// <summary>
    /// The text is normalized before comparison, so input that normalizes to the current value
    /// changes nothing. Pseudo columns are invalidated before the column items and layout options
    /// are rebuilt from them.
    /// </summary>
    public string MlClassCompleteSelectedColumns
    {
        get => _mlClassCompleteSelectedColumns;
        set
        {
            var normalized = NormalizeMlClassCompleteColumnText(value);
            if (SetProperty(ref _mlClassCompleteSelectedColumns, normalized))
            {
                InvalidateMetadataPseudoColumns();
                RefreshMlClassCompleteSelectedColumnItems();
                RefreshMetadataClassLayoutOptions();
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteCurrentStatus();
                GenerateMlClassCompleteCommand.RaiseCanExecuteChanged();
                AddMlClassCompleteColumnCommand.RaiseCanExecuteChanged();
                SavePlateMapMemoryIfReady();
            }
        }
    }
}
