using Avalonia;
using Velopack;

namespace Lanrera.Avalonia;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's start hook runs before anything else, as the package requires: it handles the
        // installer's hook arguments and lets UpdateManager be created later.
        VelopackApp.Build().Run();
        // .NET reports LocalApplicationData (~/.local/share) on Linux only once the folder exists, and a new account
        // may not have it yet; the app's data root (AppDataFolder) refuses an empty path.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
