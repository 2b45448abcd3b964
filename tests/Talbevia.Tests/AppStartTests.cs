using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Talbevia.Avalonia;
using Talbevia.Avalonia.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Talbevia.Tests.AppStartTests))]
// One application and UI thread for all tests: a view model's unawaited work that outlives its test
// would otherwise be the first to touch the next test's new dispatcher and take it to its own thread.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Talbevia.Tests;

public sealed class AppStartTests
{
    // Closing a test's window must not shut down the one application all tests share.
    private static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { Args = ["example/manifest.json"], ShutdownMode = ShutdownMode.OnExplicitShutdown };

    /// <summary>
    /// The program's own builder on the headless platform. The headless session sets the app up
    /// without a lifetime, so the desktop lifetime that Main starts, with the example manifest as
    /// its argument, is handed to the builder here.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        MoveToRepositoryRoot();
        var builder = Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Lifetime);
        return builder;
    }

    /// <summary>The README starts the program from the repository root.</summary>
    private static void MoveToRepositoryRoot()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "example", "manifest.json")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        Environment.CurrentDirectory = root;
    }

    [AvaloniaFact]
    public void Start_WithExampleManifest_ShowsDatasetAndSwitchesPages()
    {
        var window = Assert.IsType<MainWindow>(Lifetime.MainWindow);
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var viewModel = Assert.IsType<MainWindowViewModel>(window.DataContext);
        Assert.Equal("Example screen", viewModel.DatasetName);
        Assert.Equal("P1, P2", viewModel.PlateIdsLine);
        Assert.True(viewModel.IsImportView);

        var navigation = window.FindControl<ListBox>("NavigationList")!;
        navigation.SelectedItem = viewModel.WorkflowNavigationItems.First(item => item.Title == "Plate map");
        Dispatcher.UIThread.RunJobs();

        Assert.True(viewModel.IsPlateMapView);
        Assert.False(viewModel.IsImportView);
        window.Close();
    }
}
