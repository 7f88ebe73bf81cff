using System.Collections.Concurrent;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.AppStatus.ErrorKit;

// AppErrorHandler는 오류 ViewModel 갱신 + 사용자 라벨, 이 풀은 로깅, Shared.Handle이 라우팅
public sealed class AppErrorManager
{
    /// <summary>
    /// Process-wide singleton. All mutable state below is guarded by _queue, so every entry point
    /// must take that lock before touching it.
    /// </summary>
    public static readonly AppErrorManager Shared = new();

    private AppErrorManager() { }

    private DateTime? _lastKeychainErrorAt;

    private Guid? _lastLoginAttemptId;

    private readonly object _queue = new();

    // 프로세스 기동 시각 (UTC) — 기동 직후 suppress 윈도우 계산용
    private readonly DateTime _launchAt = DateTime.UtcNow;

    // code -> 마지막 발생 시각
    private readonly Dictionary<ErrorCode, DateTime> _lastShownAt = [];

    // 60s 동일 code+stage+screen dedup — 화면 로드 중복 dedup.
    private readonly Dictionary<string, DateTime> _recentByCodeScreenStage = [];
    private readonly TimeSpan _screenStageDedupWindow = TimeSpan.FromSeconds(60);

    // 2s code+stage dedup — 빠른 네트워크 변화 누적 마스킹 막음.
    private readonly Dictionary<string, DateTime> _recentByCodeStage = [];
    private readonly TimeSpan _codeStageDedupWindow = TimeSpan.FromSeconds(2);

    // cooldown 면제 code (오프라인 전환 알림이 dedup 영향 안 받음용).
    private readonly HashSet<ErrorCode> _cooldownExceptions = [];

    // suppress 윈도우 동안 발생할 sync 폭주를 요약으로 치환.
    private TimeSpan SuppressWindowForSyncOnLaunch => ErrorPolicy.LaunchSuppression.Sync;

    private TimeSpan SuppressWindowForSessionOnLaunch => ErrorPolicy.LaunchSuppression.Session;

    // 마지막 표시 이후 동일 코드 재표시 방지 시간
    private TimeSpan DedupeWindow => ErrorPolicy.Dedup.Manager;

    // 로그인 실패 단일 user-facing.
    private readonly HashSet<ErrorCode> _shownLoginErrorsForAttempt = [];

    // 억제 사유별 카운터.
    private readonly Dictionary<string, int> _suppressByReason = new(StringComparer.Ordinal);

    // code wire별 억제 카운터.
    private readonly Dictionary<string, int> _suppressByCode = new(StringComparer.Ordinal);

    // 억제 요약 윈도우 시작 시각 — 요약을 낼 때마다 갱신
    private DateTime _suppressWindowStart = DateTime.UtcNow;

    internal static readonly TimeSpan SuppressSummaryPeriod = TimeSpan.FromMinutes(10); // 진단용 요약 로그 주기

    private static readonly TimeSpan SummaryCheckInterval = TimeSpan.FromMinutes(1); // 주기 점검 간격

    private Timer? _summaryTimer;

    private int _suppressTotal;

    public void Handle(ErrorEvent ev)
    {
        // 현재 런타임 상태를 한 번에 스냅샷해서 판단.
        var snapshots = (
            TelemetryRuntime.IsOnline,
            TelemetryRuntime.IsSessionValid,
            TelemetryRuntime.HasAttemptedSignIn,
            TelemetryRuntime.EverHadSession,
            TelemetryRuntime.CurrentLoginAttemptId);
        HandleAfterSnapshot(ev, snapshots);
    }

