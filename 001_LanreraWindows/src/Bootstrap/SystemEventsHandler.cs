/*
 * Connects operating-system power and session signals to mail connection handling. A suspend stops
 * all IMAP IDLE sessions, while any other power change, an unlock or a logon runs the foreground
 * recovery path with a wake trigger. Detach removes the same delegates that Attach stored.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Imap.Idle;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Bootstrap;

/// <summary>
/// 팀 3 — 슬립 신호마다 IMAP IDLE 세션을 전면 종료하고,
/// 복귀 신호에는 포그라운드 복구 경로를 호출한다.
/// </summary>
internal static class SystemEventsHandler
{
    /// <summary>
    /// Set by Attach and cleared by Detach; suspend handling returns early when it is null.
    /// </summary>
    private static IServiceProvider? _services;
    /// <summary>
    /// Kept so Detach can unsubscribe the exact delegate instances that Attach added.
    /// </summary>
    private static Action<SystemPowerChange>? _powerHandler;
    private static Action<SystemSessionChange>? _sessionHandler;

    public static void Attach(IServiceProvider services)
    {
        _services = services;

        _powerHandler = change =>
        {
            // Every power change other than Suspend is treated as a resume.
            if (change == SystemPowerChange.Suspend)
            {
                Log.Information("System suspending — stopping IMAP IDLE sessions");
                // The task is discarded, so the signal handler returns at once without waiting for
                // the sessions to stop.
                _ = HandleSuspendAsync();
            }
            else
            {
                Log.Information("System resumed — refreshing tokens and reconnecting IMAP/WS");
                _ = HandleResumeAsync();
            }
        };
        SystemSignals.PowerChanged += _powerHandler;

        // 세션 잠금 해제/로그온을 포그라운드 복구 경로로 잇는다.
        _sessionHandler = change =>
        {
            switch (change)
            {
                case SystemSessionChange.Unlock:
                case SystemSessionChange.Logon:
                    Log.Information("Session unlocked/logon — rechecking credentials");
                    _ = HandleResumeAsync();
                    break;
                // Lock and logoff are only logged and do not stop any session.
                case SystemSessionChange.Lock:
                case SystemSessionChange.Logoff:
                    Log.Information("Session locked/logoff");
                    break;
            }
        };
        SystemSignals.SessionChanged += _sessionHandler;
    }

    public static void Detach()
    {
        if (_powerHandler is not null) SystemSignals.PowerChanged -= _powerHandler;
        if (_sessionHandler is not null) SystemSignals.SessionChanged -= _sessionHandler;
        _powerHandler = null;
        _sessionHandler = null;
        _services = null;
    }

    private static async Task HandleSuspendAsync()
    {
        if (_services is null) return;
        // Failures are logged and swallowed, so the discarded suspend task ends without an
        // exception.
        try { await _services.GetRequiredService<CustomImapIdleManager>().StopAllAndClearAsync(); }
        catch (Exception ex) { Log.Warning(ex, "IMAP IDLE suspend cleanup failed — skipping"); }
    }

    private static Task HandleResumeAsync()
    {
        return ForegroundRecovery.HandleBecameActiveAsync(_services, BecameActiveTrigger.Wake);
    }
}
