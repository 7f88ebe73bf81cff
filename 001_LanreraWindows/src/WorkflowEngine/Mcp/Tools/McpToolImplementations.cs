/*
 * Implements MCP tools that delete, clone, rename, inspect and summarize stored workflows, plus
 * one that lists connected mail accounts. Each ExecuteAsync reads its arguments through McpParams
 * and first checks that the services it needs on IMcpServices are present. The workflow tools then
 * resolve the workflow by ID or name, and every tool ends with McpToolResult.Ok carrying a
 * dictionary or Fail carrying a message. A workflow that cannot be found is answered by
 * McpResolve.WorkflowNotFoundAsync rather than a plain failure. The tools that change the store
 * share a McpResolve instance and raise their list-changed notifications only after the store call
 * has completed.
 */
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

// =====================================================================
// Workflow write
// =====================================================================

public sealed class MCPDeleteWorkflowTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPDeleteWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "delete_workflow";
    public override string Description => "Deletes a workflow. This cannot be undone, so confirm with the user via ask_user first.";
    /// <summary>
    /// Destructive is the strongest level these tools use, and it pairs with the description
    /// telling the caller to confirm through ask_user before deleting.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "ID (UUID) or name of the workflow to delete", Required: true),
    };

    /// <summary>
    /// The argument check comes before the store check, so a call with no workflow_id reports that
    /// even when the store is missing.
    /// </summary>
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var w = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (w is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        // The name is captured before deletion so the result can still report it after the record
        // is gone.
        var name = w.Name;
        await _s.Workflows.DeleteAsync(w.Id);
        // Both notifications use w.Id, the resolved ID, because the caller's workflow_id may have
        // been a name.
        _resolve.NotifyWorkflowListChanged();
        _resolve.NotifyWorkflowDeleted(w.Id);
        return McpToolResult.Ok(new Dictionary<string, object?> { ["deleted"] = true, ["name"] = name, ["message"] = $"Deleted \"{name}\"" });
    }
}

public sealed class MCPCloneWorkflowTool : McpToolBase, IMcpOutwardPreview
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPCloneWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    /// <summary>
    /// savedDisabled is true because ExecuteAsync always stores the clone with IsEnabled set to
    /// false.
    /// </summary>
    public Task<WorkflowOutwardSummary?> PreviewOutwardAsync(IReadOnlyDictionary<string, object?> p) =>
        OutwardPreview.ForWorkflowAsync(_s, p, savedDisabled: true);

    public override string Name => "clone_workflow";
    public override string Description => "Clones an existing workflow into a new one. The node layout and settings are copied as-is.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "ID (UUID) or name of the workflow to clone", Required: true),
        ["new_name"] = new(McpParamType.String, "Name for the new workflow (default: original name + \" Copy\")"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");

        var original = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (original is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);

        // When new_name is absent, the original name gets a suffix; for example "Invoices" becomes
        // "Invoices Copy".
        var newName = McpParams.String(p, "new_name") ?? original.Name + " Copy";
        var clone = new WorkflowDefinition
        {
            Name = newName,
            Description = original.Description,
            CreatedVia = original.CreatedVia,
            IsEnabled = false, // Never enabled automatically — explicit opt-in via toggle_workflow.
            Nodes = original.Nodes.Select(CloneNode).ToList(),
            Connections = original.Connections.Select(CloneConnection).ToList(),
        };
        // Runs after the initializer so the WorkflowAgentFields data is copied onto the fully
        // built clone before the envelope step and the store write.
        WorkflowAgentFields.CopyTo(original, clone);
        // Must run before CreateAsync so the persisted clone already has its envelope.
        WorkflowGraphSerializer.EnsureNativeEnvelope(clone);
        await _s.Workflows.CreateAsync(clone);

        // Navigation is optional; when it is null the clone is still created and announced, just
        // not opened.
        _s.Navigation?.NavigateToWorkflow(clone.Id, "canvas");
        _resolve.NotifyWorkflowListChanged();
        // original_id echoes the caller's argument, which may be a name rather than a UUID, while
        // new_id is the clone's own ID.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["original_id"] = id,
            ["new_id"] = clone.Id,
            ["name"] = newName,
            ["node_count"] = clone.Nodes.Count,
            ["enabled"] = false,
            ["message"] = $"Cloned \"{original.Name}\" → \"{newName}\". The copy is saved disabled; enable it with toggle_workflow."
        });
    }

    /// <summary>
    /// Node IDs are kept unchanged, so connections copied verbatim still point at nodes inside the
    /// clone. Only OutputBranchLabels is rebuilt with ToArray, and a null value stays null.
    /// </summary>
    private static WorkflowNode CloneNode(WorkflowNode n) => new(n.NodeType, n.Name)
    {
        Id = n.Id, Position = n.Position, Config = n.Config,
        OutputBranchLabels = n.OutputBranchLabels?.ToArray(),
        AttachedToNodeId = n.AttachedToNodeId, ManuallyPositioned = n.ManuallyPositioned,
        UnknownWireFieldsJson = n.UnknownWireFieldsJson, UnknownConfigFieldsJson = n.UnknownConfigFieldsJson,
    };

    /// <summary>
    /// Copies every connection field one to one; no remapping is needed because CloneNode preserves
    /// node IDs.
    /// </summary>
    private static WorkflowConnection CloneConnection(WorkflowConnection c) => new()
    {
        FromNodeId = c.FromNodeId, ToNodeId = c.ToNodeId,
        FromOutputIndex = c.FromOutputIndex, ToInputIndex = c.ToInputIndex, Label = c.Label,
    };
}

