/*
 * Checks a node list against ordering rules and returns the message of the first rule broken, or
 * null when none is. Checks run in a fixed order: trigger first, end last, each bulk mail right
 * after a compose mail, each web crawl right before a document or data-sheet node.
 */
using System;
using System.Collections.Generic;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

// The save-validity rules for the order of workflow nodes.
internal static class WorkflowOrdering
{
    // null = valid.
    public static string? Validate(IReadOnlyList<WorkflowNode> nodes)
    {
        // An empty list passes, since no rule has a node to check.
        if (nodes.Count == 0) return null;
        if (nodes[0].NodeType.Category() != WorkflowNodeCategory.Trigger)
            return $"The trigger node must be first (current: {nodes[0].NodeType.RawValue()})";
        if (nodes[^1].NodeType.Category() != WorkflowNodeCategory.End)
            return $"The end node must be last (current: {nodes[^1].NodeType.RawValue()})";
        // At index 0 the preceding type is null, which never equals compose mail, so a bulk mail
        // there fails.
        for (int i = 0; i < nodes.Count; i++)
            if (nodes[i].NodeType == WorkflowNodeType.ActionBulkMail && (i == 0 ? (WorkflowNodeType?)null : nodes[i - 1].NodeType) != WorkflowNodeType.ActionComposeMail)
                return $"action_bulk_mail (index {i}) must be immediately preceded by action_compose_mail. (current preceding node: {(i == 0 ? "(none)" : nodes[i - 1].NodeType.RawValue())})";
        for (int i = 0; i < nodes.Count; i++) // crawl → document or database node
            if (nodes[i].NodeType == WorkflowNodeType.ActionWebCrawl &&
                (i + 1 >= nodes.Count || !new HashSet<WorkflowNodeType> { WorkflowNodeType.ActionDocument, WorkflowNodeType.ActionDataSheet, WorkflowNodeType.ActionLoopDataSheet, WorkflowNodeType.ActionBindingDataSheet }.Contains(nodes[i + 1].NodeType)))
                return $"action_web_crawl (index {i}) must be followed by an action_document or a database node" + (i + 1 < nodes.Count ? $" (current: {nodes[i + 1].NodeType.RawValue()})" : ".");
        return null;
    }
}
