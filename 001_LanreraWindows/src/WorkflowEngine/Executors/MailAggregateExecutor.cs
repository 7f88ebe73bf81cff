/*
 * Builds an aggregate report from the mail rows that an earlier node left in the run context. It
 * reads the rows and resolves the bucket, dimension, metric and top-N from the node config. It
 * then hands these to a single shared MailAggregateManager. The table, stats text, count and rows
 * it returns are stored under the mail_agg_* keys, and the same result feeds the outcome card.
 */
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// <see cref="WorkflowNodeType.ActionMailAggregate"/> 실행기. 직전 노드가 보관함에서 모은 메일 목록
/// (<c>context[mail_rows]</c>)을 <see cref="MailAggregateManager"/> 로 버킷×차원×지표별 집계해 표
/// (<c>mail_agg_table</c>)·통계 줄(<c>mail_agg_stats</c>)·건수(<c>mail_agg_count</c>)·행(<c>mail_agg_rows</c>)을
/// 컨텍스트에 저장하고, 자기 아웃풋 카드(<see cref="NodeOutcomeKind.MailAggregate"/> — 통계 줄 + 건수 + 표
/// 마크다운)를 방출한다.
/// </summary>
public sealed class MailAggregateExecutor : INodeExecutor
{
    /// <summary>
    /// A single manager per executor instance, reused across every ExecuteAsync call.
    /// </summary>
    private readonly MailAggregateManager _manager = new();

    public Task<NodeExecutionResult> ExecuteAsync(
        WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var config = node.Config;
        // The as-cast yields null when the stored value is not this exact list shape, so a missing
        // key and a value of another type both aggregate zero rows.
        var mailRows = context.Retrieve("mail_rows") as IReadOnlyList<Dictionary<string, string>>
                       ?? new List<Dictionary<string, string>>();

        var bucket = config.MailAggBucket ?? MailTrendBucket.Week;
        var dimension = config.MailAggDimension.GetValueOrDefault();
        var metric = config.MailAggMetric.GetValueOrDefault();
        // Top-N is clamped to at least 1: unset gives 10, and 0 or -3 gives 1.
        var topN = Math.Max(1, config.MailAggTopN ?? 10);

        var result = _manager.Aggregate(mailRows, bucket, dimension, metric, topN);

        context.Store("mail_agg_table", result.Table);
        context.Store("mail_agg_stats", result.StatsText);
        context.Store("mail_agg_count", result.TotalCount);
        context.Store("mail_agg_rows", result.Rows);
        Log.Information("[MailAggregateExecutor] 집계 완료 — {Bucket}×{Dimension}×{Metric}, 대상 {Count}통",
            bucket, dimension, metric, result.TotalCount);

        var fields = new List<NodeOutcomeField>();
        // Stats and table fields are added only when non-empty, while the count field is always
        // added, so the card carries at least the count.
        if (!string.IsNullOrEmpty(result.StatsText))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.mailAgg.stats", new NodeOutcomeValue.Text(result.StatsText)));
        }

        fields.Add(new NodeOutcomeField("wf.outcome.mailAgg.count", new NodeOutcomeValue.Count(result.TotalCount)));
        if (!string.IsNullOrEmpty(result.Table))
        {
            fields.Add(new NodeOutcomeField("wf.outcome.mailAgg.table", new NodeOutcomeValue.Markdown(result.Table)));
        }

        context.EmitOutcome(node, NodeOutcomeKind.MailAggregate, fields);
        return Task.FromResult(NodeExecutionResult.ContinueResult);
    }
}
