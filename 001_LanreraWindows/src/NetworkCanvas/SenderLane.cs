namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 발신처 격자의 칸 하나 — 한 발신 주소와 그 주소에서 온 메일의 요약.
/// </summary>
/// <param name="Id">칸 키 — 소문자로 맞춘 발신 주소. 격자 안에서 하나뿐이다.</param>
/// <param name="Email">발신 주소(처음 본 표기).</param>
/// <param name="MailCount">이 주소에서 온 메일 수.</param>
/// <param name="PurposeHints">목적 얕은 추측 — 많은 순 "이름×수".</param>
/// <param name="Digest">대표 제목·본문 줄과 바닥글 신원.</param>
public sealed record SenderLane(
    string Id,
    string Email,
    int MailCount,
    IReadOnlyList<string> PurposeHints,
    SenderDigest Digest);

/// <summary>
/// 격자에 넣을 받은 메일 한 통 — 주소, 제목, 본문 표본 줄, 내가 답했는지와 목적 판정.
/// </summary>
public record struct SenderMail(
    string Email,
    string Subject,
    IReadOnlyList<string> Lines,
    bool RepliedByMe,
    string? Purpose,
    bool PurposeDecided);
