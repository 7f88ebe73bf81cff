/*
 * Runs a trigger node. It records the trigger's type and id plus any target emails, organization
 * ids or AI inbox categories in the run context, then applies the optional scheduler wait
 * condition. Only after that does it emit a Trigger outcome. OutcomeFields reads back the
 * organization ids stored here, and any "wait_matched_sender" and "wait_matched_at" values present
 * at that point, so calling it after the wait step lets those values appear.
 */
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

public sealed class TriggerExecutor : INodeExecutor
{
    /// <summary>
    /// When this is null no wait condition is evaluated and scheduled triggers pass immediately.
    /// </summary>
    private readonly IWorkflowMailQuerySource? _mailQuery;
    private readonly IWorkflowAiClient? _aiClient;

    public TriggerExecutor(IWorkflowMailQuerySource? mailQuery = null, IWorkflowAiClient? aiClient = null) { _mailQuery = mailQuery; _aiClient = aiClient; }

    public async Task<NodeExecutionResult> ExecuteAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct = default)
    {
        var email = context.TriggerEmail;
        // Type and id are stored for every trigger kind, before the per-kind switch.
        context.Store("trigger_type", node.NodeType.RawValue());
        context.Store("trigger_node_id", node.Id);

        switch (node.NodeType)
        {
            // When TargetEmails is null the guard fails, no other case matches and nothing extra
            // is stored.
            case WorkflowNodeType.TriggerEmailAddress when node.Config.TargetEmails is not null:
                context.Store("trigger_target_emails", (IReadOnlyList<string>)node.Config.TargetEmails);
                break;
            case WorkflowNodeType.TriggerOrganization:
                // Both the list setting and the single-value setting are passed in. A null result
                // stores no key, which OutcomeFields then treats as absent.
                var orgIds = TriggerConfigResolveTool.ResolveSeedList(node.Config.TargetOrganizationIds, node.Config.TargetOrganizationId);
                if (orgIds is not null) context.Store("trigger_organization_ids", orgIds);
                break;
            case WorkflowNodeType.TriggerAIInbox:
                var categories = TriggerConfigResolveTool.ResolveSeedList(node.Config.AiInboxCategories, node.Config.AiInboxCategory);
                if (categories is not null) context.Store("trigger_ai_categories", categories);
                break;
        }

        await ApplyWaitConditionIfNeededAsync(node, context, ct).ConfigureAwait(false);
        // 트리거 실행 사실을 다른 노드 결과와 같은 경로로 실행 기록에 남긴다.
        context.EmitOutcome(node, NodeOutcomeKind.Trigger, OutcomeFields(node, context));
        return NodeExecutionResult.ContinueResult;
    }

    internal static IReadOnlyList<NodeOutcomeField> OutcomeFields(WorkflowNode node, WorkflowExecutionContext context)
    {
        // 내역 이름은 노드 종류명이다.
        var typeName = node.NodeType.ToString();
        // The key is built from the enum name with its first letter lowered, so
        // TriggerOrganization gives "wf.nodeType.triggerOrganization.name".
        var fields = new List<NodeOutcomeField>
        {
            new("wf.outcome.trigger.source", new NodeOutcomeValue.LocalizedKey($"wf.nodeType.{char.ToLowerInvariant(typeName[0])}{typeName.Substring(1)}.name"))
        };
        if (node.NodeType == WorkflowNodeType.TriggerOrganization &&
            context.Retrieve("trigger_organization_ids") is IEnumerable<string> orgIds)
        {
            var ids = orgIds.ToList();
            if (ids.Count > 0)
                fields.Add(new NodeOutcomeField("wf.outcome.trigger.org", new NodeOutcomeValue.Text(string.Join(", ", ids))));
        }
        // 대기 지점에서 매칭된 메일의 보낸이와 시각이 기억돼 있으면 내역에 같이 남긴다 — 비어 있으면 항목을 만들지 않는다.
        if (context.Retrieve("wait_matched_sender") is string matchedEmail && matchedEmail.Length > 0)
            fields.Add(new NodeOutcomeField("wf.outcome.trigger.matchedEmail", new NodeOutcomeValue.Text(matchedEmail)));
        // The timestamp is passed on as the stored string without parsing here.
        if (context.Retrieve("wait_matched_at") is string matchedAt && matchedAt.Length > 0)
            fields.Add(new NodeOutcomeField("wf.outcome.trigger.firedAt", new NodeOutcomeValue.DateISO(matchedAt)));
        return fields;
    }

    /// <summary>
    /// 스케줄 트리거의 대기 조건을 적용한다. 모드가 없으면(null) 대기 없이 바로 통과한다.
    /// 메일 조회 훅이 없으면 경고만 남기고 통과하고, 있으면 대기 판정을 TriggerWaitService에 맡긴다.
    /// </summary>
    private Task ApplyWaitConditionIfNeededAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        // A null scheduler mode means no wait.
        if (node.Config.SchedulerMode is not SchedulerMode mode)
        {
            return Task.CompletedTask;
        }

        if (_mailQuery is null)
        {
            // The requested mode is recorded even though no wait happens, so later steps can see a
            // wait was configured.
            context.Store("wait_mode_requested", mode.ToString());
            // 메일 조회 훅 없이는 대기 판정을 돌릴 수 없어 기다리지 않고 다음으로 넘긴다.
            try { Serilog.Log.Warning("[TriggerExecutor] 대기 조건 {Mode} 설정됨 — 대기 훅(메일 조회) 미배선이라 기다리지 않고 바로 다음 노드로 · wf={Workflow} 노드={Node} 대기 보낸이={Sender} 제목 키워드 {Keyword} 제한 {Timeout}분 (run {Run})",
                mode.ToString(), Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(context.Workflow.Name), WorkflowRunTrace.NodeLabel(node),
                WorkflowRunTrace.MaskEmails(node.Config.SchedulerWaitSender ?? "-"), Lanrera.Windows.ViewModels.LogPrivacy.Shape(node.Config.SchedulerWaitSubjectKeyword),
                node.Config.SchedulerTimeoutMinutes?.ToString() ?? "-", WorkflowRunTrace.RunShort(context.RunId)); } catch { }
            return Task.CompletedTask;
        }

        // A new wait service is created per call, and its task is returned unawaited so the
        // caller's await covers the wait.
        var svc = new TriggerWaitService(_mailQuery, _aiClient);
        return svc.ApplyWaitConditionIfNeededAsync(mode, node, context, ct);
    }

}
