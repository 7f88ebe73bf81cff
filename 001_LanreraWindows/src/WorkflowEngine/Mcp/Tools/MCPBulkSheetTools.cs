/*
 * Data sheet tools: one adds many rows in one call, the other changes a column's type. Both
 * resolve the workflow and then the sheet by ID or exact name, returning the resolver's not-found
 * results when either is missing. The bulk tool feeds each row through the cell extractor and
 * collects per-row errors instead of stopping. It fails outright only when no row was added or the
 * store rejects an add. The type tool changes only the column's type through a sheet mutation
 * callback.
 */
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>bulk_add_sheet_rows — 여러 행을 한 번에 넣는다. 행마다 add_sheet_row 와 같은 추출기를 거친다.</summary>
public sealed class MCPBulkAddSheetRowsTool(IMcpServices s, McpResolve resolve) : McpToolBase
{
    /// <summary>
    /// The limit is checked before the store or workflow is touched, so a 501-row request fails
    /// immediately.
    /// </summary>
    private const int MaxRows = 500;

    public override string Name => "bulk_add_sheet_rows";
    public override string Description => "Adds many rows to a data sheet at once. rows is an array of column-name:value objects (max 500).";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"] = new(McpParamType.String, "ID (or exact name) of an EXISTING data sheet, from list_data_sheets or create_data_sheet", true),
        ["rows"] = new(McpParamType.Object, "Array of column-name:value objects, e.g. [{\"Name\": \"A\"}, {\"Name\": \"B\"}]", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        // Row validation comes after these two checks, so missing IDs are reported first.
        if (workflowIdRaw is null || sheetIdRaw is null) return McpToolResult.Fail("workflow_id and sheet_id are required");
        var rows = McpParams.DictArray(p, "rows");
        if (rows is null || rows.Count == 0) return McpToolResult.Fail("rows must be a non-empty array of objects");
        if (rows.Count > MaxRows) return McpToolResult.Fail($"Too many rows ({rows.Count}); at most {MaxRows} per call");
        if (s.DataSheets is null) return McpToolResult.Fail("The data sheet store is unavailable");

        var wf = await resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(s, workflowIdRaw);
        var sheet = await s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet is null) return await McpResolve.SheetNotFoundAsync(s, wf.Value.Id, sheetIdRaw);

        // Passed to the extractor as reserved keys, together with `data`, the key each row is
        // wrapped under below.
        var reserved = new HashSet<string> { "workflow_id", "workflowId", "sheet_id", "sheetId", "row_id", "rowId", "data" };
        var added = 0;
        var skippedColumns = new List<string>();
        var errors = new List<Dictionary<string, object?>>();
        for (var i = 0; i < rows.Count; i++)
        {
            // Each row is wrapped as the `data` parameter, so the extractor sees the same
            // parameter shape for every row.
            var (cells, error, skipped) = DataSheetCellExtractor.ExtractCells(
                new Dictionary<string, object> { ["data"] = rows[i] }, sheet.Columns, reserved);
            // A row that fails extraction is recorded with its zero-based index, and the loop
            // moves on to the next row.
            if (error != null) { errors.Add(new() { ["index"] = i, ["error"] = error }); continue; }
            var row = await s.DataSheets.AddRowAsync(wf.Value.Id, sheet.Id, cells);
            // A null from the store ends the call with a failure, even partway through the rows.
            if (row == null) return McpToolResult.Fail("Failed to add rows — sheet not found: " + sheet.Id);
            added++;
            // Merges skipped column names across rows, keeping first-seen order and no duplicates.
            foreach (var name in skipped) if (!skippedColumns.Contains(name)) skippedColumns.Add(name);
        }
        // Failure is returned only when nothing was added. If any row went in, the result is Ok,
        // with `failed` and `errors` describing the rest.
        if (added == 0 && errors.Count > 0) return McpToolResult.FailWithData($"No rows were added: {errors[0]["error"]}", new Dictionary<string, object?> { ["errors"] = errors });
        // `rows_total` uses the row count loaded before the loop plus the rows added here. For
        // example, 10 existing rows and 3 added reports 13.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"] = sheet.Id,
            ["added"] = added,
            ["failed"] = errors.Count,
            ["errors"] = errors,
            ["skipped_columns"] = skippedColumns,
            ["rows_total"] = sheet.Rows.Count + added,
        });
    }
}

/// <summary>change_sheet_column_type — 열의 형식을 바꾼다(text·email·status·number·date·url). 셀 값은 그대로 둔다.</summary>
public sealed class MCPChangeSheetColumnTypeTool(IMcpServices s, McpResolve resolve) : McpToolBase
{
    /// <summary>
    /// The allowed type names; input is compared after trimming and lowercasing.
    /// </summary>
    private static readonly string[] Types = ["text", "email", "status", "number", "date", "url"];

    public override string Name => "change_sheet_column_type";
    public override string Description => "Changes a data sheet column's type (text, email, status, number, date, url). Cell values are kept as they are.";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"] = new(McpParamType.String, "Sheet ID or exact name", true),
        ["column"] = new(McpParamType.String, "Column ID or exact name", true),
        ["type"] = new(McpParamType.String, "New type: text, email, status, number, date, url", true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        var columnRaw = McpParams.String(p, "column");
        // Trimming and lowercasing let " Number " match "number".
        var typeRaw = McpParams.String(p, "type")?.Trim().ToLowerInvariant();
        if (workflowIdRaw is null || sheetIdRaw is null || columnRaw is null || typeRaw is null) return McpToolResult.Fail("Required parameters are missing");
        if (!Types.Contains(typeRaw)) return McpToolResult.Fail($"Unknown type: {typeRaw}. Available: {string.Join(", ", Types)}");
        if (s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");
        var wf = await resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(s, workflowIdRaw);
        var sheet = await s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet is null) return await McpResolve.SheetNotFoundAsync(s, wf.Value.Id, sheetIdRaw);
        // The column may be given by ID or by exact name.
        var col = MCPSheetColumnLookup.Find(columnRaw, sheet);
        if (col is null) return McpToolResult.Fail($"Column not found: '{columnRaw}'. Available: {string.Join(", ", sheet.Columns.Select(c => c.Name))}");

        var newType = typeRaw.ParseColumnType();
        // Captured before the mutation so the result can report both the old and the new type.
        var oldType = col.Type;
        // The callback looks the column up again by ID in the sheet it is handed, and changes only
        // the type there. If no column with that ID is present, nothing is changed.
        await s.DataSheets.MutateSheetAsync(wf.Value.Id, sheet.Id, fresh =>
        {
            if (fresh.Columns.FirstOrDefault(c => c.Id == col.Id) is { } target) target.Type = newType;
        });
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"] = sheet.Id,
            ["column_id"] = col.Id,
            ["column_name"] = col.Name,
            ["old_type"] = oldType.RawValue(),
            ["new_type"] = newType.RawValue(),
        });
    }
}
