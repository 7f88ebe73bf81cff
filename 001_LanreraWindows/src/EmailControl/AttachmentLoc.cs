using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.EmailControl;

/// <summary>
/// Localized strings of the compose attachment checks. The manager is resolved once it exists;
/// without it the key is returned.
/// </summary>
internal static class AttachmentLoc
{
    private static LocalizationManager? _cached;

    private static LocalizationManager? Manager
    {
        get
        {
            if (_cached != null) return _cached;
            try { _cached = AppServices.Get<LocalizationManager>(); }
            catch { _cached = null; }
            return _cached;
        }
    }

    public static string L(string key, params object[] args) => Manager?.L(key, args) ?? key;
}
