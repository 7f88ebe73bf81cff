/*
 * Reports every data sheet stored under a workflow as a read-only summary. It resolves the
 * workflow by id or name, loads all of its sheets, and projects each sheet into a dictionary with
 * its id, name, column and row counts, and each column's name and raw type string. It returns that
 * list together with the workflow's id, name and sheet count.
 */
using System.Linq;
using System;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using static Lanrera.Windows.WorkflowEngine.Mcp.McpParams;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPListDataSheetsTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPListDataSheetsTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "list_data_sheets";
    public override string Description => "Lists all data sheets linked to a workflow.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID or name", true),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        if (workflowIdRaw is null) return McpToolResult.Fail("workflow_id is required");
        if (_s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        // The counts come from the loaded Columns and Rows collections, and each column type is
        // turned into its raw string with RawValue().
        var sheets = (await _s.DataSheets.LoadAllSheetsAsync(wf.Value.Id)).Select(sheet => new Dictionary<string, object>
        {
            ["id"] = sheet.Id,
            ["name"] = sheet.Name,
            ["column_count"] = sheet.Columns.Count,
            ["row_count"] = sheet.Rows.Count,
            ["columns"] = sheet.Columns.Select(c => new Dictionary<string, object> { ["name"] = c.Name, ["type"] = c.Type.RawValue() }).ToList(),
        }).ToList();

        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["workflow_id"] = wf.Value.Id,
            ["workflow_name"] = wf.Value.Name,
            ["count"] = sheets.Count,
            ["sheets"] = sheets,
        });
    }
}
