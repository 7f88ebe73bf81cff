using Lanrera.Windows.Views;

namespace Lanrera.Windows.ViewModels;

/// <summary>창에 닿는 얇은 입구(UNO AppWindow 벽, 봉투 D-2185, `0024`). 코어가 창을 직접 부르지 않고 <see cref="IAppShell"/>에 묻습니다.</summary>
public static class AppWindow
{
    /// <summary>
    /// Null until Use is called; every caller treats a missing shell as no window and does nothing.
    /// </summary>
    internal static IAppShell? Shell { get; private set; }

    /// <summary>연결 지점 — 인터페이스를 만든 쪽(데스크톱 창)이 부팅 때 한 번 부릅니다.</summary>
    public static void Use(IAppShell shell) => Shell = shell;

    /// <summary>창이 붙어 있는가(연결된 셸부터 확인).</summary>
    public static bool HasWindow => Shell?.HasWindow ?? false;

    /// <summary>창을 바탕화면 맨 앞으로 올립니다. 셸이 없으면 아무 일도 없습니다.</summary>
    public static void BringToFront() => Shell?.BringToFront();
}
