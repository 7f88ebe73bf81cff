/*
 * Exposes workflow archive, notification, mail-summary and workflow-checking operations as MCP
 * tools, each a McpToolBase subclass with a name, permission level, parameter schema and
 * ExecuteAsync. The workflow tools read parameters through McpParams and return a failure result
 * when a needed service on IMcpServices is null. They then delegate to that service and wrap its
 * answer in McpToolResult.Ok, sending unknown ids or names to McpResolve.WorkflowNotFoundAsync.
 * The import tool also answers preview and web-address queries by parsing the same JSON source its
 * execute path uses, and file paths for import and export go through the PathSandbox check first.
 * Notification and mail-summary tools fetch a manager from a shared registry keyed by workflow_id
 * and turn that manager's own exception type into a failure result.
 */
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Source: MCPWorkflowImportArchiveTools.swift → WorkflowExportTool.
/// Export a workflow as JSON. Save to file when save_path is specified.
/// </summary>
public sealed class MCPExportWorkflowTool : McpToolBase
{
    /// <summary>
    /// Service bundle; Workflows, WorkflowArchive and PathSandbox can each be absent, so each is
    /// null-checked before it is used.
    /// </summary>
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPExportWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "export_workflow";
    /// <summary>
    /// Ranked Destructive, while import_workflow is Write; the save_path branch below writes a file
    /// to disk.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Exports a workflow to JSON. Saves to a file when save_path is given.";
    /// <summary>
    /// A new dictionary is built each time this property is read.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true),
        ["save_path"] = new(McpParamType.String, "File save path (omit to return as text)", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Only a null workflow_id fails here; an empty string is not rejected and goes on to the
        // lookup.
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        // Both services are checked before the lookup, so no fetch is made when the export could
        // not run anyway.
        if (_s.Workflows is null || _s.WorkflowArchive is null) return McpToolResult.Fail("Export service is unavailable.");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(id);
        // Unknown ids and names are answered by the shared not-found helper rather than a local
        // message, matching the other workflow tools in this file.
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);

        // A null JSON result from the archive is the only export failure this method checks for.
        var json = await _s.WorkflowArchive.ExportToJsonAsync(workflow);
        if (json is null) return McpToolResult.Fail("Export failed");

        var savePath = McpParams.String(p, "save_path");
        // A save_path takes effect only when a sandbox is configured; with no sandbox, control
        // falls through to the text answer below even if a path was given.
        if (!string.IsNullOrEmpty(savePath) && _s.PathSandbox is not null)
        {
            // Check returns whether the path is allowed, the resolved path that is then written
            // and reported as saved_to, and a reason that becomes the failure message on refusal.
            var (allowed, resolved, reason) = SandboxedFileAccessTool.Check(_s.PathSandbox, savePath);
            if (!allowed) return McpToolResult.Fail(reason);
            // WriteTextAsync reports failure as false, which is turned into a failure result
            // rather than an exception.
            if (!await SandboxedFileAccessTool.WriteTextAsync(resolved, json))
                return McpToolResult.Fail("Failed to save the file");
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["saved_to"] = resolved,
                ["message"] = "Export complete"
            });
        }
        // No save_path → return the JSON as text, clipped by the cap (pass save_path for the full file).
        var (clipped, wasClipped) = ContentLimits.ClipToolResult(json, 15000);
        // size counts the UTF-8 bytes of the full JSON, not of the clipped text, so a caller can
        // see how much was cut; text with multibyte characters reports more bytes than characters.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["name"] = workflow.Name,
            ["json"] = clipped,
            ["size"] = System.Text.Encoding.UTF8.GetByteCount(json),
            ["truncated"] = wasClipped,
            ["message"] = wasClipped
                ? "Export complete (truncated — pass save_path to get the full file)"
                : "Export complete"
        });
    }
}

