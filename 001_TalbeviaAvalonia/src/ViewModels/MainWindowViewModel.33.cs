using Talbevia.Avalonia.Mvvm;

namespace Talbevia.Avalonia.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
}
