/*
 * Turns IMAP sync, IDLE, fetch, authentication and AutoAI outcomes into SensorHub telemetry
 * through the single Shared instance. Failures that reach the server go through Escalate, progress
 * and recoverable issues go through Raise, and recoveries go through Resolve. Every method builds
 * a string tag dictionary, normalizes any account value with PIIRedactor, and often adds an
 * accountIdHash tag. Some instance fields carry state between calls: correlation ids that link a
 * failure to its later recovery, the last IDLE state with a debounce time, and per-path cooldown
 * timestamps that thin out repeated retry warnings.
 */
using System;
using System.Collections.Generic;
using Serilog;

namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// IMAP 동기화 / IDLE / 헤더·본문 페치 감시 센서 facade.
/// 원격 영향 에러는 `SensorHub.Escalate` 로 보냅니다.
/// </summary>
public sealed class IMAPSyncSensor
{
    /// <summary>
    /// Minimum gap between two emitted custom IDLE state changes; a change arriving this soon after
    /// the last emitted one is dropped, not queued.
    /// </summary>
    private readonly static TimeSpan IdleDebounce = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Cooldown shared by SyncFailed and BodyFetchFailed, applied only to calls with willRetry set;
    /// each path keeps its own timestamp.
    /// </summary>
    private readonly static TimeSpan SyncFailedCooldown = TimeSpan.FromSeconds(3.0);

    /// <summary>
    /// Process-wide instance; the private constructor makes this the only one, so all state fields
    /// below are shared by every caller.
    /// </summary>
    public static readonly IMAPSyncSensor Shared = new();

    /// <summary>
    /// Correlation id linking NotifyInitialSyncFailed escalations to the next
    /// NotifyHeaderSyncCompleted resolve; null when no failure is open.
    /// </summary>
    private string? _correlationId;
    /// <summary>
    /// Time of the last emitted IDLE state change, not of the last call; dropped calls leave it
    /// unchanged.
    /// </summary>
    private DateTime _lastIdleEventAt = DateTime.MinValue;
    /// <summary>
    /// Correlation id for an open IDLE disconnection, created on Disconnected and cleared after the
    /// next Connected event.
    /// </summary>
    private string? _idleCorrelationId;
    /// <summary>
    /// MinValue makes the first retry failure always pass the cooldown check.
    /// </summary>
    private DateTime _lastSyncFailedAt = DateTime.MinValue;
    private DateTime _lastBodyFetchFailedAt = DateTime.MinValue;

    /// <summary>
    /// Unknown is also the initial value, so an unrecognized state string on the first call matches
    /// it and is ignored.
    /// </summary>
    private enum IdleState { Unknown, Started, Stopped, Connected, Disconnected }
    private IdleState _idleState = IdleState.Unknown;

    /// <summary>중복 Start 호출 차단. facade 에는 검증 상태가 없으므로 이 플래그만 유지합니다.</summary>
    private bool _started;
    /// <summary>
    /// Only Start and Stop touch this flag; no other method in this class reads it.
    /// </summary>
    public bool IsStarted => _started;

    /// <summary>
    /// Private so that Shared stays the only instance.
    /// </summary>
    private IMAPSyncSensor() { }

    /// <summary>
    /// Turns a null hash into an empty string, so callers can test for a usable hash with one
    /// IsNullOrEmpty check.
    /// </summary>
    private static string Hash(string? email) => TelemetryRuntime.ComputeAccountHash(email) ?? "";

    /// <summary>커스텀 IDLE 이벤트 계열 공통 송출.</summary>
    private void EmitCustomIdle(string kind, ErrorCode code, ErrorLevel level, string module, string function,
        string? correlationId, Exception? error = null,
        Dictionary<string, string>? extraTags = null)
    {
        // Screen name is read at send time, so it reflects the screen current when the event
        // fires.
        var screen = TelemetryRuntime.CurrentScreenName;
        // 계정 식별자를 항상 정규화해서 보냅니다.
        if (extraTags != null && extraTags.TryGetValue("account", out var accountTag))
        {
            // Rewrites the account entry in the caller's dictionary in place, so a dictionary
            // passed in is changed after the call.
            extraTags["account"] = PIIRedactor.NormalizedAccountRef(accountTag);
        }
        // Only the exact string "failure" escalates; any other kind value, including a typo, is
        // raised.
        if (kind == "failure")
            SensorHub.Escalate(code, screen, module, function, level, error, correlationId, extraTags: extraTags);
        else
            SensorHub.Raise(code, screen, module, function, level, error, correlationId, extraTags: extraTags);
    }

