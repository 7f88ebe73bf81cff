namespace Lanrera.Avalonia.Platform;

/// <summary>창 오버레이 층의 봉합부 — 설정 전에는 NoOpWindowOverlayStyle.</summary>
public static class WindowOverlayStyle
{
    /// <summary>
    /// Lazily created and not synchronized.
    /// </summary>
    private static IWindowOverlayStyle _current;
    public static IWindowOverlayStyle Current => _current ?? (_current = new NoOpWindowOverlayStyle());

    public static void Use(IWindowOverlayStyle impl) => _current = impl;
}
