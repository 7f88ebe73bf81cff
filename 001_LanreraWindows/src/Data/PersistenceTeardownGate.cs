using System;
using System.Threading;

namespace Lanrera.Windows.Data;

/// <summary>
/// Process-wide gate that lets local-database persistence be started, drained and bypassed.
/// <para>
/// Three operations:
/// </para>
/// <list type="bullet">
/// <item><see cref="TryBeginSave()"/> — "may a persist run now?": refuse new saves once teardown
/// begins, and count active ones.</item>
/// <item><see cref="BeginTeardownAndDrain"/> — "have all in-flight persists finished?": block
/// until they have or the timeout elapses.</item>
/// <item><see cref="BeginLocalStateWipe"/> — "hand the store over for deletion": flags that the
/// stores, once closed, are about to be deleted.</item>
/// </list>
/// </summary>
public static class PersistenceTeardownGate
{
    private static readonly object _lock = new();
    private static bool _tearingDown;
    /// <summary>
    /// Guarded by _lock; Monitor.Wait and PulseAll on this same object carry the drain handshake.
    /// </summary>
    private static int _activeSaves;
    private static bool _wipingLocalState;

    // The save attempts each store refused since the gate last went live. Reset() returns
    // these and then clears them.
    private static int _skippedEmail;
    private static int _skippedUser;
    private static int _skippedWorkflow;
    private static int _skippedOther;

    /// <summary>
    /// Asks to proceed with one persist. Returns <c>false</c> once teardown has begun — the
    /// caller must then skip the persist.
    /// When this returns <c>true</c>, the caller owns a slot it must release via
    /// <see cref="EndSave"/> when the persist finishes.
    /// </summary>
    public static bool TryBeginSave() => TryBeginSave(GateStore.Other);

    /// <summary>
    /// Per-store form of <see cref="TryBeginSave()"/>: a refusal counts under its store's
    /// slot, which the next <see cref="Reset"/> returns.
    /// </summary>
    public static bool TryBeginSave(GateStore store)
    {
        lock (_lock)
        {
            if (_tearingDown)
            {
                // Refusals are tallied under the lock, so a count and the Reset that reads it
                // cannot interleave.
                switch (store)
                {
                    case GateStore.Email: Interlocked.Increment(ref _skippedEmail); break;
                    case GateStore.User: Interlocked.Increment(ref _skippedUser); break;
                    case GateStore.Workflow: Interlocked.Increment(ref _skippedWorkflow); break;
                    default: Interlocked.Increment(ref _skippedOther); break;
                }
                return false;
            }
            // A slot is taken only while the gate is open, so every true result must be paired
            // with exactly one EndSave.
            _activeSaves++;
            return true;
        }
    }

    /// <summary>
    /// Releases the slot taken by <see cref="TryBeginSave()"/>. Must be called exactly once per
    /// successful <see cref="TryBeginSave()"/>, once the persist has finished — including on
    /// its exception path.
    /// </summary>
    public static void EndSave()
    {
        lock (_lock)
        {
            // The floor at zero stops an extra EndSave from driving the count negative, which
            // would leave a later drain seeing no active saves while one is running.
            if (_activeSaves > 0)
                _activeSaves--;
            // Only the last save out wakes the drainer; waking it earlier would just make it loop
            // again.
            if (_activeSaves == 0)
                Monitor.PulseAll(_lock);
        }
    }

    /// <summary>
    /// Closes the gate to new saves and blocks until every save that was already in flight has
    /// finished, or <paramref name="timeoutMs"/> elapses. Returns <c>true</c> when the stores
    /// are idle at return.
    /// <para>
    /// A timed-out wait does NOT reopen the gate; only <see cref="Reset"/> does.
    /// </para>
    /// </summary>
    public static bool BeginTeardownAndDrain(int timeoutMs = 2000)
    {
        lock (_lock)
        {
            // The flag is set under the same lock that TryBeginSave takes, so once it is set no
            // save can slip in between the check and the wait.
            _tearingDown = true;
            var remaining = timeoutMs;
            // The loop re-checks the count after each wakeup, because a pulse from Reset or a
            // spurious wakeup does not mean every save has ended.
            while (_activeSaves > 0)
            {
                // A zero or negative timeout with saves in flight returns false at once without
                // waiting.
                if (remaining <= 0)
                    return false;
                var before = Environment.TickCount64;
                var pulsed = Monitor.Wait(_lock, remaining);
                // Monitor.Wait gives up the lock while parked, so EndSave can get in; the elapsed
                // time is subtracted so that repeated wakeups still fit inside one overall
                // timeout. With 2000 ms and a pulse after 1500 ms, the next wait gets only 500 ms.
                remaining -= (int)(Environment.TickCount64 - before);
                // A timed-out wait leaves the gate closed and the remaining saves still counted;
                // their later EndSave calls keep decrementing toward zero.
                if (!pulsed && _activeSaves > 0)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Declares that the local stores are being handed over for DELETION as well as
    /// flush. Call it after <see cref="BeginTeardownAndDrain"/> and before the stores are closed.
    /// <para>
    /// The flag stays set until the next <see cref="Reset"/>.
    /// </para>
    /// </summary>
    public static void BeginLocalStateWipe()
    {
        lock (_lock)
            _wipingLocalState = true;
    }

    /// <summary>
    /// Reopens the gate after a teardown completes, so the in-memory state of the new session
    /// is writable again. Must only be called once every store has been closed.
    /// <para>
    /// Returns — and clears — the per-store save refusals accumulated since the gate last went
    /// live (<see cref="SkippedSaves"/>).</para>
    /// </summary>
    public static SkippedSaves Reset()
    {
        lock (_lock)
        {
            _tearingDown = false;
            _wipingLocalState = false;
            // Counts from saves still running across a timed-out drain are dropped here, so their
            // later EndSave calls hit the zero floor instead of going negative.
            _activeSaves = 0;
            Monitor.PulseAll(_lock); // release any drain waiter still parked on a timed-out drain
            return new SkippedSaves(
                Email: Interlocked.Exchange(ref _skippedEmail, 0),
                User: Interlocked.Exchange(ref _skippedUser, 0),
                Workflow: Interlocked.Exchange(ref _skippedWorkflow, 0),
                Other: Interlocked.Exchange(ref _skippedOther, 0));
        }
    }

    /// <summary>Snapshot of whether teardown is in progress. Diagnostic and test aid — callers
    /// should rely on the atomic <see cref="TryBeginSave()"/> / <see cref="BeginTeardownAndDrain"/>
    /// sequence rather than read this and branch.</summary>
    public static bool IsTearingDown
    {
        get { lock (_lock) return _tearingDown; }
    }

    /// <summary>Whether <see cref="BeginLocalStateWipe"/> has been declared since the last
    /// <see cref="Reset"/> — i.e. the stores, once closed, will be handed over for deletion.
    /// See <see cref="BeginLocalStateWipe"/>.</summary>
    public static bool IsWipingLocalState
    {
        get { lock (_lock) return _wipingLocalState; }
    }
}

/// <summary>
/// Per-store save refusals accumulated since the gate last went live.
/// </summary>
public readonly record struct SkippedSaves(int Email, int User, int Workflow, int Other)
{
    /// <summary>Sum of all per-store refusals.</summary>
    public int Total => Email + User + Workflow + Other;
}

/// <summary>
/// Tallies from one schema reconciliation pass.
/// </summary>
public sealed record SchemaReconcileReport(int Tables, int Columns, int Indexes, int Failed)
{
    /// <summary>Whether the pass added any tables, columns or indexes.</summary>
    public bool Any => Tables + Columns + Indexes > 0;
}
