using Avalonia.Controls;
using Talbevia.Avalonia.ViewModels;

namespace Talbevia.Avalonia;

public partial class MainWindow
{
    /// <summary>
    /// Settings is not in the sidebar list, so while it is open the list shows no selection; only a
    /// picked item is passed on, never that empty selection, which would close Settings again.
    /// </summary>
    private void NavigationList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (NavigationList.SelectedItem is NavigationItemViewModel item && DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SelectedNavigationItem = item;
        }
    }
}
