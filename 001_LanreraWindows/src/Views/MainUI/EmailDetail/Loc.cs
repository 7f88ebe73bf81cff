using System.Globalization;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// 리딩페인 전용 경량 로컬라이저.
/// LocalizationManager가 INPC여서 PropertyChanged 구독은 pane 안에서만 한다.
/// </summary>
internal static class Loc
{
    // AppServices.Get 해석을 캐시 — 행 바인딩(FlagToolTip 등)이 여러 번 호출한다. 해석 실패는 null로 둔다.
    private static LocalizationManager? _loc;

    /// <summary>
    /// Resolution is retried on every call until it succeeds, since only a non-null result is
    /// cached; exceptions are swallowed so labels degrade to raw keys.
    /// </summary>
    private static LocalizationManager? Resolve()
    {
        if (_loc != null) return _loc;
        try
        {
            _loc = AppServices.Get<LocalizationManager>();
        }
        catch
        {
        }
        return _loc;
    }

    /// <summary>
    /// With no manager the key itself is returned, so a missing service shows keys like
    /// "reading.flag" instead of throwing.
    /// </summary>
    public static string L(string key) => Resolve()?.L(key) ?? key;

    public static string L(string key, params object[] args) => Resolve()?.L(key, args) ?? key;

    /// <summary>언어 전환 구독용(PropertyChanged) — 없으면 구독도 생략.</summary>
    public static LocalizationManager? Manager => Resolve();

    /// <summary>현재 언어의 문화권 — 리딩팬 날짜 표시가 항상 ko-KR로 렌더되지 않도록 언어 설정을 따른다.</summary>
    public static CultureInfo Culture
    {
        get
        {
            var manager = Resolve();
            if (manager is null) return CultureInfo.CurrentCulture;
            // An unmapped language falls back to the OS current culture instead of a fixed locale.
            var code = manager.CurrentLanguage switch
            {
                LocalizationManager.Language.Korean => "ko-KR",
                LocalizationManager.Language.English => "en-US",
                LocalizationManager.Language.French => "fr-FR",
                LocalizationManager.Language.Spanish => "es-ES",
                LocalizationManager.Language.Japanese => "ja-JP",
                _ => null,
            };
            // A new CultureInfo is built on every read; callers such as DateText hit this per
            // binding evaluation.
            return code is null ? CultureInfo.CurrentCulture : new CultureInfo(code);
        }
    }
}
