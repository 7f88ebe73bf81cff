namespace Lanrera.Windows.ViewModels;

/// <summary>창 입구(<see cref="AppWindow"/> 과 같은 모양) — 코어의 자동 실행 기능이 사는 곳(`C-D-9a`, 감싼 레지스트리 API).</summary>
public static class AutoLaunch
{
    /// <summary>
    /// Null until Use is called, so both getters report false instead of throwing before startup
    /// wiring.
    /// </summary>
    private static IAutoLaunch? _impl;

    /// <summary>셸이 시작할 때 한 번 — 살 조각의 구현을 건다(봉투 IShell §3).</summary>
    public static void Use(IAutoLaunch impl) => _impl = impl;

    /// <summary>연결이 없으면 <see langword="false"/>를 돌려준다.</summary>
    public static bool IsEnabled => _impl?.IsEnabled ?? false;

    /// <summary>성공 여부를 돌려준다 — 연결이 없으면 <see langword="false"/>.</summary>
    public static bool TrySet(bool enabled) => _impl?.TrySet(enabled) ?? false;
}
