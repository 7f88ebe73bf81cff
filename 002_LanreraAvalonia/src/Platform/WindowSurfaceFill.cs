namespace Lanrera.Avalonia.Platform;

/// <summary>창 바깥 바닥 층의 봉합부 — 설정 전에는 NoOpWindowSurfaceFill.</summary>
public static class WindowSurfaceFill
{
    /// <summary>
    /// Lazily created on first read, the same as the other seams.
    /// </summary>
    private static IWindowSurfaceFill _current;

    /// <summary>이 프로세스의 창 바닥 층 — 설정 전에는 NoOpWindowSurfaceFill.</summary>
    public static IWindowSurfaceFill Current => _current ?? (_current = new NoOpWindowSurfaceFill());

    /// <summary>구현을 건다.</summary>
    public static void Use(IWindowSurfaceFill impl) => _current = impl;
}
