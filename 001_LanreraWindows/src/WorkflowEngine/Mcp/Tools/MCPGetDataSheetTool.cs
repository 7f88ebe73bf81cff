/*
 * Returns a data sheet's schema and contents for a workflow, checking the same parameters in the
 * same order as the row-write tools. Columns are listed with their id, name and raw type. Each row
 * becomes a dictionary keyed by column name, because cells are stored by column id, and row-level
 * mail status is added under a separate key. At most the first 100 rows are included, and the true
 * total is returned next to them.
 */
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPGetDataSheetTool(IMcpServices s, McpResolve resolve) : McpToolBase
{
    public override string Name => "get_data_sheet";
    public override string Description => "Retrieves the contents of a data sheet.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"]    = new(McpParamType.String, "ID of an EXISTING data sheet (its exact name also works). MUST come "
                                                   + "from list_data_sheets, create_data_sheet, or finalize_workflow's "
                                                   + "created_sheets. Never invent a value, never pass a node index (e.g. "
                                                   + "'3'), an ordinal, or a descriptive token (e.g. 'auto_discover'). "
                                                   + "If you do not have one yet, call list_data_sheets first.", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw    = McpParams.String(p, "sheet_id");

        if (workflowIdRaw == null || sheetIdRaw == null)
            return McpToolResult.Fail("workflow_id and sheet_id are required");

        if (s.DataSheets == null)
            return McpToolResult.Fail("The data sheet store is unavailable");

        var wf = await resolve.WorkflowAsync(workflowIdRaw);
        if (wf == null)
            return await McpResolve.WorkflowNotFoundAsync(s, workflowIdRaw);

        var sheet = await s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet == null)
            return await McpResolve.SheetNotFoundAsync(s, wf.Value.Id, sheetIdRaw);

        // Rows are keyed by column name, so this list is what lets a caller map names back to
        // column ids and types.
        var columns = sheet.Columns.Select(c => new Dictionary<string, object?>
        {
            ["id"]   = c.Id,
            ["name"] = c.Name,
            ["type"] = c.Type.RawValue(),
        }).ToList();

        // Limited to 100 rows to prevent agent context overflow
        var rows = sheet.Rows.Take(100).Select(row =>
        {
            // Each row dictionary starts with the row id and then gets one entry per sheet column.
            var dict = new Dictionary<string, object?> { ["id"] = row.Id };
            // A cell that is missing or null comes out as an empty string, so every row has the
            // same set of keys.
            foreach (var col in sheet.Columns)
                dict[col.Name] = row.Cells.GetValueOrDefault(col.Id) ?? "";

            // Mail status is surfaced separately from the user columns: it is
            // engine-owned and lives on the row, not in Cells.
            if (row.MailStatus is { } status)
                dict["_mail_status"] = status.DisplayName();

            // The 100-row limit is applied with Take before this projection, so rows beyond the
            // first 100 are never converted.
            return dict;
        }).ToList();

        // total_rows counts every row, which lets a caller see the truncation. A 250-row sheet
        // returns 100 rows and total_rows = 250.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.Id,
            // The id actually resolved, which may differ from what the caller
            // passed - echo it so callers can reconcile.
            ["sheet_id"]    = sheet.Id,
            ["name"]        = sheet.Name,
            ["columns"]     = columns,
            ["rows"]        = rows,
            ["total_rows"]  = sheet.Rows.Count,
        });
    }
}
