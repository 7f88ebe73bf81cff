/*
 * Keeps calendar sync working through failures with four parts. PendingOperationStore keeps a
 * queue of calendar operations in a JSON file, and each change loads, edits and rewrites the whole
 * file under one lock. A file that cannot be read is renamed aside before an empty queue is
 * returned. CalendarCircuitBreaker counts consecutive failures per key in memory and blocks a key
 * once it reaches the threshold, until the timeout passes. AdaptiveSyncPolicy picks a refresh
 * interval from the local hour and a saved recent-change count, and CalendarSyncProgress adds up
 * the status of each calendar.
 */
using System.Text.Json;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 오프라인 대기열.
/// </summary>
public sealed class PendingOperationStore
{
    /// <summary>
    /// An operation is dropped once its retry count reaches 5, and only the 5 newest quarantined
    /// copies are kept.
    /// </summary>
    private const int MaxRetries = 5;
    private const int MaxQuarantined = 5;

    private readonly string? _fixedPath;

    /// <summary>단위 검증용 — 실제 경로 대신 지정한 파일을 사용한다.</summary>
    internal PendingOperationStore(string path) => _fixedPath = path;
    /// <summary>
    /// The path is resolved on every access, so the test constructor can pin it to a fixed file.
    /// </summary>
    private string _path => _fixedPath ?? CalendarSyncPaths.File("pending-ops.json");
    private readonly object _lock = new();

    public PendingOperationStore() { }

    public void Enqueue(PendingOperationType type, RemindItem item, SidebarCalendarItem preferredCalendar,
        string? originalCalendarId = null, string? originalAccountEmail = null)
    {
        // Each public member does its whole load-edit-save inside this lock, so callers on the
        // same instance cannot overwrite each other's changes.
        lock (_lock)
        {
            var op = new PendingCalendarOperation
            {
                Type = type,
                Item = item,
                PreferredCalendar = preferredCalendar,
                OriginalCalendarId = originalCalendarId,
                OriginalAccountEmail = originalAccountEmail
            };
            var ops = LoadLocked();
            // This keeps at most one operation per item id and type: the newer payload replaces
            // the older one and moves to the end of the list.
            ops.RemoveAll(o => o.Item?.Id == item.Id && o.Type == type);
            ops.Add(op);
            SaveLocked(ops);
            Log.Information("[PendingOps] Enqueued {Type} for item {Id}", type, item.Id);
        }
    }

    public IReadOnlyList<PendingCalendarOperation> DequeueAll()
    {
        // Nothing is removed here; the caller must call Remove with each operation's Id once it
        // succeeds, or it will be returned again.
        lock (_lock) return LoadLocked();
    }

    public void Remove(string id)
    {
        lock (_lock) { var ops = LoadLocked(); ops.RemoveAll(o => o.Id == id); SaveLocked(ops); }
    }

    public void IncrementRetry(string id)
    {
        lock (_lock)
        {
            var ops = LoadLocked();
            var idx = ops.FindIndex(o => o.Id == id);
            // An unknown id changes nothing, but the list is still saved again below.
            if (idx >= 0)
            {
                // Starting from zero, the fifth call makes the count 5 and the operation is
                // dropped for good.
                ops[idx].RetryCount++;
                if (ops[idx].RetryCount >= MaxRetries)
                {
                    Log.Error("[PendingOps] Operation {Id} exceeded max retries, discarding", id);
                    ops.RemoveAt(idx);
                }
            }
            SaveLocked(ops);
        }
    }

    public bool IsEmpty { get { lock (_lock) return LoadLocked().Count == 0; } }
    /// <summary>
    /// A failed delete is only logged by CalendarSyncPaths, so the old queue can still be read
    /// afterwards.
    /// </summary>
    public void Clear() { lock (_lock) CalendarSyncPaths.Delete(_path); }

