using Talbevia.Core.Analysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Velopack;

namespace Talbevia.Avalonia
{
	public class App : Application
	{
		public override void Initialize()
		{
		}

		public override void OnFrameworkInitializationCompleted()
		{
			// Only the classic desktop lifetime gets a main window.
			if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
			{
				desktop.MainWindow = new MainWindow();
			}
			base.OnFrameworkInitializationCompleted();
		}
	}
}
