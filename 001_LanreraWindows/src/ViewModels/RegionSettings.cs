using System.Globalization;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 지역 표시 설정의 도달점 — 주 첫날을 ViewModel 에 건넨다
/// 셸이 부팅 시 <see cref="Use"/> 로 구현을 주입한다
/// 구현이 없으면 현재 문화권의 값을 쓴다
/// </summary>
public static class RegionSettings
{
    private static IRegionSettings? _impl;

    /// <summary>
    /// 외부 배선이 설정 판독기를 주입한다
    /// </summary>
    public static void Use(IRegionSettings impl)
    {
        _impl = impl;
    }

    /// <summary>
    /// 설정의 주 첫날
    /// </summary>
    public static DayOfWeek FirstDayOfWeek => _impl?.FirstDayOfWeek
        ?? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
}
