/*
 * Adapts Avalonia's UI-thread dispatcher to the app's IUiDispatcher contract. Synchronous calls
 * run inline when the caller is already on the UI thread and otherwise block on the dispatcher.
 * Posting calls queue the work at different priorities and return at once or with a Task.
 */
using System;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>Avalonia 의 <see cref="Dispatcher"/> 를 <see cref="IUiDispatcher"/> 로 감싼다.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    /// <summary>화면이 있는지 — <see cref="Application.Current"/> 의 수명 주기가 잡혔는지 본다.</summary>
    public bool HasUi
    {
        get
        {
            // Reading the lifetime is guarded, so a query made while Avalonia is not set up or is
            // tearing down answers false instead of throwing.
            try
            {
                return Application.Current?.ApplicationLifetime is not null;
            }
            catch
            {
                return false;
            }
        }
    }

    public bool IsOnUiThread => Dispatcher.UIThread.CheckAccess();

    public void Invoke(Action action)
    {
        // On the UI thread the action runs here directly; from any other thread the caller waits
        // until the UI thread has run it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }
        Dispatcher.UIThread.Invoke(action);
    }

    public T Invoke<T>(Func<T> func)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            return func();
        }
        return Dispatcher.UIThread.Invoke(func);
    }

    public void Post(Action action) => Dispatcher.UIThread.Post(action);

    public void PostIdle(Action action) => Dispatcher.UIThread.Post(action, DispatcherPriority.ApplicationIdle);

    public Task PostBackgroundAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action, DispatcherPriority.Background).GetTask();

    public Task PostAsync(Action action) => Dispatcher.UIThread.InvokeAsync(action).GetTask();

    public bool InvokeWithTimeout(Action action, int timeoutMs, out Exception failure)
    {
        failure = null;
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return true;
        }
        try
        {
            // Wait returns false after timeoutMs with failure left null, but the queued action is
            // not withdrawn and may still run later. An exception from the action surfaces through
            // Wait and is returned in failure.
            return Dispatcher.UIThread.InvokeAsync(action).GetTask().Wait(timeoutMs);
        }
        catch (Exception ex)
        {
            failure = ex;
            return false;
        }
    }

    /// <summary>Rx 스케줄러 — <see cref="AvaloniaRxScheduler"/> 에 맡긴다.</summary>
    public IScheduler Scheduler => AvaloniaRxScheduler.Instance;

    /// <summary>Avalonia 수명주기로 앱을 내린다. 데스크톱 수명주기가 아니면 거짓. 종료가 실패하면 <paramref name="onShutdownFailed"/> 를 부른다.</summary>
    public bool RequestShutdown(Action onShutdownFailed)
    {
        IApplicationLifetime lifetime = Application.Current?.ApplicationLifetime;
        if (lifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return false;
        }
        // Shutdown is queued rather than called, so true means the request was accepted, not that
        // the app has exited; a throw from Shutdown reaches onShutdownFailed on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                desktop.Shutdown();
            }
            catch
            {
                onShutdownFailed?.Invoke();
            }
        });
        return true;
    }
}
