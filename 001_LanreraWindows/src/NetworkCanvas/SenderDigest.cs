namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 발신자 요약 — 엔티티, 주소, 내용, 제목 묶음.
/// </summary>
public readonly record struct SenderDigest(
    string? Entity,
    string? Address,
    IReadOnlyList<string> Content,
    IReadOnlyList<string> Subjects);
