using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>웹 수집 결과 수를 노드 집계에 옮긴다 — 주소 수가 목표, 성공·실패는 그대로.</summary>
internal static class WebCrawlAggregateTool
{
    internal static void Apply(ref NodeAggregate agg, int success, int fail, int total)
    {
        agg.Target = Math.Max(0, total);
        agg.Attempted = success + fail;
        agg.Succeeded = success;
        agg.Failed = fail;
        if (fail > 0 && string.IsNullOrEmpty(agg.Reason)) agg.Reason = "fetch_failed";
    }
}
