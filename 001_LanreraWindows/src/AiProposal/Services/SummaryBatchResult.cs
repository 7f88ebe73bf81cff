namespace Lanrera.Windows.AiProposal.Services;

/// <summary>요약 배치 전송 결과.</summary>
public readonly record struct SummaryBatchResult(bool Sent, bool Attempted, int? Status, Exception? Error, bool CallerCancelled)
{
    /// <summary>보낼 문서가 없음 — 전송할 것이 없으므로 성공으로 본다.</summary>
    public static SummaryBatchResult EmptyBatch => new(true, false, null, null, false);

    /// <summary>전송 시도 없이 실패.</summary>
    public static SummaryBatchResult NothingToPost => new(false, false, null, null, false);
}
