/*
 * Sets or clears the wait condition held on a workflow's first trigger node, for calls made
 * through the MCP tool interface. ExecuteAsync loads the workflow and finds that node. When
 * enabled, it picks a mode with ParseSchedulerMode and writes only the fields that belong to that
 * mode and were actually supplied. When disabled, it nulls every scheduler field. Either path
 * saves the workflow and then raises the list-changed notice.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPSetWaitConditionTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPSetWaitConditionTool(IMcpServices s, McpResolve resolve)
    { _s = s; _resolve = resolve; }

    public override string Name => "set_wait_condition";

    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override string Description =>
        "Sets a wait condition during workflow execution. Can wait for a specific incoming email or for an AI condition check.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["enabled"] = new(McpParamType.Bool, "Whether the wait condition is enabled", Required: true),
        ["mode"] = new(McpParamType.String, "Wait mode: wait_for_mail (wait for incoming email), wait_for_condition (wait for AI condition)"),
        ["wait_sender"] = new(McpParamType.String, "Sender email of the awaited mail (wait_for_mail mode)"),
        ["wait_subject_keyword"] = new(McpParamType.String, "Subject keyword of the awaited mail (wait_for_mail mode)"),
        ["wait_condition_prompt"] = new(McpParamType.String, "AI condition-check prompt (wait_for_condition mode)"),
        ["timeout_minutes"] = new(McpParamType.Int, "Timeout in minutes (0 = no limit, default: 0)"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowId = McpParams.String(p, "workflow_id");
        if (workflowId == null) return McpToolResult.Fail("workflow_id is required");
        var enabled = McpParams.Bool(p, "enabled");
        if (enabled == null) return McpToolResult.Fail("enabled is required");

        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (workflow == null)
            return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        // Only the first Trigger-category node is used, and its node type is neither checked nor
        // changed here.
        var triggerNode = workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
        if (triggerNode == null) return McpToolResult.Fail("No trigger node exists");

        if (enabled.Value)
        {
            // A missing mode defaults to waiting for mail. Because ParseSchedulerMode maps every
            // unknown string to WaitForMail too, a typo such as "wait_for_condtion" also becomes
            // mail mode, while the reply echoes the raw string.
            var modeStr = McpParams.String(p, "mode") ?? "wait_for_mail";
            var mode = ParseSchedulerMode(modeStr);
            triggerNode.Config.SchedulerMode = mode;

            // Setting one mode does not clear the other mode's fields, so an earlier condition
            // prompt stays stored after switching to mail mode.
            if (mode == SchedulerMode.WaitForMail)
            {
                var sender = McpParams.String(p, "wait_sender");
                // Sender and keyword are overwritten only when sent, so leaving one out keeps the
                // earlier value rather than clearing it.
                if (sender != null) triggerNode.Config.SchedulerWaitSender = sender;
                var keyword = McpParams.String(p, "wait_subject_keyword");
                if (keyword != null) triggerNode.Config.SchedulerWaitSubjectKeyword = keyword;
            }
            else if (mode == SchedulerMode.WaitForCondition)
            {
                var prompt = McpParams.String(p, "wait_condition_prompt");
                if (prompt != null) triggerNode.Config.SchedulerWaitCondition = prompt;
            }

            // The timeout is kept unchanged when omitted. Per the schema, 0 means no limit.
            var timeout = McpParams.Int(p, "timeout_minutes");
            if (timeout != null) triggerNode.Config.SchedulerTimeoutMinutes = timeout.Value;

            await _s.Workflows.UpdateAsync(workflow);
            _resolve.NotifyWorkflowListChanged();
            return McpToolResult.Ok(new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["enabled"] = true,
                ["mode"] = modeStr,
                ["mode_display"] = MCPGetAutomationSettingsTool.SchedulerModeDisplay(mode),
                ["timeout_minutes"] = McpParams.Int(p, "timeout_minutes") ?? 0,
                ["message"] = $"Wait condition set: {MCPGetAutomationSettingsTool.SchedulerModeDisplay(mode)}",
            });
        }
        else
        {
            // Disabling nulls all five scheduler fields but leaves the trigger node's type
            // unchanged.
            triggerNode.Config.SchedulerMode = null;
            triggerNode.Config.SchedulerWaitSender = null;
            triggerNode.Config.SchedulerWaitSubjectKeyword = null;
            triggerNode.Config.SchedulerWaitCondition = null;
            triggerNode.Config.SchedulerTimeoutMinutes = null;

            await _s.Workflows.UpdateAsync(workflow);
            _resolve.NotifyWorkflowListChanged();
            return McpToolResult.Ok(new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["enabled"] = false,
                ["message"] = "Wait condition disabled",
            });
        }
    }

    /// <summary>
    /// Only the exact lower-case "wait_for_condition" selects condition mode. Every other value,
    /// including "Wait_For_Condition", selects mail mode.
    /// </summary>
    private static SchedulerMode ParseSchedulerMode(string raw) => raw switch
    {
        "wait_for_condition" => SchedulerMode.WaitForCondition,
        _ => SchedulerMode.WaitForMail,
    };
}
