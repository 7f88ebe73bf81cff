/*
 * Reports persistence failures to SensorHub and keeps one pending correlation id on Shared, so
 * that a later successful save can resolve the failure that is still open. Save, fetch and
 * quick_check reports pass through a 60-second cooldown for each key, held in a static dictionary.
 * The first report in a window is escalated with a correlation id hashed from the key. Later
 * reports are only logged at Verbose and counted, and that count rides on the next report that
 * gets through. Most reports also carry a previous-session reason taken from
 * SessionLifecycleTracker.
 */
using Serilog;

namespace Lanrera.Windows.AppStatus.Sensors;

public sealed class PersistenceGuardSensor
{
    public static readonly PersistenceGuardSensor Shared = new();
    /// <summary>
    /// Correlation id of the latest save-type failure, written by NotifyError, SaveFailed and
    /// ResetFailed. Each write replaces the one before, so NotifySaved can resolve only the most
    /// recent failure.
    /// </summary>
    private string? _lastCid;

    private PersistenceGuardSensor() { }

    public void Start() { }

    /// <summary>
    /// After Stop, a NotifySaved call finds no pending id and resolves nothing.
    /// </summary>
    public void Stop() => _lastCid = null;

    public void NotifyError(Exception? error = null)
    {
        // A null error is swapped for a generic exception, so Escalate always receives one.
        var err = error ?? new Exception("Unknown persistence error");
        var cid = Guid.NewGuid().ToString();
        _lastCid = cid;
        var screen = TelemetryRuntime.CurrentScreenName;
        // The screen is passed unchanged here, with no "-" substitution for an empty name.
        SensorHub.Escalate(ErrorCode.PersistenceSaveFailed,
            screen, "CoreData", "NotifyError", ErrorLevel.Error, err, correlationId: cid);
    }

    public void NotifySaved()
    {
        var cid = _lastCid;
        // With no failure pending, a successful save emits nothing, so saving over and over adds
        // no resolve events.
        if (cid is null) return;
        var screen = TelemetryRuntime.CurrentScreenName;
        SensorHub.Resolve(ErrorCode.PersistenceSaveFailed, screen, "CoreData", "NotifySaved",
            ErrorLevel.Info, correlationId: cid, extraTags: new() { ["reason"] = "복구됨" });
        // Cleared after resolving, so each failure is resolved at most once.
        _lastCid = null;
    }

    /// <summary>
    /// Walks the InnerException chain, and the first SqliteException found wins. A SqliteException
    /// with code 5 nested one level down gives "sqlite_5". Otherwise the outer type name is
    /// returned, such as "IOException", or "unknown" when the error is null.
    /// </summary>
    public static string SqliteStatusOf(Exception? error)
    {
        for (var ex = error; ex is not null; ex = ex.InnerException)
            if (ex is Microsoft.Data.Sqlite.SqliteException sq) return $"sqlite_{sq.SqliteErrorCode}";
        return error?.GetType().Name ?? "unknown";
    }

    // 직전 세션 생애주기 판정 축약("prev_session_dirty_*" / "prev_session_clean" / "prev_session_unknown").
    private static string PrevSessionReason()
    {
        var t = SessionLifecycleTracker.Shared;
        // A dirty ending takes precedence over the verdict. A dirty session with a null kind gives
        // "prev_session_dirty_unknown".
        if (t.LastSessionEndedDirty) return $"prev_session_dirty_{t.LastDirtyKind ?? "unknown"}";
        if (t.LastSessionVerdict == SessionLifecycleTracker.PrevSessionVerdict.Clean) return "prev_session_clean";
        return "prev_session_unknown";
    }

    // 키별 쿨다운: 최초 1건 즉시 기록, 이후 창 안에서는 억제하고 억제 건수를 누적한다.
    private static readonly object PersistenceCooldownLock = new();
    /// <summary>
    /// Maps each key to the time it was last reported and the number of reports suppressed since
    /// then. Entries are never removed, so each distinct key stays for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, (DateTime LastReported, int Suppressed)> PersistenceCooldown =
        new(StringComparer.Ordinal);
    private const int PersistenceReportCooldownSeconds = 60;

