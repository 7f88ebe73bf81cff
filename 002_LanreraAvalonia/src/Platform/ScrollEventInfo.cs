namespace Lanrera.Avalonia.Platform;

/// <summary>OS 스크롤 정보의 봉합부 — 설정 전에는 UnknownScrollEventInfo.</summary>
public static class ScrollEventInfo
{
    /// <summary>이 프로세스의 OS 스크롤 정보 출처 — 설정 전에는 UnknownScrollEventInfo.</summary>
    public static IScrollEventInfo Current { get; private set; } = new UnknownScrollEventInfo();

    /// <summary>구현을 건다.</summary>
    public static void Use(IScrollEventInfo impl) => Current = impl;
}
