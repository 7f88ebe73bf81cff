using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// IMAP 첨부 가져오기 결과 — 파일명/데이터 쌍과 함께 요청 수와 건너뛴 건(엔드포인트 미해석·빈 결과·목록에 없음)의
/// 수를 호출부가 알 수 있게 드러낸다.
/// </summary>
public sealed record WorkflowAttachmentFetchReport(
    IReadOnlyList<(string FileName, byte[] Bytes)> Items,
    int Requested,
    int NoEndpoint,
    int FetchEmpty,
    int Unlisted = 0)
{
    /// <summary>총 스킵된 건(미해석+빈 결과+목록에 없음 합계).</summary>
    public int Skipped => NoEndpoint + FetchEmpty + Unlisted;
}