    /// <summary>커스텀 IDLE 상태 변화 요약.</summary>
    public void CustomIdleStateChanged(string newState, string accountRef, string? reason = null, Exception? error = null)
    {
        var now = DateTime.UtcNow;
        // Debounce runs before the state check. Example: Disconnected emitted at t=0, Connected at
        // t=1.0s is dropped and _idleState stays Disconnected, so Connected at t=2.0s is still a
        // change and is emitted.
        if (now - _lastIdleEventAt <= IdleDebounce) return;

        // Unrecognized strings fall to Unknown, but the raw newState is what gets sent as the
        // state tag in the final branch.
        var mapped = newState switch
        {
            "started" => IdleState.Started,
            "stopped" => IdleState.Stopped,
            "connected" => IdleState.Connected,
            "disconnected" => IdleState.Disconnected,
            _ => IdleState.Unknown,
        };

        // Repeated reports of the current state send nothing and do not reset the debounce clock.
        if (mapped == _idleState) return;
        // State and time are committed before sending, so a throwing send still counts as the
        // emitted change.
        _idleState = mapped;
        _lastIdleEventAt = now;

        if (mapped == IdleState.Disconnected)
        {
            // Reuses an existing id, so repeated disconnects without a Connected in between share
            // one correlation id.
            _idleCorrelationId ??= Guid.NewGuid().ToString();
            EmitCustomIdle("failure", ErrorCode.SyncDisconnected, ErrorLevel.Warning,
                "IMAP/CustomIDLE", nameof(CustomIdleStateChanged),
                _idleCorrelationId, error,
                new Dictionary<string, string>
                {
                    ["feature"] = "custom_idle",
                    ["state"] = "disconnected",
                    ["account"] = PIIRedactor.NormalizedAccountRef(accountRef),
                    ["reason"] = reason ?? "-"
                });
        }
        else if (mapped == IdleState.Connected)
        {
            // Read before clearing so the Connected event carries the id of the disconnection it
            // ends; it is null if no disconnect was recorded.
            var cid = _idleCorrelationId;
            EmitCustomIdle("event", ErrorCode.SyncDisconnected, ErrorLevel.Info,
                "IMAP/CustomIDLE", nameof(CustomIdleStateChanged),
                cid, null,
                new Dictionary<string, string>
                {
                    ["feature"] = "custom_idle",
                    ["state"] = "connected",
                    ["account"] = PIIRedactor.NormalizedAccountRef(accountRef),
                    ["reason"] = reason ?? "-"
                });
            // Cleared after sending so the next disconnection starts a fresh correlation chain.
            _idleCorrelationId = null;
        }
        else
        {
            // Started, Stopped and Unknown all land here with no correlation id and the
            // IdleStarted code; the state tag tells them apart.
            EmitCustomIdle("event", ErrorCode.IdleStarted, ErrorLevel.Info,
                "IMAP/CustomIDLE", nameof(CustomIdleStateChanged),
                null, null,
                new Dictionary<string, string>
                {
                    ["feature"] = "custom_idle",
                    ["state"] = newState,
                    ["account"] = PIIRedactor.NormalizedAccountRef(accountRef),
                    ["reason"] = reason ?? "-"
                });
        }
    }

