using System.Reactive.Concurrency;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// UI 스레드 디스패치의 도달점 — 셸이 구현을 넣고, 테스트는 가짜를 넣는다
/// </summary>
public static class UiThread
{
    private static IUiDispatcher? _impl;

    /// <summary>
    /// 외부 배선이 구현을 주입한다(순환 의존을 풀기 위해 런타임에 넣는다)
    /// </summary>
    public static void Use(IUiDispatcher impl)
    {
        _impl = impl;
    }

    /// <summary>
    /// UI 가 있는지 — 구현이 없으면 false
    /// </summary>
    public static bool HasUi => _impl?.HasUi ?? false;

    /// <summary>
    /// 현재 스레드가 UI 스레드인지 — 구현이 없으면 true
    /// </summary>
    public static bool IsOnUiThread => _impl?.IsOnUiThread ?? true;

    /// <summary>
    /// UI 스레드에서 실행하되, 이미 UI 스레드면 바로 실행한다
    /// </summary>
    public static void Run(Action action)
    {
        if (action is null)
            return;
        // Run checks the thread, not HasUi, so without an implementation or on the UI thread the
        // action runs synchronously.
        if (_impl is not { } impl || impl.IsOnUiThread)
        {
            action();
            return;
        }
        impl.Invoke(action);
    }

    /// <summary>
    /// UI 스레드에 큐잉한다 — UI 가 없으면 바로 실행한다
    /// </summary>
    public static void Post(Action action)
    {
        if (action is null)
            return;
        // Post uses HasUi, unlike Run; when there is UI, it queues even from the UI thread.
        if (_impl is not { } impl || !impl.HasUi)
        {
            action();
            return;
        }
        impl.Post(action);
    }

    /// <summary>
    /// 이미 UI 스레드면 바로 실행하고, 아니면 UI 스레드에 큐잉한다
    /// </summary>
    public static void RunOrPost(Action action)
    {
        if (action is null)
            return;
        if (_impl is not { } impl || impl.IsOnUiThread)
        {
            action();
            return;
        }
        impl.Post(action);
    }

    /// <summary>
    /// RX 스케줄러 — 스트림 관찰을 UI 컨텍스트에 묶을 때 ObserveOn(Scheduler)로 건다
    /// 구현이 없으면 ImmediateScheduler 를 쓴다
    /// </summary>
    public static IScheduler Scheduler => _impl?.Scheduler ?? ImmediateScheduler.Instance;

    /// <summary>
    /// UI 스레드에서 배경 우선순위로 실행한다 — UI 가 없으면 바로 실행하고 완료 과제를 돌려준다
    /// </summary>
    public static Task PostBackgroundAsync(Action action)
    {
        // Unlike the other posting methods there is no null check; a null action throws here.
        if (_impl is not { } impl || !impl.HasUi)
        {
            action();
            return Task.CompletedTask;
        }
        return impl.PostBackgroundAsync(action);
    }

    /// <summary>
    /// UI 유휴에 맡긴다 — UI 가 없으면 바로 실행한다
    /// </summary>
    public static void PostIdle(Action action)
    {
        if (action is null)
            return;
        if (_impl is not { } impl || !impl.HasUi)
        {
            action();
            return;
        }
        impl.PostIdle(action);
    }

    /// <summary>
    /// UI 스레드에서 반환값을 돌려 받으며 실행하되, 이미 UI 스레드면 바로 실행한다
    /// </summary>
    public static T Run<T>(Func<T> func)
    {
        // Without an implementation the function runs on the calling thread; the invite prompts
        // rely on this to show dialogs from background code.
        return _impl is not { } impl || impl.IsOnUiThread
            ? func()
            : impl.Invoke(func);
    }

    /// <summary>
    /// UI 스레드에 큐잉하고 완료를 기다릴 과제를 돌려준다 — UI 가 없으면 바로 실행한다
    /// </summary>
    public static Task PostAsync(Action action)
    {
        if (_impl is not { } impl || !impl.HasUi)
        {
            action();
            return Task.CompletedTask;
        }
        return impl.PostAsync(action);
    }

    /// <summary>
    /// 제한시간 안에서 UI 스레드 일감의 완료를 본다
    /// 구현이 없거나 이미 UI 스레드면 바로 실행하고 true 를 돌려준다
    /// </summary>
    public static bool RunWithTimeout(Action action, int timeoutMs, out Exception? failure)
    {
        failure = null;
        if (_impl is not { } impl || impl.IsOnUiThread)
        {
            // Inline execution has no timeout, and an exception from the action escapes rather
            // than landing in failure.
            action();
            return true;
        }
        return impl.InvokeWithTimeout(action, timeoutMs, out failure);
    }

    /// <summary>
    /// 앱 종료를 요청한다 — 구현이 없으면 false
    /// </summary>
    public static bool RequestShutdown(Action? onShutdownFailed = null)
    {
        return _impl?.RequestShutdown(onShutdownFailed) ?? false;
    }
}
