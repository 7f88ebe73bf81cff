/*
 * Edits a workflow graph in place for MCP tools. It resolves node and branch references that may
 * arrive as numbers, ids, names or words. It adds single edges after a rule check and treats an
 * output-1 to input-1 edge as an exclusive channel. Before saving, it can close dangling outputs
 * of agent-added nodes with new end nodes, and it can drop end nodes that have no incoming edge.
 * It also compares validation results from before and after an edit so that only issues the edit
 * introduced are reported.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.Views.Workflow.Model;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

internal static class WorkflowGraphEdit
{


    /// <summary>
    /// Lookup order: a non-string number is used only as a list index. A string is tried as a node
    /// id first, then as an index, then as a node name. Example: with 5 nodes and no node whose id
    /// is "3", the string "3" returns Nodes[3]. An out-of-range index, a name that matches nothing,
    /// or any other input type yields null.
    /// </summary>
    public static WorkflowNode? ResolveNode(object? raw, WorkflowDefinition workflow)
    {
        var asInt = McpParams.AsInt(raw);
        // Strings are kept out of this branch even if they read as numbers, so an id or name match
        // can win before the index reading.
        if (asInt.HasValue && raw is not string)
        {
            var i = asInt.Value;
            return i >= 0 && i < workflow.Nodes.Count ? workflow.Nodes[i] : null;
        }
        if (raw is string s)
        {
            var byId = workflow.Nodes.FirstOrDefault(n => n.Id == s);
            if (byId is not null) return byId;
            if (int.TryParse(s, out var idx) && idx >= 0 && idx < workflow.Nodes.Count)
                return workflow.Nodes[idx];
            // With duplicate names, the first node in list order is returned.
            return workflow.Nodes.FirstOrDefault(n => n.Name == s);
        }
        return null;
    }

    // Port-index wording → index. The decision branch's two result ports
    // are positional 0=true, 1=false, so the coordinator-facing vocabulary maps straight
    // onto `fromOutputIndex`. Accepts the natural word forms (any of the shipped locales)
    // and the numeric index the tool's own schema advertises.
    public static int ResolveBranchIndex(object? raw)
    {
        // Anything unrecognised, including null, an unknown word or an unparsable string, falls
        // through to the return 0 below. That means it is read as the true branch.
        switch (raw)
        {
            // A non-string number is returned as is, without any range check, so a value such as 5
            // or -1 passes straight through.
            case not string when McpParams.AsInt(raw) is { } n: return n;
            case string s:
                switch (s.ToLowerInvariant())
                {
                    case "true" or "pass" or "vrai" or "yes" or "oui" or "はい" or "sí" or "si"
                         or "verdadero" or "真" or "참":
                        return 0;
                    case "fail" or "faux" or "いいえ" or "non" or "거짓" or "no" or "false"
                         or "falso" or "偽":
                        return 1;
                    // Numeric strings are checked only after the word lists. For example, "2"
                    // returns 2, also without a range check.
                    case var str when int.TryParse(str, out var idx):
                        return idx;
                }
                break;
        }
        return 0;
    }

    // Single-edge core; `fromOutputIndex` / `toInputIndex` are positional port indices.
    // Returns a failure hint, or `null` when the edge was added.
    public static string? ApplyConnection(
        System.Collections.Generic.List<WorkflowConnection> connections,
        WorkflowNode from, WorkflowNode to, int fromOutputIndex, int toInputIndex, string? label,
        System.Collections.Generic.IReadOnlyList<WorkflowNode>? nodes = null)
    {
        // Any non-default result from the rule evaluation counts as a violation. The hint is
        // returned and the connection list is left unchanged. Passing the full node list and the
        // existing connections lets the rules judge the edge in context.
        if (WorkflowConnectionRules.Evaluate(from, to, fromOutputIndex, toInputIndex, nodes, connections) != default)
        {
            return ConnectionViolationHint(from, to, fromOutputIndex, toInputIndex);
        }

        // An edge from output 1 to input 1 is exclusive at both ends. The source's existing
        // output-1 edges and the target's existing input-1 edges are removed first, so each side
        // keeps only the new edge. DbChannelDisplacements reports exactly these removals, so it
        // must run before this call.
        if (fromOutputIndex == 1 && toInputIndex == 1)
        {
            connections.RemoveAll(c => c.FromNodeId == from.Id && c.FromOutputIndex == 1);
            connections.RemoveAll(c => c.ToNodeId == to.Id && c.ToInputIndex == 1);
        }

        // An identical edge (same nodes and ports) is not added twice. Its existing label is kept,
        // and the call still returns null as a success.
        if (!connections.Any(c => c.FromNodeId == from.Id && c.ToNodeId == to.Id
                                  && c.FromOutputIndex == fromOutputIndex && c.ToInputIndex == toInputIndex))
        {
            connections.Add(new WorkflowConnection
            {
                FromNodeId = from.Id,
                ToNodeId = to.Id,
                FromOutputIndex = fromOutputIndex,
                ToInputIndex = toInputIndex,
                Label = label,
            });
        }
        return null;
    }

    /// <summary>
    /// Lists, as "Source → Target" names via nodeName, the edges that ApplyConnection would remove
    /// for a 1→1 connection. Any other port pair returns an empty list. Example: from A to B, where
    /// the edge A→C and the edge D→B both use port 1, this returns ["A → C", "D → B"].
    /// </summary>
    public static System.Collections.Generic.List<string> DbChannelDisplacements(
        System.Collections.Generic.IReadOnlyList<WorkflowConnection> connections,
        WorkflowNode from, WorkflowNode to, int fromOutputIndex, int toInputIndex,
        System.Func<string, string> nodeName)
    {
        if (fromOutputIndex != 1
            || toInputIndex != 1)
        {
            return new System.Collections.Generic.List<string>();
        }
        return connections
            .Where(c => (c.FromNodeId == from.Id && c.FromOutputIndex == 1)
                     || (c.ToNodeId == to.Id && c.ToInputIndex == 1))
            // host↔data_sheet edges (self included) are the DB channel being edited — not displaced siblings.
            .Where(c => !(c.FromNodeId == from.Id && c.ToNodeId == to.Id))
            .Select(c => nodeName(c.FromNodeId) + " → " + nodeName(c.ToNodeId))
            .ToList();
    }


    // 단일 위상 DB 채널: 어느 쪽이 data_sheet 인지 판별 → 결합성(data_sheet 가 host 의 vertical "database" 입력에 붙음 = db_read, host → data_sheet = db_write)을 반환. 둘 중 하나가 data_sheet 가 아니거나 둘 다 data_sheet 면 null.
    public static (WorkflowNode DataSheet, WorkflowNode Host)? IdentifyDataSheetAndHost(WorkflowNode a, WorkflowNode b)
    {
        // A pair qualifies only when exactly one of the two nodes is in the data-sheet family.
        // Order of the arguments does not matter for which node becomes the DataSheet.
        if (a.IsDataSheetFamily && !b.IsDataSheetFamily) return (a, b);
        if (!a.IsDataSheetFamily && b.IsDataSheetFamily) return (b, a);
        return default;
    }

    /// <summary>
    /// Example: a data sheet as `from` gives "db_read", a data sheet as `to` gives "db_write", and
    /// two hosts or two data sheets give "db_invalid".
    /// </summary>
    public static string? DbChannelMode(WorkflowNode from, WorkflowNode to)
        => IdentifyDataSheetAndHost(from, to) switch
        {
            null => "db_invalid",
            var t when t.Value.DataSheet.Id == from.Id => "db_read",
            _ => "db_write",
        };

    /// <summary>
    /// When no workflow store is available the save is skipped, but both change notifications are
    /// still raised.
    /// </summary>
    public static async System.Threading.Tasks.Task PersistAsync(IMcpServices s, McpResolve resolve, WorkflowDefinition workflow)
    {
        if (s.Workflows is not null)
        {
            await s.Workflows.UpdateAsync(workflow);
        }

        resolve.NotifyWorkflowListChanged();
        s.WorkflowNotifier?.NotifyAgentSessionActivityChanged();
    }

    public static System.Threading.Tasks.Task PersistWithLayoutAsync(IMcpServices s, McpResolve resolve, WorkflowDefinition workflow)
    {
        // Node positions are recomputed from the current connections before saving, so any
        // positions set during the edit are overwritten.
        AutoLayoutTool.ApplyLayout(workflow.Nodes, workflow.Connections);
        return PersistAsync(s, resolve, workflow);
    }

    // Determinism: only the agent-added nodes in `agentAddedNodeIds`, in `nodes` order, with a
    // port-ascending order of dangling outputs per node. Pre-existing nodes are NEVER touched.
    public static System.Collections.Generic.List<WorkflowGraphEdit.AutoWireRecord> AutoWireDanglingOutputs(
        System.Collections.Generic.List<WorkflowNode> nodes,
        System.Collections.Generic.List<WorkflowConnection> connections,
        System.Collections.Generic.IReadOnlyCollection<string> agentAddedNodeIds)
    {
        // Mutates `nodes` and `connections`. Each record names the source node, the port that was
        // closed, and the end node that was created.
        var wired = new System.Collections.Generic.List<WorkflowGraphEdit.AutoWireRecord>();
        if (agentAddedNodeIds.Count == 0) return wired;

        var addedById = agentAddedNodeIds as System.Collections.Generic.ISet<string>
            ?? new System.Collections.Generic.HashSet<string>(agentAddedNodeIds);

        // The loop iterates a snapshot because end nodes are appended to `nodes` inside it. This
        // also keeps the new end nodes from being visited themselves.
        foreach (var node in nodes.ToList())
        {
            if (!addedById.Contains(node.Id)) continue;
            if (node.NodeType.Category() == WorkflowNodeCategory.Trigger) continue;
            if (node.NodeType.Category() == WorkflowNodeCategory.End) continue;
            if (node.IsDataSheetFamily || node.IsParasiticTrigger) continue;
            if (node.NodeType.OutputCount() <= 0) continue;

            // An added node with no incoming edge is left untouched, so only nodes already
            // reachable from upstream get their outputs closed.
            bool hasUpstream = connections.Any(c => c.ToNodeId == node.Id);
            if (!hasUpstream) continue;

            for (var port = 0; port < node.NodeType.OutputCount(); port++)
            {
                // Ports are scanned in ascending order, and a port that already has any outgoing
                // edge is skipped.
                if (connections.Any(c => c.FromNodeId == node.Id && c.FromOutputIndex == port)) continue;

                // The new end node starts one CompactBoundaryWidth to the right of its source, at
                // the same height.
                var endNode = WorkflowNodeTypeUI.Create(
                    WorkflowNodeType.EndSimple,
                    new WorkflowPoint(
                        node.Position.X + AutoLayoutTool.CompactBoundaryWidth,
                        node.Position.Y));
                nodes.Add(endNode);

                // The autowire closes the port the agent left dangling with an
                // end edge. When that port belongs to a FOR-mode `if_filter`, the label comes from
                // the filter config; any other multi-output node keeps the positional branch label.
                var autoLabel = node.NodeType.OutputCount() <= 1 ? null
                    : (node.NodeType == WorkflowNodeType.ActionFilter
                       && node.Config.FilterMode.GetValueOrDefault() == Lanrera.Windows.WorkflowEngine.Config.FilterMode.For
                        ? EdgeLabelTool.ForFilter(node.Config, port)
                        : null)
                      ?? WorkflowBranchLabel.ForOutputIndex(port);
                // Passing `nodes` lets the rule check see the end node that was just appended.
                var err = ApplyConnection(connections, node, endNode, port, 0, autoLabel, nodes);
                if (err is not null)
                {
                    // The rejected end node is the last item appended, so removing it leaves no
                    // stray node. The loop then moves on to the next port.
                    nodes.RemoveAt(nodes.Count - 1);
                    Serilog.Log.Warning("[#1988 자동 배선] 연결 거부 — {Node} port {Port}: {Err}",
                        Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.NodeLabel(node), port, err);
                    continue;
                }
                wired.Add(new WorkflowGraphEdit.AutoWireRecord(node.Id, node.Name, port, endNode.Id));
            }
        }

        return wired;
    }

    /// <summary>
    /// Removes end nodes that have no incoming edge, but only while at least one end node stays
    /// connected. Example: 3 end nodes with 2 orphans removes 2, while 2 end nodes that are both
    /// orphans removes nothing.
    /// </summary>
    public static System.Collections.Generic.List<WorkflowGraphEdit.PrunedEndRecord> PruneOrphanEndNodes(
        System.Collections.Generic.List<WorkflowNode> nodes,
        System.Collections.Generic.List<WorkflowConnection> connections)
    {
        var ends = nodes.Where(n => n.NodeType.Category() == WorkflowNodeCategory.End).ToList();
        if (ends.Count == 0) return new System.Collections.Generic.List<WorkflowGraphEdit.PrunedEndRecord>();

        var orphans = ends
            .Where(end => !connections.Any(c => c.ToNodeId == end.Id))
            .ToList();
        if (orphans.Count == 0) return new System.Collections.Generic.List<WorkflowGraphEdit.PrunedEndRecord>();

        if (ends.Count - orphans.Count < 1) return new System.Collections.Generic.List<WorkflowGraphEdit.PrunedEndRecord>();

        var orphanIds = new System.Collections.Generic.HashSet<string>(orphans.Select(o => o.Id));
        nodes.RemoveAll(n => orphanIds.Contains(n.Id));
        // Any edge touching a removed end node, in either direction, is dropped with it.
        connections.RemoveAll(c => orphanIds.Contains(c.ToNodeId) || orphanIds.Contains(c.FromNodeId));

        return orphans.Select(o => new WorkflowGraphEdit.PrunedEndRecord(o.Id, o.Name)).ToList();
    }

    public readonly record struct AutoWireRecord(string NodeId, string NodeName, int Port, string EndNodeId);
    public readonly record struct PrunedEndRecord(string NodeId, string NodeName);

    /// <summary>
    /// New errors are split by whether they name a node. Only node-bound errors make the edit
    /// blocking, while graph-level errors and warnings do not.
    /// </summary>
    public sealed class GraphEditImpact
    {
        public required IReadOnlyList<IssueRef> BlockingErrors { get; init; }
        public required IReadOnlyList<IssueRef> GraphLevelErrors { get; init; }
        public required IReadOnlyList<IssueRef> NewWarnings { get; init; }
        public bool IsBlocking => BlockingErrors.Count > 0;
        public readonly record struct IssueRef(string? NodeId, string? NodeName, string Message,
            IReadOnlyList<string>? Acceptable = null);
    }

    /// <summary>
    /// An issue counts as new when its DiffKey is absent from the pre-edit results. Example: an
    /// error already on node X before the edit is ignored, while the same message on node Y is
    /// reported.
    /// </summary>
    public static GraphEditImpact EditImpact(WorkflowDefinition before, WorkflowDefinition after)
    {
        var beforeKeys = new System.Collections.Generic.HashSet<string>(HealedValidation(before).Select(DiffKey));
        var blocking = new System.Collections.Generic.List<GraphEditImpact.IssueRef>();
        var graphLevel = new System.Collections.Generic.List<GraphEditImpact.IssueRef>();
        var warnings = new System.Collections.Generic.List<GraphEditImpact.IssueRef>();

        foreach (var issue in HealedValidation(after))
        {
            if (beforeKeys.Contains(DiffKey(issue))) continue;

            var reference = new GraphEditImpact.IssueRef(issue.NodeId, issue.NodeName, issue.Message, issue.Acceptable);
            if (issue.Severity == ValidationIssue.SeverityLevel.Error)
            {
                // An error without a NodeId goes to GraphLevelErrors and does not affect
                // IsBlocking.
                if (issue.NodeId is not null) blocking.Add(reference);
                else graphLevel.Add(reference);
            }
            else
            {
                warnings.Add(reference);
            }
        }

        return new GraphEditImpact
        {
            BlockingErrors = blocking,
            GraphLevelErrors = graphLevel,
            NewWarnings = warnings,
        };
    }

    // Same healing deltaDiff applies — JsonSave never persists these ghosts, so comparing a
    // raw healed(before) against healed(after) would mis-attribute raw-file residue to the edit.
    private static System.Collections.Generic.List<ValidationIssue> HealedValidation(WorkflowDefinition workflow)
    {
        // Both lists are copied, so pruning here never changes the workflow passed in.
        var nodes = new System.Collections.Generic.List<WorkflowNode>(workflow.Nodes);
        var connections = new System.Collections.Generic.List<WorkflowConnection>(workflow.Connections);
        PruneOrphanEndNodes(nodes, connections);
        return WorkflowValidator.Validate(new WorkflowDefinition
        {
            Id = workflow.Id,
            Name = workflow.Name,
            Nodes = nodes,
            Connections = connections,
        });
    }

    // Keyed on severity + issue + node + field — NOT issue *count*: a validator edit can move a
    // rule to a new suffix (report once at the violator instead of once per member). A count
    // diff would either mask such a genuine new error or flag a pure message-keyed edit as new.
    private static string DiffKey(ValidationIssue i)
        => $"{(int)i.Severity}|{i.NodeId ?? "-"}|{i.Message}|{i.Field ?? ""}";

    /// <summary>
    /// Node index and type are looked up in the pre-edit workflow. A node added by the edit gets
    /// index -1, is labelled "node", and shows type "?".
    /// </summary>
    public static string RenderImpactVictims(GraphEditImpact impact, WorkflowDefinition before)
    {
        var indexById = new System.Collections.Generic.Dictionary<string, int>();
        for (var i = 0; i < before.Nodes.Count; i++)
        {
            indexById[before.Nodes[i].Id] = i;
        }

        var lines = impact.BlockingErrors
            .Select(reference =>
            {
                var id = reference.NodeId;
                // An id missing from the index map gives -1, which places its line last in the
                // descending sort below.
                var index = id is not null && indexById.TryGetValue(id, out var found) ? found : -1;
                var type = id is null
                    ? "?"
                    : before.Nodes.FirstOrDefault(n => n.Id == id)?.NodeType.RawValue() ?? "?";
                var where = index >= 0 ? $"node_index={index}" : "node";
                var line = $"  - {where} \"{reference.NodeName ?? "?"}\" [{type}]: {reference.Message}";
                // Alternatives are listed indented under the error line, one per line.
                if (reference.Acceptable is { Count: > 0 } acceptable)
                {
                    line += "\n      acceptable (any ONE of these satisfies it):\n"
                            + string.Join("\n", acceptable.Select(o => "        • " + o));
                }
                return (index, line);
            })
            .OrderByDescending(t => t.index)
            .Select(t => t.line);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The checks run in order and the first match wins. A data-sheet endpoint is reported before
    /// any port-count problem, and when no specific cause matches a generic rule message is
    /// returned, so the result is never null.
    /// </summary>
    public static string? ConnectionViolationHint(WorkflowNode from, WorkflowNode to, int fromOutputIndex, int toInputIndex)
    {
        var prefix = $"Cannot connect {from.Name}[{from.NodeType.RawValue()}] → {to.Name}[{to.NodeType.RawValue()}] " +
                     $"(fromOutput {fromOutputIndex}/toInput {toInputIndex}). ";

        if (from.Id == to.Id)
        {
            return prefix + "A node cannot connect to itself.";
        }

        if (from.NodeType.Category() == WorkflowNodeCategory.End)
        {
            return prefix + "An end node has no output — nothing can be wired out of it. " +
                   "An end node must be the LAST node on a path.";
        }

        if (from.IsDataSheetFamily || to.IsDataSheetFamily)
        {
            // When both ends are data sheets, the message names the source.
            var ds = from.IsDataSheetFamily ? from : to;
            return prefix + $"'{ds.Name}' is a database/data_sheet node — it is NOT part of the horizontal main flow and cannot be wired with a main edge. " +
                   "Attach it via the vertical DATABASE channel: call connect_workflow_nodes with connection_type='database' between the data_sheet node and its host action node (database→node = read, node→database = write; use connection_type='database_both' for both directions at once). " +
                   "Do NOT place a data_sheet node inline between two main-flow nodes.";
        }

        if (to.NodeType.InputCount() == 0)
        {
            return prefix + "The target node type has no input port (it cannot be a destination).";
        }

        if (from.NodeType.OutputCount() == 0)
        {
            return prefix + "The source node type has no output port (it cannot be a source).";
        }

        return prefix + "This connection violates the graph connection rules.";
    }
}
