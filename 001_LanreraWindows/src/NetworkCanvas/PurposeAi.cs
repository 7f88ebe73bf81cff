namespace Lanrera.Windows.NetworkCanvas;

/// <summary>목적 분류 API에 보낼 메일 한 통 — Index는 호출자가 답을 되짚는 번호.</summary>
public sealed record PurposeAiMail(
    int Index,
    string Sender,
    string? Display,
    string Subject,
    IReadOnlyList<string> Lines,
    bool Replied);

/// <summary>목적 분류 호출의 사용량 — 호출·실패 수와 토큰 합.</summary>
public sealed record PurposeAiUsage(
    int Calls,
    int FailedCalls,
    long PromptTokens,
    long CompletionTokens,
    long ReasoningTokens,
    long CachedTokens);

/// <summary>목적 분류 결과 — 번호별 목적 이름과 사용량.</summary>
public sealed record PurposeAiOutcome(
    IReadOnlyDictionary<int, string> Labels,
    PurposeAiUsage Usage);
