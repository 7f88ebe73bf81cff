/*
 * Implements query_sheet. It resolves a workflow and one of its data sheets, finds a column by its
 * exact display name, and returns every row whose cell in that column equals the given value.
 * Filtering is delegated to SheetQueryTool.FilterRows with a single Equals condition, so no other
 * comparator or combined condition can be expressed. Matched rows are re-keyed from column ids to
 * display names before they are returned.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// query_sheet — searches the data sheet of one workflow.
/// <c>(sheetId, condition)</c> is the contract; expressiveness is limited to SheetQueryTool's single equality condition.
/// </summary>
public sealed class MCPQuerySheetTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPQuerySheetTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "query_sheet";
    public override string Description => "Searches a data sheet for rows matching a condition.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["sheet_id"] = new(McpParamType.String,
            "ID of an EXISTING data sheet (its exact name also works). MUST come from list_data_sheets, " +
            "create_data_sheet, or finalize_workflow's created_sheets. Never invent a value, never pass a " +
            "node index (e.g. '3'), an ordinal, or a descriptive token (e.g. 'auto_discover'). If you do " +
            "not have one yet, call list_data_sheets first.",
            Required: true),
        ["column_name"] = new(McpParamType.String, "Name of the column to search", Required: true),
        ["value"] = new(McpParamType.String, "Value to search for", Required: true)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        var columnName = McpParams.String(p, "column_name");
        var value = McpParams.String(p, "value");
        // All four parameters are required, and any missing one yields the same generic message
        // without naming which one.
        if (workflowIdRaw == null || sheetIdRaw == null || columnName == null || value == null)
            return McpToolResult.Fail("A required parameter is missing");
        if (_s.DataSheets == null) return McpToolResult.Fail("The data sheet store is unavailable");

        // Unlike the document tools, the workflow is resolved through the injected McpResolve,
        // which returns a nullable value read via .Value.
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        // The sheet lookup is scoped to the resolved workflow id and accepts the sheet's id or
        // exact name.
        var sheet = await _s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet == null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // Column matching is exact and case-sensitive on display name, and column ids are not
        // accepted here. If names repeat, FirstOrDefault takes the first matching column.
        var column = sheet.Columns.FirstOrDefault(c => c.Name == columnName);
        if (column == null) return McpToolResult.Fail($"Column not found: {columnName}");

        var matches = SheetQueryTool.FilterRows(sheet.Rows, new SheetQueryTool.Condition(
                columnId: column.Id, comparator: SheetQueryTool.Comparator.Equals, value: value))
            .Select(row =>
            {
                var rowData = new Dictionary<string, object> { ["id"] = row.Id };
                // Every sheet column is emitted, with missing cells as empty strings, so each row
                // has the same keys plus id. Columns sharing a display name overwrite each other
                // in this dictionary.
                foreach (var col in sheet.Columns)
                    rowData[col.Name] = row.Cells.GetValueOrDefault(col.Id) ?? "";
                return rowData;
            })
            .ToList();
        // workflow_id here is the resolved id, not the raw input.
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["workflow_id"] = wf.Value.Id, ["sheet_id"] = sheet.Id,
            ["matched_count"] = matches.Count, ["rows"] = matches
        });
    }
}