    /// <summary>배치 물결별 요약.</summary>
    public void CustomIdleBatchSummary(string stage, string accountRef, int count, string correlationId)
    {
        // Always raised at Info with the caller's correlation id; count is sent as a decimal
        // string.
        EmitCustomIdle("event", ErrorCode.IdleStopped, ErrorLevel.Info,
            "IMAP/CustomIDLE", nameof(CustomIdleBatchSummary),
            correlationId, null,
            new Dictionary<string, string>
            {
                ["feature"] = "custom_idle",
                ["stage"] = stage,
                ["count"] = count.ToString(),
                ["account"] = PIIRedactor.NormalizedAccountRef(accountRef)
            });
    }

    /// <summary>커스텀 IDLE 단계별 실패. 원격 영향이므로 Escalate.</summary>
    public void CustomIdleFailure(string what, string accountRef, string correlationId, Exception? error,
        Dictionary<string, string>? rootCauseTags = null)
    {
        // Base tags are built first so root-cause entries cannot overwrite feature, op or account.
        var tags = new Dictionary<string, string>
        {
            ["feature"] = "custom_idle",
            ["op"] = what,
            ["account"] = PIIRedactor.NormalizedAccountRef(accountRef)
        };
        if (rootCauseTags != null)
        {
            // The rc_ prefix keeps caller keys apart from the base keys; for example
            // {"errno":"54"} becomes rc_errno=54.
            foreach (var (k, v) in rootCauseTags) tags["rc_" + k] = v;
        }

        // Escalated at Error with the caller's id, unlike the state-change path, which keeps its
        // own id.
        EmitCustomIdle("failure", ErrorCode.SyncDisconnected, ErrorLevel.Error,
            "IMAP/CustomIDLE", nameof(CustomIdleFailure),
            correlationId, error, tags);
    }

    /// <summary>커스텀 IDLE 로컬 저장 실패.</summary>
    public void CustomIdleSaveFailed(string accountRef, string correlationId, Exception? error)
    {
        // Local save failures are still escalated through the failure kind, using the persistence
        // error code.
        EmitCustomIdle("failure", ErrorCode.PersistenceSaveFailed, ErrorLevel.Error,
            "IMAP/CustomIDLE", nameof(CustomIdleSaveFailed),
            correlationId, error,
            new Dictionary<string, string>
            {
                ["feature"] = "custom_idle",
                ["op"] = "save_failed",
                ["account"] = PIIRedactor.NormalizedAccountRef(accountRef)
            });
    }

    /// <summary>AutoAI 동기화 트리거.</summary>
    public void AutoAITriggered(string accountRef, int emailCount, string correlationId)
    {
        var tags = new Dictionary<string, string>
        {
            ["feature"] = "auto_ai",
            ["account"] = PIIRedactor.NormalizedAccountRef(accountRef),
            ["emailCount"] = emailCount.ToString()
        };
        // account_id_hash 도 전송 시점에 첨부합니다.
        var hash = Hash(accountRef);
        // The hash tag is added only when hashing yields a non-empty value; otherwise only the
        // normalized account is sent.
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        // Raised at Info with the caller's correlation id.
        EmitCustomIdle("event", ErrorCode.AutoaiTriggered, ErrorLevel.Info,
            "IMAP/CustomIDLE", nameof(AutoAITriggered),
            correlationId, null, tags);
    }

    /// <summary>AutoAI 동기화 건너뜀.</summary>
    public void AutoAISkipped(string reason, string accountRef)
    {
        var tags = new Dictionary<string, string>
        {
            ["feature"] = "auto_ai",
            ["reason"] = reason,
            ["account"] = PIIRedactor.NormalizedAccountRef(accountRef)
        };
        var hash = Hash(accountRef);
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        // No correlation id is attached, so a skip is not linked to any trigger event.
        EmitCustomIdle("event", ErrorCode.AutoaiSkipped, ErrorLevel.Info,
            "IMAP/CustomIDLE", nameof(AutoAISkipped),
            null, null, tags);
    }

