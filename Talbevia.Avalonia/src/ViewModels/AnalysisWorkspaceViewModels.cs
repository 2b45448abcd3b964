/*
 * View models for one analysis workspace block and for its plot statistics settings. A block wraps
 * a stored definition, either plot or text, and forwards every edit to its owning workspace
 * through NotifyWorkspaceChanged: plot properties, filter changes, statistics settings, text,
 * subset editor, page moves and panel size. Remove, move and duplicate commands also go to the
 * owner. RefreshPosition and SetPreview let a caller push list position and a rendered preview
 * back in. ToModel on both classes rebuilds model objects from the current editable state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class AnalysisWorkspaceBlockViewModel : ObservableObject
{
    /// <summary>
    /// All list operations (remove, move, duplicate) and change notifications go to the owner; the
    /// block never changes the block list itself.
    /// </summary>
    private readonly AnalysisWorkspaceViewModel _owner;
    private string _textTitle;
    private string _textContent;
    /// <summary>
    /// The subset editor fields reflect only the first filter in Plot.Filters. Editing them makes
    /// ApplySubsetEditor replace the whole filter list with at most one filter.
    /// </summary>
    private string _subsetColumn = string.Empty;
    private string _subsetValuesText = string.Empty;
    private bool _subsetIncludeMissing;
    private bool _arePropertiesOpen;
    private bool _canMoveUp;
    private bool _canMoveDown;
    private AnalysisWorkspacePlotPreview? _preview;
    /// <summary>
    /// Zero-based; PageNumber shows it plus one, and SetPreview pulls it back in range when a new
    /// preview has fewer pages.
    /// </summary>
    private int _pageIndex;
    private int _panelsPerPage = 4;

    internal AnalysisWorkspaceBlockViewModel(
        AnalysisWorkspaceViewModel owner,
        AnalysisWorkspaceBlockDefinition definition,
        ObservableCollection<string> availableColumns,
        IReadOnlyList<PlotType> availablePlotTypes,
        bool enablePlotStatistics)
    {
        _owner = owner;
        Id = definition.Id;
        BlockType = definition.BlockType;
        AvailableColumns = availableColumns;
        PlotTypes = availablePlotTypes;
        // Text blocks have no plot, so Plot stays null and every plot-only member falls back to
        // null or empty.
        Plot = definition.Plot is null ? null : new PlotConfigurationViewModel(definition.Plot);
        // Statistics exist only for plot blocks when statistics are enabled for the workspace. A
        // plot with no stored statistics gets a default configuration with Enabled set to true.
        Statistics = definition.Plot is not null && enablePlotStatistics
            ? new PlotStatisticsConfigurationViewModel(
                definition.Statistics ?? new PlotStatisticsConfiguration { Enabled = true })
            : null;
        _textTitle = definition.Text?.Title ?? string.Empty;
        _textContent = definition.Text?.Content ?? string.Empty;
        // These writes go to fields, not properties, so loading does not run ApplySubsetEditor.
        // Values are joined with "; ", e.g. ["A", "B"] becomes "A; B", which the split in
        // ApplySubsetEditor turns back into two values.
        var firstFilter = Plot?.Filters.FirstOrDefault();
        if (firstFilter is not null)
        {
            _subsetColumn = firstFilter.Column;
            _subsetValuesText = string.Join("; ", firstFilter.IncludedValues);
            _subsetIncludeMissing = firstFilter.IncludeMissing;
        }

        RemoveCommand = new RelayCommand(() => _owner.Remove(this));
        MoveUpCommand = new RelayCommand(() => _owner.MoveUp(this), () => CanMoveUp);
        MoveDownCommand = new RelayCommand(() => _owner.MoveDown(this), () => CanMoveDown);
        DuplicateCommand = new RelayCommand(() => _owner.Duplicate(this));
        PreviousPageCommand = new RelayCommand(PreviousPage, () => CanPreviousPage);
        NextPageCommand = new RelayCommand(NextPage, () => CanNextPage);
        // Any plot property or filter change bubbles up to the owner, so the owner hears of edits
        // made directly on Plot as well as those made through this block.
        if (Plot is not null)
        {
            Plot.PropertyChanged += (_, _) => _owner.NotifyWorkspaceChanged();
            Plot.Filters.CollectionChanged += (_, _) => _owner.NotifyWorkspaceChanged();
        }

        if (Statistics is not null)
            Statistics.PropertyChanged += (_, _) => _owner.NotifyWorkspaceChanged();
    }

    public string Id { get; }

    public AnalysisWorkspaceBlockType BlockType { get; }

    public bool IsPlot => BlockType == AnalysisWorkspaceBlockType.Plot;

    public bool IsText => BlockType == AnalysisWorkspaceBlockType.Text;

    public PlotConfigurationViewModel? Plot { get; }

    public PlotStatisticsConfigurationViewModel? Statistics { get; }

    public bool HasStatisticsSettings => Statistics is not null;

    public ObservableCollection<string> AvailableColumns { get; }

    public IReadOnlyList<PlotType> PlotTypes { get; }

    public bool ArePropertiesOpen
    {
        get => _arePropertiesOpen;
        set => SetProperty(ref _arePropertiesOpen, value);
    }

    public AnalysisWorkspacePlotPreview? Preview
    {
        get => _preview;
        private set
        {
            // Dependent properties and page command states are raised only when a different
            // preview object is set.
            if (SetProperty(ref _preview, value))
            {
                OnPropertyChanged(nameof(PreviewWarningText));
                OnPropertyChanged(nameof(HasPreviewWarning));
                OnPropertyChanged(nameof(PageNumber));
                OnPropertyChanged(nameof(PageCount));
                OnPropertyChanged(nameof(CanPreviousPage));
                OnPropertyChanged(nameof(CanNextPage));
                OnPropertyChanged(nameof(StatisticsResultsText));
                OnPropertyChanged(nameof(HasStatisticsResults));
                PreviousPageCommand.RaiseCanExecuteChanged();
                NextPageCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Warnings are joined with single spaces into one line.
    /// </summary>
    public string PreviewWarningText => Preview is null ? string.Empty : string.Join(" ", Preview.Warnings);

    public bool HasPreviewWarning => !string.IsNullOrWhiteSpace(PreviewWarningText);

    /// <summary>
    /// One line per overall test that has a p-value, with tests lacking a p-value skipped. Then one
    /// line per control comparison, in the form "[Sex=F] Treated vs Control (method, adjustment):
    /// adjusted p=0.0123".
    /// </summary>
    public string StatisticsResultsText
    {
        get
        {
            StatisticalAnalysisResult? statistics = Preview?.Statistics;
            if (statistics is null)
                return string.Empty;
            string[] overall = statistics.OverallTests
                .Where(static test => test.PValue is not null)
                .Select(static test => $"{FormatStratum(test.StratumValues)}{test.Test}: p={FormatP(test.PValue!.Value)}")
                .ToArray();
            string[] comparisons = statistics.ControlComparisons.Select(comparison =>
                $"{FormatStratum(comparison.StratumValues)}{comparison.ComparedGroup} vs {comparison.ControlGroup} " +
                $"({comparison.Method}, {comparison.Adjustment}): adjusted p={FormatP(comparison.AdjustedPValue)}")
                .ToArray();
            return string.Join(Environment.NewLine, overall.Concat(comparisons));
        }
    }

    public bool HasStatisticsResults => !string.IsNullOrWhiteSpace(StatisticsResultsText);

    public int PageNumber => _pageIndex + 1;

    /// <summary>
    /// With no preview yet, the block counts as a single page.
    /// </summary>
    public int PageCount => Preview?.Layout.PageCount ?? 1;

    public bool CanPreviousPage => _pageIndex > 0;

    /// <summary>
    /// With PageCount 3, index 2 gives 3 &lt; 3, so the last page has no next page.
    /// </summary>
    public bool CanNextPage => _pageIndex + 1 < PageCount;

    public int PanelsPerPage
    {
        get => _panelsPerPage;
        set
        {
            // Out-of-range input is clamped, e.g. 20 becomes 12 and 0 becomes 1. A real change
            // resets to the first page, because the page boundaries move with the panel count.
            int clamped = Math.Clamp(value, 1, 12);
            if (SetProperty(ref _panelsPerPage, clamped))
            {
                _pageIndex = 0;
                OnPropertyChanged(nameof(PageNumber));
                _owner.NotifyWorkspaceChanged();
            }
        }
    }

    public string TextTitle
    {
        get => _textTitle;
        set
        {
            if (SetProperty(ref _textTitle, value))
                _owner.NotifyWorkspaceChanged();
        }
    }

    public string TextContent
    {
        get => _textContent;
        set
        {
            if (SetProperty(ref _textContent, value))
                _owner.NotifyWorkspaceChanged();
        }
    }

    public string SubsetColumn
    {
        get => _subsetColumn;
        set
        {
            // A null value is stored as empty so the subset editor always has a string to split.
            if (SetProperty(ref _subsetColumn, value ?? string.Empty))
                ApplySubsetEditor();
        }
    }

    public string SubsetValuesText
    {
        get => _subsetValuesText;
        set
        {
            if (SetProperty(ref _subsetValuesText, value ?? string.Empty))
                ApplySubsetEditor();
        }
    }

    public bool SubsetIncludeMissing
    {
        get => _subsetIncludeMissing;
        set
        {
            if (SetProperty(ref _subsetIncludeMissing, value))
                ApplySubsetEditor();
        }
    }

    public bool CanMoveUp
    {
        get => _canMoveUp;
        private set => SetProperty(ref _canMoveUp, value);
    }

    public bool CanMoveDown
    {
        get => _canMoveDown;
        private set => SetProperty(ref _canMoveDown, value);
    }

    public RelayCommand RemoveCommand { get; }

    public RelayCommand MoveUpCommand { get; }

    public RelayCommand MoveDownCommand { get; }

    public RelayCommand DuplicateCommand { get; }

    public RelayCommand PreviousPageCommand { get; }

    public RelayCommand NextPageCommand { get; }

    /// <summary>
    /// Text is written only for text blocks, so any title or content held by a plot block is
    /// dropped.
    /// </summary>
    public AnalysisWorkspaceBlockDefinition ToModel() => new()
    {
        Id = Id,
        BlockType = BlockType,
        Plot = Plot?.ToModel(),
        Statistics = Statistics?.ToModel(),
        Text = IsText
            ? new AnalysisTextBlockDefinition { Title = TextTitle, Content = TextContent }
            : null
    };

    /// <summary>
    /// An index of -1 or an out-of-range index disables moving down. For index 0 of 3, up is false
    /// and down is true; for index 2 of 3, down is false.
    /// </summary>
    internal void RefreshPosition(int index, int count)
    {
        CanMoveUp = index > 0;
        CanMoveDown = index >= 0 && index < count - 1;
        MoveUpCommand.RaiseCanExecuteChanged();
        MoveDownCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Pairs the current zero-based page with the panel count, so a preview can be rendered for the
    /// page being viewed.
    /// </summary>
    public PlotFacetPageRequest GetPageRequest() => new()
    {
        PageIndex = _pageIndex,
        PanelsPerPage = PanelsPerPage
    };

    /// <summary>
    /// After a new preview the index is clamped to the last page, e.g. index 4 with a new PageCount
    /// of 2 becomes 1. A PageCount of 0 still yields index 0.
    /// </summary>
    public void SetPreview(AnalysisWorkspacePlotPreview preview)
    {
        Preview = preview;
        if (_pageIndex >= PageCount)
        {
            _pageIndex = Math.Max(0, PageCount - 1);
            OnPropertyChanged(nameof(PageNumber));
        }
    }

    /// <summary>
    /// Rebuilds the plot filters from the editor. Values are split on semicolons and newlines,
    /// trimmed, and stripped of empty and case-insensitive duplicate entries, keeping the first:
    /// "a; B;;A\nb" gives ["a", "B"]. A filter is added only for a non-blank column with values or
    /// IncludeMissing. Otherwise Filters stays empty and no subset applies. Text blocks return
    /// before notifying.
    /// </summary>
    private void ApplySubsetEditor()
    {
        if (Plot is null)
            return;
        Plot.Filters.Clear();
        string[] values = SubsetValuesText
            .Split([';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (!string.IsNullOrWhiteSpace(SubsetColumn) && (values.Length > 0 || SubsetIncludeMissing))
        {
            Plot.Filters.Add(new PlotCategoricalFilterViewModel(new PlotCategoricalFilterDefinition
            {
                Column = SubsetColumn.Trim(),
                IncludedValues = values,
                IncludeMissing = SubsetIncludeMissing
            }));
        }

        _owner.NotifyWorkspaceChanged();
    }

    /// <summary>
    /// The check repeats the command's CanExecute so a direct call cannot move below page 0. The
    /// owner is notified so a preview for the new page can be requested.
    /// </summary>
    private void PreviousPage()
    {
        if (!CanPreviousPage)
            return;
        _pageIndex--;
        _owner.NotifyWorkspaceChanged();
    }

    /// <summary>
    /// Mirrors PreviousPage, stopping at the last page reported by the current preview layout.
    /// </summary>
    private void NextPage()
    {
        if (!CanNextPage)
            return;
        _pageIndex++;
        _owner.NotifyWorkspaceChanged();
    }

    /// <summary>
    /// Formats strata as "[Sex=F, Site=2] " with a trailing space so the label can be prefixed
    /// directly. It returns an empty string when there are no strata.
    /// </summary>
    private static string FormatStratum(IReadOnlyDictionary<string, string> values) =>
        values.Count == 0
            ? string.Empty
            : "[" + string.Join(", ", values.Select(item => item.Key + "=" + item.Value)) + "] ";

    /// <summary>
    /// Very small p-values use scientific notation, e.g. 0.0000123 gives "1.23E-5", while 0.04567
    /// gives "0.0457". Both formats use the current culture.
    /// </summary>
    private static string FormatP(double value) =>
        value < 0.0001d ? value.ToString("0.###E+0") : value.ToString("0.####");
}

public sealed class PlotStatisticsConfigurationViewModel : ObservableObject
{
    /// <summary>
    /// Editable copies of the configuration fields; strings are never null here, so bindings always
    /// see text.
    /// </summary>
    private bool _enabled;
    private StatisticalErrorBarType _errorBarType;
    private StatisticalOverallTest _overallTest;
    private string _controlGroupValue;
    private StatisticalControlScope _controlScope;
    private string _controlSelectorColumn;
    private string _controlSelectorValue;

    /// <summary>
    /// Option lists for selectors, holding every value of each enum.
    /// </summary>
    public IReadOnlyList<StatisticalErrorBarType> ErrorBarTypes { get; } =
        Enum.GetValues<StatisticalErrorBarType>();

    public IReadOnlyList<StatisticalOverallTest> OverallTests { get; } =
        Enum.GetValues<StatisticalOverallTest>();

    public IReadOnlyList<StatisticalControlScope> ControlScopes { get; } =
        Enum.GetValues<StatisticalControlScope>();

    /// <summary>
    /// Throws on a null configuration. Null strings in the model become empty strings for editing.
    /// </summary>
    public PlotStatisticsConfigurationViewModel(PlotStatisticsConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        _enabled = configuration.Enabled;
        _errorBarType = configuration.ErrorBarType;
        _overallTest = configuration.OverallTest;
        _controlGroupValue = configuration.ControlGroupValue ?? string.Empty;
        _controlScope = configuration.ControlScope;
        _controlSelectorColumn = configuration.ControlSelectorColumn ?? string.Empty;
        _controlSelectorValue = configuration.ControlSelectorValue ?? string.Empty;
        // Per-panel controls are carried through unchanged and have no editor here.
        PanelControls = configuration.PanelControls;
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public StatisticalErrorBarType ErrorBarType
    {
        get => _errorBarType;
        set => SetProperty(ref _errorBarType, value);
    }

    public StatisticalOverallTest OverallTest
    {
        get => _overallTest;
        set => SetProperty(ref _overallTest, value);
    }

    public string ControlGroupValue
    {
        get => _controlGroupValue;
        set => SetProperty(ref _controlGroupValue, value ?? string.Empty);
    }

    public StatisticalControlScope ControlScope
    {
        get => _controlScope;
        set => SetProperty(ref _controlScope, value);
    }

    public string ControlSelectorColumn
    {
        get => _controlSelectorColumn;
        set => SetProperty(ref _controlSelectorColumn, value ?? string.Empty);
    }

    public string ControlSelectorValue
    {
        get => _controlSelectorValue;
        set => SetProperty(ref _controlSelectorValue, value ?? string.Empty);
    }

    public IReadOnlyList<StatisticalStratumControl> PanelControls { get; }

    /// <summary>
    /// Blank or whitespace-only strings go back to null and other strings are trimmed, reversing
    /// the null-to-empty mapping done in the constructor.
    /// </summary>
    public PlotStatisticsConfiguration ToModel() => new()
    {
        Enabled = Enabled,
        ErrorBarType = ErrorBarType,
        OverallTest = OverallTest,
        ControlGroupValue = string.IsNullOrWhiteSpace(ControlGroupValue) ? null : ControlGroupValue.Trim(),
        ControlScope = ControlScope,
        ControlSelectorColumn = string.IsNullOrWhiteSpace(ControlSelectorColumn) ? null : ControlSelectorColumn.Trim(),
        ControlSelectorValue = string.IsNullOrWhiteSpace(ControlSelectorValue) ? null : ControlSelectorValue.Trim(),
        PanelControls = PanelControls
    };
}
