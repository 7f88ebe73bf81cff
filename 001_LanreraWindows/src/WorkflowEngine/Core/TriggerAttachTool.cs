using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.WorkflowEngine.Core
{
    /// <summary>
    /// Pure helpers for the parasitic-trigger "attach tool". The chosen host node's NodeId is stored on
    /// <see cref="WorkflowNode.AttachedToNodeId"/> of the trigger.
    /// </summary>
    public static class TriggerAttachTool
    {
        /// <summary>Calendar lead-time is a fixed minute menu — reminder-appointment offset codes — never derived.</summary>
        public static readonly IReadOnlyList<int> AllowedLeadMinutes = new[] { 1, 10, 60 };
        /// <summary>
        /// The default lead is one of AllowedLeadMinutes.
        /// </summary>
        public static readonly IReadOnlyList<int> DefaultLeadMinutes = new[] { 10 };

        /// <summary>The single start trigger node, or null (pre-migration / invalid graph).</summary>
        public static WorkflowNode? StartTriggerOf(IReadOnlyList<WorkflowNode> nodes)
            => nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger);

        /// <summary>True when the given node is a Calendar node currently hosting the start trigger.</summary>
        public static bool IsCalendarStart(IReadOnlyList<WorkflowNode> nodes, WorkflowNode node)
        {
            if (node.NodeType != WorkflowNodeType.ActionCalendar) return false;
            var start = StartTriggerOf(nodes);
            // The host must be the node the start trigger is attached to, not merely any Calendar
            // node.
            return start is { IsParasiticTrigger: true } && start.AttachedToNodeId == node.Id;
        }

        /// <summary>
        /// The host node and lead list when the start trigger is parasitic on a Calendar node that
        /// presently carries a reminder lead (lead present ⇒ not title-only). Returns null otherwise.
        /// </summary>
        public static (WorkflowNode Host, List<int> LeadMinutes)? StartHostOf(IReadOnlyList<WorkflowNode> nodes)
        {
            var start = StartTriggerOf(nodes);
            if (start is not { IsParasiticTrigger: true, AttachedToNodeId: { } hostId }) return null;
            var host = nodes.FirstOrDefault(n => n.Id == hostId);
            // IsCalendarStart re-checks node type and attachment, so a non-calendar host returns
            // null.
            if (host == null || !IsCalendarStart(nodes, host)) return null;
            var lead = host.Config.CalendarTriggerLeadMinutes;
            // A null or empty lead list returns null; the list is returned as stored, so callers
            // see later changes to it.
            return (lead is { Count: > 0 }) ? (host, lead) : null;
        }

        /// <summary>True when the node is a Calendar node with a non-empty lead list.</summary>
        public static bool HasStartMarker(WorkflowNode? node)
            => node != null
               && node.NodeType == WorkflowNodeType.ActionCalendar
               && node.Config.CalendarTriggerLeadMinutes is { Count: > 0 };

        /// <summary>
        /// Lead minutes a Calendar host gets when the start trigger is attached: the requested list when
        /// one is given (kept to <see cref="AllowedLeadMinutes"/>, an empty list stays empty), else the
        /// host's current allowed leads, else <see cref="DefaultLeadMinutes"/>.
        /// </summary>
        public static List<int> LeadsOnAttach(IReadOnlyList<int>? requested, List<int>? current)
        {
            static List<int> Allowed(IEnumerable<int> leads) =>
                leads.Where(AllowedLeadMinutes.Contains).Distinct().OrderBy(m => m).ToList();
            if (requested != null) return Allowed(requested);
            var kept = Allowed(current ?? new List<int>());
            return kept.Count > 0 ? kept : DefaultLeadMinutes.ToList();
        }
    }
}
