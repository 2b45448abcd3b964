/*
 * Loads the application's XAML, then, for a classic desktop lifetime only, creates the main window
 * with its view model, chooses the startup state and saves session settings on exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Talbevia.Avalonia.ViewModels;
using Velopack;

namespace Talbevia.Avalonia
{
	public partial class App : Application
	{
		public override void Initialize()
		{
			AvaloniaXamlLoader.Load(this);
		}

		public override void OnFrameworkInitializationCompleted()
		{
			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
			{
				var viewModel = new MainWindowViewModel();
				desktop.MainWindow = new MainWindow { DataContext = viewModel };
				// A --manifest or --settings argument wins; without one the last session is restored.
				if (!viewModel.LoadManifestFromArguments(desktop.Args ?? []))
				{
					// The returned task is discarded, so the window can appear before the last
					// session finishes loading, and nothing here observes a failure of that task.
					_ = viewModel.LoadLastSessionSettingsAsync();
				}

				// Registered whichever startup path ran, so settings are saved on each desktop
				// exit.
				desktop.Exit += (_, _) => viewModel.SaveLastSessionSettings();
			}
			base.OnFrameworkInitializationCompleted();
		}
	}
}