    /// <summary>AutoAI 동기화 결과.</summary>
    public void AutoAISyncResult(bool success, string emailId, int durationMs, int? statusCode = null, Exception? error = null, string correlationId = "")
    {
        // The success flag picks the code, the kind (event or failure) and the level together.
        var code = success ? ErrorCode.AutoaiSyncSucceeded : ErrorCode.AutoaiSyncFailed;
        var tags = new Dictionary<string, string>
        {
            ["feature"] = "auto_ai",
            ["email_id"] = emailId,
            ["duration_ms"] = durationMs.ToString()
        };
        // The status_code tag is left out entirely when no status is given, rather than sent
        // empty.
        if (statusCode.HasValue) tags["status_code"] = statusCode.Value.ToString();
        // A failed sync escalates but only at Warning, while a success is raised at Info; the
        // correlationId default of "" is passed on unchanged.
        EmitCustomIdle(success ? "event" : "failure", code,
            success ? ErrorLevel.Info : ErrorLevel.Warning,
            "IMAP/CustomIDLE", nameof(AutoAISyncResult),
            correlationId, error, tags);
    }

    /// <summary>AutoAI 토큰 없음.</summary>
    public void AutoAITokenMissing(string correlationId)
    {
        // Sends only a feature tag; with no exception and no account, the correlation id is the
        // only link to the sync attempt.
        EmitCustomIdle("failure", ErrorCode.AutoaiTokenMissing, ErrorLevel.Error,
            "IMAP/CustomIDLE", nameof(AutoAITokenMissing),
            correlationId, null, new Dictionary<string, string> { ["feature"] = "auto_ai" });
    }

    /// <summary>AutoAI 이메일 데이터 필드 누락.</summary>
    public void AutoAIDataFieldFailed(string emailId, string correlationId)
    {
        // Escalated at Warning, with the email id as the only identifying tag.
        EmitCustomIdle("failure", ErrorCode.AutoaiDataFieldFailed, ErrorLevel.Warning,
            "IMAP/CustomIDLE", nameof(AutoAIDataFieldFailed),
            correlationId, null,
            new Dictionary<string, string>
            {
                ["feature"] = "auto_ai",
                ["email_id"] = emailId
            });
    }

    // MARK: - Lifecycle

    public void Start()
    {
        // Start and Stop only flip the flag; calling either twice leaves the same value.
        _started = true;
    }

    public void Stop()
    {
        _started = false;
    }

