/*
 * Translates email persona screen text through a lazily fetched LocalizationManager, returning the
 * key itself whenever no manager is available.
 */
using System.Globalization;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>이메일 페르소나 화면의 화면 전용 번역 도우미입니다.</summary>
internal static class PersonaLoc
{
    private static LocalizationManager? _cached;

    private static LocalizationManager? Manager
    {
        get
        {
            // Only a successful lookup is kept, so a failed one leaves _cached null and the next
            // access tries AppServices again.
            if (_cached is not null) return _cached;
            try { _cached = AppServices.Get<LocalizationManager>(); }
            catch (Exception ex)
            {
                Log.Debug("[페르소나] 현지화 관리자 못 얻음 — 키 그대로 code={Code}", ex.GetType().Name);
                _cached = null;
            }
            return _cached;
        }
    }

    /// <summary>
    /// With no manager, L("title") returns "title"; a null translation also falls back to the key.
    /// </summary>
    public static string L(string key) => Manager?.L(key) ?? key;

    public static string L(string key, params object[] args) => Manager?.L(key, args) ?? key;

    public static string EnglishLanguageName => LocalizationManager.CurrentEnglishName(Manager);

    public static CultureInfo Culture => LocalizationManager.CurrentCultureFor(Manager);
}
