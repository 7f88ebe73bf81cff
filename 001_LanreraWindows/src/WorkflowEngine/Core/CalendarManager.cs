using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// CalendarEvent NodeTool 매니저 — 일정조회·이벤트추출·종합분석 도구의 원본(SSoT).
/// </summary>
public sealed class CalendarManager : INodeToolManager,
    INodeToolOutputKeys<CalendarManager>
{
    /// <summary>
    /// 도구 반환 스트림 backpressure — 무한 대기 금지 원칙에 맞춰 유한 용량.
    /// </summary>
    public BackpressurePolicy StreamBackpressure => BackpressurePolicy.Bounded(8192);

    private readonly IWorkflowAiClient _ai;
    private readonly IWorkflowCalendarBridge? _calendar;
    private readonly CalendarTargetTool.CalendarListFetcher? _listCalendars;
    private readonly object _lock = new();
    private readonly List<CalendarManagerToolHandle> _liveHandles = new();

    /// <param name="listCalendars">캘린더 목록 조회 delegate. null 이면
    /// <see cref="AllowedCalendarIdsAsync"/> 는 토글 선택 ID 를 그대로 쓰고,
    /// <see cref="ResolveCreateTargetAsync"/> 는 null 을 돌려준다.</param>
    public CalendarManager(IWorkflowAiClient ai, IWorkflowCalendarBridge? calendar = null,
        CalendarTargetTool.CalendarListFetcher? listCalendars = null)
    {
        _ai = ai;
        _calendar = calendar;
        _listCalendars = listCalendars;
    }

    // ── 이벤트 추출 (CalendarEventExtractTool 위임) ──────────────

    public Task<CalendarExtractOutcome> ExtractEventDetailsAsync(
        string resolvedPrompt,
        EmailEntitySnapshot email,
        CancellationToken ct = default,
        string? candidatesJson = null,
        DateTime? referenceDate = null,
        bool allowNoDate = false)
        => CalendarEventExtractTool.ExtractAsync(_ai, resolvedPrompt, email, ct,
            candidatesJson, referenceDate, allowNoDate);

    public static string? SanitizeTitle(string? title)
        => CalendarEventExtractTool.SanitizeTitle(title);

    // ── 조회 범위 결정 ──────────────────────────────────────────

    /// <summary>
    /// AI 호출 + JSON 파싱 + 기본값 폴백 + 365일 cap.
    /// </summary>
    /// <remarks>
    /// 빈 prompt 는 호출 없이 <c>EmptyPrompt</c>(오늘~+7일)를 돌려준다. JSON 파싱 실패나
    /// 값 누락·역전 범위는 <c>ParseFailed</c>(오늘~+7일)로 <see cref="CalendarSearchRangeOutcome"/>
    /// 에 담아 반환한다. AI 호출 실패는 로그로 남긴다.
    /// </remarks>
    public async Task<CalendarSearchRangeOutcome> DetermineSearchRangeAsync(
        string? userPrompt,
        EmailEntitySnapshot? email,
        DateTime? referenceDate = null,
        CancellationToken ct = default)
    {
        // All defaults and the prompt's "Today" derive from this one value, so a fixed
        // referenceDate makes the whole range reproducible in tests.
        DateTime now = referenceDate ?? DateTime.Now;
        DateTime defaultEnd = now.AddDays(7);

        // Only null or empty skips the AI call; a whitespace-only prompt still goes to the model
        // and usually ends as ParseFailed.
        if (string.IsNullOrEmpty(userPrompt))
        {
            return new CalendarSearchRangeOutcome(
                CalendarSearchRangeKind.EmptyPrompt, now, defaultEnd, null, null);
        }

        // Invariant culture keeps the date in yyyy-MM-dd whatever the user's locale, matching the
        // format parsed back below.
        string todayStr = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string rangeQuery =
            "Extract the date range to search from the user's availability request.\n" +
            $"Today: {todayStr}\n\n" +
            $"User request: {userPrompt}\n\n" +
            "Respond with the following JSON only. No other text.\n" +
            "{ \"startDate\": \"YYYY-MM-DD\", \"endDate\": \"YYYY-MM-DD\" }\n\n" +
            "Rules:\n" +
            "- If the range cannot be determined, use today through 7 days from today.\n" +
            "- Maximum range: 365 days.";

        LlmCallOutcome rangeOutcome = await _ai
            .RequestExtractionOutcomeAsync(rangeQuery, email, ct);
        // A failed call still falls through to parsing; its text is expected to be empty, so the
        // result becomes ParseFailed with the default range.
        if (rangeOutcome.FailureReason is not null)
        {
            // 일시 장애를 "범위 파싱 실패" 와 구분해서 남긴다.
            Log.Warning("[CalendarManager] 조회 범위 추출 실패({Reason}) — 기본 7일 범위로 폴백",
                rangeOutcome.FailureReason);
        }
        string response = rangeOutcome.Text;

        string? startStr = null;
        string? endStr = null;
        // ParseObject may return null on non-JSON text, so the using block must tolerate a null
        // document.
        using (JsonDocument? doc = LLMJSONTool.ParseObject(response))
        {
            if (doc is not null)
            {
                startStr = ReadString(doc.RootElement, "startDate");
                endStr = ReadString(doc.RootElement, "endDate");
            }
        }

        // JSON 파싱 실패 또는 값 누락 → ParseFailed.
        if (startStr is null || endStr is null
            || !DateTime.TryParseExact(startStr, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime parsedStart)
            || !DateTime.TryParseExact(endStr, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime parsedEnd)
            || parsedEnd <= parsedStart)
        {
            // Equal dates are rejected as well as reversed ones, so a single-day answer like
            // 2025-03-04 to 2025-03-04 falls back to today through +7 days.
            return new CalendarSearchRangeOutcome(
                CalendarSearchRangeKind.ParseFailed, now, defaultEnd, null, null);
        }

        // 최대 365일 범위 cap
        DateTime maxEnd = parsedStart.AddDays(365);
        // Example: start 2025-01-01 and end 2026-06-01 give maxEnd 2026-01-01, which is used; the
        // raw strings are still returned unchanged for display.
        DateTime capped = parsedEnd < maxEnd ? parsedEnd : maxEnd;

        return new CalendarSearchRangeOutcome(
            CalendarSearchRangeKind.Resolved, parsedStart, capped, startStr, endStr);
    }

    // ── 일정 필터링 ─────────────────────────────────────────────

    /// <summary>
    /// 캘린더별 체크된 ComboBox 항목으로부터 호출자가 모은 허용 ID(view 토글
    /// SSoT)로 bridge 결과를 필터링한다.
    ///
    /// 허용 ID 가 비면 조회를 호출하지 않는다. 계정별 조회 실패는 그 계정만 빈 목록으로
    /// degrade 하고, 첫 실패 사유를 보존한다.
    /// 조회 결과 0건이어도 빈 결과로 정상 처리한다.
    /// </summary>
    public async Task<CalendarFetchDiagnostics> FetchFilteredEventsAsync(
        IReadOnlyList<string> accountEmails,
        DateTime from,
        DateTime to,
        IReadOnlySet<string> allowedCalendarIds,
        CancellationToken ct = default)
    {
        // Checked before the bridge test so an empty selection always reports the real bridge
        // state rather than looking like a missing bridge.
        if (allowedCalendarIds.Count == 0)
        {
            // 체크 선택 없음 — 정보 0. BridgeAvailable 은 실제 브리지 연결 여부로 둔다.
            return new CalendarFetchDiagnostics(
                Array.Empty<CalendarBridgeEvent>(),
                _calendar is not null, null, 0, 0, null);
        }

        if (_calendar is null)
        {
            // 브리지가 연결되지 않은 CalendarManager(질의 노드 컴파일 skeleton·테스트)다.
            // 조회 0건을 호출 오류로 가장하지 말고 BridgeAvailable 로 「조회 미사용」만 표현한다.
            return new CalendarFetchDiagnostics(
                Array.Empty<CalendarBridgeEvent>(), false, null, 0, 0, null);
        }

        var all = new List<CalendarBridgeEvent>();
        string? failure = null;
        // Blank addresses are skipped and addresses differing only in case are fetched once, so
        // the same account is never queried twice.
        foreach (string account in accountEmails.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                all.AddRange(await _calendar.ListEventsInRangeAsync(account, from, to, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // 계정 하나의 Bridge 실패가 다른 계정까지 degrade 시키지 않도록 격리한다.
                Log.Warning(ex, "[CalendarManager] 일정 조회 실패 — 그 계정은 빈 목록으로 degrade (account={Account})", Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(account));
                // 첫 실패는 failureReason 으로 보존해 Executor 가 실제 사유를 보여 줄 수 있게 한다.
                failure ??= ex.GetType().Name;
            }
        }

        // 중복 방지 (Bridge 측에서도 dedupe 하지만 방어 코드로 한 번 더)
        all = all.GroupBy(e => e.Id, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(e => e.Start)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToList();

        // 시간을 점유하는 일정 중 체크된 캘린더에 속한 것만 AI 입력 후보로 남긴다.
        // CalendarId 가 비는 일정은 dropped 로 센다(진단).
        int dropped = 0;
        // Busy filtering runs first, so DroppedNoCalendar counts only time-blocking events with no
        // CalendarId; free or cancelled ones are never counted.
        var filtered = all
            .Where(e => CalendarBusyTool.BlocksTime(e.Status, e.Transparency)).Where(e =>
            {
                if (e.CalendarId is null)
                {
                    dropped++;
                    return false;
                }
                // Comparison uses the set's own comparer, so IDs must already be normalised the
                // same way as AllowedCalendarIdsAsync produces them.
                return allowedCalendarIds.Contains(e.CalendarId);
            }).ToList();

        // 필터 후 0건인데 원시 일정이 있을 때만 저장 캘린더 식별값을 진단용으로 남긴다.
        IReadOnlyList<string> storedCalendarIdSample = filtered.Count != 0 || all.Count == 0
            ? Array.Empty<string>()
            : all
            .Select(e => e.CalendarId)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();

        // BridgeAvailable is true even when every account failed; FailureReason then holds the
        // first exception type name.
        return new CalendarFetchDiagnostics(
            filtered, true, failure,
            AllCount: all.Count,
            DroppedNoCalendar: dropped,
            StoredCalendarIdSample: storedCalendarIdSample);
    }

    /// <summary>
    /// 대상 캘린더의 허용 ID 집합. 토글 ID 가 있거나 목록 조회 delegate 가 없으면
    /// 토글 ID 를 정규화 식별자로 바꿔 그대로 돌려주고, 그 밖에는
    /// <see cref="CalendarTargetTool"/> 로 해석한다. 조회 실패 시 빈 집합.
    /// </summary>
    public async Task<IReadOnlySet<string>> AllowedCalendarIdsAsync(
        IReadOnlyList<string> calendarIds,
        string? accountEmail,
        CancellationToken ct = default)
    {
        // A non-empty toggle list always wins over listing; with no list delegate an empty or null
        // input yields an empty set, which makes the fetch return nothing.
        if ((calendarIds is not null && calendarIds.Count > 0) || _listCalendars is null)
        {
            return new HashSet<string>(
                (calendarIds ?? new List<string>()).Select(SidebarCalendarItem.ExtractCalendarId),
                StringComparer.Ordinal);
        }
        try
        {
            return await CalendarTargetTool.ResolveAllowedIdsAsync(
                calendarIds, accountEmail, _listCalendars, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 조회 실패 → 허용 없음(캘린더 숨김). 조회 예외를 조기 실패로 승격하지 않는다.
            Log.Warning(ex, "[CalendarManager] 캘린더 목록을 읽지 못함 — 허용 캘린더 없음으로 (account={Account})",
                Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(accountEmail));
            // An empty set means no calendar is allowed, so a listing failure hides all events
            // rather than showing unchecked calendars.
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// add_event 의 대상 캘린더 결정 — <see cref="CalendarTargetTool"/> 에 위임한다.
    /// 목록 조회 delegate 가 없거나 해석에 실패하면 null(기본값 위임).
    /// </summary>
    public async Task<SidebarCalendarItem?> ResolveCreateTargetAsync(
        string? targetCalendarRaw,
        IReadOnlyList<string> legacySelected,
        string? legacyCalendarId,
        string? accountEmail,
        IReadOnlyList<string> allAccountEmails,
        CancellationToken ct = default)
    {
        // Null here means "use the default target", the same result as a resolution failure.
        if (_listCalendars is null)
        {
            return null;
        }
        try
        {
            return await CalendarTargetTool.ResolveCreateTargetAsync(
                targetCalendarRaw, legacySelected, legacyCalendarId,
                accountEmail, _listCalendars, allAccountEmails, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "[CalendarManager] 대상 캘린더 해석 실패 — 일반 표기로 (account={Account})",
                Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(accountEmail));
            return null;
        }
    }

    // ── 종합 분석 ───────────────────────────────────────────────

    /// <summary>
    /// AI 호출 결과는 .Trim() 처리된 문자열로 반환 (앞뒤 공백 제거).
    /// JSON 추출까지 하지는 않음 — JSON/plain text 판정은 Executor가 자체 처리.
    /// API 실패는 로그로 남기고, 결과 텍스트가 없으면 빈 문자열을 돌려준다.
    /// </summary>
    public async Task<string> AnalyzeAvailabilityAsync(
        string prompt,
        EmailEntitySnapshot? email,
        CancellationToken ct = default)
    {
        LlmCallOutcome outcome = await _ai
            .RequestExtractionOutcomeAsync(prompt, email, ct);
        if (outcome.FailureReason is not null)
        {
            Log.Warning("[CalendarManager] 가용 시간 분석 실패({Reason}) — 「분석 실패」 문구로",
                outcome.FailureReason);
        }
        // A null Text is tolerated so callers always get a string; an empty result signals the
        // failure to the Executor.
        return (outcome.Text ?? string.Empty).Trim();
    }

    /// <summary>
    /// duration is passed straight to TimeSlotTool; its unit and the handling of searchEnd &lt;=
    /// searchStart are decided there.
    /// </summary>
    public FreeSlot? FirstFreeSlot(
        IReadOnlyList<CalendarBridgeEvent> busyEvents,
        int duration,
        DateTime searchStart,
        DateTime searchEnd)
        => TimeSlotTool.FirstFreeSlot(
            CalendarBusyTool.BusyIntervals(busyEvents), duration, searchStart, searchEnd);

    /// <summary>
    /// At most maxSlots slots, 15 by default, are returned.
    /// </summary>
    public IReadOnlyList<FreeSlot> FreeSlots(
        IReadOnlyList<CalendarBridgeEvent> busyEvents,
        int duration,
        DateTime searchStart,
        DateTime searchEnd,
        int maxSlots = 15)
        => TimeSlotTool.FreeSlots(
            CalendarBusyTool.BusyIntervals(busyEvents), duration, searchStart, searchEnd, maxSlots);

    public string SummarizeBusyness(IReadOnlyList<CalendarBridgeEvent> events)
        => BusynessTool.Summarize(CalendarBusyTool.BusyIntervals(events));

    /// <summary>
    /// Non-string values such as numbers or null yield null, which the caller treats as a parse
    /// failure.
    /// </summary>
    private static string? ReadString(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out JsonElement el) || el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    private sealed class CalendarManagerToolHandle : IToolHandle
    {
        public string ToolName { get; }

        public CalendarManagerToolHandle(string toolName)
        {
            ToolName = toolName;
        }

        public void Release()
        {
        }
    }

    /// <summary>
    /// Handles are tracked only so CancelAsync can drop them; their Release does nothing.
    /// </summary>
    public ValueTask<IToolHandle> AcquireAsync(string toolName)
    {
        var handle = new CalendarManagerToolHandle(toolName);
        lock (_lock)
        {
            _liveHandles.Add(handle);
        }
        return ValueTask.FromResult<IToolHandle>(handle);
    }

    /// <summary>
    /// Clears tracking without calling Release on the handles, unlike ComposeMailManager.
    /// </summary>
    public ValueTask CancelAsync()
    {
        lock (_lock)
        {
            _liveHandles.Clear();
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync() => CancelAsync();

    /// <summary>Q5 (C3): CalendarManager 가 쓰는 출력 키 — 「일정조회」 마지막 단계 키도 포함.</summary>
    public static IReadOnlySet<string> PublicOutputKeys { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "availability_text",
        "availability_slots_count",
        "calendar_ai_extracted",
        "calendar_event_title",
        "calendar_event_start",
        "calendar_scheduled_start",
        "calendar_event_all_day",
        "busyness_summary",
        "calendar_no_free_slot",
        "calendar_event_created",
        "calendar_skip_reason",
    };
}
