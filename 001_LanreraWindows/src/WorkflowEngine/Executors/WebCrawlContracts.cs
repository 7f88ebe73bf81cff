namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>프론티어 항목의 역할 — Collect 는 본문을 수확하고, Traverse 는 링크만 펼친다.</summary>
internal enum WebCrawlRole
{
    Collect,
    Traverse
}

/// <summary>
/// 자식 링크가 어떻게 골라졌는지. LlmRerank 는 관련도 판정을 거친 것이고,
/// TopKFailOpen 은 판정이 실패해 상위 K 개를 그대로 통과시킨 것,
/// BudgetSkipped 는 시간 예산이 모자라 판정 없이 상위 K 개를 통과시킨 것이다.
/// </summary>
internal enum LinkDiscoverySource
{
    LlmRerank,
    TopKFailOpen,
    BudgetSkipped
}

/// <summary>로그·사유 태그에 쓰는 <see cref="LinkDiscoverySource"/> 의 문자열 값.</summary>
internal static class LinkDiscoverySourceRaw
{
    public static string Of(LinkDiscoverySource? source) => source switch
    {
        LinkDiscoverySource.LlmRerank => "llm_rerank",
        LinkDiscoverySource.TopKFailOpen => "topk_failopen",
        LinkDiscoverySource.BudgetSkipped => "budget_skipped",
        _ => "none",
    };
}