    private List<PendingCalendarOperation> LoadLocked()
    {
        // A missing file simply means an empty queue and is never quarantined.
        if (!File.Exists(_path)) return [];
        try
        {
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<List<PendingCalendarOperation>>(json) ?? [];
        }
        catch (Exception ex)
        {
            // 손상된 파일을 조용히 빈 목록으로 넘기면 오프라인 중 누적된 쓰기가 사라진다.
            // 본문은 일정 정보라 로그에는 예외 종류 이름만 남긴다.
            long bytes = -1;
            try { bytes = new FileInfo(_path).Length; }
            catch (Exception sizeEx) { Log.Debug("[PendingOps] 대기열 크기 읽기 실패 {Kind} — bytes=-1 로 두고 격리는 시도한다", sizeEx.GetType().Name); }

            // The unreadable file is moved first so the next SaveLocked cannot overwrite it with
            // the empty list.
            var quarantine = QuarantineCorruptLocked();
            Log.Error("[PendingOps] 대기열 읽기 실패 {Kind} bytes={Bytes} — 원본 격리 후 빈 대기열 (격리={Quarantine})",
                ex.GetType().Name, bytes, quarantine);
            return [];
        }
    }

    private string QuarantineCorruptLocked()
    {
        try
        {
            // UTC 라운드트립을 위해 'Z' 표시를 리터럴로 고정한다.
            var suffix = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'");
            // The suffix has fixed-width digits, so sorting names by ordinal descending puts the
            // newest first, and Skip(5) deletes everything older than the five newest.
            var corrupt = _path + ".corrupt-" + suffix;
            File.Move(_path, corrupt);
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                    foreach (var old in Directory.GetFiles(dir, Path.GetFileName(_path) + ".corrupt-*")
                                                 .OrderByDescending(f => f, StringComparer.Ordinal)
                                                 .Skip(MaxQuarantined))
                        File.Delete(old);
            }
            catch (Exception ex)
            {
                // 정리 실패는 격리 자체를 막지 않는다.
                Log.Debug("[PendingOps] 오래된 격리본 정리 실패 {Kind} — 남겨 둔다", ex.GetType().Name);
            }
            return Path.GetFileName(corrupt);
        }
        catch (Exception ex)
        {
            // This text is only used in the error log line; the unreadable file stays in place.
            return "실패 " + ex.GetType().Name;
        }
    }

    private void SaveLocked(List<PendingCalendarOperation> ops)
    {
        try
        {
            var json = JsonSerializer.Serialize(ops);
            Lanrera.Windows.Utilities.AtomicFile.WriteAllText(_path, json);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the caller goes on as if the change were on disk
            // even though it is lost.
            Log.Warning(ex, "[PendingOps] save failed");
        }
    }
}

/// <summary>원격 호출 실패 회로 차단기.</summary>
public sealed class CalendarCircuitBreaker
{
    private readonly Dictionary<string, CircuitState> _circuits = new();
    private readonly object _lock = new();
    private const int FailureThreshold = 5;
    private static readonly TimeSpan ResetTimeout = TimeSpan.FromSeconds(300);

    public bool ShouldAllow(string key)
    {
        lock (_lock)
        {
            // A key with no recorded failures or successes is always allowed.
            if (!_circuits.TryGetValue(key, out var state)) return true;
            switch (state.State)
            {
                case State.Closed: return true;
                case State.Open:
                    var last = state.LastFailure;
                    // Once at least 300 seconds have passed since the last failure, the circuit
                    // moves to half-open and lets a call through.
                    if (last != null && DateTime.UtcNow - last.Value > ResetTimeout)
                    {
                        state.State = State.HalfOpen;
                        Log.Debug("[CircuitBreaker] Circuit HALF-OPEN for {Key} — 한 번 다시 시도", KeyForLog(key));
                        return true;
                    }
                    return false;
                // Every call passes while half-open. One more failure pushes the count past the
                // threshold again and reopens the circuit with a new timestamp.
                case State.HalfOpen: return true;
                default: return true;
            }
        }
    }

    public void RecordSuccess(string key)
    {
        lock (_lock)
        {
            // 연속 실패를 겪었다가 풀렸다면 복구로 남겨 둔다. Closed 는 기본 레벨이라
            // 지원자가 복구 시점을 로그에서 못 찾는다.
            if (_circuits.TryGetValue(key, out var prior) && prior.ConsecutiveFailures > 0)
                Log.Information("[CircuitBreaker] Circuit CLOSED for {Key} — 직전 {N}번 실패 뒤 회복 (was={State})",
                    KeyForLog(key), prior.ConsecutiveFailures, prior.State);
            // Any success clears the failure count, the timestamp and the state at once.
            _circuits[key] = new CircuitState();
        }
    }