    private void HandleAfterSnapshot(
        ErrorEvent ev,
        (bool isOnline, bool isSessionValid, bool hasAttemptedSignIn, bool everHadSession, Guid? loginAttemptId) snapshots)
    {
        // One lock serialises tag merging, dedup bookkeeping and counters. Events from different
        // threads are therefore judged one at a time against the same timestamps.
        lock (_queue)
        {
            // Flushing here means a summary still gets written when the timer could not be
            // created, as long as some error keeps arriving.
            FlushSuppressSummaryIfDue(DateTime.UtcNow);

            if (ev.Code == ErrorCode.UiKeychainAccessError)
            {
                _lastKeychainErrorAt = DateTime.UtcNow;
            }

            // 부가 태그(사분면·우선순위)는 통합 화이트리스트에서 주입 — 한 점 갱신.
            var baseTags = AppErrorTags.Base(ev);
            var priority = ErrorTaxonomy.Table.TryGetValue(ev.Code, out var row) ? row.Priority : (Priority?)null;
            var quadrant = CurrentQuadrantString(snapshots.isOnline, snapshots.isSessionValid);
            var merged = AppErrorTags.Merge(
                AppErrorTags.Merge(AppErrorTags.Merge(baseTags, AppErrorTags.IncludePriority(priority)), AppErrorTags.IncludeQuadrant(quadrant)),
                ev.Tags);
            // The merged result is copied back into the event's own tag dictionary, so the
            // caller's instance carries the new tags. Entries from ev.Tags are merged last, so
            // they take precedence over base, priority and quadrant tags.
            ev.Tags.Clear();
            foreach (var (k, v) in merged)
            {
                ev.Tags[k] = v;
            }

            // 로그인 시도 id — 이전 시도의 에러는 새 attempt 허용.
            if (snapshots.loginAttemptId is { } id && id != _lastLoginAttemptId)
            {
                _lastLoginAttemptId = id;
                _shownLoginErrorsForAttempt.Clear();
            }

            // 로그인 시도 전의 로그인 오류는 억제.
            if (IsLoginError(ev.Code) && !snapshots.hasAttemptedSignIn)
            {
                Log.Debug("[ErrorGate] 억제 reason=login-before-attempt {Detail}", Describe(ev, debug: true));
                CountSuppressed(ev, "login-before-attempt");
                return;
            }

            // A false result has already been logged and counted inside ShouldShowToUser, so
            // nothing more is needed here.
            if (!ShouldShowToUser(ev, snapshots.isOnline, snapshots.isSessionValid, snapshots.hasAttemptedSignIn, snapshots.everHadSession))
            {
                // ShouldShowToUser가 왜 버렸는지 각각 로그함.
                return;
            }

            // 같은 로그인 시도 안에서 같은 로그인 오류는 한 번만 표시.
            if (IsLoginError(ev.Code))
            {
                if (_shownLoginErrorsForAttempt.Contains(ev.Code))
                {
                    Log.Debug("[ErrorGate] 억제 reason=dup-login-error-this-attempt {Detail}", Describe(ev, debug: true));
                    CountSuppressed(ev, "dup-login-error-this-attempt");
                    return;
                }

                // The code is recorded before the 5-second throttle below. If that throttle drops
                // the event, this attempt still counts it as shown and later repeats stay hidden.
                _shownLoginErrorsForAttempt.Add(ev.Code);
            }

            // 중요: 마지막 표시로 dedup (5초 cooldown, 실패 시 표시 시각 갱신 안 함)
            if (_lastShownAt.TryGetValue(ev.Code, out var last))
            {
                // This fixed 5-second check runs after ShouldShowToUser's own cooldown by
                // DedupeWindow. When that window is at least 5 seconds, this check never fires.
                if ((DateTime.UtcNow - last).TotalSeconds < 5.0)
                {
                    Log.Debug("[ErrorGate] 억제 reason=throttle-5s {Detail}", Describe(ev, debug: true));
                    CountSuppressed(ev, "throttle-5s");
                    return;
                }
            }

            Log.Information("[ErrorGate] 표시 {Detail}", Describe(ev, debug: false));
            if (ev.Error != null && DiagnosticMode.IsOn)
            {
                Log.Debug("[ErrorGate] 표시 상세 {Detail}", Describe(ev, debug: true));
            }
            // The timestamp is set only on a path that shows the error, so suppressed events never
            // extend any cooldown.
            _lastShownAt[ev.Code] = DateTime.UtcNow;

            AppErrorHandler.Handle(ev);
        }
    }

    // HTTP status 분류 — 5xx는 서버 오류, 401/403은 세션 무효, 나머지는 요청 실패
    public static ErrorCode Classify(int status)
    {
        // Only 500 to 599 count as server errors. Any other code, including 2xx and 404, maps to
        // NetworkRequestFailed.
        if (status >= 500 && status <= 599)
        {
            return ErrorCode.NetworkServerError;
        }

        if (status == 401 || status == 403)
        {
            return ErrorCode.SessionInvalid;
        }

        return ErrorCode.NetworkRequestFailed;
    }

