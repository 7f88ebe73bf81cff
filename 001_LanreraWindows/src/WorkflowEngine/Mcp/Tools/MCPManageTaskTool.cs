/*
 * Adds, updates, deletes or lists the AI tasks stored on a workflow, for calls made through the
 * MCP tool interface. ExecuteAsync loads the workflow, reads its task list through
 * WorkflowAgentFields, and branches on the action. The write branches change that list in memory,
 * write it back with TrySetTasks, save the workflow, and then raise the list-changed notice, in
 * that order. Trigger choice uses InferredTriggerType when no trigger is given on add.
 * ParseSchedule and ParseFrequency turn flat or nested schedule arguments into a clamped hour,
 * minute and frequency.
 */
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPManageTaskTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPManageTaskTool(IMcpServices s, McpResolve resolve)
    { _s = s; _resolve = resolve; }

    public override string Name => "manage_workflow_task";

    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override string Description =>
        "Adds, updates, or deletes AI tasks on a workflow. Tasks are prompt-based and run manually, on a schedule, or on incoming mail.";

    /// <summary>
    /// A new dictionary is built on every read, so callers never share or change one schema
    /// instance.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["action"] = new(McpParamType.String, "Action: add, update, delete, list", Required: true),
        ["task_id"] = new(McpParamType.String, "Task ID (required for update, delete)"),
        ["name"] = new(McpParamType.String, "Task name (for add, update)"),
        ["prompt"] = new(McpParamType.String, "Task prompt (for add, update)"),
        ["trigger_type"] = new(McpParamType.String, "Trigger: manual, schedule, on_new_mail (for add/update)"),
        ["trigger"] = new(McpParamType.String, "Alias for trigger_type (legacy compatibility)"),
        ["schedule_hour"] = new(McpParamType.Int, "Schedule time - hour (for the schedule trigger)"),
        ["schedule_minute"] = new(McpParamType.Int, "Schedule time - minute (for the schedule trigger)"),
        ["schedule_frequency"] = new(McpParamType.String, "Schedule interval: realtime/hourly/daily/weekly (for the schedule trigger)"),
        ["schedule"] = new(McpParamType.Object, "Schedule object alias (legacy compatibility): {hour, minute, frequency}"),
        ["enabled"] = new(McpParamType.Bool, "Whether the task is enabled (for update)"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // The checks run in a fixed order: required arguments, store availability, workflow
        // lookup, task readability, then write permission, so the first problem found is the one
        // reported.
        var workflowId = McpParams.String(p, "workflow_id");
        if (workflowId == null) return McpToolResult.Fail("workflow_id is required");
        var action = McpParams.String(p, "action");
        if (action == null) return McpToolResult.Fail("action is required");

        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable");
        var workflow = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
        if (workflow == null)
            return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

        if (!WorkflowAgentFields.TryGetTasks(workflow, out var agentTasks))
            return MCPGetAutomationSettingsTool.Unreadable(workflow, Name, "tasks");

        // Only the three write actions need CanWrite, so "list" still works on a read-only
        // workflow. Unknown actions skip this check and fail in the default branch.
        if (action is "add" or "update" or "delete" && !WorkflowAgentFields.CanWrite(workflow))
            return MCPGetAutomationSettingsTool.NotWritable(workflow, Name);

        switch (action)
        {
            case "list":
            {
                // Each entry is a plain dictionary, and the prompt is cut to its first 200
                // characters to keep list output small.
                var list = agentTasks.Select(a =>
                {
                    var entry = new Dictionary<string, object>
                    {
                        ["id"] = a.Id,
                        ["name"] = a.Name,
                        ["prompt"] = TextClip.Prefix(a.Prompt, 200),
                        ["trigger"] = MCPGetAutomationSettingsTool.TaskTriggerDisplay(a.Trigger),
                        ["is_enabled"] = a.IsEnabled,
                    };
                    // last_status is added only when a run status exists, so tasks that never ran
                    // have no such key.
                    if (a.LastRunStatus != null) entry["last_status"] = a.LastRunStatus;
                    return entry;
                }).ToList();
                return McpToolResult.Ok(new Dictionary<string, object>
                {
                    ["action"] = "list",
                    ["count"] = list.Count,
                    ["tasks"] = list,
                });
            }

            case "add":
            {
                var name = McpParams.String(p, "name");
                if (name == null) return McpToolResult.Fail("name is required");
                var prompt = McpParams.String(p, "prompt");
                if (prompt == null) return McpToolResult.Fail("prompt is required");
                // Precedence is trigger_type, then the legacy "trigger" alias, then a guess from
                // the workflow's trigger node. For example, a workflow whose trigger node is a
                // schedule trigger gets "schedule" when both arguments are missing.
                var triggerType = McpParams.String(p, "trigger_type") ?? McpParams.String(p, "trigger") ?? InferredTriggerType(workflow);

                var task = new WorkflowAgentTask { Name = name, Prompt = prompt };

                switch (triggerType)
                {
                    case "schedule":
                        var (hour, minute, freq) = ParseSchedule(p);
                        task.Trigger = WorkflowAgentTaskTrigger.Schedule(hour, minute, freq);
                        break;
                    case "on_new_mail":
                        task.Trigger = WorkflowAgentTaskTrigger.OnNewMail();
                        break;
                    // On add, any unrecognised trigger string quietly becomes a manual trigger.
                    // Update rejects such a string instead.
                    default:
                        task.Trigger = WorkflowAgentTaskTrigger.Manual();
                        break;
                }

                // The new task goes to the end of the list. Nothing is saved unless TrySetTasks
                // succeeds, and UpdateAsync only runs after it does.
                agentTasks.Add(task);
                if (!WorkflowAgentFields.TrySetTasks(workflow, agentTasks))
                    return MCPGetAutomationSettingsTool.Unreadable(workflow, Name, "tasks");
                await _s.Workflows.UpdateAsync(workflow);
                _resolve.NotifyWorkflowListChanged();
                return McpToolResult.Ok(new Dictionary<string, object>
                {
                    ["action"] = "add",
                    ["count"] = 1,
                    ["task_id"] = task.Id,
                    ["name"] = name,
                    ["trigger_type"] = triggerType,
                    ["trigger"] = MCPGetAutomationSettingsTool.TaskTriggerDisplay(task.Trigger),
                    ["message"] = $"Task '{name}' added",
                });
            }

            case "update":
            {
                var taskId = McpParams.String(p, "task_id");
                if (taskId == null) return McpToolResult.Fail("task_id is required");
                // Ids are compared as parsed GUIDs rather than as text, so "{...}"-wrapped or
                // differently cased forms of the same GUID match. Stored tasks whose Id is not a
                // GUID can never be found.
                if (!Guid.TryParse(taskId, out var taskGuid)) return McpToolResult.Fail("Invalid task_id");
                // Only the first matching task is updated.
                var task = agentTasks.FirstOrDefault(t => Guid.TryParse(t.Id, out var g) && g == taskGuid);
                if (task == null) return McpToolResult.Fail($"Task not found: {taskId}");

                // Each field changes only when its argument is present, so omitted fields keep
                // their current values.
                var name = McpParams.String(p, "name");
                if (name != null) task.Name = name;
                var prompt = McpParams.String(p, "prompt");
                if (prompt != null) task.Prompt = prompt;
                var enabled = McpParams.Bool(p, "enabled");
                if (enabled != null) task.IsEnabled = enabled.Value;

                var triggerType = McpParams.String(p, "trigger_type") ?? McpParams.String(p, "trigger");
                if (triggerType != null)
                {
                    switch (triggerType)
                    {
                        case "schedule":
                            var (hour, minute, freq) = ParseSchedule(p);
                            task.Trigger = WorkflowAgentTaskTrigger.Schedule(hour, minute, freq);
                            break;
                        case "on_new_mail":
                            task.Trigger = WorkflowAgentTaskTrigger.OnNewMail();
                            break;
                        case "manual":
                            task.Trigger = WorkflowAgentTaskTrigger.Manual();
                            break;
                        default:
                            // By this point name, prompt and enabled may already be changed on the
                            // in-memory task, but this return happens before TrySetTasks and
                            // UpdateAsync, so this call saves none of it.
                            return McpToolResult.Fail($"Invalid trigger_type: {triggerType}. Available: manual, schedule, on_new_mail");
                    }
                }

                if (!WorkflowAgentFields.TrySetTasks(workflow, agentTasks))
                    return MCPGetAutomationSettingsTool.Unreadable(workflow, Name, "tasks");
                await _s.Workflows.UpdateAsync(workflow);
                _resolve.NotifyWorkflowListChanged();
                return McpToolResult.Ok(new Dictionary<string, object>
                {
                    ["action"] = "update",
                    ["count"] = 1,
                    ["task_id"] = taskId,
                    ["message"] = "Task updated",
                });
            }

            case "delete":
            {
                var taskId = McpParams.String(p, "task_id");
                if (taskId == null) return McpToolResult.Fail("task_id is required");
                if (!Guid.TryParse(taskId, out var taskGuid)) return McpToolResult.Fail("Invalid task_id");

                // RemoveAll drops every task with a matching GUID, yet the reply reports count 1.
                // "remaining" is the list size after removal.
                var removed = agentTasks.RemoveAll(t => Guid.TryParse(t.Id, out var g) && g == taskGuid);
                if (removed == 0) return McpToolResult.Fail("Task not found");

                if (!WorkflowAgentFields.TrySetTasks(workflow, agentTasks))
                    return MCPGetAutomationSettingsTool.Unreadable(workflow, Name, "tasks");
                await _s.Workflows.UpdateAsync(workflow);
                _resolve.NotifyWorkflowListChanged();
                return McpToolResult.Ok(new Dictionary<string, object>
                {
                    ["action"] = "delete",
                    ["count"] = 1,
                    ["deleted"] = true,
                    ["remaining"] = agentTasks.Count,
                    ["message"] = "Task deleted",
                });
            }

            default:
                return McpToolResult.Fail($"Unknown action: {action}. Available: list, add, update, delete");
        }
    }

    /// <summary>
    /// Uses the first node whose category is Trigger. Workflows with no trigger node, or with an
    /// unlisted trigger type, fall back to "manual". The three mail-style trigger types all map to
    /// "on_new_mail".
    /// </summary>
    private static string InferredTriggerType(WorkflowDefinition workflow)
    {
        var node = workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
        if (node == null) return "manual";
        return node.NodeType switch
        {
            WorkflowNodeType.TriggerManual => "manual",
            WorkflowNodeType.TriggerEmailAddress or WorkflowNodeType.TriggerOrganization or WorkflowNodeType.TriggerAIInbox => "on_new_mail",
            WorkflowNodeType.TriggerSchedule => "schedule",
            _ => "manual",
        };
    }

    private static (int hour, int minute, string frequency) ParseSchedule(IReadOnlyDictionary<string, object> p)
    {
        // The defaults give 09:00 daily when no schedule arguments are sent.
        var hour = McpParams.Int(p, "schedule_hour") ?? 9;
        var minute = McpParams.Int(p, "schedule_minute") ?? 0;
        var frequency = ParseFrequency(McpParams.String(p, "schedule_frequency"));

        // Values in the nested legacy "schedule" object override the flat arguments field by
        // field, so {hour: 7} with schedule_minute 30 gives 07:30.
        var schedule = McpParams.Dict(p, "schedule");
        if (schedule != null)
        {
            if (McpParams.Int(schedule, "hour") is int parsedHour)
                hour = parsedHour;
            if (McpParams.Int(schedule, "minute") is int parsedMinute)
                minute = parsedMinute;
            if (McpParams.String(schedule, "frequency") is string rawFrequency)
                frequency = ParseFrequency(rawFrequency);
        }

        // Clamps to 0–23 and 0–59 after all overrides. For example, hour 25 becomes 23 and minute
        // -5 becomes 0.
        return (Math.Min(Math.Max(hour, 0), 23), Math.Min(Math.Max(minute, 0), 59), frequency);
    }

    /// <summary>
    /// Matching ignores case. "hourly" is stored as "realtime", and null, empty or any other value
    /// becomes "daily", so "HOURLY" yields "realtime" and "monthly" yields "daily".
    /// </summary>
    private static string ParseFrequency(string? raw) => (raw ?? "").ToLowerInvariant() switch
    {
        "realtime" or "hourly" => "realtime",
        "weekly" => "weekly",
        _ => "daily",
    };
}