    /// <summary>초기 동기화 실패 알림.</summary>
    public void NotifyInitialSyncFailed()
    {
        // The first failure creates the id and later failures reuse it until a header sync
        // completes.
        _correlationId ??= Guid.NewGuid().ToString();
        var screen = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.SyncDisconnected, screen, "IMAP", nameof(NotifyInitialSyncFailed),
            ErrorLevel.Error, new Exception("Initial sync failed"), _correlationId);
    }

    /// <summary>헤더 동기화 완료 알림.</summary>
    public void NotifyHeaderSyncCompleted()
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        // Resolves under the same code and id used by NotifyInitialSyncFailed; with no prior
        // failure, the id passed is null.
        SensorHub.Resolve(ErrorCode.SyncDisconnected, screen, "IMAP", nameof(NotifyHeaderSyncCompleted),
            ErrorLevel.Info, null, _correlationId);
        // Cleared after resolving so the next failure opens a new correlation id.
        _correlationId = null;
    }

    /// <summary>세션 생성 실패. (100)</summary>
    public void SessionCreateFailed(string context, Exception error, string? accountRef = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = "session_create_failed",
            ["context"] = context
        };
        // The account tag is omitted when accountRef is null; the hash is still attempted with the
        // null value.
        if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
        // 전송 시점 accountIdHash(있을 때만).
        var hash = Hash(accountRef);
        // Same rule as the other methods: the hash is attached only when it is non-empty.
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        SensorHub.Escalate(ErrorCode.SyncDisconnected, screen, "IMAP/HeaderSync", nameof(SessionCreateFailed),
            ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>AllMail 폴더 미발견. (100)</summary>
    public void FolderMissing(string context, Exception error, string? accountRef = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = "allmail_folder_missing",
            ["context"] = context
        };
        if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
        var hash = Hash(accountRef);
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        SensorHub.Escalate(ErrorCode.SyncDisconnected, screen, "IMAP/HeaderSync", nameof(FolderMissing),
            ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>헤더 동기화 실패. (100)</summary>
    public void HeaderSyncFailed(string context, Exception error, string? accountRef = null, int retryCount = 0)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = "header_sync_failed",
            ["context"] = context
        };
        if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
        var hash = Hash(accountRef);
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        // A retryCount of 0 or less is sent as null, so first attempts carry no retry count.
        SensorHub.Escalate(ErrorCode.SyncDisconnected, screen, "IMAP/HeaderSync", nameof(HeaderSyncFailed),
            ErrorLevel.Error, error,
            retryCount: retryCount > 0 ? retryCount : null, extraTags: tags);
    }

    /// <summary>토큰 갱신 실패. (46)</summary>
    public void TokenRefreshFailed(string function, Exception error, string? accountRef = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = "token_refresh_failed"
        };
        if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
        var hash = Hash(accountRef);
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        // The caller's function name is reported, not this method's, so the event points at the
        // code that failed to refresh.
        SensorHub.Escalate(ErrorCode.MailClientAuthFailedError, screen, "IMAP/MailCore", function,
            ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>인증 실패. (46)</summary>
    public void AuthFailed(string op, Exception error, string? accountRef = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = op
        };
        if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
        var hash = Hash(accountRef);
        if (!string.IsNullOrEmpty(hash)) tags["accountIdHash"] = hash;
        // op is caller-supplied and becomes the op tag as given.
        SensorHub.Escalate(ErrorCode.MailClientAuthFailedError, screen, "IMAP/MailCore", nameof(AuthFailed),
            ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>Gmail API 삭제 토큰 없음. (46)</summary>
    public void GmailTokenMissing(Exception error, string? accountRef = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = "gmail_delete_token_missing"
        };
        // Unlike the neighbouring auth methods, only the normalized account is attached, with no
        // accountIdHash.
        if (accountRef != null) tags["account"] = PIIRedactor.NormalizedAccountRef(accountRef);
        SensorHub.Escalate(ErrorCode.MailClientAuthFailedError, screen, "IMAP/GmailAPI", nameof(GmailTokenMissing),
            ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>MailCore 명령 실패. (101)</summary>
    public void CommandFailed(string op, Exception error, Dictionary<string, string>? extraTags = null)
    {
        // Copies extraTags so the caller's dictionary is not changed, then sets op, which replaces
        // any op the caller supplied.
        var tags = extraTags != null ? new Dictionary<string, string>(extraTags) : new Dictionary<string, string>();
        tags["op"] = op;

        // Only an account entry that is already present is normalized; none is added.
        if (tags.TryGetValue("account", out var accountValue))
        {
            tags["account"] = PIIRedactor.NormalizedAccountRef(accountValue);
        }

        // Screen and module are fixed strings here, not taken from TelemetryRuntime.
        SensorHub.Escalate(ErrorCode.MailCoreEmailCommandError, "EmailControl", "MailCoreOperationManager",
            nameof(CommandFailed), ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>IDLE 새 메일 감지. (16)</summary>
    public void IdleNewMailDetected(string email, int newMailCount, int totalCount)
    {
        // A detection is sent as a Resolve of the IdleNewMailDetected code, with "-" as the screen
        // and counts as decimal strings.
        SensorHub.Resolve(ErrorCode.IdleNewMailDetected, "-", "CustomIMAPIdleManager",
            nameof(IdleNewMailDetected), ErrorLevel.Info, extraTags: new Dictionary<string, string>
            {
                ["account"] = PIIRedactor.NormalizedAccountRef(email),
                ["newMailCount"] = newMailCount.ToString(),
                ["totalCount"] = totalCount.ToString()
            });
    }

    /// <summary>IDLE 페치 실패. (17)</summary>
    public void IdleFetchFailed(string email, string folder, int fetchedUIDs, Exception error, int retryCount = 0)
    {
        // fetchedUIDs is reported under the requested_uids tag; a retryCount of 0 or less is sent
        // as null.
        SensorHub.Escalate(ErrorCode.IdleFetchFailed, "-", "CustomIMAPIdleManager",
            nameof(IdleFetchFailed), ErrorLevel.Warning, error, null,
            retryCount > 0 ? retryCount : null,
            new Dictionary<string, string>
            {
                ["account"] = PIIRedactor.NormalizedAccountRef(email),
                ["folder"] = folder,
                ["requested_uids"] = fetchedUIDs.ToString()
            });
    }

    /// <summary>IDLE 인증 실패. (13)</summary>
    public void IdleAuthFailed(string email, string folder, Exception error)
    {
        // Reported at Error with account and folder only; there is no retry count or correlation
        // id.
        SensorHub.Escalate(ErrorCode.IdleAuthFailed, "-", "CustomIMAPIdleManager",
            nameof(IdleAuthFailed), ErrorLevel.Error, error, extraTags: new Dictionary<string, string>
            {
                ["account"] = PIIRedactor.NormalizedAccountRef(email),
                ["folder"] = folder
            });
    }

    /// <summary>동기화 실패. (100)
    /// willRetry=true 면 Warning 으로 raise 하고 쿨다운을 적용합니다.</summary>
    public void SyncFailed(string module, string op, Exception error, int retryCount = 0, bool willRetry = false,
        Dictionary<string, string>? extraTags = null)
    {
        var now = DateTime.UtcNow;
        if (willRetry)
        {
            // The comparison uses <=, so a retry failure exactly 3.0s after the last sent one is
            // still suppressed. Example: sent at t=0, dropped at t=2s, sent at t=3.5s.
            if (now - _lastSyncFailedAt <= SyncFailedCooldown)
            {
                Log.Verbose("⏳ [IMAPSyncSensor] syncFailed 쿨다운 억제: op={Op}, module={Mod}", op, module);
                return;
            }
            // Only sent retry warnings move the timestamp, so suppressed calls do not extend the
            // cooldown.
            _lastSyncFailedAt = now;
        }

        // Tags are built after the cooldown check, so suppressed calls do no tag work.
        var tags = extraTags != null ? new Dictionary<string, string>(extraTags) : new Dictionary<string, string>();
        tags["op"] = op;
        if (tags.TryGetValue("account", out var accountValue))
        {
            tags["account"] = PIIRedactor.NormalizedAccountRef(accountValue);
        }

        // A retry failure is raised at Warning with will_retry=true; a final failure escalates at
        // Error and bypasses the cooldown entirely.
        if (willRetry)
        {
            tags["will_retry"] = "true";
            SensorHub.Raise(ErrorCode.SyncDisconnected, "none",
                module, nameof(SyncFailed), ErrorLevel.Warning, error,
                retryCount: retryCount > 0 ? retryCount : null, extraTags: tags);
        }
        else
        {
            // Non-retry failures neither read nor update _lastSyncFailedAt.
            SensorHub.Escalate(ErrorCode.SyncDisconnected, "none",
                module, nameof(SyncFailed), ErrorLevel.Error, error,
                retryCount: retryCount > 0 ? retryCount : null, extraTags: tags);
        }
    }

    /// <summary>동기화 성공. (100)</summary>
    public void SyncSucceeded(string module, string op, Dictionary<string, string>? extraTags = null)
    {
        var tags = extraTags != null ? new Dictionary<string, string>(extraTags) : new Dictionary<string, string>();
        tags["op"] = op;
        if (tags.TryGetValue("account", out var accountValue))
        {
            tags["account"] = PIIRedactor.NormalizedAccountRef(accountValue);
        }

        // Resolves SyncDisconnected under the caller's module with screen "none", matching the
        // screen SyncFailed uses.
        SensorHub.Resolve(ErrorCode.SyncDisconnected, "none",
            module, nameof(SyncSucceeded), ErrorLevel.Info, extraTags: tags);
    }

    /// <summary>서버 연결 끊김. (5)</summary>
    public void SyncDisconnected(string op, Exception error, Dictionary<string, string>? extraTags = null)
    {
        var tags = extraTags != null ? new Dictionary<string, string>(extraTags) : new Dictionary<string, string>();
        tags["op"] = op;
        if (tags.TryGetValue("account", out var accountValue))
        {
            tags["account"] = PIIRedactor.NormalizedAccountRef(accountValue);
        }

        // Uses the ServerDisconnected code with a fixed "IMAP" module; there is no cooldown and no
        // retry count.
        SensorHub.Escalate(ErrorCode.ServerDisconnected, "none", "IMAP",
            nameof(SyncDisconnected), ErrorLevel.Error, error, extraTags: tags);
    }

    /// <summary>발송 완료 후 본문 페치 실패. (100)</summary>
    public void BodyFetchFailed(string op, Exception error, string account = "", int retryCount = 0, bool willRetry = false,
        Dictionary<string, string>? extraTags = null)
    {
        var now = DateTime.UtcNow;
        if (willRetry)
        {
            // Has its own timestamp, so body-fetch retries and sync retries do not suppress each
            // other.
            if (now - _lastBodyFetchFailedAt <= SyncFailedCooldown)
            {
                Log.Verbose("⏳ [IMAPSyncSensor] bodyFetchFailed 쿨다운 억제: op={Op}", op);
                return;
            }
            _lastBodyFetchFailedAt = now;
        }

        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = extraTags != null ? new Dictionary<string, string>(extraTags) : new Dictionary<string, string>();
        tags["op"] = op;
        // A non-empty account argument wins over an account entry in extraTags; the tag value is
        // used only when the argument is empty.
        if (!string.IsNullOrEmpty(account))
        {
            tags["account"] = PIIRedactor.NormalizedAccountRef(account);
        }
        else if (tags.TryGetValue("account", out var val))
        {
            tags["account"] = PIIRedactor.NormalizedAccountRef(val);
        }

        // Same split as SyncFailed, but with the current screen name and the fixed IMAP/BodyFetch
        // module.
        if (willRetry)
        {
            tags["will_retry"] = "true";
            SensorHub.Raise(ErrorCode.SyncDisconnected, screen, "IMAP/BodyFetch", nameof(BodyFetchFailed),
                ErrorLevel.Warning, error,
                retryCount: retryCount > 0 ? retryCount : null, extraTags: tags);
        }
        else
        {
            SensorHub.Escalate(ErrorCode.SyncDisconnected, screen, "IMAP/BodyFetch", nameof(BodyFetchFailed),
                ErrorLevel.Error, error,
                retryCount: retryCount > 0 ? retryCount : null, extraTags: tags);
        }
    }

    /// <summary>본문 페치가 정상 복구됨. (100)</summary>
    public void BodyFetchSucceeded(string op, string account = "")
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = op
        };
        if (!string.IsNullOrEmpty(account)) tags["account"] = PIIRedactor.NormalizedAccountRef(account);

        // Resolves under the same code and module as BodyFetchFailed; the account tag is added
        // only when account is non-empty.
        SensorHub.Resolve(ErrorCode.SyncDisconnected, screen, "IMAP/BodyFetch", nameof(BodyFetchSucceeded),
            ErrorLevel.Info, extraTags: tags);
    }

    /// <summary>batchImapFetch(최종) 실패. (100)</summary>
    public void BatchFetchFailed(string module, Exception error, string account = "", string? elapsed = null, int retryCount = 0)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var tags = new Dictionary<string, string>
        {
            ["op"] = "batch_imap_fetch_failed"
        };
        if (!string.IsNullOrEmpty(account)) tags["account"] = PIIRedactor.NormalizedAccountRef(account);
        // elapsed is passed through as preformatted text; a null value leaves the tag out, while
        // an empty string is still sent.
        if (elapsed != null) tags["elapsed"] = elapsed;

        // Always escalates at Error with the caller's module; there is no willRetry path and no
        // cooldown here.
        SensorHub.Escalate(ErrorCode.SyncDisconnected, screen, module, nameof(BatchFetchFailed),
            ErrorLevel.Error, error,
            retryCount: retryCount > 0 ? retryCount : null, extraTags: tags);
    }
}
