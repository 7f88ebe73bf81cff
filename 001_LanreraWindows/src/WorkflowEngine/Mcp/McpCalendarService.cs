using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Calendar;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed class McpCalendarService : IMcpCalendarService
{
    private readonly CalendarRepository _calendar;
    private readonly Func<IReadOnlyList<string>> _accountEmails;
    private readonly CalendarEventService? _events;

    public McpCalendarService(
        CalendarRepository calendar,
        Func<IReadOnlyList<string>> accountEmails,
        CalendarEventService? events = null)
    {
        _calendar = calendar;
        _accountEmails = accountEmails;
        _events = events;
    }

    public async Task<McpCalendarEventResult?> CreateEventAsync(McpCalendarEventRequest request, CancellationToken ct = default)
    {
        // A blank account returns null before the events service is checked.
        if (string.IsNullOrWhiteSpace(request.AccountEmail)) return null;
        // Without the events service creation is refused, since an event saved only locally would
        // look like a success.
        if (_events is null)
        {
            // 공용 로컬 전용 만들기로 내려가면 사라진 일정이 성공으로 남는다 — 테스트는 코어를 주입한다.
            Log.Warning("[McpCalendarService] 일정 만들기 거절 — 공용 코어 미주입(원격에 보낼 길이 없다)");
            return null;
        }

        // 계약(CalendarItemFields)은 절대/UTC — 저장소엔 로컬 달력 시각으로 들어간다(저장소의 맞춤법).
        // 변환 없이 넣으면 UTC로 저장되는데 Kind만 Unspecified라 화면이 그 값을 로컬로 읽는다.
        var start = ToStoredWallClock(request.Start, request.IsAllDay);
        var result = await _events.CreateEventAsync(
            request.Title, start, ToStoredEnd(start, request.End, request.IsAllDay), request.IsAllDay,
            request.Location, request.Notes, request.AccountEmail, null, null, true, true, "MCPCalendarTools", ct);
        // A null result from the events service is passed straight through as null.
        if (result is null) return null;
        var (created, synced) = result.Value;
        // 원격 ID가 없으면 로컬 ID로 대신한다.
        return new McpCalendarEventResult(
            created.ExternalEventId ?? created.Id,
            created.Provider ?? "unknown")
        { SyncedToRemote = synced };
    }

    /// <summary>계약 시각(절대/UTC) → 저장소 규칙(계정의 로컬 달력 시각, Kind=Unspecified). 종일은 자정 기준.</summary>
    internal static DateTime ToStoredWallClock(DateTime dt, bool isAllDay)
    {
        // Only Utc values are converted; Local and Unspecified input is taken as wall-clock time
        // already.
        var local = dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
        return DateTime.SpecifyKind(isAllDay ? local.Date : local, DateTimeKind.Unspecified);
    }

    /// <summary>끝이 시작보다 이르면 한 칸(종일은 다음 날)으로 늘린다 — 저장소가 검증하지 않는다.</summary>
    internal static DateTime ToStoredEnd(DateTime storedStart, DateTime requestedEnd, bool isAllDay)
    {
        var end = ToStoredWallClock(requestedEnd, isAllDay);
        // For example, an all-day request for one date with the end equal to the start is stored
        // as midnight to the next midnight, and a timed end not after the start becomes start plus
        // one hour.
        if (isAllDay) return end > storedStart.AddDays(1) ? end : storedStart.AddDays(1);
        return end > storedStart ? end : storedStart.AddHours(1);
    }

    public async Task<IReadOnlyList<McpCalendarBusySlot>> FetchEventsAsync(DateTime from, DateTime to, CancellationToken ct = default)
    {
        // 저장소는 로컬 달력 시각으로 보관한다 — 조회 범위도 같은 기준으로 바꿔서 비교한다.
        var fromWall = ToStoredWallClock(from, false);
        var toWall = ToStoredWallClock(to, false);
        var slots = new List<McpCalendarBusySlot>();
        foreach (var account in Accounts())
        {
            // Range bounds use the same wall-clock basis as stored items, so the comparison needs
            // no conversion.
            var loaded = await _calendar.GetItemsInRangeAsync(account, fromWall, toWall, ct);
            // 반복 일정의 전개는 앱과 같은 코어를 쓴다 — 시작일이 범위 밖인 반복 일정도 범위 안에 잡힌다.
            var masters = await _calendar.GetRecurringMastersAsync(account, toWall, ct);
            foreach (var evt in CalendarRecurrenceExpander.ExpandForRange(loaded, masters, fromWall, toWall))
            {
                // 끝이 없으면 종일은 하루, 그 밖은 한 시간으로 본다.
                var start = evt.Date;
                var end = evt.EndDate ?? (evt.IsAllDay ? start.AddDays(1) : start.AddHours(1));
                // This drops only events entirely outside the range; an event that overlaps either
                // edge is kept.
                if (end < fromWall || start > toWall) continue;
                // A blank status is reported as "confirmed".
                var status = string.IsNullOrWhiteSpace(evt.Status) ? "confirmed" : evt.Status!;
                slots.Add(new McpCalendarBusySlot(evt.Title ?? string.Empty, ToAbsoluteUtc(start), ToAbsoluteUtc(end),
                    string.IsNullOrWhiteSpace(evt.CalendarId) ? account : evt.CalendarId!, status)
                {
                    Id = evt.Id,
                    IsAllDay = evt.IsAllDay,
                    Transparency = evt.Transparency,
                    AccountEmail = account,
                    Note = evt.Note,
                    Location = evt.Location,
                    People = PeopleOf(evt)
                });
            }
        }
        // Slots from all accounts are merged and sorted by UTC start.
        return slots.OrderBy(s => s.Start).ToList();
    }

    /// <summary>주최자·작성자·참석자의 주소와 이름 중 비지 않은 것을 담는다.</summary>
    internal static IReadOnlyList<string> PeopleOf(RemindItem item)
    {
        var people = new List<string>();
        void add(string? v) { if (!string.IsNullOrEmpty(v)) people.Add(v); }
        add(item.Organizer?.Email); add(item.Organizer?.DisplayName);
        add(item.Creator?.Email); add(item.Creator?.DisplayName);
        foreach (var a in item.Attendees ?? new List<RemindAttendee>()) { add(a.Email); add(a.DisplayName); }
        return people;
    }

    /// <summary>로컬 달력 시각(Kind=Unspecified, 수집기·저장소 규칙) → 계약 출력용 절대 시각(UTC).</summary>
    internal static DateTime ToAbsoluteUtc(DateTime wallClock)
        => DateTime.SpecifyKind(wallClock, DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Blank entries are dropped and duplicates are removed ignoring case, so no account is queried
    /// twice; if the provider throws, no accounts are used and the result is empty.
    /// </summary>
    private IReadOnlyList<string> Accounts()
    {
        try
        {
            return _accountEmails()
                .Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

}
