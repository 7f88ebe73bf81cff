/*
 * Attaches a workflow's trigger node to a calendar or compose-mail host node, making that host the
 * entry point, and returns a summary of the attachment. ExecuteAsync loads the workflow, resolves
 * the trigger and the host, and clears the lead-time of any different host the trigger was
 * attached to before. It then marks the trigger as attached, drops the trigger's outgoing
 * connections, and fills in host-specific settings. The whole definition is saved once, at the
 * end, by PersistWithLayoutAsync. ParseStringArray and ParseLeadMinutes turn the loosely typed
 * array parameters into lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools
{
    /// <summary>
    /// Attaches the start (trigger) node onto a host action node so the host becomes the entry point.
    /// </summary>
    public sealed class AttachTriggerToNodeTool : McpToolBase
    {
        private readonly IMcpServices _s;
        /// <summary>
        /// Only passed on to PersistWithLayoutAsync when saving.
        /// </summary>
        private readonly McpResolve _resolve;

        public AttachTriggerToNodeTool(IMcpServices s, McpResolve resolve)
        {
            _s = s;
            _resolve = resolve;
        }

        public override string Name => "attach_trigger_to_node";
        public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
        public override string Description =>
            "Parasitically attaches the start (trigger) node to a host node (action_calendar or action_compose_mail). "
            + "Once attached, the host node — not the trigger's conditions (email/organization/schedule) — becomes the "
            + "workflow's starting point. The trigger node cannot be deleted, so to \"change the start node\" attach it "
            + "to a host with this tool (do not delete + recreate). Calendar host: calendar_lead_minutes (multiple, "
            + "allowed {1,10,60}) sets the firing lead-time(s) N minutes before each event. Compose-mail host: the "
            + "attachment is saved but firing is currently under development.";

        public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
            ["host_node"] = new(McpParamType.String, "Host node to attach to, ID/index/name (action_calendar or action_compose_mail)", Required: true),
            ["trigger_node"] = new(McpParamType.String, "Trigger node ID/index/name (auto-selects the workflow's trigger if omitted)"),
            ["calendar_lead_minutes"] = new(McpParamType.StringArray, "Calendar host only: firing lead-time(s) in minutes. Allowed values 1/10/60 (e.g. [10, 60]). If omitted, keeps the calendar's current lead-time, or [10] if it has none."),
            ["watch_calendars"] = new(McpParamType.StringArray, "Calendar host only: calendar IDs to watch (only events from these calendars trigger firing). If omitted, keeps the calendar's current selection, or watches all calendars if it has none."),
        };

        public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
        {
            // The camelCase alias "workflowId" is also accepted. When both are missing, an
            // exception is thrown rather than a Fail result returned.
            var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId")
                ?? throw McpToolException.MissingParameter("workflow_id");
            if (!McpParams.Has(p, "host_node")) throw McpToolException.MissingParameter("host_node");
            // This store check must come before the fetch below, which dereferences it.
            if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable.");

            var def = await _s.Workflows.FetchByIdOrNameAsync(workflowId);
            if (def == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);

            // An explicit trigger_node is tried first. When that yields null, the first
            // Trigger-category node in node order is used.
            var trigger = WorkflowGraphEdit.ResolveNode(McpParams.GetValueOrDefault(p, "trigger_node"), def)
                ?? def.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);
            // An explicit trigger_node that resolves to a non-trigger node is rejected here
            // instead of falling back.
            if (trigger == null || trigger.NodeType.Category() != WorkflowNodeCategory.Trigger)
                return McpToolResult.Fail("Trigger (start) node not found.");

            var host = WorkflowGraphEdit.ResolveNode(McpParams.GetValueOrDefault(p, "host_node"), def);
            if (host == null) return McpToolResult.Fail("host_node not found: " + (McpParams.String(p, "host_node") ?? "nil"));
            // CanHostAttachedTrigger decides eligibility; the error text names the two accepted
            // host types.
            if (!host.NodeType.CanHostAttachedTrigger())
                return McpToolResult.Fail($"The host must be a calendar (action_calendar) or compose-mail (action_compose_mail) node (host={host.NodeType.RawValue()}).");

            // Only one node can be the trigger. Detach a previous attached host first (its
            // calendar lead-time is cleared).
            var previousHostId = trigger.AttachedToNodeId;
            // Re-attaching to the same host skips the clearing. That host's current lead-time then
            // survives and is read again by LeadsOnAttach.
            if (previousHostId != null && previousHostId != host.Id)
            {
                var previous = def.Nodes.FirstOrDefault(n => n.Id == previousHostId);
                // The previous host's lead-time is cleared only when HasStartMarker accepts it. A
                // previous host id that no longer matches any node is ignored.
                if (previous != null && TriggerAttachTool.HasStartMarker(previous))
                    previous.Config.CalendarTriggerLeadMinutes = null;
            }

            trigger.Config.TriggerAttachMode = true;
            trigger.AttachedToNodeId = host.Id;
            // After attaching, the trigger has no outgoing edges. Its incoming edges are left
            // untouched.
            def.Connections.RemoveAll(c => c.FromNodeId == trigger.Id);

            var result = new Dictionary<string, object?>
            {
                ["workflow_id"] = def.Id,
                ["trigger_id"] = trigger.Id,
                ["host_id"] = host.Id,
                ["host_type"] = host.NodeType.RawValue(),
                ["attached"] = true,
            };

            if (host.NodeType == WorkflowNodeType.ActionCalendar)
            {
                // Firing lead-time(s): 1/10/60 min before each event.
                var explicitLeads = ParseLeadMinutes(McpParams.GetValueOrDefault(p, "calendar_lead_minutes"));
                // LeadsOnAttach combines the explicit list, which is null when omitted, with the
                // host's current lead-time.
                var leads = TriggerAttachTool.LeadsOnAttach(explicitLeads, host.Config.CalendarTriggerLeadMinutes);
                // Optional calendar-watch selection (ids; blank entries are ignored).
                var cals = (ParseStringArray(McpParams.GetValueOrDefault(p, "watch_calendars")) ?? new List<string>())
                    .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();

                host.Config.CalendarTriggerLeadMinutes = leads;
                // An empty or all-blank watch list keeps the calendar node's own selection, and the
                // result reports the selection in effect ("all" when there is none).
                if (cals.Count > 0) host.Config.CalendarSelectedCalendars = cals;

                result["calendar_lead_minutes"] = leads;
                // When the resulting selection is null or empty, the string "all" is reported
                // instead of a list.
                result["watch_calendars"] = host.Config.CalendarSelectedCalendars is { Count: > 0 } watched ? watched : (object)"all";
            }
            else if (host.NodeType == WorkflowNodeType.ActionComposeMail) // the firing side is under development; the attachment is persisted.
            {
                result["notice"] = "The compose-mail parasitic trigger (firing when mail composition starts) is currently under development — the attachment is saved, but actual firing does not yet work.";
                // No lead-time or watch settings are written for a compose-mail host.
                result["firing_supported"] = false;
            }

            // Every change above is kept in memory only until this call saves the definition.
            await WorkflowGraphEdit.PersistWithLayoutAsync(_s, _resolve, def);
            return McpToolResult.Ok(result);
        }

        // Accepts a single string or a string array.
        private static List<string>? ParseStringArray(object? raw)
        {
            if (raw == null) return null;
            // A bare string becomes a one-element list. Anything else goes to AsStringArray, whose
            // null result is passed through.
            if (raw is string s) return new List<string> { s };
            return McpParams.AsStringArray(raw)?.ToList();
        }

        // Non-numeric entries are skipped; an array without numbers yields an empty list.
        private static List<int>? ParseLeadMinutes(object? raw)
        {
            if (raw == null) return null;
            var list = McpParams.AsStringArray(raw);
            if (list == null)
            {
                // For a non-array value, a single integer such as 10 becomes [10]. Otherwise the
                // result is null, the same as an omitted parameter.
                if (McpParams.AsInt(raw) is int n) return new List<int> { n };
                return null;
            }
            var result = new List<int>();
            foreach (var s in list)
                if (int.TryParse(s.Trim(), out var v)) result.Add(v);
            return result.Count > 0 ? result : new List<int>();
        }
    }
}
