/*
 * Updates the cells of one existing row in a data sheet. The three ids are checked first, then the
 * store, the workflow and the sheet, each failing early with its own message. Cells are extracted
 * from the full parameter map with the same reserved keys used for adding a row. Before writing,
 * the row id is checked against the rows of the sheet as loaded. Only then is UpdateRowAsync
 * called, and the result reports applied and skipped columns.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPUpdateSheetRowTool(IMcpServices s, McpResolve resolve) : McpToolBase
{
    public override string Name => "update_sheet_row";
    public override string Description => "Updates a specific row in a data sheet. Pass a column-name:value object of fields to update in the data parameter. Example: {\"data\": {\"Name\": \"new value\"}}";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"]    = new(McpParamType.String, "ID of an EXISTING data sheet (its exact name also works). MUST come "
                                                   + "from list_data_sheets, create_data_sheet, or finalize_workflow's "
                                                   + "created_sheets. Never invent a value, never pass a node index (e.g. "
                                                   + "'3'), an ordinal, or a descriptive token (e.g. 'auto_discover'). "
                                                   + "If you do not have one yet, call list_data_sheets first.", true),
        ["row_id"]      = new(McpParamType.String, "ID of the row to update", true),
        ["data"]        = new(McpParamType.Object, "A JSON object of column-name:value pairs to update. Example: {\"Name\": \"new value\"}", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        if (workflowIdRaw == null)
            return McpToolResult.Fail("workflow_id is required");

        var sheetIdRaw = McpParams.String(p, "sheet_id");
        if (sheetIdRaw == null)
            return McpToolResult.Fail("sheet_id is required");

        // The row id is used exactly as given; unlike the workflow and sheet, it is not resolved
        // by name.
        var rowId = McpParams.String(p, "row_id");
        if (rowId == null)
            return McpToolResult.Fail("row_id is required");

        if (s.DataSheets == null)
            return McpToolResult.Fail("The data sheet store is unavailable");

        var wf = await resolve.WorkflowAsync(workflowIdRaw);
        if (wf == null)
            return await McpResolve.WorkflowNotFoundAsync(s, workflowIdRaw);

        var sheet = await s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet == null)
            return await McpResolve.SheetNotFoundAsync(s, wf.Value.Id, sheetIdRaw);

        // This set matches the one in the add-row tool, so row_id and rowId, which this tool
        // really uses, are never treated as column values.
        var reserved = new HashSet<string>
        {
            "workflow_id", "workflowId", "sheet_id", "sheetId",
            "row_id", "rowId", "data"
        };

        // INVARIANT: one extractor for every row-write tool (see MCPAddSheetRowTool).
        var (cells, error, skipped) = DataSheetCellExtractor.ExtractCells(p, sheet.Columns, reserved);
        // Extraction runs before the row check, so a bad data payload is reported even when the
        // row id is also wrong.
        if (error != null) return McpToolResult.Fail(error);

        // UpdateRowAsync does not report an unknown row id, so verify the row
        // exists in this sheet before claiming success.
        if (sheet.Rows.All(r => r.Id != rowId))
            return McpToolResult.Fail(
                $"Failed to update the row — no row with id '{rowId}' in sheet {sheet.Id}. " +
                "Call query_sheet to list the existing row ids, then retry with a real one.");

        // The return value of UpdateRowAsync is not checked; success is reported once the call
        // completes.
        await s.DataSheets.UpdateRowAsync(wf.Value.Id, sheet.Id, rowId, cells);

        // The row_id echoed here is the caller's string, which has already matched a stored id
        // exactly.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"]      = wf.Value.Id,
            ["sheet_id"]         = sheet.Id,
            ["row_id"]           = rowId,
            ["applied_columns"]  = cells.Count,
            ["skipped_columns"]  = skipped,
            ["message"]          = DataSheetCellExtractor.BuildRowMessage("Row updated", cells.Count, skipped, sheet.Columns),
        });
    }
}
