using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Calendar;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 캘린더 이벤트 실행기(CreateCalendarEvent/ParseAndRegister/FinalizeCalendar)가
/// 쓰는 대상 캘린더 해석 결정표. 호출부는 이 결과로 캘린더 ID, 이름을 사용한다.
/// - ResolveCreateTargetAsync: 캘린더 목록에서 순위(raw 대상 → 레거시 설정 목록 → 레거시 설정 단일 → 트리거 계정 기본 → 트리거 계정 첫 번째)로 선택.
/// - ResolveAllowedIdsAsync: FilterTriggerEvent 허용 집합(설정 없으면 트리거 계정 캘린더 전체).
/// 계정 열거 IO는 Fetcher 인자로 주입받는다.
/// </summary>
public static class CalendarTargetTool
{
    /// <summary>계정 목록의 캘린더를 가져오는 비동기 Fetcher 시그니처.</summary>
    public delegate Task<List<SidebarCalendarItem>> CalendarListFetcher(IReadOnlyList<string> accountEmails, CancellationToken ct);

    /// <summary>
    /// Fetcher 호출 후 대상 캘린더를 순위대로 선택.
    /// 선택 순위: raw 대상 매칭 → 레거시 설정 목록(첫 번째) → 레거시 단일 설정 → account 일치 기본 캘린더 → account 일치 첫 번째.
    /// 해당하는 캘린더가 없으면 null.
    /// </summary>
    public static async Task<SidebarCalendarItem?> ResolveCreateTargetAsync(
        string? targetCalendarRaw,
        IReadOnlyList<string>? legacySelected,
        string? legacyCalendarId,
        string accountEmail,
        CalendarListFetcher fetchCalendars,
        IReadOnlyList<string>? allAccountEmails = null,
        CancellationToken ct = default)
    {
        if (fetchCalendars is null)
            throw new ArgumentNullException(nameof(fetchCalendars));

        // Blank entries are dropped. If nothing is left, only the trigger account is fetched.
        var accounts = allAccountEmails?.Where(a => !string.IsNullOrEmpty(a)).ToList() ?? new List<string>();
        if (accounts.Count == 0) accounts = new List<string> { accountEmail };

        // A null list from the fetcher is treated as empty, so every lookup below falls through to
        // a null result.
        var calendars = await fetchCalendars(accounts, ct).ConfigureAwait(false) ?? new List<SidebarCalendarItem>();

        if (!string.IsNullOrEmpty(targetCalendarRaw))
        {
            // Raw values may carry more than an ID, so each is reduced with ExtractCalendarId
            // before the ordinal ID comparison.
            var targetId = SidebarCalendarItem.ExtractCalendarId(targetCalendarRaw);
            var match = calendars.FirstOrDefault(c => c.CalendarId == targetId);
            // A target that no longer exists in the fetched list does not fail; resolution moves
            // on to the legacy settings.
            if (match is not null) return match;
        }

        if (legacySelected is { Count: > 0 })
        {
            // Only the first legacy selection is tried, even when the list holds several IDs.
            var firstId = SidebarCalendarItem.ExtractCalendarId(legacySelected[0]);
            var match = calendars.FirstOrDefault(c => c.CalendarId == firstId);
            if (match is not null) return match;
        }

        if (!string.IsNullOrEmpty(legacyCalendarId))
        {
            var calId = SidebarCalendarItem.ExtractCalendarId(legacyCalendarId);
            var match = calendars.FirstOrDefault(c => c.CalendarId == calId);
            if (match is not null) return match;
        }

        // The account fallback ignores calendars of other fetched accounts. It prefers the primary
        // calendar, then the first calendar in fetch order.
        return calendars.FirstOrDefault(c => c.IsPrimary && c.AccountEmail == accountEmail)
               ?? calendars.FirstOrDefault(c => c.AccountEmail == accountEmail);
    }

    /// <summary>
    /// FilterTriggerEvent 허용 집합 계산. 설정이 있으면 그 집합을 반환(계정 열거 불필요).
    /// 없으면 Fetcher 호출 후 대상 계정의 캘린더 ID 집합을 반환; 해당하는 캘린더가 없으면 빈 집합.
    /// </summary>
    public static async Task<HashSet<string>?> ResolveAllowedIdsAsync(
        IReadOnlyList<string>? calendarIds,
        string accountEmail,
        CalendarListFetcher fetchCalendars,
        CancellationToken ct = default)
    {
        // Configured IDs are returned without checking that they exist, and no fetch happens.
        if (calendarIds is { Count: > 0 })
            return new HashSet<string>(calendarIds.Select(SidebarCalendarItem.ExtractCalendarId), StringComparer.Ordinal);

        if (fetchCalendars is null)
            throw new ArgumentNullException(nameof(fetchCalendars));

        var list = await fetchCalendars(new[] { accountEmail }, ct).ConfigureAwait(false) ?? new List<SidebarCalendarItem>();
        // Results are filtered to the exact account again, since the fetcher may return calendars
        // of other accounts. No match gives an empty set, not null.
        return new HashSet<string>(
            list.Where(c => c.AccountEmail == accountEmail).Select(c => c.CalendarId),
            StringComparer.Ordinal);
    }
}
