using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Imap;

/// <summary>
/// Decides WHICH of the INBOX headers the session just learned about are
/// actually new mail – rather than mail the user had already seen.
///
/// The app's local INBOX cache can be wiped, so a diff against that cache
/// could report the mailbox's entire contents as "new". Instead, the
/// notifiable set is the set of UIDs never presented as new before – kept in
/// a per-account record on disk that survives cache wipes. The first session
/// deliberately notifies nothing: it only seeds the record.
///
/// The boundary is an explicit seed FLAG, not the record being empty:
/// once mail has been forgotten again, an empty record can no longer mean
/// "first session", so emptiness would re-seed – and silently drop – any
/// genuinely new mail that arrived after it.
/// </summary>
public sealed class NewMailSeenTracker
{
    /// <summary>
    /// One tracker per process. The constructor loads the current account's record and follows
    /// account switches.
    /// </summary>
    public static NewMailSeenTracker Shared { get; } = new();

    /// <summary>
    /// Upper bound on the record. Past the cap the oldest entries go; the
    /// trade is that a UID observed that far in the past is reported as new
    /// again if it is ever presented again.
    /// </summary>
    internal const int MaxObserved = 20_000;

    internal static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(2);

    private const string FileName = "newmail-seen.json";
    /// <summary>
    /// Membership test for "already presented". It always holds the same ids as _order.
    /// </summary>
    private readonly HashSet<string> _observed = [];

    // Insertion order, same membership as _observed, kept so the cap drops
    // the oldest and nothing else and the snapshot stays in seen order.
    private readonly List<string> _order = [];
    private readonly object _gate = new();

    // Serializes writes of the file: _gate is taken only to snapshot, and the
    // write runs outside _gate so a slow write doesn't stall callers.
    private readonly object _writeGate = new();
    /// <summary>
    /// _seeded is the first-session boundary. It is set only by Load or SeedIfNeeded, never
    /// inferred from _observed being empty.
    /// </summary>
    private bool _seeded;
    private bool _dirty;
    private bool _saveArmed;
    private Timer? _saveTimer;

    private string _path;

