using System.Diagnostics;
using System.Text.Json;

namespace Lanrera.Windows.AppStatus;

/// <summary>
/// Detects whether the previous app session ended cleanly, so the next launch can emit a
/// <see cref="ErrorCode.SessionEnd"/> event with <c>recovered</c> (<c>crash</c> | <c>force_quit</c>).
/// </summary>
/// <remarks>
/// <para><b>Detection contract (next launch, in <see cref="Start"/>):</b>
/// <list type="number">
///   <item>If a tracker file exists, the previous session didn't mark itself clean.
///         If <c>pending_crash.json</c> is present the previous ending is labelled
///         <c>"crash"</c>; otherwise it is labelled <c>"force_quit"</c>.</item>
///   <item>A <see cref="ErrorCode.SessionEnd"/> event is emitted with
///         <c>recovered=&lt;kind&gt;</c>, <c>duration_ms</c> and <c>orphan_session_id=&lt;prev&gt;</c>
///         so an analyst can pair it against the earlier <c>session_start</c>.</item>
/// </list>
/// </para>
/// <para><see cref="MarkCleanShutdown"/> is the orderly close-time path.</para>
/// <para>The tracker file is local-only and never uploaded.</para>
/// </remarks>
public sealed class SessionLifecycleTracker
{
    public static readonly SessionLifecycleTracker Shared = new();
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Seven days, which is 604800 seconds.
    /// </summary>
    private static readonly TimeSpan OrphanMaxAge = TimeSpan.FromSeconds(7 * 24 * 3600);

    private static string TrackerFileUrl =>
        Path.Combine(TelemetryRuntime.AppSupportRoot, "session_tracker.json");
    private static string PendingCrashFileUrl =>
        Path.Combine(TelemetryRuntime.AppSupportRoot, "pending_crash.json");

    private System.Threading.Timer? _timer;
    private string? _currentSessionId;
    private DateTime? _startedAt;
    private volatile bool _lastSessionEndedDirty;
    private volatile string? _lastDirtyKind;
    private volatile PrevSessionVerdict _lastSessionVerdict;
    public bool LastSessionEndedDirty => _lastSessionEndedDirty;
    public string? LastDirtyKind => _lastDirtyKind;
    public PrevSessionVerdict LastSessionVerdict => _lastSessionVerdict;

    private SessionLifecycleTracker() { }

    /// <summary>
    /// Atomic file write of a JSON snapshot capturing the session's identity and the latest
    /// heartbeat. Validates a previous tracker (if any) into <see cref="LastSessionEndedDirty"/>
    /// before overwriting — by the time we get here the previous file is either gone (clean exit)
    /// or stale (orphan from a prior crash/kill).
    /// </summary>
    public void Start(string appSessionId)
    {
        // Orphan recovery has to run before the new snapshot is written, or the previous session's
        // file would be overwritten without being read.
        lock (_ioLock)
        {
            RecoverOrphanIfPresentUnsafe(appSessionId);

            _currentSessionId = appSessionId;
            _startedAt = DateTime.UtcNow;

            // ApplicationSupport/ may not exist on first launch.
            try { Directory.CreateDirectory(Path.GetDirectoryName(TrackerFileUrl)!); }
            catch { /* fall through; write will surface the failure */ }

            WriteSnapshotUnsafe();
            // The first heartbeat comes 30 seconds after the write above, and then one follows
            // every 30 seconds.
            _timer = new System.Threading.Timer(_ =>
            {
                lock (_ioLock) { WriteSnapshotUnsafe(); }
            }, null, HeartbeatInterval, HeartbeatInterval);
        }

        // First-In emit stays outside the tracker lock so OTEL/storage writes don't double-lock.
        SensorHub.Resolve(
            ErrorCode.SessionStart,
            new ErrorContext(screen: "Launch", module: "AppLifecycle", function: "Start"),
            ErrorLevel.Info);
    }

    /// <summary>
    /// Stops the heartbeat and deletes the tracker file. Idempotent — safe to call from multiple
    /// shutdown paths.
    /// </summary>
    public void MarkCleanShutdown()
    {
        lock (_ioLock)
        {
            // Disposes the timer before deleting the file so a heartbeat cannot write the file
            // again afterwards; calling this twice is harmless.
            _timer?.Dispose();
            _timer = null;
            try { File.Delete(TrackerFileUrl); }
            catch { /* file may already be gone — and that's exactly the steady state */ }
        }
    }

