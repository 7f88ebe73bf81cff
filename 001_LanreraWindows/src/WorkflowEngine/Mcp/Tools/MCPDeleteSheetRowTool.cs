/*
 * Deletes chosen rows from one workflow's data sheet. ExecuteAsync resolves the workflow and the
 * sheet through McpResolve, loads the sheet and gathers the requested row IDs from several
 * parameter shapes. It then keeps only the IDs that exist on the loaded sheet, so only those reach
 * DeleteRowsAsync. The result reports requested, deleted and not-found counts, and deleted plus
 * not_found always equals requested.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPDeleteSheetRowTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPDeleteSheetRowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "delete_sheet_row";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Deletes rows from a data sheet.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new(McpParamType.String, "Workflow ID", true),
            ["sheet_id"] = new(McpParamType.String, "Data sheet ID", true),
            ["row_ids"] = new(McpParamType.StringArray, "List of row IDs to delete", true),
            ["row_id"] = new(McpParamType.String, "Single row ID (alias for row_ids)", false)
        };

    /// <summary>
    /// Merges row IDs from three sources: the row_ids array, the single row_id alias, and a
    /// comma-separated row_ids string when no array was read. Each piece is trimmed and blanks are
    /// dropped, and the set removes duplicates. For example, row_ids given as the string "a, b,,a"
    /// with row_id "c" yields {a, b, c}.
    /// </summary>
    private static HashSet<string> ExtractRequestedRowIds(IReadOnlyDictionary<string, object?> p)
    {
        var ids = new HashSet<string>();
        var arr = McpParams.StringArray(p, "row_ids");
        if (arr is not null)
            foreach (var s in arr)
            {
                var v = s.Trim();
                if (v.Length > 0) ids.Add(v);
            }

        var single = McpParams.String(p, "row_id");
        if (!string.IsNullOrEmpty(single))
        {
            var v = single!.Trim();
            if (v.Length > 0) ids.Add(v);
        }

        // CSV 문자열 지원(배열이 없을 때).
        if (arr is null)
        {
            var csv = McpParams.String(p, "row_ids");
            if (csv is not null)
                foreach (var piece in csv.Split(','))
                {
                    var v = piece.Trim();
                    if (v.Length > 0) ids.Add(v);
                }
        }
        return ids;
    }

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        // Missing parameters are rejected before the store or any lookup is touched.
        if (workflowIdRaw is null || sheetIdRaw is null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");

        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        var sh = await _resolve.SheetAsync(wf.Value.Id, sheetIdRaw);
        if (sh is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        var sheet = await _s.DataSheets.LoadSheetAsync(wf.Value.Id, sh.Value.Id);
        if (sheet is null) return McpToolResult.Fail("Could not load data sheet: " + sheetIdRaw);

        // IDs are extracted only after the sheet loads, so a missing workflow or sheet is reported
        // ahead of an empty ID list.
        var requestedIds = ExtractRequestedRowIds(p);
        if (requestedIds.Count == 0) return McpToolResult.Fail("row_ids or row_id is required");

        // Keeps only requested IDs present on the loaded sheet; for example, requesting {a, x}
        // against rows {a, b} deletes only a.
        var existingIds = new HashSet<string>();
        foreach (var r in sheet.Rows) existingIds.Add(r.Id);
        var deletableIds = new HashSet<string>(requestedIds);
        deletableIds.IntersectWith(existingIds);

        // When no requested ID matches, nothing is deleted and the call fails instead of reporting
        // zero deletions.
        if (deletableIds.Count == 0) return McpToolResult.Fail("No rows found to delete");
        await _s.DataSheets.DeleteRowsAsync(wf.Value.Id, sh.Value.Id, deletableIds);

        // Counted against the row snapshot loaded before the delete, so with requested {a, x} and
        // rows {a, b}, not_found is 1.
        var notFound = 0;
        foreach (var id in requestedIds)
            if (!existingIds.Contains(id)) notFound++;

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"] = sh.Value.Id,
            ["requested"] = requestedIds.Count,
            ["deleted"] = deletableIds.Count,
            ["not_found"] = notFound,
            ["message"] = $"{deletableIds.Count} rows deleted"
        });
    }
}
