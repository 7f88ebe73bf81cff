/*
 * Picks the localized approval question: AI-proposal mode names the button, and every other mode
 * names the draft.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 자동 승인 삽입·버튼 수신함의 승인 question 해소.
internal static class ApprovalQuestionTool
{
    internal static string Resolve(
        HumanApprovalMode mode, string? draftSubject = null, string? buttonName = null)
    {
        // Any mode other than AiProposal is treated as draft review, and a null subject falls back
        // to a localized default label.
        if (mode != HumanApprovalMode.AiProposal)
        {
            var sub = draftSubject ?? WorkflowLocalizer.L("wf.approval.defaultDraft");
            return WorkflowLocalizer.L("wf.approval.draftReviewQuestionNamed", sub);
        }

        var name = buttonName ?? WorkflowLocalizer.L("wf.approval.defaultProposal");
        return WorkflowLocalizer.L("wf.approval.aiProposalQuestionNamed", name);
    }
}
