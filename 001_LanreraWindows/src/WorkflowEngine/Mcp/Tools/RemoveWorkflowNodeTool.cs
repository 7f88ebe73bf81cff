/*
 * Deletes one node from a stored workflow after a series of guards: the node must resolve, must
 * not be a trigger, and must not be the only end node. An optional bridge edge is added first. A
 * copy of the graph without the node is then compared against the original to see whether other
 * nodes would break. A breaking removal is refused unless an earlier refusal for the same node was
 * recorded in the shared agent graph state and force is now set. Only then are the node's edges
 * and the node removed from the live workflow, attached children detached, and the result
 * persisted with layout and reported.
 */
using System.Globalization;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// <c>remove_workflow_node</c> — delete one node. Its connections go with it,
/// every node attached to it is detached rather than deleted, and the start
/// trigger cannot be removed at all.
///
/// <para><c>reconnect: true</c> bridges the node's single main predecessor to its
/// first main successor.</para>
/// </summary>
public sealed class RemoveWorkflowNodeTool : McpToolBase
{
    public override string Name => "remove_workflow_node";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override string Description =>
        "Removes a single node and all of its connected edges. The start (trigger) node cannot be deleted. An end node can only be deleted when there are two or more (the last one is preserved). If reconnect=true (and the node has exactly one main input and one main output), the preceding and following nodes are automatically reconnected along the main flow.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
            ["node"] = new(McpParamType.String, "Node to delete (ID/index/name)", Required: true),
            ["reconnect"] = new(McpParamType.Bool, "Automatically reconnect the deleted node's predecessor and successor along the main flow (default false)"),
            ["force"] = new(McpParamType.Bool,
                "Delete anyway even though other nodes depend on this one (default false). Only use this after this exact call has already been rejected once with [BLOCKED: removal_breaks_dependents], AND the user explicitly asked for this node to be gone. Never add it pre-emptively: on a first call it is ignored, and using it to silence a rejection is how one edit cascades into a broken workflow."),
        };

    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public RemoveWorkflowNodeTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowId = p.String("workflow_id") ?? p.String("workflowId")
            ?? throw McpToolException.MissingParameter("workflow_id");
        // Presence is checked on its own because the node may be given as an ID, an index or a
        // name, so it is not read as a string here.
        if (!p.Has("node")) throw McpToolException.MissingParameter("node");

        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        var target = WorkflowGraphEdit.ResolveNode(p.GetValueOrDefault("node"), workflow);
        if (target is null) return McpToolResult.Fail($"Node not found: {p.String("node") ?? "nil"}");

        var category = target.NodeType.Category();
        if (category == WorkflowNodeCategory.Trigger)
            return McpToolResult.Fail(
                $"The start (trigger) node cannot be deleted: {target.Name}[{target.NodeType.RawValue()}]. The start point is preserved.");
        if (category == WorkflowNodeCategory.End)
        {
            // Keep at least one end node.
            var endCount = workflow.Nodes.Count(n => n.NodeType.Category() == WorkflowNodeCategory.End);
            // Example: with two end nodes endCount is 2 and one may go; with one, the call fails
            // and nothing is changed.
            if (endCount <= 1)
                return McpToolResult.Fail(
                    $"The last end node cannot be deleted: {target.Name}. At least one end node is preserved "
                    + $"(currently {endCount}). Deletion is only allowed when there are two or more end nodes.");
        }

        var reconnect = p.Bool("reconnect") ?? false;
        // Snapshot of the edges before any bridge is added. It is the before side of the impact
        // check and the source of the neighbour lists in a refusal message.
        var originalConns = workflow.Connections.ToList();

        bool bridged = false;
        if (reconnect)
        {
            // Bridge along the main flow: the node's single incoming main edge to its
            // first outgoing main edge.
            var inMain = workflow.Connections.Where(c => c.ToNodeId == target.Id && c.ToInputIndex == 0).ToList();
            // Both lists select edges by target input 0, so an outgoing edge counts only when it
            // enters its successor's input 0, whatever output it leaves from.
            var outMain = workflow.Connections.Where(c => c.FromNodeId == target.Id && c.ToInputIndex == 0).ToList();
            // Bridging needs exactly one incoming edge; with several outgoing ones only the first
            // in list order is used. Example: with A→X, X→B and X→C, only A→B is added.
            if (inMain.Count == 1 && outMain.Count > 0)
            {
                var inEdge = inMain[0];
                var outEdge = outMain[0];
                var from = workflow.Nodes.FirstOrDefault(n => n.Id == inEdge.FromNodeId);
                var to = workflow.Nodes.FirstOrDefault(n => n.Id == outEdge.ToNodeId);
                if (from is not null && to is not null)
                {
                    // The new edge keeps the predecessor's output index and label and enters input
                    // 0. It is added straight to the live connection list, so it is part of the
                    // after-graph below and is persisted. A non-null return means the helper
                    // refused the edge, and bridged stays false.
                    var rejection = WorkflowGraphEdit.ApplyConnection(workflow.Connections, from, to,
                        inEdge.FromOutputIndex, 0, inEdge.Label, workflow.Nodes);
                    bridged = rejection is null;
                }
            }
        }

        // [removal_breaks_dependents] — refuse BEFORE detaching the children below.
        var before2 = new WorkflowDefinition
        {
            Id = workflow.Id,
            Name = workflow.Name,
            Nodes = workflow.Nodes,
            Connections = originalConns,
        };
        // Children attached to the target appear here as detached copies, so the check sees them
        // freed without touching the live nodes. Connections come from the live list, so a bridge
        // edge just added is included.
        var afterW = new WorkflowDefinition
        {
            Id = workflow.Id,
            Name = workflow.Name,
            Nodes = workflow.Nodes.Where(n => n.Id != target.Id)
                .Select(n => n.AttachedToNodeId == target.Id ? Detached(CopyNode(n)) : n).ToList(),
            Connections = workflow.Connections.Where(c => c.FromNodeId != target.Id && c.ToNodeId != target.Id).ToList(),
        };
        var impact = WorkflowGraphEdit.EditImpact(before2, afterW);
        if (impact.IsBlocking)
        {
            // The key ties a refusal to this workflow and node, so a recorded block for one node
            // does not unlock another.
            var loopKey = workflow.Id + "|node|" + target.Id;
            var forced = p.Bool("force") ?? false;
            var confirmed = _s.AgentGraphState?.IsRippleBlocked(loopKey) ?? false;
            // Removal goes ahead only when force is set and this same key was marked by an earlier
            // refused call. A first call with force is refused too, and marks the key so that a
            // repeated forced call passes. Without agent graph state, confirmed is always false
            // and a blocking removal cannot go through.
            if (!(forced && confirmed))
            {
                _s.AgentGraphState?.MarkRippleBlocked(loopKey);
                return McpToolResult.Fail(
                    BlockedMessage(target, before2, impact, forceIgnored: forced),
                    "wf.mcp.err.removeBreaksDependentsNamed",
                    messageArgs: new[] { target.Name ?? string.Empty, impact.BlockingErrors.Count.ToString(CultureInfo.InvariantCulture) });
            }
            // Logs the forced bypass with the node's label and the number of nodes it breaks.
            Serilog.Log.Warning("[#2017 파급 가드] force 우회 — 노드 {Node} 삭제로 {Count}개 노드가 깨짐. finalize 실패 예상.",
                WorkflowRunTrace.NodeLabel(target), impact.BlockingErrors.Count);
        }
        // Counted after any bridge was added; the bridge edge does not touch the target, so
        // removedEdges is just the target's own edges. Example: three edges on the target give 3.
        var before = workflow.Connections.Count;
        workflow.Connections.RemoveAll(c => c.FromNodeId == target.Id || c.ToNodeId == target.Id);
        workflow.Nodes.RemoveAll(n => n.Id == target.Id);

        // Every node that hangs off the target loses it instead of being deleted with it.
        var detachedChildren = workflow.Nodes
            .Where(n => n.Id != target.Id && n.AttachedToNodeId == target.Id).ToList();
        // Detached changes each child in place, so the saved nodes have no attachment and attach
        // mode off.
        foreach (var child in detachedChildren) Detached(child);

        var removedEdges = before - workflow.Connections.Count;
        await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);

        var data = new Dictionary<string, object?>
        {
            ["workflow_id"] = workflow.Id,
            ["removed_node"] = target.Id,
            ["removed_node_name"] = target.Name,
            ["removed_edges"] = removedEdges,
            ["bridged"] = bridged,
            ["node_count"] = workflow.Nodes.Count,
        };

        // Reached only on a forced removal, since a blocking impact otherwise returned earlier;
        // the induced errors tell the caller what to repair.
        if (impact.IsBlocking)
        {
            data["forced"] = true;
            data["induced_errors"] = impact.BlockingErrors.Select(e => (e.NodeName ?? "?") + ": " + e.Message).ToList();
            data["warning"] = $"This removal broke {impact.BlockingErrors.Count} other node(s) (listed in induced_errors). "
                + $"finalize_workflow WILL fail until you repair them. Fix them now with connect_workflow_nodes or add_workflow_node.";
        }
        if (impact.GraphLevelErrors.Count > 0)
            data["graph_level_errors"] = impact.GraphLevelErrors.Select(e => e.Message).ToList();
        if (impact.NewWarnings.Count > 0)
            data["new_warnings"] = impact.NewWarnings.Select(w => (w.NodeName ?? "graph") + ": " + w.Message).ToList();
        return McpToolResult.Ok(data);
    }

    /// <summary>
    /// A child of a deleted node is not deleted with it — it is detached and its
    /// trigger attach mode is switched off.
    /// </summary>
    private static WorkflowNode Detached(WorkflowNode trigger)
    {
        // Changes the node passed in and returns that same instance, so it works inside a Select
        // as well as a loop.
        trigger.AttachedToNodeId = null;
        trigger.Config.TriggerAttachMode = false;
        return trigger;
    }

    /// <summary>
    /// A copy of the node for the impact check, so the live node is not changed
    /// before the removal is allowed.
    /// </summary>
    private static WorkflowNode CopyNode(WorkflowNode node)
    {
        // Serializing a one-node definition and reading it back yields a separate node with its
        // own config, so detaching the copy leaves the live node's settings alone.
        var serializer = new WorkflowGraphSerializer();
        var copy = serializer.Deserialize(serializer.Serialize(new WorkflowDefinition { Nodes = { node } })).Nodes.FirstOrDefault();
        if (copy is not null) return copy;

        Serilog.Log.Warning("[MCP/remove_workflow_node] 노드 사본 왕복 실패 — 판정용 사본을 설정 없이 만든다 reason=clone_roundtrip_failed");
        // The fallback copy keeps type, name, id, position and attachment, but not the config.
        return new WorkflowNode(node.NodeType, node.Name)
        {
            Id = node.Id,
            Position = node.Position,
            AttachedToNodeId = node.AttachedToNodeId,
        };
    }

    /// <summary>
    /// Builds the refusal text from the pre-removal graph: the target's index, its direct
    /// neighbours over all edges, the victims as rendered by the graph helper, the suggested
    /// alternatives, and a note when force was given but ignored.
    /// </summary>
    private static string BlockedMessage(WorkflowNode target, WorkflowDefinition before, WorkflowGraphEdit.GraphEditImpact impact, bool forceIgnored)
    {
        var indexById = new Dictionary<string, int>();
        for (var i = 0; i < before.Nodes.Count; i++) indexById[before.Nodes[i].Id] = i;

        // Indices come from the before-graph, which still holds the target, so they match what the
        // caller used.
        var myIndex = indexById.TryGetValue(target.Id, out var idx) ? idx.ToString() : "?";

        // Edges whose other node is missing are dropped, so a list can be shorter than the edge
        // count.
        var predecessors = before.Connections
            .Where(c => c.ToNodeId == target.Id)
            .Select(c => before.Nodes.FirstOrDefault(n => n.Id == c.FromNodeId))
            .Where(n => n is not null).Cast<WorkflowNode>().ToList();
        var successors = before.Connections
            .Where(c => c.FromNodeId == target.Id)
            .Select(c => before.Nodes.FirstOrDefault(n => n.Id == c.ToNodeId))
            .Where(n => n is not null).Cast<WorkflowNode>().ToList();

        string Fmt(List<WorkflowNode> nodes) =>
            nodes.Count == 0 ? "none"
            : string.Join(", ", nodes.Select(n =>
                $"node_index={(indexById.TryGetValue(n.Id, out var i) ? i.ToString() : "?")} \"{n.Name}\""));

        var victims = $"[BLOCKED: removal_breaks_dependents] Removing node_index={myIndex} \"{target.Name}\" "
            + $"[{target.NodeType.RawValue()}] would break {impact.BlockingErrors.Count} other node(s) that depend on it. "
            + $"The workflow was NOT modified.\n\nNodes that would break:\n"
            + $"{WorkflowGraphEdit.RenderImpactVictims(impact, before)}";

        var how =
            $"\n\nThis node is currently wired as: predecessors=[{Fmt(predecessors)}] -> node_index={myIndex} "
            + $"-> successors=[{Fmt(successors)}].\n\n"
            + $"WHAT TO DO INSTEAD (in order of preference):\n"
            + $"  1. If this node is isolated or mis-wired, RECONNECT it — do not remove it. A node with no input is\n"
            + $"     fixed by GIVING IT AN INPUT, never by deleting it:\n"
            + $"         connect_workflow_nodes(from=<upstream_index>, to={myIndex})\n"
            + $"     Wire it back from the node it used to follow, not from an arbitrary node — connecting the wrong\n"
            + $"     upstream just moves the error somewhere else.\n"
            + $"  2. If you are replacing this node, add the replacement and wire it into the same path FIRST.\n"
            + $"     The block then clears by itself, because the dependency is satisfied again.\n"
            + $"  3. If you really are tearing down this whole branch, delete the DEPENDENT nodes first — the list\n"
            + $"     above is ordered deepest-downstream first, so delete them in that order, then retry this node.";

        var msg = victims + how;

        // Added only when force was passed on a refused call; it tells the caller that repeating
        // the same forced call will now pass.
        if (forceIgnored)
            msg += "\n\nNOTE: force=true was ignored on this first attempt — that is by design. "
                + "If the user explicitly asked for THIS node to be deleted, repeat the exact same call "
                + "with force=true now, and then repair the nodes listed above yourself.";

        return msg;
    }
}