    /// <summary>
    /// Trace for one key: the first call finds nothing, stores (t0, 0) and returns true with 0.
    /// Calls at 20s and 40s store counts 1 and 2 and return false. A call at 61s returns true with
    /// 2 and resets the entry to (now, 0). The window is measured from the last admitted report, so
    /// suppressed calls never extend it.
    /// </summary>
    private static bool TryEnterPersistenceReport(string key, out int suppressedSinceLast)
    {
        var now = DateTime.UtcNow;
        lock (PersistenceCooldownLock)
        {
            if (PersistenceCooldown.TryGetValue(key, out var state))
            {
                // The comparison is strict, so a call exactly 60 seconds later is admitted.
                if ((now - state.LastReported).TotalSeconds < PersistenceReportCooldownSeconds)
                {
                    PersistenceCooldown[key] = (state.LastReported, state.Suppressed + 1);
                    suppressedSinceLast = state.Suppressed + 1;
                    return false;
                }
                suppressedSinceLast = state.Suppressed;
            }
            else
            {
                suppressedSinceLast = 0;
            }
            PersistenceCooldown[key] = (now, 0);
            return true;
        }
    }

    // 같은 키에 대해 결정적인 correlation_id(16진 글자만) — 같은 원인의 오류를 한 덩어리로 묶는다.
    private static string StableCorrelationId(string key)
    {
        uint h = 2166136261; // FNV-1a 32비트
        foreach (var ch in key)
        {
            h ^= ch;
            h *= 16777619;
        }
        return $"persist-{h:x8}";
    }

    public static void SaveFailed(string module, string function = "", string? accountHash = null, Exception? error = null)
    {
        var kind = SqliteStatusOf(error);
        // A null hash becomes "-", so a key looks like "save|-|Write|sqlite_5". Different
        // functions or error kinds are cooled down on their own.
        var cooldownKey = $"save|{accountHash ?? "-"}|{function}|{kind}";
        if (!TryEnterPersistenceReport(cooldownKey, out var suppressed))
        {
            // 쿨다운 중에는 Verbose 로만 남긴다 — 중복 보고가 새 오류로 재상향되지 않게 한다.
            Log.Verbose("[PersistenceGuardSensor] SaveFailed 쿨다운 억제 — {Key} suppressed={Count}", cooldownKey, suppressed);
            return;
        }
        var screen = TelemetryRuntime.CurrentScreenName;
        // The same key always hashes to the same id, so repeated reports of one cause share an id
        // across windows. Storing it on Shared lets NotifySaved resolve it.
        var cid = StableCorrelationId(cooldownKey);
        Shared._lastCid = cid;
        var extra = new Dictionary<string, string> { ["status"] = kind, ["reason"] = PrevSessionReason() };
        // "count" appears only when earlier reports were suppressed, and it carries how many.
        if (suppressed > 0) extra["count"] = suppressed.ToString();
        if (accountHash is not null) extra["accountIdHash"] = accountHash;
        SensorHub.Escalate(ErrorCode.PersistenceSaveFailed,
            screen, module, function, ErrorLevel.Error, error, correlationId: cid, extraTags: extra);
    }

