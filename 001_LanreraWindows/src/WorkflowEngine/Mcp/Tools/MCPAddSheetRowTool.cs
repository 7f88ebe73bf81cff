/*
 * Adds one row to a data sheet that belongs to a workflow. Checks run in a fixed order, and each
 * one returns a Fail result on its own: workflow_id, sheet_id, presence of the sheet store,
 * workflow resolution, then sheet lookup by id or name. The two not-found cases are handed to
 * McpResolve helpers, which build their own result. The full parameter map then goes through
 * DataSheetCellExtractor against the sheet's columns. The row is added only if extraction reports
 * no error, and the result lists how many columns were applied and which were skipped.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPAddSheetRowTool(IMcpServices s, McpResolve resolve) : McpToolBase
{
    public override string Name => "add_sheet_row";
    public override string Description => "Adds a row to a data sheet. You must pass a column-name:value object in the data parameter. Example: {\"data\": {\"Name\": \"John Doe\", \"Email\": \"hong@example.com\"}}";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"]    = new(McpParamType.String, "ID of an EXISTING data sheet (its exact name also works). MUST come "
                                                   + "from list_data_sheets, create_data_sheet, or finalize_workflow's "
                                                   + "created_sheets. Never invent a value, never pass a node index (e.g. "
                                                   + "'3'), an ordinal, or a descriptive token (e.g. 'auto_discover'). "
                                                   + "If you do not have one yet, call list_data_sheets first.", true),
        ["data"]        = new(McpParamType.Object, "A JSON object of column-name:value pairs. Always nest it inside this key. Example: {\"Name\": \"John Doe\", \"Email\": \"hong@example.com\"}", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        if (workflowIdRaw == null)
            return McpToolResult.Fail("workflow_id is required");

        var sheetIdRaw = McpParams.String(p, "sheet_id");
        if (sheetIdRaw == null)
            return McpToolResult.Fail("sheet_id is required");

        if (s.DataSheets == null)
            return McpToolResult.Fail("The data sheet store is unavailable");

        // From here on, wf.Value.Id (the resolved workflow id) is used everywhere instead of the
        // raw input string.
        var wf = await resolve.WorkflowAsync(workflowIdRaw);
        if (wf == null)
            return await McpResolve.WorkflowNotFoundAsync(s, workflowIdRaw);

        // The lookup accepts either the sheet id or its exact name. sheet.Id, not sheetIdRaw, is
        // passed to every later call.
        var sheet = await s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet == null)
            return await McpResolve.SheetNotFoundAsync(s, wf.Value.Id, sheetIdRaw);

        // These keys go to ExtractCells together with the whole parameter map p. They cover both
        // the snake_case and camelCase spellings of this tool's own id parameters, plus the "data"
        // wrapper key.
        var reserved = new HashSet<string>
        {
            "workflow_id", "workflowId", "sheet_id", "sheetId",
            "row_id", "rowId", "data"
        };

        // INVARIANT: the model writes row fields in many shapes. All of them
        // funnel through one extractor so no format can drift away from the rest.
        var (cells, error, skipped) = DataSheetCellExtractor.ExtractCells(p, sheet.Columns, reserved);
        // An extraction error stops the tool before anything is written to the store.
        if (error != null) return McpToolResult.Fail(error);

        // A null from AddRowAsync is reported as a missing sheet, even though the sheet was loaded
        // just above.
        var row = await s.DataSheets.AddRowAsync(wf.Value.Id, sheet.Id, cells);
        if (row == null)
            return McpToolResult.Fail("Failed to add the row — sheet not found: " + sheet.Id);

        // The sheet was loaded before the add, so its row list does not include the new row yet.
        // That is why the message adds 1: a sheet loaded with 4 rows reports "5 rows total".
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"]      = wf.Value.Id,
            ["sheet_id"]         = sheet.Id,
            ["row_id"]           = row.Id,
            ["applied_columns"]  = cells.Count,
            ["skipped_columns"]  = skipped,
            ["message"]          = DataSheetCellExtractor.BuildRowMessage(
                $"Row added ({sheet.Rows.Count + 1} rows total)", cells.Count, skipped, sheet.Columns),
        });
    }
}
