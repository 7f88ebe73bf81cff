namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>
/// Local trace shaping for low-cost remote trace volume control.
///
/// This buffer lives between the span carrier and the forwarder: spans are
/// buffered per local root and decided when that root ends.
///
/// Keep rules:
/// - error trace — every buffered span is forwarded (capped per trace)
/// - ok trace whose name is an infra name (http.* / ws.*) — dropped
/// - any other ok trace — summary only: the root is kept with a `spans`
///   attribute counting its children
/// - standalone error span (nothing else buffered for it) — kept, rate
///   limited per name+code per window.
/// </summary>

public sealed class TraceSpanBuffer
{
    /// <summary>
    /// Cap on buffered spans per trace; error spans and the local root are still added past it, so
    /// only ok children are counted into Dropped.
    /// </summary>
    public const int MaxSpansPerTrace = 300;
    /// <summary>
    /// Once more traces than this are pending, the oldest other pending trace is evicted to make
    /// room.
    /// </summary>
    public const int MaxPendingTraces = 200;
    public const int StandaloneErrorsPerWindow = 5;
    public const string LongRunningStatus = "suspended";
    public const int MaxRecentRoots = 50;
    public const string OpenSpanCode = "open_span";
    public const string AppExitCode = "app_exit";
    public const string CrashCode = "crash";

    public static readonly TimeSpan PendingTtl = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Errors kept per (root name + code) per <see cref="StandaloneErrorWindow"/> window.
    /// </summary>
    public static readonly TimeSpan StandaloneErrorWindow = TimeSpan.FromMinutes(10);

    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by root name + "|" + code; holds the window start and how many standalone errors were
    /// allowed in it.
    /// </summary>
    private readonly Dictionary<string, (DateTime start, int count)> _standalone = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue makes the first OnSpanEnded call run a sweep straight away.
    /// </summary>
    private DateTime _lastSweep = DateTime.MinValue;
    private readonly Queue<RecentTraceRoot> _recent = new();

    public TraceSpanBuffer() { }

    /// <summary>The process-wide buffer every production carrier spans into.</summary>
    public static TraceSpanBuffer Shared { get; } = new();

    /// <summary>
    /// Internal so tests can inject a fixed clock; all ages and windows are measured against it.
    /// </summary>
    internal Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Where a kept batch goes. Invoked OUTSIDE the buffer lock.
    /// </summary>
    public Action<IReadOnlyList<TraceSpanRecord>>? Forward { get; set; }

    /// <summary>
    /// A point-in-time snapshot of currently running scopes. A long-running trace
    /// has no close event, so a crash kills it silently; snapshotting it on
    /// app.exit / crash is the only way it reaches the backend.
    /// </summary>
    public Func<IReadOnlyList<TraceScope>>? OpenRootsSource { get; set; }

    /// <summary>
    /// How long a running root may look "silent" before a sweep reports it as
    /// `open_span` instead of waiting for app.exit.
    /// Must stay well above normal per-action telemetry gaps.
    /// </summary>
    public static readonly TimeSpan OpenSpanReportAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Hard ceiling for keeping a running root's already-exported child spans
    /// while the root itself is still open (sweeps run at most once a minute, so this
    /// is a safety net against a lost close event, not a timing contract).
    /// Past it the pending children are dropped.
    /// </summary>
    public static readonly TimeSpan OpenRootPendingMaxAge = TimeSpan.FromHours(4);

    internal int PendingCount { get { lock (_gate) return _pending.Count; } }

