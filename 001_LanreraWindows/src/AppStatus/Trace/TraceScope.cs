/*
 * Times one span of work from construction to Dispose. It collects a status, an error code and a
 * capped set of small attributes, all guarded by one per-scope lock. Each scope links to the scope
 * it was opened inside. A depth counter brackets time spent waiting on the user. Dispose runs
 * once, freezes the elapsed time, calls LanreraTrace.Restore and sends a TraceSpanRecord to
 * NotifyEnded; SnapshotOpen builds the same record for a span that is still running.
 */
using System.Diagnostics;
using System.Threading;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>
/// One timed unit of work with status, code and a bounded set of attributes.
/// </summary>
public sealed class TraceScope : IDisposable
{
    /// <summary>
    /// String attributes, other non-primitive values and codes all pass through Clip with this
    /// length.
    /// </summary>
    public const int MaxAttrChars = 120;
    /// <summary>
    /// Counts distinct keys; once reached, new keys are ignored, but existing keys can still be
    /// overwritten.
    /// </summary>
    public const int MaxAttrs = 16;

    private readonly TraceScope? _outer;
    private readonly long _startTs;
    private readonly object _gate = new();
    private Dictionary<string, object?>? _attrs;
    /// <summary>
    /// A value of -1 means the scope is still running, so ElapsedMs reads the live stopwatch until
    /// Dispose stores the final value.
    /// </summary>
    private long _elapsedMs = -1;
    private int _disposed;

    internal TraceScope(string traceId, string spanId, string? parentSpanId, string name, TraceScope? outer, bool isLocalRoot)
    {
        TraceId = traceId;
        SpanId = spanId;
        ParentSpanId = parentSpanId;
        Name = name;
        StartedUtc = DateTime.UtcNow;
        IsLocalRoot = isLocalRoot;
        // A scope with no outer scope, or one marked as a local root, uses its own span id. Any
        // other scope copies its outer scope's value, so a whole nested chain reports the same
        // local root.
        LocalRootSpanId = isLocalRoot || outer is null ? spanId : outer.LocalRootSpanId;

        _outer = outer;
        _startTs = Stopwatch.GetTimestamp();
    }

    public string TraceId { get; }
    public string SpanId { get; }
    public string? ParentSpanId { get; }
    public string Name { get; }
    public DateTime StartedUtc { get; }
    public bool IsLocalRoot { get; }
    public string LocalRootSpanId { get; }
    internal TraceScope? Outer => _outer;

    public string Status { get; private set; } = "ok";
    public string? Code { get; private set; }
    public long ElapsedMs => _elapsedMs >= 0
        ? _elapsedMs
        : (long)Stopwatch.GetElapsedTime(_startTs).TotalMilliseconds;
    public bool IsEnded => Volatile.Read(ref _disposed) == 1;

    /// <summary>Non-zero while a user wait bracket is open on this scope.</summary>
    private int _userWaits;
    private long _userWaitStartTs;
    private long _userWaitMs;
    public bool IsUserWaiting => Volatile.Read(ref _userWaits) > 0;
    public long UserWaitMs
    {
        get
        {
            lock (_gate)
            {
                var live = _userWaits > 0
                    ? (long)Stopwatch.GetElapsedTime(_userWaitStartTs).TotalMilliseconds
                    : 0;
                return _userWaitMs + live;
            }
        }
    }
    internal void EnterUserWait(long timestamp)
    {
        lock (_gate)
        {
            // Only the outermost of nested enters records the start time; inner enters just raise
            // the depth.
            if (_userWaits++ == 0)
                _userWaitStartTs = timestamp;
        }
    }
    internal void ExitUserWait(long timestamp)
    {
        lock (_gate)
        {
            if (_userWaits == 0)
                return;
            if (--_userWaits > 0)
                return;

            // Converts stopwatch ticks to milliseconds. At a frequency of 10,000,000 ticks per
            // second, a gap of 25,000,000 ticks gives 2,500 ms. A negative gap adds nothing.
            var elapsed = (long)((timestamp - _userWaitStartTs) * 1000.0 / Stopwatch.Frequency);
            _userWaitMs += Math.Max(0, elapsed);
            _attrs ??= new Dictionary<string, object?>(StringComparer.Ordinal);
            // Applies the same key cap as Set, so when the attributes are already full without
            // this key, the total is kept only in _userWaitMs.
            if (_attrs.Count < MaxAttrs || _attrs.ContainsKey("user_wait_ms"))
                _attrs["user_wait_ms"] = _userWaitMs;
        }
    }

