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
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