    // 영속 머지 충돌 — 폴더·건수 정보를 실어 Escalate 로 발화한다.
    public static void MergeConflictDetected(string module, string function, string accountHash, string folderPaths, int conflictCount, int processedCount)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        // Merge conflicts skip the cooldown and take a fresh id on each call. They are escalated
        // at Info level.
        var cid = Guid.NewGuid().ToString();
        SensorHub.Escalate(ErrorCode.PersistenceMergeConflict,
            screen, module, function, ErrorLevel.Info, correlationId: cid,
            extraTags: new()
            {
                ["accountIdHash"] = accountHash,
                ["folder_paths"] = folderPaths,
                ["merge_conflict_count"] = conflictCount.ToString(),
                ["processed_count"] = processedCount.ToString()
            });
    }

    public static void FetchFailed(string module, string op, string function, Exception error, string? accountHash = null)
    {
        var kind = SqliteStatusOf(error);
        // The fetch key uses op rather than function, unlike the save key.
        var cooldownKey = $"fetch|{accountHash ?? "-"}|{op}|{kind}";
        if (!TryEnterPersistenceReport(cooldownKey, out var suppressed))
        {
            // 쿨다운 중에는 Verbose 로만 남긴다 — 중복 보고가 새 오류로 재상향되지 않게 한다.
            Log.Verbose("[PersistenceGuardSensor] FetchFailed 쿨다운 억제 — {Key} suppressed={Count}", cooldownKey, suppressed);
            return;
        }
        var screen = TelemetryRuntime.CurrentScreenName;
        var cid = StableCorrelationId(cooldownKey);
        var extra = new Dictionary<string, string> { ["op"] = op, ["status"] = kind, ["reason"] = PrevSessionReason() };
        if (suppressed > 0) extra["count"] = suppressed.ToString();
        if (accountHash is not null) extra["accountIdHash"] = accountHash;
        SensorHub.Escalate(ErrorCode.PersistenceFetchFailed,
            screen, module, function, ErrorLevel.Error, error, correlationId: cid, extraTags: extra);
    }

    // 부트 무결성 프로브(quick_check) 비정상 — 마이그레이션은 진행하고 원본 파일은 보존된다.
    public static void ProbeFailed(string label, string status, Exception? error = null)
    {
        // (label, status) 쿨다운 — 창 안에서 최초 1건만 보고하고, 나머지는 Verbose 로 억제 건수만 남긴다.
        var cooldownKey = $"probe|{label}|{status}";
        if (!TryEnterPersistenceReport(cooldownKey, out var suppressed))
        {
            Log.Verbose("[PersistenceGuardSensor] quick_check 쿨다운 억제 — {Key} suppressed={Count}", cooldownKey, suppressed);
            return;
        }
        // The Error log is written only when the cooldown admits the report.
        Log.Error(error, "[PersistenceGuardSensor] quick_check 프로브 비정상 — {Label} status={Status} (Migrate 는 진행, 파일 보존)", label, status);
        var screen = TelemetryRuntime.CurrentScreenName;
        // The id is hashed from the status alone, so two labels reporting the same status share
        // one correlation id while each is cooled down on its own key.
        var cid = StableCorrelationId($"probe|{status}");
        var extra = new Dictionary<string, string> { ["op"] = "quick_check", ["status"] = status, ["reason"] = PrevSessionReason() };
        if (suppressed > 0) extra["count"] = suppressed.ToString();
        SensorHub.Escalate(ErrorCode.PersistenceFetchFailed,
            screen, "Persistence", "QuickCheckProbe", ErrorLevel.Error, error, correlationId: cid, extraTags: extra);
    }

    // WAL 체크포인트 실패 — busy 건수를 extra 의 count 에 싣는다.
    public static void WalCheckpointFailed(string label, string status, int busy, Exception? error = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        // No cooldown applies, and every call escalates with a new id.
        var cid = Guid.NewGuid().ToString();
        SensorHub.Escalate(ErrorCode.PersistenceCheckpointFailed,
            screen, "Persistence", "CheckpointWal", ErrorLevel.Error, error, correlationId: cid,
            extraTags: new() { ["op"] = label, ["status"] = status, ["count"] = busy.ToString() });
    }

    public static void InitFailed(string reason, string function = "", Exception? error = null)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        // Escalated at Fatal level, with no correlation id and no cooldown.
        SensorHub.Escalate(ErrorCode.PersistenceInitFailed,
            screen, "PersistenceController", function, ErrorLevel.Fatal, error,
            extraTags: new() { ["reason"] = reason });
    }

    // Reset 실패 — NotifySaved 로 해소될 수 있도록 correlation id 를 남긴다.
    public static void ResetFailed(string reason, string function, Exception error)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        var cid = Guid.NewGuid().ToString();
        // Replaces any pending id, so an earlier save failure can no longer be resolved by
        // NotifySaved.
        Shared._lastCid = cid;
        SensorHub.Escalate(ErrorCode.PersistenceSaveFailed,
            screen, "PersistenceController", function, ErrorLevel.Error, error, correlationId: cid,
            extraTags: new() { ["reason"] = reason });
    }

    public static void NilAccess(string module, string function)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        // Unlike the other persistence reports, an empty screen name is mapped to "-" here and in
        // ContextNilAccess.
        SensorHub.Escalate(ErrorCode.PersistenceNilAccess,
            string.IsNullOrEmpty(screen) ? "-" : screen, module, function, ErrorLevel.Error,
            extraTags: new() { ["reason"] = "PersistenceController 없음" });
    }

    public static void ContextNilAccess(string module, string function)
    {
        var screen = TelemetryRuntime.CurrentScreenName;
        SensorHub.Escalate(ErrorCode.PersistenceContextNil,
            string.IsNullOrEmpty(screen) ? "-" : screen, module, function, ErrorLevel.Error,
            extraTags: new() { ["reason"] = "viewContext 없음" });
    }

    // 초기화 성공은 Verbose 로만 기록한다.
    public static void InitSucceeded(string function = "")
        => Log.Verbose("✅ [PersistenceGuardSensor] CoreData 초기화 성공 ({Function})", function);
}
