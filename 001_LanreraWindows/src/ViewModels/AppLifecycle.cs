/*
 * Gathers three process-wide flags (relaunch, account-deletion wipe and update install) into one
 * class, reading their sources on each access.
 */
using Lanrera.Windows.AppCore;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.UpdateKit;

namespace Lanrera.Windows.ViewModels;

public static class AppLifecycle
{
    public static bool IsRelaunching => AppRelauncher.IsRelaunching;

    public static bool IsDeleteWipeInProgress => AuthManager.IsDeleteWipeInProgress;

    public static bool IsUpdateInstallRequested => VelopackUpdateManager.IsUpdateInstallRequested;
}