/// <summary>
/// Source: MCPWorkflowImportArchiveTools.swift → WorkflowImportTool.
/// Import a workflow from JSON text or a JSON file. Access the file path via the PathSandbox gate.
/// </summary>
public sealed class MCPImportWorkflowTool : McpToolBase, IMcpOutwardPreview, IMcpNodeWebAddressSource
{
    /// <summary>
    /// _resolve is used only after a successful save, to announce that the workflow list changed.
    /// </summary>
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPImportWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "import_workflow";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Imports a workflow from JSON. Provide either JSON text or a file path.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["json"] = new(McpParamType.String, "Workflow JSON text", false),
        ["file_path"] = new(McpParamType.String,
            "JSON file path, e.g. ~/Downloads/my.json or Downloads/my.json (use instead of json)", false),
        ["name"] = new(McpParamType.String, "Workflow name (omit to take it from the JSON)", false)
    };

    // Same JSON source resolution the execute path uses (inline text wins over file_path).
    private async Task<(string? Json, McpToolResult? Error)> ReadJsonAsync(IReadOnlyDictionary<string, object> p)
    {
        // Yields exactly one of JSON text or an error: a non-empty inline json is used as is and
        // file_path is then never looked at.
        var json = McpParams.String(p, "json");
        if (!string.IsNullOrEmpty(json)) return (json, null);
        var filePath = McpParams.String(p, "file_path");
        // With neither source given, or with only file_path while no sandbox is configured, the
        // caller gets the same required-parameter failure.
        if (string.IsNullOrEmpty(filePath) || _s.PathSandbox is null)
            return (null, McpToolResult.Fail("json or file_path is required"));
        // The file path must pass the sandbox check before it is read; a refused path fails with
        // the sandbox's own reason.
        var (allowed, resolved, reason) = SandboxedFileAccessTool.Check(_s.PathSandbox, filePath);
        if (!allowed) return (null, McpToolResult.Fail(reason));
        // ReadTextOrNull gives null on a read problem, which maps to one generic failure message.
        json = await SandboxedFileAccessTool.ReadTextOrNull(resolved);
        return json is null ? (null, McpToolResult.Fail("Could not read the JSON file")) : (json, null);
    }

    /// <summary>
    /// Parses the candidate workflow so the caller can see what an import would bring in, without
    /// calling CreateAsync; a missing archive, a bad source or a parse failure all collapse to
    /// UnavailableSummary rather than an error result.
    /// </summary>
    public async Task<WorkflowOutwardSummary> PreviewOutwardAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.WorkflowArchive is null) return WorkflowOutwardSummary.UnavailableSummary;
        var (json, error) = await ReadJsonAsync(p);
        if (error is not null || json is null) return WorkflowOutwardSummary.UnavailableSummary;
        var workflow = await _s.WorkflowArchive.ImportFromJsonAsync(json, McpParams.String(p, "name"));
        // savedDisabled is the inverse of the parsed workflow's IsEnabled flag.
        return workflow is null ? WorkflowOutwardSummary.UnavailableSummary : WorkflowOutwardSummary.From(workflow, savedDisabled: !workflow.IsEnabled);
    }

    /// <summary>
    /// Collects the web addresses found in every node's config of the parsed workflow into one flat
    /// list; addresses repeated across nodes are not merged. Any failure yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> NodeWebAddressesAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.WorkflowArchive is null) return Array.Empty<string>();
        var (json, error) = await ReadJsonAsync(p);
        if (error is not null || json is null) return Array.Empty<string>();
        var workflow = await _s.WorkflowArchive.ImportFromJsonAsync(json, McpParams.String(p, "name"));
        return workflow is null
            ? Array.Empty<string>()
            : workflow.Nodes.SelectMany(n => AgentNodeWebAddresses.Of(n.Config)).ToList();
    }

    /// <summary>
    /// Each call reads and parses the JSON again, independently of the preview methods, so nothing
    /// parsed during a preview carries over into the import.
    /// </summary>
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.WorkflowArchive is null) return McpToolResult.Fail("Import service is unavailable.");

        var (json, error) = await ReadJsonAsync(p);
        if (error is not null) return error;

        // json is non-null here because ReadJsonAsync returns no error only together with JSON
        // text. The optional name is passed to the archive unchanged, null when omitted.
        var workflow = await _s.WorkflowArchive.ImportFromJsonAsync(json!, McpParams.String(p, "name"));
        if (workflow is null) return McpToolResult.Fail("Workflow parsing failed");

        // Node types are checked before the recipient bookkeeping and before CreateAsync, so a
        // rejected workflow is never saved; the gate's own result is returned unchanged.
        var typeGate = AgentNodeTypeGate.RejectAny(workflow.Nodes.Select(n => n.NodeType), "import_workflow");
        if (typeGate is not null) return typeGate;

        // Recipient approval bookkeeping: an imported workflow is
        // existing content, so a recipient it already carries counts as
        // pre-existing — never mark it too. No-op without a session.
        foreach (var node in workflow.Nodes)
            AgentRecipientMark.Apply(node.Config, null, node.Config, _s.AgentGraphState?.UserTexts);

        // Checked only after parsing and gating, so those failures are still reported when the
        // store is missing.
        if (_s.Workflows is null) return McpToolResult.Fail("Import service is unavailable.");
        try
        {
            // Only IOException is caught below; any other exception from the store propagates to
            // the caller.
            await _s.Workflows.CreateAsync(workflow);
        }
        catch (IOException ex)
        {
            // The workflow store throws when it cannot write to disk (disk full, permissions).
            // Answer with a failure result, as the MCP tool contract expects.
            Log.Warning("[MCP import_workflow] 저장 실패 — {Kind}", ex.GetType().Name);
            return McpToolResult.Fail("Import failed: the workflow could not be saved");
        }
        // Navigation and the list-changed notice run only after a successful save; a null
        // Navigation is skipped.
        _s.Navigation?.NavigateToWorkflow(workflow.Id, "canvas");
        _resolve.NotifyWorkflowListChanged();
        // enabled reports the parsed workflow's own IsEnabled flag; the message is addressed to
        // the agent and tells it what to relay to the user.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["id"] = workflow.Id,
            ["name"] = workflow.Name,
            ["node_count"] = workflow.Nodes.Count,
            ["enabled"] = workflow.IsEnabled,
            ["message"] = $"Imported \"{workflow.Name}\" ({workflow.Nodes.Count} nodes). It was " +
                          "saved DISABLED: it will not run until the user turns it on in the " +
                          "workflow list. Tell the user this. Do not call toggle_workflow or " +
                          "finalize_workflow to enable it unless the user explicitly asks."
        });
    }
}

