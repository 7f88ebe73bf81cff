using Avalonia.Controls;

namespace Lanrera.Avalonia.Platform;

/// <summary>아무것도 걸지 않는 메뉴바 — 구현이 걸리지 않은 경우의 기본.</summary>
public sealed class NoAppMenuBar : IAppMenuBar
{
    /// <summary>
    /// Deliberately installs nothing.
    /// </summary>
    public void Install(Window mainWindow, AppMenuActions actions)
    {
    }
}
