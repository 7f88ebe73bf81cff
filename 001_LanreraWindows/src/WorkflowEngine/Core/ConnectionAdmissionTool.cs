namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Centralised connection admission rules. All connection addition paths
/// share the same evaluation: static rule conformity (enforced by
/// <see cref="WorkflowConnectionRules"/>) and replace semantics for exclusive
/// inputs/outputs. Evaluation is graph-structure only; it never
/// inspects the nodes' runtime configuration.
/// </summary>
public static class ConnectionAdmissionTool
{
    /// <summary>Shared empty eviction list (avoids per-call allocations).</summary>
    private static readonly IReadOnlyList<string> NoEviction = Array.Empty<string>();

    /// <summary>
    /// Result of evaluating a connection addition against the current graph.
    /// When <see cref="Accepted"/> is false because of a rule, <see cref="EvictedConnectionIds"/>
    /// is empty and no state should change.
    /// </summary>
    public sealed record Admission(
        bool Accepted,
        IReadOnlyList<string> EvictedConnectionIds,
        ConnectionRejectReason Reason = ConnectionRejectReason.None,
        bool AlreadyExists = false);

    /// <summary>
    /// Evaluates whether the (from, to, fromOutputIndex, toInputIndex) edge may
    /// be inserted into <paramref name="existing"/>, and which existing edges
    /// must be evicted first (exclusive replace).
    ///
    /// Exclusive edges replaced:
    ///   - When the new edge runs from output index 1 to input index 1 (the
    ///     responder pair), any other edge that starts at (from, 1) or ends at
    ///     (to, 1) is evicted.
    ///   - When the new edge targets the top main input, any other edge that
    ///     ends at (to, topMainInputIndex) is evicted.
    /// </summary>
    public static Admission Evaluate(
        WorkflowNode from,
        WorkflowNode to,
        int fromOutputIndex,
        int toInputIndex,
        IReadOnlyList<WorkflowConnection> existing,
        int topMainInputIndex,
        IReadOnlyList<WorkflowNode>? nodes = null)
    {
        // Static rules run first so that a rejected edge never computes evictions. A rule
        // rejection returns the shared empty list, and the caller leaves the graph untouched.
        var staticReason = WorkflowConnectionRules.Evaluate(from, to, fromOutputIndex, toInputIndex, nodes, existing);
        if (staticReason != ConnectionRejectReason.None)
            return new Admission(false, NoEviction, staticReason);

        // The same connection id can be added more than once. A responder edge onto the top main
        // input may match both blocks, so consumers should tolerate duplicate ids.
        var evicted = new List<string>();

        // Responder pair exclusivity — reconnecting output 1 to input 1
        // replaces the old connections on both ends.
        if (fromOutputIndex == 1
            && toInputIndex == 1)
        {
            // Every edge leaving (from, 1) is evicted, even one whose target is the same node. An
            // exact duplicate is therefore evicted here and never counted as already existing
            // below.
            foreach (var c in existing)
            {
                if (c.FromNodeId == from.Id && c.FromOutputIndex == 1)
                {
                    evicted.Add(c.Id);
                }
            }
            // Every edge already ending at (to, 1) is evicted. This works together with the loop
            // above so that output 1 and input 1 each keep at most one connection.
            foreach (var c in existing)
            {
                if (c.ToNodeId == to.Id && c.ToInputIndex == 1)
                {
                    evicted.Add(c.Id);
                }
            }
        }

        // Top main input fan-in exclusivity: a fresh connection onto the top
        // main input evicts the connection that already ends there.
        if (toInputIndex == topMainInputIndex)
        {
            // This block runs independently of the responder block. It also matches an existing
            // identical edge, so re-adding the same edge onto the top main input evicts it and
            // reports Accepted instead of AlreadyExists.
            foreach (var c in existing)
            {
                if (c.ToNodeId == to.Id && c.ToInputIndex == topMainInputIndex)
                {
                    evicted.Add(c.Id);
                }
            }
        }

        // Idempotent re-connect: if the exact edge already exists after
        // eviction, nothing to add.
        var alreadyExists = existing.Any(c =>
            !evicted.Contains(c.Id)
            && c.FromNodeId == from.Id && c.ToNodeId == to.Id
            && c.FromOutputIndex == fromOutputIndex && c.ToInputIndex == toInputIndex);

        // AlreadyExists is reported with Accepted false and reason None. Callers must check
        // AlreadyExists before treating this as a rule rejection, and the evicted list may be
        // non-empty here.
        if (alreadyExists)
            return new Admission(false, evicted, ConnectionRejectReason.None, AlreadyExists: true);

        // An empty existing list yields Accepted with no evictions.
        return new Admission(true, evicted);
    }
}
