using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Single source of truth for which output -> input connections the workflow canvas permits.
/// </summary>
public static class WorkflowConnectionRules
{
    /// <summary>
    /// True when drafting a connection from output port <paramref name="fromOutputIndex"/> of
    /// <paramref name="from"/> onto input port <paramref name="toInputIndex"/> of <paramref name="to"/>
    /// is allowed. When <paramref name="nodes"/> and <paramref name="connections"/> are supplied, a
    /// bulk-mail input additionally requires an ActionComposeMail node reachable upstream through
    /// existing edges.
    /// </summary>
    public static bool IsValid(
        WorkflowNode from,
        WorkflowNode to,
        int fromOutputIndex,
        int toInputIndex,
        IReadOnlyList<WorkflowNode>? nodes = null,
        IReadOnlyList<WorkflowConnection>? connections = null)
    {
        return Evaluate(from, to, fromOutputIndex, toInputIndex, nodes, connections) == ConnectionRejectReason.None;
    }

    /// <summary>
    /// Returns the reason a connection is refused, or <see cref="ConnectionRejectReason.None"/> when
    /// the connection is permitted.
    /// </summary>
    public static ConnectionRejectReason Evaluate(
        WorkflowNode from,
        WorkflowNode to,
        int fromOutputIndex,
        int toInputIndex,
        IReadOnlyList<WorkflowNode>? nodes = null,
        IReadOnlyList<WorkflowConnection>? connections = null)
    {
        // No self-loop, and End nodes have no output.
        if (from.Id == to.Id) return ConnectionRejectReason.SelfConnection;
        // Checked before the port rules, so an End node is refused as a source on every channel,
        // including the aux binding channel.
        if (from.NodeType.Category() == WorkflowNodeCategory.End) return ConnectionRejectReason.EndNodeHasNoOutput;

        // Aux binding channel (output 1 -> input 1): exactly one endpoint must be a DataSheet-family
        // node, and the other endpoint must be able to host aux binding ports.
        if (fromOutputIndex == 1 && toInputIndex == 1)
        {
            // Both endpoints are tested separately because only one direction is required: either
            // the sheet feeds the host or the host feeds the sheet.
            var fromIsSheet = from.IsDataSheetFamily;
            var toIsSheet = to.IsDataSheetFamily;
            if (fromIsSheet && !toIsSheet)
            {
                return to.IsHostEligibleForAuxBindingPorts
                    ? ConnectionRejectReason.None
                    : ConnectionRejectReason.HostNotEligibleForBinding;
            }
            if (!fromIsSheet && toIsSheet)
            {
                return from.IsHostEligibleForAuxBindingPorts
                    ? ConnectionRejectReason.None
                    : ConnectionRejectReason.HostNotEligibleForBinding;
            }
            // Reached when both endpoints or neither endpoint is a DataSheet-family node.
            return ConnectionRejectReason.DbChannelNeedsExactlyOneDataSheet;
        }

        var isDataSheetConnection = from.IsDataSheetFamily || to.IsDataSheetFamily;
        // Any edge that touches a DataSheet-family node and is not the 1 -> 1 channel is refused,
        // so sheets never join the main flow.
        if (isDataSheetConnection) return ConnectionRejectReason.DataSheetNeedsDbChannel;

        // Input 1 is reserved for binding, so it takes only the 1 -> 1 edge handled above.
        if (toInputIndex == 1) return ConnectionRejectReason.BindingPortNotForMainEdge;
        // Output index is not checked against OutputCount; only a count of zero is refused here.
        if (from.NodeType.OutputCount() <= 0) return ConnectionRejectReason.SourceHasNoOutput;
        if (to.NodeType.InputCount() <= 0) return ConnectionRejectReason.TargetHasNoInput;

        // The bulk-mail rule covers only the main input and runs after the generic checks, so its
        // reasons appear only for otherwise valid edges.
        if (to.NodeType == WorkflowNodeType.ActionBulkMail && toInputIndex == 0)
        {
            // Without nodes and connections the search sees only the source node itself, so the
            // edge is allowed only when the source is a compose node.
            if (!HasComposeUpstream(from, nodes, connections))
                return ConnectionRejectReason.BulkMailNeedsComposeUpstream;
            // Checked after the upstream test, so a filter's second output (index 1) is refused
            // only once a compose node has been found upstream.
            if (fromOutputIndex != 0)
                return ConnectionRejectReason.BulkMailNeedsMainOutput;
        }

        return ConnectionRejectReason.None;
    }

    /// <summary>
    /// True when <paramref name="from"/> is a compose node, or when a compose node is reachable by
    /// walking the existing edges backwards from it.
    /// </summary>
    private static bool HasComposeUpstream(
        WorkflowNode from,
        IReadOnlyList<WorkflowNode>? nodes,
        IReadOnlyList<WorkflowConnection>? connections)
    {
        if (IsCompose(from)) return true;
        // With no edges nothing lies upstream, so the direct-source test above is the only way to
        // pass.
        if (nodes is null || connections is null || connections.Count == 0) return false;

        var composeIds = new HashSet<string>();
        foreach (var n in nodes)
            if (IsCompose(n)) composeIds.Add(n.Id);
        if (composeIds.Count == 0) return false;

        // Maps each target to its sources so the search walks edges backwards; duplicate edges
        // only add repeated entries.
        var incomingByTarget = new Dictionary<string, List<string>>();
        foreach (var c in connections)
        {
            if (!incomingByTarget.TryGetValue(c.ToNodeId, out var list))
                incomingByTarget[c.ToNodeId] = list = new List<string>();
            list.Add(c.FromNodeId);
        }

        // The source is marked visited first, so a cycle that leads back to it does not requeue
        // it.
        var visited = new HashSet<string> { from.Id };
        var queue = new Queue<string>();
        queue.Enqueue(from.Id);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (!incomingByTarget.TryGetValue(current, out var predecessors)) continue;
            foreach (var id in predecessors)
            {
                // The visited set stops cycles in the saved graph from looping forever.
                if (!visited.Add(id)) continue;
                // The check runs when a predecessor is found rather than when it is dequeued, so
                // the search returns as soon as the nearest compose node is reached.
                if (composeIds.Contains(id)) return true;
                queue.Enqueue(id);
            }
        }
        return false;
    }

    private static bool IsCompose(WorkflowNode n) =>
        n.NodeType == WorkflowNodeType.ActionComposeMail;
}
