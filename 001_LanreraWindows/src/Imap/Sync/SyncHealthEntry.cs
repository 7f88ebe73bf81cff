using System;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>계정/레인별 「마지막 동기화 상태」의 최소 단위.</summary>
/// <remarks>
/// 여기에는 <b>성공/실패 사실</b>만 담는다 — 메일 본문·자격·경로는 들어가지 않는다.
/// </remarks>
public sealed record SyncHealthEntry(
    string AccountTag,
    string Lane,
    DateTime? LastSuccessUtc,
    DateTime? LastFailureUtc,
    string? LastErrorCode,
    int ConsecutiveFailures,
    DateTime? FailingSinceUtc = null)
{
    /// <summary>지금 막혀 있나 — ⛔ 표식의 원천.</summary>
    /// <remarks>
    /// 연속 실패 수는 한 번이라도 성공 처리되면 그 자리에서 0으로 지워진다. 그래서 이 값은 「지금 막혀 있나」만을 보여 준다.
    /// </remarks>
    public bool BlockedNow => ConsecutiveFailures > 0;
}
