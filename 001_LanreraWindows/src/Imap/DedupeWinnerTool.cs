using System;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Imap;

/// <summary>서버 메일 수신 행 저장 시 (id, compositeId) 기준 분기 결정 함수 — DB 부수 효과는 호출부 책임.</summary>
public static class DedupeWinnerTool
{
    /// <summary>행 수신 한 건 업서트의 분기 결정. <paramref name="byId"/> = id로 조회한 기존 행, <paramref name="byDk"/> = 보조 키로 조회한 기존 행.</summary>
    public static DedupeDecision Decide(string id, string? cid, EmailEntity? byId, EmailEntity? byDk)
    {
        // Local drafts win before any key check, even when cid or existing rows are present.
        if (id.StartsWith("drft-", StringComparison.Ordinal))
            return DedupeDecision.SkipLocalDraft; // 로컬 drft 행은 이 경로가 덮어쓰지 않음

        // With a composite id, a row found only by the secondary key is promoted instead of
        // duplicated.
        if (!string.IsNullOrEmpty(cid))
        {
            if (byId is not null) return DedupeDecision.Update;
            if (byDk is not null) return DedupeDecision.PromoteOptimistic;
            return DedupeDecision.CreateFresh;
        }

        // Without a composite id, byDk is ignored entirely.
        if (byId is null) return DedupeDecision.CreateFresh;
        return DedupeDecision.Update;
    }
}