    // Exception 분류 — 로직 정리
    //   HttpRequestException/SocketException wrapping으로 변질 — caller 메서드가 inner SocketException 박아서 던질 수 있음.
    //   OFFLINE 진짜 신호: NetworkDown, NetworkUnreachable, HostUnreachable, ConnectionReset
    public static ErrorCode Classify(Exception error)
    {
        switch (error)
        {
            // Only these four socket errors from a wrapped socket failure mean offline. Any other
            // wrapped socket error is treated as a failed request.
            case HttpRequestException http when http.InnerException is System.Net.Sockets.SocketException socket:
                {
                    switch (socket.SocketErrorCode)
                    {
                        case System.Net.Sockets.SocketError.NetworkDown:
                        case System.Net.Sockets.SocketError.NetworkUnreachable:
                        case System.Net.Sockets.SocketError.HostUnreachable:
                        case System.Net.Sockets.SocketError.ConnectionReset:
                            return ErrorCode.NetworkOffline;
                        default:
                            return ErrorCode.NetworkRequestFailed;
                    }
                }
            case HttpRequestException { StatusCode: { } httpStatus }:
                return Classify((int)httpStatus);
            case HttpRequestException:
                return ErrorCode.NetworkRequestFailed;
            // A bare SocketException maps to offline whatever its error code, unlike the wrapped
            // case above.
            case System.Net.Sockets.SocketException:
                return ErrorCode.NetworkOffline;
            case System.TimeoutException:
            case System.Net.WebException:
                return ErrorCode.NetworkRequestFailed;
            default:
                return ErrorCode.AppUnexpectedError;
        }
    }

    private bool ShouldShowToUser(ErrorEvent ev, bool isOnline, bool isSessionValid, bool hasAttemptedSignIn, bool everHadSession)
    {
        // 로그인 시도가 있었거나 세션 이력이 있으면 세션 복원 알림은 억제.
        if (ev.Code == ErrorCode.SessionRestored && (hasAttemptedSignIn || everHadSession))
        {
            return Suppress(ev, reason: "session_restored after login");
        }

        // ===== 0막: 같은 code+stage+screen 반복 억제 =====
        if (ev.Stage == ErrorStage.Occurred && ev.Code != ErrorCode.None && ev.Code != ErrorCode.NetworkOnline)
        {
            // A null screen uses "-". All events without a screen therefore share one dedup key.
            // Example key: code|occurred|-.
            var screen = ev.Context.Screen ?? "-";
            var dedupKey = $"{ErrorCodes.Wire(ev.Code)}|{AppErrorTags.StageRaw(ev.Stage)}|{screen}";
            if (_recentByCodeScreenStage.TryGetValue(dedupKey, out var seen))
            {
                if (DateTime.UtcNow - seen < _screenStageDedupWindow)
                {
                    return Suppress(ev, reason: "dup-by-code-stage-screen", dedupKey: dedupKey, keySeenAt: seen);
                }
            }
            // The timestamp is refreshed only when the event passes. A burst of repeats inside 60
            // seconds stays pinned to the first occurrence.
            _recentByCodeScreenStage[dedupKey] = DateTime.UtcNow;
        }

        // ===== 1막: 시각 기반 suppress =====
        // 앱 시작 동기화 폭주 흡수.
        var age = DateTime.UtcNow - _launchAt;

        // 앱 시작 직후 sync 소음 억제 — 비동기 sync가 실패할 때마다 표시 금지.
        if (ErrorCodes.IsSyncNoise(ev.Code) && age < SuppressWindowForSyncOnLaunch)
        {
            return Suppress(ev, reason: "launch-suppress-sync");
        }

        // 앱 실행 직후 세션 무효 억제 — 세션 이력이 없을 때의 Unauthorized는 소음일 수 있음
        if (ev.Code == ErrorCode.SessionInvalid
            && age < SuppressWindowForSessionOnLaunch
            && !everHadSession)
        {
            return Suppress(ev, reason: "launch-suppress-session");
        }

        // ===== 2막: code+stage 2초 dedup =====
        var codeStageKey = $"{ErrorCodes.Wire(ev.Code)}|{AppErrorTags.StageRaw(ev.Stage)}";
        if (_recentByCodeStage.TryGetValue(codeStageKey, out var codeStageSeen)
            && (DateTime.UtcNow - codeStageSeen) < _codeStageDedupWindow)
        {
            return Suppress(ev, reason: "dup-by-code-stage", dedupKey: codeStageKey, keySeenAt: codeStageSeen);
        }
        // This entry is written before the cooldown and code-specific rules run, so the 2-second
        // window starts even if a later stage drops the event.
        _recentByCodeStage[codeStageKey] = DateTime.UtcNow;

        // ===== 3막: 마지막 표시 이후 동일 코드 cooldown (면제 code 제외) =====
        if (!_cooldownExceptions.Contains(ev.Code)
            && _lastShownAt.TryGetValue(ev.Code, out var sameCodeLastShown)
            && DateTime.UtcNow - sameCodeLastShown < DedupeWindow)
        {
            return Suppress(ev, reason: "cooldown-by-code", dedupKey: ErrorCodes.Wire(ev.Code), keySeenAt: sameCodeLastShown);
        }

        // ===== 4막: 코드별 규칙 =====

        // None 코드는 별도 규칙 없이 표시
        if (ev.Code == ErrorCode.None)
        {
            return true;
        }

        // 세션 무효
        if (ev.Code == ErrorCode.SessionInvalid)
        {
            // 로그인 시도도 세션 이력도 없으면 억제.
            if (!hasAttemptedSignIn && !everHadSession)
            {
                return Suppress(ev, reason: "never-had-session");
            }
            // Failed stage만 통과, 그 외 stage는 debug 로그와 억제 집계만 남김.
            if (ev.Stage != ErrorStage.Failed)
            {
                Log.Debug("[ErrorGate] 억제 reason=session-invalid-not-failed {Detail}", Describe(ev, debug: true));
                CountSuppressed(ev, "session-invalid-not-failed");
            }
            return ev.Stage == ErrorStage.Failed;
        }

        return true;
    }

