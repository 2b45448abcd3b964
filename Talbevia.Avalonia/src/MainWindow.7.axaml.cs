/*
 * Partial piece of the main window that handles its basic interaction. The constructor connects
 * three toggle checkboxes to the panels they show or hide. Legend items are built in code from
 * templates that bind to each item's Brush, Label and Description. Opening an image uses the
 * platform file picker and passes the chosen local path on to BrowsePath. After the preferences
 * dialog closes, the saved preferences are read again to update the palette and system bar
 * colours.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Talbevia.Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Text.Json;
using Talbevia.Core;
using Talbevia.Core.Analytics;
using Talbevia.Core.Detection;
using Talbevia.Core.Extraction;
using Talbevia.Core.Grid;
using Talbevia.Core.Measurement;
using Talbevia.Core.Persistence;
using Talbevia.Core.Music;
using Talbevia.Core.Reporting;
using Talbevia.Core.Segmentation;
using MeasurementRecord = Talbevia.Core.Measurement.MeasurementRecord;
using Window = Avalonia.Controls.Window;
using OpenCvSharp;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    // ── Debug helpers ──

    private static void DebugLog(string step)
    {
        // Stamps local time to the millisecond, for example "[14:03:07.251] step", and writes the
        // same text to the debug trace and to standard error.
        var msg = $"[{DateTime.Now:HH:mm:ss.fff}] {step}";
        System.Diagnostics.Debug.WriteLine(msg);
        Console.Error.WriteLine(msg);
    }

    public MainWindow()
    {
        InitializeComponent();

        // Wire up toggle-panel checkbox handlers
        togAnalysis.Checked += TogAnalysis_Changed;
        // Checked and Unchecked share one handler that reads IsChecked, so one method covers both
        // directions; an indeterminate (null) state hides the panel because only true shows it.
        togAnalysis.Unchecked += TogAnalysis_Changed;
        togStacking.Checked += TogStacking_Changed;
        togStacking.Unchecked += TogStacking_Changed;
        togStorage.Checked += TogStorage_Changed;
        togStorage.Unchecked += TogStorage_Changed;
    }

    // ── Legend templates ──

    private static readonly FuncDataTemplate<object> LegendChipTemplate = new((_, _) =>
    {
        // The template ignores its arguments; the controls bind against their DataContext, so each
        // legend item needs Brush, Label and Description properties.
        var swatch = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(2),
            [!Border.BackgroundProperty] = new Binding("Brush"),
        };

        var label = new TextBlock
        {
            FontSize = 11,
            [!TextBlock.TextProperty] = new Binding("Label"),
        };
        // Binding to the resource observable rather than reading BrandTextBrush once lets the
        // label colour follow a later change to that resource.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("BrandTextBrush"));

        var chip = new Border
        {
            [!ToolTip.TipProperty] = new Binding("Description"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { swatch, label }
            }
        };
        chip.Classes.Add("legend-chip");
        return chip;
    });

    /// <summary>
    /// A WrapPanel lets legend chips move onto a new line when the row runs out of width.
    /// </summary>
    private static readonly FuncTemplate<Panel?> LegendChipsPanel = new(() => new WrapPanel());

    private static readonly FuncDataTemplate<object> LegendDotTemplate = new((_, _) =>
    {
        // A corner radius of half the 10-pixel size turns the square border into a circle.
        var dot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            [!Border.BackgroundProperty] = new Binding("Brush"),
        };

        var label = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Label"),
        };
        label.Classes.Add("field-label");

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 10, 0),
            Children = { dot, label }
        };
    });

    /// <summary>
    /// Items fill the grid row by row, two per row, so five items take three rows.
    /// </summary>
    private static readonly FuncTemplate<Panel?> TwoColumnPanel = new(() => new UniformGrid { Columns = 2 });

    // ── Toggle panel visibility ──

    private void TogAnalysis_Changed(object? sender, RoutedEventArgs e)
        => pnlAnalysis.IsVisible = togAnalysis.IsChecked == true;

    private void TogStacking_Changed(object? sender, RoutedEventArgs e)
        => pnlStacking.IsVisible = togStacking.IsChecked == true;

    private void TogStorage_Changed(object? sender, RoutedEventArgs e)
        => pnlStorage.IsVisible = togStorage.IsChecked == true;

    // ── Load Image ──

    private async void OpenImage_Click(object? sender, RoutedEventArgs e)
    {
        // There is no top level when the window is not attached, and without one there is no
        // storage provider to open a picker.
        var top = GetTopLevel(this);
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open image",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Images")
                {
                    Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.tif", "*.tiff" }
                }
            }
        });

        // Cancelling the picker returns an empty list, so nothing else changes.
        if (files.Count <= 0) return;

        _runningFile = files[0].Path.LocalPath;
        BrowsePath("file://" + _runningFile);
    }

    // ── Preferences ──

    private async void Preferences_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new PreferencesDialog();
        await ShowDialogAndUpdateTheme(dlg);
    }

    // ── Theme helpers ──

    private async System.Threading.Tasks.Task ShowDialogAndUpdateTheme(Window dlg)
    {
        // Waits until the dialog closes, so the theme refresh only runs once the user is done with
        // it.
        await dlg.ShowDialog(this);
        UpdateSystemBarTheme();
    }

    private void UpdateSystemBarTheme()
    {
        // Preferences are loaded again from storage, so the theme matches what was saved rather
        // than any state held by the dialog.
        var prefsMgr = new Talbevia.Core.Persistence.PreferencesManager();
        var prefs = prefsMgr.Load();
        Talbevia.Avalonia.ThemeColors.UpdatePaletteForTheme(prefs.DarkMode);
        Talbevia.Avalonia.SystemBarColor.Update(prefs.DarkMode);
    }
}
