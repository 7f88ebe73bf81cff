/*
 * Exposes four calendar agent tools over the shared IMcpServices, each reading arguments from the
 * parameter dictionary and returning an McpToolResult built from plain dictionaries. Event
 * creation parses start and end times, fixes a zero-length timed event, and picks the target mail
 * account before calling the calendar service. Availability lookup and meeting suggestion both
 * fetch every event in the range, narrow it with SelectCalendars, and keep only the events that
 * CalendarBusyTool.BlocksTime accepts. The static ParseIso, Iso and ToLocalWallClock on
 * CreateCalendarEventTool are reused by the other tools, so all of them parse arguments and format
 * output times the same way. The access tool checks the account's calendar state on the shared
 * FeaturePermissionGate and opens a request only when access is not yet granted.
 */
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>MCP — 캘린더 일정 조회/생성.</summary>
public sealed class CreateCalendarEventTool : McpToolBase
{
    private readonly IMcpServices _s;
    public CreateCalendarEventTool(IMcpServices s) => _s = s;
    public override string Name => "create_calendar_event";
    public override string Description => "Creates a new event in the calendar (Google Calendar / Outlook integration)";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["title"] = new(McpParamType.String, "Event title", true),
        ["startDate"] = new(McpParamType.String, "Start date/time (ISO8601)", true),
        ["duration"] = new(McpParamType.Int, "Duration in minutes (default 60)", false),
        ["endDate"] = new(McpParamType.String, "End date/time (ISO8601). Takes precedence over duration", false),
        ["location"] = new(McpParamType.String, "Location", false),
        ["notes"] = new(McpParamType.String, "Notes", false),
        ["account_email"] = new(McpParamType.String,
            "Connected account whose calendar gets the event. Required when several accounts are connected — when the event comes from an email, use that email's accountEmail", false),
        ["isAllDay"] = new(McpParamType.Bool, "Whether it is an all-day event (default false)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var title = CalendarEventExtractTool.SanitizeTitle(McpParams.String(p, "title") ?? throw McpToolException.MissingParameter("title"));
        // Argument validation runs before the service check, so a bad or missing title or
        // startDate throws even when the calendar service is unavailable. A startDate that
        // ParseIso cannot read comes back as null and is turned into an InvalidParameter error.
        var startDate = ParseIso(McpParams.String(p, "startDate"))
            ?? throw McpToolException.InvalidParameter("startDate: must be in ISO8601 format");
        // MailRead must be present as well, because ResolveAccountEmailAsync dereferences it with
        // the null-forgiving operator.
        if (_s.Calendar == null || _s.MailRead == null) return McpToolResult.Fail("Calendar service is unavailable");

        var endDateParam = ParseIso(McpParams.String(p, "endDate"));
        DateTime resolvedEnd;
        // A parsed endDate always wins over duration, as the schema says. When endDate is absent
        // or ParseIso returns null for it, the code falls back to duration instead of failing.
        if (endDateParam is { } ed) resolvedEnd = ed;
        else
        {
            // Example: startDate 15:00 with no duration gives an end of 16:00, and duration 30
            // gives 15:30. A zero or negative duration gives end <= start, which the check below
            // resets for timed events.
            var dur = McpParams.Int(p, "duration") ?? 60;
            resolvedEnd = startDate.AddMinutes(dur);
        }
        var isAllDay = McpParams.Bool(p, "isAllDay") ?? false;
        // M365 Graph는 timed 일정의 start=end를 400으로 거부(종일만 end>start). 모델이 duration을
        // 빠뜨린 시각 지정(15:00~15:00) 요청이 그대로 나가던 문제를 1시간 기본값으로 보정한다(Google/EAS는 관대함).
        if (!isAllDay && resolvedEnd <= startDate)
            resolvedEnd = startDate.AddHours(1);

        // 계정은 accountEmail로 고른다. 연결 계정이 하나면 명시 없이 그 계정,
        // 둘 이상이면 명시를 요구한다 — 이메일 흐름은 에이전트가 account_email=이메일의 accountEmail을 전달한다.
        var (accountEmail, accountEmails) = await ResolveAccountEmailAsync(McpParams.String(p, "account_email"));
        if (accountEmail == null && accountEmails.Count > 1)
        {
            Serilog.Log.Information("[MCPCalendarTools] 일정 만들기 거절 reason=account_missing accounts={Count}", accountEmails.Count);
            return McpToolResult.Fail(
                "account_email is required because several accounts are connected: "
                + string.Join(", ", accountEmails)
                + ". If the event comes from an email, pass that email's accountEmail; otherwise ask the user which account's calendar to use.");
        }
        // This is reached only when no usable connected account exists, because a single account
        // would already have been returned by ResolveAccountEmailAsync.
        if (accountEmail == null) return McpToolResult.Fail("No connected email account");

        // The times sent are the parsed startDate and the resolved end. location and notes are
        // passed through as given, including null.
        var evt = await _s.Calendar.CreateEventAsync(new McpCalendarEventRequest(
            title, startDate, resolvedEnd, isAllDay,
            McpParams.String(p, "location"), McpParams.String(p, "notes"), accountEmail));

        // A null result is treated as the calendar service finding no target calendar for the
        // account.
        if (evt == null)
            return McpToolResult.Fail($"Failed to create the calendar event: could not resolve a target calendar for {accountEmail}. Check the account email and its calendar authentication.");

        // start and end are echoed in UTC through Iso, so the agent sees the same instant whatever
        // Kind the parsed DateTime had.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["eventId"] = evt.EventId,
            ["title"] = title,
            ["start"] = Iso(startDate),
            ["end"] = Iso(resolvedEnd),
            ["account"] = accountEmail,
            ["provider"] = evt.Provider,
            ["syncedToRemote"] = evt.SyncedToRemote,
            // 원격에 못 올라간 일정은 로컬에만 있다 — 에이전트가 말을 제대로 전하도록 결과에 명시한다.
            ["note"] = evt.SyncedToRemote ? null : "Saved on this device only: sending it to the calendar failed or the device is offline, and it will be retried automatically. Tell the user it is not on their calendar yet.",
        });
    }

    /// <summary>account_email 결정: 명시(앞뒤 공백만 제거)가 있으면 그것을, 없으면 연결 계정 한 개면 그 계정이고
    /// 0개/둘 이상이면 null(전부는 목록으로). 중복 계정은 대소문자를 무시해 하나로 친다.</summary>
    private async Task<(string? AccountEmail, IReadOnlyList<string> AccountEmails)> ResolveAccountEmailAsync(string? specified)
    {
        // A specified value is only trimmed. It is not checked against the connected accounts, so
        // any non-blank string is used as is.
        var spec = specified?.Trim();
        if (!string.IsNullOrEmpty(spec)) return (spec, []);
        var accounts = (await _s.MailRead!.GetAccountEmailsAsync())
            .Where(e => !string.IsNullOrWhiteSpace(e)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(e => e, StringComparer.Ordinal).ToList();
        return (accounts.Count == 1 ? accounts[0] : null, accounts);
    }

    internal static DateTime? ParseIso(string? s) => Lanrera.Windows.Imap.DateNormalizeTool.ParseIsoArgument(s);
    /// <summary>
    /// ToUniversalTime treats a DateTime of Kind Unspecified as local time. The fixed format with a
    /// literal 'Z' and the invariant culture keep the output the same on every machine.
    /// </summary>
    internal static string Iso(DateTime dt) => dt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>UTC 시각을 기기 로컬 시각으로 바꾼다 — 슬롯 탐색(TimeSlotTool)은 로컬 시각 기준이다.
    /// UTC가 아닌 값은 그대로 둔다.</summary>
    internal static DateTime ToLocalWallClock(DateTime dt) => dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
}

