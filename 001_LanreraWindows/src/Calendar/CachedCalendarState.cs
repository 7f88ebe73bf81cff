namespace Lanrera.Windows.Calendar;

/// <summary>
/// 사이드바 상태 파일에서 읽은 캘린더 목록 캐시와 캘린더·계정 표시 여부.
/// </summary>
public sealed record CachedCalendarState(
    IReadOnlyList<SidebarCalendarItem> Calendars,
    IReadOnlyDictionary<string, bool> Visibility,
    IReadOnlyDictionary<string, bool> AccountVisibility);
