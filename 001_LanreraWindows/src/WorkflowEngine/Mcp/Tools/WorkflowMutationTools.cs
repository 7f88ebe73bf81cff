/*
 * Three write-level MCP tools edit a stored workflow graph: one adds a node, one connects two
 * nodes, and one removes edges. Each tool loads the workflow by ID or name through the shared
 * services and edits its Nodes or Connections lists in memory. It saves through
 * WorkflowGraphEdit.PersistWithLayoutAsync only after its checks pass, so a failing call returns
 * before the save step. Each result is a dictionary for the calling agent, and hints and warnings
 * in it steer the agent's next call. The disconnect tool compares the graph before and after the
 * removal, and AgentGraphState carries the block record between its calls.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// 워크플로우 그래프 쓰기 도구 — add_workflow_node / connect_workflow_nodes / disconnect_workflow_nodes.
public sealed class AddWorkflowNodeTool : McpToolBase, IMcpNodeWebAddressSource
{
    /// <summary>
    /// Shared service bundle; Workflows and GraphSupport may be null, so each use is preceded by a
    /// null check that turns absence into an empty result or a Fail.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Resolver handed through to PersistWithLayoutAsync; this tool does not use it otherwise.
    /// </summary>
    private readonly McpResolve _resolve;
    public AddWorkflowNodeTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "add_workflow_node";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Adds a single node to an existing workflow. node_type is a WorkflowNodeType rawValue (e.g. action_filter, action_compose_mail, action_data_sheet, end_simple); an invalid value returns an error listing all valid types. If connect_from (a node ID/index/name) is given, also creates a main-flow connection from that node to the new node.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true),
        ["node_type"] = new(McpParamType.String, "Node type rawValue (e.g. action_filter / action_compose_mail / action_data_sheet / end_simple). An invalid value returns an error listing all valid types.", true),
        ["name"] = new(McpParamType.String, "Display name for the node (defaults to the type's default name if omitted)"),
        ["config"] = new(McpParamType.Object, "Node config object (may be partial — merged with the factory defaults)"),
        ["connect_from"] = new(McpParamType.String, "Create a main-flow connection from this node (ID/index/name) to the new node (optional)")
    };

    /// <summary>
    /// Lists the addresses that the supplied config would introduce and that no existing node
    /// already carries. It returns an empty list when the workflow id, a service, the config
    /// object, its decoding or the workflow lookup is missing.
    /// </summary>
    public async Task<IReadOnlyList<string>> NodeWebAddressesAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Accepts both the snake_case and camelCase key; workflow_id wins when both are present.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
        if (workflowId is null || _s.Workflows is null || _s.GraphSupport is null) return Array.Empty<string>();
        var cfgDict = McpParams.AsDict(p.GetValueOrDefault("config"));
        if (cfgDict is null) return Array.Empty<string>();
        var newConfig = _s.GraphSupport.DecodeConfig(cfgDict);
        if (newConfig is null) return Array.Empty<string>();
        var wf = await _s.Workflows.FetchByIdOrNameAsync(workflowId, CancellationToken.None);
        return wf is not null
            ? AgentNodeWebAddresses.NewOnly(AgentNodeWebAddresses.Of(newConfig), AgentNodeWebAddresses.ExistingIn(wf.Nodes))
            : new List<string>();
    }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Checks run in a fixed order: required parameters (thrown), then type validity, then the
        // gate, then service availability, then the workflow lookup, then the single-trigger rule.
        // Nothing is mutated before all of them pass.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId") ?? throw McpToolException.MissingParameter("workflow_id");
        var typeRaw = McpParams.String(p, "node_type") ?? throw McpToolException.MissingParameter("node_type");
        // FromRawValue yields null for an unknown raw value, which produces an error listing the
        // gate's allowed raw values rather than every enum member.
        var nodeType = WorkflowNodeTypeExtensions.FromRawValue(typeRaw);
        if (nodeType is null)
            return McpToolResult.Fail($"Invalid node_type: {typeRaw}. Available: {string.Join(", ", AgentNodeTypeGate.AllowedRawValues)}");
        // The gate can refuse a type that parsed correctly; its ready-made result is returned
        // unchanged.
        if (AgentNodeTypeGate.Reject(nodeType.Value, "add_workflow_node") is { } gateReject) return gateReject;
        if (_s.Workflows is null || _s.GraphSupport is null) return McpToolResult.Fail("Workflow/graph service is unavailable.");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId, CancellationToken.None);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);
        // A trigger-category node is refused when any existing node is already a trigger, which
        // keeps at most one trigger per workflow.
        if (nodeType.Value.Category() == WorkflowNodeCategory.Trigger && workflow.Nodes.Any(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger))
            return McpToolResult.Fail("Only one trigger node is allowed per workflow. Remove the existing trigger with remove_workflow_node before adding another.");

        // 다음 슬롯(고정 간격, 마지막 노드 바로 뒤) → 겹치면 가장 가까운 빈 위치.
        var defaultPos = workflow.Nodes.Count > 0 && workflow.Nodes.OrderByDescending(n => n.Position.X).First() is { } last
            ? new WorkflowPoint(last.Position.X + _s.GraphSupport.CompactBoundaryWidth, last.Position.Y)
            : WorkflowPoint.Zero;
        // Example: if the right-most node sits at (400, 120) and CompactBoundaryWidth is 200, the
        // default slot is (600, 120). An empty workflow starts at the zero point, and
        // NearestAvailablePosition moves the slot off any occupied spot.
        var position = _s.GraphSupport.NearestAvailablePosition(defaultPos, workflow.Nodes);
        // Captured before the new node is appended, so the list names only pre-existing end nodes,
        // with their positions in Nodes as index values for the hint below.
        var existingEndRefs = workflow.Nodes
            .Select((n, i) => (Node: n, Index: i))
            .Where(t => t.Node.NodeType.Category() == WorkflowNodeCategory.End)
            .Select(t => $"index={t.Index} (id={t.Node.Id}, name=\"{t.Node.Name}\")")
            .ToList();
        // The created node carries factory-default config; the name is replaced only by a
        // non-empty name argument.
        var node = _s.GraphSupport.CreateNode(nodeType.Value, position.X, position.Y);
        var nameArg = McpParams.String(p, "name");
        if (!string.IsNullOrEmpty(nameArg)) node.Name = nameArg!;
        // 부분 config는 팩토리 기본값에 병합.
        var cfgDict = McpParams.AsDict(p.GetValueOrDefault("config"));
        if (cfgDict is not null)
        {
            // A config object that fails to decode is ignored and the factory defaults stay in
            // place.
            var newConfig = _s.GraphSupport.DecodeConfig(cfgDict);
            if (newConfig is not null)
            {
                var factory = node.Config;   // 팩토리 기본값
                // Merging keeps every default the partial config does not mention.
                node.Config = _s.GraphSupport.MergeConfig(factory, newConfig);
                // Given both the untouched defaults and the raw partial input, plus user texts
                // that are null when no agent graph state exists.
                AgentRecipientMark.Apply(node.Config, factory, newConfig, _s.AgentGraphState?.UserTexts);
            }
        }
        // Appended before connecting because ApplyConnection receives workflow.Nodes and must see
        // the new node there.
        workflow.Nodes.Add(node);

        string? connectError = null;
        var wantsConnect = McpParams.Has(p, "connect_from");
        if (wantsConnect)
        {
            // connect_from may be a node ID, index or name within this workflow.
            var fromNode = WorkflowGraphEdit.ResolveNode(p.GetValueOrDefault("connect_from"), workflow);
            connectError = fromNode is not null
                ? WorkflowGraphEdit.ApplyConnection(workflow.Connections, fromNode, node, 0, 0, null, workflow.Nodes)
                : $"connect_from node not found: {McpParams.String(p, "connect_from") ?? "nil"}";
            // 요청대로 엣지가 서지 않았는데 ok=true + add에 연결 성공만 말하면 에이전트가
            // 단일경로 성과 압박과 맞물려 add_workflow_node를 연결까지 끝난 것으로 착각해 종료한다.
            if (connectError is not null)
            {
                // Rolls the append back so the workflow is not saved with an unconnected node the
                // caller did not ask for.
                workflow.Nodes.Remove(node);
                return McpToolResult.Fail(
                    $"The node was NOT added because the requested connection failed: {connectError}. "
                    + "connect_from must be a node of this workflow (node ID, index or name — not the workflow ID). "
                    + "Pick a node that can connect to this node type, or omit connect_from to add an unconnected node and connect it with connect_workflow_nodes.");
            }
        }
        // Reached only when no connection was requested or the requested one succeeded.
        await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);
        // The new node was appended last, so its index is Count - 1.
        var data = new Dictionary<string, object?>
        {
            ["workflow_id"] = workflow.Id, ["node_id"] = node.Id, ["index"] = workflow.Nodes.Count - 1,
            ["nodeType"] = node.NodeType.RawValue(), ["name"] = node.Name, ["node_count"] = workflow.Nodes.Count
        };
        // True here means the connection succeeded, because a failed connection returned earlier.
        if (wantsConnect) data["connected_from"] = true;
        // 끝 노드가 이미 있는데 새 끝 노드를 독립으로 추가했다면, 에이전트가 경로 종료로 삼지 않고 별도 브랜치로 착각해 end 하나는
        // 나두고 그 끝 노드는 완전 고립시키기도 한다.
        if (nodeType.Value.Category() == WorkflowNodeCategory.End && existingEndRefs.Count > 0)
            data["hint"] = "An end node already exists in this workflow (" + string.Join("; ", existingEndRefs) + "). "
                + "Multiple end nodes are only valid as separate branch termini. If you intended this path to finish at the existing end, "
                + "do NOT keep this new end — remove it with remove_workflow_node and connect the upstream node to the existing end via connect_workflow_nodes, "
                + "or use insert_node_between to splice a node into the existing chain (it reuses the existing end automatically). "
                + "Either way, make sure no end node is left without an incoming connection (orphan).";
        // The hint key is present only when an end node was added while another end already
        // existed.
        return McpToolResult.Ok(data);
    }
}

/// <summary>
/// Creates one main, database or paired database edge between two resolved nodes.
/// </summary>
public sealed class ConnectWorkflowNodesTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public ConnectWorkflowNodesTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "connect_workflow_nodes";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Connects two nodes. connection_type — main (default): from output→to input; for a filter node, branch (\"true\"/\"false\") selects the output branch. database: a single vertical DB channel whose direction decides read/write (database→node = read, node→database = write). database_both: connects both read and write between a node and a database at once.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true),
        ["from"] = new(McpParamType.String, "Source node (ID/index/name)", true),
        ["to"] = new(McpParamType.String, "Destination node (ID/index/name)", true),
        ["connection_type"] = new(McpParamType.String, "main (default) / database / database_both"),
        ["branch"] = new(McpParamType.String, "Filter node branch selection: \"true\"/\"false\" (or 0/1). Only meaningful for main connections")
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // from and to must be present (thrown if absent); a present value that does not resolve
        // instead returns a Fail below.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId") ?? throw McpToolException.MissingParameter("workflow_id");
        if (!McpParams.Has(p, "from")) throw McpToolException.MissingParameter("from");
        if (!McpParams.Has(p, "to")) throw McpToolException.MissingParameter("to");
        // Lower-cased so any casing matches; absent means main.
        string connType = McpParams.String(p, "connection_type")?.ToLowerInvariant() ?? "main";
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId, CancellationToken.None);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);
        if (WorkflowGraphEdit.ResolveNode(p.GetValueOrDefault("from"), workflow) is not { } fromNode)
            return McpToolResult.Fail($"from node not found: {McpParams.String(p, "from") ?? "nil"}");
        if (WorkflowGraphEdit.ResolveNode(p.GetValueOrDefault("to"), workflow) is not { } toNode)
            return McpToolResult.Fail($"to node not found: {McpParams.String(p, "to") ?? "nil"}");

        switch (connType)
        {
            case "main":
                // For a filter with a branch argument, ResolveBranchIndex picks the output.
                // Without one, a filter uses output 1 if it already has an output-0-to-input-0
                // edge, else output 0; for example, its first unbranched connection goes to 0 and
                // its second to 1. Other node types always use output 0.
                var branchIdx = fromNode.NodeType == WorkflowNodeType.ActionFilter && McpParams.Has(p, "branch")
                    ? WorkflowGraphEdit.ResolveBranchIndex(p.GetValueOrDefault("branch"))
                    : (fromNode.NodeType == WorkflowNodeType.ActionFilter
                        ? (workflow.Connections.Any(c => c.FromNodeId == fromNode.Id && c.FromOutputIndex == 0 && c.ToInputIndex == 0) ? 1 : 0)
                        : 0);
                // Only filter edges get a label, and it stays null when GraphSupport is absent.
                var label = fromNode.NodeType == WorkflowNodeType.ActionFilter ? _s.GraphSupport?.BranchLabelForOutputIndex(branchIdx) : null;
                // Main edges always enter input 0 of the destination.
                var err1 = WorkflowGraphEdit.ApplyConnection(workflow.Connections, fromNode, toNode, branchIdx, 0, label, workflow.Nodes);
                // Validation failures are flagged with the self-correction hint so the agent can
                // retry with other nodes.
                if (err1 is not null) return McpToolResult.Fail(err1, "wf.mcp.sum.selfCorrectionHint", selfCorrectionHint: true);
                await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);
                var mainData = new Dictionary<string, object?> { ["workflow_id"] = workflow.Id, ["connection_type"] = "main", ["from"] = fromNode.Id, ["to"] = toNode.Id, ["branch"] = branchIdx, ["connection_count"] = workflow.Connections.Count };
                if (label is not null) mainData["label"] = label;
                return McpToolResult.Ok(mainData);
            case "database":
                // Computed before the edit: the mode follows the edge direction, and the
                // displacement list names existing edges on the same ports that the new channel
                // replaces, using node names with the ID as fallback.
                var mode = WorkflowGraphEdit.DbChannelMode(fromNode, toNode);
                var displaced = WorkflowGraphEdit.DbChannelDisplacements(workflow.Connections, fromNode, toNode, 1, 1,
                    id => workflow.Nodes.FirstOrDefault(n => n.Id == id)?.Name ?? id);
                // Port 1 to port 1 marks a database channel, the same test the disconnect tool
                // uses to classify edges.
                var err2 = WorkflowGraphEdit.ApplyConnection(workflow.Connections, fromNode, toNode, 1, 1, null, workflow.Nodes);
                if (err2 is not null) return McpToolResult.Fail(err2 + " — A DB channel requires exactly one database-family node on one side and a connectable action node on the other.", "wf.mcp.sum.selfCorrectionHint", selfCorrectionHint: true);   // e.g. ≥2 DB nodes on one side
                await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);
                var data = new Dictionary<string, object?> { ["workflow_id"] = workflow.Id, ["connection_type"] = "database", ["db_mode"] = mode, ["from"] = fromNode.Id, ["to"] = toNode.Id, ["connection_count"] = workflow.Connections.Count };
                // Displacement does not fail the call; it is reported as a warning next to the
                // success data.
                if (displaced.Count > 0)
                {
                    data["displaced_connections"] = displaced;
                    data["warning"] = "A DataSheet attaches to only ONE host per port, so this replaced: " + string.Join(", ", displaced) + ". If you still need the replaced link, use a separate DataSheet node for it.";
                }
                return McpToolResult.Ok(data);
            case "database_both":
            // "both" is accepted as an alias of database_both.
            case "both":
                // The pair is ordered as (database node, host) whatever the from/to order, so the
                // caller may pass them either way.
                if (WorkflowGraphEdit.IdentifyDataSheetAndHost(fromNode, toNode) is not { } pair)
                    return McpToolResult.Fail($"database_both requires one database-family node and one action node (from={fromNode.NodeType.RawValue()}, to={toNode.NodeType.RawValue()}).");
                var (ds, host) = pair;
                // Both directions are attempted even if the first fails; the first error found is
                // the one reported.
                var err3 = WorkflowGraphEdit.ApplyConnection(workflow.Connections, ds, host, 1, 1, null, workflow.Nodes);
                var errBack = WorkflowGraphEdit.ApplyConnection(workflow.Connections, host, ds, 1, 1, null, workflow.Nodes);
                err3 ??= errBack;
                if (err3 is not null) return McpToolResult.Fail(err3, "wf.mcp.sum.selfCorrectionHint", selfCorrectionHint: true);
                await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);
                // A successful paired call reports both modes in one result.
                return McpToolResult.Ok(new Dictionary<string, object?> { ["workflow_id"] = workflow.Id, ["connection_type"] = "database_both", ["datasheet"] = ds.Id, ["host"] = host.Id, ["modes"] = new List<object?> { "db_read", "db_write" }, ["connection_count"] = workflow.Connections.Count });
            default:
                // Any other connection_type fails without touching the workflow.
                return McpToolResult.Fail($"Unknown connection_type: {connType}. Must be one of main / database / database_both.");
        }
    }
}

/// <summary>
/// Removes edges by ID or by endpoint pair, then blocks the removal if it breaks dependent nodes,
/// unless the caller forces a repeat.
/// </summary>
public sealed class DisconnectWorkflowNodesTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public DisconnectWorkflowNodesTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "disconnect_workflow_nodes";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Removes connections (edges). If edge_id (from list_workflow_edges) is given, only that edge is deleted; otherwise the edges between the from/to nodes are deleted. connection_type can filter by main/database/all (default).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true),
        ["edge_id"] = new(McpParamType.String, "ID of the edge to delete (if given, from/to are ignored)"),
        ["from"] = new(McpParamType.String, "Source node (ID/index/name)"),
        ["to"] = new(McpParamType.String, "Destination node (ID/index/name)"),
        ["connection_type"] = new(McpParamType.String, "main / database / all (default)"),
        ["force"] = new(McpParamType.Bool, "Cut the edge anyway even though other nodes depend on this connection (default false). Only use this after this exact call has already been rejected once with [BLOCKED: disconnect_breaks_dependents]. Never add it pre-emptively — on a first call it is ignored.")
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId") ?? throw McpToolException.MissingParameter("workflow_id");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId, CancellationToken.None);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);
        // Copy of the edge list taken before any removal, kept to rebuild the pre-edit graph for
        // the impact comparison.
        var snapshotBefore = workflow.Connections.ToList(); var beforeCount = workflow.Connections.Count;
        var edgeId = McpParams.String(p, "edge_id");
        if (edgeId is not null)
        {
            // With edge_id, from/to and connection_type are ignored, and every edge carrying that
            // ID is removed.
            workflow.Connections.RemoveAll(c => c.Id == edgeId);
        }
        else
        {
            // Both endpoints must resolve; either failure gives the same message, since neither
            // edge_id nor a full pair was usable.
            if (WorkflowGraphEdit.ResolveNode(p.GetValueOrDefault("from"), workflow) is not { } fromNode) return McpToolResult.Fail("Either edge_id, or both from + to nodes, are required.");
            if (WorkflowGraphEdit.ResolveNode(p.GetValueOrDefault("to"), workflow) is not { } toNode) return McpToolResult.Fail("Either edge_id, or both from + to nodes, are required.");
            var typeFilter = McpParams.String(p, "connection_type")?.ToLowerInvariant() ?? "all";
            workflow.Connections.RemoveAll(conn =>
            {
                if (conn.FromNodeId != fromNode.Id || conn.ToNodeId != toNode.Id) return false;
                // Output 1 into input 1 counts as a database edge; any other port pair counts as
                // main.
                var isDatabase = conn.FromOutputIndex == 1 && conn.ToInputIndex == 1;
                // "db" is an alias of database, and any unrecognised filter value behaves like
                // all.
                return typeFilter switch { "main" => !isDatabase, "database" or "db" => isDatabase, _ => true };
            });
        }
        var removed = beforeCount - workflow.Connections.Count;
        // No matching edge means nothing changed, so the call fails and nothing is saved.
        if (removed is 0)
            return McpToolResult.Fail("No matching edge to delete was found.");

        // Despite its name, this holds the pre-removal connections with the current nodes, and it
        // is passed as the first, "before" argument to EditImpact.
        var snapshotAfter = new WorkflowDefinition { Id = workflow.Id, Name = workflow.Name, Nodes = workflow.Nodes, Connections = snapshotBefore };
        var impact = WorkflowGraphEdit.EditImpact(snapshotAfter, workflow);
        if (impact.IsBlocking)
        {
            // 파급 가드. 이 도구는 엄격하게 본다 — 끊는 엣지가 노드의 유일한 경로인 경우가 잦고, ERROR는 신규 한정이라 미리 걸러도 기존 라우팅이 막힐 일은 없다.
            var edgeRef = edgeId ?? (McpParams.String(p, "from") ?? "?") + "->" + (McpParams.String(p, "to") ?? "?");
            // 1회차 거부 + 같은 엣지의 force=true 재시도만 통과 — 직접 구성한 엣지 수술이 시스템 판단으로 막힐 수 있어 탈출구가 필요하다(walk-forward).
            var rippleKey = workflow.Id + "|edge|" + edgeRef;
            var force = McpParams.Bool(p, "force") ?? false;
            var alreadyBlocked = _s.AgentGraphState?.IsRippleBlocked(rippleKey) ?? false;
            // Passes only when force is set and this exact key was already blocked by an earlier
            // call; a first call is refused even with force.
            if (!(force && alreadyBlocked))
            {
                // Recorded on every refusal, including a first call with force=true, so the next
                // identical forced call passes.
                _s.AgentGraphState?.MarkRippleBlocked(rippleKey);
                var msg = "[BLOCKED: disconnect_breaks_dependents] Cutting this connection would break "
                    + $"{impact.BlockingErrors.Count} node(s) that depend on it. The workflow was NOT modified.\n\n"
                    + "Nodes that would break:\n" + WorkflowGraphEdit.RenderImpactVictims(impact, snapshotAfter)
                    + "\n\nA connection is what satisfies those nodes' requirements — removing it does not simplify the graph, it invalidates it. "
                    + "If you are rerouting, ADD the replacement connection first with connect_workflow_nodes; the block clears by itself once the requirement is satisfied again.";
                if (force) msg += "\n\nNOTE: force=true was ignored on this first attempt — by design. Repeat the exact same call with force=true only if the user explicitly asked for this edge to be removed.";
                // The count goes into the message arguments as an invariant-culture string.
                return McpToolResult.Fail(msg, "wf.mcp.err.disconnectBreaksDependentsCount", messageArgs: new[] { impact.BlockingErrors.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
            // A forced pass continues to the save step but is logged as a warning with the number
            // of broken nodes.
            Serilog.Log.Warning("[#2017 파급 가드] force 우회 — 엣지 절단으로 {Count}개 노드가 깨짐. finalize 실패 예상.", impact.BlockingErrors.Count);
        }

        // The removals already applied in memory are saved here, for either an unblocked or a
        // forced edit.
        await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, workflow);
        var data = new Dictionary<string, object?> { ["workflow_id"] = workflow.Id, ["removed"] = removed, ["connection_count"] = workflow.Connections.Count };
        // Only a forced pass reaches this with a blocking impact, so the result lists the errors
        // the removal caused.
        if (impact.IsBlocking)
        {
            data["forced"] = true;
            data["induced_errors"] = impact.BlockingErrors.Select(e => (e.NodeName ?? "?") + ": " + e.Message).ToList();
        }
        // New non-blocking warnings are reported whether or not the edit was forced.
        if (impact.NewWarnings.Count > 0) data["new_warnings"] = impact.NewWarnings.Select(w => (w.NodeName ?? "graph") + ": " + w.Message).ToList();
        return McpToolResult.Ok(data);
    }
}
