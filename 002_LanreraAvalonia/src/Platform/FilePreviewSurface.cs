using Avalonia.Controls;

namespace Lanrera.Avalonia.Platform;

/// <summary>첨부 미리보기 표면 봉합부 — 설정 전에는 없음.</summary>
public static class FilePreviewSurface
{
    /// <summary>
    /// Stays null until Use is called, so TryCreate returns null.
    /// </summary>
    private static IFilePreviewSurface _current;

    /// <summary>구현을 건다.</summary>
    public static void Use(IFilePreviewSurface surface) => _current = surface;

    /// <summary>경로의 미리보기 표면 — 구현이 없거나 만들지 못하면 null.</summary>
    public static Control TryCreate(string path) => _current?.TryCreate(path);
}
