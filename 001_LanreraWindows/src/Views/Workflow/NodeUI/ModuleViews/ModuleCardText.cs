/*
 * Builds short display strings for workflow node cards: a calendar provider name and action key, a
 * per-type header subtitle for action nodes, and the upstream node feeding a given node.
 * SourceNode walks the connection list backwards, stepping past a single filter node, and its
 * result can be passed to HeaderSubtitle as the source for document nodes. Text comes from the
 * workflow localizer and enum display names, and node types without a case get an empty subtitle.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

internal static class ModuleCardText
{
    public static bool IsCalendarPropose(WorkflowNode node) =>
        node.NodeType == WorkflowNodeType.ActionCalendarPropose;

    public static string CalendarProviderName(WorkflowNode node) =>
        Model.WorkflowConfigEnumUI.DisplayName(node.Config.CalendarProvider ?? default);

    /// <summary>
    /// A null action type falls back to the enum default, and every value other than
    /// CheckAvailability maps to "createEvent".
    /// </summary>
    public static string CalendarActionKey(WorkflowNode node) =>
        (node.Config.CalendarActionType ?? default)
        != WorkflowEngine.Config.CalendarActionType.CheckAvailability
            ? "createEvent"
            : "checkAvailability";

    /// <summary>
    /// Uses only the first connection that ends at nodeId; if that source is a filter, returns the
    /// node feeding the filter, or the filter itself when nothing feeds it.
    /// </summary>
    public static WorkflowNode? SourceNode(
        IEnumerable<WorkflowConnection> connections,
        Func<string, WorkflowNode?> nodeFor,
        string nodeId)
    {
        // The sequence is materialized once because it is searched twice below.
        var list = connections as IReadOnlyList<WorkflowConnection> ?? connections.ToList();
        var conn = list.FirstOrDefault(c => c.ToNodeId == nodeId);
        if (conn == null) return null;
        var source = nodeFor(conn.FromNodeId);
        if (source == null) return null;
        // Looks back only one step, so a filter fed by another filter returns the second filter.
        if (source.NodeType == WorkflowNodeType.ActionFilter)
        {
            var filterConn = list.FirstOrDefault(c => c.ToNodeId == source.Id);
            var before = filterConn == null ? null : nodeFor(filterConn.FromNodeId);
            if (before != null) return before;
        }

        return source;
    }

    public static string HeaderSubtitle(WorkflowNode node, WorkflowNode? source = null)
    {
        var C = node.Config;
        Func<string, string> L = SettingsPanels.WorkflowLocalizer.L;
        switch (node.NodeType)
        {
            // ── Actions ──
            case WorkflowNodeType.ActionAttachment:
            {
                var list = C.AttachmentExtFilter;
                // An empty or null extension filter reads as "all".
                var txt = list is { Count: > 0 } ? string.Join(", ", list) : L("wf.module.action.all");
                return SettingsPanels.WorkflowLocalizer.L("wf.module.action.subtitle.attachment", txt);
            }
            case WorkflowNodeType.ActionFile:
            {
                if (C.FileAction is not { } act)
                    return L("wf.module.action.subtitle.file");
                return L("wf.module.action.file.modeOrganize") + " · " + Model.WorkflowConfigEnumUI.DisplayName(act);
            }
            case WorkflowNodeType.ActionMailEdit:
                return C.MailEditBodyMode == MailEditBodyMode.AiRework
                    ? L("wf.module.action.subtitle.mailEditAIRework")
                    : L("wf.module.action.subtitle.mailEdit");
            case WorkflowNodeType.ActionMailClassify:
            {
                // Counts actions plus labels with a non-blank name, e.g. 2 actions, 1 named label
                // and 1 blank label give 3.
                var n = (C.MailEditActions?.Count ?? 0) +
                        (C.MailEditLabels?.Count(l => !string.IsNullOrWhiteSpace(l?.Name)) ?? 0);
                return n <= 0 ? L("wf.module.action.subtitle.mailStateChange") : SettingsPanels.WorkflowLocalizer.L("wf.module.action.subtitle.taskCount", n);
            }
            case WorkflowNodeType.ActionBulkMail:
                return L("wf.module.action.subtitle.bulkMail");
            case WorkflowNodeType.ActionWebCrawl:
            {
                var action = L("wf.module.action.subtitle.webSearch");
                if (C.WebCrawlMode == WebCrawlMode.Search)
                {
                    var q = (C.WebCrawlSearchQuery ?? "").Trim();
                    q = Utilities.TextClip.Prefix(q, 14);
                    // If clipping shortened the trimmed query, an ellipsis marks the cut; a blank
                    // query leaves only the action label.
                    if (q.Length < (C.WebCrawlSearchQuery ?? "").Trim().Length) q += "…";
                    return q.Length == 0 ? action : action + " · " + q;
                }
                var n = C.WebCrawlUrls?.Count ?? 0;
                return n <= 0 ? action : action + " · " + SettingsPanels.WorkflowLocalizer.L("wf.module.action.subtitle.urlCount", n);
            }
            case WorkflowNodeType.ActionDocument:
            {
                var typeLabel = Model.WorkflowConfigEnumUI.DisplayName(C.DocumentType ?? default);
                // A known source takes precedence, so the AI-generation flag is not shown in that
                // case.
                if (source != null)
                    return source.Name + " → " + typeLabel;
                return C.DocumentAiGenerate == true ? SettingsPanels.WorkflowLocalizer.L("wf.nodeSubtitle.documentAI", typeLabel) : typeLabel;
            }
            case WorkflowNodeType.ActionDataSheet:
            case WorkflowNodeType.ActionLoopDataSheet:
            case WorkflowNodeType.ActionBindingDataSheet:
            {
                // Binding data sheets get no role prefix.
                var role = node.NodeType == WorkflowNodeType.ActionBindingDataSheet
                    ? "" : SettingsPanels.NodeSettingsAssist.DataSheetRoleTag(node);
                var mode = C.DataSheetMode ?? default;
                var scope = Model.WorkflowConfigEnumUI.DisplayName(C.DataSheetReadScope ?? default);
                // The loop-role check comes before the mode check, so loop sheets always show
                // their read scope whatever the mode.
                if (SettingsPanels.NodeSettingsAssist.IsLoopDataSheetRole(node))
                    return role + SettingsPanels.WorkflowLocalizer.L("wf.module.action.subtitle.readScope", scope);
                if (mode == DataSheetMode.Write)
                    return role + Model.WorkflowConfigEnumUI.DisplayName(mode) + " · " + Model.WorkflowConfigEnumUI.DisplayName(C.DataSheetWriteMode ?? default);
                return role + Model.WorkflowConfigEnumUI.DisplayName(mode) + " · " + scope;
            }
            default:
                return "";
        }
    }
}
