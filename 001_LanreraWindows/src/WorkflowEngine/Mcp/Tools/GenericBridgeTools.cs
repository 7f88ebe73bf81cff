/*
 * Four agent-facing tools over the workflow store and runner. ask_user does no I/O: it checks its
 * two parameters and echoes them back in a payload whose status is waiting_for_user, so the caller
 * must handle the pause. The other three share an IMcpServices, look up workflow_id with
 * FetchByIdOrNameAsync, and hand an unknown id to McpResolve.WorkflowNotFoundAsync.
 * re_execute_workflow runs the workflow through WorkflowRunner within 15 minutes.
 * get_execution_status and suggest_workflow_change only read counters and nodes, and share
 * FormatPercentage.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

/// <summary>ask_user — multiple-choice answer request ({type:user_input_required,question,choices,status}).</summary>
public sealed class AskUserTool : McpToolBase
{
    public override string Name => "ask_user";
    public override string Description => "Asks the user a multiple-choice question and waits for a response";
    /// <summary>
    /// A new dictionary is built on each read of the property, and both parameters are marked
    /// required.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["question"] = new(McpParamType.String, "Question text", true),
        ["choices"] = new(McpParamType.Object, "Choice array [{id, label, description, icon?}]. Set each id to a stable identifier of the underlying object (e.g. the workflow UUID or the email address) — the user's pick is returned verbatim as selectedChoice, so a meaningful id lets you act on the exact object without re-looking-it-up.", true)};

    public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // A missing question throws McpToolException instead of returning a failed result, unlike
        // the workflow_id checks in the tools below.
        var q = McpParams.String(p, "question") ?? throw McpToolException.MissingParameter("question");
        // The choice dictionaries are passed through unchanged, so each id the agent set comes
        // back exactly as given.
        var choices = McpParams.DictArray(p, "choices") ?? throw McpToolException.MissingParameter("choices");
        // Nothing is awaited here, so the payload is wrapped in an already-completed task.
        return Task.FromResult(McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["type"] = "user_input_required", ["question"] = q, ["choices"] = choices, ["status"] = "waiting_for_user"
        }));
    }
}

/// <summary>re_execute_workflow (DESTRUCTIVE). {message, run_id} on success (plus status / warnings through
/// <see cref="McpRunWarningTool.Attach"/>), a failure result otherwise.</summary>
public sealed class ReExecuteWorkflowTool : McpToolBase, IMcpOutwardPreview
{
    private readonly IMcpServices _s;
    /// <summary>
    /// Workflows and WorkflowRunner on the services object may be null, so ExecuteAsync checks them
    /// on every call rather than here.
    /// </summary>
    public ReExecuteWorkflowTool(IMcpServices s) => _s = s;

    /// <summary>
    /// The preview gets the same parameter map as ExecuteAsync, so it resolves the same
    /// workflow_id.
    /// </summary>
    public Task<WorkflowOutwardSummary> PreviewOutwardAsync(IReadOnlyDictionary<string, object?> p)
        => OutwardPreview.ForWorkflowAsync(_s, p);

    public override string Name => "re_execute_workflow";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description =>
        "Re-runs a workflow. Use this to run a workflow again for emails matching a specific condition.";
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "ID (UUID) or name of the workflow to re-run", true)};

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        // A missing id returns a failed result here rather than throwing.
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        // Both services are required before the lookup, so an unavailable runner fails even for an
        // unknown id.
        if (_s.Workflows is null || _s.WorkflowRunner is null)
            return McpToolResult.Fail("Workflow execution service is unavailable");
        var wf = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);

        try
        {
            // The token cancels the run after 15 minutes; that cancellation lands in the
            // OperationCanceledException handler below, and the source is disposed when the try
            // block exits.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(15));
            // The workflow name goes through LogPrivacy.ShapeTagged instead of being logged raw.
            Serilog.Log.Information("[MCP/re_execute_workflow] 재실행 요청 wf={Id} name={Name} 노드 {N}개",
                wf.Id, LogPrivacy.ShapeTagged(wf.Name), wf.Nodes.Count);
            var res = await _s.WorkflowRunner.ExecuteAsync(wf, triggeredBy: "mcp", cts.Token);
            // Only the log line redacts secrets in res.Error and clips it to 400 characters; the
            // failed result below carries the unredacted error.
            Serilog.Log.Information("[MCP/re_execute_workflow] 재실행 결과 wf={Id} (run {Run}) success={Ok} 경고 {W}건{Err}",
                wf.Id, Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.RunShort(res.RunId), res.Success, res.Warnings?.Count ?? 0,
                res.Success ? ""
                    : " — " + Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.Clip(Lanrera.Windows.WorkflowEngine.Core.WorkflowRunTrace.RedactSecretsInText(res.Error), 400));
            // On success, Attach adds status and warning data from res to the message and run_id.
            // On failure this returns Fail, whereas execute_workflow returns Ok with
            // success=false.
            return res.Success
                ? McpToolResult.Ok(McpRunWarningTool.Attach(new Dictionary<string, object?>
                    { ["message"] = $"Workflow '{wf.Name}' re-executed successfully", ["run_id"] = res.RunId }, res))
                : McpToolResult.Fail("Re-execution failed: " + res.Error);
        }
        catch (OperationCanceledException)
        {
            // The handler covers any OperationCanceledException raised by the runner, not only the
            // 15-minute timeout.
            Serilog.Log.Warning("[MCP/re_execute_workflow] 재실행 시간 초과(15분) wf={Id} name={Name}",
                wf.Id, LogPrivacy.ShapeTagged(wf.Name));
            return McpToolResult.Fail("Workflow re-execution timed out: exceeded 15 minutes");
        }
    }
}

/// <summary>get_execution_status. Flat {name,is_enabled,execution_count,success_count,failure_count,success_rate}
/// plus node_count, task_count, active_runs and automation_level.</summary>
public sealed class GetExecutionStatusTool : McpToolBase
{
    private readonly IMcpServices _s;
    /// <summary>
    /// Only Workflows is required by this tool; WorkflowRunner is optional.
    /// </summary>
    public GetExecutionStatusTool(IMcpServices s) => _s = s;

    public override string Name => "get_execution_status";
    public override string Description => "Retrieves a workflow's execution status and statistics.";
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true)};

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        // The store is checked only after workflow_id has been read, so a missing id is reported
        // first.
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
        var wf = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        // With no runner available, active_runs reports 0 instead of failing the call.
        var activeRuns = _s.WorkflowRunner is not null ? await _s.WorkflowRunner.ActiveRunCountAsync() : 0;
        // The success rate is computed only when ExecutionCount is above zero, so there is no
        // division by zero; otherwise it is "N/A". For example, 3 successes out of 4 runs gives
        // 0.75, shown as "75%". F0 rounds, so 2 out of 3 shows "67%".
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["name"] = wf.Name,
            ["is_enabled"] = wf.IsEnabled,
            ["execution_count"] = wf.ExecutionCount,
            ["success_count"] = wf.SuccessCount,
            ["failure_count"] = wf.FailureCount,
            ["success_rate"] = wf.ExecutionCount > 0
                ? FormatPercentage(wf.SuccessCount / (double)wf.ExecutionCount) : "N/A",
            ["node_count"] = wf.Nodes.Count,
            ["task_count"] = WorkflowAgentFields.Tasks(wf).Count,
            ["active_runs"] = activeRuns,
            ["automation_level"] =
                MCPGetAutomationSettingsTool.AutomationLevelDisplay(WorkflowAgentFields.AutomationLevelOf(wf)),
        });
    }

    /// <summary>Formats a 0..1 ratio as a whole percentage, e.g. 0.8 → "80%".</summary>
    internal static string FormatPercentage(double v) => $"{v * 100:F0}%";
}

/// <summary>suggest_workflow_change — returns the node flow and statistics so the calling agent can compose
/// improvement suggestions.</summary>
public sealed class SuggestWorkflowChangeTool : McpToolBase
{
    private readonly IMcpServices _s;
    /// <summary>
    /// Like GetExecutionStatusTool, this tool only reads the workflow and never changes it.
    /// </summary>
    public SuggestWorkflowChangeTool(IMcpServices s) => _s = s;

    public override string Name => "suggest_workflow_change";
    public override string Description => "Analyzes a workflow's execution statistics and generates improvement suggestions.";
    public override IReadOnlyDictionary<string, McpParamDef>? ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", true)};

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
        var wf = await _s.Workflows.FetchByIdOrNameAsync(id);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, id);
        // Each node becomes RawValue(Name), and the nodes are joined with arrows, for example
        // "A(x) → B(y)". A workflow with no nodes gives an empty string.
        var nodeFlow = string.Join(" → ", wf.Nodes.Select(n => $"{n.NodeType.RawValue()}({n.Name})"));
        // With zero executions the rate falls back to 0, so this tool reports "0%" where
        // get_execution_status reports "N/A".
        var successRate = wf.ExecutionCount > 0 ? wf.SuccessCount / (double)wf.ExecutionCount : 0;
        // No analysis happens here. The flags and hint leave the suggestion work to the calling
        // agent.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_name"] = wf.Name,
            ["node_flow"] = nodeFlow,
            ["execution_count"] = wf.ExecutionCount,
            ["success_rate"] = GetExecutionStatusTool.FormatPercentage(successRate),
            ["failure_count"] = wf.FailureCount,
            ["node_types"] = wf.Nodes.Select(n => n.NodeType.RawValue()).ToList(),
            ["has_data_sheet_nodes"] = wf.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionDataSheet),
            ["has_bulk_mail_nodes"] = wf.Nodes.Any(n => n.NodeType == WorkflowNodeType.ActionBulkMail),
            ["hint"] = "Based on this information, suggest improvements to the workflow"
        });
    }
}