/// <summary>
/// Answers an availability query by returning the busy events in a range, not the free gaps between
/// them.
/// </summary>
public sealed class GetCalendarAvailabilityTool : McpToolBase
{
    private readonly IMcpServices _s;
    public GetCalendarAvailabilityTool(IMcpServices s) => _s = s;
    public override string Name => "get_calendar_availability";
    public override string Description => "Looks up events over a given period to check available time (Google Calendar / Outlook integration)";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["dateFrom"] = new(McpParamType.String, "Query start date (ISO8601)", true),
        ["dateTo"] = new(McpParamType.String, "Query end date (ISO8601)", true),
        ["account_email"] = new(McpParamType.String, "Query a specific account only (all accounts if omitted)", false),
        ["calendar_ids"] = new(McpParamType.StringArray, "Query specific calendar IDs only (all calendars of account_email if omitted)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Both bounds are required and must parse. No order check is made between dateFrom and
        // dateTo.
        var from = CreateCalendarEventTool.ParseIso(McpParams.String(p, "dateFrom"))
            ?? throw McpToolException.InvalidParameter("dateFrom: must be in ISO8601 format");
        var to = CreateCalendarEventTool.ParseIso(McpParams.String(p, "dateTo"))
            ?? throw McpToolException.InvalidParameter("dateTo: must be in ISO8601 format");
        if (_s.Calendar == null) return McpToolResult.Fail("Calendar service is unavailable");

        // An account_email that is blank after trimming counts as absent in SelectCalendars,
        // through string.IsNullOrEmpty.
        var filterEmail = McpParams.String(p, "account_email")?.Trim();
        var requestedCalendarIds = McpParams.StringArray(p, "calendar_ids") ?? [];
        // Events for all accounts are fetched, and account and calendar filtering then happens in
        // memory.
        var events = await _s.Calendar.FetchEventsAsync(from, to);

        // totalEvents counts only events that block time after filtering, not every event fetched.
        var slots = SelectCalendars(events, requestedCalendarIds, filterEmail)
            .Where(e => CalendarBusyTool.BlocksTime(e.Status, e.Transparency))
            .Select(e =>
            {
                var d = new Dictionary<string, object?>
                {
                    ["title"] = e.Title,
                    ["start"] = CreateCalendarEventTool.Iso(e.Start),
                    ["end"] = CreateCalendarEventTool.Iso(e.End),
                };
                // isAllDay is added only when true, so timed events carry just title, start and
                // end.
                if (e.IsAllDay) d["isAllDay"] = true;
                return d;
            })
            .ToList();

        return McpToolResult.Ok(new Dictionary<string, object?> { ["busySlots"] = slots, ["totalEvents"] = slots.Count });
    }

