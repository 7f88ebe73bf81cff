namespace Lanrera.Windows.Views.MainUI.Sidebar;

/// <summary>
/// Localized-string lookup for the sidebar: the same lookup as the Compose flyout's
/// (<see cref="Compose.ComposeLoc"/>), under the name the sidebar files use.
/// </summary>
internal static class SidebarLoc
{
    public static string L(string key) => Compose.ComposeLoc.L(key);

    public static string L(string key, params object?[] args) => Compose.ComposeLoc.L(key, args);
}