/// <summary>
/// Source: MCPWorkflowImportArchiveTools.swift → WorkflowListTemplatesTool.
/// List the built-in workflow templates.
/// </summary>
public sealed class MCPListTemplatesTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPListTemplatesTool(IMcpServices s) { _s = s; }

    public override string Name => "list_workflow_templates";
    public override string Description => "Lists the built-in workflow templates.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["category"] = new(McpParamType.String, "Category filter (optional)", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.WorkflowArchive is null) return McpToolResult.Fail("Template service is unavailable.");
        // An omitted category reaches the archive as null; count is simply the length of the
        // returned list.
        var templates = await _s.WorkflowArchive.ListTemplatesAsync(McpParams.String(p, "category"));
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = templates.Count,
            ["templates"] = templates
        });
    }
}

// ─────────────────── Notification tools (9.5.x — 9-3u) ───────────────────

/// <summary>
/// Source: McpTools/McpNotificationTools.cs → NotifyUserTool.
/// Send a notification to the user. The apns and inapp channels fall back to the
/// in-app inbox. See NotificationManager.NotifyUserAsync.
/// </summary>
public sealed class MCPNotifyUserTool : McpToolBase
{
    public override string Name => "notify_user";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description =>
        "Sends a notification to the user (delivered into the in-app notification inbox on Windows, plus an in-app banner and an OS toast). The apns/inapp channels fall back to the in-app inbox in the current phase. Delivery obeys the user's \"Workflow Alarm\" notification setting: when it is off nothing is delivered and the result reports channel_used=suppressed.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID — cycle manager isolation key", true),
        ["title"] = new(McpParamType.String, "Notification title", true),
        ["body"] = new(McpParamType.String, "Notification body", true),
        ["channel"] = new(McpParamType.String, "Channel: apns|nsuser|inapp (only the in-app inbox is functional on Windows)", true),
        ["priority"] = new(McpParamType.String, "Priority: low|normal|high (default normal)", false),
        ["action_url"] = new(McpParamType.String, "URL to open when the notification is tapped", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Missing parameters throw McpToolException instead of returning a failure result as the
        // workflow tools do; workflow_id, title and channel must be non-empty.
        var workflowId = McpParams.String(p, "workflow_id");
        if (string.IsNullOrEmpty(workflowId)) throw McpToolException.MissingParameter("workflow_id");
        var title = McpParams.String(p, "title");
        if (string.IsNullOrEmpty(title)) throw McpToolException.MissingParameter("title");
        var body = McpParams.String(p, "body");
        if (body is null) throw McpToolException.MissingParameter("body"); // allow an empty body (schema parity)
        var channel = McpParams.String(p, "channel");
        if (string.IsNullOrEmpty(channel)) throw McpToolException.MissingParameter("channel");

        // The manager is looked up by workflow_id in the shared registry.
        var m = NotificationManagerRegistry.Shared.Manager(workflowId);
        // NotificationException becomes a failure result carrying its message; any other exception
        // escapes.
        try
        {
            // priority and action_url are passed through unchecked, null when omitted.
            var r = await m.NotifyUserAsync(title, body, channel, McpParams.String(p, "priority"), McpParams.String(p, "action_url"));
            var result = new Dictionary<string, object?>
            {
                ["dispatch_id"] = r.DispatchId,
                ["dispatched_at"] = r.DispatchedAt,
                ["channel_used"] = r.ChannelUsed
            };
            // suppressed and reason appear only when delivery was suppressed; otherwise the result
            // holds just the three dispatch fields.
            if (r.Suppressed)
            {
                result["suppressed"] = true;
                result["reason"] = r.Reason;
            }
            return McpToolResult.Ok(result);
        }
        catch (NotificationException ex) { return McpToolResult.Fail(ex.Message); }
    }
}


