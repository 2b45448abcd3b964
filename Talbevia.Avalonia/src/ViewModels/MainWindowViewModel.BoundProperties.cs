/*
 * Holds the main window view model's bindable properties. Nearly every writable setter stores its
 * value through SetProperty and, only when the value actually changed, runs the follow-up work: it
 * re-queries commands, rebuilds previews, refreshes overlays and saves plate-map memory.
 * Getter-only members compute display text, visibility flags and plot bounds from other state each
 * time they are read. Flags such as _isApplyingPrimaryGateBounds, _isInferringHealthGates,
 * _isApplyingFeatureProfile and _isSyncingThresholdScheme cut these steps short during bulk
 * updates. The threshold properties copy each value into SelectedThresholdScheme, so the editor
 * fields and the selected scheme stay in step.
 */
using System.Data;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core;
using Talbevia.Core.Models;
using AvaloniaBitmap = global::Avalonia.Media.Imaging.Bitmap;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Changing the pending column only re-queries whether the add command can run. Unlike the join
    /// keys, derived columns and output path below, it does not invalidate the class-complete
    /// definition or save plate-map memory.
    /// </summary>
    public string MlClassCompleteColumnToAdd
    {
        get => _mlClassCompleteColumnToAdd;
        set
        {
            if (SetProperty(ref _mlClassCompleteColumnToAdd, value))
            {
                AddMlClassCompleteColumnCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string MlClassCompleteJoinKeys
    {
        get => _mlClassCompleteJoinKeys;
        set
        {
            // On a real change, the definition is invalidated first, then the generate command is
            // re-queried, and then the plate-map memory save is requested.
            if (SetProperty(ref _mlClassCompleteJoinKeys, value))
            {
                InvalidateMlClassCompleteDefinition();
                GenerateMlClassCompleteCommand.RaiseCanExecuteChanged();
                SavePlateMapMemoryIfReady(true);
            }
        }
    }

    public string MlClassCompleteDerivedColumns
    {
        get => _mlClassCompleteDerivedColumns;
        set
        {
            // Derived columns also change the metadata pseudo-columns. Both invalidations run
            // before RefreshMetadataClassLayoutOptions, so the refresh comes after the old
            // pseudo-columns and definition have been dropped.
            if (SetProperty(ref _mlClassCompleteDerivedColumns, value))
            {
                InvalidateMetadataPseudoColumns();
                InvalidateMlClassCompleteDefinition();
                RefreshMetadataClassLayoutOptions();
                SavePlateMapMemoryIfReady(true);
            }
        }
    }

    public string MlClassCompleteOutputPath
    {
        get => _mlClassCompleteOutputPath;
        set
        {
            // Besides invalidating the definition, a new output path refreshes the current status
            // text before the save is requested.
            if (SetProperty(ref _mlClassCompleteOutputPath, value))
            {
                InvalidateMlClassCompleteDefinition();
                RefreshMlClassCompleteCurrentStatus();
                SavePlateMapMemoryIfReady(true);
            }
        }
    }

    public string MlClassCompleteStatus
    {
        get => _mlClassCompleteStatus;
        // Only this view model can set the status; bindings see it as read-only.
        private set => SetProperty(ref _mlClassCompleteStatus, value);
    }

    public string MlClassCompleteSelectedColumnsSummary
    {
        // Computed on every read with no backing field, so bindings update only when a change
        // notification for this name is raised. N0 formats the count with group separators, for
        // example 1234 shows as "1,234" in an English culture.
        get
        {
            return MlClassCompleteSelectedColumnItems.Count == 0
                ? "No class-complete source columns selected."
                : $"{MlClassCompleteSelectedColumnItems.Count:N0} source column(s) selected in order.";
        }
    }

    public string ManualClassLayout
    {
        get => _manualClassLayout;
        set => SetProperty(ref _manualClassLayout, value);
    }

    public string ManualPlateScopeStatus
    {
        get
        {
            // When ManualAssignmentNeedsSpecificPlate is true, the text asks for a single plate.
            // Otherwise it names the resolved plate, or falls back to "all plates" when
            // FirstNonBlank gets a blank plate. SelectedPreviewPlate raises this property's change
            // notification.
            return ManualAssignmentNeedsSpecificPlate()
                ? "Choose one preview plate before coloring selected wells in a multi-plate dataset."
                : $"Manual classes apply to {FirstNonBlank(ResolveManualAssignmentPlate(), "all plates")}.";
        }
    }

    public string SegmentationSettingsLine
    {
        get => _segmentationSettingsLine;
        private set => SetProperty(ref _segmentationSettingsLine, value);
    }

    public string OutputFolderPath
    {
        get => _outputFolderPath;
        set
        {
            // The output folder affects run, aggregation and navigation, so all three are
            // re-evaluated after a change.
            if (SetProperty(ref _outputFolderPath, value))
            {
                RunAnalysisCommand.RaiseCanExecuteChanged();
                RaiseAggregationCommandState();
                UpdateNavigationAvailability();
            }
        }
    }

    public string ImageSearchFolderPath
    {
        get => _imageSearchFolderPath;
        set
        {
            // Cached image reference paths are cleared before anything else. Any hover preview is
            // dropped so it cannot keep showing an image found under the previous folder.
            if (SetProperty(ref _imageSearchFolderPath, value))
            {
                _imageReferencePathCache.Clear();
                ClearHoverImagePreview();
                SavePlateMapMemoryIfReady(true);
            }
        }
    }

    public string DatasetName
    {
        get => _datasetName;
        set => SetProperty(ref _datasetName, value);
    }

    public string DatasetSubtitle
    {
        get => _datasetSubtitle;
        private set => SetProperty(ref _datasetSubtitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public string ProjectId
    {
        get => _projectId;
        private set => SetProperty(ref _projectId, value);
    }

    public string AnalysisId
    {
        get => _analysisId;
        private set => SetProperty(ref _analysisId, value);
    }

    public string SourceLine
    {
        get => _sourceLine;
        private set => SetProperty(ref _sourceLine, value);
    }

    public string SourceLineTooltip
    {
        get => _sourceLineTooltip;
        private set => SetProperty(ref _sourceLineTooltip, value);
    }

    public string ManifestLoadedAt
    {
        get => _manifestLoadedAt;
        private set => SetProperty(ref _manifestLoadedAt, value);
    }

    public string TableShape
    {
        get => _tableShape;
        private set => SetProperty(ref _tableShape, value);
    }

    public string ChannelsLine
    {
        get => _channelsLine;
        private set => SetProperty(ref _channelsLine, value);
    }

    public string PlateIdsLine
    {
        get => _plateIdsLine;
        private set => SetProperty(ref _plateIdsLine, value);
    }

    public string FieldOfViewLine
    {
        get => _fieldOfViewLine;
        private set => SetProperty(ref _fieldOfViewLine, value);
    }

    public string GateXColumn
    {
        get => _gateXColumn;
        // Either axis column change goes through the same OnGateAxisChanged handler as the log10
        // toggle.
        set
        {
            if (SetProperty(ref _gateXColumn, value))
            {
                OnGateAxisChanged();
            }
        }
    }

    public string GateYColumn
    {
        get => _gateYColumn;
        set
        {
            if (SetProperty(ref _gateYColumn, value))
            {
                OnGateAxisChanged();
            }
        }
    }

    public string GateXMinimum
    {
        get => _gateXMinimum;
        set
        {
            // While _isApplyingPrimaryGateBounds is set, the new text is still stored and
            // notified, but OnGateBoundsChanged is skipped. This lets several bounds be written
            // together without a handler run for each one. The same guard appears on all four
            // bound setters.
            if (SetProperty(ref _gateXMinimum, value) && !_isApplyingPrimaryGateBounds)
            {
                OnGateBoundsChanged();
            }
        }
    }

    public string GateXMaximum
    {
        get => _gateXMaximum;
        set
        {
            if (SetProperty(ref _gateXMaximum, value) && !_isApplyingPrimaryGateBounds)
            {
                OnGateBoundsChanged();
            }
        }
    }

    public string GateYMinimum
    {
        get => _gateYMinimum;
        set
        {
            if (SetProperty(ref _gateYMinimum, value) && !_isApplyingPrimaryGateBounds)
            {
                OnGateBoundsChanged();
            }
        }
    }

    public string GateYMaximum
    {
        get => _gateYMaximum;
        set
        {
            if (SetProperty(ref _gateYMaximum, value) && !_isApplyingPrimaryGateBounds)
            {
                OnGateBoundsChanged();
            }
        }
    }

    public bool GateUseLog10
    {
        get => _gateUseLog10;
        set
        {
            // The old flag is captured before SetProperty overwrites the field.
            // TransformPrimaryGateBounds needs both the old and the new scale to convert the
            // bounds, and it runs before OnGateAxisChanged reacts.
            var previous = _gateUseLog10;
            if (SetProperty(ref _gateUseLog10, value))
            {
                TransformPrimaryGateBounds(previous, value);
                OnGateAxisChanged();
            }
        }
    }

    /// <summary>
    /// Each bound is parsed from its text on every read with its own second argument: 1 and 4 for
    /// X, 1 and 6 for Y.
    /// </summary>
    public double GateXMinimumValue => ParseDouble(GateXMinimum, 1);

    public double GateXMaximumValue => ParseDouble(GateXMaximum, 4);

    public double GateYMinimumValue => ParseDouble(GateYMinimum, 1);

    public double GateYMaximumValue => ParseDouble(GateYMaximum, 6);

    /// <summary>
    /// A blank column shows a generic axis name instead of an empty label.
    /// </summary>
    public string GateXAxisLabel => string.IsNullOrWhiteSpace(GateXColumn) ? "X axis" : GateXColumn;

    public string GateYAxisLabel => string.IsNullOrWhiteSpace(GateYColumn) ? "Y axis" : GateYColumn;

    public double GatePointOpacity
    {
        get => _gatePointOpacity;
        // The clamped value is what gets stored, so a binding that pushes 0 stores 0.05 and one
        // that pushes 3 stores 1.0.
        set => SetProperty(ref _gatePointOpacity, Math.Clamp(value, 0.05, 1.0));
    }

    public double GatePointSize
    {
        get => _gatePointSize;
        // Size is kept within 1 to 6. For example, 0.5 becomes 1.0 and 9 becomes 6.0.
        set => SetProperty(ref _gatePointSize, Math.Clamp(value, 1.0, 6.0));
    }

    public bool GateAutoFitView
    {
        get => _gateAutoFitView;
        set => SetProperty(ref _gateAutoFitView, value);
    }

    public bool HealthGateStepAutoFitView
    {
        get => _healthGateStepAutoFitView;
        set => SetProperty(ref _healthGateStepAutoFitView, value);
    }

    /// <summary>
    /// With no step selected, the plot uses 0 to 1. Otherwise the step's bound text is resolved
    /// from its log10 flag, a fallback of 0, and the X coordinates of the current
    /// HealthGateStepPlotPoints. The projection is rebuilt on every read, so the result follows the
    /// latest points.
    /// </summary>
    public double HealthGateStepXMinimumValue => SelectedHealthGateStep == null
        ? 0
        : ParseUnboundedMinimumForPlot(
            SelectedHealthGateStep.XMinimum,
            HealthGateStepPlotPoints.Select(point => point.X),
            SelectedHealthGateStep.UseLog10,
            0);

    public double HealthGateStepXMaximumValue => SelectedHealthGateStep == null
        ? 1
        : ParseUnboundedMaximumForPlot(
            SelectedHealthGateStep.XMaximum,
            HealthGateStepPlotPoints.Select(point => point.X),
            SelectedHealthGateStep.UseLog10,
            1);

    public double HealthGateStepYMinimumValue => SelectedHealthGateStep == null
        ? 0
        : ParseUnboundedMinimumForPlot(
            SelectedHealthGateStep.YMinimum,
            HealthGateStepPlotPoints.Select(point => point.Y),
            SelectedHealthGateStep.UseLog10,
            0);

    public double HealthGateStepYMaximumValue => SelectedHealthGateStep == null
        ? 1
        : ParseUnboundedMaximumForPlot(
            SelectedHealthGateStep.YMaximum,
            HealthGateStepPlotPoints.Select(point => point.Y),
            SelectedHealthGateStep.UseLog10,
            1);

    /// <summary>
    /// The null-forgiving operator is safe here because IsNullOrWhiteSpace returns true for a null
    /// column. That includes the case where no step is selected.
    /// </summary>
    public string HealthGateStepXAxisLabel => string.IsNullOrWhiteSpace(SelectedHealthGateStep?.XColumn) ? "X axis" : SelectedHealthGateStep!.XColumn;

    public string HealthGateStepYAxisLabel => string.IsNullOrWhiteSpace(SelectedHealthGateStep?.YColumn) ? "Y axis" : SelectedHealthGateStep!.YColumn;

    public bool UseGatedAreaOnly
    {
        get => _useGatedAreaOnly;
        set
        {
            // The order matters here. The label is notified, the health-gate preview is rebuilt,
            // gate-dependent previews are marked dirty, and the threshold preview is rebuilt at
            // once. Only then are the visible previews refreshed and a deferred save queued.
            if (SetProperty(ref _useGatedAreaOnly, value))
            {
                OnPropertyChanged(nameof(AnalysisCellScopeLabel));
                BuildHealthGatePreview();
                MarkGateDependentPreviewsDirty();
                BuildThresholdPreview();
                // The threshold preview has just been rebuilt, so its dirty flag is cleared before
                // the refresh below.
                _thresholdPreviewDirty = false;
                RefreshVisibleGateDependentPreviews();
                QueuePlateMapMemorySave();
            }
        }
    }

    public string AnalysisCellScopeLabel
    {
        get
        {
            return UseGatedAreaOnly
                ? "Use Health-gated cells only"
                : "Use all cells";
        }
    }

    public bool EnableHoverImagePreview
    {
        get => _enableHoverImagePreview;
        set
        {
            if (SetProperty(ref _enableHoverImagePreview, value))
            {
                // Turning the preview off first invalidates any pending request, then clears what
                // is shown. Turning it on clears nothing. Both visibility flags are notified in
                // either case because they depend on this switch.
                if (!value)
                {
                    InvalidateHoverImagePreviewRequest();
                    ClearHoverImagePreview();
                }

                OnPropertyChanged(nameof(HoverImagePreviewIsVisible));
                OnPropertyChanged(nameof(HoverImagePreviewStatusIsVisible));
            }
        }
    }

    public bool ShowGateOverlays
    {
        get => _showGateOverlays;
        set
        {
            if (SetProperty(ref _showGateOverlays, value))
            {
                RefreshScatterGateOverlays();
            }
        }
    }

    public bool ShowPrimaryHealthGateOverlay
    {
        get => _showPrimaryHealthGateOverlay;
        set
        {
            if (SetProperty(ref _showPrimaryHealthGateOverlay, value))
            {
                RefreshScatterGateOverlays();
            }
        }
    }

    public AvaloniaBitmap? HoverImagePreviewBitmap
    {
        get => _hoverImagePreviewBitmap;
        private set
        {
            // Returning early for the same instance matters. Without it, the Dispose call below
            // would dispose the bitmap that stays assigned.
            if (ReferenceEquals(_hoverImagePreviewBitmap, value))
            {
                return;
            }

            // The property owns the assigned bitmap: the previous one is disposed before the new
            // one, or null, replaces it.
            _hoverImagePreviewBitmap?.Dispose();
            if (SetProperty(ref _hoverImagePreviewBitmap, value))
            {
                OnPropertyChanged(nameof(HoverImagePreviewIsVisible));
                OnPropertyChanged(nameof(HoverImagePreviewStatusIsVisible));
            }
        }
    }

    public string HoverImagePreviewTitle
    {
        get => _hoverImagePreviewTitle;
        private set => SetProperty(ref _hoverImagePreviewTitle, value);
    }

    public string HoverImagePreviewSubtitle
    {
        get => _hoverImagePreviewSubtitle;
        private set => SetProperty(ref _hoverImagePreviewSubtitle, value);
    }

    public string HoverImagePreviewMessage
    {
        get => _hoverImagePreviewMessage;
        private set
        {
            // The status line's visibility depends on the message being non-blank, so it is
            // notified whenever the message changes.
            if (SetProperty(ref _hoverImagePreviewMessage, value))
            {
                OnPropertyChanged(nameof(HoverImagePreviewStatusIsVisible));
            }
        }
    }

    public string HoverImagePreviewDiagnostics
    {
        get => _hoverImagePreviewDiagnostics;
        private set => SetProperty(ref _hoverImagePreviewDiagnostics, value);
    }

    /// <summary>
    /// These two flags can never both be true. The image needs a bitmap, while the status needs no
    /// bitmap and a non-blank message.
    /// </summary>
    public bool HoverImagePreviewIsVisible => EnableHoverImagePreview && HoverImagePreviewBitmap != null;

    public bool HoverImagePreviewStatusIsVisible => EnableHoverImagePreview && HoverImagePreviewBitmap == null && !string.IsNullOrWhiteSpace(HoverImagePreviewMessage);

    public string SelectedCellsSummary
    {
        get
        {
            // Computed on every read from SelectedCells.Count. A count of zero gives the fixed "No
            // selected cells." text.
            return SelectedCells.Count == 0
                ? "No selected cells."
                : $"{SelectedCells.Count:N0} selected cell(s).";
        }
    }

    public string GateXRawRange
    {
        get => _gateXRawRange;
        private set => SetProperty(ref _gateXRawRange, value);
    }

    public string GateYRawRange
    {
        get => _gateYRawRange;
        private set => SetProperty(ref _gateYRawRange, value);
    }

    public string GatePlotSummary
    {
        get => _gatePlotSummary;
        private set => SetProperty(ref _gatePlotSummary, value);
    }

    public string HealthGateSummary
    {
        get => _healthGateSummary;
        private set => SetProperty(ref _healthGateSummary, value);
    }

    public string PopulationSummary
    {
        get => _populationSummary;
        private set => SetProperty(ref _populationSummary, value);
    }

    public HealthGateStepViewModel? SelectedHealthGateStep
    {
        get => _selectedHealthGateStep;
        set
        {
            if (SetProperty(ref _selectedHealthGateStep, value))
            {
                // During health-gate inference, the selection is still stored and notified, but
                // the plot rebuild, overlay refresh and command re-queries are skipped.
                if (_isInferringHealthGates)
                {
                    return;
                }

                BuildHealthGateStepPlot();
                OnHealthGateStepSelectionChanged();
                RefreshScatterGateOverlays();
                DuplicateHealthGateCommand.RaiseCanExecuteChanged();
                RemoveHealthGateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public PopulationGateViewModel? SelectedPopulationGate
    {
        get => _selectedPopulationGate;
        set
        {
            if (SetProperty(ref _selectedPopulationGate, value))
            {
                // The source and shape option selections are synced to the new gate first, then
                // the preview is rebuilt and the gate command state updated.
                SyncSelectedPopulationOptions();
                BuildPopulationPreview();
                UpdatePopulationGateCommandState();
            }
        }
    }

    public PopulationSourceOptionViewModel? SelectedPopulationSourceOption
    {
        get => _selectedPopulationSourceOption;
        set
        {
            // The gate is written only when the key differs, compared case-insensitively. When
            // SyncSelectedPopulationOptions sets the option from the gate's own key, that key is
            // not written back.
            if (SetProperty(ref _selectedPopulationSourceOption, value) &&
                value != null &&
                SelectedPopulationGate != null &&
                !string.Equals(SelectedPopulationGate.SourceKey, value.Key, StringComparison.OrdinalIgnoreCase))
            {
                SelectedPopulationGate.SourceKey = value.Key;
            }
        }
    }

    public PopulationShapeOptionViewModel? SelectedPopulationShapeOption
    {
        get => _selectedPopulationShapeOption;
        set
        {
            // Works like the source option: the gate's shape is assigned only when it differs, so
            // syncing the option from the gate causes no write-back.
            if (SetProperty(ref _selectedPopulationShapeOption, value) &&
                value != null &&
                SelectedPopulationGate != null &&
                SelectedPopulationGate.Shape != value.Shape)
            {
                SelectedPopulationGate.Shape = value.Shape;
            }
        }
    }

    /// <summary>
    /// Same resolution as the health-gate step bounds, but using the selected population gate and
    /// PopulationPlotPoints. The range is 0 to 1 when no gate is selected.
    /// </summary>
    public double PopulationGateXMinimumValue => SelectedPopulationGate == null
        ? 0
        : ParseUnboundedMinimumForPlot(
            SelectedPopulationGate.XMinimum,
            PopulationPlotPoints.Select(point => point.X),
            SelectedPopulationGate.UseLog10,
            0);

    public double PopulationGateXMaximumValue => SelectedPopulationGate == null
        ? 1
        : ParseUnboundedMaximumForPlot(
            SelectedPopulationGate.XMaximum,
            PopulationPlotPoints.Select(point => point.X),
            SelectedPopulationGate.UseLog10,
            1);

    public double PopulationGateYMinimumValue => SelectedPopulationGate == null
        ? 0
        : ParseUnboundedMinimumForPlot(
            SelectedPopulationGate.YMinimum,
            PopulationPlotPoints.Select(point => point.Y),
            SelectedPopulationGate.UseLog10,
            0);

    public double PopulationGateYMaximumValue => SelectedPopulationGate == null
        ? 1
        : ParseUnboundedMaximumForPlot(
            SelectedPopulationGate.YMaximum,
            PopulationPlotPoints.Select(point => point.Y),
            SelectedPopulationGate.UseLog10,
            1);

    public string PopulationGateXAxisLabel => string.IsNullOrWhiteSpace(SelectedPopulationGate?.XColumn) ? "X axis" : SelectedPopulationGate!.XColumn;

    public string PopulationGateYAxisLabel => string.IsNullOrWhiteSpace(SelectedPopulationGate?.YColumn) ? "Y axis" : SelectedPopulationGate!.YColumn;

    public string DensityMinimumCellCount
    {
        get => _densityMinimumCellCount;
        // The backing fields are not set directly. Both setters call SetDensityRangeText, passing
        // the other bound's current text unchanged, with the same flags.
        set => SetDensityRangeText(value, _densityMaximumCellCount, updateMinimum: true, updateMaximum: true, preserveMinimum: false, updateRadio: true);
    }

    public string DensityMaximumCellCount
    {
        get => _densityMaximumCellCount;
        set => SetDensityRangeText(_densityMinimumCellCount, value, updateMinimum: true, updateMaximum: true, preserveMinimum: false, updateRadio: true);
    }

    /// <summary>
    /// ParseNullableInteger may return null. The threshold forms below keep null as null and widen
    /// an integer such as 50 to 50.0.
    /// </summary>
    public int? DensityMinimumCellCountValue => ParseNullableInteger(DensityMinimumCellCount);

    public int? DensityMaximumCellCountValue => ParseNullableInteger(DensityMaximumCellCount);

    public double? DensityMinimumThresholdValue => DensityMinimumCellCountValue is int value ? value : null;

    public double? DensityMaximumThresholdValue => DensityMaximumCellCountValue is int value ? value : null;

    public string SelectedPreviewPlate
    {
        get => _selectedPreviewPlate;
        set
        {
            // While a feature profile is being applied, the assignment is ignored completely: the
            // value is neither stored nor notified.
            if (_isApplyingFeatureProfile)
            {
                return;
            }

            // A blank value is stored as AllPreviewPlatesOption. The plate grid is then rebuilt
            // from _lastProfile, followed by the density and threshold previews, and the manual
            // scope text is notified.
            if (SetProperty(ref _selectedPreviewPlate, FirstNonBlank(value, AllPreviewPlatesOption)))
            {
                BuildPlateGrid(_lastProfile);
                BuildDensityPreview();
                BuildThresholdPreview();
                OnPropertyChanged(nameof(ManualPlateScopeStatus));
            }
        }
    }

    public bool ExportDensityQcLabels
    {
        get => _exportDensityQcLabels;
        set => SetProperty(ref _exportDensityQcLabels, value);
    }

    public bool DensityUseQcColors
    {
        get => _densityUseQcColors;
        set
        {
            if (SetProperty(ref _densityUseQcColors, value))
            {
                // Only tile colors are refreshed; the density preview itself is not rebuilt.
                RefreshDensityTileColors();
            }
        }
    }

    public string DensityGroupingColumn
    {
        get => _densityGroupingColumn;
        set
        {
            if (SetProperty(ref _densityGroupingColumn, value))
            {
                // The refresh is queued rather than run inside the setter.
                QueueDensityPreviewRefresh();
            }
        }
    }

    public string DensitySummary
    {
        get => _densitySummary;
        private set => SetProperty(ref _densitySummary, value);
    }

    /// <summary>
    /// True whenever a sampled table is kept, matching the first check in DensityLoadWarning.
    /// </summary>
    public bool DensityLoadWarningIsVisible => _lastSampleTable != null;

    public bool IsDensityPreviewRefreshing
    {
        get => _isDensityPreviewRefreshing;
        private set
        {
            // CanEditDensityPreview is the inverse of this flag, so it is notified whenever this
            // flag changes.
            if (SetProperty(ref _isDensityPreviewRefreshing, value))
            {
                OnPropertyChanged(nameof(CanEditDensityPreview));
            }
        }
    }

    public bool CanEditDensityPreview => !IsDensityPreviewRefreshing;

    public string DensityLoadWarning
    {
        get
        {
            // There are three cases. Without a sampled table, the warning is empty. With exact FOV
            // counts and a density table, it shows the exact-count note. Otherwise it explains
            // that sampled rows are in use, quoting CellDataLoadStatus or a default line when that
            // status is blank.
            if (_lastSampleTable == null)
            {
                return string.Empty;
            }

            if (_densityPreviewUsesExactFovCounts && _lastDensityTable != null)
            {
                return BuildExactDensityPreviewNote();
            }

            var exactCountStatus = string.IsNullOrWhiteSpace(CellDataLoadStatus)
                ? "Exact FOV density counts have not finished loading."
                : CellDataLoadStatus;

            return "Density QC is temporarily using sampled preview rows for responsiveness. " +
                $"{exactCountStatus} " +
                "Run analysis applies saved density limits to the full dataset.";
        }
    }

    public string MarkerName
    {
        get => _markerName;
        set
        {
            if (SetProperty(ref _markerName, value))
            {
                // ThresholdWavelength falls back to MarkerName when no scheme is selected, so it
                // is notified on every change.
                OnPropertyChanged(nameof(ThresholdWavelength));
                if (!_isSyncingThresholdScheme && SelectedThresholdScheme != null)
                {
                    // This check runs against the scheme's old wavelength, before it is
                    // overwritten, to tell whether the current name was generated automatically.
                    // Only such names are replaced with a new unique name built from the new
                    // value.
                    var hasGeneratedName = IsDefaultThresholdSchemeName(SelectedThresholdScheme.Name) ||
                        IsAutoThresholdSchemeNameForWavelength(SelectedThresholdScheme.Name, SelectedThresholdScheme.Wavelength);
                    SelectedThresholdScheme.Wavelength = value;
                    if (hasGeneratedName)
                    {
                        SelectedThresholdScheme.Name = BuildUniqueThresholdSchemeName(BuildThresholdSchemeName(value), SelectedThresholdScheme);
                    }
                }

                // During profile application, the scheme is still updated, but the source-column
                // options and the preview are left alone.
                if (_isApplyingFeatureProfile)
                {
                    return;
                }

                // A best source column is chosen when one is missing only if this change did not
                // come from syncing the scheme.
                UpdateThresholdSourceColumnOptions(chooseBestIfMissing: !_isSyncingThresholdScheme);
                BuildThresholdPreview();
            }
        }
    }

    public string ThresholdWavelength
    {
        get => SelectedThresholdScheme?.Wavelength ?? MarkerName;
        set
        {
            // Null becomes empty and the value is trimmed. The selected scheme gets the new
            // wavelength only when it differs, compared case-insensitively. The value is then
            // routed through MarkerName, which runs the rest of the updates.
            var wavelength = value?.Trim() ?? string.Empty;
            if (!_isSyncingThresholdScheme &&
                SelectedThresholdScheme != null &&
                !string.Equals(SelectedThresholdScheme.Wavelength, wavelength, StringComparison.OrdinalIgnoreCase))
            {
                SelectedThresholdScheme.Wavelength = wavelength;
            }

            MarkerName = wavelength;
        }
    }

    public string ThresholdSourceColumn
    {
        get => _thresholdSourceColumn;
        set
        {
            if (SetProperty(ref _thresholdSourceColumn, value))
            {
                AddThresholdToGatingCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ThresholdAxisLabel));
                // The CPH plot's X column follows the source column through
                // NormalizeOptionalPlotColumn before the scheme copy and the profile check.
                GetThresholdCphPlotConfiguration().XColumn = NormalizeOptionalPlotColumn(value);

                if (!_isSyncingThresholdScheme && SelectedThresholdScheme != null)
                {
                    SelectedThresholdScheme.SourceColumn = value;
                }

                if (_isApplyingFeatureProfile)
                {
                    return;
                }

                // A wavelength inferred from the column replaces MarkerName only outside scheme
                // syncing and only when it is non-blank and differs, compared case-insensitively.
                // The MarkerName setter then runs its own updates before the preview rebuild here.
                var wavelength = InferWavelengthFromColumn(value);
                if (!_isSyncingThresholdScheme &&
                    !string.IsNullOrWhiteSpace(wavelength) &&
                    !string.Equals(wavelength, MarkerName, StringComparison.OrdinalIgnoreCase))
                {
                    MarkerName = wavelength;
                }

                BuildThresholdPreview();
                RefreshConfigurationStatuses();
            }
        }
    }

    public string ThresholdValue
    {
        get => _thresholdValue;
        set
        {
            if (SetProperty(ref _thresholdValue, value))
            {
                // Writes made while syncing a scheme, applying a threshold proposal or applying
                // gate undo do not mark the threshold as user-edited. Only a direct edit sets the
                // flag.
                if (!_isSyncingThresholdScheme && !_isApplyingThresholdProposal && !_isApplyingGateUndo)
                {
                    _thresholdHasUserEdited = true;
                }

                if (!_isSyncingThresholdScheme && SelectedThresholdScheme != null)
                {
                    SelectedThresholdScheme.ThresholdValue = value;
                }

                AddThresholdToGatingCommand.RaiseCanExecuteChanged();
                BuildThresholdPreview();
                RefreshConfigurationStatuses();
            }
        }
    }

    public ThresholdDirection ThresholdDirection
    {
        get => _thresholdDirection;
        set
        {
            if (SetProperty(ref _thresholdDirection, value))
            {
                // The option and symbol properties are derived from this value, so both are
                // notified before the scheme copy and the preview rebuild.
                OnPropertyChanged(nameof(SelectedThresholdDirectionOption));
                OnPropertyChanged(nameof(ThresholdDirectionSymbol));
                if (!_isSyncingThresholdScheme && SelectedThresholdScheme != null)
                {
                    SelectedThresholdScheme.Direction = value;
                }
                AddThresholdToGatingCommand.RaiseCanExecuteChanged();
                BuildThresholdPreview();
            }
        }
    }

    public ThresholdDirectionOptionViewModel? SelectedThresholdDirectionOption
    {
        // Looked up from ThresholdDirectionOptions on every read. A null assignment, for example
        // from a cleared list selection, leaves the direction unchanged.
        get => ThresholdDirectionOptions.FirstOrDefault(option => option.Direction == ThresholdDirection);
        set
        {
            if (value != null)
            {
                ThresholdDirection = value.Direction;
            }
        }
    }

    public string ThresholdDirectionSymbol => ThresholdDirectionDisplay.Format(ThresholdDirection);

    public bool ThresholdUseLog10
    {
        get => _thresholdUseLog10;
        // Only stores the flag; this setter triggers no preview rebuild.
        set => SetProperty(ref _thresholdUseLog10, value);
    }

    public string ThresholdColorColumn
    {
        get => _thresholdColorColumn;
        set
        {
            if (SetProperty(ref _thresholdColorColumn, value))
            {
                // The plot's color column is updated before the preview rebuild.
                SetThresholdPlotColorColumn(value);
                BuildThresholdPreview();
            }
        }
    }

    /// <summary>
    /// Parsed from the threshold text on each read, with 0 as the second argument.
    /// </summary>
    public double ThresholdValueNumber => ParseDouble(ThresholdValue, 0);

    public string ThresholdSummary
    {
        get => _thresholdSummary;
        private set => SetProperty(ref _thresholdSummary, value);
    }

    public string ThresholdCandidateSummary
    {
        get => _thresholdCandidateSummary;
        private set => SetProperty(ref _thresholdCandidateSummary, value);
    }

    public string GateUndoSummary
    {
        get => _gateUndoSummary;
        private set => SetProperty(ref _gateUndoSummary, value);
    }

    /// <summary>
    /// A blank source column falls back to a generic axis label.
    /// </summary>
    public string ThresholdAxisLabel => string.IsNullOrWhiteSpace(ThresholdSourceColumn) ? "Marker intensity" : ThresholdSourceColumn;
}
