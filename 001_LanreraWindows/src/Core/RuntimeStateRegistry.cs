using Serilog;

namespace Lanrera.Windows.Core;

/// <summary>
/// The one list of <see cref="ILogoutResettable"/> objects that logout and store teardown walk.
/// Entries are held weakly, so registering never keeps a screen or cache alive.
/// </summary>
public sealed class RuntimeStateRegistry
{
    public static RuntimeStateRegistry Shared { get; } = new();

    private readonly object _gate = new();
    private readonly List<WeakReference<ILogoutResettable>> _entries = new();

    /// <summary>Adds the object once; collected entries are pruned on each call.</summary>
    public void Register(ILogoutResettable state)
    {
        if (state is null) return;
        lock (_gate)
        {
            _entries.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _entries)
                if (w.TryGetTarget(out var t) && ReferenceEquals(t, state)) return;
            _entries.Add(new WeakReference<ILogoutResettable>(state));
        }
    }

    /// <summary>Asks every live entry to stop work that would still write into the closing stores.</summary>
    public void PrepareForStoreTeardown()
    {
        foreach (var state in Snapshot())
        {
            try { state.PrepareForStoreTeardown(); }
            catch (Exception ex) { Log.Warning(ex, "[RuntimeState] 저장소 닫기 준비 실패 state={State}", state.GetType().Name); }
        }
    }

    /// <summary>Resets every live entry for the logout scope; one failure does not stop the others.</summary>
    public void TeardownForLogout(LogoutResetScope scope)
    {
        var all = Snapshot();
        foreach (var state in all)
        {
            try { state.ResetForLogout(scope); }
            catch (Exception ex) { Log.Warning(ex, "[RuntimeState] 로그아웃 초기화 실패 state={State}", state.GetType().Name); }
        }
        Log.Information("[RuntimeState] 로그아웃 초기화 scope={Scope} count={Count}", scope, all.Count);
    }

    private List<ILogoutResettable> Snapshot()
    {
        lock (_gate)
        {
            var live = new List<ILogoutResettable>(_entries.Count);
            foreach (var w in _entries)
                if (w.TryGetTarget(out var t)) live.Add(t);
            return live;
        }
    }
}
