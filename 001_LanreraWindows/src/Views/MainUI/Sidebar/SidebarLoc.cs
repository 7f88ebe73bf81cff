namespace Lanrera.Windows.Views.MainUI.Sidebar;

/// <summary>
/// Localized-string lookup for the sidebar, as for the Compose flyout: the LocalizationManager is
/// resolved lazily from AppServices and cached; without it the key itself is returned.
/// </summary>
internal static class SidebarLoc
{
    private static Lanrera.Windows.Utilities.LocalizationManager? _cached;

    private static Lanrera.Windows.Utilities.LocalizationManager? Manager
    {
        get
        {
            if (_cached != null) return _cached;
            try { _cached = Lanrera.Windows.ViewModels.AppServices.Get<Lanrera.Windows.Utilities.LocalizationManager>(); }
            catch { _cached = null; }
            return _cached;
        }
    }

    public static string L(string key) => Manager?.L(key) ?? key;

    public static string L(string key, params object?[] args) => Manager?.L(key, args) ?? key;
}