    /// <summary>
    /// Hot path, called synchronously when a span ends.
    /// Never throws: a telemetry failure must not alter the caller's response or error.
    /// </summary>
    public void OnSpanEnded(TraceSpanRecord span)
    {
        List<TraceSpanRecord>? keep = null;
        try
        {
            DateTime now = Clock();
            lock (_gate)
            {
                // The sweep runs first, so a trace that has timed out is settled before this span
                // is looked up.
                keep = SweepLocked(now, force: false);

                string key = KeyOf(span);
                if (!_pending.TryGetValue(key, out var p) && span.IsLocalRoot)
                {
                    // Fast path: a root with no buffered children never touches _pending.
                    Append(ref keep, Decide(new Pending(now) { AnyError = span.Status == "error" }, span, now));
                }
                else
                {
                    // Reached for a child with no pending entry yet; a root found in _pending
                    // already has one.
                    if (p == null)
                    {
                        p = new Pending(now);
                        _pending[key] = p;
                        if (_pending.Count > MaxPendingTraces)
                            Append(ref keep, EvictOldestLocked(except: key));
                    }
                    if (span.Status == "error")
                        p.AnyError = true;
                    // Once the cap is hit, ok children are only counted, so 300 kept plus 40 late
                    // ok children gives Dropped = 40.
                    if (p.Spans.Count < MaxSpansPerTrace || span.Status == "error" || span.IsLocalRoot)
                        p.Spans.Add(span);
                    else
                        p.Dropped++;   // still counted toward the root's spans total
                    if (span.IsLocalRoot)
                    {
                        // Removed before Decide so the finished trace can never be swept or
                        // evicted again.
                        _pending.Remove(key);
                        Append(ref keep, Decide(p, span, now));
                    }
                }
            }
        }
        catch { keep = null; }
        // Forwarding happens outside the lock, so a slow or reentrant Forward cannot block other
        // spans or deadlock on _gate.
        Emit(keep);
    }

    /// <summary>Drop timed-out pending traces.</summary>
    public void Sweep(bool force = false)
    {
        List<TraceSpanRecord>? keep = null;
        try { lock (_gate) keep = SweepLocked(Clock(), force); }
        catch { keep = null; }
        Emit(keep);
    }

    /// <summary>
    /// Last-resort snapshot for <c>app.exit</c> / crash: force-snapshot every
    /// still-open tracked scope under <paramref name="code"/>, then drain everything
    /// buffered. Returns nothing if the lock is not taken within <paramref name="lockTimeout"/>.
    /// </summary>
    public IReadOnlyList<TraceSpanRecord> DrainForExit(string code, TimeSpan? lockTimeout = null)
    {
        bool lockTaken = false;
        try
        {
            // With no timeout given this waits forever; a crash handler should pass a bound so a
            // lock held elsewhere cannot hang shutdown.
            System.Threading.Monitor.TryEnter(_gate,
                lockTimeout ?? System.Threading.Timeout.InfiniteTimeSpan, ref lockTaken);
            if (!lockTaken) return Array.Empty<TraceSpanRecord>();
            DateTime now = Clock();
            List<TraceSpanRecord>? all = null;
            // Every still-open root is snapshotted under `code`, then all
            // pending traces are flushed.
            Append(ref all, OpenRootSnapshotsLocked(now, code, minAge: null));
            // Open roots are snapshotted before the forced sweep, so their pending children are
            // marked errored and then flushed with them.
            Append(ref all, SweepLocked(now, force: true));
            return all ?? (IReadOnlyList<TraceSpanRecord>)Array.Empty<TraceSpanRecord>();
        }
        catch { return Array.Empty<TraceSpanRecord>(); }
        finally { if (lockTaken) System.Threading.Monitor.Exit(_gate); }
    }

    /// <summary>Test/reset only. Forwards nothing.</summary>
    public void Clear()
    {
        // _lastSweep is reset as well, so the next span triggers a sweep again.
        try { lock (_gate) { _pending.Clear(); _standalone.Clear(); _recent.Clear(); _lastSweep = DateTime.MinValue; } }
        catch { }
    }

    /// <summary>
    /// Recently completed root traces, newest first. Bounded by <see cref="MaxRecentRoots"/>.
    /// </summary>
    public IReadOnlyList<RecentTraceRoot> RecentRoots()
    {
        // The queue holds oldest first, so Reverse gives newest first.
        try { lock (_gate) return _recent.Reverse().ToList(); }
        catch { return Array.Empty<RecentTraceRoot>(); }
    }

    private List<TraceSpanRecord>? Decide(Pending p, TraceSpanRecord root, DateTime now)
    {
        // Every decided root is recorded, including ones that end up dropped.
        RememberRecentLocked(root, now);
        if (p.AnyError)
        {
            // An error is the reason this trace exists — forward every buffered
            // span (capped).
            if (p.Spans.Count <= 1 && !AllowStandaloneError(root, now)) return new();
            var spans = p.Spans.Count > 0 ? p.Spans.ToList() : new List<TraceSpanRecord> { root };
            if (p.Dropped > 0)
            {
                // The root is swapped for a copy carrying dropped_spans; if the root is not in the
                // list nothing is tagged.
                int i = spans.FindIndex(s => ReferenceEquals(s, root));
                if (i >= 0) spans[i] = WithAttr(root, "dropped_spans", p.Dropped);
            }
            return spans;
        }
        // Ok trace: infra names are dropped; any other root is kept alone with its child count.
        if (!KeepsSummary(root.Name)) return new();
        return new() { WithChildCount(root, p) };
    }

