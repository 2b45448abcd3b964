/*
 * Connects a built-in plot settings panel to a PlotConfigurationViewModel. Most setters trim and
 * normalize their input, write it to the configuration and raise SettingsChanged.
 * SynchronizeFromConfiguration does the reverse: it copies configuration state into local fields
 * while _isSynchronizing suppresses write-back. The subset is a single categorical filter built
 * from SubsetColumn and SubsetValue, and its choices come from the injected value provider. Paging
 * is kept locally: the page commands move _pageIndex and raise PageChanged, while
 * ApplyLayoutStatus takes page and panel counts from outside and clamps the index to them.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class BuiltInPlotSettingsViewModel : ObservableObject
{
    /// <summary>
    /// Raised after changes to the subset, color or panel column, panel limit, panels per page or
    /// shared axes; the export flags never raise it.
    /// </summary>
    public event EventHandler? SettingsChanged;
    /// <summary>
    /// Raised only when the previous or next page command actually moves the page;
    /// ApplyLayoutStatus changes the index without raising it.
    /// </summary>
    public event EventHandler? PageChanged;

    /// <summary>
    /// Maps a column name to its selectable subset values; it is called only for a column that is
    /// neither blank nor "All data".
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>> _valueProvider;
    /// <summary>
    /// While true, the subset, color and panel setters skip writing back to Configuration and raise
    /// no events; SynchronizeFromConfiguration and ClearSubset set it around their field updates.
    /// </summary>
    private bool _isSynchronizing;
    /// <summary>
    /// Zero-based; reset to 0 whenever the panel column or panels per page changes.
    /// </summary>
    private int _pageIndex;
    private string _subsetColumn = string.Empty;
    private string _subsetValue = string.Empty;
    /// <summary>
    /// "All data" is the display form of "no column"; the configuration stores null instead.
    /// </summary>
    private string _colorColumn = "All data";
    private string _panelColumn = "All data";
    private int _panelsPerPage = 4;
    /// <summary>
    /// Kept at 1 or more by ApplyLayoutStatus.
    /// </summary>
    private int _pageCount = 1;
    private string _warningText = string.Empty;
    private string _panelStatus = "One panel";

    /// <summary>
    /// After SetColumnOptions, "All data" is always the first entry.
    /// </summary>
    public ObservableCollection<string> ColumnOptions { get; } = new BulkObservableCollection<string>();
    public ObservableCollection<string> SubsetValueOptions { get; } = new BulkObservableCollection<string>();

    public BuiltInPlotSettingsViewModel(PlotConfigurationViewModel configuration, Func<string, IReadOnlyList<string>> valueProvider)
    {
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _valueProvider = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));

        // These commands re-check their predicates only through RaiseCanExecuteChanged, called
        // from NotifySubsetChanged and NotifyPageChanged.
        ClearSubsetCommand = new RelayCommand(ClearSubset, () => IsSubsetActive);
        PreviousPageCommand = new RelayCommand(PreviousPage, () => CanPreviousPage);
        NextPageCommand = new RelayCommand(NextPage, () => CanNextPage);

        SynchronizeFromConfiguration();
    }

    public PlotConfigurationViewModel Configuration { get; }

    public string SubsetColumn
    {
        get => _subsetColumn;
        set
        {
            // Null becomes empty and surrounding whitespace is dropped, so " Dose " and "Dose"
            // count as the same column.
            var normalized = value?.Trim() ?? string.Empty;
            if (!SetProperty(ref _subsetColumn, normalized))
            {
                return;
            }

            // Runs even during synchronization, so the value list always matches the current
            // column.
            RefreshSubsetValues();
            if (!_isSynchronizing)
            {
                // The old value may not exist in the new column, so it is cleared; ApplySubset
                // then leaves no filter until a value is chosen.
                _subsetValue = string.Empty;
                OnPropertyChanged(nameof(SubsetValue));
                ApplySubset();
            }
        }
    }

    public string SubsetValue
    {
        get => _subsetValue;
        set
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (SetProperty(ref _subsetValue, normalized) && !_isSynchronizing)
            {
                ApplySubset();
            }
        }
    }

    public string ColorColumn
    {
        get => _colorColumn;
        set
        {
            var normalized = NormalizeRoleDisplay(value);
            if (SetProperty(ref _colorColumn, normalized) && !_isSynchronizing)
            {
                // Blank or "All data" is stored as null.
                Configuration.ColorColumn = NormalizeRoleModel(normalized);
                NotifySettingsChanged();
            }
        }
    }

    public string PanelColumn
    {
        get => _panelColumn;
        set
        {
            var normalized = NormalizeRoleDisplay(value);
            if (SetProperty(ref _panelColumn, normalized) && !_isSynchronizing)
            {
                Configuration.PanelColumn = NormalizeRoleModel(normalized);
                // The panel grouping changed, so earlier page positions no longer apply.
                _pageIndex = 0;
                OnPropertyChanged(nameof(PageIndex));
                NotifySettingsChanged();
            }
        }
    }

    public int MaximumPanels
    {
        get => Configuration.MaximumPanels;
        set
        {
            // Clamped to 1..100, e.g. 0 becomes 1 and 250 becomes 100; the comparison uses the
            // configuration value, so an unchanged result raises nothing.
            var normalized = Math.Clamp(value, 1, 100);
            if (Configuration.MaximumPanels == normalized)
            {
                return;
            }

            Configuration.MaximumPanels = normalized;
            OnPropertyChanged(nameof(MaximumPanels));
            NotifySettingsChanged();
        }
    }

    public int PanelsPerPage
    {
        get => _panelsPerPage;
        set
        {
            // Clamped to 1..12; a change also returns to the first page.
            var normalized = Math.Clamp(value, 1, 12);
            if (SetProperty(ref _panelsPerPage, normalized))
            {
                _pageIndex = 0;
                OnPropertyChanged(nameof(PageIndex));
                NotifySettingsChanged();
            }
        }
    }

    public bool UseSharedPanelAxes
    {
        get => Configuration.UseSharedPanelAxes;
        set
        {
            if (Configuration.UseSharedPanelAxes == value)
            {
                return;
            }

            Configuration.UseSharedPanelAxes = value;
            OnPropertyChanged(nameof(UseSharedPanelAxes));
            NotifySettingsChanged();
        }
    }

    /// <summary>
    /// The export flags write straight to the configuration with no equality check and raise no
    /// SettingsChanged.
    /// </summary>
    public bool ExportCsv { get => Configuration.ExportCsv; set { Configuration.ExportCsv = value; OnPropertyChanged(nameof(ExportCsv)); } }
    public bool ExportSvg { get => Configuration.ExportSvg; set { Configuration.ExportSvg = value; OnPropertyChanged(nameof(ExportSvg)); } }
    public bool ExportBitmap { get => Configuration.ExportBitmap; set { Configuration.ExportBitmap = value; OnPropertyChanged(nameof(ExportBitmap)); } }
    public bool IncludeInFigureDeck { get => Configuration.IncludeInFigureDeck; set { Configuration.IncludeInFigureDeck = value; OnPropertyChanged(nameof(IncludeInFigureDeck)); } }
    public bool IsSubsetActive => Configuration.IsSubsetActive;
    public string SubsetSummary => Configuration.SubsetSummary;
    public int PageIndex => _pageIndex;
    public int PageNumber => _pageIndex + 1;
    public int PageCount => _pageCount;
    /// <summary>
    /// Reads the configuration, where a null or blank panel column means a single panel.
    /// </summary>
    public bool HasPaneling => !string.IsNullOrWhiteSpace(Configuration.PanelColumn);
    public bool IsSinglePanel => !HasPaneling;
    public bool CanPreviousPage => _pageIndex > 0;
    public bool CanNextPage => _pageIndex + 1 < _pageCount;
    public string WarningText { get => _warningText; private set => SetProperty(ref _warningText, value); }
    public string PanelStatus { get => _panelStatus; private set => SetProperty(ref _panelStatus, value); }

    public RelayCommand ClearSubsetCommand { get; }
    public RelayCommand PreviousPageCommand { get; }
    public RelayCommand NextPageCommand { get; }

    public void SetColumnOptions(IEnumerable<string> columns)
    {
        // Drops blank names, trims the rest, removes case-insensitive duplicates and keeps the
        // first, then sorts ignoring case; e.g. ["b", " A", "a"] gives ["A", "b"].
        var orderedColumns = columns
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Select(column => column.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(column => column, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A column named "all data" in any case is dropped here, because Replace removes
        // duplicates ignoring case.
        Replace(ColumnOptions, ["All data", .. orderedColumns]);
        // The column list changed, so the value list for the current column is reloaded too.
        RefreshSubsetValues();
    }

    public void SynchronizeFromConfiguration()
    {
        _isSynchronizing = true;
        try
        {
            // Only the first active filter is shown; any others stay in the configuration until
            // ApplySubset clears them.
            var subset = Configuration.Filters.FirstOrDefault(filter => filter.IsActive);
            _subsetColumn = subset?.Column ?? string.Empty;
            // A filter that includes missing values shows as "(missing)", and otherwise only its
            // first included value is shown.
            _subsetValue = subset?.IncludeMissing == true
                ? "(missing)"
                : subset?.IncludedValues.FirstOrDefault() ?? string.Empty;
            _colorColumn = NormalizeRoleDisplay(Configuration.ColorColumn);
            _panelColumn = NormalizeRoleDisplay(Configuration.PanelColumn);
            OnPropertyChanged(nameof(SubsetColumn));
            OnPropertyChanged(nameof(SubsetValue));
            OnPropertyChanged(nameof(ColorColumn));
            OnPropertyChanged(nameof(PanelColumn));
            OnPropertyChanged(nameof(HasPaneling));
            OnPropertyChanged(nameof(IsSinglePanel));
            RefreshSubsetValues();
        }
        finally
        {
            _isSynchronizing = false;
        }

        // Runs after the flag is cleared; synchronization never raises SettingsChanged.
        NotifySubsetChanged();
    }

    public void ApplyLayoutStatus(int pageIndex, int pageCount, int visiblePanelCount, int availablePanelCount, int omittedPanelCount, IReadOnlyList<string> warnings)
    {
        // A page count of zero or less counts as 1, and the index is clamped into range; e.g.
        // index 5 with 3 pages becomes 2.
        _pageCount = Math.Max(1, pageCount);
        _pageIndex = Math.Clamp(pageIndex, 0, _pageCount - 1);
        OnPropertyChanged(nameof(PageIndex));
        OnPropertyChanged(nameof(PageNumber));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(CanPreviousPage));
        OnPropertyChanged(nameof(CanNextPage));
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        // E.g. 4 visible, 9 available and 2 omitted gives "4 visible of 9 panel(s); 2 omitted by
        // limit"; N0 uses the current culture's digit grouping.
        PanelStatus = availablePanelCount <= 1
            ? "One panel"
            : $"{visiblePanelCount:N0} visible of {availablePanelCount:N0} panel(s)";
        if (omittedPanelCount > 0)
        {
            PanelStatus += $"; {omittedPanelCount:N0} omitted by limit";
        }
        // Blank warnings are dropped and the rest are joined with single spaces.
        WarningText = string.Join(" ", warnings.Where(warning => !string.IsNullOrWhiteSpace(warning)));
    }

    private void ApplySubset()
    {
        // The list is cleared first, so at most one filter remains; a blank column, "All data" or
        // a blank value leaves none.
        Configuration.Filters.Clear();
        if (!string.IsNullOrWhiteSpace(SubsetColumn)
            && !string.Equals(SubsetColumn, "All data", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(SubsetValue))
        {
            // "(missing)" is matched ignoring case and becomes a filter that includes missing
            // values and no listed values.
            var isMissing = string.Equals(SubsetValue, "(missing)", StringComparison.OrdinalIgnoreCase);
            Configuration.Filters.Add(new PlotCategoricalFilterViewModel(new PlotCategoricalFilterDefinition
            {
                Column = SubsetColumn,
                IncludedValues = isMissing ? [] : [SubsetValue],
                IncludeMissing = isMissing
            }));
        }

        NotifySubsetChanged();
        NotifySettingsChanged();
    }

    private void ClearSubset()
    {
        // The fields are set directly, and the flag stops any setter re-entered during these
        // notifications from applying a subset.
        _isSynchronizing = true;
        try
        {
            _subsetColumn = string.Empty;
            _subsetValue = string.Empty;
            Configuration.ClearSubset();
            // With no column selected, there are no values to offer.
            SubsetValueOptions.Clear();
            OnPropertyChanged(nameof(SubsetColumn));
            OnPropertyChanged(nameof(SubsetValue));
        }
        finally
        {
            _isSynchronizing = false;
        }

        NotifySubsetChanged();
        NotifySettingsChanged();
    }

    private void PreviousPage()
    {
        // The guard repeats the command predicate, so a direct call at the first page does
        // nothing.
        if (!CanPreviousPage)
        {
            return;
        }

        _pageIndex--;
        NotifyPageChanged();
    }

    private void NextPage()
    {
        if (!CanNextPage)
        {
            return;
        }

        _pageIndex++;
        NotifyPageChanged();
    }

    /// <summary>
    /// PageCount is not raised here because only the index moved.
    /// </summary>
    private void NotifyPageChanged()
    {
        OnPropertyChanged(nameof(PageIndex));
        OnPropertyChanged(nameof(PageNumber));
        OnPropertyChanged(nameof(CanPreviousPage));
        OnPropertyChanged(nameof(CanNextPage));
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
        PageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NotifySettingsChanged()
    {
        // HasPaneling depends on the configuration's panel column, so it is re-announced on every
        // settings change.
        OnPropertyChanged(nameof(HasPaneling));
        OnPropertyChanged(nameof(IsSinglePanel));
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NotifySubsetChanged()
    {
        OnPropertyChanged(nameof(IsSubsetActive));
        OnPropertyChanged(nameof(SubsetSummary));
        ClearSubsetCommand.RaiseCanExecuteChanged();
    }

    private void RefreshSubsetValues()
    {
        // A blank or "All data" column yields an empty list without calling the provider.
        IReadOnlyList<string> values = !string.IsNullOrWhiteSpace(SubsetColumn)
            && !string.Equals(SubsetColumn, "All data", StringComparison.OrdinalIgnoreCase)
            ? _valueProvider(SubsetColumn)
            : [];
        Replace(SubsetValueOptions, values);
    }

    /// <summary>
    /// Display form: blank becomes "All data", and anything else is trimmed.
    /// </summary>
    private static string NormalizeRoleDisplay(string? value)
        => string.IsNullOrWhiteSpace(value) ? "All data" : value.Trim();

    /// <summary>
    /// Model form: blank or "All data" in any case becomes null.
    /// </summary>
    private static string? NormalizeRoleModel(string? value)
        => string.IsNullOrWhiteSpace(value) || string.Equals(value, "All data", StringComparison.OrdinalIgnoreCase)
            ? null
            : value.Trim();

    /// <summary>
    /// Removes case-insensitive duplicates; a BulkObservableCollection gets one reset notification,
    /// and any other collection is cleared and refilled one item at a time.
    /// </summary>
    private static void Replace(ObservableCollection<string> target, IEnumerable<string> values)
    {
        if (target is BulkObservableCollection<string> bulk)
        {
            bulk.ReplaceRange(values.Distinct(StringComparer.OrdinalIgnoreCase));
            return;
        }

        target.Clear();
        foreach (var value in values.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            target.Add(value);
        }
    }
}
