using System.Diagnostics;

namespace Lanrera.Windows.AppStatus.Trace;

/// <summary>
/// Closes the user-wait brackets of several scopes together; ending it once exits the wait on every member.
/// </summary>
public sealed class UserWaitScope : IDisposable
{
    private readonly IReadOnlyList<TraceScope> _chain;
    private int _done;

    internal UserWaitScope(IReadOnlyList<TraceScope> chain) => _chain = chain;

    internal int Count => _chain.Count;

    public void Dispose() => End(Stopwatch.GetTimestamp());

    internal void End(long timestamp)
    {
        // End runs once, so a second Dispose cannot exit the waits again and lose nested counts.
        if (Interlocked.Exchange(ref _done, 1) == 1)
            return;

        foreach (var scope in _chain)
        {
            try
            {
                // All members use the same timestamp, so every scope in the chain closes its wait
                // at one instant.
                scope.ExitUserWait(timestamp);
            }
            catch
            {
                // A trace bookkeeping failure must not turn user-owned Dispose into an app crash.
            }
        }
    }
}
