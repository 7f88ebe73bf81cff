namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Computes whether a connection may be split by inserting a new node into
/// it. Insertion-style connection additions remove the original edge and route
/// both endpoints through the inserted node.
///
/// Responder output (index 1) is deliberately excluded from splitting.
/// </summary>
public static class EdgeSplitEligibilityTool
{
    /// <summary>
    /// Plan for splitting <paramref name="connection"/> into
    /// from-&gt;new and new-&gt;to: remove the original, add the upstream
    /// edge from the original source output (keeping the edge's Label), and
    /// add the downstream edge into the original target input.
    ///
    /// Returns null when the edge is not splittable (source does not
    /// resolve, the target input is not index 0, or the source output is
    /// index 1 — the responder output).
    /// </summary>
    public static SplitPlan? Plan(WorkflowConnection connection, WorkflowNode? fromNode)
    {
        // An unresolved source node cannot be split. Only null is checked here; the node's
        // contents are never inspected.
        if (fromNode == null)
        {
            return null;
        }

        // Only index 0 (the first/primary input) is eligible; the responder
        // output (index 1) is never split.
        if (connection.ToInputIndex != 0 || connection.FromOutputIndex == 1)
        {
            return null;
        }

        // The upstream and downstream edges reuse the original endpoints and indices unchanged.
        // For example, A:0 to B:0 becomes A:0 to new, then new to B:0, and the Label moves to the
        // upstream edge.
        return new SplitPlan(
            RemoveConnectionId: connection.Id,
            UpstreamFromNodeId: connection.FromNodeId,
            UpstreamFromOutputIndex: connection.FromOutputIndex,
            UpstreamLabel: connection.Label,
            DownstreamToNodeId: connection.ToNodeId,
            DownstreamToInputIndex: connection.ToInputIndex);
    }

    /// <summary>Plain data describing the split.</summary>
    public sealed record SplitPlan(
        string RemoveConnectionId,
        string UpstreamFromNodeId,
        int UpstreamFromOutputIndex,
        string UpstreamLabel,
        string DownstreamToNodeId,
        int DownstreamToInputIndex);
}
