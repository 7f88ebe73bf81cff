/*
 * Checks one workflow, looked up by id or name, for structural problems and returns a diagnosis
 * report. Placeholder issues are computed first and then passed, with graph support, into the
 * report builder.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>Checks whether a workflow's graph structure is valid (missing settings, isolated nodes, and so on).</summary>
public sealed class MCPValidateWorkflowTool(IMcpServices s) : McpToolBase
{
    public override string Name => "validate_workflow";
    public override string Description => "Validates the structural integrity of a workflow. Finds missing settings, invalid connections, and incomplete nodes.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "ID (UUID) or name of the workflow to validate", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var id = McpParams.String(p, "workflow_id");
        // Only a missing value is rejected; an empty string still goes on to the lookup.
        if (id is null) return McpToolResult.Fail("workflow_id is required");
        if (s.Workflows is null) return McpToolResult.Fail("Validation service is unavailable.");
        var wf = await s.Workflows.FetchByIdOrNameAsync(id);
        // An unknown id or name produces the shared not-found result instead of a plain failure.
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(s, id!);

        // Data sheets are passed in so placeholder checks can consult them; they may be null.
        var issues = await WorkflowPlaceholderIssues.ComputeAsync(wf, s.DataSheets);

        return McpToolResult.Ok(WorkflowDiagnosisReport.Build(wf, issues, s.GraphSupport));
    }
}
