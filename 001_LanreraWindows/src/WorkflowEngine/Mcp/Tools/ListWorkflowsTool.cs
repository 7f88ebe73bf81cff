/*
 * Returns a summary of every stored workflow plus a total count. Each summary holds the workflow's
 * id, name, auto-run toggle, node count, execution count and a display label for its automation
 * level.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class ListWorkflowsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public ListWorkflowsTool(IMcpServices s) { _s = s; }

    public override string Name => "list_workflows";
    public override string Description => "Lists existing workflows";
    /// <summary>
    /// The tool takes no parameters, and the argument dictionary is not read.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable");
        var list = await _s.Workflows.FetchAllAsync();
        var arr = new List<Dictionary<string, object>>();
        foreach (var w in list)
        {
            // Reads the workflow's automation level, then maps it to the label shown to the
            // caller.
            var level = MCPGetAutomationSettingsTool.AutomationLevelDisplay(WorkflowAgentFields.AutomationLevelOf(w));
            // isEnabled = the user-switchable automatic-execution toggle.
            arr.Add(new Dictionary<string, object>
            {
                ["id"] = w.Id, ["name"] = w.Name, ["isEnabled"] = w.IsEnabled, ["nodeCount"] = w.Nodes.Count,
                ["executionCount"] = w.ExecutionCount, ["automationLevel"] = level
            });
        }
        // count always equals the number of workflows listed.
        return McpToolResult.Ok(new Dictionary<string, object> { ["count"] = arr.Count, ["workflows"] = arr });
    }
}
