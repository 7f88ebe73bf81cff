using System;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.ViewModels;

/// Resolves through AppServices; UI callers do not hold the provider or the manager.
public static class AppCopy
{
    private static LocalizationManager? _cached;

    private static LocalizationManager? Manager
    {
        // null cached at boot (2026-05-11 inspection 5C Minor-3): the language
        // manager goes on only after the bootstrap builds config, so a lookup
        // that runs in that window would cache null and keep those screens in
        // raw keys for the rest of the session. Re-resolve until it is found.
        get
        {
            // Only a found manager is kept. A null result is retried on the next lookup.
            if (_cached is not null) return _cached;
            try
            {
                _cached = AppServices.Provider?.GetService<LocalizationManager>();
            }
            catch
            {
                _cached = null;
            }
            return _cached;
        }
    }

    /// Raised when the app language changes (see <see cref="LocalizationManager.LanguageDidChange"/>).
    /// Not raised when there is no manager yet (pre-startup): there is no listener either.
    public static event EventHandler? LanguageChanged
    {
        add
        {
            // Adding a handler before a manager resolves drops it silently. It is not attached
            // later.
            var m = Manager;
            if (m is not null) m.LanguageDidChange += value;
        }
        remove
        {
            var m = Manager;
            if (m is not null) m.LanguageDidChange -= value;
        }
    }

    /// <summary>
    /// With no manager, or a null result, the key itself is the text.
    /// </summary>
    public static string L(string key) => Manager?.L(key) ?? key;

    public static string L(string key, params object[] args) => Manager?.L(key, args) ?? key;
}