/// <summary>
/// Source: McpTools/McpNotificationTools.cs → SummarizePriorNodeStateTool.
/// Summarize the execution state of the prior node (success/failed/skipped + key_outputs).
/// Feeds directly into the notify_user body input.
/// </summary>
public sealed class MCPSummarizePriorNodeStateTool : McpToolBase
{
    public override string Name => "summarize_prior_node_state";
    public override string Description =>
        "Summarizes the execution state of the prior node (success/failed/skipped + key_outputs). Feeds directly into the body input of notify_user. The prior-node-state hook is not yet wired in the current phase — currently returns priorStateUnavailable.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID — cycle manager isolation key", true),
        ["node_id"] = new(McpParamType.String, "Prior node ID", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Same throw-on-missing validation as notify_user, here for workflow_id and node_id.
        var workflowId = McpParams.String(p, "workflow_id");
        if (string.IsNullOrEmpty(workflowId)) throw McpToolException.MissingParameter("workflow_id");
        var nodeId = McpParams.String(p, "node_id");
        if (string.IsNullOrEmpty(nodeId)) throw McpToolException.MissingParameter("node_id");

        var m = NotificationManagerRegistry.Shared.Manager(workflowId);
        // The manager's summary object becomes the success payload as is; NotificationException
        // maps to a failure with its message.
        try { return McpToolResult.Ok(await m.SummarizePriorNodeStateAsync(nodeId)); }
        catch (NotificationException ex) { return McpToolResult.Fail(ex.Message); }
    }
}

// ─────────────────── MailSummary tools (9.5.x — 9-3v) ───────────────────

