/*
 * Two write tools build a workflow in steps: the first saves a skeleton of typed, named nodes with
 * no config, and the second merges config into one node at a time. The skeleton tool checks node
 * types against AgentNodeTypeGate, rejects more than one trigger, orders the nodes, builds
 * connections and layout, and saves the workflow disabled. The config tool loads the workflow by
 * id or name, decodes and merges config into the chosen node, runs mail-specific checks, then
 * saves. Both need IMcpServices.Workflows and GraphSupport, signal list changes after writing, and
 * end with the same nextNodeToConfigure hint built from the first node still needing config.
 */
using System.Text.Json;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Starting step of the build flow; the node indices it returns are the ones
/// add_workflow_node_config expects, because they reflect the order after dependency sorting.
/// </summary>
public sealed class CreateWorkflowSkeletonTool : McpToolBase, IMcpOutwardPreview
{
    /// <summary>
    /// Supplies Workflows, GraphSupport, optional Navigation; both service properties are
    /// null-checked before use in ExecuteAsync.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Used here only to raise the workflow-list-changed signal after the new workflow is saved.
    /// </summary>
    private readonly McpResolve _resolve;

    public CreateWorkflowSkeletonTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "create_workflow_skeleton";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Creates a workflow skeleton (node types and names only, no config)";
    /// <summary>
    /// A new dictionary is built on every access; both parameters are marked required.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["name"] = new(McpParamType.String, "Workflow name", true),
        ["node_types"] = new(McpParamType.Object, "Node array. Each item: {nodeType: string, name: string}. nodeType is a WorkflowNodeType rawValue (e.g. action_filter); an invalid value returns an error listing all valid types.", true),
    };

    /// <summary>
    /// Builds a lenient preview without validating or saving: entries with no nodeType or an
    /// unknown raw value are skipped silently, the gate and trigger rules are not applied, and node
    /// names are ignored. For example, [{nodeType:"action_filter"},{nodeType:"bogus"}] previews a
    /// single node.
    /// </summary>
    public Task<WorkflowOutwardSummary> PreviewOutwardAsync(IReadOnlyDictionary<string, object?> p)
    {
        var pNodes = new List<WorkflowNode>();
        foreach (var nodeObj in McpParams.DictArray(p, "node_types") ?? new List<Dictionary<string, object?>>())
        {
            var pRaw = McpParams.AsString(McpParams.GetValueOrDefault(nodeObj, "nodeType"));
            if (pRaw is null) continue;
            var pType = WorkflowNodeTypeExtensions.FromRawValue(pRaw);
            if (pType.HasValue) pNodes.Add(new WorkflowNode(pType.Value));
        }
        // The name is taken raw, with "" when absent, whereas ExecuteAsync normalizes it.
        return Task.FromResult(WorkflowOutwardSummary.From(new WorkflowDefinition { Name = McpParams.String(p, "name") ?? "", Nodes = pNodes }));
    }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // A missing name throws; a null from NormalizeName is instead reported as a blank name
        // through a normal failure result.
        var nameRaw = McpParams.String(p, "name") ?? throw McpToolException.MissingParameter("name");
        var name = WorkflowDefinition.NormalizeName(nameRaw);
        if (name is null)
            return McpToolResult.Fail("name must not be blank");
        // A null here is reported as a shape error rather than a missing parameter.
        var nodeTypes = McpParams.DictArray(p, "node_types");
        if (nodeTypes is null)
            return McpToolResult.Fail("node_types must be in the format [{nodeType: string, name: string}]");
        // Services are checked after the name, so bad input fails before an unavailable service
        // does.
        if (_s.Workflows is null || _s.GraphSupport is null)
            return McpToolResult.Fail("Workflow/graph service is unavailable");

        // Node type validation (text matching only).
        // Valid rawValues: see WorkflowNodeType.
        var nodes = new List<WorkflowNode>();
        // The first bad entry ends the call; nodes created so far are simply discarded, since
        // nothing is saved until CreateAsync.
        for (var i = 0; i < nodeTypes.Count; i++)
        {
            var nodeObj = nodeTypes[i];
            var nodeTypeRaw = McpParams.AsString(McpParams.GetValueOrDefault(nodeObj, "nodeType"));
            WorkflowNodeType? nodeType = nodeTypeRaw is null ? null : WorkflowNodeTypeExtensions.FromRawValue(nodeTypeRaw);
            // Only recognized types reach the gate, so a gated type returns the gate's own
            // rejection instead of the invalid-type message.
            if (nodeType is { } t)
            {
                var rejection = AgentNodeTypeGate.Reject(t, "create_workflow_skeleton");
                if (rejection is not null) return rejection;
            }
            if (nodeType is null)
                return McpToolResult.Fail(
                    $"nodeType of node {i} is invalid: {nodeTypeRaw ?? "nil"}. Available: {string.Join(", ", AgentNodeTypeGate.AllowedRawValues)}");
            // Without a name the node is named after its raw type, e.g. "action_filter".
            var nm = McpParams.AsString(McpParams.GetValueOrDefault(nodeObj, "name")) ?? nodeType.Value.RawValue();
            // Position 0,0 is a placeholder; ApplyLayout assigns real positions once connections
            // exist.
            var node = _s.GraphSupport.CreateNode(nodeType.Value, 0, 0);
            node.Name = nm;
            nodes.Add(node);
        }

        // An empty node_types array gets through the loop and is caught here.
        if (nodes.Count == 0)
            return McpToolResult.Fail("At least one node is required");

        // One workflow = at most one trigger. Reject early if node_types contains multiple triggers.
        var triggers = nodes.Where(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger).ToList();
        if (triggers.Count > 1)
        {
            var list = string.Join(", ", triggers.Select(t => t.NodeType.RawValue()));
            return McpToolResult.Fail(
                $"Creation rejected: a single workflow contains multiple trigger nodes ({list}). One workflow = exactly one trigger. For tasks with different trigger types (e.g. 'classify on mail receipt' + 'send a monthly report'), confirm with the user via ask_user(type:'confirm'), then call create_workflow_skeleton separately to split them into two workflows. Link shared data via action_data_sheet.");
        }

        // EnsureDependencyOrder may reorder the list, so every index reported later refers to the
        // sorted order; Validate returns an error text or null.
        _s.GraphSupport.EnsureDependencyOrder(nodes);
        if (WorkflowOrdering.Validate(nodes) is { } orderErr)
            return McpToolResult.Fail($"Node ordering validation failed: {orderErr}");

        // Connections and layout come from the final order, so they must follow the ordering step.
        var connections = _s.GraphSupport.BuildConnections(nodes);
        _s.GraphSupport.ApplyLayout(nodes, connections);

        // Saved disabled, so a freshly created skeleton does not run before its nodes are
        // configured.
        var definition = new WorkflowDefinition
        {
            Name = name,
            Nodes = nodes,
            Connections = connections,
            CreatedVia = "chat",
            IsEnabled = false,
        };
        await _s.Workflows.CreateAsync(definition);
        // Open the new workflow in the canvas automatically so the user sees progress.
        _s.Navigation?.NavigateToWorkflow(definition.Id);
        _resolve.NotifyWorkflowListChanged();

        // Guides the next call by exposing nextNodeToConfigure per node/nodeIndex.
        // Trigger/utility nodes may legitimately have no config fields (RequiredFields empty, NeedsConfig false), so skip those.
        var unconfiguredNodes = new List<int>();
        // The lambda adds to unconfiguredNodes as a side effect; ToList forces it to run before
        // the result is assembled, and without it the list would stay empty.
        var nodeResults = nodes.Select((n, i) =>
        {
            var info = _s.GraphSupport.ConfigFields(n.NodeType);
            if (info.NeedsConfig) unconfiguredNodes.Add(i);
            return new Dictionary<string, object?>
            {
                ["index"] = i,
                ["nodeType"] = n.NodeType.RawValue(),
                ["name"] = n.Name,
                ["configFields"] = info.ConfigFields,
                ["requiredFields"] = info.RequiredFields,
                ["needsConfig"] = info.NeedsConfig,
            };
        }).ToList();

        var result = new Dictionary<string, object?>
        {
            ["id"] = definition.Id,
            ["name"] = definition.Name,
            ["nodeCount"] = nodes.Count,
            ["nodes"] = nodeResults,
            ["unconfiguredNodes"] = unconfiguredNodes,
        };

        // The first entry is the lowest index. Example: with [trigger, filter, classify] where
        // filter and classify need config, unconfiguredNodes is [1, 2] and nextIndex is 1.
        if (unconfiguredNodes.Count > 0)
        {
            var nextIndex = unconfiguredNodes[0];
            var nextNode = nodes[nextIndex];
            var nextInfo = _s.GraphSupport.ConfigFields(nextNode.NodeType);
            result["nextNodeToConfigure"] = new Dictionary<string, object?>
            {
                ["index"] = nextIndex,
                ["nodeType"] = nextNode.NodeType.RawValue(),
                ["name"] = nextNode.Name,
                ["configFields"] = nextInfo.ConfigFields,
                ["requiredFields"] = nextInfo.RequiredFields,
            };
            result["nextAction"] =
                $"Configure exactly one node at a time. Start with the nextNodeToConfigure.index={nextIndex} node via add_workflow_node_config, then proceed sequentially using the next nextNodeToConfigure in each response. Once all nodes are configured, call finalize_workflow. Unconfigured node indices: [{string.Join(", ", unconfiguredNodes)}]";
        }

        return McpToolResult.Ok(result);
    }
}

