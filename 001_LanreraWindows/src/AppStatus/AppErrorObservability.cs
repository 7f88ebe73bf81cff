/*
 * Collects app error and log events into one pipeline. Record drops repeats of the same code,
 * stage, screen and correlation id inside a dedup window and gives the event a correlation id. It
 * then files the event into a recent-error list or a short ring of preceding events, fills
 * envelope fields through Prepare, and either forwards it on a background task or parks it in a
 * bounded offline buffer. Forward writes one Serilog line through OsLogBridge and hands notable or
 * analytics-tagged events to AppErrorSender. Telemetry flattens an event into scope tags, extras
 * and a JSONL row. The single Gate lock guards every mutable collection and the network flag, and
 * forwarding always happens after that lock is released.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Serilog;
using Lanrera.Windows.ViewModels;
namespace Lanrera.Windows.AppStatus;

/// <summary>
/// 장애 관측/알림 파이프라인.
/// 중복 제거 → 정규화 → OsLog 브리지 → 오프라인 버퍼 → 전송.
/// </summary>
public static class AppErrorObservability
{
    /// <summary>
    /// Single lock guarding every list, dictionary, flag and drop counter below; the event sequence
    /// counter uses Interlocked instead, and methods ending in Locked assume the caller already
    /// holds this lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Events prepared while the network is marked down wait here in arrival order;
    /// TrimOfflineBufferLocked keeps the count at OfflineBufferMax by dropping from the front.
    /// </summary>
    private static readonly List<ErrorEvent> OfflineBuffer = new();
    private const int OfflineBufferMax = 512;
    // 누적 드롭 카운터 + 로그 스팸 방지. 오래된 항목부터 폐기하고 폐기 건수만 남긴다.
    // 연결이 장시간 끊긴 상태에선 최신 512건만 보존되고 더 오래된 항목은 영구히 드롭된다.
    private static long _offlineDropSinceLastLog;
    /// <summary>
    /// PurgeBuffers does not reset the total, whereas the since-last-log counter is zeroed each
    /// time a warning is written.
    /// </summary>
    private static long _offlineDropTotal;
    private static readonly TimeSpan OfflineDropLogInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Starts at DateTime.MinValue, so the first overflow logs immediately.
    /// </summary>
    private static DateTime _lastOfflineDropLogAt;
    /// <summary>
    /// Starts as reachable, so events recorded before any SetNetworkReachable call are forwarded
    /// straight away.
    /// </summary>
    private static bool _isNetworkUp = true;
    /// <summary>
    /// Maps a dedup key to the time Record last accepted it; a suppressed repeat does not refresh
    /// the time, so the window counts from the accepted event, not the latest attempt.
    /// </summary>
    private static readonly Dictionary<string, DateTime> RecentByCodeStage = new();
    /// <summary>
    /// Compact rows of recent non-error events, oldest first, capped at PrevEventsLimit and aged
    /// out after PrevEventsMaxAge; Record replaces it with a filtered copy, which is why it is not
    /// readonly.
    /// </summary>
    private static List<Dictionary<string, object>> _prevEventsRing = new();
    private const int RecentByCodeStageMax = 512;
    private const int PrevEventsLimit = 10;
    /// <summary>
    /// Error, Fatal or Failed events kept for product snapshots, oldest first, at most
    /// RecentErrorsLimit entries and none older than RecentErrorsMaxAge.
    /// </summary>
    private static readonly List<RecentErrorEntry> _recentErrors = new();
    private static readonly TimeSpan RecentErrorsMaxAge = TimeSpan.FromHours(2);
    private const int RecentErrorsLimit = 50;
    private static readonly TimeSpan PrevEventsMaxAge = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ObsDedupWindow = ErrorPolicy.Dedup.Observability;
    /// <summary>
    /// Generated once per process, so every event of one run shares the same appSessionId.
    /// </summary>
    private static readonly string AppSessionId = Guid.NewGuid().ToString("N");
    private static long _eventSeqCounter;
    /// <summary>
    /// Interlocked increment lets Telemetry number rows without holding Gate; the first value
    /// returned is 1.
    /// </summary>
    private static long NextEventSeq() => System.Threading.Interlocked.Increment(ref _eventSeqCounter);
    /// <summary>
    /// Recovery actions queued under Gate and run in insertion order by FlushRecovery.
    /// </summary>
    private static readonly List<(string Description, Action Task)> RecoveryQueue = new();

    // reason 값 sanitize
    private static readonly Regex ReasonTokenRx = new("^[A-Za-z0-9_.:\\-]{1,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Action tag values for which Telemetry copies the search fields into the JSONL row.
    /// </summary>
    private static readonly HashSet<string> SearchActions = new() { "search_submit", "search_visible", "search_list_changed" };
    /// <summary>
    /// Tag keys the generic copy loop in Telemetry skips; they reach the row only through the
    /// explicit branches that decide when each belongs.
    /// </summary>
    private static readonly HashSet<string> ConditionalKeys = new()
    {
        "file",
        "line",
        "parentGroup",
        "severity",
        "guide_en",
        "guide_ko",
        "account_count",
        "account_providers",
        "action",
        "resource",
        "search_surface",
        "search_scope",
        "resultCount",
        "searchSessionId",
        "fromSearch",
        "timeToOpenMs",
        "sendOrigin",
    };
    /// <summary>
    /// Keys that CoerceIntValues turns from numeric strings into ints.
    /// </summary>
    private static readonly HashSet<string> IntCoerceKeys = new() { "resultCount" };

    /// <summary>
    /// Reads the flag under Gate, so callers see the value last stored by SetNetworkReachable.
    /// </summary>
    public static bool IsNetworkReachable { get { lock (Gate) return _isNetworkUp; } }
    public static string TelemetryAppSessionId => AppSessionId;
    public static string TelemetryInstallId => StableInstallId.UserId();

    /// <summary>
    /// Serilog message templates; OsLogBridge fills the named holes positionally, so its args array
    /// must follow the placeholder order exactly.
    /// </summary>
    private const string BridgeTemplate = "{Icon} [{Module}] {Guide}{Ctx} [{Code}]{Why}";
    private const string BridgeFolderTemplate = "{Icon} [{Module}] {Guide}{Ctx} · folder={Folder} [{Code}]{Why}";

    public static void Bootstrap() { }

    public static void SetNetworkReachable(bool up)
    {
        List<ErrorEvent> batch;
        lock (Gate)
        {
            _isNetworkUp = up;
            // Going up drains the whole offline buffer under the lock; going down leaves the
            // buffer untouched and yields an empty batch.
            batch = up ? FlushBufferIfNeeded() : new();
        }
        // Buffered events are forwarded in buffer order on one background task outside the lock;
        // they were prepared while offline, so their networkStatus stays "offline".
        if (batch.Count > 0)
            _ = Task.Run(() => { foreach (var b in batch) Forward(b); });
    }

    public static void Record(ErrorEvent ev)
    {
        ErrorEvent? fwd = null;
        lock (Gate)
        {
            // Dedup key of wire code, raw stage, screen or "-", and correlation id or empty. It is
            // built before a correlation id is generated, so events without one share a key and
            // suppress each other.
            var ck = $"{ErrorCodes.Wire(ev.Code)}|{AppErrorTags.StageRaw(ev.Stage)}|{ev.Context.Screen ?? "-"}|{ev.Context.CorrelationId ?? ""}";
            // A repeat inside ObsDedupWindow is dropped entirely: not logged, buffered, remembered
            // or sent.
            if (RecentByCodeStage.TryGetValue(ck, out var prevAt) && DateTime.UtcNow - prevAt < ObsDedupWindow)
                return;
            RecentByCodeStage[ck] = DateTime.UtcNow;
            // Pruning runs only past RecentByCodeStageMax and removes only keys older than the
            // window, so while every key is fresh the dictionary can stay above the cap.
            if (RecentByCodeStage.Count > RecentByCodeStageMax)
            {
                var dcutoff = DateTime.UtcNow - ObsDedupWindow;
                foreach (var k in RecentByCodeStage.Where(kv => kv.Value < dcutoff).Select(kv => kv.Key).ToList())
                    RecentByCodeStage.Remove(k);
            }

            var normalized = ev;
            // Assigns a fresh correlation id through Clone and a new ErrorEvent rather than
            // writing into ev.Context, so Prepare's own fallback later finds it already set.
            if (normalized.Context.CorrelationId == null)
            {
                var ctx = normalized.Context.Clone();
                ctx.CorrelationId = Guid.NewGuid().ToString();
                normalized = new ErrorEvent(normalized.Code, normalized.Stage, normalized.Level, ctx, normalized.Tags, normalized.Error);
            }

            // Errors, fatals and anything Failed go to the recent-error list; every other event
            // becomes a compact prev-event row used as context for later errors.
            if (normalized.Level == ErrorLevel.Error || normalized.Level == ErrorLevel.Fatal || normalized.Stage == ErrorStage.Failed)
                RememberErrorLocked(normalized);
            else
            {
                // Telemetry runs here only to get the row's code, stage, screen, module and ts;
                // each such call still consumes an eventSeq number.
                var prev = Telemetry(normalized).JsonlRow;
                // Remove the oldest row first, so at most PrevEventsLimit rows remain after
                // adding.
                if (_prevEventsRing.Count >= PrevEventsLimit) _prevEventsRing.RemoveAt(0);
                _prevEventsRing.Add(CompactPrev(prev));
                var pcutoff = DateTime.UtcNow - PrevEventsMaxAge;
                // Drops rows older than 30 seconds; a row whose ts is missing, not a string or
                // unparseable is kept.
                _prevEventsRing = _prevEventsRing.Where(r => !r.TryGetValue("ts", out var rtsObj) || !(rtsObj is string rts) || !DateTime.TryParse(rts, null, System.Globalization.DateTimeStyles.RoundtripKind, out var rt) || rt >= pcutoff).ToList();
            }

            // Prepare runs under the lock, so networkStatus reflects the flag at record time.
            var prepared = Prepare(normalized);
            if (_isNetworkUp) fwd = prepared;
            else
            {
                // Offline events are buffered and trimmed to the cap; nothing is forwarded until
                // SetNetworkReachable(true).
                OfflineBuffer.Add(prepared);
                TrimOfflineBufferLocked();
            }
        }
        // Forwarding runs on the thread pool after Gate is released; each event gets its own task,
        // so forward order across events is not guaranteed.
        if (fwd != null) _ = Task.Run(() => Forward(fwd));
    }

    public static void Log(string message, ErrorLevel level = ErrorLevel.Info, Dictionary<string, string>? tags = null)
    {
        tags ??= new();
        // Module and correlationId come from the tags, and the same tag dictionary becomes the
        // event's tags.
        var ctx = new ErrorContext { Module = tags.GetValueOrDefault("module"), Function = "log", CorrelationId = tags.GetValueOrDefault("correlationId") };
        Record(new ErrorEvent(ErrorCode.AppLog, ErrorStage.Started, level, ctx, tags));
    }

    public static void LogAction(string action, Dictionary<string, string>? tags = null)
    {
        // Copies the tags so adding the action key leaves the caller's dictionary untouched; a
        // caller-supplied action tag is overwritten.
        var t = tags == null ? new Dictionary<string, string>() : new Dictionary<string, string>(tags);
        t["action"] = action;
        var ctx = new ErrorContext { Module = tags?.GetValueOrDefault("module"), Function = "logAction", CorrelationId = tags?.GetValueOrDefault("correlationId") };
        Record(new ErrorEvent(ErrorCode.AppLog, ErrorStage.Started, ErrorLevel.Info, ctx, t));
    }

    public static void EnqueueRecovery(string description, Action task)
    {
        lock (Gate) RecoveryQueue.Add((description, task));
    }

    public static void FlushRecovery()
    {
        List<(string, Action)> run;
        lock (Gate)
        {
            // Snapshot and clear under the lock, then run outside it, so a task may enqueue more
            // recovery work; that new work waits for the next flush.
            if (RecoveryQueue.Count == 0) return;
            run = RecoveryQueue.ToList();
            RecoveryQueue.Clear();
        }
        // Tasks run in queue order; an exception from one propagates to the caller, and the copied
        // tasks after it do not run because the queue was already cleared.
        foreach (var (_, t) in run) t();
    }

    internal static int PurgeBuffers()
    {
        lock (Gate)
        {
            // The returned count covers the offline buffer, recovery queue, prev-event ring and
            // recent errors; dedup keys are cleared but not counted.
            var n = OfflineBuffer.Count + RecoveryQueue.Count + _prevEventsRing.Count + _recentErrors.Count;
            OfflineBuffer.Clear(); RecoveryQueue.Clear(); _prevEventsRing.Clear(); _recentErrors.Clear(); RecentByCodeStage.Clear();
            return n;
        }
    }

    internal static int OfflineBufferCountForTests { get { lock (Gate) return OfflineBuffer.Count; } }
    private static List<ErrorEvent> FlushBufferIfNeeded()
    {
        // Called with Gate held; returns a copy and empties the buffer so the caller can forward
        // it after releasing the lock.
        if (OfflineBuffer.Count == 0) return new();
        var copy = OfflineBuffer.ToList();
        OfflineBuffer.Clear();
        return copy;
    }

    /// <summary>
    /// 오래된 항목부터 폐기(oldest-drop)하되 폐기 건수를 누적 카운팅하고 로그는
    /// 최대 60초당 1회로 쓴다. 호출부가 lock(Gate) 안에서 호출한다.
    /// </summary>
    private static void TrimOfflineBufferLocked()
    {
        if (OfflineBuffer.Count <= OfflineBufferMax) return;
        // Record adds one event at a time, so the excess is usually 1: a buffer of 513 loses index
        // 0 and returns to 512.
        var excess = OfflineBuffer.Count - OfflineBufferMax;
        OfflineBuffer.RemoveRange(0, excess);
        _offlineDropSinceLastLog += excess;
        _offlineDropTotal += excess;
        var now = DateTime.UtcNow;
        // 시계가 뒤로 가서 경과 시간이 음수이면 곧바로 기록하고 기준 시각을 다시 잡는다.
        var elapsed = now - _lastOfflineDropLogAt;
        // Logs at most once per OfflineDropLogInterval; drops in between only accumulate, and the
        // next log reports and zeroes that count.
        if (elapsed < TimeSpan.Zero || elapsed >= OfflineDropLogInterval)
        {
            Serilog.Log.Warning("[Observability] 오프라인 버퍼 상한({Max}) 초과 — oldest-drop {N}건 (누적 {Total}건) [#2276]",
                OfflineBufferMax, _offlineDropSinceLastLog, _offlineDropTotal);
            _lastOfflineDropLogAt = now;
            _offlineDropSinceLastLog = 0;
        }
    }

    #region 이벤트 봉투 (appVersion/osVersion/deviceModel)

    /// <summary>
    /// Entry assembly version, or "-" when there is no entry assembly or version.
    /// </summary>
    private static string DefaultAppVersion() => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "-";
    private static string DefaultOsVersion() => Environment.OSVersion.VersionString;
    private static string DefaultDeviceModel() => TelemetryRuntime.DeviceModel ?? "-";

    private static ErrorEvent Prepare(ErrorEvent ev)
    {
        var ctx = ev.Context.Clone();
        // Fills only missing envelope fields, so a value set by the caller always wins;
        // networkStatus records the reachability flag at preparation time.
        ctx.NetworkStatus ??= _isNetworkUp ? "online" : "offline";
        ctx.CorrelationId ??= Guid.NewGuid().ToString();
        ctx.AppVersion ??= DefaultAppVersion();
        ctx.OsVersion ??= DefaultOsVersion();
        ctx.DeviceModel ??= DefaultDeviceModel();
        // Screen is defaulted before the taxonomy check, so the "screen" requirement below always
        // finds it set.
        ctx.Screen ??= "-";

        // A taxonomy row may list required context fields as a comma-separated "required" tag,
        // such as "module, function"; each name is trimmed, a missing field gets "-" or a new
        // GUID, and unknown names are ignored.
        if (ErrorTaxonomy.Table.TryGetValue(ev.Code, out var row) && row.Tags.TryGetValue("required", out var reqs))
            foreach (var r in reqs.Split(',').Select(s => s.Trim()))
                switch (r)
                {
                    case "module": ctx.Module ??= "-"; break;
                    case "function": ctx.Function ??= "-"; break;
                    case "screen": ctx.Screen ??= "-"; break;
                    case "correlationId": ctx.CorrelationId ??= Guid.NewGuid().ToString(); break;
                }

        // Keeps only the last path segment, so a full source path is reduced to its file name
        // before logging or sending.
        if (!string.IsNullOrEmpty(ctx.File))
            ctx.File = System.IO.Path.GetFileName(ctx.File);

        // Tags and the exception object pass through unchanged; only the context is new.
        return new ErrorEvent(ev.Code, ev.Stage, ev.Level, ctx, ev.Tags, ev.Error);
    }

    #endregion

    private static void Forward(ErrorEvent ev)
    {
        OsLogBridge(ev);
        // Sends if the taxonomy row carries an analytics tag or the event is Warning, Error, Fatal
        // or Failed; other Info events are only logged.
        var shouldSend = ErrorTaxonomy.Table.TryGetValue(ev.Code, out var row) && row.Tags.ContainsKey("analytics");
        var notable = ev.Level is ErrorLevel.Warning or ErrorLevel.Error or ErrorLevel.Fatal || ev.Stage == ErrorStage.Failed;
        if (shouldSend || notable)
            AppErrorSender.Send(ev);
        // A Succeeded stage clears any pending prompt for that code, whether or not this event
        // itself was sent.
        if (ev.Stage == ErrorStage.Succeeded)
            AppErrorSender.CancelPendingPrompt(ev.Code);
    }

    #region OsLog 브리지

    /// <summary>
    /// 이벤트를 로그 한 줄로 남긴다. AppLog·런타임 초기화·페이지 열기와 대부분의 Info 는 Verbose,
    /// 나머지는 레벨에 맞는 로그로 쓴다.
    /// </summary>
    private static void OsLogBridge(ErrorEvent ev)
    {
        // Any level not listed, including Fatal, gets the crash icon.
        var icon = ev.Level switch
        {
            ErrorLevel.Info => "✅",
            ErrorLevel.Warning => "⚠️",
            ErrorLevel.Error => "❌",
            _ => "💥",
        };
        var module = ev.Context.Module ?? "App";
        // Succeeded events read as a recovery message; other stages use the Korean taxonomy guide,
        // falling back to the wire code.
        var guide = ev.Stage == ErrorStage.Succeeded
            ? (ev.Code == ErrorCode.SessionInvalid ? "세션 검증 성공" : $"{ErrorCodes.Wire(ev.Code)} 상태 복구됨")
            : (ErrorTaxonomy.GuideKo(ev.Code) ?? ErrorCodes.Wire(ev.Code));
        // Only the endpoint, op and status tags are shown, in that order, for example " · op=fetch
        // status=500".
        var extras = new[] { "endpoint", "op", "status" }.Where(k => ev.Tags.ContainsKey(k)).Select(k => $"{k}={ev.Tags[k]}").ToList();
        var ctx = extras.Count > 0 ? " · " + string.Join(" ", extras) : string.Empty;
        var why = string.Empty;
        // With a reason, the exception type follows it in parentheses; without one, the type alone
        // follows the arrow.
        if (ev.Tags.TryGetValue("reason", out var r))
        {
            why = " ↳ " + ReasonForLog(r);
            if (ev.Error != null) why += " (" + ev.Error.GetType().Name + ")";
        }
        else if (ev.Error != null)
            why = " ↳ " + ev.Error.GetType().Name;
        // An empty folder tag counts as absent and selects the shorter template.
        var hasFolder = ev.Tags.TryGetValue("folder", out var folder) && !string.IsNullOrEmpty(folder);
        var template = hasFolder ? BridgeFolderTemplate : BridgeTemplate;
        var args = hasFolder
            ? new object[] { icon, module, guide, ctx, folder!, ErrorCodes.Wire(ev.Code), why }
            : new object[] { icon, module, guide, ctx, ErrorCodes.Wire(ev.Code), why };
        // AppLog, runtime init and page-open events are Verbose whatever their level, so even an
        // Error-level AppLog stays Verbose.
        if (ev.Code == ErrorCode.AppLog || ev.Code == ErrorCode.AppRuntimeInit || ev.Code == ErrorCode.UiPageOpen)
        {
            Serilog.Log.Verbose(template, args);
        }
        else if (ev.Level == ErrorLevel.Info
                 && ev.Code is not (ErrorCode.AppPersistenceInitError or ErrorCode.SessionInvalid or ErrorCode.SessionStart or ErrorCode.SessionForeground))
        {
            // Info events are Verbose except the four session and persistence codes above, which
            // fall through and are written at Information.
            Serilog.Log.Verbose(template, args);
        }
        else switch (ev.Level)
        {
            case ErrorLevel.Info: Serilog.Log.Information(template, args); break;
            case ErrorLevel.Warning: Serilog.Log.Warning(template, args); break;
            case ErrorLevel.Error: Serilog.Log.Error(template, args); break;
            // Fatal and any unlisted level are written at Error.
            default: Serilog.Log.Error(template, args); break;
        }
    }

    internal static string ReasonForLog(string reason)
    {
        // A null or empty reason logs as "-".
        if (string.IsNullOrEmpty(reason))
            return "-";
        return ReasonTokenRx.IsMatch(reason) ? reason : LogPrivacy.ShapeTagged(reason);
    }

    #endregion

    #region 제품 스냅샷 텔레메트리(§9)

    private static void RememberErrorLocked(ErrorEvent e)
    {
        var now = DateTime.UtcNow;
        _recentErrors.Add(new RecentErrorEntry(
            ErrorCodes.Wire(e.Code),
            AppErrorTags.StageRaw(e.Stage),
            e.Level.ToString(),
            e.Context.Screen,
            e.Context.Module,
            now));
        var cutoff = now - RecentErrorsMaxAge;
        // Entries older than two hours go first, then only the newest 50 are kept; for example, 52
        // fresh entries lose the two oldest.
        _recentErrors.RemoveAll(x => x.AtUtc < cutoff);
        if (_recentErrors.Count > RecentErrorsLimit)
            _recentErrors.RemoveRange(0, _recentErrors.Count - RecentErrorsLimit);
    }

    public static IReadOnlyList<RecentErrorEntry> SnapshotRecentErrors(DateTime fromUtc, DateTime toUtc)
    {
        lock (Gate)
            return _recentErrors.Where(x => x.AtUtc >= fromUtc && x.AtUtc <= toUtc).ToList();
    }

    public static List<Dictionary<string, object>> SnapshotPrevEvents()
        => SnapshotPrevEvents(ErrorLevel.Error);

    public static List<Dictionary<string, object>> SnapshotPrevEvents(ErrorLevel level, DateTime? now = null)
    {
        var reference = now ?? DateTime.UtcNow;
        // Per level: Fatal keeps up to 10 rows from 30 s, Error 5 from 10 s, Warning 3 from 6 s;
        // any other level gets an empty list.
        var (maxCount, windowSeconds) = level switch
        {
            ErrorLevel.Fatal => (PrevEventsLimit, 30d),
            ErrorLevel.Error => (5, 10d),
            ErrorLevel.Warning => (3, 6d),
            _ => (0, 0d),
        };
        if (maxCount == 0 || windowSeconds == 0)
            return new List<Dictionary<string, object>>();
        List<Dictionary<string, object>> snap;
        // Copies under the lock and filters outside it; the optional now argument replaces the
        // current time as reference.
        lock (Gate) snap = _prevEventsRing.ToList();
        var cutoff = reference.AddSeconds(-windowSeconds);
        var recent = snap.Where(r =>
        {
            if (r.TryGetValue("ts", out var tsObj) && tsObj is string ts
                && DateTime.TryParse(ts, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t))
                return t >= cutoff;
            // Rows without a parseable ts are kept, matching the ring's own age filter.
            return true;
        }).ToList();
        if (recent.Count <= maxCount) return recent;
        // Keeps the newest maxCount rows; for example, 7 rows at Error level skip 2 and return the
        // last 5.
        return recent.Skip(recent.Count - maxCount).ToList();
    }

    private static Dictionary<string, object> CompactPrev(Dictionary<string, object> row)
    {
        // The code, stage and ts keys are always present even when null; screen and module appear
        // only when non-null.
        var d = new Dictionary<string, object>
        {
            ["code"] = row.GetValueOrDefault("code"),
            ["stage"] = row.GetValueOrDefault("stage"),
        };
        if (row.TryGetValue("screen", out var screen) && screen != null) d["screen"] = screen;
        if (row.TryGetValue("module", out var module) && module != null) d["module"] = module;
        d["ts"] = row.GetValueOrDefault("ts");
        return d;
    }

    /// <summary>resultCount 등을 int 로.</summary>
    private static void CoerceIntValues(Dictionary<string, object> extras)
    {
        foreach (var key in IntCoerceKeys)
        {
            // Only string values that parse after trimming are replaced, so " 12 " becomes 12;
            // non-numeric strings stay as they are.
            if (extras.TryGetValue(key, out var value) && value is string s && int.TryParse(s.Trim(), out var n))
                extras[key] = n;
        }
    }

    /// <summary>
    /// The first item is the wire userLevel value and the second a Korean label.
    /// </summary>
    private static (string Wire, string Ko) MapUserLevel(ErrorLevel level) => level switch
    {
        ErrorLevel.Info => ("safe", "정상"),
        ErrorLevel.Warning => ("external", "외부연결문제"),
        ErrorLevel.Error => ("error", "에러"),
        _ => ("crash", "앱중단")
    };

    public static TelemetryPayload Telemetry(ErrorEvent ev)
    {
        ErrorTaxonomy.Table.TryGetValue(ev.Code, out var row);
        // Codes without a taxonomy row fall back to parentGroup "other", severity "low" and no
        // guides.
        var parentGroup = row != null ? ParentRaw(row.ParentGroup) : "other";
        var severity = row?.Severity ?? "low";
        var guideEn = row?.GuideEn;
        var guideKo = row?.GuideKo;

        // Starts from the event's tags; the core keys below overwrite same-named caller tags,
        // while screen, taxonomy tags and timezone are added only when missing.
        var scopeTags = new Dictionary<string, string>(ev.Tags);
        scopeTags["code"] = ErrorCodes.Wire(ev.Code);
        scopeTags["stage"] = AppErrorTags.StageRaw(ev.Stage);
        scopeTags["parentGroup"] = parentGroup;
        scopeTags["severity"] = severity;
        scopeTags["userLevel"] = MapUserLevel(ev.Level).Wire;
        scopeTags.TryAdd("screen", ev.Context.Screen ?? "-");
        if (row != null)
            foreach (var kv in row.Tags) scopeTags.TryAdd(kv.Key, kv.Value);

        var isSessionValid = TelemetryRuntime.IsSessionValid;
        var scopeExtras = new Dictionary<string, object> { ["isSessionValid"] = isSessionValid };
        if (ev.Context.File != null) scopeExtras["file"] = ev.Context.File;
        if (ev.Context.Line != null) scopeExtras["line"] = ev.Context.Line;
        if (ev.Context.AppVersion != null) scopeExtras["appVersion"] = ev.Context.AppVersion;
        if (ev.Context.OsVersion != null) scopeExtras["osVersion"] = ev.Context.OsVersion;
        if (ev.Context.DeviceModel != null) scopeExtras["deviceModel"] = ev.Context.DeviceModel;
        if (ev.Context.CorrelationId != null) scopeExtras["correlationId"] = ev.Context.CorrelationId;
        if (ev.Context.AccountIdHash != null) scopeExtras["accountIdHash"] = ev.Context.AccountIdHash;
        if (ev.Context.Inbox != null) scopeExtras["inbox"] = ev.Context.Inbox;
        if (ev.Context.Pagination != null) scopeExtras["pagination"] = ev.Context.Pagination;

        if (guideEn != null) scopeExtras["guide_en"] = guideEn;
        if (guideKo != null) scopeExtras["guide_ko"] = guideKo;

        // duration_ms becomes an int when it parses, otherwise the raw string.
        if (scopeTags.TryGetValue("duration_ms", out var durMs) && !string.IsNullOrEmpty(durMs))
            scopeExtras["duration_ms"] = int.TryParse(durMs, out var dn) ? dn : durMs;
        // 제품 스냅샷 §9 — 오류/치명, 실패한 경고에는 레벨별 최근 이벤트를 싣는다.
        if (ev.Level is ErrorLevel.Error or ErrorLevel.Fatal || (ev.Level == ErrorLevel.Warning && ev.Stage == ErrorStage.Failed))
        {
            var prevEvents = SnapshotPrevEvents(ev.Level);
            if (prevEvents.Count > 0) scopeExtras["prev_events"] = prevEvents;
        }

        if (scopeTags.TryGetValue("search_surface", out var ss) && !string.IsNullOrEmpty(ss))
            scopeExtras["search_surface"] = ss;
        if (scopeTags.TryGetValue("search_scope", out var scp) && !string.IsNullOrEmpty(scp))
            scopeExtras["search_scope"] = scp;
        if (scopeTags.TryGetValue("account_tier", out var tier) && !string.IsNullOrEmpty(tier))
            scopeExtras["account_tier"] = tier;
        // A locale tag overrides the current culture name.
        var locale = scopeTags.TryGetValue("locale", out var loc) && !string.IsNullOrEmpty(loc)
            ? loc : System.Globalization.CultureInfo.CurrentCulture.Name;
        scopeExtras["locale"] = locale;
        if (scopeTags.TryGetValue("searchSessionId", out var searchSessionId) && !string.IsNullOrEmpty(searchSessionId))
            scopeExtras["searchSessionId"] = searchSessionId;
        if (scopeTags.TryGetValue("fromSearch", out var fromSearch) && !string.IsNullOrEmpty(fromSearch))
            scopeExtras["fromSearch"] = fromSearch;
        if (scopeTags.TryGetValue("timeToOpenMs", out var timeToOpenMs) && !string.IsNullOrEmpty(timeToOpenMs))
            scopeExtras["timeToOpenMs"] = timeToOpenMs;
        if (scopeTags.TryGetValue("resultCount", out var searchResultCount) && !string.IsNullOrEmpty(searchResultCount))
            scopeExtras["resultCount"] = searchResultCount;
        if (scopeTags.TryGetValue("sendOrigin", out var sendOrigin) && !string.IsNullOrEmpty(sendOrigin))
            scopeExtras["sendOrigin"] = sendOrigin;

        var nowUtc = DateTime.UtcNow;
        var ts = nowUtc.ToString("o");
        var tzName = TimeZoneInfo.Local.Id;
        scopeTags.TryAdd("timezone", tzName);
        scopeExtras.TryAdd("timezone", scopeTags.GetValueOrDefault("timezone") ?? tzName);
        // Offset from UTC in minutes at the current instant, for example 540 at UTC+9.
        var tzOffset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
        scopeExtras["tz_offset_min"] = tzOffset;
        var country = RegionCode();
        scopeExtras["country"] = country;
        if (ev.Context.RetryCount != null) scopeExtras["retryCount"] = ev.Context.RetryCount;

        // Drop-list keys are stripped before the copy into scopeTags2; guide_en is re-added
        // afterwards, so scopeTags2 still carries it.
        foreach (var drop in TelemetryDropKeys)
        {
            scopeTags.Remove(drop);
        }

        var scopeTags2 = new Dictionary<string, string>(scopeTags);
        if (ev.Context.Module != null) scopeTags2["module"] = ev.Context.Module;
        if (ev.Context.Function != null) scopeTags2["function"] = ev.Context.Function;
        if (ev.Context.NetworkStatus != null) scopeTags2["networkStatus"] = ev.Context.NetworkStatus;
        if (guideEn != null) scopeTags2["guide_en"] = guideEn;

        CoerceIntValues(scopeExtras);

        // Nullable context fields such as deviceModel may be null here, because Record also calls
        // Telemetry on events before Prepare fills them.
        var jsonl = new Dictionary<string, object>
        {
            ["ts"] = ts,
            ["installId"] = StableInstallId.UserId(),
            ["appSessionId"] = AppSessionId,
            ["eventSeq"] = NextEventSeq(),
            ["code"] = ErrorCodes.Wire(ev.Code),
            ["stage"] = AppErrorTags.StageRaw(ev.Stage),
            ["level"] = MapUserLevel(ev.Level).Wire,
            ["screen"] = scopeTags.GetValueOrDefault("screen") ?? "-",
            ["deviceModel"] = ev.Context.DeviceModel,
            ["osVersion"] = ev.Context.OsVersion,
            ["appVersion"] = ev.Context.AppVersion,
            ["networkStatus"] = ev.Context.NetworkStatus,
            ["accountIdHash"] = ev.Context.AccountIdHash ?? TelemetryRuntime.AccountIdHash ?? "-",
            ["userIdHash"] = ev.Context.UserIdHash ?? TelemetryRuntime.UserIdHash ?? "-",
            ["isSessionValid"] = isSessionValid,
            ["timezone"] = scopeTags.GetValueOrDefault("timezone"),
            ["account_tier"] = scopeTags.GetValueOrDefault("account_tier") ?? "-",
            ["locale"] = locale,
            ["environment"] = TelemetryRuntime.TelemetryEnvironment,
            ["tz_offset_min"] = tzOffset,
            ["country"] = country,
        };
        if (ev.Context.Module != null) jsonl["module"] = ev.Context.Module;
        if (ev.Context.Function != null) jsonl["function"] = ev.Context.Function;
        if (ev.Context.CorrelationId != null) jsonl["correlationId"] = ev.Context.CorrelationId;
        if (ev.Context.Inbox != null) jsonl["inbox"] = ev.Context.Inbox;
        if (ev.Context.RetryCount != null) jsonl["retryCount"] = ev.Context.RetryCount;
        if (ev.Context.Pagination != null) jsonl["pagination"] = ev.Context.Pagination;
        jsonl["account_count"] = TelemetryRuntime.AccountCount;
        jsonl["account_providers"] = TelemetryRuntime.AccountProviders;
        if (ev.Level is ErrorLevel.Error or ErrorLevel.Fatal)
        {
            if (ev.Context.File != null) jsonl["file"] = ev.Context.File;
            if (ev.Context.Line != null) jsonl["line"] = ev.Context.Line;
            jsonl["parentGroup"] = parentGroup;
            jsonl["severity"] = severity;
            if (guideEn != null) jsonl["guide_en"] = guideEn;
            if (guideKo != null) jsonl["guide_ko"] = guideKo;
        }
        // Action and command rows carry action and resource, and the search fields only for the
        // three search actions.
        if (ev.Code is ErrorCode.ActionInvoke or ErrorCode.CommandExecute)
        {
            if (scopeTags.TryGetValue("action", out var act)) jsonl["action"] = act;
            if (scopeTags.TryGetValue("resource", out var res)) jsonl["resource"] = res;
            if (scopeTags.TryGetValue("action", out var acts) && SearchActions.Contains(acts))
            {
                if (scopeTags.TryGetValue("search_surface", out var sss)) jsonl["search_surface"] = sss;
                if (scopeTags.TryGetValue("search_scope", out var scs)) jsonl["search_scope"] = scs;
                if (scopeTags.TryGetValue("resultCount", out var rcc)) jsonl["resultCount"] = rcc;
                if (scopeTags.TryGetValue("searchSessionId", out var ssi)) jsonl["searchSessionId"] = ssi;
                if (scopeTags.TryGetValue("fromSearch", out var fs)) jsonl["fromSearch"] = fs;
                if (scopeTags.TryGetValue("timeToOpenMs", out var tto)) jsonl["timeToOpenMs"] = tto;
            }
        }
        if (ev.Code == ErrorCode.OutboxFlush)
        {
            // OutboxFlush rows take sendOrigin, falling back to an origin tag.
            var soj = scopeTags.GetValueOrDefault("sendOrigin") ?? scopeTags.GetValueOrDefault("origin");
            if (!string.IsNullOrEmpty(soj))
                jsonl["sendOrigin"] = soj;
        }

        // Remaining tags are copied only if not already a column, not in ConditionalKeys and
        // non-empty.
        var already = new HashSet<string>(jsonl.Keys);
        foreach (var (k, v) in scopeTags)
        {
            if (already.Contains(k)) continue;
            if (ConditionalKeys.Contains(k)) continue;
            if (string.IsNullOrEmpty(v)) continue;
            jsonl[k] = v;
        }
        // Set again after the copy loop, so the row holds the parsed int rather than the copied
        // string.
        if (scopeTags.TryGetValue("duration_ms", out var dms) && !string.IsNullOrEmpty(dms))
            jsonl["duration_ms"] = int.TryParse(dms, out var dnn) ? dnn : (object)dms;

        CoerceIntValues(jsonl);

        // Preceding events are nested under the key "context.prev_events".
        if (scopeExtras.TryGetValue("prev_events", out var prevExtras))
            jsonl["context.prev_events"] = prevExtras;

        var pagination = ev.Context.Pagination;
        if (pagination != null)
        {
            // Pagination also carries phase data: "suppressed:x" sets suppressed=1 and
            // suppressReason x, "policy:a:b" becomes phase "a.b", and "phase:x" becomes phase x.
            if (pagination.StartsWith("suppressed:"))
            {
                jsonl["suppressed"] = "1";
                jsonl["suppressReason"] = pagination["suppressed:".Length..];
            }
            if (pagination.StartsWith("policy:"))
                jsonl["phase"] = pagination.Replace("policy:", "").Replace(":", ".");
            else if (pagination.StartsWith("phase:"))
                jsonl["phase"] = pagination["phase:".Length..];
        }
        // Runs last, so a drop-list key never survives in the row, whichever branch above set it.
        foreach (var drop in TelemetryDropKeys)
        {
            jsonl.Remove(drop);
        }

        // The crumb category joins the parent group, as in "lanrera.network"; the message is the
        // wire code followed by the raw stage in brackets.
        return new TelemetryPayload
        {
            ScopeTags = scopeTags2,
            ScopeExtras = scopeExtras,
            CrumbCategory = $"lanrera.{parentGroup}",
            CrumbData = new Dictionary<string, object>
            {
                ["screen"] = scopeTags.GetValueOrDefault("screen") ?? "-",
                ["module"] = ev.Context.Module ?? "-",
                ["function"] = ev.Context.Function ?? "-",
                ["severity"] = severity,
            },
            Message = $"{ErrorCodes.Wire(ev.Code)} [{AppErrorTags.StageRaw(ev.Stage)}]",
            Level = ev.Level,
            JsonlRow = jsonl,
        };
    }

    /// <summary>
    /// Keys removed from scopeTags and from the JSONL row before they leave Telemetry.
    /// </summary>
    private static readonly HashSet<string> TelemetryDropKeys = new()
    {
        "levelKo",
        "userLevelKo",
        "devLevel",
        "isOnline",
        "quadrant",
        "ui",
        "priority",
        "preempt",
        "specificity",
        "local_hour",
        "daypart",
        "search_query",
        "guide_en",
        "guide_ko",
        "severity",
        "parentGroup",
    };

    /// <summary>
    /// Lower-case names for parent groups; any unlisted group maps to "other".
    /// </summary>
    internal static string ParentRaw(ErrorParentGroup g) => g switch
    {
        ErrorParentGroup.App => "app",
        ErrorParentGroup.Network => "network",
        ErrorParentGroup.Persistence => "persistence",
        ErrorParentGroup.Session => "session",
        ErrorParentGroup.Sync => "sync",
        ErrorParentGroup.Ui => "ui",
        _ => "other"
    };

    private static string RegionCode()
    {
        // Two-letter region of the current culture, or "-" when RegionInfo cannot be built from
        // that culture name.
        try { return new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.Name).TwoLetterISORegionName; }
        catch { return "-"; }
    }

    #endregion
}
