/*
 * Enables or disables a workflow, runs one on demand, and POSTs JSON to a webhook. toggle_workflow
 * and execute_workflow accept workflow_id or workflowId and resolve it through the store. Toggling
 * goes through WorkflowMetadata when the host provides it, otherwise through WorkflowActivation.
 * Running goes through WorkflowRunner within 15 minutes. Both tools give a preview through
 * OutwardPreview. send_webhook turns the payload into a JSON object or array, POSTs it with one
 * shared HttpClient, and reports only the status code.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.ViewModels;

/// <summary>toggle_workflow. Activation goes through <see cref="IMcpServices.WorkflowMetadata"/> when the host
/// publishes one; otherwise the sqlite-only <see cref="Lanrera.Windows.WorkflowEngine.Core.WorkflowActivation"/> is the fallback.</summary>
public sealed class ToggleWorkflowTool : McpToolBase, IMcpOutwardPreview
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    /// <summary>
    /// _resolve is used only to send the list-changed notification after a toggle that goes
    /// through.
    /// </summary>
    public ToggleWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public Task<WorkflowOutwardSummary> PreviewOutwardAsync(IReadOnlyDictionary<string, object?> p)
        => OutwardPreview.ForWorkflowAsync(_s, p);

    public override string Name => "toggle_workflow";
    /// <summary>
    /// Toggling is rated Write, one level below the Destructive run and webhook tools.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Enables or disables a workflow";
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true),
        ["enabled"] = new(McpParamType.Bool, "true = enable, false = disable", true)};

    /// <summary>Build the blocked-activation message: every issue as <c>"name" (field: x): message</c>, acceptable
    /// alternatives on following lines, plus the MCP fix path.</summary>
    internal static string ActivationBlockedMessage(IReadOnlyList<Lanrera.Windows.WorkflowEngine.Core.ValidationIssue> issues)
    {
        // Each issue becomes one line. For example, NodeName Send, Field to and Message missing
        // give "\"Send\" (field: to): missing". A null NodeName prints workflow, and a null Field
        // drops the field part.
        var lines = issues.Select(issue =>
        {
            var line = (issue.NodeName != null ? $"\"{issue.NodeName}\"" : "workflow")
                       + (issue.Field != null ? $" (field: {issue.Field})" : "")
                       + $": {issue.Message}";
            // A null or empty Acceptable list adds nothing. Otherwise each option goes on its own
            // bulleted, indented line.
            if (issue.Acceptable is { Count: > 0 } acceptable)
                line += "\n  acceptable (any ONE of these satisfies it):\n" +
                        string.Join("\n", acceptable.Select(opt => "    • " + opt));
            return line;
        });
        // The issue lines are placed between a fixed header and a footer that points to
        // add_workflow_node_config.
        return "The workflow was not enabled: it has validation errors (the same check the workflow list switch uses).\n"
               + string.Join("\n", lines)
               + "\nFix them via add_workflow_node_config (or diagnose_workflow), then enable it again.";
    }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // The camelCase key is accepted as a fallback. If neither key is present, the call throws
        // instead of returning a failed result.
        var id = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId")
            ?? throw McpToolException.MissingParameter("workflow_id");
        // enabled is required; if it is missing or cannot be read as a bool, the call throws.
        var enabled = McpParams.Bool(p, "enabled") ?? throw McpToolException.MissingParameter("enabled");

        // Both parameters are read before the store check, so a missing parameter throws even when
        // the store is unavailable.
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
        var wf = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        // The old state is captured before the change so the log can show old→new.
        var wasEnabled = wf.IsEnabled;
        // In the fallback, WorkflowActivation receives a save callback that awaits UpdateAsync and
        // reports true, with origin agent.
        var result = _s.WorkflowMetadata is { } md
            ? await md.SetEnabledAsync(wf, enabled)
            : await Lanrera.Windows.WorkflowEngine.Core.WorkflowActivation.SetEnabledAsync(wf, enabled,
                async (w, ct) => { await _s.Workflows.UpdateAsync(w, ct); return true; }, origin: "agent");

        // Only Blocked and SaveFailed are turned into failures; any other outcome is treated as
        // success.
        if (result.Outcome == Lanrera.Windows.WorkflowEngine.Core.WorkflowActivationOutcome.Blocked)
            return McpToolResult.Fail(ActivationBlockedMessage(result.Issues));
        if (result.Outcome == Lanrera.Windows.WorkflowEngine.Core.WorkflowActivationOutcome.SaveFailed)
            return McpToolResult.Fail("The workflow activation change could not be saved to the local store.");
        // Listeners are notified only after the blocked and save-failed cases have returned.
        _resolve.NotifyWorkflowListChanged();
        // The requested id is logged as given only when it matches wf.Id ignoring case; a workflow
        // name is shaped with ShapeTagged.
        var reqId = string.Equals(id, wf.Id, StringComparison.OrdinalIgnoreCase) ? id : LogPrivacy.ShapeTagged(id);
        Serilog.Log.Information("[MCP/toggle_workflow] 활성 {Old}→{New} wf={Id} name={Name} 요청={Requested} 노드 {N}개",
            wasEnabled, enabled, wf.Id, LogPrivacy.ShapeTagged(wf.Name), reqId, wf.Nodes.Count);
        // The requested id is echoed back, which may be a workflow name rather than wf.Id.
        return McpToolResult.Ok(new Dictionary<string, object?> { ["id"] = id, ["enabled"] = enabled });
    }
}

/// <summary>execute_workflow (DESTRUCTIVE — runs real side effects) through <see cref="IMcpServices.WorkflowRunner"/>,
/// limited to 15 minutes.</summary>
public sealed class ExecuteWorkflowTool : McpToolBase, IMcpOutwardPreview
{
    private readonly IMcpServices _s;
    public ExecuteWorkflowTool(IMcpServices s) => _s = s;

    public Task<WorkflowOutwardSummary> PreviewOutwardAsync(IReadOnlyDictionary<string, object?> p)
        => OutwardPreview.ForWorkflowAsync(_s, p);

    public override string Name => "execute_workflow";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Manually runs a workflow (for testing)";
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true)};

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId")
            ?? throw McpToolException.MissingParameter("workflow_id");
        // Both services are checked before the lookup, as in re_execute_workflow.
        if (_s.Workflows is null || _s.WorkflowRunner is null)
            return McpToolResult.Fail("Workflow execution service is unavailable");

        var wf = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);

        try
        {
            // The same 15-minute limit applies, and cancellation is caught below.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            Serilog.Log.Information("[MCP/execute_workflow] 실행 요청 wf={Id} name={Name} 활성={Enabled} 노드 {N}개",
                wf.Id, LogPrivacy.ShapeTagged(wf.Name), wf.IsEnabled, wf.Nodes.Count);
            var res = await _s.WorkflowRunner.ExecuteAsync(wf, triggeredBy: "mcp", cts.Token);
            // Success logs the node and warning counts. Failure logs the error redacted and
            // clipped to 400 characters.
            if (res.Success)
                Serilog.Log.Information("[MCP/execute_workflow] 실행 성공 wf={Id} (run {Run}) 노드 {N}개 경고 {W}건",
                    wf.Id, Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.RunShort(res.RunId), res.NodeCount,
                    res.Warnings?.Count ?? 0);
            else
                Serilog.Log.Warning("[MCP/execute_workflow] 실행 실패 wf={Id} name={Name} (run {Run}) — {Error}",
                    wf.Id, LogPrivacy.ShapeTagged(wf.Name), Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.RunShort(res.RunId),
                    Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.Clip(Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.RedactSecretsInText(res.Error), 400));
            // A failed run still returns Ok, with success=false, runId and the raw error, so the
            // caller keeps the run id. Only a cancellation produces Fail.
            return res.Success
                ? McpToolResult.Ok(McpRunWarningTool.Attach(new Dictionary<string, object?>
                    { ["runId"] = res.RunId, ["success"] = true, ["nodeCount"] = res.NodeCount }, res))
                : McpToolResult.Ok(new Dictionary<string, object?> { ["runId"] = res.RunId, ["success"] = false, ["error"] = res.Error });
        }
        catch (OperationCanceledException)
        {
            Serilog.Log.Warning("[MCP/execute_workflow] 실행 시간 초과(15분) wf={Id} name={Name}", wf.Id, LogPrivacy.ShapeTagged(wf.Name));
            return McpToolResult.Fail("Workflow execution timed out: exceeded 15 minutes");
        }
    }
}

/// <summary>send_webhook (DESTRUCTIVE — POSTs outward). Flat JSON {statusCode,success}.</summary>
public sealed class SendWebhookTool : McpToolBase
{
    /// <summary>
    /// One static client is shared by every call, and its 15-second timeout covers each POST.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public override string Name => "send_webhook";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description =>
        "Sends a notification to a webhook URL. payload must be a JSON object (dict) or array. "
        + "e.g. {\"message\": \"hello\"}";
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["url"] = new(McpParamType.String, "Webhook URL", true),
        ["payload"] = new(McpParamType.Object, "JSON object to send (dict or array). A single value such as a string or number is wrapped as {\"value\": ...}", true)};

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var url = McpParams.String(p, "url");
        // A URL that is missing or not absolute throws InvalidParameter.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw McpToolException.InvalidParameter("url");
        // The presence of payload is checked apart from its value. The value is then tried as a
        // dictionary, then as a dictionary array, and otherwise wrapped as {"value": ...}.
        if (!McpParams.Has(p, "payload")) throw McpToolException.MissingParameter("payload");
        // Accept a bare string / number too: anything that isn't a JSON object/array is wrapped as {"value": ...}.
        var obj = McpParams.AsDict(McpParams.GetValueOrDefault(p, "payload"))
                  ?? (object?)McpParams.AsDictArray(McpParams.GetValueOrDefault(p, "payload"))
                  ?? new Dictionary<string, object?> { ["value"] = McpJson.Sanitize(McpParams.GetValueOrDefault(p, "payload")) };
        string json;
        // The whole object is sanitized again before serializing, and a serialization error
        // becomes a failed result instead of an exception.
        try { json = JsonSerializer.Serialize(McpJson.Sanitize(obj)); }
        catch (Exception ex) { return McpToolResult.Fail($"JSON serialization failed: {ex.Message}"); }

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // The elapsed time is used only in the warning for a non-2xx response.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Network errors and the client timeout are not caught here, so they propagate out of
        // ExecuteAsync. The response is disposed without its body being read.
        using var resp = await Http.PostAsync(uri, content);
        return ToResult(url, (int)resp.StatusCode, sw.ElapsedMilliseconds);
    }

    /// <summary>Flat {statusCode, success=(2xx)}. A non-2xx result is logged as a warning with the redacted URL;
    /// only the numeric status is read, never the body.</summary>
    internal static McpToolResult ToResult(string url, int statusCode, long ms)
    {
        // The check is inclusive on both ends, so 204 counts as success while 199 and 301 do not.
        if (statusCode is >= 200 and <= 299)
            return McpToolResult.Ok(new Dictionary<string, object?>
                { ["statusCode"] = statusCode, ["success"] = true });
        // The URL is logged only through LogPrivacy.SafeUrl.
        Serilog.Log.Warning("[MCP/send_webhook] POST {Url} → HTTP {Status} {Ms}ms 실패",
            LogPrivacy.SafeUrl(url), statusCode, ms);
        // A non-2xx status is still returned as Ok, with success=false.
        return McpToolResult.Ok(new Dictionary<string, object?>
            { ["statusCode"] = statusCode, ["success"] = false });
    }
}
