/*
 * Builds, in code, the item templates and panels used by the main window's lists: feature rows,
 * legend chips and status dots, laid out in a wrap panel or a two-column grid. Each template
 * creates its controls on demand and binds them by property name to the data item the list
 * supplies, so any item type that exposes those names can be shown. Title and label brushes are
 * looked up in the window's resources. The file also declares the analysis state fields and the
 * enums for frame-feature matches and pipeline failure codes.
 */
using Talbevia.Avalonia.Enhance;
using Talbevia.Core;
using Talbevia.Core.Analysis;
using Talbevia.Core.Analysis.Steps;
using Talbevia.Core.Batch;
using Talbevia.Core.Config;
using Talbevia.Core.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using System.ComponentModel;

namespace Talbevia.Avalonia;

/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow : Window
{
    // ── Helper types ──────────────────────────────────────────────────────────

    private enum FrameFeatureMatch
    {
        CleanFilmBorder,
        BackgroundRejected,
        OnlyBoxesFound,
        NoFilmBorder,
        NoObviousSignal,
    }

    private enum PipelineFailureCode
    {
        SeedImageRejected,
        PairingFailed,
        NoDetectionRows,
        NoBoardsExtracted,
    }

    // ── Fields ────────────────────────────────────────────────────────────────
    private PipelineResult? _lastResult;
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    private List<BoardMeasurement> _lastBoards = new List<BoardMeasurement>();
    private List<PipelineResult> _lastBoardRails = new List<PipelineResult>();
    private BatchResult? _lastBatch;
    private bool _previewHasMeasurements;
    private bool _lastPreviewUsedScanner;
    private string? _lastPreviewPath;
    private bool _railsAreAutoDetected;
    private readonly List<ScannerCaptureAttempt> _discardedScannerCaptures = new List<ScannerCaptureAttempt>();
    private string? _batchName;
    private IImageAnalysisStrategy? _activeStrategy;
    private const int LayoutOverlayThickness = 2;
    private const int FailureOverlayThickness = 2;

    // ── Film / enhancement settings ───────────────────────────────────────────
    private FilmTypeSettings? _filmTypeSettings;
    private PurpleMistDetectionMethod? _purpleMistDetectionMethodOverride;
    private FilmCategory? _filmCategoryOverride;
    private bool? _negativeFilmOverride;
    private bool? _ignoreEmulsionEdgeOverride;
    private LocalAnalysisController _localControl;

    // ── Item templates ────────────────────────────────────────────────────────

    private IDataTemplate FeatureRowTemplate => new FuncDataTemplate<object>((_, _) => BuildFeatureRow());

    private static ITemplate<Panel?> FeatureItemsPanel => new FuncTemplate<Panel?>(() => new WrapPanel());

    private IDataTemplate LegendChipTemplate => new FuncDataTemplate<object>((_, _) => BuildLegendChip());

    private static ITemplate<Panel?> LegendItemsPanel => new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// This can be static because status dots use no window resources, and their label style comes
    /// from the field-label class.
    /// </summary>
    private static IDataTemplate StatusDotTemplate => new FuncDataTemplate<object>((_, _) => BuildStatusDot());

    /// <summary>
    /// Items fill two per row, left to right, so five items give three rows with one item in the
    /// last.
    /// </summary>
    private static ITemplate<Panel?> TwoColumnItemsPanel => new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

    private Control BuildFeatureRow()
    {
        var row = new Border();
        row.Classes.Add("feature-row");

        // The fixed 64-wide first column, together with the right alignment of the badge, keeps
        // every badge edge aligned against the text column. The second column takes the rest of
        // the width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,*"),
            ColumnSpacing = 10,
        };
        row.Child = grid;

        var badge = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(badge, 0);
        // The bindings have no explicit source, so they resolve against the data item this row was
        // created for.
        badge.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badge.Bind(TextBlock.ForegroundProperty, new Binding("BadgeBrush"));
        grid.Children.Add(badge);

        var text = new StackPanel { Spacing = 2 };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var title = new TextBlock
        {
            Foreground = this.FindResource("BrandTextBrush") as IBrush,
            FontWeight = FontWeight.SemiBold,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        // The smaller, wrapping description stays inside the star column instead of widening the
        // row.
        var description = new TextBlock
        {
            Foreground = this.FindResource("BrandTextMutedBrush") as IBrush,
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        text.Children.Add(description);

        return row;
    }

    private Control BuildLegendChip()
    {
        var chip = new Border();
        chip.Classes.Add("legend-chip");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        chip.Child = content;

        // This is a fixed 12 by 12 swatch, and its colour comes only from the item's Brush
        // property.
        var swatch = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(2),
        };
        swatch.Bind(Border.BackgroundProperty, new Binding("Brush"));
        content.Children.Add(swatch);

        var label = new TextBlock
        {
            Foreground = this.FindResource("BrandTextBrush") as IBrush,
            FontSize = 11,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(label);

        return chip;
    }

    private static Control BuildStatusDot()
    {
        // The right margin of 10 separates one dot from the next when several are laid out in a
        // row.
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 10, 0),
        };

        // A corner radius of 5 on a 10 by 10 border makes a circle.
        var dot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
        };
        dot.Bind(Border.BackgroundProperty, new Binding("Brush"));
        item.Children.Add(dot);

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("field-label");
        item.Children.Add(label);

        return item;
    }
}
