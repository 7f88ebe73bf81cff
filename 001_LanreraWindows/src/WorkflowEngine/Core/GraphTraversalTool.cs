/*
 * Answers whether any node reachable from a given node, following connections forward (downstream)
 * or backward (upstream), matches a predicate. All four public checks share one breadth-first
 * search and differ only in direction and predicate. The start node is tested only if a cycle
 * leads back to it.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public static class GraphTraversalTool
{
    public static bool HasDownstream(WorkflowNodeType nodeType, WorkflowNode node, WorkflowDefinition workflow) =>
        BfsContains(node, workflow, forward: true, match: n => n.NodeType == nodeType);

    public static bool HasUpstream(WorkflowNodeType nodeType, WorkflowNode node, WorkflowDefinition workflow) =>
        BfsContains(node, workflow, forward: false, match: n => n.NodeType == nodeType);

    public static bool HasDownstreamWriteDataSheet(WorkflowNode node, WorkflowDefinition workflow) =>
        BfsContains(node, workflow, forward: true, match: IsWriteDataSheet);

    public static bool HasUpstreamWriteDataSheet(WorkflowNode node, WorkflowDefinition workflow) =>
        BfsContains(node, workflow, forward: false, match: IsWriteDataSheet);

    /// <summary>
    /// A node counts as a writing data sheet only when its type is in the data-sheet family and its
    /// config mode is Write. Read-mode data-sheet nodes do not match.
    /// </summary>
    private static bool IsWriteDataSheet(WorkflowNode node) =>
        node.NodeType.IsDataSheetFamily() &&
        node.Config.DataSheetMode == WorkflowEngine.Config.DataSheetMode.Write;

    private static bool BfsContains(
        WorkflowNode start,
        WorkflowDefinition workflow,
        bool forward,
        Func<WorkflowNode, bool> match)
    {
        var visited = new HashSet<string>();
        // The queue is seeded with direct neighbours rather than the start node, so the start node
        // is not matched against itself.
        var queue = new Queue<string>(forward
            ? workflow.Connections.Where(c => c.FromNodeId == start.Id).Select(c => c.ToNodeId)
            : workflow.Connections.Where(c => c.ToNodeId == start.Id).Select(c => c.FromNodeId));

        while (queue.Count > 0)
        {
            string current = queue.Dequeue();
            // Ids are marked visited when dequeued. A node queued twice is expanded only once, so
            // cycles terminate.
            if (!visited.Add(current)) continue;

            // A connection may point to an id with no matching node. Such an id is not matched,
            // but its own connections are still followed.
            var node = workflow.Nodes.FirstOrDefault(n => n.Id == current);
            if (node is not null && match(node)) return true;

            foreach (var next in forward
                ? workflow.Connections.Where(c => c.FromNodeId == current).Select(c => c.ToNodeId)
                : workflow.Connections.Where(c => c.ToNodeId == current).Select(c => c.FromNodeId))
                queue.Enqueue(next);
        }

        return false;
    }
}