/// <summary>
/// Source: McpTools/McpMailSummaryTools.cs → RunMailSummaryTool.
/// Key identifiers: email_id + workflow_id. Single LLM invocation → summary + signal_packet cache.
/// </summary>
public sealed class MCPRunMailSummaryTool : McpToolBase
{
    public override string Name => "run_mail_summary";
    public override string Description =>
        "Summarizes and extracts a mail once via the LLM and loads it into the cycle-scoped cache. Re-invoking with the same email_id within the same cycle returns the cached result (no LLM re-invocation).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID — cycle-scoped manager isolation key", true),
        ["email_id"] = new(McpParamType.String, "ID of the mail to summarize", true)
    };

    /// <summary>
    /// Not async: after validation it always completes with the same failure result, so a missing
    /// parameter still throws before that result is produced.
    /// </summary>
    public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (string.IsNullOrEmpty(McpParams.String(p, "workflow_id"))) throw McpToolException.MissingParameter("workflow_id");
        if (string.IsNullOrEmpty(McpParams.String(p, "email_id"))) throw McpToolException.MissingParameter("email_id");

        // The extraction runs inside a workflow: the MailSummary node performs the one-shot
        // LLM call during a run and caches it. There is no standalone path from the agent.
        return Task.FromResult(McpToolResult.Fail("MailSummary failed: run_mail_summary runs inside a workflow execution (the MailSummary node performs the one-shot LLM extraction during a run). It cannot be invoked standalone from the agent here. If a summary was already produced during this workflow's run, retrieve it with get_mail_summary."));
    }
}

/// <summary>
/// Source: McpTools/McpMailSummaryTools.cs → GetMailSummaryTool.
/// Retrieve a cached summary. If signal_key is specified, only that signal is
/// returned with signals-only token optimization applied (PROCEED-N11).
/// </summary>
public sealed class MCPGetMailSummaryTool : McpToolBase
{
    public override string Name => "get_mail_summary";
    public override string Description =>
        "Retrieves the cached result loaded by run_mail_summary. Can be called multiple times within the same cycle without re-invoking the LLM. When signal_key is specified, returns only that signal (summary/received_date/schedules/attachments/reply_requests/action_items/recipient_hints/entities).";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID — cycle manager isolation key", true),
        ["email_id"] = new(McpParamType.String, "ID of the mail to retrieve", true),
        ["signal_key"] = new(McpParamType.String, "Signal to retrieve (omit for the full report)", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowId = McpParams.String(p, "workflow_id");
        if (string.IsNullOrEmpty(workflowId)) throw McpToolException.MissingParameter("workflow_id");
        var emailId = McpParams.String(p, "email_id");
        if (string.IsNullOrEmpty(emailId)) throw McpToolException.MissingParameter("email_id");
        // signal_key is optional, left null when omitted and passed to the manager unchanged.
        var signalKey = McpParams.String(p, "signal_key");

        // Looked up in the shared mail-summary registry by workflow_id.
        var m = MailSummaryManagerRegistry.Shared.Manager(workflowId);
        // Every exception ends as a failure result: MailSummaryException is worded through
        // Describe, anything else through its Message.
        try
        {
            // resultAny payload type varies by case (String/MailSummaryReport/Dictionary/List<String>).
            // Encode via EncodeAny (native-type preserving, analogous to the Swift JSONEncoder generic encode).
            var result = await m.GetMailSummaryAsync(emailId, signalKey);
            return McpToolResult.Ok(MailSummarySignalEncodeTool.EncodeAny(result));
        }
        catch (MailSummaryException ex) { return McpToolResult.Fail($"MailSummary retrieval failed: {MailSummarySignalEncodeTool.Describe(ex)}"); }
        catch (Exception ex) { return McpToolResult.Fail($"MailSummary retrieval failed: {ex.Message}"); }
    }
}

// ─────────────────── Terminal reachability tools (8.A21/N34) ───────────────────

