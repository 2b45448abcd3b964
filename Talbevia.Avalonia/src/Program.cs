using Avalonia;
using Velopack;

namespace Talbevia.Avalonia;

internal static class Program
{
    /// <summary>
    /// Velopack handles its install/update hooks first; then the desktop app starts.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Also used by the designer and tooling.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
