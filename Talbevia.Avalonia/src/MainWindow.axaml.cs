/*
 * Code-behind for the main window. It keeps the sidebar compact or expanded based on client width,
 * and it repeatedly invalidates layout and visuals after large view switches. It also turns button
 * clicks into file or folder picker dialogs whose results go to the view model. The window watches
 * whichever MainWindowViewModel is its DataContext: it re-subscribes on each change, unsubscribes
 * on close, and schedules a refresh when navigation or sidebar state changes. Each refresh takes a
 * number from a shared version counter, so a newer refresh or a close cancels the delayed second
 * pass of an older one. It also commits the two density limit boxes on Enter, focus loss or a
 * pointer press elsewhere, and maps Ctrl+Z to gate-edit undo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Talbevia.Avalonia.Controls;
using Talbevia.Avalonia.ViewModels;
using Talbevia.Core.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Client widths strictly below this value count as compact, so a width of exactly 1200 keeps
    /// the sidebar expanded.
    /// </summary>
    private const double CompactSidebarThreshold = 1200;
    /// <summary>
    /// Null until the first width check, so the first comparison with a view model present never
    /// matches and always pushes a state. It is recorded even when no view model is bound.
    /// </summary>
    private bool? _lastCompactSidebarState;
    /// <summary>
    /// Holds the exact instance that was subscribed to, so the handler can be removed from that
    /// same object when the DataContext changes or the window closes.
    /// </summary>
    private MainWindowViewModel? _observedViewModel;
    /// <summary>
    /// Each scheduled refresh takes the incremented value as its version. A delayed pass runs only
    /// if no later increment happened, and closing also increments it.
    /// </summary>
    private int _layoutRefreshVersion;
    /// <summary>
    /// Window height before a frame nudge. It is non-null only while a nudge is pending; restoring
    /// clears it.
    /// </summary>
    private double? _layoutNudgeHeight;
    /// <summary>
    /// Set once on close and checked before every refresh step, so no layout or size work touches a
    /// closed window.
    /// </summary>
    private bool _isClosed;

    public MainWindow()
    {
        InitializeComponent();
        ApplyItemTemplates();
        KeyDown += MainWindow_KeyDown;
        // Forcing here makes the view model receive the sidebar state on open even when the
        // compact decision did not change.
        Opened += (_, _) => UpdateResponsiveSidebar(forceLayoutRefresh: true);
        Closed += MainWindow_Closed;
        SizeChanged += (_, _) => UpdateResponsiveSidebar();
        DataContextChanged += MainWindow_DataContextChanged;
        // Tunnel routing with handledEventsToo lets the window see every press before child
        // controls, including presses they mark handled. This allows the density boxes to commit
        // when the user clicks elsewhere.
        AddHandler(PointerPressedEvent, MainWindow_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        // Bumping the counter makes any pending second pass see a version mismatch and stop.
        Interlocked.Increment(ref _layoutRefreshVersion);

        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _observedViewModel = null;
        }
    }

    /// <summary>
    /// Detaches from the old view model before attaching to the new one, so a replaced view model
    /// no longer triggers refreshes. Then it reapplies sidebar state and schedules a refresh.
    /// </summary>
    private void MainWindow_DataContextChanged(object? sender, EventArgs e)
    {
        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        _observedViewModel = DataContext as MainWindowViewModel;
        if (_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        UpdateResponsiveSidebar();
        ScheduleFullLayoutRefresh();
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties trigger a refresh; changes to any other property are ignored
        // here.
        if (e.PropertyName is nameof(MainWindowViewModel.SelectedNavigationItem) or nameof(MainWindowViewModel.IsSidebarExpanded))
        {
            ScheduleFullLayoutRefresh();
        }
    }

    private void ScheduleFullLayoutRefresh()
    {
        if (_isClosed)
        {
            return;
        }

        // The incremented value is captured as this refresh's identity. The task is discarded, so
        // the caller does not wait and exceptions are not observed here.
        var version = Interlocked.Increment(ref _layoutRefreshVersion);
        _ = RefreshLayoutAsync(version);
    }

    /// <summary>
    /// First pass runs right away on the UI thread. Example: refreshes 4 and 5 scheduled within 75
    /// ms; after the delay, refresh 4 reads counter 5 and returns, so only refresh 5 does the
    /// second pass and the nudge.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshLayoutAsync(int version)
    {
        await Dispatcher.UIThread.InvokeAsync(ForceFullLayoutRefresh, DispatcherPriority.Render);

        // Avalonia can leave events visually inert when a large view swap changes
        // layout and hit-testing in the same frame. This short second pass is
        // generic and cancels itself if a newer view switch or actual window
        // close occurs.
        await System.Threading.Tasks.Task.Delay(75).ConfigureAwait(false);
        // After ConfigureAwait(false) this may run off the UI thread, so the counter is read with
        // Volatile and the UI work below goes back through the dispatcher.
        if (_isClosed || version != Volatile.Read(ref _layoutRefreshVersion))
        {
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(ForceFullLayoutRefresh, DispatcherPriority.Render);
        // The frame nudge is applied on Windows only; other platforms stop after the second
        // invalidation pass.
        if (OperatingSystem.IsWindows())
        {
            await NudgeWindowFrameAsync();
        }
    }

    private async System.Threading.Tasks.Task NudgeWindowFrameAsync()
    {
        // Apply a small frame perturbation to force UIA to recompute its
        // bounding-rectangle cache. Use the full window size (not ClientSize)
        // as the base so the original height can be restored exactly.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Skips maximized, minimized or fullscreen windows and a height that is NaN or
            // infinite, since changing Height then would not be a simple restorable bump.
            if (_isClosed || WindowState != WindowState.Normal || !double.IsFinite(Height))
            {
                return;
            }

            // ??= keeps the first base height if a restore has not yet run. Example: height 700
            // becomes 701, and the restore below returns it to 700 rather than 701.
            _layoutNudgeHeight ??= Height;
            Height = _layoutNudgeHeight.Value + 1.0;
        }, DispatcherPriority.Render);

        // A null value here means the bump above was skipped, so there is nothing to restore.
        if (_layoutNudgeHeight is null)
        {
            return;
        }

        // Give UIA time to discard the stale cached rectangle before the window
        // is restored to its original pixel dimensions.
        await System.Threading.Tasks.Task.Delay(20).ConfigureAwait(false);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Restores only if a base height is still recorded, then clears it so the next nudge
            // takes a fresh base.
            if (_layoutNudgeHeight is not { } originalHeight)
            {
                return;
            }

            Height = originalHeight;
            _layoutNudgeHeight = null;
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Invalidates measure, arrange and visual on the window and its content root. Every Control
    /// descendant gets only a visual invalidation, so the cost grows with the size of the visual
    /// tree.
    /// </summary>
    private void ForceFullLayoutRefresh()
    {
        if (_isClosed)
        {
            return;
        }

        InvalidateMeasure();
        InvalidateArrange();
        InvalidateVisual();

        if (Content is global::Avalonia.Controls.Control root)
        {
            root.InvalidateMeasure();
            root.InvalidateArrange();
            root.InvalidateVisual();

            foreach (var descendant in root.GetVisualDescendants().OfType<global::Avalonia.Controls.Control>())
            {
                descendant.InvalidateVisual();
            }
        }
    }

    private void UpdateResponsiveSidebar(bool forceLayoutRefresh = false)
    {
        // Example: a client width of 1199.5 gives compact = true, so the view model is told
        // isExpanded = false.
        var compact = ClientSize.Width < CompactSidebarThreshold;
        if (DataContext is not MainWindowViewModel viewModel)
        {
            _lastCompactSidebarState = compact;
            return;
        }

        // Unchanged compact state is skipped unless forced, so ordinary resizes within one band do
        // not touch the view model.
        if (_lastCompactSidebarState == compact && !forceLayoutRefresh)
        {
            return;
        }

        _lastCompactSidebarState = compact;
        viewModel.SetSidebarExpanded(isExpanded: !compact, forceLayoutRefresh: forceLayoutRefresh);
    }

    private async void BrowseManifest_Click(object? sender, RoutedEventArgs e)
    {
        // The path is stored on the view model before the manifest is loaded from it.
        var path = await PickFileAsync("Manifest", "json");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ManifestPath = path;
            viewModel.LoadManifest(path);
        }
    }

    private async void BrowseFeatureTable_Click(object? sender, RoutedEventArgs e)
    {
        // Each browse handler does nothing when no path comes back or no view model is bound.
        var path = await PickFileAsync("Feature table", "txt", "csv", "tsv");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetFeatureTablePath(path);
        }
    }

    private async void BrowseMetadata_Click(object? sender, RoutedEventArgs e)
    {
        var path = await PickFileAsync("Metadata", "csv", "tsv", "txt", "xlsx");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetMetadataPath(path);
        }
    }


    private async void LoadPredictionModel_Click(object? sender, RoutedEventArgs e)
    {
        // Both ONNX and JSON files are offered as prediction models.
        var path = await PickFileAsync("Prediction model", "onnx", "json");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.LoadAndApplyPredictionModelAsync(path);
        }
    }

    private async void LoadPredictionMetadata_Click(object? sender, RoutedEventArgs e)
    {
        var path = await PickFileAsync("Talbevia prediction model metadata", "json");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.LoadAndApplyPredictionMetadataAsync(path);
        }
    }

    private async void LoadPredictionRecipe_Click(object? sender, RoutedEventArgs e)
    {
        // Accepts JSON, ONNX or UBJ, because a recipe or a model contract can be loaded through
        // this one entry.
        var path = await PickFileAsync(
            "Talbevia prediction recipe or model contract",
            "json", "onnx", "ubj");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.LoadPredictionRecipeAsync(path);
        }
    }

    private async void SavePredictionRecipe_Click(object? sender, RoutedEventArgs e)
    {
        // Suggests prediction-recipe.json as the default name in the save dialog.
        var path = await SaveFileAsync(
            "Save Talbevia prediction recipe", "json", "prediction-recipe.json");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.SavePredictionRecipeAsync(path);
        }
    }

    private void ShowPredictionExampleRecipe_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The title falls back to "Prediction" when no model option is selected, and the view
        // model builds the JSON body.
        ShowChartOptions(
            $"{viewModel.SelectedPredictionModelOption?.Label ?? "Prediction"} example recipe ({viewModel.PredictionExampleRecipeFileName})",
            viewModel.BuildPredictionExampleRecipeJson());
    }

    private async void TrainPredictionModel_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose where to save the trained Prediction model",
            AllowMultiple = false
        });

        // A cancelled picker yields no folder, so the handler returns before touching the view
        // model.
        if (folders.FirstOrDefault() is not { } folder)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.TrainPredictionModelAsync(folder.Path.LocalPath);
        }
    }

    private async void ExportTrainingBundle_Click(object? sender, RoutedEventArgs e)
    {
        // The picker title lists the files that make up the training bundle.
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a folder for the training bundle (data.csv, schema.json, README.md)",
            AllowMultiple = false
        });

        if (folders.FirstOrDefault() is not { } folder)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.ExportTrainingBundleAsync(folder.Path.LocalPath);
        }
    }

    private async void ExportPredictionVisualizations_Click(object? sender, RoutedEventArgs e)
    {
        // The four export handlers differ only in the scope they pass to the shared export method.
        await ExportPredictionVisualizationsAsync(PredictionVisualizationExportScope.All);
    }

    private async void ExportPredictionProbability_Click(object? sender, RoutedEventArgs e)
    {
        await ExportPredictionVisualizationsAsync(PredictionVisualizationExportScope.Probability);
    }

    private async void ExportPredictionConfusion_Click(object? sender, RoutedEventArgs e)
    {
        await ExportPredictionVisualizationsAsync(PredictionVisualizationExportScope.Confusion);
    }

    private async void ExportPredictionCalibration_Click(object? sender, RoutedEventArgs e)
    {
        await ExportPredictionVisualizationsAsync(PredictionVisualizationExportScope.Calibration);
    }

    private async Task ExportPredictionVisualizationsAsync(PredictionVisualizationExportScope scope)
    {
        // Example: scope Confusion gives the title "Choose a folder for confusion visualizations
        // and source data".
        var title = scope == PredictionVisualizationExportScope.All
            ? "Choose a folder for all prediction visualizations and source data"
            : $"Choose a folder for {scope.ToString().ToLowerInvariant()} visualizations and source data";
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });

        if (folders.FirstOrDefault() is not { } folder)
        {
            return;
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.ExportPredictionVisualizationsAsync(
                folder.Path.LocalPath,
                scope);
        }
    }

    private void MainWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // HasFlag also matches when other modifiers are held, so Ctrl+Shift+Z triggers undo too.
        if (e.Key == Key.Z && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.UndoLastGateEditFromShortcut();
                // Marked handled only when a view model took the undo, so the key otherwise keeps
                // routing.
                e.Handled = true;
            }
        }
    }

    private void MainWindow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Does nothing unless one density box has focus, which keeps unrelated clicks cheap.
        if (!DensityMinimumCellCountBox.IsFocused && !DensityMaximumCellCountBox.IsFocused)
        {
            return;
        }

        // Presses inside either box, including its inner template parts, do not commit, so
        // clicking within the text does not commit a half-typed value.
        if (!IsDensityLimitTextBoxSource(e.Source))
        {
            CommitDensityLimitTextBoxes();
        }
    }

    private void DensityLimitTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter commits and is marked handled, so the key press does not travel further.
        CommitDensityLimitTextBoxes();
        e.Handled = true;
    }

    private void DensityLimitTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        CommitDensityLimitTextBoxes();
    }

    private void CommitDensityLimitTextBoxes()
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // The raw text of both boxes goes over in one call, whichever box triggered the
            // commit.
            viewModel.CommitDensityRangeText(
                DensityMinimumCellCountBox.Text,
                DensityMaximumCellCountBox.Text);
        }
    }

    /// <summary>
    /// Returns false for sources that are not visuals, so such presses count as outside and trigger
    /// a commit.
    /// </summary>
    private bool IsDensityLimitTextBoxSource(object? source)
    {
        if (source is not Visual visual)
        {
            return false;
        }

        // Checking ancestors catches template children of a TextBox, such as its text presenter,
        // that are the actual press source.
        return ReferenceEquals(visual, DensityMinimumCellCountBox)
            || ReferenceEquals(visual, DensityMaximumCellCountBox)
            || visual.GetVisualAncestors().Contains(DensityMinimumCellCountBox)
            || visual.GetVisualAncestors().Contains(DensityMaximumCellCountBox);
    }

    private void DisplayWindowed_Click(object? sender, RoutedEventArgs e)
    {
        // Returns the window to normal state, for example when leaving fullscreen.
        WindowState = WindowState.Normal;
    }

    private void DisplayFullscreen_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.FullScreen;
    }

    private async void BrowseSettings_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing happens when no settings path comes back or no view model is bound.
        var path = await PickFileAsync("Settings", "json");
        if (path is not null && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetSettingsPath(path);
        }
    }

    private async void BrowseOutputFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Output folder",
            AllowMultiple = false
        });

        // Only the first selected folder is used; cancelling gives an empty list and nothing
        // happens.
        if (folders.FirstOrDefault() is { } folder && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetOutputFolderPath(folder.Path.LocalPath);
        }
    }

    private async void BrowseImageSearchFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Image search folder",
            AllowMultiple = false
        });

        // The local path of the chosen folder goes to the view model as the image search folder.
        if (folders.FirstOrDefault() is { } folder && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetImageSearchFolderPath(folder.Path.LocalPath);
        }
    }


    private void HoverImageIssue_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // Diagnostics are preferred; when they are null or whitespace, the plain preview message
        // is shown instead.
        var details = string.IsNullOrWhiteSpace(viewModel.HoverImagePreviewDiagnostics)
            ? viewModel.HoverImagePreviewMessage
            : viewModel.HoverImagePreviewDiagnostics;
        var textBox = new TextBox
        {
            Text = details,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            FontFamily = global::Avalonia.Media.FontFamily.Parse("Consolas"),
            FontSize = 12,
            Background = new global::Avalonia.Media.SolidColorBrush(global::Avalonia.Media.Color.Parse("#1F252B")),
            Foreground = global::Avalonia.Media.Brushes.White,
            BorderThickness = new global::Avalonia.Thickness(0)
        };

        var closeButton = new Button
        {
            Content = "Close",
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new global::Avalonia.Thickness(0, 10, 0, 0)
        };

        // A separate read-only text window, so the user can select and copy the diagnostics.
        var window = new Window
        {
            Title = "Cell image lookup",
            Width = 820,
            Height = 620,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new DockPanel
            {
                Margin = new global::Avalonia.Thickness(16),
                LastChildFill = true,
                Children =
                {
                    closeButton,
                    new ScrollViewer { Content = textBox }
                }
            }
        };

        // With LastChildFill, docking the button at the bottom lets the scroll viewer fill the
        // space above it.
        DockPanel.SetDock(closeButton, global::Avalonia.Controls.Dock.Bottom);
        closeButton.Click += (_, _) => window.Close();
        // Shown as an owned, non-modal window centred on this one, so the main window stays
        // usable.
        window.Show(this);
    }
}