/// <summary>
/// Source: MCPWorkflowDiffTools.swift → WorkflowAssertTerminalReachableTool (9.6.1 — MCP
/// Owl-tools bar port). Pure DAG check via BranchTerminationTool.
/// </summary>
public sealed class MCPAssertTerminalReachableTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPAssertTerminalReachableTool(IMcpServices s) { _s = s; }

    public override string Name => "assert_terminal_reachable";
    public override string Description =>
        "Validates that every node in the workflow can reach a terminal point (an endSimple End node or a database node). The only node allowed to end without an explicit End is a DB node — a DB is accepted as a valid sink. Returns an unreachable_terminals error if a disconnected branch is found.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name to validate", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var id = McpParams.String(p, "workflow_id");
        // Throws on a missing id, unlike diagnose_workflow, which returns a failure result for the
        // same case.
        if (string.IsNullOrEmpty(id)) throw McpToolException.MissingParameter("workflow_id");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable.");

        var workflow = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);

        // End nodes are counted only for the success report; the reachability verdict comes
        // entirely from BranchTerminationTool.UnreachableNodeIds. ToHashSet collapses any repeated
        // id.
        var endNodeIds = workflow.Nodes
            .Where(n => n.NodeType == WorkflowNodeType.EndSimple)
            .Select(n => n.Id).ToHashSet();
        var unreachable = BranchTerminationTool.UnreachableNodeIds(workflow.Nodes, workflow.Connections);

        // workflow_id echoes the caller's input, which may be a name rather than the UUID.
        if (unreachable.Count == 0)
        {
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = id, ["workflow_name"] = workflow.Name,
                ["is_reachable"] = true, ["end_node_count"] = endNodeIds.Count,
                ["checked_node_count"] = workflow.Nodes.Count
            });
        }

        // Each unreachable id is shown as node name plus short id; an id with no matching node is
        // labelled (unnamed).
        var unreachableDetails = unreachable.Select(nodeId =>
        {
            var name = workflow.Nodes.FirstOrDefault(n => n.Id == nodeId)?.Name ?? "(unnamed)";
            // Ids of 8 or more characters are cut to their first 8, so a 36-character UUID shows
            // only its first group of 8 characters; shorter ids are shown whole.
            var shortId = nodeId.Length >= 8 ? nodeId[..8] : nodeId;
            return $"{name} ({shortId})";
        });
        // Unreachable nodes are reported as a failure result, not as a success with is_reachable
        // false.
        return McpToolResult.Fail(
            $"unreachable_terminals: {unreachable.Count} node(s) cannot reach an End node — " +
            $"{string.Join(", ", unreachableDetails)}");
    }
}

// ─────────────────── Workflow diagnosis (Windows counterpart of mac 9.8.37) ───────────────────

/// <summary>
/// Per-node structural diagnosis (original-dev/docs/DEVELOPMENT_PLAN.md §8.2.75): one read-only call
/// replaces the agent's manual get/list scan. See WorkflowDiagnosisReport for the classification.
/// </summary>
public sealed class MCPDiagnoseWorkflowTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPDiagnoseWorkflowTool(IMcpServices s) { _s = s; }

    public override string Name => "diagnose_workflow";
    public override string Description =>
        "Diagnose a workflow per-node WITHOUT activating it. Returns a report: each node's index, order, status (ok/missing_fields/bad_wiring/warning), a concrete fix, its connectivity (in/out/db edges by index+channel), plus a build_plan grouping independent nodes into parallel-safe stages. Single source of truth — use before finalize and on resume; do not re-scan the graph by hand.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "ID (UUID) or name of the workflow to diagnose", true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var id = McpParams.String(p, "workflow_id");
        // A missing or empty id returns a failure result here rather than throwing.
        if (string.IsNullOrEmpty(id)) return McpToolResult.Fail("workflow_id is required");
        if (_s.Workflows is null) return McpToolResult.Fail("Diagnosis service is unavailable.");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (workflow is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        // Placeholder issues are computed first, with DataSheets, and then handed to the report
        // builder together with GraphSupport.
        var placeholderIssues = await WorkflowPlaceholderIssues.ComputeAsync(workflow, _s.DataSheets);
        return McpToolResult.Ok(WorkflowDiagnosisReport.Build(workflow, placeholderIssues, _s.GraphSupport));
    }
}
