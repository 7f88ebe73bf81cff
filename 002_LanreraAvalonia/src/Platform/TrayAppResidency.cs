using System;

namespace Lanrera.Avalonia.Platform;

/// <summary>트레이에 사는 앱 정책 — 트레이 아이콘을 쓰고, 닫기 창 문구 키를 돌려준다.</summary>
public sealed class TrayAppResidency : IAppResidency
{
    /// <summary>
    /// Always true for this policy.
    /// </summary>
    public bool UsesTrayIcon => true;

    /// <summary>
    /// This is a localization key, not display text.
    /// </summary>
    public string CloseMessageKey => "app.closeBehavior.message";

    /// <summary>트레이 정책에서는 이 자리에서 할 일이 없다.</summary>
    public void AttachActivation(Action reopen, Action<string> openUri)
    {
    }
}