    // Infra span names (http.* / ws.*) keep no summary for an ok trace.
    internal static bool KeepsSummary(string name) => !name.StartsWith("http.", StringComparison.Ordinal) && !name.StartsWith("ws.", StringComparison.Ordinal);
    // A root buffers under its own span id; a child buffers under its local root
    // when it carries one, otherwise under the parent span it names.
    internal static string KeyOf(TraceSpanRecord span) => span.TraceId + "|" + (span.IsLocalRoot ? span.SpanId : span.LocalRootSpanId ?? span.ParentSpanId ?? "-");
    /// <summary>
    /// Must give the same key as KeyOf(TraceSpanRecord) for a root, so open scopes can find their
    /// pending children.
    /// </summary>
    private static string KeyOf(TraceScope root) => root.TraceId + "|" + root.SpanId;

    private bool AllowStandaloneError(TraceSpanRecord root, DateTime now)
    {
        string key = root.Name + "|" + (root.Code ?? "-");
        // A window stamped in the future (clock stepped back) fails the now >= start test and
        // restarts the window instead of lasting forever.
        if (_standalone.TryGetValue(key, out var w) && now - w.start < StandaloneErrorWindow && now >= w.start)
        {
            if (w.count >= StandaloneErrorsPerWindow) return false;
            _standalone[key] = (w.start, w.count + 1);
            return true;
        }
        // Bounds the dictionary: once it holds more than 256 keys, every window is forgotten.
        if (_standalone.Count > 256) _standalone.Clear();   // degenerate key churn: start over
        _standalone[key] = (now, 1);
        return true;
    }

