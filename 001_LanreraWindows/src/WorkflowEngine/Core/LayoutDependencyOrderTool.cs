/*
 * Reorders the node list in place so that nodes appear before or after the nodes they depend on.
 * Every bulk-mail node gets a compose-mail node directly before it, moved from later in the list
 * or newly created. Every web-crawl node gets a document or data-sheet-like node directly after
 * it, in the same way. Finally all triggers go to the front and all End nodes to the back, each
 * group keeping its relative order. Lists with fewer than two nodes are left untouched.
 */
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class LayoutDependencyOrderTool
{
    public static void EnsureDependencyOrder(List<WorkflowNode> nodes)
    {
        if (nodes.Count < 2) return;

        int i = 0;
        while (i < nodes.Count)
        {
            if (nodes[i].NodeType != WorkflowNodeType.ActionBulkMail)
            {
                i++;
                continue;
            }

            if (i > 0 && nodes[i - 1].NodeType == WorkflowNodeType.ActionComposeMail)
            {
                i++;
                continue;
            }

            // Searches only after the bulk-mail node; a compose node before it but not adjacent is
            // not moved, and a new one is created instead.
            int composeIndex = nodes.FindIndex(i + 1, n => n.NodeType == WorkflowNodeType.ActionComposeMail);
            if (composeIndex >= 0)
            {
                var compose = nodes[composeIndex];
                nodes.RemoveAt(composeIndex);
                // Inserting at i pushes the bulk-mail node to i + 1. The i++ below then lands on
                // it, and it now sees compose directly before it and passes.
                nodes.Insert(i, compose);
            }
            else
            {
                nodes.Insert(i, Lanrera.Windows.Views.Workflow.Model.WorkflowNodeTypeUI.Create(WorkflowNodeType.ActionComposeMail, WorkflowPoint.Zero));
            }
            i++;
        }

        var dbLikeTypes = new HashSet<WorkflowNodeType>
        {
            WorkflowNodeType.ActionDataSheet,
            WorkflowNodeType.ActionLoopDataSheet,
            WorkflowNodeType.ActionBindingDataSheet
        };

        i = 0;
        while (i < nodes.Count)
        {
            if (nodes[i].NodeType != WorkflowNodeType.ActionWebCrawl)
            {
                i++;
                continue;
            }

            int desired = i + 1;
            if (desired < nodes.Count && (nodes[desired].NodeType == WorkflowNodeType.ActionDocument || dbLikeTypes.Contains(nodes[desired].NodeType)))
            {
                i++;
                continue;
            }

            // Searches from the slot right after the crawl, so an existing node there or later is
            // moved into that slot.
            int docIndex = nodes.FindIndex(desired, n => n.NodeType == WorkflowNodeType.ActionDocument || dbLikeTypes.Contains(n.NodeType));
            if (docIndex >= 0)
            {
                var doc = nodes[docIndex];
                nodes.RemoveAt(docIndex);
                nodes.Insert(desired, doc);
            }
            else
            {
                nodes.Insert(desired, Lanrera.Windows.Views.Workflow.Model.WorkflowNodeTypeUI.Create(WorkflowNodeType.ActionDocument, WorkflowPoint.Zero));
            }
            // Steps onto the moved or created node, which is not a crawl node, so the scan
            // continues past it.
            i++;
        }

        HoistTerminals(nodes);
    }

    private static void HoistTerminals(List<WorkflowNode> nodes)
    {
        var triggers = new List<WorkflowNode>();
        var middle = new List<WorkflowNode>();
        var endings = new List<WorkflowNode>();

        foreach (var n in nodes)
        {
            switch (n.NodeType.Category())
            {
                case WorkflowNodeCategory.Trigger: triggers.Add(n); break;
                case WorkflowNodeCategory.End:     endings.Add(n); break;
                default:                           middle.Add(n); break;
            }
        }

        // No triggers or End nodes means there is nothing to hoist.
        if (triggers.Count == 0 && endings.Count == 0)
            return;

        // Checks whether triggers already form the prefix and End nodes the suffix in the same
        // order; if so the list is not rewritten.
        bool orderCorrect = true;
        for (int i = 0; i < triggers.Count && orderCorrect; i++)
            if (!ReferenceEquals(nodes[i], triggers[i])) orderCorrect = false;

        int endStart = nodes.Count - endings.Count;
        for (int j = 0; j < endings.Count && orderCorrect; j++)
            if (!ReferenceEquals(nodes[endStart + j], endings[j])) orderCorrect = false;

        if (orderCorrect) return;

        // A stable partition: triggers, then all other nodes, then End nodes, each in their
        // original order.
        nodes.Clear();
        nodes.AddRange(triggers);
        nodes.AddRange(middle);
        nodes.AddRange(endings);
    }
}
