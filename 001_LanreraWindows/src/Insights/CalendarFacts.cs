using Lanrera.Windows.Calendar;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Insights;

// 캘린더 캐시 한 행에서 추출한 인사이트용 사실 + 외부 캘린더 판정.
internal sealed record CalendarFacts(
    string CalendarKey,
    string Owner,
    bool IsCancelled,
    System.DateTime CreatedAt,
    System.DateTime? StartAt)
{
    /// <summary>
    /// Reduces one cached event row to report facts; fields missing from the restored item fall
    /// back to values on the row itself.
    /// </summary>
    public static CalendarFacts Of(CalendarEventEntity e)
    {
        var item = RemindStore.RestoreItem(e);
        var calendarKey = item.CalendarId;
        var owner = item.EmailId;                // 나와의 일정 판단용
        // An empty owner falls back to the row's account email, and to "" when that is null, so
        // Owner is never null.
        if (string.IsNullOrEmpty(owner))
            owner = e.AccountEmail ?? "";
        // This runs after the owner fallback, so an event with neither a calendar ID nor an owner
        // gets the key "".
        if (string.IsNullOrEmpty(calendarKey))   // 캘린더 ID가 없으면 소유자로 대신한다
            calendarKey = owner;
        return new(
            calendarKey,
            owner,
            string.Equals(item.Status, "cancelled", System.StringComparison.Ordinal),
            item.CreatedAt == default ? e.UpdatedAt : item.CreatedAt,
            e.StartAt);
    }

    // 사이드바 캘린더 목록 → { calendarKey → (표시명, 계정, 읽기전용) }.
    // 읽기전용 = accessRole이 reader 또는 freeBusyReader인 것만.
    public static System.Collections.Generic.IReadOnlyDictionary<string, (string Name, string Account, bool ReadOnly)>
        InfoMap(System.Collections.Generic.IEnumerable<SidebarCalendarItem> calendars)
    {
        // Ordinal keys match the exact comparison IsAuto relies on; a calendar listed twice keeps
        // its last entry.
        var map = new System.Collections.Generic.Dictionary<string, (string, string, bool)>(System.StringComparer.Ordinal);
        foreach (var c in calendars)
        {
            // Rows without an ID are skipped because they could never match a CalendarKey.
            if (string.IsNullOrEmpty(c.CalendarId)) continue;
            var role = c.AccessRole ?? "";
            map[c.CalendarId] = (
                string.IsNullOrEmpty(c.Name) ? c.CalendarId : c.Name,
                c.AccountEmail ?? "",
                role is "reader" or "freeBusyReader");
        }
        return map;
    }

    // 반자동(읽기전용) 캘린더 여부
    public bool IsAuto(System.Collections.Generic.IReadOnlyDictionary<string, (string Name, string Account, bool ReadOnly)> info)
        => info.TryGetValue(CalendarKey, out var meta) && meta.ReadOnly;

    // 기간 안에 시작하는가 — StartAt은 기간 경계와 그대로 비교한다.
    public bool StartIn(InsightPeriod period)
        => StartAt is { } s && s >= period.Start && s < period.End;

    // 기간 안에 생성되었는가 — CreatedAt은 LocalOf로 바꾼 뒤 비교한다.
    public bool CreatedIn(InsightPeriod period)
    {
        // StartAt is compared as stored, but CreatedAt goes through LocalOf first, so both sides
        // of this check are on the same clock.
        var l = InsightPeriod.LocalOf(CreatedAt);
        return l >= period.Start && l < period.End;
    }
}
