namespace Lanrera.Windows.Views.MainUI.Compose;

/// <summary>
/// Localized-string lookup for the Compose flyout. The LocalizationManager is resolved lazily
/// from AppServices and cached; if the manager isn't available the key itself is returned,
/// so lookups degrade gracefully rather than throwing.
/// </summary>
internal static class ComposeLoc
{
    private static Lanrera.Windows.Utilities.LocalizationManager? _cached;

    /// <summary>
    /// Failure is not cached: while the lookup throws or returns null, every call tries AppServices
    /// again. Once a manager is found, it stays fixed for the life of the process.
    /// </summary>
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

    /// <summary>
    /// When no manager is available the arguments are dropped, so callers get the bare key with no
    /// numbers filled in.
    /// </summary>
    public static string L(string key, params object?[] args) => Manager?.L(key, args) ?? key;
}
