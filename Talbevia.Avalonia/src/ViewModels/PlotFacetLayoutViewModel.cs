/*
 * Keeps a paged facet layout for one table and plot configuration and exposes it for binding.
 * Update stores the inputs, and every change of page or page size calls Refresh. Refresh asks
 * PlotFacetLayoutService for a new PlotFacetLayout and then re-announces all layout-derived
 * properties. Most read-only properties pass straight through from the current layout.
 */
using System;
using System.Collections.Generic;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;
using Talbevia.Core.Services;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PlotFacetLayoutViewModel : ObservableObject
{
    private readonly PlotFacetLayoutService _layoutService;
    private AnalysisTable? _table;
    private PlotConfiguration? _configuration;
    /// <summary>
    /// Starts as an empty layout so the pass-through properties can be read before Update is
    /// called.
    /// </summary>
    private PlotFacetLayout _layout = new();
    private int _pageIndex;
    private int _panelsPerPage = 4;

    public PlotFacetLayoutViewModel()
        : this(new PlotFacetLayoutService())
    {
    }

    public PlotFacetLayoutViewModel(PlotFacetLayoutService layoutService)
    {
        _layoutService = layoutService ?? throw new ArgumentNullException(nameof(layoutService));
    }

    public PlotFacetLayout Layout => _layout;

    public IReadOnlyList<PlotPanelSelection> Panels => _layout.Panels;

    public IReadOnlyList<PlotPanelSelection> VisiblePanels => _layout.VisiblePanels;

    public IReadOnlyList<string> SeriesLabels => _layout.SeriesLabels;

    public IReadOnlyList<string> Warnings => _layout.Warnings;

    public string WarningText => string.Join(Environment.NewLine, _layout.Warnings);

    public bool HasWarnings => _layout.Warnings.Count > 0;

    public int PageIndex => _layout.PageIndex;

    public int PageNumber => _layout.PageIndex + 1;

    public int PageCount => _layout.PageCount;

    public bool CanGoToPreviousPage => _layout.CanGoToPreviousPage;

    public bool CanGoToNextPage => _layout.CanGoToNextPage;

    public bool UseSharedAxes => _layout.UseSharedAxes;

    public PlotAxisRange XAxisRange => _layout.XAxisRange;

    public PlotAxisRange YAxisRange => _layout.YAxisRange;

    /// <summary>
    /// Values below 1 become 1, so 0 or -3 both give 1. A real change returns to the first page
    /// before the layout is rebuilt.
    /// </summary>
    public int PanelsPerPage
    {
        get => _panelsPerPage;
        set
        {
            int normalized = Math.Max(1, value);
            if (SetProperty(ref _panelsPerPage, normalized))
            {
                _pageIndex = 0;
                Refresh();
            }
        }
    }

    public void Update(AnalysisTable table, PlotConfiguration configuration)
    {
        _table = table ?? throw new ArgumentNullException(nameof(table));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        Refresh();
    }

    /// <summary>
    /// The guard reads the current layout's flag, so this does nothing until a layout allows moving
    /// back.
    /// </summary>
    public void GoToPreviousPage()
    {
        if (!CanGoToPreviousPage)
        {
            return;
        }

        _pageIndex--;
        Refresh();
    }

    public void GoToNextPage()
    {
        if (!CanGoToNextPage)
        {
            return;
        }

        _pageIndex++;
        Refresh();
    }

    /// <summary>
    /// The index is not checked here. It goes to the service, and Refresh then takes back whatever
    /// page index the layout reports.
    /// </summary>
    public void GoToPage(int pageIndex)
    {
        _pageIndex = pageIndex;
        Refresh();
    }

    /// <summary>
    /// Does nothing until Update has supplied both a table and a configuration, so setting
    /// PanelsPerPage earlier only stores the value.
    /// </summary>
    private void Refresh()
    {
        if (_table is null || _configuration is null)
        {
            return;
        }

        _layout = _layoutService.Create(
            _table,
            _configuration,
            new PlotFacetPageRequest
            {
                PageIndex = _pageIndex,
                PanelsPerPage = _panelsPerPage
            });
        // Keeping the layout's page index means the next step or page-size change starts from the
        // page the layout actually shows.
        _pageIndex = _layout.PageIndex;
        NotifyLayoutChanged();
    }

    private void NotifyLayoutChanged()
    {
        OnPropertyChanged(nameof(Layout));
        OnPropertyChanged(nameof(Panels));
        OnPropertyChanged(nameof(VisiblePanels));
        OnPropertyChanged(nameof(SeriesLabels));
        OnPropertyChanged(nameof(Warnings));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(PageIndex));
        OnPropertyChanged(nameof(PageNumber));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(CanGoToPreviousPage));
        OnPropertyChanged(nameof(CanGoToNextPage));
        OnPropertyChanged(nameof(UseSharedAxes));
        OnPropertyChanged(nameof(XAxisRange));
        OnPropertyChanged(nameof(YAxisRange));
    }
}
