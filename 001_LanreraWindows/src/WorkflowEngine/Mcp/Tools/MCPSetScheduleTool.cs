/*
 * Turns a workflow's first trigger node into a recurring schedule trigger, or clears its schedule
 * fields, for calls made through the MCP tool interface. ExecuteAsync loads the workflow and finds
 * that node. It removes stored tasks whose name equals a fixed literal. Then it either validates
 * the frequency and time and writes them through ApplySchedule, or nulls out every schedule field.
 * ParseDaysOfWeek supplies the weekday list only for weekly schedules. Each successful path saves
 * the workflow and then raises the list-changed notice.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPSetScheduleTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPSetScheduleTool(IMcpServices s, McpResolve resolve)
    { _s = s; _resolve = resolve; }

    public override string Name => "set_schedule";

    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override string Description =>
        "Sets the workflow's recurring execution schedule. Specifies the interval (hourly/daily/weekly) and run time. Writes directly to the trigger_schedule node's config; WorkflowScheduleDaemon polls every minute and runs it. Note: do not call this tool on manually-run workflows.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["enabled"] = new(McpParamType.Bool, "Whether the schedule is enabled", Required: true),
        ["frequency"] = new(McpParamType.String, "Run interval: hourly, daily, weekly (default: daily)"),
        ["hour"] = new(McpParamType.Int, "Run time - hour (0-23, default: 9). Ignored for the hourly interval."),
        ["minute"] = new(McpParamType.Int, "Run time - minute (0-59, default: 0)"),
        ["days_of_week"] = new(McpParamType.StringArray,
            "Day-of-week array [\"0\"-\"6\"] (0=Sun, 1=Mon, …, 6=Sat). Used only for the weekly interval; defaults to [\"1\"] (Monday) if omitted."),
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

        // The first node in the Trigger category is the one changed, whatever kind of trigger it
        // currently is.
        var triggerNode = workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
        if (triggerNode == null) return McpToolResult.Fail("The workflow has no trigger node");

        // Tasks whose name equals this exact literal are removed from the in-memory list. The
        // trimmed list is written back only when the workflow is writable; otherwise a warning
        // logs at most the first eight characters of the workflow id. This runs before the enabled
        // branch, so it happens whether the schedule is being set or cleared.
        if (WorkflowAgentFields.TryGetTasks(workflow, out var agentTasks)
            && agentTasks.RemoveAll(t => t.Name == "  ") > 0)
        {
            if (WorkflowAgentFields.CanWrite(workflow))
                WorkflowAgentFields.TrySetTasks(workflow, agentTasks);
            else
                Log.Warning("[MCP/set_schedule]        taskawiced           wf={Id}",
                    workflow.Id.Length > 8 ? workflow.Id[..8] : workflow.Id);
        }

        if (enabled.Value)
        {
            // Trims and lower-cases the frequency, with "daily" as the default, so " Weekly " is
            // accepted as "weekly".
            var freqStr = (McpParams.String(p, "frequency") ?? "daily").Trim().ToLowerInvariant();
            if (freqStr is not ("hourly" or "daily" or "weekly"))
            {
                // This returns before UpdateAsync, so neither the schedule nor the task cleanup
                // above is saved by this call.
                return McpToolResult.Fail(
                    $"Unsupported frequency '{McpParams.String(p, "frequency")}'. Use one of: hourly, daily, weekly. The schedule was not changed.");
            }

            // Clamps both values, so hour 30 becomes 23 and minute -1 becomes 0. For the hourly
            // frequency they are still passed on.
            var hour = Math.Max(0, Math.Min(23, McpParams.Int(p, "hour") ?? 9));
            var minute = Math.Max(0, Math.Min(59, McpParams.Int(p, "minute") ?? 0));

            // Converts the node to a schedule trigger and renames it to that type's display name,
            // replacing any earlier mail or manual trigger type.
            triggerNode.NodeType = WorkflowNodeType.TriggerSchedule;
            triggerNode.Name = WorkflowNodeType.TriggerSchedule.DisplayName();
            triggerNode.Config.ApplySchedule(freqStr, hour, minute,
                freqStr == "weekly" ? ParseDaysOfWeek(p) : null);

            string summaryTime;
            switch (freqStr)
            {
                case "hourly": summaryTime = "every hour"; break;
                case "weekly":
                    // Reads the weekdays back from the node config after ApplySchedule, so the
                    // summary shows what was stored. A null value prints as an empty list.
                    summaryTime = $"weekly on days {string.Join(",", triggerNode.Config.ScheduleDaysOfWeek ?? new List<int>())} at {hour:D2}:{minute:D2}";
                    break;
                default: summaryTime = $"daily at {hour:D2}:{minute:D2}"; break;
            }

            await _s.Workflows.UpdateAsync(workflow);
            _resolve.NotifyWorkflowListChanged();
            return McpToolResult.Ok(new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["enabled"] = true,
                ["frequency"] = freqStr,
                ["time"] = $"{hour:D2}:{minute:D2}",
                ["message"] = $"Schedule set: {summaryTime}",
            });
        }
        else
        {
            // Disabling clears all six schedule fields but leaves the node's type and name as they
            // are.
            triggerNode.Config.TriggerScheduleFrequency = null;
            triggerNode.Config.TriggerScheduleHour = null;
            triggerNode.Config.TriggerScheduleMinute = null;
            triggerNode.Config.ScheduleCronExpression = null;
            triggerNode.Config.ScheduleIntervalMinutes = null;
            triggerNode.Config.ScheduleDaysOfWeek = null;

            await _s.Workflows.UpdateAsync(workflow);
            _resolve.NotifyWorkflowListChanged();
            return McpToolResult.Ok(new Dictionary<string, object>
            {
                ["workflow_id"] = workflowId,
                ["enabled"] = false,
                ["message"] = "Scheduled execution disabled",
            });
        }
    }

    /// <summary>Parses the days_of_week array into day-of-week ints (0=Sun..6=Sat), ascending.</summary>
    private static List<int> ParseDaysOfWeek(IReadOnlyDictionary<string, object> p)
    {
        // A string array is tried first. Otherwise any non-string sequence, such as a list of
        // numbers, is read item by item through AsInt.
        var days = new List<int>();
        var strings = McpParams.StringArray(p, "days_of_week");
        if (strings is { Count: > 0 })
            foreach (var raw in strings) TryAddDay(raw);
        else if (p.TryGetValue("days_of_week", out var any) && any is System.Collections.IEnumerable seq && any is not string)
            foreach (var item in seq) TryAddDay(item);
        // Values outside 0–6 or not convertible are dropped, and duplicates are kept, so
        // ["3","1","3","9"] gives [1,3,3]. When nothing valid is given, the result is an empty
        // list.
        days.Sort();
        return days;

        void TryAddDay(object? value)
        {
            var day = McpParams.AsInt(value);
            if (day is >= 0 and <= 6) days.Add(day.Value);
        }
    }
}
