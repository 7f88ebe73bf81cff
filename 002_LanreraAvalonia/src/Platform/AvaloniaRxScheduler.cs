/*
 * Runs Rx work on the Avalonia UI thread. The immediate overload runs inline when already on that
 * thread and otherwise posts to the dispatcher. The relative-time overload waits on a one-shot
 * DispatcherTimer, and the absolute-time overload turns its time into a relative delay. Each
 * returned disposable cancels work that has not started yet.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// 아발론 UI 스레드에서 작업을 돌리는 Rx 스케줄러다. UI 스레드에서 부르면 곧바로 실행하고, 아니면 디스패처에 올린다.
/// 지연 예약은 <c>DispatcherTimer</c>로 한다.
/// </summary>
public sealed class AvaloniaRxScheduler : IScheduler
{
    /// 상태를 두지 않으므로 하나면 된다.
    public static readonly AvaloniaRxScheduler Instance = new();

    private AvaloniaRxScheduler() { }

    public DateTimeOffset Now => DateTimeOffset.Now;

    public IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
    {
        if (Dispatcher.UIThread.CheckAccess()) return action(this, state);

        var d = new SingleAssignmentDisposable();
        Dispatcher.UIThread.Post(() =>
        {
            // If the caller disposes the handle before the posted callback runs, the action is
            // skipped.
            if (!d.IsDisposed) d.Disposable = action(this, state);
        });
        return d;
    }

    public IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
    {
        // Zero or negative delays skip the timer entirely.
        if (dueTime <= TimeSpan.Zero) return Schedule(state, action);

        var d = new SingleAssignmentDisposable();
        var timer = new DispatcherTimer { Interval = dueTime };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire only once.
            timer.Stop();
            if (!d.IsDisposed) d.Disposable = action(this, state);
        };
        timer.Start();
        // Disposing stops a pending timer as well as the action handle.
        return new CompositeDisposable(d, Disposable.Create(timer.Stop));
    }

    /// <summary>
    /// A time already past, say 2 s ago, gives a -2 s span and runs at once.
    /// </summary>
    public IDisposable Schedule<TState>(TState state, DateTimeOffset dueTime, Func<IScheduler, TState, IDisposable> action)
        => Schedule(state, dueTime - Now, action);
}
