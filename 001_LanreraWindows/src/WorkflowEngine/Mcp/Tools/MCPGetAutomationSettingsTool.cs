/*
 * Answers the get_automation_settings MCP call. It loads one workflow by ID or name and flattens
 * its automation state into nested dictionaries for the result. ExecuteAsync gathers the first
 * trigger node's config, the monitored accounts, the schedule held by the task named "정기 실행", each
 * task's status and the drafting preferences, adding optional sections only when they have
 * content. The static helpers turn enums, schedule triggers and stored timestamps into display
 * text. NotWritable and Unreadable are also called by the set_* tools to log a rejected write and
 * build the matching failure result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools
{
    /// <summary>
    /// Get workflow automation settings.
    /// </summary>
    public sealed class MCPGetAutomationSettingsTool : McpToolBase
    {
        private readonly IMcpServices _s;
        public MCPGetAutomationSettingsTool(IMcpServices s) => _s = s;

        public override string Name => "get_automation_settings";
        public override string Description => "Retrieves a workflow's automation settings (trigger type, monitored accounts, automation level, drafting preferences).";
        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        };

        public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
        {
            var workflowId = McpParams.String(p, "workflow_id");
            if (workflowId is null) return McpToolResult.Fail("workflow_id is required");
            if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is unavailable");
            // The lookup accepts either the ID or the workflow name; a miss is handed to
            // McpResolve, which builds the not-found result.
            var wf = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

            var tasks = WorkflowAgentFields.Tasks(wf);
            var level = WorkflowAgentFields.AutomationLevelOf(wf);

            // Get trigger node
            var triggerNode = wf.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
            // This stays empty when the workflow has no trigger node, but it is still returned
            // under "trigger" as an empty object.
            var triggerData = new Dictionary<string, object?>();
            if (triggerNode is not null)
            {
                triggerData["type"] = triggerNode.NodeType.RawValue();
                triggerData["name"] = triggerNode.NodeType.DisplayName();
                var config = triggerNode.Config;
                var emails = config.TargetEmails;
                // Empty lists are left out as well as null ones, so "targetEmails" appears only
                // when there is at least one address; the same holds for categories below.
                if (emails is not null && emails.Count > 0) triggerData["targetEmails"] = emails;
                var org = config.TargetOrganizationId;
                if (org is not null) triggerData["targetOrganizationId"] = org;
                var categories = config.AiInboxCategories;
                if (categories is not null && categories.Count > 0) triggerData["aiInboxCategories"] = categories;
            }

            // Monitored accounts
            var monitoredAccounts = WorkflowAgentFields.MonitoredAccounts(wf).Select(acc => new Dictionary<string, object?>
            {
                ["email"] = acc.Email,
                ["displayName"] = acc.DisplayName,
                ["isEnabled"] = acc.IsEnabled,
            }).ToList();

            // Scheduler/wait config and the scheduled run time
            var cfg = triggerNode?.Config;
            var schedulerData = new Dictionary<string, object?>();
            // Each scheduler key is added only when it is set, so a workflow with none of them and
            // no schedule task gets no "schedule" section (see the Count check below).
            if (cfg?.SchedulerMode is { } mode)
            {
                // This is the enum name in lower case, so WaitForMail becomes "waitformail".
                schedulerData["scheduler_mode"] = mode.ToString().ToLowerInvariant();
                schedulerData["scheduler_mode_display"] = SchedulerModeDisplay(mode);
            }
            if (cfg?.SchedulerTimeoutMinutes is { } timeout) schedulerData["timeout_minutes"] = timeout;
            if (!string.IsNullOrEmpty(cfg?.SchedulerWaitSender)) schedulerData["wait_sender"] = cfg.SchedulerWaitSender;
            if (!string.IsNullOrEmpty(cfg?.SchedulerWaitSubjectKeyword)) schedulerData["wait_subject_keyword"] = cfg.SchedulerWaitSubjectKeyword;
            if (!string.IsNullOrEmpty(cfg?.SchedulerWaitCondition)) schedulerData["wait_condition"] = cfg.SchedulerWaitCondition;
            var automationTask = AutomationScheduleTask(tasks);
            // The property pattern matches only when the task exists and its trigger type is
            // exactly "schedule"; otherwise enabled, frequency and time are absent.
            if (automationTask is { Trigger: { Type: "schedule" } sched })
            {
                var hour = sched.Hour ?? 0;
                var minute = sched.Minute ?? 0;
                schedulerData["enabled"] = automationTask.IsEnabled;
                schedulerData["frequency"] = ScheduleFrequencyName(sched.Frequency);
                schedulerData["hour"] = hour;
                schedulerData["minute"] = minute;
                // A missing hour or minute counts as 0, so hour 9 and minute 5 give "09:05", and
                // both missing give "00:00".
                schedulerData["time"] = $"{hour:D2}:{minute:D2}";
            }

            var data = new Dictionary<string, object?>
            {
                ["workflow_name"] = wf.Name,
                ["is_enabled"] = wf.IsEnabled,
                ["automation_level"] = WorkflowAgentFields.RawValue(level),
                ["automation_level_display"] = AutomationLevelDisplay(level),
                ["trigger"] = triggerData,
                ["monitored_accounts"] = monitoredAccounts,
                ["task_count"] = tasks.Count,
            };
            if (schedulerData.Count > 0) data["schedule"] = schedulerData;
            // task_count is always present, while the per-task list is added only when there is at
            // least one task.
            if (tasks.Count > 0)
            {
                // Each task with its trigger, state and last run
                data["tasks"] = tasks.Select(task =>
                {
                    var entry = new Dictionary<string, object?>
                    {
                        ["id"] = task.Id,
                        ["name"] = task.Name,
                        ["trigger"] = TaskTriggerDisplay(task.Trigger),
                        ["is_enabled"] = task.IsEnabled,
                    };
                    if (task.LastRunStatus is not null) entry["last_status"] = task.LastRunStatus;
                    // A null timestamp yields null here, so "last_run" is omitted for tasks that
                    // have never run.
                    var lastRun = LastRunText(task.LastRunAt);
                    if (lastRun is not null) entry["last_run"] = lastRun;
                    return entry;
                }).ToList();
            }

            var draftingPrefs = WorkflowAgentFields.DraftingPreferences(wf);
            // Only counts of tone presets and templates are reported, not their contents.
            if (draftingPrefs is not null)
            {
                data["drafting_preferences"] = new Dictionary<string, object?>
                {
                    ["default_language"] = draftingPrefs.DefaultLanguage,
                    ["signature_style"] = draftingPrefs.SignatureStyle,
                    ["tone_preset_count"] = draftingPrefs.TonePresets.Count,
                    ["template_count"] = draftingPrefs.CustomTemplates.Count,
                };
            }

            return McpToolResult.Ok(data);
        }

        // Display text for a scheduler mode
        internal static string SchedulerModeDisplay(SchedulerMode mode) => mode switch
        {
            SchedulerMode.WaitForMail => "Wait for email",
            SchedulerMode.WaitForCondition => "Wait for condition",
            _ => mode.ToString(),
        };

        /// Frequency name — realtime maps to hourly, anything unknown to daily
        internal static string ScheduleFrequencyName(string? frequency) =>
            (frequency ?? string.Empty).ToLowerInvariant() switch
            {
                "realtime" or "hourly" => "hourly",
                "weekly" => "weekly",
                _ => "daily",
            };

        /// The task that holds the workflow's regular run schedule (정기 실행)
        internal static WorkflowAgentTask? AutomationScheduleTask(IReadOnlyList<WorkflowAgentTask> tasks) =>
            tasks.FirstOrDefault(t => t.Name == "정기 실행");

        /// <summary>
        /// Any level other than Semi or Partial falls to the default arm and displays as full
        /// automation.
        /// </summary>
        internal static string AutomationLevelDisplay(WorkflowAutomationLevel level) => level switch
        {
            WorkflowAutomationLevel.Semi => "Semi-automation",
            WorkflowAutomationLevel.Partial => "Partial automation",
            _ => "Full automation",
        };

        /// <summary>
        /// Only schedule triggers show a time. Their frequency match is case-sensitive, so "hourly"
        /// or "Weekly" fall to the Daily text, and a missing hour or minute prints as 00. Any type
        /// besides "schedule" and "onNewMail" shows as a manual run.
        /// </summary>
        internal static string TaskTriggerDisplay(WorkflowAgentTaskTrigger trigger) => trigger.Type switch
        {
            "schedule" => trigger.Frequency switch
            {
                "realtime" => $"Real-time {(trigger.Hour ?? 0):D2}:{(trigger.Minute ?? 0):D2}",
                "weekly" => $"Weekly {(trigger.Hour ?? 0):D2}:{(trigger.Minute ?? 0):D2}",
                _ => $"Daily {(trigger.Hour ?? 0):D2}:{(trigger.Minute ?? 0):D2}",
            },
            "onNewMail" => "On new email",
            _ => "Manual run",
        };

        /// <summary>
        /// Treats the value as seconds after 2001-01-01 00:00 UTC and prints it as ISO-8601 UTC to
        /// whole seconds. For example, 86400 gives "2001-01-02T00:00:00Z". Values beyond DateTime's
        /// range make AddSeconds throw.
        /// </summary>
        internal static string? LastRunText(double? appleSeconds)
        {
            if (appleSeconds is not { } seconds) return null;
            var epoch = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var dt = epoch.AddSeconds(seconds);
            return dt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        // Shared write-rejection results for the automation tools
        internal static McpToolResult NotWritable(WorkflowDefinition workflow, string tool)
        {
            // Only the first 8 characters of a longer ID are logged, so "abcdef123456" is logged
            // as "abcdef12"; IDs of 8 characters or fewer are logged whole.
            Log.Warning("[MCP/{Tool}] 쓰기 거절 — 서버 사본의 칸을 아직 받지 못한 옛 저장본 wf={Id}",
                tool, workflow.Id.Length > 8 ? workflow.Id[..8] : workflow.Id);
            return McpToolResult.Fail("This workflow has not received its full data from the server yet (it was saved by an older build). Open the workflow list so it can sync, then try again.");
        }

        internal static McpToolResult Unreadable(WorkflowDefinition workflow, string tool, string field)
        {
            // field names the part that could not be read or written, such as
            // "draftingPreferences" or "monitoredAccounts", and appears in both the log and the
            // failure text.
            Log.Warning("[MCP/{Tool}] 쓰기 거절 — 워크플로의 {Field} 칸을 읽을 수 없다 wf={Id}",
                tool, field, workflow.Id.Length > 8 ? workflow.Id[..8] : workflow.Id);
            return McpToolResult.Fail($"The workflow's {field} data could not be read, so it was left unchanged.");
        }
    }
}
