/*
 * Derives the summary language tag and storage key from the app's localization manager, which is
 * looked up once and cached. A failed lookup leaves the cache null, so the next call tries again.
 * Without a manager, StorageKey falls back to the system default language code.
 */
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 요약 요청의 언어 태그 — 앱 언어(<see cref="LocalizationManager.CurrentLanguage"/>)에서 파생한다.
/// </summary>
internal static class AiSummaryLanguage
{
    private static LocalizationManager? _localizationCache;

    private static LocalizationManager? Manager()
    {
        if (_localizationCache == null)
        {
            try { _localizationCache = ViewModels.AppServices.Get<LocalizationManager>(); }
            catch { _localizationCache = null; }
        }
        return _localizationCache;
    }

    internal static string ServerTag() => LocalizationManager.CurrentServerName(Manager());

    internal static string StorageKey()
    {
        var mgr = Manager();
        return mgr == null ? LocalizationManager.SystemDefaultLanguageCode() : LocalizationManager.LanguageCode(mgr.CurrentLanguage);
    }
}
