namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 테마 토큰의 도달점 — 셸이 구현을 넣고, 테스트는 가짜를 넣는다
/// </summary>
public static class ThemeTokens
{
    private static IThemeTokens? _impl;

    /// <summary>
    /// 외부 배선이 구현을 주입한다
    /// </summary>
    public static void Use(IThemeTokens impl)
    {
        _impl = impl;
    }

    /// <summary>
    /// 토큰의 ARGB 32비트 정수 — 구현이 없거나 키가 없으면 폴백 값
    /// </summary>
    public static uint Color(string key, uint fallbackArgb)
    {
        // A missing implementation gives null, which is not true, so the fallback is used as for a
        // missing key.
        return _impl?.TryColor(key, out uint argb) == true ? argb : fallbackArgb;
    }

    /// <summary>
    /// 앱 강조색을 바꾼다 — null 이면 기본값
    /// </summary>
    public static void SetAccent(uint? argb)
    {
        _impl?.SetAccent(argb);
    }

    /// <summary>
    /// 라이트/다크 모양을 적용한다
    /// </summary>
    public static void ApplyAppearance(bool dark)
    {
        _impl?.ApplyAppearance(dark);
    }

    /// <summary>
    /// 시스템이 다크인지 — 구현이 없으면 라이트로 떨어진다
    /// </summary>
    public static bool IsSystemDark()
    {
        return _impl?.IsSystemDark() ?? false;
    }
}
