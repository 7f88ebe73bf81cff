using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// 이 판의 <see cref="ISystemNotifier"/> 자리다. OS 알림에 아직 붙지 않아 메시지를 기록하고 인앱 배너로 대신 알린다.
/// </summary>
public sealed class AvaloniaSystemNotifier : ISystemNotifier
{
    public void Show(string title, string body)
    {
        // OS 알림이 붙지 않은 지금은 인앱 배너가 그 몫을 맡는다.
        Log.Debug("[SystemToast] OS 알림 미연결 — 인앱 배너로 대체: {Title}", title);
        // UserNotice must already be wired, because Register resolves this after Wire.
        UserNotice.Banner(title, body);
    }
}