    /// <summary>
    /// Set once an open row was reported for this span, so it is reported at most once.
    /// </summary>
    private int _openReported;

    /// <summary>True on the first call only; later calls return false so no second open row is queued.</summary>
    internal bool TryMarkOpenReported() => Interlocked.Exchange(ref _openReported, 1) == 0;

    internal TraceSpanRecord SnapshotOpen(string code, string status = "error")
    {
        // Works on a copy of Attrs, so the open marker and wait values never land in the scope's
        // own attributes. The wait total here includes any wait still in progress.
        var attrs = new Dictionary<string, object?>(Attrs, StringComparer.Ordinal) { ["open"] = true };
        if (IsUserWaiting)
            attrs["user_waiting"] = true;
        var waitMs = UserWaitMs;
        if (waitMs > 0)
            attrs["user_wait_ms"] = waitMs;

        return new TraceSpanRecord(
            StartedUtc, TraceId, SpanId, ParentSpanId, Name,
            TraceStatus.IsKnown(status) ? status : "error", ElapsedMs,
            Clip(code), attrs, IsLocalRoot, LocalRootSpanId);
    }

    public void SetStatus(string status, string? code = null)
    {
        if (!TraceStatus.IsKnown(status))
            return;
        lock (_gate)
        {
            Status = status;
            if (code is not null)
                Code = Clip(code);
        }
    }

    public void Fail(string code) => SetStatus("error", code);

    public void Set(string key, object? value)
    {
        if (string.IsNullOrEmpty(key) || value is null)
            return;

        // Bools and primitive numbers are kept as they are; every other value is reduced to its
        // clipped ToString text.
        var safe = value is string s ? Clip(s) : (value is bool or int or long or double or float or short or byte ? value : Clip(value.ToString() ?? string.Empty));

        lock (_gate)
        {
            _attrs ??= new Dictionary<string, object?>(StringComparer.Ordinal);
            if (_attrs.Count >= MaxAttrs && !_attrs.ContainsKey(key))
                return;
            _attrs[key] = safe;
        }
    }

    public IReadOnlyDictionary<string, object?> Attrs
    {
        get
        {
            lock (_gate)
                return _attrs is null
                    ? new Dictionary<string, object?>()
                    : new Dictionary<string, object?>(_attrs);
        }
    }

    public void Dispose()
    {
        // Exchange makes any second Dispose, even from another thread, return without restoring or
        // notifying again.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        _elapsedMs = (long)Stopwatch.GetElapsedTime(_startTs).TotalMilliseconds;
        LanreraTrace.Restore(this, _outer);

        try
        {
            string status;
            string? code;
            lock (_gate)
            {
                status = Status;
                code = Code;
            }
            // Status and code are read together under the lock, so a concurrent SetStatus cannot
            // mix the status of one call with the code of another.
            LanreraTrace.NotifyEnded(new TraceSpanRecord(
                StartedUtc, TraceId, SpanId, ParentSpanId, Name, status,
                _elapsedMs, code, Attrs, IsLocalRoot, LocalRootSpanId));
        }
        catch
        {
            // A diagnostics notify subscriber must never throw out of a using-block's Dispose.
        }
    }

    private static string? Clip(string? s) => TextClip.Prefix(s, MaxAttrChars);
}
