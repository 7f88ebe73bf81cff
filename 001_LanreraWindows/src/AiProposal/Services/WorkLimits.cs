namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// 작업 대기 상한. 요약 묶음 사이에서 앞 묶음의 결과 도착을 기다리는 시간과 그 확인 주기.
/// </summary>
internal static class WorkLimits
{
    /// <summary>앞 묶음 결과를 기다리는 상한 — 넘으면 다음 묶음을 그대로 보낸다.</summary>
    public static readonly TimeSpan AiSummaryBatchWait = TimeSpan.FromSeconds(60);

    /// <summary>결과 도착 확인 주기.</summary>
    public static readonly TimeSpan AiSummaryArrivalPoll = TimeSpan.FromMilliseconds(500);
}
