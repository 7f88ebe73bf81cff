/*
 * Forwards banner and toast requests to routines the host registers later. Until a routine is set,
 * or when it throws, the request is only logged and the caller never sees an exception.
 */
using System;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>IUserNotice 기본 구현 — 배너·토스트 루틴은 호스트가 등록한다. 호스트가 없으면 로그만.</summary>
public sealed class AvaloniaUserNotice : IUserNotice
{
    private Action<string, string> _banner;
    private Action<string> _toast;

    /// <summary>배너 루틴을 등록한다.</summary>
    public void SetBannerHost(Action<string, string> host) => _banner = host;

    /// <summary>토스트 루틴을 등록한다.</summary>
    public void SetToastHost(Action<string> host) => _toast = host;

    public void ShowBanner(string title, string body)
    {
        // The host is read once into a local, so a concurrent SetBannerHost between the null check
        // and the call cannot swap or clear it mid-call.
        Action<string, string> host = _banner;
        if (host is null)
        {
            Log.Debug("[Notice] 배너 호스트 없음 — 무시: {Title}", title);
            return;
        }
        try
        {
            host(title, body);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Notice] 배너 표시 실패");
        }
    }

    public void ShowToast(string message)
    {
        Action<string> host = _toast;
        if (host is null)
        {
            Log.Debug("[Notice] 토스트 호스트 없음 — 무시: {Message}", message);
            return;
        }
        try
        {
            host(message);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Notice] 토스트 표시 실패");
        }
    }
}
