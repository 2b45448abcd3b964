/*
 * Holds an editable copy of one PlotConfiguration for the plot settings UI and converts it back
 * with ToModel. The constructor flattens the nested subset and export settings into plain
 * properties and two observable collections. Filter view models are subscribed to, so any edit
 * inside a filter, or any add or remove, re-announces IsSubsetActive and SubsetSummary. The three
 * export check-box properties are views over ExportFormats, and changes to that collection
 * re-announce all of them.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

public sealed class PlotConfigurationViewModel : ObservableObject
{
    private string _id;
    private string? _title;
    private PlotType _plotType;
    private string? _xColumn;
    private string? _yColumn;
    private string? _colorColumn;
    private string? _panelColumn;
    private int _maximumPanels;
    private bool _useSharedPanelAxes;
    private int _histogramBinCount;
    private string? _exportFileNameStem;
    private bool _includeInFigureDeck;

    public PlotConfigurationViewModel()
        : this(new PlotConfiguration { Id = Guid.NewGuid().ToString("N") })
    {
    }

    public PlotConfigurationViewModel(PlotConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A blank or missing Id gets a fresh GUID in 32-digit form without hyphens, so every view
        // model has a usable identifier.
        _id = string.IsNullOrWhiteSpace(configuration.Id)
            ? Guid.NewGuid().ToString("N")
            : configuration.Id;
        _title = configuration.Title;
        _plotType = configuration.PlotType;
        _xColumn = configuration.XColumn;
        _yColumn = configuration.YColumn;
        _colorColumn = configuration.ColorColumn;
        _panelColumn = configuration.PanelColumn;
        _maximumPanels = configuration.MaximumPanels;
        _useSharedPanelAxes = configuration.UseSharedPanelAxes;
        _histogramBinCount = configuration.HistogramBinCount;
        // With no export section, the stem defaults to empty and figure-deck inclusion defaults to
        // true.
        _exportFileNameStem = configuration.Export?.FileNameStem ?? string.Empty;
        _includeInFigureDeck = configuration.Export?.IncludeInFigureDeck ?? true;

        Filters = new ObservableCollection<PlotCategoricalFilterViewModel>(
            (configuration.Subset?.Filters ?? Array.Empty<PlotCategoricalFilterDefinition>())
                .Select(static filter => new PlotCategoricalFilterViewModel(filter)));
        ExportFormats = new ObservableCollection<PlotExportFormat>(
            configuration.Export?.Formats ?? Array.Empty<PlotExportFormat>());

        // Each initial filter is hooked up here; filters added later are hooked up in
        // OnFiltersCollectionChanged.
        Filters.CollectionChanged += OnFiltersCollectionChanged;
        ExportFormats.CollectionChanged += OnExportFormatsCollectionChanged;
        foreach (PlotCategoricalFilterViewModel filter in Filters)
        {
            filter.PropertyChanged += OnFilterPropertyChanged;
        }
    }

    public string Id
    {
        get => _id;
        set => SetProperty(ref _id, value);
    }

    public string? Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public PlotType PlotType
    {
        get => _plotType;
        set => SetProperty(ref _plotType, value);
    }

    public string? XColumn
    {
        get => _xColumn;
        set => SetProperty(ref _xColumn, value);
    }

    public string? YColumn
    {
        get => _yColumn;
        set => SetProperty(ref _yColumn, value);
    }

    public string? ColorColumn
    {
        get => _colorColumn;
        set => SetProperty(ref _colorColumn, value);
    }

    public string? PanelColumn
    {
        get => _panelColumn;
        set => SetProperty(ref _panelColumn, value);
    }

    public int MaximumPanels
    {
        get => _maximumPanels;
        set => SetProperty(ref _maximumPanels, value);
    }

    public bool UseSharedPanelAxes
    {
        get => _useSharedPanelAxes;
        set => SetProperty(ref _useSharedPanelAxes, value);
    }

    public int HistogramBinCount
    {
        get => _histogramBinCount;
        set => SetProperty(ref _histogramBinCount, value);
    }

    public ObservableCollection<PlotCategoricalFilterViewModel> Filters { get; }

    public ObservableCollection<PlotExportFormat> ExportFormats { get; }

    public string? ExportFileNameStem
    {
        get => _exportFileNameStem;
        set => SetProperty(ref _exportFileNameStem, value);
    }

    public bool IncludeInFigureDeck
    {
        get => _includeInFigureDeck;
        set => SetProperty(ref _includeInFigureDeck, value);
    }

    /// <summary>
    /// Each export flag reads membership in ExportFormats and writes through SetExportFormat, so
    /// the collection holds the actual choice.
    /// </summary>
    public bool ExportCsv
    {
        get => ExportFormats.Contains(PlotExportFormat.Csv);
        set => SetExportFormat(PlotExportFormat.Csv, value);
    }

    public bool ExportSvg
    {
        get => ExportFormats.Contains(PlotExportFormat.Svg);
        set => SetExportFormat(PlotExportFormat.Svg, value);
    }

    public bool ExportBitmap
    {
        get => ExportFormats.Contains(PlotExportFormat.Bitmap);
        set => SetExportFormat(PlotExportFormat.Bitmap, value);
    }

    public bool IsSubsetActive => Filters.Any(static filter => filter.IsActive);

    /// <summary>
    /// Joins the summaries of active filters with "; ". Inactive filters, such as one with a blank
    /// column, are left out, and with none active the text reads "All applicable data".
    /// </summary>
    public string SubsetSummary
    {
        get
        {
            string[] activeFilters = Filters
                .Where(static filter => filter.IsActive)
                .Select(static filter => filter.Summary)
                .ToArray();
            return activeFilters.Length == 0
                ? "All applicable data"
                : string.Join("; ", activeFilters);
        }
    }

    /// <summary>
    /// Clearing raises a collection change, which re-announces the subset properties through
    /// OnFiltersCollectionChanged.
    /// </summary>
    public void ClearSubset()
    {
        Filters.Clear();
    }

    /// <summary>
    /// Column names are trimmed and blank ones become null. Filters convert through their own
    /// ToModel, inactive ones included, and export formats are de-duplicated. Id and Title pass
    /// through as they are.
    /// </summary>
    public PlotConfiguration ToModel()
    {
        return new PlotConfiguration
        {
            Id = Id,
            Title = Title,
            PlotType = PlotType,
            XColumn = BlankToNull(XColumn),
            YColumn = BlankToNull(YColumn),
            ColorColumn = BlankToNull(ColorColumn),
            PanelColumn = BlankToNull(PanelColumn),
            Subset = new PlotSubsetDefinition
            {
                Filters = Filters
                    .Select(static filter => filter.ToModel())
                    .ToArray()
            },
            MaximumPanels = MaximumPanels,
            UseSharedPanelAxes = UseSharedPanelAxes,
            HistogramBinCount = HistogramBinCount,
            Export = new PlotExportConfiguration
            {
                FileNameStem = ExportFileNameStem,
                Formats = ExportFormats.Distinct().ToArray(),
                IncludeInFigureDeck = IncludeInFigureDeck
            }
        };
    }

    /// <summary>
    /// Detaches from removed filters and attaches to added ones, so edits inside a filter keep
    /// reaching NotifySubsetChanged.
    /// </summary>
    private void OnFiltersCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs eventArgs)
    {
        if (eventArgs.OldItems is not null)
        {
            foreach (PlotCategoricalFilterViewModel filter in eventArgs.OldItems)
            {
                filter.PropertyChanged -= OnFilterPropertyChanged;
            }
        }

        if (eventArgs.NewItems is not null)
        {
            foreach (PlotCategoricalFilterViewModel filter in eventArgs.NewItems)
            {
                filter.PropertyChanged += OnFilterPropertyChanged;
            }
        }

        NotifySubsetChanged();
    }

    private void OnFilterPropertyChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        NotifySubsetChanged();
    }

    /// <summary>
    /// One collection change can flip any of the three flags, so all of them are re-announced
    /// instead of working out which one changed.
    /// </summary>
    private void OnExportFormatsCollectionChanged(
        object? sender,
        NotifyCollectionChangedEventArgs eventArgs)
    {
        OnPropertyChanged(nameof(ExportFormats));
        OnPropertyChanged(nameof(ExportCsv));
        OnPropertyChanged(nameof(ExportSvg));
        OnPropertyChanged(nameof(ExportBitmap));
    }

    /// <summary>
    /// Adds only when absent, so switching a format on twice leaves one entry. Switching it off
    /// calls Remove, which drops the first matching entry.
    /// </summary>
    private void SetExportFormat(PlotExportFormat format, bool enabled)
    {
        if (enabled && !ExportFormats.Contains(format))
        {
            ExportFormats.Add(format);
        }
        else if (!enabled)
        {
            ExportFormats.Remove(format);
        }
    }

    private void NotifySubsetChanged()
    {
        OnPropertyChanged(nameof(IsSubsetActive));
        OnPropertyChanged(nameof(SubsetSummary));
    }

    /// <summary>
    /// For example, "  Group " becomes "Group" and "   " becomes null.
    /// </summary>
    private static string? BlankToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