public sealed class MCPRenameWorkflowTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPRenameWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "rename_workflow";
    public override string Description => "Renames a workflow.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
        ["new_name"] = new(McpParamType.String, "New name", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        // A missing new_name and one that normalizes to null get different messages: "required"
        // versus "must not be blank".
        if (McpParams.String(p, "new_name") is null) return McpToolResult.Fail("new_name is required");
        // The name is validated before the store lookup, so a bad name fails without touching the
        // store.
        var newName = WorkflowDefinition.NormalizeName(McpParams.String(p, "new_name"));
        if (newName is null) return McpToolResult.Fail("new_name must not be blank");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var wf = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        var oldName = wf.Name;
        wf.Name = newName;
        await _s.Workflows.UpdateAsync(wf);
        _resolve.NotifyWorkflowListChanged();
        // new_name is read back from wf.Name after the update, so it reports the normalized value
        // rather than the raw argument.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["old_name"] = oldName, ["new_name"] = wf.Name, ["message"] = $"Renamed \"{oldName}\" → \"{wf.Name}\""
        });
    }
}

// =====================================================================
// Workflow lookup / explanation
// =====================================================================

public sealed class MCPGetWorkflowDetailTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPGetWorkflowDetailTool(IMcpServices s) { _s = s; }

    public override string Name => "get_workflow_detail";
    public override string Description => "Retrieves the full node layout, connections, and config settings of a workflow. Use this to understand the current state before making changes.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");
        var w = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (w is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);

        // index is the zero-based position in w.Nodes, which lets the caller refer to a node by
        // order as well as by id.
        var nodes = w.Nodes.Select((n, idx) =>
        {
            var dict = new Dictionary<string, object?>
            {
                ["index"] = idx, ["id"] = n.Id, ["nodeType"] = n.NodeType.RawValue(), ["name"] = n.Name,
                ["category"] = n.NodeType.Category().ToString().ToLowerInvariant()
            };
            // A retired type has no metadata to map a config into, so its config is left out.
            if (!n.NodeType.IsRetired())
            {
                var cfg = NodeConfigEncodeTool.Encode(n.Config);
                // Config is included only when encoding returns a non-null, non-empty dictionary;
                // otherwise the key is absent rather than empty.
                if (cfg is { Count: > 0 }) dict["config"] = cfg;
            }
            return dict;
        }).ToList();

        var conns = w.Connections.Select(conn =>
        {
            var dict = new Dictionary<string, object?> { ["from"] = conn.FromNodeId, ["to"] = conn.ToNodeId };
            if (conn.Label is not null) dict["label"] = conn.Label;
            // fromOutput appears only for indexes above zero, so the first output is implied by
            // its absence; ToInputIndex is never reported.
            if (conn.FromOutputIndex > 0) dict["fromOutput"] = conn.FromOutputIndex;
            return dict;
        }).ToList();

        // Without a document store the count is 0, which looks the same as a workflow that has no
        // documents.
        var docCount = _s.DocumentStore is not null
            ? (await _s.DocumentStore.ListDocumentsAsync(w.Id)).Count
            : 0;

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["id"] = w.Id, ["name"] = w.Name, ["is_enabled"] = w.IsEnabled,
            ["automation_level"] = MCPGetAutomationSettingsTool.AutomationLevelDisplay(WorkflowAgentFields.AutomationLevelOf(w)),
            ["nodes"] = nodes, ["connections"] = conns,
            ["node_count"] = nodes.Count, ["connection_count"] = conns.Count,
            ["task_count"] = WorkflowAgentFields.Tasks(w).Count, ["document_count"] = docCount
        });
    }
}

public sealed class MCPSummarizeWorkflowTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPSummarizeWorkflowTool(IMcpServices s) { _s = s; }

    public override string Name => "summarize_workflow";
    public override string Description => "Summarizes a workflow's full configuration in natural language. Use this when explaining a workflow to the user.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        // Both the store and the composer are required, and a missing one of either gives the same
        // failure.
        if (_s.Workflows is null || _s.AiComposer is null) return McpToolResult.Fail("Summary service is unavailable.");
        var w = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (w is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        // With two nodes the flow reads like "DisplayA(Fetch) → DisplayB(Send)"; a workflow with
        // no nodes yields an empty string.
        var flow = string.Join(" → ", w.Nodes.Select(n => $"{n.NodeType.DisplayName()}({n.Name})"));
        var level = MCPGetAutomationSettingsTool.AutomationLevelDisplay(WorkflowAgentFields.AutomationLevelOf(w));
        // The prompt passes the name, node flow, automation level and run counts to the composer
        // and asks for one to three sentences.
        var prompt = $"Write 1-3 sentences explaining the following workflow to the user.\n" +
                      $"Name: {w.Name}\nNode flow: {flow}\nAutomation level: {level}\n" +
                      $"Execution count: {w.ExecutionCount} (success {w.SuccessCount}, failure {w.FailureCount})";
        var summary = await _s.AiComposer.RequestCompositionAsync(prompt);
        // When the composer returns null or empty text, a local summary of name and flow is used,
        // so the tool still succeeds.
        if (string.IsNullOrEmpty(summary)) summary = $"Workflow \"{w.Name}\": {flow}";
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_name"] = w.Name, ["node_flow"] = flow, ["summary"] = summary, ["automation_level"] = level
        });
    }
}

public sealed class MCPGetEmailAccountsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPGetEmailAccountsTool(IMcpServices s) { _s = s; }

    public override string Name => "get_email_accounts";
    public override string Description => "Lists the connected email accounts. Useful for choosing a sending account, configuring triggers, and similar tasks.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        if (_s.MailRead is null) return McpToolResult.Fail("Account service is unavailable.");
        // Ordinal sorting gives a culture-independent order, so uppercase letters sort before
        // lowercase ones.
        var emails = (await _s.MailRead.GetAccountEmailsAsync()).OrderBy(e => e, StringComparer.Ordinal).ToList();
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = emails.Count,
            ["accounts"] = emails.Select(a => new Dictionary<string, object?> { ["email"] = a }).ToList()
        });
    }
}
