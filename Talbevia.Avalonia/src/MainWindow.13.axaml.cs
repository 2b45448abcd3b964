/*
 * Connects the main window's pointer, key and click events to MainWindowViewModel, read from
 * DataContext at each event. On first opening it sets the window icon and starts the view model's
 * asynchronous initialization without awaiting it.
 */
using System;
using System.Runtime.InteropServices;
using Talbevia.Avalonia.ViewModels;
using Talbevia.Avalonia.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Talbevia.Avalonia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes OnOpened's icon loading and initialization run only on the first opening.
    /// </summary>
    private bool _initialized;

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Only a double left click whose source is not a Button starts a window move; the base
        // handler is then skipped.
        if (!(e.Source is Button) &&
            e.ClickCount == 2 &&
            e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
            return;
        }

        base.OnPointerPressed(e);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        if (_initialized) return;
        _initialized = true;

        // A missing or unreadable icon asset is ignored, leaving the default icon.
        try
        {
            var iconUri = new Uri("avares://Talbevia.Avalonia/Assets/taskbar-icon.ico");
            using var stream = AssetLoader.Open(iconUri);
            Icon = new WindowIcon(stream);
        }
        catch
        {
        }

        if (DataContext is MainWindowViewModel viewModel)
        {
            _ = viewModel.InitializeAsync();
        }
        else
        {
            // If DataContext is not yet a MainWindowViewModel, this retries once on the UI thread;
            // if it still is not, initialization never starts.
            Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is MainWindowViewModel viewModel2)
                    _ = viewModel2.InitializeAsync();
            });
        }
    }

    private void SearchPanel_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter and Escape are forwarded and marked handled; other keys pass on.
        if (e.Key == Key.Enter || e.Key == Key.Escape)
        {
            ViewModel?.SearchPanel_KeyDown(sender, e);
            e.Handled = true;
        }
    }

    private void OnStartTimerClick(object? sender, RoutedEventArgs e)
    {
        // Starting the timer goes through the key handler as a Space press with no sender.
        ViewModel?.SearchPanel_KeyDown(null, new KeyEventArgs
        {
            Key = Key.Space
        });
    }

    private void OpenPresentation_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.OpenPresentation();
        e.Handled = true;
    }

    private void DeletePresentation_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.DeletePresentation();
        e.Handled = true;
    }

    private void OnHideSidebarClick(object? sender, RoutedEventArgs e)
        => ViewModel?.CycleViewState();

    private void OnSidebarStateButtonClick(object? sender, RoutedEventArgs e)
        => ViewModel?.CycleViewState();
}
