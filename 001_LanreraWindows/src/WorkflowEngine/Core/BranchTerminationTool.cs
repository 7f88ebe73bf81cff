using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>Branch-termination reachability analysis shared by the runtime
/// validator and the designer. EndSimple and DataSheet-family nodes both
/// terminate a branch. See <c>ai/api/sheet-tools.md</c>.</summary>
public static class BranchTerminationTool
{
    /// <summary>Walks the workflow's node set and returns the ids of the nodes
    /// that cannot reach ANY termination — a node with no outgoing connections,
    /// or one whose every downstream path dead-ends without crossing an EndSimple
    /// or DataSheet-family node. Empty when the workflow is fully connected.</summary>
    public static IReadOnlyList<string> UnreachableNodeIds(
        IReadOnlyList<WorkflowNode> nodes,
        IReadOnlyList<WorkflowConnection> connections)
    {
        var endIds = nodes.Where(n => n.NodeType == WorkflowNodeType.EndSimple)
            .Select(n => n.Id).ToHashSet();
        var sheetIds = nodes.Where(n => n.NodeType.IsDataSheetFamily())
            .Select(n => n.Id).ToHashSet();
        var terminalIds = new HashSet<string>(endIds);
        terminalIds.UnionWith(sheetIds);
        // Connections from node ids that are not in the node list still enter this map and can be
        // walked.
        var outgoing = new Dictionary<string, List<string>>();
        foreach (var c in connections)
        {
            if (!outgoing.TryGetValue(c.FromNodeId, out var deps))
            {
                deps = new List<string>();
                outgoing[c.FromNodeId] = deps;
            }
            deps.Add(c.ToNodeId);
        }
        return FindUnreachableNodes(nodes.Select(n => n.Id).ToList(), terminalIds, outgoing);
    }

    private static List<string> FindUnreachableNodes(
        List<string> nodeIds,
        HashSet<string> terminalIds,
        Dictionary<string, List<string>> outgoing)
    {
        var canReach = new Dictionary<string, bool>();

        // Results are memoized per node. A false result is only cached for dead ends and at the
        // top of a walk, where no path was cut short by a node still being visited.
        bool ReachesEnd(string nodeId, HashSet<string> visiting)
        {
            if (canReach.TryGetValue(nodeId, out var cached))
                return cached;
            if (visiting.Contains(nodeId))
                return false; // cycle without a terminator — doesn't count.

            visiting.Add(nodeId);
            try
            {
                // A target id with no outgoing edges, including an id not in the node list, is a
                // dead end.
                if (!outgoing.TryGetValue(nodeId, out var downstream) || downstream.Count == 0)
                {
                    canReach[nodeId] = false;
                    return false;
                }
                foreach (var next in downstream)
                {
                    if (ReachesEnd(next, visiting))
                    {
                        canReach[nodeId] = true;
                        return true;
                    }
                }
                if (visiting.Count == 1)
                    canReach[nodeId] = false;
                return false;
            }
            finally
            {
                // The node is removed on the way out so other paths may pass through it again.
                visiting.Remove(nodeId);
            }
        }

        // Terminators are seeded before any walk so the recursion stops at them.
        foreach (var id in terminalIds)
            canReach[id] = true;

        var unreachable = new List<string>();
        foreach (var id in nodeIds)
        {
            if (terminalIds.Contains(id)) continue; // already a terminator
            if (!ReachesEnd(id, new HashSet<string>()))
                unreachable.Add(id);
        }
        return unreachable;
    }

    /// <summary>True when at least one node reachable from a single output port
    /// of a node is a terminator (an End-family node or a DataSheet-family
    /// node). A port with no connection cannot terminate and returns
    /// false.</summary>
    public static bool PortReachesEnd(
        string nodeId,
        int portIndex,
        WorkflowDefinition workflow)
    {
        var visited = new HashSet<string>();
        var queue = new Queue<string>(
            workflow.Connections
                .Where(c => c.FromNodeId == nodeId && c.FromOutputIndex == portIndex)
                .Select(c => c.ToNodeId));
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // The visited set keeps cycles from looping forever.
            if (!visited.Add(current)) continue;
            var node = workflow.Nodes.FirstOrDefault(n => n.Id == current);
            // Ids with no matching node are skipped but their outgoing edges are still followed.
            if (node is not null)
            {
                // Any End-category node counts here, while UnreachableNodeIds only treats
                // EndSimple as an end.
                if (node.NodeType.Category() == WorkflowNodeCategory.End || node.IsDataSheetFamily)
                    return true;
            }
            foreach (var c in workflow.Connections.Where(c => c.FromNodeId == current))
                queue.Enqueue(c.ToNodeId);
        }
        return false;
    }

    /// <summary>True if ANY of the node's output ports cannot reach a
    /// terminator. A node with zero output ports cannot have an unterminated
    /// port and returns false.</summary>
    public static bool HasUnterminatedPort(WorkflowNode node, WorkflowDefinition workflow)
    {
        var portCount = node.NodeType.OutputCount();
        // Ports are numbered 0 to OutputCount()-1, matching FromOutputIndex.
        if (portCount <= 0) return false;
        for (var i = 0; i < portCount; i++)
        {
            if (!PortReachesEnd(node.Id, i, workflow)) return true;
        }
        return false;
    }

    /// <summary>The non-terminator nodes whose output ports do not all terminate.
    /// Empty when every such node terminates on every output port.</summary>
    public static IReadOnlyList<WorkflowNode> UnterminatedLeaves(WorkflowDefinition workflow)
    {
        var ret = new List<WorkflowNode>();
        foreach (var node in workflow.Nodes)
        {
            // End nodes and sheet nodes are terminators themselves, so they are not checked.
            if (node.NodeType.Category() == WorkflowNodeCategory.End) continue;
            if (node.IsDataSheetFamily) continue; // intentional terminator
            if (HasUnterminatedPort(node, workflow)) ret.Add(node);
        }
        return ret;
    }
}
