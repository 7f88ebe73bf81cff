/*
 * Turns the editor view model's node list into end-node summary data without touching any UI.
 * Automation scans the nodes for approval and compose-mail types and picks one of four badges by
 * fixed precedence, with localized text. FlowPath keeps only Action-category nodes, in the order
 * vm.Nodes yields them, and maps each to a chip with its name, glyph, symbol and category color.
 */
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 终结节点右侧运营摘要的纯派生数据（反推自画布节点）。从 <see cref="EndModuleView" /> 提取，
/// 便于无 UI/无服务依赖地单测。
/// </summary>

internal sealed record AutomationBadge(string Label, string Icon, string ColorHex, string Description);
internal sealed record FlowChip(string Name, string Glyph, string ColorHex, string Symbol = "");

internal static class EndModuleSummary {

    /// <summary>
    /// Badge colors: orange marks partial automation, teal semi-automation, and green both
    /// full-automation variants.
    /// </summary>
    private const string Orange = "#F97316";
    private const string Teal = "#4ECDC4";
    private const string Green = "#34C759";

    /// <summary>整洁度徽章：反推画布节点，显式 DraftReview/AiProposal 审批模式 → 部分自动；
    /// 任一人工审批 → 半自动；含撰写邮件节点 → 全自动。</summary>
    public static AutomationBadge Automation(WorkflowEditorViewModel vm) {
        var approvals = vm.Nodes.Where(n => n.NodeType == WorkflowNodeType.ActionHumanApproval).ToList();
        bool hasSemi = vm.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionHumanApproval);
        bool hasFull = vm.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionComposeMail);

        // Approval nodes whose ApprovalMode is null are dropped here, so they can only make the
        // badge semi-automatic.
        var modes = approvals.Select(n => n.Config.ApprovalMode).Where(m => m.HasValue)
            .Select(m => m!.Value).ToList();
        bool hasDraftReview = modes.Contains(HumanApprovalMode.DraftReview);
        bool hasAiProposal = modes.Contains(HumanApprovalMode.AiProposal);

        // Explicit modes take precedence over everything else; if both modes occur, the
        // DraftReview description wins. Example: one AiProposal approval plus a compose-mail node
        // yields the orange badge with the AI-proposal description.
        if (hasDraftReview || hasAiProposal) {
            return new AutomationBadge(
                WorkflowLocalizer.L("wf.module.end.partialAutomation"),
                "person.badge.clock", Orange,
                hasDraftReview
                    ? WorkflowLocalizer.L("wf.module.end.draftReviewDescription")
                    : WorkflowLocalizer.L("wf.module.end.aiProposalDescription"));
        }
        // Any approval node without DraftReview or AiProposal lands here, even if compose-mail
        // nodes also exist.
        if (hasSemi) {
            return new AutomationBadge(
                WorkflowLocalizer.L("wf.module.end.semiAutomation"),
                "arrow.triangle.branch", Teal,
                WorkflowLocalizer.L("wf.module.end.semiAutomationDescription"));
        }
        if (hasFull) {
            return new AutomationBadge(
                WorkflowLocalizer.L("wf.module.end.fullAutomation"),
                "bolt.fill", Green,
                WorkflowLocalizer.L("wf.module.end.composeAutomationDescription"));
        }
        // With neither approvals nor compose-mail nodes, including an empty canvas, the label is
        // still full automation, but with the checkmark icon and the generic description.
        return new AutomationBadge(
            WorkflowLocalizer.L("wf.module.end.fullAutomation"),
            "checkmark.circle.fill", Green,
            WorkflowLocalizer.L("wf.module.end.fullAutomationDescription"));
    }

    /// <summary>执行流程链：按创建顺序排列 Action* 节点。复用节点自身图标与类别色，
    /// 因为它们正是函数节点胶囊上的同一标识。</summary>
    public static IReadOnlyList<FlowChip> FlowPath(WorkflowEditorViewModel vm) =>
        vm.Nodes.Where(n => n.NodeType.Category() == WorkflowNodeCategory.Action)
            .Select(n => new FlowChip(
                n.Name, NodeIconGlyph.GlyphFor(n.NodeType),
                WorkflowNodeTypeUI.ColorHex(n.NodeType),
                NodeIconGlyph.SymbolFor(n.NodeType)))
            .ToList();
}