    private static string CurrentQuadrantString(bool isOnline, bool isSessionValid)
        => (isOnline, isSessionValid) switch
        {
            (true, true)   => "onlineValid",
            (true, false)  => "onlineInvalid",
            (false, true)  => "offlineValid",
            (false, false) => "offlineInvalid",
        };

    private static bool IsLoginError(ErrorCode code)
    {
        // Only UiKeychainAccessError counts as a login error for the attempt-gating rules.
        return code == ErrorCode.UiKeychainAccessError;
    }

    // reason만 로그하는 억제 — 키 없음
    private static bool Suppress(string reason)
    {
        Log.Debug("[ErrorGate] 억제 reason={Reason}", reason);
        return false;
    }

    private bool Suppress(
        ErrorEvent ev,
        string reason,
        string? dedupKey = null,
        DateTime? keySeenAt = null)
    {
        var keyAgo = keySeenAt is { } t ? $"{(DateTime.UtcNow - t).TotalSeconds:0.0}s" : "-";
        Log.Debug("[ErrorGate] 억제 reason={Reason} key={Key} keyAgo={KeyAgo} {Detail}",
            reason, dedupKey ?? "-", keyAgo, Describe(ev, debug: true));
        CountSuppressed(ev, reason);
        return false;
    }

    // 억제 카운트 — 로테이션/백로그에 가려 안 보이는 폭주의 유일한 단서
    private void CountSuppressed(ErrorEvent ev, string reason)
    {
        try
        {
            EnsureSummaryTimer();
            _suppressTotal++;
            // Example: three "throttle-5s" drops in one window give
            // _suppressByReason["throttle-5s"] = 3.
            _suppressByReason[reason] = _suppressByReason.TryGetValue(reason, out var n) ? n + 1 : 1;
            var code = ErrorCodes.Wire(ev.Code);
            _suppressByCode[code] = _suppressByCode.TryGetValue(code, out var n2) ? n2 + 1 : 1;
        }
        catch (Exception ex)
        {
            Log.Debug("[ErrorGate] 억제 집계 실패: {Type}", ex.GetType().Name);
        }
    }

