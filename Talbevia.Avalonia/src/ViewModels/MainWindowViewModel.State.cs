/*
 * Holds the view model's shared state properties and keeps the UI in step with them. Setters raise
 * change notifications for dependent properties and refresh which commands are available.
 * Free-text settings are parsed into bounded numbers when read. RaiseCommandStates re-queries
 * every command at once, and the IsBusy setter calls it whenever the busy flag flips.
 */
using System.Globalization;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The SVG and BMP threshold figures are drawn on a 1200 x 720 canvas.
    /// </summary>
    private const int GraphCanvasWidth = 1200;
    private const int GraphCanvasHeight = 720;

    /// <summary>
    /// Every command checks IsBusy, so a change re-evaluates all of them.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The dependent notifications and the command refresh run only when SetProperty
            // reports a change, so assigning the same value again does no work.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsProgressActive));
                OnPropertyChanged(nameof(CanTrainSelectedPredictionModel));
                OnPropertyChanged(nameof(CanExportTrainingBundle));
                // A new command must also be added to RaiseCommandStates, or it will not re-check
                // IsBusy when the flag flips.
                RaiseCommandStates();
            }
        }
    }

    public ThresholdSchemeViewModel? SelectedThresholdScheme
    {
        get => _selectedThresholdScheme;
        set
        {
            // Loading the scheme happens before the command refresh, and both run only when the
            // selection actually changes.
            if (SetProperty(ref _selectedThresholdScheme, value))
            {
                LoadSelectedThresholdScheme();
                DuplicateThresholdSchemeCommand.RaiseCanExecuteChanged();
                RemoveThresholdSchemeCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Output folder of the last completed run or aggregation export; null until one finishes.
    /// </summary>
    public string? LastOutputFolder
    {
        get => _lastOutputFolder;
        // The setter is private, so only the view model records output folders.
        private set => SetProperty(ref _lastOutputFolder, value);
    }

    public string RunSummary
    {
        get => _runSummary;
        private set => SetProperty(ref _runSummary, value);
    }

    public int PlateGridColumnCount
    {
        get => _plateGridColumnCount;
        private set => SetProperty(ref _plateGridColumnCount, value);
    }

    public int DensityGridColumnCount
    {
        get => _densityGridColumnCount;
        private set => SetProperty(ref _densityGridColumnCount, value);
    }

    public int ThresholdGridColumnCount
    {
        get => _thresholdGridColumnCount;
        private set => SetProperty(ref _thresholdGridColumnCount, value);
    }

    public string PreviewCellLimit
    {
        get => _previewCellLimit;
        // The public setter accepts any text from the UI; PreviewCellLimitValue turns it into a
        // number when it is read.
        set => SetProperty(ref _previewCellLimit, value);
    }

    public string NumericPrecision
    {
        get => _numericPrecision;
        set => SetProperty(ref _numericPrecision, value);
    }

    /// <summary>
    /// The digits of PreviewCellLimit, so "Preview first 5,000 cells" gives 5000; text without
    /// digits gives the default limit.
    /// </summary>
    private int PreviewCellLimitValue
    {
        get
        {
            // Only ASCII digits are kept, so "10 000 rows" becomes "10000". If no digits remain,
            // or the digits exceed the int range (such as "99999999999"), TryParse fails and
            // DefaultPreviewCellLimit is used.
            var digits = new string(PreviewCellLimit.Where(char.IsAsciiDigit).ToArray());
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var limit)
                ? limit
                : DefaultPreviewCellLimit;
        }
    }

    /// <summary>
    /// Significant digits for displayed numbers: NumericPrecision parsed invariantly and held to
    /// 1..15; unparsable text gives the default.
    /// </summary>
    private int NumericPrecisionValue =>
        int.TryParse(NumericPrecision, NumberStyles.Integer, CultureInfo.InvariantCulture, out var precision)
            ? Math.Clamp(precision, 1, 15)
            : DefaultNumericPrecision;

    /// <summary>
    /// Raises CanExecuteChanged on every command the constructor creates plus
    /// ClearThresholdPlotSubsetCommand, then hands the aggregation commands to
    /// RaiseAggregationCommandState. Since IsBusy calls this, every command's availability is
    /// re-checked whenever work starts or stops.
    /// </summary>
    private void RaiseCommandStates()
    {
        InspectFeatureTableCommand.RaiseCanExecuteChanged();
        RunAnalysisCommand.RaiseCanExecuteChanged();
        SaveSettingsCommand.RaiseCanExecuteChanged();
        LoadSettingsCommand.RaiseCanExecuteChanged();
        LoadMetadataCommand.RaiseCanExecuteChanged();
        GenerateMlClassCompleteCommand.RaiseCanExecuteChanged();
        AddMlClassCompleteColumnCommand.RaiseCanExecuteChanged();
        ApplyManualClassToSelectedWellsCommand.RaiseCanExecuteChanged();
        ClearPlateSelectionCommand.RaiseCanExecuteChanged();
        ClearSelectedCellsCommand.RaiseCanExecuteChanged();
        AddHealthGateCommand.RaiseCanExecuteChanged();
        DuplicateHealthGateCommand.RaiseCanExecuteChanged();
        RemoveHealthGateCommand.RaiseCanExecuteChanged();
        ClearAllGatesCommand.RaiseCanExecuteChanged();
        AddPopulationGateCommand.RaiseCanExecuteChanged();
        DuplicatePopulationGateCommand.RaiseCanExecuteChanged();
        RemovePopulationGateCommand.RaiseCanExecuteChanged();
        MovePopulationGateUpCommand.RaiseCanExecuteChanged();
        MovePopulationGateDownCommand.RaiseCanExecuteChanged();
        UndoGateEditCommand.RaiseCanExecuteChanged();
        AddThresholdSchemeCommand.RaiseCanExecuteChanged();
        DuplicateThresholdSchemeCommand.RaiseCanExecuteChanged();
        RemoveThresholdSchemeCommand.RaiseCanExecuteChanged();
        AddThresholdToGatingCommand.RaiseCanExecuteChanged();
        SelectTopDoseResponseFeaturesCommand.RaiseCanExecuteChanged();
        ClearDoseResponseFeaturesCommand.RaiseCanExecuteChanged();
        RunDoseResponseCommand.RaiseCanExecuteChanged();
        RunPredictionCommand.RaiseCanExecuteChanged();
        ShowPredictionProbabilityDensityCommand.RaiseCanExecuteChanged();
        ShowPredictionProbabilityCumulativeCommand.RaiseCanExecuteChanged();
        ShowPredictionConfusionCountsCommand.RaiseCanExecuteChanged();
        ShowPredictionConfusionRowPercentCommand.RaiseCanExecuteChanged();
        RankPredictionFeaturesCommand.RaiseCanExecuteChanged();
        ToggleSidebarCommand.RaiseCanExecuteChanged();
        NavigateBackCommand.RaiseCanExecuteChanged();
        NavigateNextCommand.RaiseCanExecuteChanged();
        OpenSettingsCommand.RaiseCanExecuteChanged();
        ClearThresholdPlotSubsetCommand.RaiseCanExecuteChanged();
        RaiseAggregationCommandState();
    }
}