/// <summary>
/// Config is written to one node per call, and the reply names the next node still missing required
/// fields.
/// </summary>
public sealed class AddWorkflowNodeConfigTool : McpToolBase, IMcpNodeWebAddressSource
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;

    public AddWorkflowNodeConfigTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "add_workflow_node_config";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Adds detailed config to a specific node in a workflow";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["node_index"] = new(McpParamType.Int, "Node index (0-based)", true),
        ["config"] = new(McpParamType.Object, "Node config object", true),
    };

    // The command may nest the config under `config` or send it flat beside the tool's own parameters;
    // the nested object wins when both exist.
    private static Dictionary<string, object?>? ConfigDataOf(IReadOnlyDictionary<string, object?> p)
    {
        // Config may arrive nested or flat; a nested object under "config" takes priority.
        if (McpParams.Dict(p, "config") is { } nested) return nested;
        // Both snake and camel spellings of the tool's own keys are excluded. Example:
        // {workflow_id:"w", node_index:1, mailEditActions:[...]} leaves {mailEditActions:[...]};
        // if nothing remains, null makes ExecuteAsync throw for the missing config.
        var reserved = new HashSet<string> { "workflow_id", "workflowId", "node_index", "nodeIndex", "config" };
        Dictionary<string, object?> flat = p.Where(kv => !reserved.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        return flat.Count == 0 ? null : flat;
    }

    // Web addresses in the candidate config that the node does not already hold.
    public async Task<IReadOnlyList<string>> NodeWebAddressesAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Any missing id, service, config or workflow yields an empty list rather than an error,
        // and nothing is written.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
        if (workflowId is null || _s.Workflows is null || _s.GraphSupport is null) return Array.Empty<string>();
        if (ConfigDataOf(p) is not { } configData ||
            _s.GraphSupport.DecodeConfig(configData) is not { } config) return Array.Empty<string>();
        // Only addresses found in the candidate config and not already present in any node of the
        // stored workflow are returned.
        return await _s.Workflows.FetchByIdOrNameAsync(workflowId) is { } workflow
            ? AgentNodeWebAddresses.NewOnly(AgentNodeWebAddresses.Of(config),
                AgentNodeWebAddresses.ExistingIn(workflow.Nodes))
            : Array.Empty<string>();
    }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Either workflow id spelling is accepted, but node_index is read only under its
        // snake-case key.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
        if (workflowId is null) throw McpToolException.MissingParameter("workflow_id");
        if (McpParams.Int(p, "node_index") is not { } nodeIndex) throw McpToolException.MissingParameter("node_index");
        if (_s.Workflows is null || _s.GraphSupport is null)
            return McpToolResult.Fail("Workflow/graph service is unavailable");

        var configData = ConfigDataOf(p) ?? throw McpToolException.MissingParameter("config");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        // The not-found reply is produced by McpResolve, not built here.
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);
        // Bounds are checked before any indexing into Nodes.
        if (nodeIndex < 0 || nodeIndex >= workflow.Nodes.Count)
            return McpToolResult.Fail($"Node index out of range: {nodeIndex} (total {workflow.Nodes.Count} nodes)");
        // The gate looks at the stored node's type, not at anything in the sent config.
        if (AgentNodeTypeGate.Reject(workflow.Nodes[nodeIndex].NodeType, "add_workflow_node_config") is { } configRejection)
            return configRejection; // a gated node does not execute, so its config is never written

        // The decoder's error text is cut to its first 300 characters so a long parse message
        // stays bounded.
        var newConfig = _s.GraphSupport.DecodeConfig(configData, out var decodeError);
        if (newConfig is null)
        {
            var reason = decodeError ?? "unknown error";
            return McpToolResult.Fail(
                $"Failed to parse config of node {nodeIndex}: {Utilities.TextClip.Prefix(reason, 300)}");
        }

        // Validation below runs on the merged config, so values saved by earlier calls count; new
        // fields are layered on the existing config.
        var mergedConfig = _s.GraphSupport.MergeConfig(workflow.Nodes[nodeIndex].Config, newConfig);
        // Receives merged, previous and new config plus the session's user texts, which may be
        // null when there is no agent graph state.
        AgentRecipientMark.Apply(mergedConfig, workflow.Nodes[nodeIndex].Config, newConfig,
            _s.AgentGraphState?.UserTexts);

        // action_mail_classify needs at least one mail action (or a named label) once merged.
        // action_mail_edit is not governed here: it only produces a derived body and does not need mailEditActions.
        if (workflow.Nodes[nodeIndex].NodeType == WorkflowNodeType.ActionMailClassify)
        {
            // Sorted so the diagnostic output is stable.
            var receivedKeys = configData.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            // True when the node had no saved actions, whether the list was null or empty.
            var isFirstTimeConfig = workflow.Nodes[nodeIndex].Config.MailEditActions is not { Count: > 0 };
            var sentActions = SentMailEditActions(configData);
            // The decoded action count is compared with what was sent so a call whose every entry
            // was dropped can be told apart from one that sent none.
            if (ValidateMailClassifyConfig(mergedConfig, receivedKeys, isFirstTimeConfig, sentActions,
                    newConfig.MailEditActions?.Count ?? 0) is { } classifyConfigError)
                return McpToolResult.Fail(classifyConfigError,
                    "wf.mcp.err.mailEditActionsRequired");
        }

        // mailEditBodyMode=ai_rework requires mailEditAIPrompt.
        if (workflow.Nodes[nodeIndex].NodeType == WorkflowNodeType.ActionMailEdit &&
            ValidateMailEditBodyConfig(mergedConfig) is { } editBodyConfigError)
            return McpToolResult.Fail(editBodyConfigError,
                "wf.mcp.err.mailEditBodyRequired");

        // Config is assigned only after every check passes; each early return leaves the stored
        // workflow unchanged.
        workflow.Nodes[nodeIndex].Config = mergedConfig;
        await _s.Workflows.UpdateAsync(workflow);
        _resolve.NotifyWorkflowListChanged();
        // Reflect the freshly written node config and `configured` status in the session activity bar.
        _s.WorkflowNotifier?.NotifyAgentSessionActivityChanged();

        // The validation gate in finalize_workflow fails on unconfigured nodes, so pre-report remaining unconfigured nodes here
        // with the same definition (`needsConfig && MissingRequiredFields.Any()`).
        var remainingUnconfigured = new List<int>();
        // The edited node is skipped because it is reported as configured, even if some of its
        // required fields are still missing.
        for (var i = 0; i < workflow.Nodes.Count; i++)
        {
            if (i == nodeIndex) continue;
            var node = workflow.Nodes[i];
            var info = _s.GraphSupport.ConfigFields(node.NodeType);
            // Example: a node whose type needs config but has one required field missing is
            // listed; a node with NeedsConfig false never is.
            if (info.NeedsConfig && _s.GraphSupport.MissingRequiredFields(node.NodeType, node.Config).Count > 0)
                remainingUnconfigured.Add(i);
        }

        var result = new Dictionary<string, object?>
        {
            ["id"] = workflow.Id,
            ["node_index"] = nodeIndex,
            ["nodeType"] = workflow.Nodes[nodeIndex].NodeType.RawValue(),
            ["name"] = workflow.Nodes[nodeIndex].Name,
            ["configured"] = true,
            ["remainingUnconfiguredNodes"] = remainingUnconfigured,
        };
        // As in the skeleton tool, the lowest remaining index becomes the next target.
        if (remainingUnconfigured.Count > 0)
        {
            var nextIndex = remainingUnconfigured[0];
            var nextNode = workflow.Nodes[nextIndex];
            var nextInfo = _s.GraphSupport.ConfigFields(nextNode.NodeType);
            result["nextNodeToConfigure"] = new Dictionary<string, object?>
            {
                ["index"] = nextIndex,
                ["nodeType"] = nextNode.NodeType.RawValue(),
                ["name"] = nextNode.Name,
                ["configFields"] = nextInfo.ConfigFields,
                ["requiredFields"] = nextInfo.RequiredFields,
            };
            result["nextAction"] = $"Configure the next nodes one at a time via add_workflow_node_config. Next target: index={nextIndex} ({nextNode.Name})";
        }
        else
        {
            // Only reached when no other node is missing required fields.
            result["nextAction"] = "All required settings are complete. Call finalize_workflow to validate and activate.";
        }
        return McpToolResult.Ok(result);
    }

    // AI rework mode (mailEditBodyMode="ai_rework") requires a non-empty mailEditAIPrompt
    // so the LLM knows how to transform the original.
    internal static string? ValidateMailEditBodyConfig(WorkflowNodeConfig config) =>
        config.MailEditBodyMode is MailEditBodyMode.AiRework &&
        string.IsNullOrWhiteSpace(config.MailEditAiPrompt)
            ? "The action_mail_edit node is in AI rework (ai_rework) mode but mailEditAIPrompt is empty. Put instructions for how the AI should rework the original body into mailEditAIPrompt (for watermark mode, set mailEditBodyMode to 'watermark' and configure mailEditWatermarkText). e.g. {\"mailEditBodyMode\":\"ai_rework\",\"mailEditAIPrompt\":\"Rewrite it politely, summarizing only the key points\"}. mailEditAIPrompt is required (non-empty) when mailEditBodyMode is 'ai_rework'. Retry add_workflow_node_config with a non-empty mailEditAIPrompt, or switch mailEditBodyMode to 'watermark' and set mailEditWatermarkText."
            : null;

    // `receivedKeys` are the config keys sent in this call, `isFirstTimeConfig` tells whether the node had no
    // prior actions, `sentActions` describes the sent mailEditActions field and `keptActionCount` is the number
    // of entries that survived decoding.
    private static string? ValidateMailClassifyConfig(
        WorkflowNodeConfig config,
        IReadOnlyList<string> receivedKeys,
        bool isFirstTimeConfig,
        (bool HasField, int? ArrayCount) sentActions,
        int keptActionCount)
    {
        // Any configured action satisfies the node, whatever else was sent.
        if (config.MailEditActions is { Count: > 0 }) return null; // at least one action is configured

        // Example: keys name and mailEditActions render as ["mailEditActions","name"], already
        // sorted by the caller.
        var received = "[" + string.Join(",", receivedKeys.Select(k => $"\"{k}\"")) + "]";

        // Every sent entry was dropped during decoding (unknown or missing type): reject the whole call.
        if (sentActions.ArrayCount is > 0 && keptActionCount == 0)
        {
            var dropped = $"Every mailEditActions entry you sent ({sentActions.ArrayCount}) had an unknown or missing type and was dropped, so this call was rejected and nothing was saved. " +
                          $"Use only: mark_read, mark_unread, archive, unarchive, move_to_trash, mark_important, mark_spam (move_to_folder is not supported). " +
                          $"Each entry must be an object with one of those types, e.g. {{\"mailEditActions\":[{{\"type\":\"archive\"}}]}} - never invent a type. " +
                          $"Retry this add_workflow_node_config call with supported types only.";
            return dropped + $" [DIAGNOSTIC] receivedConfigKeys={received}, sentMailEditActions={sentActions.ArrayCount}, keptMailEditActions=0.";
        }

        // A label counts only if its name is non-blank; null labels and blank names are ignored.
        if (config.MailEditLabels is { Count: > 0 } &&
            config.MailEditLabels.Any(l => !string.IsNullOrWhiteSpace(l?.Name))) return null; // named labels are enough

        // Distinguish a missing field from one that was sent but empty or not an array.
        string whenKept;
        // The trailing diagnostic separates an omitted field from one that was sent but was empty
        // or not an array.
        if (!sentActions.HasField)
            whenKept =
                $" [DIAGNOSTIC] receivedConfigKeys={received} (the keys you actually sent in `config`), " +
                $"existingMailEditActions=null, mergedMailEditActions=null, " +
                $"isFirstTimeConfig={isFirstTimeConfig.ToString().ToLowerInvariant()}. " +
                "→ You did NOT include `mailEditActions` in this call, and the node has no prior value, so " +
                "partial-update preservation cannot apply. You MUST add `mailEditActions` to `config` on the " +
                "next retry.";
        else
            whenKept =
                $" [DIAGNOSTIC] receivedConfigKeys={received} (the keys you actually sent in `config`), " +
                $"mergedMailEditActions=" + (config.MailEditActions is null ? "null" : "[]") + ", " +
                $"isFirstTimeConfig={isFirstTimeConfig.ToString().ToLowerInvariant()}. " +
                "→ You DID include `mailEditActions`, but it was " +
                (sentActions.ArrayCount is null
                    ? "not an array of {type} objects"
                    : "an empty array") +
                ", so no action is set. You MUST send a non-empty " +
                "array of {type} objects, e.g. [{\"type\":\"archive\"}], on the next retry.";

        // The shared guidance comes first and the case-specific diagnostic is appended at the end.
        return "mailEditActions is not yet set on the action_mail_classify node. " +
               "add_workflow_node_config is a partial update (merge), so omit a field to keep its current value, or use get_workflow_detail if you only want to inspect the state. This node has never been configured, so it must include at least one action. " +
               "e.g. move to trash → {\"mailEditActions\":[{\"type\":\"move_to_trash\"}]}, " +
               "mark important → {\"mailEditActions\":[{\"type\":\"mark_important\"}]}. " +
               "Available types: mark_read, mark_unread, archive, unarchive, move_to_trash, mark_important, mark_spam - an entry " +
               "with an unknown type is dropped (not run), so never invent one. " +
               "mailEditActions is missing or empty on a node that has no prior value — a non-empty array " +
               "is required. This check does NOT apply to action_mail_edit: that node only produces a " +
               "derived body (mailEditWatermarkText / mailEditWatermarkPosition / mailEditInsertTokens) and " +
               "must not carry mailEditActions. Retry this add_workflow_node_config call with a populated " +
               "mailEditActions array; do NOT skip this node or call finalize_workflow until this node is " +
               "configured." +
               whenKept;
    }

    // Classifies the sent `mailEditActions` field: whether it is present and, for arrays, how many entries it holds.
    private static (bool HasField, int? ArrayCount) SentMailEditActions(
        IReadOnlyDictionary<string, object?> configData)
    {
        (bool HasField, int? ArrayCount) result = (false, null); // the key itself is missing
        // Keys match case-insensitively against "MailEditActions", so "mailEditActions" is found;
        // if several keys match, the last one wins.
        foreach (var (key, value) in configData)
        {
            if (!string.Equals(key, nameof(WorkflowNodeConfig.MailEditActions), StringComparison.OrdinalIgnoreCase))
                continue;
            // Strings and dictionaries are matched before the general IEnumerable arm because both
            // are enumerable and would otherwise be counted; a non-array JsonElement falls to the
            // last arm. Example: a list of three objects gives (true, 3).
            result = value switch
            {
                JsonElement { ValueKind: JsonValueKind.Array } element => (true, element.GetArrayLength()),
                string => (true, null),
                _ when value is System.Collections.IDictionary ||
                       value is IEnumerable<KeyValuePair<string, object?>> => (true, null), // an object, not an array
                System.Collections.IEnumerable s => (true, s.Cast<object?>().Count()),
                _ => (true, null),
            };
        }

        // (false, null) means the key was absent, which ValidateMailClassifyConfig reports as not
        // included.
        return result;
    }
}