    // now 기준 윈도우가 찼으면 요약 한 줄 — 비면 침묵 — 반환은 테스트용.
    internal bool FlushSuppressSummaryIfDue(DateTime nowUtc, bool force = false)
    {
        // The summary shows only the five largest entries of each counter. Ties fall back to
        // dictionary order.
        string Top(Dictionary<string, int> d) => string.Join(",",
            d.OrderByDescending(kv => kv.Value).Take(5).Select(kv => $"{kv.Key}:{kv.Value}"));
        try
        {
            // When this returns false early, the window start stays unchanged, so the window keeps
            // growing until a flush happens.
            if (!force && (nowUtc - _suppressWindowStart) < SuppressSummaryPeriod) return false;
            var windowStart = _suppressWindowStart;
            // Example: a window that began 10.6 minutes ago is reported as 10 minutes, because the
            // value is truncated.
            var mins = (int)Math.Max(0, (nowUtc - windowStart).TotalMinutes);
            // The window restarts even when nothing was suppressed. An empty window logs nothing
            // and is not carried over.
            _suppressWindowStart = nowUtc;
            if (_suppressTotal == 0) return false;
            Log.Information("[ErrorGate] 억제 요약 {Min}분 — {N}건 reasons={Reasons} codes={Codes} from={From} to={To}",
                mins, _suppressTotal, Top(_suppressByReason), Top(_suppressByCode),
                windowStart.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                nowUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
            _suppressTotal = 0;
            _suppressByReason.Clear();
            _suppressByCode.Clear();
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("[ErrorGate] 억제 요약 실패: {Type}", ex.GetType().Name);
            return false;
        }
    }

    // 종료 훅 — 앱 내려가기 직전에만 강제 flush
    public void FlushSuppressSummary()
    {
        // The call takes the lock itself, because this runs outside the event path.
        try { lock (_queue) FlushSuppressSummaryIfDue(DateTime.UtcNow, force: true); }
        catch { /* 종료 로그가 종료를 막으면 안 됨. */ }
    }

    // 카운트 첫 묶음에 맞춰 주기 시동 -
    private void EnsureSummaryTimer()
    {
        // This is called under _queue, so the null check and the creation cannot race. The timer
        // is created only once and never disposed.
        if (_summaryTimer is not null) return;
        try
        {
            if (ExecutionContext.IsFlowSuppressed())
            {
                _summaryTimer = new Timer(_ => OnSummaryTick(), null, SummaryCheckInterval, SummaryCheckInterval);
            }
            else
            {
                // Suppressing flow stops the timer from capturing the current execution context,
                // including any AsyncLocal values, of whichever event happened to start it.
                using (ExecutionContext.SuppressFlow())
                {
                    _summaryTimer = new Timer(_ => OnSummaryTick(), null, SummaryCheckInterval, SummaryCheckInterval);
                }
            }
        }
        catch (Exception ex) { Log.Debug("[ErrorGate] 억제 요약 타이머 못 만듦: {Type} (다음 오류가 올 때 요약한다)", ex.GetType().Name); }
    }

    private void OnSummaryTick()
    {
        // The timer thread must take the same lock as Handle before it reads or resets the
        // counters.
        try { lock (_queue) FlushSuppressSummaryIfDue(DateTime.UtcNow); }
        catch { /* 타이머 스레드가 예외로 죽으면 안 됨 */ }
    }

    // 테스트 주입을 위한 내부 통로.
    internal void ResetSuppressSummaryForTests(DateTime windowStartUtc)
    {
        lock (_queue)
        {
            _suppressWindowStart = windowStartUtc;
            _suppressTotal = 0;
            _suppressByReason.Clear();
            _suppressByCode.Clear();
        }
    }
    internal bool FlushSuppressSummaryForTests(DateTime nowUtc, bool force = false)
    {
        lock (_queue) return FlushSuppressSummaryIfDue(nowUtc, force);
    }
    internal void CountSuppressedForTests(ErrorEvent ev, string reason)
    {
        lock (_queue) CountSuppressed(ev, reason);
    }

    private string Describe(ErrorEvent ev, bool debug)
    {
        var lastShownAgo = _lastShownAt.TryGetValue(ev.Code, out var t)
            ? $"{(DateTime.UtcNow - t).TotalSeconds:0.0}s"
            : "never";

        string errDesc;
        if (ev.Error is { } e)
        {
            // The message text is added only in debug output with diagnostic mode on, after secret
            // redaction and a 200-character cap.
            errDesc = debug && DiagnosticMode.IsOn
                ? $"{ErrorShape(e)}: {WorkflowRunTrace.Clip(WorkflowRunTrace.RedactSecretsInText(e.Message), 200)}"
                : ErrorShape(e);
        }
        else
        {
            errDesc = "-";
        }

        var ctx = ev.Context;
        return $"code={ErrorCodes.Wire(ev.Code)} stage={AppErrorTags.StageRaw(ev.Stage)} level={ev.Level} " +
               $"screen={ctx.Screen ?? "-"} module={ctx.Module ?? "-"} " +
               $"fn={ctx.Function ?? "-"} corr={ctx.CorrelationId ?? "-"} " +
               $"err={errDesc} lastShownAgo={lastShownAgo}";
    }

    // 예외 모양 — 타입 이름 + http status / socket 코드 / inner 타입. 메시지는 넣지 않음.
    internal static string ErrorShape(Exception ex)
    {
        try
        {
            var type = ex.GetType().Name;
            switch (ex)
            {
                // A status code takes priority over an inner socket error when both are present.
                case HttpRequestException { StatusCode: { } status }:
                    return $"{type}(http={(int)status})";
                case HttpRequestException { InnerException: System.Net.Sockets.SocketException inner }:
                    return $"{type}(socket={inner.SocketErrorCode})";
                case System.Net.Sockets.SocketException socket:
                    return $"{type}(socket={socket.SocketErrorCode})";
                default:
                    return ex.InnerException is { } innerEx
                        ? $"{type}(inner={innerEx.GetType().Name})"
                        : type;
            }
        }
        catch { return "?"; }
    }
}
