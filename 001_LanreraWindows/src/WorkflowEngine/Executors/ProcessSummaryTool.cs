using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>자동화 처리 내역(CreatedWorkItem.ProcessSummary) 조립기 — Pure.</summary>
/// <remarks>
/// 노드 경로를 " → "로 잇고 마지막에 "승인 대기 중"을
/// 덧붙인다. 실행되지 않은 노드는 제외하고, 실패한 단계는 경로에서 뺀다.
/// 매핑이 비면 "승인 대기 중"만 남는다.
/// </remarks>
internal static class ProcessSummaryTool
{
    /// <summary>
    /// 노드 유형 → "처리 내역에 남길" 표시명(라벨 키). 이번 런에 성공으로 실행된
    /// 경로 단계만 적는다. 이 매핑에 없는 유형은 실행 경로에 남지 않는다.
    /// 라벨 키는 WorkflowLocalizer 번역을 거쳐 표시된다.
    /// </summary>
    internal static readonly IReadOnlyDictionary<WorkflowNodeType, string> NodeLabels =
        new Dictionary<WorkflowNodeType, string>
        {
            [WorkflowNodeType.TriggerEmailAddress] = "wf.processSummary.label.triggerEmailAddress",
            [WorkflowNodeType.TriggerOrganization] = "wf.processSummary.label.triggerOrganization",
            [WorkflowNodeType.TriggerAIInbox]      = "wf.processSummary.label.triggerAIInbox",
            [WorkflowNodeType.TriggerSchedule]     = "wf.processSummary.label.triggerSchedule",
            [WorkflowNodeType.ActionFilter]        = "wf.processSummary.label.actionFilter",
            [WorkflowNodeType.ActionComposeMail]   = "wf.processSummary.label.actionComposeMail",
            [WorkflowNodeType.ActionCalendar]      = "wf.processSummary.label.actionCalendar",
            [WorkflowNodeType.ActionCalendarPropose] = "wf.processSummary.label.actionCalendarPropose",
            [WorkflowNodeType.ActionAPIRequest]    = "wf.processSummary.label.actionAPIRequest",
            [WorkflowNodeType.ActionRecipientSuggestion] = "wf.processSummary.label.actionRecipientSuggestion",
            [WorkflowNodeType.ActionMailEdit]      = "wf.processSummary.label.actionMailEdit",
            [WorkflowNodeType.ActionMailClassify]  = "wf.processSummary.label.actionMailClassify",
            [WorkflowNodeType.ActionAttachment]    = "wf.processSummary.label.actionAttachment",
            [WorkflowNodeType.ActionFile]          = "wf.processSummary.label.actionFile",
            [WorkflowNodeType.ActionDataSheet]     = "wf.processSummary.label.actionDataSheet",
            [WorkflowNodeType.ActionBindingDataSheet] = "wf.processSummary.label.actionBindingDataSheet",
            [WorkflowNodeType.ActionBulkMail]      = "wf.processSummary.label.actionBulkMail",
            [WorkflowNodeType.ActionWebCrawl]      = "wf.processSummary.label.actionWebCrawl",
            [WorkflowNodeType.ActionDocument]      = "wf.processSummary.label.actionDocument",
        };

    /// <summary>
    /// Builds the approval-wait history text; an empty entry list yields only the awaiting-approval
    /// tail, so the result is never empty. Example: two successful mapped steps give "A → B → ⏸ …".
    /// </summary>
    internal static string Summarize(IReadOnlyList<NodeExecutionEntry> entries)
    {
        // 언어는 **기록 시점**에 정해진다 — 조립된 문구는 문자열 그대로 남는다.
        string tail = "⏸ " + WorkflowLocalizer.L("wf.processSummary.awaitingApproval");
        var parts = new List<string>();
        foreach (NodeExecutionEntry e in entries)
        {
            // Only successful entries whose type is in NodeLabels are listed; failed steps and
            // unmapped node types leave no trace in the path.
            if (e.Result == NodeExecutionEntry.EntryResult.Success
                && NodeLabels.TryGetValue(e.NodeType, out string? label))
            {
                // The label key is translated here, at record time, so the stored text keeps the
                // language in effect when the entry was written.
                parts.Add(WorkflowLocalizer.L(label));
            }
        }

        // The tail is appended with its own separator only when there are parts, avoiding a
        // leading arrow.
        return parts.Count == 0 ? tail : string.Join(" → ", parts) + " → " + tail;
    }
}
