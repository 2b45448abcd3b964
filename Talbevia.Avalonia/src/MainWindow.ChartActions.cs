/*
 * Connects the chart controls and chart buttons of the main window to the MainWindowViewModel held
 * in DataContext. Plot events pass gate rectangles, polygons, thresholds, density ranges and point
 * hover or click straight to view-model methods. Export actions have the view model build CSV or
 * SVG text for the clipboard, or open a save dialog through SaveFileAsync and give the chosen path
 * back to the view model. Errors from the figure deck export and the chart action bar are shown in
 * a read-only text window built by ShowChartOptions.
 */
using System.Linq;
using System.Threading.Tasks;
using Talbevia.Avalonia.Controls;
using Talbevia.Avalonia.ViewModels;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gate events raised while DataContext is unset or holds another type are dropped, so no
    /// view-model state changes.
    /// </summary>
    private void GatePlot_GateBoundsChanged(object? sender, GateBoundsChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetGateBounds(e.XMinimum, e.XMaximum, e.YMinimum, e.YMaximum);
        }
    }

    /// <summary>
    /// The step plot reports a rectangle like GatePlot, but it goes to a separate setter and so
    /// does not change the main gate.
    /// </summary>
    private void HealthStepPlot_GateBoundsChanged(object? sender, GateBoundsChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetHealthGateStepBounds(e.XMinimum, e.XMaximum, e.YMinimum, e.YMaximum);
        }
    }

    private void PopulationPlot_GateBoundsChanged(object? sender, GateBoundsChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetPopulationGateBounds(e.XMinimum, e.XMaximum, e.YMinimum, e.YMaximum);
        }
    }

    /// <summary>
    /// The population plot raises both rectangle and polygon events, and each one goes to its own
    /// setter.
    /// </summary>
    private void PopulationPlot_PolygonGateChanged(object? sender, PolygonGateChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetPopulationGatePolygon(e.Points);
        }
    }

    private void PopulationColorFormat_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // With no population gate selected, the null-conditional call makes the click do
            // nothing.
            viewModel.SelectedPopulationGate?.ToggleColorEditor();
        }
    }

    private void GatePlot_PointHovered(object? sender, ScatterPlotPointHoveredEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.HandleGatePointHover(e.Point);
        }
    }

    private void GatePlot_PointClicked(object? sender, ScatterPlotPointClickedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ToggleSelectedGatePoint(e.Point);
        }
    }


    /// <summary>
    /// Only the plot's zoom and pan are reset; no view-model state is touched.
    /// </summary>
    private void ResetGateView_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        GatePlot.ResetView();
    }

    private void ThresholdPlot_ThresholdChanged(object? sender, ThresholdChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SetThresholdValue(e.Threshold);
        }
    }

    private void DensityDistribution_RangeChanged(object? sender, DensityRangeChangedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // IsFinal is passed on unchanged with both thresholds, so the view model decides how
            // to treat each update.
            viewModel.SetDensityRange(e.MinimumThreshold, e.MaximumThreshold, e.IsFinal);
        }
    }

    /// <summary>
    /// Event handlers have to return void, so this is async void; the clipboard write is awaited
    /// inside it.
    /// </summary>
    private async void CopyThresholdData_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await CopyTextAsync(viewModel.BuildThresholdGraphCsv());
        }
    }

    private async void CopyThresholdSvg_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await CopyTextAsync(viewModel.BuildThresholdGraphSvg());
        }
    }

    private async void SaveThresholdBmp_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // A cancelled dialog gives null, which the blank check below treats as nothing to save.
        var path = await SaveFileAsync("Threshold graph BMP", "bmp");
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.SaveThresholdGraphBmp(path);
        }
    }

    private async void ExportAllFiguresPptx_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // The view model suggests the file name and folder; SaveFileAsync uses the folder only if
        // it exists on disk.
        var path = await SaveFileAsync("Talbevia figures PPTX", "pptx", viewModel.SuggestedFigureDeckFileName, viewModel.SuggestedFigureDeckFolder);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Only the save is guarded, so an export failure becomes a message window instead of an
        // exception leaving an async void handler.
        try
        {
            await viewModel.SaveAllCurrentFiguresPptxAsync(path);
        }
        catch (System.Exception ex)
        {
            ShowChartOptions("Figure deck export issue", ex.Message);
        }
    }

    private async void ChartActionBar_ActionRequested(object? sender, ChartActionRequestedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        try
        {
            // An action kind with no case does nothing. All five cases take the chart key from the
            // event, so one handler serves every chart's action bar.
            switch (e.Action)
            {
                case ChartActionKind.Reset:
                    ResetChartView(e.ChartKey);
                    break;
                case ChartActionKind.Data:
                    await CopyTextAsync(viewModel.BuildChartCsv(e.ChartKey));
                    break;
                case ChartActionKind.Svg:
                    await CopyTextAsync(viewModel.BuildChartSvg(e.ChartKey));
                    break;
                case ChartActionKind.Bmp:
                    // The dialog title is the chart title plus " BMP", for example "Population"
                    // becomes "Population BMP".
                    var path = await SaveFileAsync(viewModel.GetChartTitle(e.ChartKey) + " BMP", "bmp");
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        viewModel.SaveChartBmp(e.ChartKey, path);
                    }
                    break;
                case ChartActionKind.Options:
                    ShowChartOptions(viewModel.GetChartTitle(e.ChartKey), viewModel.BuildChartOptionsText(e.ChartKey));
                    break;
            }
        }
        catch (System.Exception ex)
        {
            ShowChartOptions("Chart export issue", ex.Message);
        }
    }

    /// <summary>
    /// Only these three keys map to interactive plots; a Reset for any other chart key does
    /// nothing.
    /// </summary>
    private void ResetChartView(string chartKey)
    {
        switch (chartKey)
        {
            case "health-scatter":
                GatePlot.ResetView();
                break;
            case "health-gate-scatter":
                HealthStepPlot.ResetView();
                break;
            case "population-scatter":
                PopulationPlot.ResetView();
                break;
        }
    }

    /// <summary>
    /// Builds a separate window that shows a block of text, used both for chart option details and
    /// for error messages.
    /// </summary>
    private void ShowChartOptions(string title, string details)
    {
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

        var optionsWindow = new Window
        {
            Title = title,
            Width = 760,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new DockPanel
            {
                Margin = new global::Avalonia.Thickness(16),
                LastChildFill = true,
                Children =
                {
                    closeButton,
                    new ScrollViewer
                    {
                        Content = textBox
                    }
                }
            }
        };

        // The close button is docked to the bottom, and LastChildFill lets the ScrollViewer take
        // the rest of the space.
        DockPanel.SetDock(closeButton, global::Avalonia.Controls.Dock.Bottom);
        // The lambda captures the local window, so each button closes only its own window.
        closeButton.Click += (_, _) => optionsWindow.Close();
        // Show, not ShowDialog, so the main window stays usable and several of these windows can
        // be open at once.
        optionsWindow.Show(this);
    }

    private async Task CopyTextAsync(string text)
    {
        // The clipboard is reached through the top level; if there is none, the text is not copied
        // and no error is raised.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// Extensions may be given with or without a dot: "csv" and ".csv" both become "*.csv". An
    /// "All" filter is added after the named one.
    /// </summary>
    private async Task<string?> PickFileAsync(string title, params string[] extensions)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new global::Avalonia.Platform.Storage.FilePickerFileType(title)
                {
                    Patterns = extensions.Select(extension => "*." + extension.TrimStart('.')).ToArray()
                },
                global::Avalonia.Platform.Storage.FilePickerFileTypes.All
            ]
        });

        // Only one file can be picked; a cancelled picker gives an empty list, so the result is
        // null.
        return files.FirstOrDefault()?.Path.LocalPath;
    }

    private async Task<string?> SaveFileAsync(string title, string extension, string? suggestedFileName = null, string? suggestedFolderPath = null)
    {
        var options = new global::Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = extension,
            FileTypeChoices =
            [
                new global::Avalonia.Platform.Storage.FilePickerFileType(title)
                {
                    // The filter pattern drops a leading dot, but DefaultExtension above gets the
                    // extension exactly as passed.
                    Patterns = ["*." + extension.TrimStart('.')]
                },
                global::Avalonia.Platform.Storage.FilePickerFileTypes.All
            ]
        };

        // Only a folder that exists on disk is offered. If the lookup returns null, the dialog
        // opens at its default location.
        if (!string.IsNullOrWhiteSpace(suggestedFolderPath) && System.IO.Directory.Exists(suggestedFolderPath))
        {
            options.SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(suggestedFolderPath);
        }

        var file = await StorageProvider.SaveFilePickerAsync(options);

        // Null means the user cancelled; callers check for a blank path before saving.
        return file?.Path.LocalPath;
    }

}
