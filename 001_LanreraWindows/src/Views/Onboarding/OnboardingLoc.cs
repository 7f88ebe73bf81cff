using System;
using System.Threading;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Onboarding;

/// <summary>
/// 온보딩 UI의 단일 로컬라이제이션 진입점.
/// 문서는 바인딩 키만 가지며, 문자열은 여기 경유한 <see cref="LocalizationManager"/>가 푼다.
/// </summary>
internal static class OnboardingLoc
{
    private static LocalizationManager? _loc;
    private static int _resolveWarned;

    private static LocalizationManager? Resolve()
    {
        if (_loc is not null)
        {
            return _loc;
        }

        try
        {
            // Only a non-null result is cached, so a failed lookup is retried on the next call.
            _loc = AppServices.Get<LocalizationManager>();
            if (_loc is not null)
            {
                return _loc;
            }
        }
        catch (Exception ex)
        {
            WarnOnce(ex);
            return null;
        }

        WarnOnce(null);
        return null;
    }

    /// <summary>
    /// LocalizationManager를 해석하지 못하면 온보딩 전체에 키 원문이 그대로 노출되므로 그 원인을 로그로 남긴다.
    /// 해석은 성공할 때만 캐시되고 실패하면 다음 호출이 다시 시도하므로, 로그는 프로세스당 1회로 건다.
    /// </summary>
    private static void WarnOnce(Exception? ex)
    {
        // The atomic exchange lets only the first failing caller log, even when several threads
        // fail at once.
        if (Interlocked.Exchange(ref _resolveWarned, 1) != 0)
        {
            return;
        }

        Log.Warning(ex, "[OnboardingLoc] LocalizationManager 해석 실패 — 온보딩 문자열이 키 원문으로 표시된다 [#2394]");
    }

    /// <summary>
    /// With no manager, the key itself is shown. Format arguments are then dropped.
    /// </summary>
    public static string L(string key) => Resolve()?.L(key) ?? key;

    public static string L(string key, params object[] args) => Resolve()?.L(key, args) ?? key;
}
