using System.Globalization;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Bridges the shared string table into the provider's localized text.
///
/// <para>
/// The <see cref="LocalizationManager"/> is pushed in once it exists (<see cref="Configure"/>).
/// Until then the key string is returned as the fallback.
/// </para>
/// </summary>
public static class InsightLocalizer
{
    private static LocalizationManager? _shared;

    public static void Configure(LocalizationManager manager) => _shared = manager;

    public static LocalizationManager? Manager => _shared;

    /// <summary>
    /// Before Configure runs, or when the manager yields null, the key itself is shown as the text.
    /// </summary>
    public static string L(string key) => _shared?.L(key) ?? key;

    /// <summary>
    /// The arguments are dropped in the fallback, so the raw key is returned unformatted.
    /// </summary>
    public static string L(string key, params object[] args) => _shared?.L(key, args) ?? key;

    /// <summary>
    /// Passes the possibly null manager through, so culture resolution must cope with no manager
    /// being configured.
    /// </summary>
    public static CultureInfo Culture => LocalizationManager.CurrentCultureFor(_shared);
}
