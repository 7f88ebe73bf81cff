namespace Lanrera.Avalonia.Platform;

/// <summary>알 수 없는 정보원의 OS 스크롤 정보 — Current 는 항상 null.</summary>
public sealed class UnknownScrollEventInfo : IScrollEventInfo
{
    /// <summary>알 수 없는 정보원에서는 언제나 null.</summary>
    public OsScrollSample? Current => null;
}
