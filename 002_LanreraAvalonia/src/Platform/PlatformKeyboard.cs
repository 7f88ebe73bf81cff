namespace Lanrera.Avalonia.Platform;

/// <summary>플랫폼 키보드 계약의 부품 — 설정 전에는 기본 구현(일치 없음).</summary>
public static class PlatformKeyboard
{
    /// <summary>이 프로세스의 플랫폼 키보드 계약 — 설정 전에는 기본 구현(일치 없음).</summary>
    public static IPlatformKeyboard Current { get; private set; } = new DefaultPlatformKeyboard();

    /// <summary>구현을 건다.</summary>
    public static void Use(IPlatformKeyboard impl) => Current = impl;
}
