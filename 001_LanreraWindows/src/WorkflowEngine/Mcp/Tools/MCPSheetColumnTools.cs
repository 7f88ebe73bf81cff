/*
 * Three write tools that change a sheet's columns: adding, removing and renaming them. Each
 * resolves the workflow, then loads the sheet by id or name within it, and fails early if either
 * is not found. Changes are applied through MutateSheetAsync with a callback, and the callback
 * finds its target column by Id instead of touching the object loaded earlier. Reserved names are
 * screened with SheetIntegrityTool.RejectedReservedNames, and an existing column is looked up by
 * id or exact name through MCPSheetColumnLookup.Find. The remove and rename tools reload the sheet
 * afterwards and compare it, failing if the change is not visible.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using static Lanrera.Windows.WorkflowEngine.Mcp.McpParams;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPAddSheetColumnTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPAddSheetColumnTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "add_sheet_column";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Adds a new column to a data sheet.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"] = new(McpParamType.String, "Data sheet ID", true),
        ["column_name"] = new(McpParamType.String, "Name of the new column", true),
        ["column_type"] = new(McpParamType.String, "Column type: text, email, status, number, date, url (default: text)", false),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id"); var sheetIdRaw = McpParams.String(p, "sheet_id"); var columnName = McpParams.String(p, "column_name");
        if (workflowIdRaw is null || sheetIdRaw is null || columnName is null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        // The raw string, not the parsed type, is echoed back as column_type, so the response
        // shows exactly what the caller sent (or "text").
        var typeStr = McpParams.String(p, "column_type") ?? "text";

        // Resolve the sheet BY ID-OR-NAME inside the matched workflow, then mutate it via MutateSheetAsync.
        var sheet = await _s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // Reject column names reserved by the workflow engine.
        if (SheetIntegrityTool.RejectedReservedNames(new[] { columnName }).Count > 0)
        {
            // The name is logged through LogPrivacy.ShapeTagged rather than as raw text.
            Serilog.Log.Warning("[MCP/add_sheet_column] 예약어 열 이름 거절 sheet={Sheet} 이름={Name}", sheet.Id, LogPrivacy.ShapeTagged(columnName));
            return McpToolResult.Fail($"Column '{columnName}' was rejected — the name is reserved by the workflow engine. Choose a different column name.");
        }

        // The column object is built outside the callback, and this same instance is added inside
        // it, so the column_id returned is the id of the object placed in the sheet.
        var column = new DataSheetColumn { Name = columnName, Type = typeStr.ParseColumnType() };
        await _s.DataSheets.MutateSheetAsync(wf.Value.Id, sheet.Id, fresh => fresh.Columns.Add(column));
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"] = sheet.Id,
            ["column_id"] = column.Id,
            ["column_name"] = columnName,
            ["column_type"] = typeStr,
            ["total_columns"] = sheet.Columns.Count,
            ["message"] = $"Column '{columnName}' added",
        });
    }
}

/// <summary>
/// Deletes a column definition together with that column's value in every row.
/// </summary>
public sealed class MCPRemoveSheetColumnTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPRemoveSheetColumnTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "remove_sheet_column";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Removes a column from a data sheet. DESTRUCTIVE — the column's values are deleted from every row and cannot be recovered.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"] = new(McpParamType.String, "Data sheet ID or name", true),
        ["column"] = new(McpParamType.String, "Column id or exact column name to remove", true),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id"); var sheetIdRaw = McpParams.String(p, "sheet_id"); var columnRaw = McpParams.String(p, "column");
        if (workflowIdRaw is null || sheetIdRaw is null || columnRaw is null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        var sheet = await _s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);
        var col = MCPSheetColumnLookup.Find(columnRaw, sheet);
        // The failure lists the sheet's current column names so the caller can retry with an exact
        // match.
        if (col is null) return McpToolResult.Fail($"Column not found: '{columnRaw}'. Available: {string.Join(", ", sheet.Columns.Select(c => c.Name))}");

        // The callback removes by column Id rather than name, so it acts on whatever sheet
        // instance the store passes in.
        await _s.DataSheets.MutateSheetAsync(wf.Value.Id, sheet.Id, fresh =>
        {
            fresh.Columns.RemoveAll(c => c.Id == col.Id);
            // Cells are removed by the column's id key, which clears that column's value from each
            // row.
            foreach (var row in fresh.Rows) row.Cells.Remove(col.Id);
        });
        // write-then-verify: confirm the column is actually gone.
        var after = await _s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheet.Id);
        // This fails only when the reloaded sheet still contains the column id; if the reload
        // returns null, the check is skipped.
        if (after is not null && after.Columns.Any(c => c.Id == col.Id)) return McpToolResult.Fail($"Column '{col.Name}' could not be removed");
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"] = sheet.Id,
            ["removed_column"] = col.Name,
            ["total_columns"] = after?.Columns.Count ?? sheet.Columns.Count,
            ["message"] = $"Column '{col.Name}' removed (its values were deleted from all rows)",
        });
    }
}

/// <summary>
/// Changes a column's display name while keeping its id, so cells keyed by that id keep their
/// values.
/// </summary>
public sealed class MCPRenameSheetColumnTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPRenameSheetColumnTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "rename_sheet_column";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Renames a column in a data sheet. Existing cell values are preserved.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"] = new(McpParamType.String, "Data sheet ID or name", true),
        ["column"] = new(McpParamType.String, "Column id or current exact column name", true),
        ["new_name"] = new(McpParamType.String, "New column name", true),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id"); var sheetIdRaw = McpParams.String(p, "sheet_id"); var columnRaw = McpParams.String(p, "column"); var newName = McpParams.String(p, "new_name");
        if (workflowIdRaw is null || sheetIdRaw is null || columnRaw is null || newName is null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        var sheet = await _s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheetIdRaw);
        if (sheet is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);
        var col = MCPSheetColumnLookup.Find(columnRaw, sheet);
        if (col is null) return McpToolResult.Fail($"Column not found: '{columnRaw}'. Available: {string.Join(", ", sheet.Columns.Select(c => c.Name))}");

        // Reject a new name reserved by the workflow engine, or one that an OTHER column in this sheet
        // already uses (exact match after Trim, ignoring case) — a sheet cannot hold two identically-named columns.
        var reserved = SheetIntegrityTool.RejectedReservedNames(new[] { newName }).Count > 0;
        // The column being renamed is excluded by id, so a case-only rename of itself is allowed.
        // For example, "Email" can be renamed to "EMAIL" unless another column, such as one named
        // "email ", trims and case-folds to the same value.
        var duplicate = sheet.Columns.Any(c => c.Id != col.Id && string.Equals(c.Name.Trim(), newName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (reserved | duplicate)
        {
            var existing = string.Join(", ", sheet.Columns.Select(c => c.Name));
            // The message lists the existing names and points to merge_sheet_columns, because
            // renaming onto an existing name is refused rather than combining the columns.
            return McpToolResult.Fail($"Column could not be renamed to '{newName}'. Either the name is reserved by the workflow engine (engine context keys such as summary/subject, or the sheet_/first_ prefixes), or a column with that name ALREADY EXISTS in this sheet — a sheet cannot hold two columns with the same name. This sheet has: {existing}. If your goal is to combine two columns that hold the same data under different names, renaming does NOT combine them — call merge_sheet_columns instead.");
        }

        // The old name is captured before the mutation so that both the failure and success
        // messages report the name the column had before the rename.
        var oldName = col.Name;
        await _s.DataSheets.MutateSheetAsync(wf.Value.Id, sheet.Id, fresh =>
        {
            var c = fresh.Columns.FirstOrDefault(x => x.Id == col.Id);
            // The stored name is newName exactly as given, untrimmed, even though the duplicate
            // check compared trimmed values.
            if (c is not null) c.Name = newName;
        });
        // write-then-verify: confirm the rename actually took effect.
        var after = await _s.DataSheets.LoadSheetByIdOrNameAsync(wf.Value.Id, sheet.Id);
        // The check is an exact, case-sensitive comparison against newName on the reloaded column;
        // a null reload skips it, and a missing column id counts as a mismatch.
        if (after is not null && after.Columns.FirstOrDefault(c => c.Id == col.Id)?.Name != newName) return McpToolResult.Fail($"Column '{oldName}' was reported renamed to '{newName}' but the stored sheet still " + "shows a different name — the write did not persist. Retry.");
        return McpToolResult.Ok(new Dictionary<string, object>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"] = sheet.Id,
            ["column_id"] = col.Id,
            ["old_name"] = oldName,
            ["new_name"] = newName,
            ["message"] = $"Column '{oldName}' renamed to '{newName}'",
        });
    }
}
