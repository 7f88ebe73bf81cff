using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Rule-based workflow-activity scan over the user's recorded workflow set.
///
/// <para>
/// Recognises workflows material in a date range by two signals:
/// (1) created in the range (<c>CreatedAt</c>), (2) enabled during the range.
/// </para>
///
/// <para>The workflow set is <b>injected</b> through <see cref="WorkflowProvider"/>.</para>
///
/// <para>The automation level is read <b>only via</b> <see cref="WorkflowAgentFields"/>.</para>
/// </summary>
public sealed class WorkflowActivityCalculator
{
    /// <summary>Yields the workflow definitions to scan. Set by the host before <see cref="ComputeAsync"/>.</summary>
    public Func<Task<IReadOnlyList<WorkflowDefinition>>>? WorkflowProvider { get; set; }

    /// <summary>Computes the workflow-activity payload as JSON for the detail viewer.</summary>
    public async Task<string> ComputeAsync(InsightPeriod period, CancellationToken ct)
    {
        // With no provider set, the scan runs over an empty set and every count comes out zero.
        var workflows = WorkflowProvider is not null
            ? await WorkflowProvider()
            : Array.Empty<WorkflowDefinition>();

        // Captured once so every enabled-during-range check in this call uses the same instant.
        var now = DateTime.Now;
        // The range is half-open: a workflow created exactly at period.End is excluded, one
        // created at period.Start counts.
        var created = workflows.Where(w => InsightPeriod.LocalOf(w.CreatedAt) >= period.Start
                                           && InsightPeriod.LocalOf(w.CreatedAt) < period.End).ToList();
        var active = workflows.Where(w => WorkflowAgentFields.WasEnabled(w, period.Start, period.End, now)).ToList();

        // "Created via" normalised to the viewer's chat/manual presentation split.
        static string NormalizedCreatedVia(WorkflowDefinition w)
            => w.CreatedVia == "chat" ? "chat" : "manual";

        // Union of material workflow ids across both the creation and the activity signals.
        var unionIds = new HashSet<string>(created.Select(w => w.Id));
        // A workflow both created and enabled in the range is listed once, with both flags set on
        // its summary.
        unionIds.UnionWith(active.Select(w => w.Id));

        // Filtering the original sequence keeps the provider's order; duplicate ids in the input
        // would each yield a summary.
        var summaries = workflows.Where(w => unionIds.Contains(w.Id)).Select(w => new AgentChatActivityData.WorkflowSummary
        {
            Id = w.Id,
            Name = w.Name,
            Description = w.Description,
            AutomationLevel = WorkflowAgentFields.RawValue(WorkflowAgentFields.AutomationLevelOf(w)),
            TriggerKind = ClassifyTrigger(w),
            NodeCount = w.Nodes.Count,
            MonitoredAccountCount = WorkflowAgentFields.MonitoredAccounts(w).Count,
            ExecutionCount = w.ExecutionCount,
            SuccessCount = w.SuccessCount,
            FailureCount = w.FailureCount,
            CreatedAt = w.CreatedAt,
            WasEnabledInPeriod = WorkflowAgentFields.WasEnabled(w, period.Start, period.End, now),
            WasCreatedInPeriod = InsightPeriod.LocalOf(w.CreatedAt) >= period.Start
                                 && InsightPeriod.LocalOf(w.CreatedAt) < period.End,
            IsCurrentlyEnabled = w.IsEnabled,
            // The normalised creation source (chat/manual), not the raw stored column.
            CreatedVia = NormalizedCreatedVia(w),
        }).ToList();

        return InsightJson.Encode(new WorkflowActivityData
        {
            CreatedCount = created.Count,
            CreatedByChat = created.Count(w => w.CreatedVia == "chat"),
            CreatedByManual = created.Count(w => w.CreatedVia != "chat"),
            ActiveCount = active.Count,
            ActiveByChat = active.Count(w => w.CreatedVia == "chat"),
            ActiveByManual = active.Count(w => w.CreatedVia != "chat"),
            Workflows = summaries,
        });
    }

    private static string ClassifyTrigger(WorkflowDefinition w)
    {
        // Only the first node whose type name contains "trigger" decides; with none, the
        // classification falls through to "manual".
        var trigger = w.Nodes.FirstOrDefault(n => n.NodeType.ToString().Contains("trigger", StringComparison.OrdinalIgnoreCase));
        var type = trigger?.NodeType.ToString().ToLowerInvariant() ?? "";
        if (type.Contains("schedule")) return "schedule";
        // Checked in order, so a type name matching several keywords takes the earliest, with
        // "schedule" winning over "email".
        if (type.Contains("emailaddress") || type.Contains("email")) return "email";
        if (type.Contains("organization")) return "organization";
        if (type.Contains("aiinbox") || type.Contains("ai_inbox")) return "ai_inbox";
        return "manual";
    }
}
