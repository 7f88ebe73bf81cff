namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

using Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Builds a <see cref="WorkflowOutwardSummary"/> for a workflow the caller has already identified by id (or name).
/// </summary>
internal static class OutwardPreview
{
    internal static async System.Threading.Tasks.Task<WorkflowOutwardSummary> ForWorkflowAsync(IMcpServices s, System.Collections.Generic.IReadOnlyDictionary<string, object?>? p, bool savedDisabled = false)
    {
        // Accepts both snake_case and camelCase keys; snake_case wins when both are present.
        var workflowId = McpParams.String(p, "workflow_id") ?? McpParams.String(p, "workflowId");
        // No id or no workflow store yields the unavailable summary instead of throwing, so
        // callers always get a summary.
        if (workflowId is null || s.Workflows is null)
        {
            return WorkflowOutwardSummary.UnavailableSummary;
        }

        var workflow = await s.Workflows.FetchByIdOrNameAsync(workflowId);
        return workflow is null ? WorkflowOutwardSummary.UnavailableSummary : WorkflowOutwardSummary.From(workflow, savedDisabled);
    }
}
