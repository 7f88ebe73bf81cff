namespace Lanrera.Avalonia.Platform;

/// <summary>상주 정책 부품 — 설정 전에는 TrayAppResidency.</summary>
public static class AppResidency
{
    /// <summary>
    /// Defaults to tray residency, not to a no-op, when nothing has been set.
    /// </summary>
    private static IAppResidency _current;

    /// <summary>이 프로세스의 상주 정책 — 설정 전에는 TrayAppResidency.</summary>
    public static IAppResidency Current => _current ??= new TrayAppResidency();

    /// <summary>구현을 건다.</summary>
    public static void Use(IAppResidency impl) => _current = impl;
}
