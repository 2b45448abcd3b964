/*
 * Keeps an ordered list of block view models built from an AnalysisWorkspaceDefinition and turns
 * it back into one through ToModel. Every add, remove, move, duplicate or replace goes through the
 * Blocks collection, whose change handler updates IsEmpty, tells each block its position and
 * raises WorkspaceChanged. Block ids stay unique ignoring case: an incoming id is trimmed and kept
 * when free, and otherwise NextId supplies one. The configuration, fixed at construction, decides
 * which plot types may be added and whether plot blocks get statistics.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Talbevia.Avalonia.Mvvm;
using Talbevia.Core.Models;

namespace Talbevia.Avalonia.ViewModels;

/// <summary>Mutable, ordered user-authored analysis workspace.</summary>
public sealed class AnalysisWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Source of candidate block ids; the default yields a 32-digit hex GUID string, and NextId may
    /// call it up to 100 times per id.
    /// </summary>
    private readonly Func<string> _idFactory;

    public AnalysisWorkspaceViewModel()
        : this(new AnalysisWorkspaceDefinition())
    {
    }

    public AnalysisWorkspaceViewModel(
        AnalysisWorkspaceDefinition workspace,
        IEnumerable<string>? availableColumns = null,
        Func<string>? idFactory = null,
        AnalysisWorkspaceConfiguration? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        Configuration = configuration ?? AnalysisWorkspaceConfiguration.CellLevel;
        _idFactory = idFactory ?? (() => Guid.NewGuid().ToString("N"));
        AvailableColumns = new BulkObservableCollection<string>();
        ((BulkObservableCollection<string>)AvailableColumns).ReplaceRange(NormalizeColumns(availableColumns));
        AvailablePlotTypes = BuildAvailablePlotTypes(Configuration);
        Blocks = new ObservableCollection<AnalysisWorkspaceBlockViewModel>();
        // The handler is attached before Replace, so the initial blocks also get their positions;
        // WorkspaceChanged has no subscribers yet at that point.
        Blocks.CollectionChanged += OnBlocksCollectionChanged;

        // Each plot command is enabled only when its type is in AvailablePlotTypes; the text
        // command has no condition.
        AddScatterPlotCommand = new RelayCommand(
            () => AddPlot(PlotType.Scatter),
            () => CanAddPlot(PlotType.Scatter));
        AddBarPlotCommand = new RelayCommand(
            () => AddPlot(PlotType.Bar),
            () => CanAddPlot(PlotType.Bar));
        AddCumulativeProbabilityPlotCommand = new RelayCommand(
            () => AddPlot(PlotType.CumulativeProbability),
            () => CanAddPlot(PlotType.CumulativeProbability));
        AddHistogramPlotCommand = new RelayCommand(
            () => AddPlot(PlotType.Histogram),
            () => CanAddPlot(PlotType.Histogram));
        AddTextBlockCommand = new RelayCommand(() => AddText());

        // Runs last because Normalize and CreateBlock read the configuration, columns, plot types
        // and id factory set above.
        Replace(workspace);
    }

    public ObservableCollection<AnalysisWorkspaceBlockViewModel> Blocks { get; }
    public ObservableCollection<string> AvailableColumns { get; }
    public AnalysisWorkspaceConfiguration Configuration { get; }

    public IReadOnlyList<PlotType> AvailablePlotTypes { get; }

    public string ToolbarLabel => Configuration.ToolbarLabel;
    public string EmptyTitle => Configuration.EmptyTitle;
    public string EmptyDescription => Configuration.EmptyDescription;
    public bool ShowCumulativeProbability => Configuration.AllowCumulativeProbability;
    public bool ShowHistogram => Configuration.AllowHistogram;
    public bool IsAggregatedAnalysis => Configuration.IsAggregatedAnalysis;

    public event EventHandler? WorkspaceChanged;

    public RelayCommand AddScatterPlotCommand { get; }
    public RelayCommand AddBarPlotCommand { get; }
    public RelayCommand AddCumulativeProbabilityPlotCommand { get; }
    public RelayCommand AddHistogramPlotCommand { get; }
    public RelayCommand AddTextBlockCommand { get; }

    public bool IsEmpty => Blocks.Count == 0;

    public AnalysisWorkspaceBlockViewModel AddPlot(PlotType plotType)
    {
        // For example, a histogram requested in the AggregatedAnalysis workspace throws here.
        if (!CanAddPlot(plotType))
            throw new InvalidOperationException($"{plotType} plots are not available in this analysis workspace.");

        var title = plotType switch
        {
            PlotType.Scatter => "Scatter plot",
            PlotType.Bar => "Bar chart",
            PlotType.CumulativeProbability => "Cumulative probability",
            PlotType.Histogram => "Histogram",
            _ => "Plot"
        };
        // One id serves as the block id, the plot id and the export file name stem.
        var id = NextId();
        var definition = new AnalysisWorkspaceBlockDefinition
        {
            Id = id,
            BlockType = AnalysisWorkspaceBlockType.Plot,
            Plot = new PlotConfiguration
            {
                Id = id,
                Title = title,
                PlotType = plotType,
                Export = new PlotExportConfiguration
                {
                    FileNameStem = id,
                    Formats = new[] { PlotExportFormat.Bitmap, PlotExportFormat.Svg },
                    IncludeInFigureDeck = true
                }
            },
            Statistics = Configuration.EnablePlotStatistics
                ? new PlotStatisticsConfiguration { Enabled = true }
                : null
        };
        var block = CreateBlock(definition);
        // New plots open their properties at once; AddText leaves a new text block's properties
        // flag untouched.
        block.ArePropertiesOpen = true;
        Blocks.Add(block);
        return block;
    }

    public AnalysisWorkspaceBlockViewModel AddText()
    {
        var block = CreateBlock(new AnalysisWorkspaceBlockDefinition
        {
            Id = NextId(),
            BlockType = AnalysisWorkspaceBlockType.Text,
            Text = new AnalysisTextBlockDefinition { Title = "Notes" }
        });
        Blocks.Add(block);
        return block;
    }

    public bool Remove(AnalysisWorkspaceBlockViewModel block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return Blocks.Remove(block);
    }

    public bool MoveUp(AnalysisWorkspaceBlockViewModel block) => Move(block, -1);
    public bool MoveDown(AnalysisWorkspaceBlockViewModel block) => Move(block, 1);

    public AnalysisWorkspaceBlockViewModel Duplicate(AnalysisWorkspaceBlockViewModel block)
    {
        ArgumentNullException.ThrowIfNull(block);
        var index = Blocks.IndexOf(block);
        if (index < 0)
            throw new InvalidOperationException("The block does not belong to this workspace.");

        // The copy starts from the block's model snapshot, so fields not named below, such as
        // Statistics, carry over unchanged. Titles and stems get suffixes: "Bar chart" becomes
        // "Bar chart copy", stem "abc" becomes "abc-copy", and a blank title becomes "Copy".
        var original = block.ToModel();
        var id = NextId();
        var definition = original with
        {
            Id = id,
            Plot = original.Plot is null
                ? null
                : original.Plot with
                {
                    Id = id,
                    Title = AppendCopySuffix(original.Plot.Title),
                    Export = original.Plot.Export with
                    {
                        FileNameStem = AppendCopySuffix(original.Plot.Export.FileNameStem, "-copy")
                    }
                },
            Text = original.Text is null
                ? null
                : original.Text with { Title = AppendCopySuffix(original.Text.Title) }
        };

        var duplicate = CreateBlock(definition);
        duplicate.ArePropertiesOpen = duplicate.IsPlot;
        // The copy lands directly after its original, shifting later blocks down one place.
        Blocks.Insert(index + 1, duplicate);
        return duplicate;
    }

    public void Replace(AnalysisWorkspaceDefinition workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        // Clearing and each Add raise the collection handler, so WorkspaceChanged fires once for
        // the clear and once per loaded block.
        Blocks.Clear();
        foreach (var block in workspace.Blocks)
        {
            // Null entries are skipped; Normalize checks ids against blocks already added, so if
            // "a" and "A" both arrive, the second gets a fresh id.
            if (block is null) continue;
            Blocks.Add(CreateBlock(Normalize(block)));
        }
    }

    public void SetAvailableColumns(IEnumerable<string>? columns)
    {
        ((BulkObservableCollection<string>)AvailableColumns).ReplaceRange(NormalizeColumns(columns));
    }

    public AnalysisWorkspaceDefinition ToModel() =>
        new()
        {
            Blocks = Blocks.Select(block => block.ToModel()).ToArray()
        };

    internal void RefreshBlockCommands()
    {
        // Each block is given its index and the total, e.g. index 0 of 3 for the first of three.
        for (var i = 0; i < Blocks.Count; i++)
            Blocks[i].RefreshPosition(i, Blocks.Count);
    }

    internal void NotifyWorkspaceChanged() => WorkspaceChanged?.Invoke(this, EventArgs.Empty);

    private AnalysisWorkspaceBlockViewModel CreateBlock(AnalysisWorkspaceBlockDefinition definition) =>
        new(this, definition, AvailableColumns, AvailablePlotTypes, Configuration.EnablePlotStatistics);

    private bool CanAddPlot(PlotType plotType) => AvailablePlotTypes.Contains(plotType);

    private bool Move(AnalysisWorkspaceBlockViewModel block, int offset)
    {
        ArgumentNullException.ThrowIfNull(block);
        var oldIndex = Blocks.IndexOf(block);
        var newIndex = oldIndex + offset;
        // A block not in the list gives -1; MoveUp on the first block gives newIndex -1 and
        // MoveDown on the last gives Count, and all three return false without moving.
        if (oldIndex < 0 || newIndex < 0 || newIndex >= Blocks.Count) return false;
        Blocks.Move(oldIndex, newIndex);
        return true;
    }

    private string NextId()
    {
        var attempts = 0;
        string id;
        do
        {
            // The first 100 attempts use the factory, trimmed with null treated as empty; later
            // attempts fall back to GUIDs, so a factory that keeps returning a taken or blank id
            // cannot loop forever.
            id = attempts++ < 100 ? _idFactory()?.Trim() ?? string.Empty : Guid.NewGuid().ToString("N");
        }
        while (string.IsNullOrWhiteSpace(id) || Blocks.Any(block =>
            string.Equals(block.Id, id, StringComparison.OrdinalIgnoreCase)));
        return id;
    }

    private AnalysisWorkspaceBlockDefinition Normalize(AnalysisWorkspaceBlockDefinition definition)
    {
        var requestedId = definition.Id?.Trim() ?? string.Empty;
        // A blank id, or one already used ignoring case, is replaced by NextId; otherwise the
        // trimmed id is kept.
        var id = string.IsNullOrWhiteSpace(requestedId) ||
            Blocks.Any(block => string.Equals(block.Id, requestedId, StringComparison.OrdinalIgnoreCase))
            ? NextId()
            : requestedId;

        // Plot blocks get a default PlotConfiguration when none is given, and a default enabled
        // statistics setting only when statistics are on; text blocks drop plot and statistics. An
        // unknown type throws, which stops Replace with the blocks added so far still present.
        return definition.BlockType switch
        {
            AnalysisWorkspaceBlockType.Plot => definition with
            {
                Id = id,
                Plot = (definition.Plot ?? new PlotConfiguration()) with { Id = id },
                Statistics = Configuration.EnablePlotStatistics
                    ? definition.Statistics ?? new PlotStatisticsConfiguration { Enabled = true }
                    : definition.Statistics,
                Text = null
            },
            AnalysisWorkspaceBlockType.Text => definition with
            {
                Id = id,
                Plot = null,
                Statistics = null,
                Text = definition.Text ?? new AnalysisTextBlockDefinition()
            },
            _ => throw new InvalidDataException(
                $"Unsupported analysis workspace block type: {definition.BlockType}.")
        };
    }

    private void OnBlocksCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsEmpty));
        RefreshBlockCommands();
        NotifyWorkspaceChanged();
    }

    /// <summary>
    /// Blank names are dropped, names trimmed, case-insensitive duplicates reduced to their first
    /// spelling, then sorted: [" b", "B", "a", ""] becomes ["a", "b"].
    /// </summary>
    private static IEnumerable<string> NormalizeColumns(IEnumerable<string>? columns) =>
        (columns ?? [])
        .Where(column => !string.IsNullOrWhiteSpace(column))
        .Select(column => column.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(column => column, StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyList<PlotType> BuildAvailablePlotTypes(
        AnalysisWorkspaceConfiguration configuration)
    {
        // Scatter and Bar are always included, and this order is the order the editor lists plot
        // types.
        var plotTypes = new List<PlotType> { PlotType.Scatter, PlotType.Bar };
        if (configuration.AllowCumulativeProbability) plotTypes.Add(PlotType.CumulativeProbability);
        if (configuration.AllowHistogram) plotTypes.Add(PlotType.Histogram);
        return plotTypes;
    }

    /// <summary>
    /// Titles take the default " copy" suffix, while export stems pass "-copy"; an empty or blank
    /// value yields "Copy" with no suffix.
    /// </summary>
    private static string AppendCopySuffix(string? value, string suffix = " copy")
    {
        var title = value?.Trim() ?? string.Empty;
        return title.Length == 0 ? "Copy" : title + suffix;
    }
}
