/*
 * Replaces a workflow's entire node list with nodes built from the caller's specs, then reorders,
 * validates, reconnects, lays out and saves it. Each spec must pass the agent node-type gate. Its
 * decoded config is merged onto the config of the existing node of the same type when exactly one
 * such node exists, and otherwise onto the new node's defaults. NodeWebAddressesAsync reads the
 * same arguments without changing anything. It reports web addresses in the passed configs that
 * the existing nodes don't already contain. Spec errors return before the node list is replaced,
 * and the workflow is saved only when the ordering check passes.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>modify_workflow — replaces nodes (node replacement only; node addition is add_workflow_nodes).</summary>
public sealed class ModifyWorkflowTool : McpToolBase, IMcpNodeWebAddressSource
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    /// <summary>
    /// _resolve is used only to announce the workflow list change after saving.
    /// </summary>
    public ModifyWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "modify_workflow";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Modifies an existing workflow";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new McpParamDef(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
        ["nodes"] = new McpParamDef(McpParamType.Object, "The modified node array", Required: true)
    };

    /// <summary>Web addresses that are new with this call's nodes (not already present in the existing workflow's nodes).</summary>
    public async Task<IReadOnlyList<string>> NodeWebAddressesAsync(IReadOnlyDictionary<string, object> p)
    {
        // Accepts the camelCase alias like ExecuteAsync does.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
        var nodeSpecs = McpParams.DictArray(p, "nodes");
        // Any missing input or service yields an empty list rather than an error.
        if (workflowId == null || nodeSpecs == null || _s.Workflows == null || _s.GraphSupport == null)
            return Array.Empty<string>();
        var existing = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (existing == null) return Array.Empty<string>();
        // Candidates come from every spec's decoded config; a spec without a config contributes
        // from an empty one. NewOnly removes those already present in the existing nodes.
        return AgentNodeWebAddresses.NewOnly(
            nodeSpecs.SelectMany(spec => AgentNodeWebAddresses.Of(_s.GraphSupport.DecodeConfig(
                McpParams.AsDict(McpParams.GetValueOrDefault(spec, "config")) ?? new Dictionary<string, object>()))),
            AgentNodeWebAddresses.ExistingIn(existing.Nodes));
    }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // A missing workflow ID throws instead of returning a Fail result.
        string workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId")
            ?? throw McpToolException.MissingParameter("workflow_id");
        if (!McpParams.Has(p, "nodes")) throw McpToolException.MissingParameter("nodes");
        if (_s.Workflows == null || _s.GraphSupport == null) return McpToolResult.Fail("Workflow/graph service is unavailable");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (workflow == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);
        var nodeSpecs = McpParams.DictArray(p, "nodes") ?? (IReadOnlyList<Dictionary<string, object>>?)null;
        // Reached when nodes is present but is not an array of objects.
        if (nodeSpecs == null) return McpToolResult.Fail("Failed to parse node data: a nodes array is required");

        // Existing nodes whose type occurs only once — their configuration is the base the passed config is merged onto (below).
        var existingByType = workflow.Nodes.GroupBy(n => n.NodeType)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());

        // Node replacement semantics: rebuild the node list from only the passed specs.
        var parsed = new List<WorkflowNode>();
        foreach (var spec in nodeSpecs)
        {
            var nodeTypeRaw = McpParams.AsString(McpParams.GetValueOrDefault(spec, "nodeType"));
            // A missing or unknown nodeType gives null, which is rejected below with the list of
            // allowed values.
            var nodeType = nodeTypeRaw != null ? WorkflowNodeTypeExtensions.FromRawValue(nodeTypeRaw) : null;
            // A gate rejection ends the whole call, so no spec is applied.
            if (nodeType is { } ruled) if (AgentNodeTypeGate.Reject(ruled, "modify_workflow") is { } why) return why;
            if (nodeType == null)
                return McpToolResult.Fail("Failed to parse node data: invalid nodeType " + nodeTypeRaw + ". Available: " + string.Join(", ", AgentNodeTypeGate.AllowedRawValues));

            // With no name, the node is named after its type's raw value.
            var name = McpParams.AsString(McpParams.GetValueOrDefault(spec, "name")) ?? nodeType.Value.RawValue();
            // A missing config decodes from an empty dictionary, and a null decode falls back to a
            // fresh config.
            var config = _s.GraphSupport.DecodeConfig(
                McpParams.AsDict(McpParams.GetValueOrDefault(spec, "config")) ?? new Dictionary<string, object>()) ?? new WorkflowNodeConfig();

            // The position is 0,0 because ApplyLayout below places every node.
            var node = _s.GraphSupport.CreateNode(nodeType.Value, 0, 0);
            node.Name = name;
            // old stays null when no single existing node has this type; it is also passed to
            // AgentRecipientMark.
            var baseCfg = existingByType.TryGetValue(nodeType.Value, out var old) ? old.Config : node.Config;
            // The passed configuration is merged onto the base configuration.
            node.Config = _s.GraphSupport.MergeConfig(baseCfg, config);
            AgentRecipientMark.Apply(node.Config, old?.Config, config, _s.AgentGraphState?.UserTexts);
            parsed.Add(node);
        }

        // Old nodes are dropped; only the config of nodes whose type was unique carries over,
        // through the merge above.
        workflow.Nodes = parsed;
        // Dependencies are ordered first, so validation checks the reordered list.
        _s.GraphSupport.EnsureDependencyOrder(workflow.Nodes);
        var orderError = WorkflowOrdering.Validate(workflow.Nodes);
        if (orderError != null) return McpToolResult.Fail("Node ordering validation failed: " + orderError);

        // Rebuild connections for the new node list, then lay the nodes out again.
        workflow.Connections = _s.GraphSupport.BuildConnections(workflow.Nodes);
        _s.GraphSupport.ApplyLayout(workflow.Nodes, workflow.Connections);

        await _s.Workflows.UpdateAsync(workflow);
        // Called only after UpdateAsync completes.
        _resolve.NotifyWorkflowListChanged();
        // Logs at most 30 node types, and the workflow name is logged through
        // LogPrivacy.ShapeTagged.
        Serilog.Log.Information("[MCP/modify_workflow] 노드 교체 저장 wf={Id} name={Name} 노드 {N}개 연결 {C}개 종류=[{Types}]",
            workflow.Id, Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(workflow.Name),
            workflow.Nodes.Count, workflow.Connections.Count, string.Join(",", workflow.Nodes.Take(30).Select(n =>
            {
                // If RawValue throws, the enum name is used instead so the log line is still
                // written.
                try { return n.NodeType.RawValue(); }
                catch (Exception ex) { Serilog.Log.Debug("[MCP] 노드 종류 raw 값을 못 구해 enum 이름으로 ({Kind})", ex.GetType().Name); return n.NodeType.ToString(); }
            })));
        // nodeCount is the count after replacement, the same as the number of specs passed.
        return McpToolResult.Ok(new Dictionary<string, object> { ["id"] = workflow.Id, ["name"] = workflow.Name, ["nodeCount"] = workflow.Nodes.Count });
    }
}