    /// <summary>조회 이벤트에서 대상 캘린더만 고른다. 우선순위:
    /// 명시한 calendar_ids → account_email 단독(그 계정의 모든 캘린더) → 둘 다 없으면 전체 이벤트.</summary>
    internal static IReadOnlyList<McpCalendarBusySlot> SelectCalendars(
        IReadOnlyList<McpCalendarBusySlot> events, IReadOnlyList<string> requestedCalendarIds, string? accountEmail)
    {
        // Each non-blank requested entry is tried two ways: as a calendar id with its provider
        // prefix removed, compared case-sensitively, and as a trimmed account email, compared
        // ignoring case. An event is kept if either match holds. When calendar_ids is given,
        // account_email is ignored.
        if (requestedCalendarIds.Count > 0)
        {
            // 명시한 id는 제공자 접두어를 벗긴 캘린더 id(대소문자 구분)로, 또는 계정 이메일(대소문자 무시)로 매칭한다.
            var wanted = new HashSet<string>(
                requestedCalendarIds.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => Lanrera.Windows.Calendar.SidebarCalendarItem.ExtractCalendarId(r.Trim())),
                StringComparer.Ordinal);
            var accounts = new HashSet<string>(
                requestedCalendarIds.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
                StringComparer.OrdinalIgnoreCase);
            return events.Where(e => (e.CalendarId != null && wanted.Contains(e.CalendarId)) || (e.AccountEmail != null && accounts.Contains(e.AccountEmail))).ToList();
        }
        // For events with a null AccountEmail, the CalendarId is compared against the requested
        // account instead.
        if (!string.IsNullOrEmpty(accountEmail))
        {
            // 캘린더 미명시: account_email과 일치하는 이벤트(AccountEmail이 없으면 CalendarId로 비교, 대소문자 무시).
            return events.Where(e => string.Equals(e.AccountEmail ?? e.CalendarId, accountEmail, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // With neither filter, the fetched list is returned unchanged.
        return events;
    }
}

/// <summary>
/// Proposes free slots of the requested length by running TimeSlotTool.FreeSlots over the busy
/// events in the range.
/// </summary>
public sealed class SuggestMeetingTimesTool : McpToolBase
{
    private readonly IMcpServices _s;
    public SuggestMeetingTimesTool(IMcpServices s) => _s = s;
    public override string Name => "suggest_meeting_times";
    public override string Description => "Suggests available time slots for a meeting (Google Calendar / Outlook integration)";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["duration"] = new(McpParamType.Int, "Meeting duration in minutes", true),
        ["dateFrom"] = new(McpParamType.String, "Search start date (ISO8601)", true),
        ["dateTo"] = new(McpParamType.String, "Search end date (ISO8601)", true),
        ["account_email"] = new(McpParamType.String, "Consider a specific account only (all accounts if omitted)", false),
        ["calendar_ids"] = new(McpParamType.StringArray, "Consider specific calendar IDs only (all calendars of account_email if omitted)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // duration is required here, with no default as in event creation.
        var duration = McpParams.Int(p, "duration") ?? throw McpToolException.MissingParameter("duration");
        var from = CreateCalendarEventTool.ParseIso(McpParams.String(p, "dateFrom"))
            ?? throw McpToolException.InvalidParameter("dateFrom: must be in ISO8601 format");
        var to = CreateCalendarEventTool.ParseIso(McpParams.String(p, "dateTo"))
            ?? throw McpToolException.InvalidParameter("dateTo: must be in ISO8601 format");
        if (_s.Calendar == null) return McpToolResult.Fail("Calendar service is unavailable");

        var filterEmail = McpParams.String(p, "account_email")?.Trim();
        var requestedCalendarIds = McpParams.StringArray(p, "calendar_ids") ?? [];
        var events = await _s.Calendar.FetchEventsAsync(from, to);

        // The same calendar and account selection as the availability tool, so both tools see the
        // same events for the same arguments.
        var filtered = GetCalendarAvailabilityTool.SelectCalendars(events, requestedCalendarIds, filterEmail);

        // Busy events are sorted by start and converted to local time, to match the local-time
        // query bounds given to FreeSlots. ToLocalTime treats Kind Unspecified as UTC, unlike
        // ToLocalWallClock, which leaves non-UTC values as they are.
        var busy = filtered
            .Where(e => CalendarBusyTool.BlocksTime(e.Status, e.Transparency))
            .OrderBy(e => e.Start)
            .Select(e => new BusyInterval(e.Start.ToLocalTime(), e.End.ToLocalTime(), e.IsAllDay, null, e.Title, Array.Empty<string>()))
            .ToList();

        // 쿼리 경계를 로컬 시각으로 변환(ToLocalWallClock) — 바쁜 구간과 같은 로컬 기준으로 슬롯을 찾는다.
        var slots = TimeSlotTool.FreeSlots(busy, duration, CreateCalendarEventTool.ToLocalWallClock(from), CreateCalendarEventTool.ToLocalWallClock(to), 5)
            .Select(s => new Dictionary<string, object?> { ["start"] = CreateCalendarEventTool.Iso(s.Start), ["end"] = CreateCalendarEventTool.Iso(s.End) })
            .ToList();

        // The found slots come back in UTC through Iso, alongside the requested duration.
        return McpToolResult.Ok(new Dictionary<string, object?> { ["suggestions"] = slots, ["duration"] = duration });
    }
}

// ── 캘린더 권한 요청 (에이전트 도구) ──────────────────────────────
//
// 일정을 만들기 전에 부르는 도구: 이미 허용돼 있으면 바로 끝내고, 아직 허용 전이면 권한 요청 창을 연다.

/// <summary>계정의 캘린더 권한 상태를 보고 부족하면 권한 요청 창을 연다.</summary>
public sealed class RequestCalendarAccessTool : McpToolBase
{
    private readonly IMcpServices _s;
    public RequestCalendarAccessTool(IMcpServices s) => _s = s;
    public override string Name => "request_calendar_access";
    public override string Description => "Ask the user to grant calendar access for a connected Google/Outlook account (shows the app's permission prompt)";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.ReadOnly;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["account_email"] = new(McpParamType.String, "Connected mail account to grant calendar access for (defaults to the first connected account)", false),
    };

    /// <summary>
    /// Opens a permission request only when the chosen account's calendar access is not yet Granted
    /// on the shared FeaturePermissionGate.
    /// </summary>
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var gate = Windows.Manager.Auth.FeaturePermissionGate.Shared;
        var account = McpParams.String(p, "account_email")?.Trim();
        // With an explicit account, the mail service is not consulted and the account is not
        // checked against the connected ones.
        if (string.IsNullOrEmpty(account))
        {
            // 계정 미지정: 아직 캘린더 권한이 없는 첫 계정을, 모두 허용돼 있으면 첫 계정을 고른다.
            if (_s.MailRead == null) return McpToolResult.Fail("Mail accounts are unavailable");
            var accounts = (await _s.MailRead.GetAccountEmailsAsync())
                .Where(a => !string.IsNullOrWhiteSpace(a)).OrderBy(a => a, StringComparer.Ordinal).ToList();
            if (accounts.Count == 0) return McpToolResult.Fail("No connected email account");
            // Example: for sorted accounts ["a@x", "b@x"], where a@x is granted and b@x is not,
            // b@x is chosen. When both are granted, a@x is chosen and the result reports
            // already_granted.
            account = accounts.FirstOrDefault(a => gate.StateOf(a, Windows.Manager.Auth.AccountFeature.Calendar)
                                                     != Windows.Manager.Auth.FeaturePermissionState.Granted) ?? accounts[0];
        }

        // 이미 허용된 계정이면 창을 열지 않는다. 사용자가 거절하면 콜백으로 알려 받아 declined로 돌려준다.
        string status;
        if (gate.StateOf(account, Windows.Manager.Auth.AccountFeature.Calendar) == Windows.Manager.Auth.FeaturePermissionState.Granted)
            status = "already_granted";
        else
        {
            var declined = false;
            // declined is read only after RequestAsync completes, so the result says declined only
            // if the callback ran before that.
            await gate.RequestAsync(account, Windows.Manager.Auth.AccountFeature.Calendar, "agent_chat",
                null, () => declined = true);
            status = declined ? "declined" : "prompted";
        }
        Serilog.Log.Information("[CalendarAccess] 권한 받기 도구 status={Status} account={Account}",
            status, ViewModels.LogPrivacy.MaskEmails(account));
        // Any status other than already_granted or prompted, which here means declined, gets the
        // last message. Every message tells the agent not to call the tool again in this request.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["status"] = status,
            ["account"] = account,
            ["next"] = status switch
            {
                "already_granted" => "Calendar access is already granted for this account. Build the calendar step with calendarCreateTargetCalendar=\"primary\" (or a listed calendar). Do not call this tool again.",
                "prompted" => "The calendar consent page was opened in the browser. Tell the user to finish it there; meanwhile keep building with calendarCreateTargetCalendar=\"primary\". Do not call this tool again in this request.",
                _ => "The user chose not to grant calendar access now (or it cannot be requested for this account). Do not ask again in this request; offer to build without the calendar step.",
            },
        });
    }
}