    // 키에 계정 이메일이 섞이므로 로그에 남길 때는 가린다.
    private static string KeyForLog(string key)
    {
        try { return Lanrera.Windows.ViewModels.LogPrivacy.MaskEmails(key); }
        catch (Exception ex) { return "(가림 실패 " + ex.GetType().Name + ")"; }
    }

    public void RecordFailure(string key)
    {
        lock (_lock)
        {
            if (!_circuits.TryGetValue(key, out var state))
            {
                state = new CircuitState();
                _circuits[key] = state;
            }
            state.ConsecutiveFailures++;
            state.LastFailure = DateTime.UtcNow;
            // For example, the fifth failure in a row opens the circuit, and each later failure
            // keeps it open and pushes back the reset window.
            if (state.ConsecutiveFailures >= FailureThreshold)
            {
                state.State = State.Open;
                Log.Information("[CircuitBreaker] Circuit OPEN for {Key} after {N} failures", KeyForLog(key), state.ConsecutiveFailures);
            }
        }
    }

    public void Reset(string key)
    {
        // After this the key behaves as if it had never been seen.
        lock (_lock) _circuits.Remove(key);
    }

    private sealed class CircuitState
    {
        public State State = State.Closed;
        public int ConsecutiveFailures;
        public DateTime? LastFailure;
    }

    public enum State { Closed, Open, HalfOpen }
}

/// <summary>
/// 백그라운드 갱신 간격 추천. 업무 시간 + 최근 변경 있을 때 빠르게.
/// 시각은 사용자 캘린더 문맥이므로 DateTime.Now(로컬 벽시계)로 판정한다.
/// </summary>
public static class AdaptiveSyncPolicy
{
    private static string RecentChangePath => CalendarSyncPaths.File("recent-change-count.txt");

    public static double RecommendedIntervalSeconds()
    {
        var hour = DateTime.Now.Hour;
        // Only the hour is compared, so 08:00 through 19:59 counts as work hours.
        var isWorkHour = hour is >= 8 and <= 19;
        var hasRecentActivity = ReadRecentChanges() > 0;
        // For example, 14:30 with a stored count of 3 gives 45 seconds, and 22:00 with 0 gives
        // 300.
        return (isWorkHour, hasRecentActivity) switch
        {
            (true, true) => 45,
            (true, false) => 90,
            (false, true) => 120,
            (false, false) => 300
        };
    }

    public static void RecordChanges(int count)
    {
        try { Lanrera.Windows.Utilities.AtomicFile.WriteAllText(RecentChangePath, count.ToString()); }
        catch (Exception ex)
        {
            // 다음 판정이 기본값으로 돌아가 갱신이 더 느리게 돌 수 있다. 일정 내용은 별개다.
            Log.Debug("[CalendarSync] 최근 변경 수 저장 실패 — 주기만 기본값 쪽으로 code={Code}", ex.GetType().Name);
        }
    }

    private static int ReadRecentChanges()
    {
        // A missing or unparseable file counts as 0, and a zero or negative count counts as no
        // recent activity.
        try { return File.Exists(RecentChangePath) && int.TryParse(File.ReadAllText(RecentChangePath), out var c) ? c : 0; }
        catch (Exception ex)
        {
            Log.Debug("[CalendarSync] 최근 변경 수 읽기 실패 — 0(활동 없음)으로 주기 판정 code={Code}", ex.GetType().Name);
            return 0;
        }
    }
}

/// <summary>갱신 진행 상태 추적.</summary>
public sealed class CalendarSyncProgress
{
    public List<CalendarStatus> Calendars { get; set; } = [];
    /// <summary>
    /// Set in UTC when the object is created.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;

    public int TotalChanged => Calendars.Sum(c => c.ChangedCount);
    public int CompletedCount => Calendars.Count(c => c.State == SyncStateKind.Completed);
    /// <summary>
    /// An empty list is never complete, and a Failed calendar never counts as completed, so one
    /// failure keeps this false.
    /// </summary>
    public bool IsComplete => Calendars.Count > 0 && CompletedCount == Calendars.Count;

    public sealed class CalendarStatus
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public SyncStateKind State { get; set; }
        public string Provider { get; set; } = "";
        public string? FailureMessage { get; set; }
        public int ChangedCount { get; set; }
    }

    public enum SyncStateKind { Pending, Syncing, Completed, Failed }
}