    private void WriteSnapshotUnsafe()
    {
        // Before Start has run there is nothing to write.
        if (_currentSessionId == null || _startedAt == null)
        {
            return;
        }
        Snapshot snapshot = new()
        {
            AppSessionId = _currentSessionId,
            StartedAt = _startedAt.Value,
            LastTouch = DateTime.UtcNow
        };
        try
        {
            string json = JsonSerializer.Serialize(snapshot);
            Utilities.AtomicFile.WriteAllText(TrackerFileUrl, json);
        }
        catch (Exception ex)
        {
            // A missed write here shows up as a misclassified orphan next launch;
            // the exception class is logged for diagnosis.
            Serilog.Log.Debug("[SessionLifecycle] 추적 파일 저장 실패 — 다음 기록이 다시 쓴다 code={Code}",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Inspects the tracker file (if any) and labels the previous session:
    /// <list type="bullet">
    ///   <item><c>pending_crash.json</c> present → recovered=<c>"crash"</c></item>
    ///   <item>file exists otherwise → recovered=<c>"force_quit"</c></item>
    /// </list>
    /// Soft-cap age at <see cref="OrphanMaxAge"/> — files older than 7 days are deleted instead
    /// of reported (forgotten machines should not flood the dedicated bucket).
    /// </summary>
    private void RecoverOrphanIfPresentUnsafe(string newSessionId)
    {
        Snapshot? prev;
        try
        {
            // The verdict is set only on this path and on the dirty path; the unreadable, null,
            // self and expired cases leave it as it was.
            if (!File.Exists(TrackerFileUrl))
            {
                // No tracker file is only a confident "previous run ended cleanly"
                // when there IS a prior run to remember. On a first launch the file is
                // also absent, so the verdict stays Unknown there.
                _lastSessionVerdict = HasPriorRunFootprint()
                    ? PrevSessionVerdict.Clean
                    : PrevSessionVerdict.Unknown;
                return;
            }
            string raw = File.ReadAllText(TrackerFileUrl);
            prev = JsonSerializer.Deserialize<Snapshot>(raw);
        }
        catch
        {
            return;
        }

        if (prev == null)
        {
            return;
        }

        // Self-pollution guard: a file for our own sessionId is not an orphan.
        if (prev.AppSessionId == newSessionId)
        {
            return;
        }

        // Age is measured from StartedAt, not LastTouch, so a long session that ended recently can
        // still be older than the cap.
        if (DateTime.UtcNow - prev.StartedAt > OrphanMaxAge)
        {
            try { File.Delete(TrackerFileUrl); }
            catch { /* nothing we can do */ }
            return;
        }

        string pendingUrl = PendingCrashFileUrl;
        // The pending-crash file is only checked here and never deleted here.
        string kind = File.Exists(pendingUrl) ? "crash" : "force_quit";

        _lastSessionEndedDirty = true;
        _lastDirtyKind = kind;
        _lastSessionVerdict = PrevSessionVerdict.Dirty;

        double durationMs = (prev.LastTouch - prev.StartedAt).TotalMilliseconds;
        // A LastTouch earlier than StartedAt, for example because of a clock change, gives 0
        // instead of a negative duration. The cast to int overflows once the duration passes about
        // 24.8 days.
        int durationMsInt = Math.Max(0, (int)durationMs);
        // Raise is called while the tracker lock is still held, because recovery runs inside the
        // lock taken in Start.
        SensorHub.Raise(
            ErrorCode.SessionEnd,
            new ErrorContext(screen: null, module: "SessionLifecycleTracker", function: "RecoverOrphan"),
            ErrorLevel.Info,
            tags: new Dictionary<string, string>
            {
                ["duration_ms"]      = durationMsInt.ToString(),
                ["recovered"]        = kind,
                ["orphan_session_id"]= prev.AppSessionId
            });

        try { File.Delete(TrackerFileUrl); }
        catch { /* nothing we can do */ }
    }

    /// <summary>
    /// True only when the per-user data root already existed before this process started — a real
    /// prior run without a tracker file can then be read as "clean shutdown". The check is
    /// side-effect-free (no <c>CreateDirectory</c>, no file create). The root's creation time is
    /// compared against this process's start time, so files written during this launch cannot
    /// count as evidence.
    /// </summary>
    private static bool HasPriorRunFootprint()
    {
        try
        {
            string root = TelemetryRuntime.AppSupportRoot;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return false;
            }
            using Process? current = Process.GetCurrentProcess();
            // A root created after this process started, by this launch, does not count as
            // evidence of an earlier run.
            return Directory.GetCreationTimeUtc(root) < current.StartTime.ToUniversalTime();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>What the previous session is known (observed rather than assumed) to have
    /// done about its own ending. Absence of the tracker file alone cannot decide this.</summary>
    public enum PrevSessionVerdict
    {
        Unknown,
        Clean,
        Dirty,
    }

    /// <summary>
    /// One lock serializes Start, the heartbeat and shutdown, so that file writes and deletes never
    /// interleave.
    /// </summary>
    private readonly object _ioLock = new();

    private sealed class Snapshot
    {
        // JsonPropertyName fixes the on-disk key names of the tracker file.
        [System.Text.Json.Serialization.JsonPropertyName("startedAt")]
        public DateTime StartedAt { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("lastTouch")]
        public DateTime LastTouch { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("appSessionId")]
        public string AppSessionId { get; set; } = "";
    }
}