    private NewMailSeenTracker()
    {
        _path = AccountDataFolder.PathFor(FileName);
        Load();
        AccountDataFolder.Subscribe(this, static s => s.ReloadForAccount());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    // Each account keeps its own record: pending changes are written to the
    // previous account's file first, then the state is cleared and the new
    // account's record is loaded.
    private void ReloadForAccount()
    {
        // _writeGate is taken before _gate, the same order FlushCore uses. Flushing first writes
        // pending ids to the old account's path before _path changes.
        lock (_writeGate)
        {
            FlushCore();
            lock (_gate)
            {
                _observed.Clear();
                _order.Clear();
                _seeded = false;
                _dirty = false;
                _path = AccountDataFolder.PathFor(FileName);
            }
        }
        // Load runs outside both locks. Until it finishes, _seeded is false, so ConsiderNew
        // returns nothing for the new account.
        Load();
    }

    /// <summary>
    /// True once this machine has been shown what the mailboxes contain:
    /// a delivery notifies only from the turn after.
    /// </summary>
    public bool IsSeeded
    {
        get
        {
            lock (_gate)
            {
                return _seeded;
            }
        }
    }

    /// <summary>
    /// Loads the observed set from disk. A readable record means the
    /// tracker is seeded, so a wiped INBOX cache does not make the next
    /// delivery look like a first session.
    /// </summary>
    private void Load()
    {
        try
        {
            var path = _path;
            if (!File.Exists(path)) return;
            var data = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            // A file holding JSON null leaves the tracker unseeded, as if there were no record.
            if (data is null) return;
            lock (_gate)
            {
                _observed.Clear();
                _order.Clear();
                foreach (var id in data) AddObserved(id);
                // An oversized file is cut to MaxObserved on load. The trimmed state is not marked
                // dirty, so the file keeps its extra entries until the next save.
                TrimObserved();
                // An existing record that reads as an empty list still counts as seeded.
                _seeded = true;
            }
        }
        catch (Exception error)
        {
            // The record is unreadable: treat as a first session.
            Log.Warning("[NewMailSeen] 기록 읽기 실패 — 다시 시드한다 code={Code}", error.GetType().Name);
        }
    }

    // Write-behind: marks the record dirty and arms a one-shot timer that
    // flushes after SaveDelay. Called under _gate.
    private void ScheduleSave()
    {
        _dirty = true;
        // While a save is armed, later changes only set _dirty. The pending flush picks them up,
        // so saves are batched.
        if (_saveArmed) return;
        _saveArmed = true;
        _saveTimer ??= CreateTimer();
        _saveTimer.Change(SaveDelay, System.Threading.Timeout.InfiniteTimeSpan);
    }

    private Timer CreateTimer()
    {
        // A Timer captures ExecutionContext; suppress its flow so the callback
        // doesn't carry the creating caller's context. ScheduleSave runs under
        // _gate, so no two CreateTimer calls race here — every later
        // ScheduleSave reuses this timer.
        if (ExecutionContext.IsFlowSuppressed())
            return new Timer(static s => ((NewMailSeenTracker)s!).Flush(), this,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        using (ExecutionContext.SuppressFlow())
            return new Timer(static s => ((NewMailSeenTracker)s!).Flush(), this,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }
    public void Flush()
    {
        lock (_writeGate)
        {
            FlushCore();
        }
    }

    // Caller holds _writeGate. _gate only around the snapshot – the write
    // runs outside _gate so a slow write doesn't stall callers.
    private void FlushCore()
    {
        string path;
        string[] ids;
        lock (_gate)
        {
            // Disarming first lets a change made after this snapshot schedule a new save.
            _saveArmed = false;
            _saveTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            if (!_dirty) return;
            _dirty = false;
            path = _path;
            // The ids are copied under _gate so the write sees a consistent list while callers
            // keep changing _order.
            ids = [.. _order]; // seen order
        }
        try
        {
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(ids));
        }
        catch (Exception error)
        {
            // Keep _dirty, but only for the path this snapshot was taken of: a
            // write for the account being left must not hand its record to the
            // account being entered.
            lock (_gate)
            {
                // If the account switched during the write, _path differs, and the failed write is
                // not retried against the new account's file.
                if (string.Equals(path, _path, StringComparison.Ordinal))
                    _dirty = true;
            }
            Log.Warning("[NewMailSeen] 기록 쓰기 실패 — 메모리 상태로 계속 code={Code} ids={Count}",
                error.GetType().Name, ids.Length);
        }
    }

    private void AddObserved(string id)
    {
        if (!string.IsNullOrEmpty(id) && _observed.Add(id))
            _order.Add(id);
    }

    // Oldest-first removal; the record is a set an observation enters once,
    // so removal by value never picks the wrong copy of a duplicate.
    private void TrimObserved()
    {
        // Example: with 20,005 entries, the 5 oldest are dropped from both collections.
        var excess = _order.Count - MaxObserved;
        if (excess <= 0) return;
        foreach (var dropped in _order.GetRange(0, excess))
            _observed.Remove(dropped);
        _order.RemoveRange(0, excess);
        Log.Information("[NewMailSeen] 기록 상한 — 오래된 {Count}개 뺌 max={Max}", excess, MaxObserved);
    }

    /// <summary>
    /// Removes the given ids from the record so they can be reported as new
    /// again. Returns how many were removed; when any were, the record is
    /// written at once.
    /// </summary>
    public int Forget(IReadOnlyCollection<string> ids)
    {
        var removed = 0;
        lock (_gate)
        {
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (_observed.Remove(id)) removed++;
            }
            if (removed == 0) return 0;
            // Rebuilds _order from the set, so it stays aligned with _observed after removals.
            _order.RemoveAll(id => !_observed.Contains(id));
            _dirty = true;
        }
        // Forget writes immediately instead of through the timer, so forgotten ids stay forgotten
        // even if the process ends before a delayed save.
        Flush();
        return removed;
    }

    /// <summary>
    /// The first delivery of a session records what is there without
    /// announcing any of it. Does nothing once seeded.
    /// </summary>
    public void SeedIfNeeded(IReadOnlyCollection<string> ids)
    {
        lock (_gate)
        {
            // Already seeded: nothing changes, so nothing is scheduled.
            if (_seeded) return;
            // An empty snapshot seeds nothing, so a later non-empty delivery
            // still gets to seed the record.
            if (ids.Count == 0) return;
            foreach (var id in ids) AddObserved(id);
            TrimObserved();
            _seeded = true;
            ScheduleSave();
        }
    }

    /// <summary>
    /// Commits every observed id, returning the unseen subset still to notify.
    /// Returns nothing until the record has been seeded.
    /// </summary>
    public IReadOnlyList<string> ConsiderNew(IReadOnlyCollection<string> ids)
    {
        lock (_gate)
        {
            if (!_seeded) return [];
            // Duplicates in ids all pass this filter, but AddObserved adds each id once. The
            // returned list can still repeat an id.
            var fresh = ids.Where(id => !string.IsNullOrEmpty(id) && !_observed.Contains(id)).ToList();
            if (fresh.Count > 0)
            {
                foreach (var id in fresh) AddObserved(id);
                TrimObserved();
                ScheduleSave();
            }
            // Fresh ids are committed before the caller announces them, so a failed announcement
            // is never retried as new.
            return fresh;
        }
    }
}