    private List<TraceSpanRecord>? SweepLocked(DateTime now, bool force)
    {
        // An unforced sweep runs at most once a minute; a clock that stepped back lets it run at
        // once.
        if (!force && now - _lastSweep < TimeSpan.FromMinutes(1) && now >= _lastSweep) return null;
        _lastSweep = now;
        List<TraceSpanRecord>? keep = null;

        // Only the periodic sweep reports long-running roots; a forced drain snapshots them itself
        // beforehand.
        if (!force)
            Append(ref keep, OpenRootSnapshotsLocked(now, code: OpenSpanCode, minAge: OpenSpanReportAge));

        // A root that is still running owns pending children that already ended;
        // keep such pending traces (bounded by OpenRootPendingMaxAge) so the
        // root's own end can join them.
        HashSet<string>? openRoots = force ? null : OpenRootKeysLocked();
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var (key, p) in _pending.ToList())
        {
            var age = now - p.CreatedUtc;
            // A future stamp (clock step) is not "in the future" forever: treat it as expired.
            if (!force && age < PendingTtl && age >= TimeSpan.Zero) continue;
            // A pending trace past PendingTtl is still kept while its root scope is open, up to
            // OpenRootPendingMaxAge.
            if (!force && age < OpenRootPendingMaxAge && openRoots != null
                && openRoots.Contains(key)) continue;
            _pending.Remove(key);
            // An expired trace is forwarded only if it saw an error.
            if (p.AnyError) Append(ref keep, p.Spans);
        }
        return keep;
    }

    /// <summary>
    /// Snapshots of registered scopes that never closed.
    ///
    /// <paramref name="minAge"/> != null = the mid-trace mode (periodic sweep):
    /// only a root that is not waiting on the user and has been running for
    /// >= minAge (user wait time excluded) is reported, at most once per root,
    /// with the long-running status and its pending child count.
    /// null = the shutdown mode: every open root is reported immediately under
    /// <paramref name="code"/> — a user-waiting root at app exit as cancelled,
    /// any other as error together with its pending children.
    /// </summary>
    private List<TraceSpanRecord>? OpenRootSnapshotsLocked(
        DateTime now, string code, TimeSpan? minAge)
    {
        var s = OpenRootsSource;
        if (s == null) return null;
        List<TraceSpanRecord>? all = null;
        foreach (var scope in s())
        {
            if (scope.IsEnded) continue;
            _pending.TryGetValue(KeyOf(scope), out var mine);
            if (minAge is { } age)
            {
                // User wait time is taken off the age: started 20 min ago with 8 min waiting is 12
                // min, under the 15 min limit.
                if (scope.IsUserWaiting || now - scope.StartedUtc - TimeSpan.FromMilliseconds(scope.UserWaitMs) < age
                    || !scope.TryMarkOpenReported())
                    continue;
                var snap = scope.SnapshotOpen(code, LongRunningStatus);
                int pending = mine == null ? 0 : mine.Spans.Count + mine.Dropped;
                (all ??= new()).Add(pending > 0 ? WithAttr(snap, "spans", pending) : snap);
                continue;
            }
            if (code == AppExitCode && scope.IsUserWaiting)
            {
                (all ??= new()).Add(scope.SnapshotOpen(code, "cancelled"));
                continue;
            }
            (all ??= new()).Add(scope.SnapshotOpen(code, "error"));
            // In shutdown mode children already buffered are moved into the output and the trace
            // is marked errored, so the forced sweep that follows does not send them twice.
            if (mine == null) continue;
            all.AddRange(mine.Spans);
            mine.Spans.Clear();
            mine.AnyError = true;
        }
        return all;
    }

    /// <summary>
    /// Trace+span keys of every running scope.
    /// Used by the time-based sweep to keep pending children of a root that is
    /// still legitimately running.
    /// </summary>
    private HashSet<string>? OpenRootKeysLocked()
    {
        // Any failure returns null, which stops open roots from protecting pending traces in this
        // sweep.
        try
        {
            var s = OpenRootsSource;
            if (s == null) return null;
            HashSet<string>? keys = null;
            foreach (var scope in s())
                if (!scope.IsEnded) (keys ??= new(StringComparer.Ordinal)).Add(KeyOf(scope));
            return keys;
        }
        catch { return null; }
    }

    private void RememberRecentLocked(TraceSpanRecord root, DateTime now)
    {
        // Ok ws.* roots stay out of the recent list; errored ones are kept
        // for crash correlation.
        if (root.Name.StartsWith("ws.", StringComparison.Ordinal) && root.Status != "error") return;
        _recent.Enqueue(new RecentTraceRoot(root.TraceId, root.Name, root.Status, root.Code, now));
        while (_recent.Count > MaxRecentRoots) _recent.Dequeue();
    }

    private List<TraceSpanRecord>? EvictOldestLocked(string except)
    {
        // Called only when the count is over MaxPendingTraces, so at least one other entry exists
        // and First cannot throw.
        var (_, p) = _pending.Where(kv => kv.Key != except).OrderBy(kv => kv.Value.CreatedUtc).First();
        // Looks the key up again by reference to the Pending value, since the tuple deconstruction
        // above discarded it.
        _pending.Remove(_pending.FirstOrDefault(kv => ReferenceEquals(kv.Value, p)).Key);
        // Evictions only happen for a flood of distinct pending traces. An
        // errored pending trace is still forwarded; an ok one is dropped outright.
        return p.AnyError ? p.Spans : null;
    }

    private void Emit(List<TraceSpanRecord>? keep)
    {
        if (keep is not { Count: > 0 }) return;
        // Exceptions from Forward are swallowed, so the hot path never throws.
        try { Forward?.Invoke(keep); } catch { }
    }

    private static void Append(ref List<TraceSpanRecord>? into, IEnumerable<TraceSpanRecord>? items)
    {
        if (items == null) return;
        (into ??= new()).AddRange(items);
    }

    private static TraceSpanRecord WithAttr(TraceSpanRecord s, string key, object value)
        => s with { Attrs = new Dictionary<string, object>(s.Attrs, StringComparer.Ordinal) { [key] = value } };

    private static TraceSpanRecord WithChildCount(TraceSpanRecord root, Pending p)
    {
        int children = p.Spans.Count(s => !ReferenceEquals(s, root)) + p.Dropped;
        // A root with no children is returned unchanged, with no spans attribute.
        return children <= 0 ? root : WithAttr(root, "spans", children);
    }

    private sealed class Pending
    {
        public Pending(DateTime createdUtc) { CreatedUtc = createdUtc; }
        public DateTime CreatedUtc { get; }
        public List<TraceSpanRecord> Spans { get; } = new();
        public bool AnyError { get; set; }
        public int Dropped { get; set; }
    }
}
