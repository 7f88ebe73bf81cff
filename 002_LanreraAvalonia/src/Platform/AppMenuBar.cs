namespace Lanrera.Avalonia.Platform;

/// <summary>메뉴바 부품 — 설정 전에는 NoAppMenuBar.</summary>
public static class AppMenuBar
{
    /// <summary>
    /// Not synchronized. Use is expected before the first read.
    /// </summary>
    private static IAppMenuBar _current;

    /// <summary>이 프로세스의 메뉴바 부품 — 설정 전에는 NoAppMenuBar.</summary>
    public static IAppMenuBar Current => _current ??= new NoAppMenuBar();

    /// <summary>구현을 건다.</summary>
    public static void Use(IAppMenuBar impl) => _current = impl;
}
