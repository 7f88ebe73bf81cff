/*
 * Provides two destructive MCP tools that merge sheet data, one merging two columns of one sheet
 * and the other merging a whole sheet into another. Each tool resolves its workflow and sheet
 * arguments by ID or name, requires the data sheet store, and hands the actual merge to
 * SheetLifecycleTool before turning its result into a report map and message. The column tool
 * looks up both columns by normalized name in the loaded sheet and picks a conflict policy. The
 * sheet tool may span two workflows, reads both sheets' columns before the merge, and passes
 * workflow loading, workflow saving and sheet deletion to MergeAsync as callbacks. After a
 * successful merge both tools call NotifyWorkflowListChanged, and on an exception they return the
 * exception message while logging only its kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// 같은 시트의 두 컬럼을 하나로 병합한다 — 소스 컬럼의 값을 모두 타겟 컬럼으로 옮긴 뒤
/// 소스 컬럼을 지운다. 두 컬럼 모두 값이 있는 행은 on_conflict 정책을 따른다.
/// </summary>
public sealed class MCPMergeSheetColumnsTool : McpToolBase
{
    private readonly IMcpServices _s;
    /// <summary>
    /// Resolves workflow and sheet arguments given by ID or name, and raises the workflow-list
    /// change notification after a merge.
    /// </summary>
    private readonly McpResolve _resolve;

    public MCPMergeSheetColumnsTool(IMcpServices s, McpResolve resolve)
    {
        _s = s;
        _resolve = resolve;
    }

    public override string Name => "merge_sheet_columns";

    /// <summary>
    /// Marked Destructive because the source column is removed from the sheet.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;

    public override string Description =>
        "Merges two columns of the SAME sheet into one: every value from the source column is moved into the target column, then the source column is removed. " +
        "Use this after merging sheets when the same data landed in two differently-named columns (e.g. 'url' and 'link') — sheet merge matches columns BY NAME, so differently-named columns stay separate. " +
        "Do NOT try to fix that with rename_sheet_column: renaming does not combine anything and leaves two columns with the same name and split data. " +
        "on_conflict controls rows where BOTH columns already hold a value: keep_target (default), prefer_source, or combine (joins them as \"target / source\"). " +
        "The response reports how many cells moved and how many hit a conflict, so nothing is lost silently.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID or name", true),
        ["sheet_id"] = new(McpParamType.String, "ID or name of the data sheet", true),
        ["source_column"] = new(McpParamType.String, "Name of the column to merge FROM (it will be removed)", true),
        ["target_column"] = new(McpParamType.String, "Name of the column to merge INTO (it survives)", true),
        ["on_conflict"] = new(McpParamType.String, "keep_target (default) | prefer_source | combine", false)
    };

    /// <summary>알 수 없는 값은 안전한 기본(keep_target) —
    /// 예상 못 한 값으로 데이터를 덮어쓰지 않는다.</summary>
    internal static SheetLifecycleTool.ColumnConflict ParseConflict(string? raw) => raw switch
    {
        "prefer_source" => SheetLifecycleTool.ColumnConflict.PreferSource,
        "combine" => SheetLifecycleTool.ColumnConflict.Combine,
        _ => SheetLifecycleTool.ColumnConflict.KeepTarget,
    };

    /// <summary>
    /// Inverse of ParseConflict, so the response reports the policy that was actually applied. For
    /// example, on_conflict "Combine" fails the case-sensitive match in ParseConflict, runs as
    /// KeepTarget, and is echoed back as "keep_target".
    /// </summary>
    internal static string ConflictRaw(SheetLifecycleTool.ColumnConflict policy) => policy switch
    {
        SheetLifecycleTool.ColumnConflict.PreferSource => "prefer_source",
        SheetLifecycleTool.ColumnConflict.Combine => "combine",
        _ => "keep_target",
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        var sourceName = McpParams.String(p, "source_column");
        var targetName = McpParams.String(p, "target_column");
        // All four names are required, and a missing one fails before any workflow or sheet
        // lookup.
        if (workflowIdRaw == null || sheetIdRaw == null || sourceName == null || targetName == null)
            return McpToolResult.Fail("Required parameters are missing");

        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        var sheetResolved = await _resolve.SheetAsync(wf.Value.Id, sheetIdRaw);
        if (sheetResolved is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // The store is null when either DataSheets or its SyncStore is absent.
        var store = _s.DataSheets?.SyncStore;
        if (store == null) return McpToolResult.Fail("Data sheet store is not available");

        var sheet = store.LoadSheet(wf.Value.Id, sheetResolved.Value.Id);
        // A sheet that resolves by name but then fails to load from the store is reported as not
        // found.
        if (sheet == null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // The index and both lookups use the same NormalizedNameKey, so the column names match
        // under that normalization rather than by exact text.
        var byName = SheetColumnResolverTool.NormalizedNameToIdIndex(sheet.Columns);
        // Listed with the original column names so that a failed lookup shows the caller what the
        // sheet really has.
        var columnNames = string.Join(", ", sheet.Columns.Select(c => c.Name));
        if (!byName.TryGetValue(SheetColumnResolverTool.NormalizedNameKey(sourceName), out var sourceId))
            return McpToolResult.Fail($"Column not found: '{sourceName}'. This sheet has: {columnNames}");
        if (!byName.TryGetValue(SheetColumnResolverTool.NormalizedNameKey(targetName), out var targetId))
            return McpToolResult.Fail($"Column not found: '{targetName}'. This sheet has: {columnNames}");

        var conflict = ParseConflict(McpParams.String(p, "on_conflict"));

        try
        {
            // The merge is synchronous and writes through the same store the sheet was loaded
            // from; any exception it throws is handled by the catch below.
            var result = SheetLifecycleTool.MergeColumns(wf.Value.Id, sheetResolved.Value.Id,
                sourceId, targetId, store, conflict);
            // Reached only after MergeColumns returns, so a failed merge raises no change
            // notification.
            _resolve.NotifyWorkflowListChanged();

            // keep_target 로 소스 값이 버려진 행이 있으면 결과 메시지에 적어 조용히 잃지 않게 한다.
            var conflictNote = result.ConflictCells > 0 && conflict == SheetLifecycleTool.ColumnConflict.KeepTarget
                ? $" {result.ConflictCells} row(s) already had a value in '{result.TargetColumnName}' " +
                  "and the source value was DISCARDED (on_conflict=keep_target). " +
                  "Re-run with combine or prefer_source if that was not intended."
                : "";

            return McpToolResult.Ok(new Dictionary<string, object>
            {
                ["sheet_id"] = sheetResolved.Value.Id,
                ["moved_cells"] = result.MovedCells,
                ["conflict_cells"] = result.ConflictCells,
                ["on_conflict"] = ConflictRaw(conflict),
                ["removed_column"] = result.RemovedColumnName,
                ["target_column"] = result.TargetColumnName,
                ["message"] =
                    $"Merged column '{result.RemovedColumnName}' into '{result.TargetColumnName}': {result.MovedCells} cell(s) moved, {result.ConflictCells} conflict(s).{conflictNote}"
            });
        }
        catch (Exception ex)
        {
            // 로그에는 예외 종류만 남기고, 오류 본문은 사용자 메시지에 싣는다.
            Serilog.Log.Warning("[MCP] merge_sheet_columns 실패 — {Kind}",
                ex is SheetLifecycleException sle ? sle.Kind.ToString() : ex.GetType().Name);
            return McpToolResult.Fail("Column merge failed: " + ex.Message);
        }
    }
}

/// <summary>
/// 시트 전체를 병합한다 — 컬럼을 합집합으로, 행을 추가로,
/// 바인딩을 옛 시트->새 시트로 옮긴 뒤 옛 시트를 지운다.
/// </summary>
public sealed class MCPMergeDataSheetsTool : McpToolBase
{
    private readonly IMcpServices _s;
    /// <summary>
    /// Used both to resolve IDs or names and to raise the workflow-list change notification after a
    /// merge.
    /// </summary>
    private readonly McpResolve _resolve;

    public MCPMergeDataSheetsTool(IMcpServices s, McpResolve resolve)
    {
        _s = s;
        _resolve = resolve;
    }

    public override string Name => "merge_data_sheets";

    /// <summary>
    /// Destructive because the source sheet is deleted after its rows and bindings are moved.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;

    public override string Description =>
        "Merges one data sheet into another: columns are unioned (matched by name), all rows are appended, every node binding that pointed at the source sheet is re-pointed to the target (across ALL workflows), and the source sheet is then deleted. " +
        "Reference transfer happens BEFORE deletion, so this never leaves a dangling binding. Irreversible. " +
        "The source and target may live in different workflows; the merged sheet stays in the target's workflow. " +
        "The response reports how many rows moved, which columns were added, and which bindings were re-pointed. " +
        "Use find_sheet_references first if you need to see the bindings.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID or name that owns the source sheet", true),
        ["source_sheet_id"] = new(McpParamType.String, "ID or name of the sheet to merge FROM (it will be deleted)", true),
        ["target_sheet_id"] = new(McpParamType.String, "ID or name of the sheet to merge INTO (it survives)", true),
        ["target_workflow_id"] = new(McpParamType.String, "Workflow of the target sheet — omit if it is the same workflow", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sourceRaw = McpParams.String(p, "source_sheet_id");
        var targetRaw = McpParams.String(p, "target_sheet_id");
        // target_workflow_id is optional, so only these three are checked here.
        if (workflowIdRaw == null || sourceRaw == null || targetRaw == null)
            return McpToolResult.Fail("Required parameters are missing");

        var sourceWf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (sourceWf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        // When target_workflow_id is missing, the target is resolved again from the source
        // workflow's resolved Id, so both sheets are looked up in the same workflow.
        var targetWfIdRaw = McpParams.String(p, "target_workflow_id") ?? sourceWf.Value.Id;
        var targetWf = await _resolve.WorkflowAsync(targetWfIdRaw);
        if (targetWf is null) return await McpResolve.WorkflowNotFoundAsync(_s, targetWfIdRaw);

        // The source sheet is looked up only in the source workflow, and the target sheet only in
        // the target workflow.
        var source = await _resolve.SheetAsync(sourceWf.Value.Id, sourceRaw);
        if (source is null) return await McpResolve.SheetNotFoundAsync(_s, sourceWf.Value.Id, sourceRaw);

        var target = await _resolve.SheetAsync(targetWf.Value.Id, targetRaw);
        if (target is null) return await McpResolve.SheetNotFoundAsync(_s, targetWf.Value.Id, targetRaw);

        var store = _s.DataSheets?.SyncStore;
        if (store == null) return McpToolResult.Fail("Data sheet store is not available");

        var workflows = _s.Workflows;
        // The workflow store backs the fetch and persist callbacks that MergeAsync uses to
        // re-point bindings.
        if (workflows == null) return McpToolResult.Fail("Workflow store is not available");

        // 양쪽 스키마를 병합 **전에** 읽어 둔다 — 병합이 소스 시트를 삭제하므로, 호출자에게 돌려줄
        // "소스에만 있던/타겟에만 있던" 컬럼 목록은 삭제 후엔 소스에서 읽을 수 없다.
        // 읽지 못하면 거부한다.
        var sourceSheet = store.LoadSheet(sourceWf.Value.Id, source.Value.Id);
        var targetSheet = store.LoadSheet(targetWf.Value.Id, target.Value.Id);
        if (sourceSheet is null || targetSheet is null)
            return McpToolResult.Fail("Could not load one of the sheets to compare their columns. " +
                                      "Refusing to merge — retry once the sheets are readable.");

        // The diff is taken from the two snapshots loaded above, so the column lists in the
        // response describe the sheets as they were before the merge.
        var diff = SheetLifecycleTool.ComputeColumnDiff(sourceSheet, targetSheet);

        try
        {
            // 워크플로 로드·저장과 시트 삭제는 콜백으로 넘긴다.
            var result = await SheetLifecycleTool.MergeAsync(
                source.Value.Id, sourceWf.Value.Id, target.Value.Id, targetWf.Value.Id,
                store,
                fetchAllWorkflows: ct => workflows.FetchAllAsync(ct),
                persistWorkflow: (wfDef, ct) => workflows.UpdateAsync(wfDef, ct),
                deleteSheet: (wfId, sheetId) => store.DeleteSheet(wfId, sheetId));

            // Raised only after MergeAsync completes without throwing.
            _resolve.NotifyWorkflowListChanged();

            // Each re-pointed binding is reported as its workflow name, node name and field.
            var rebound = result.ReboundReferences
                .Select(h => new Dictionary<string, object>
                {
                    ["workflow_name"] = h.WorkflowName,
                    ["node_name"] = h.NodeName,
                    ["field"] = h.Field
                })
                .ToList();

            // deleted_sheet_name comes from the name resolved before the merge, because the source
            // sheet no longer exists at this point.
            return McpToolResult.Ok(new Dictionary<string, object>
            {
                ["merged_sheet_id"] = result.MergedSheetId,
                ["merged_sheet_name"] = result.MergedSheetName,
                ["moved_rows"] = result.MovedRowCount,
                ["added_columns"] = result.AddedColumns.ToList(),
                ["columns_only_in_source"] = diff.OnlyInSource.ToList(),
                ["columns_only_in_target"] = diff.OnlyInTarget.ToList(),
                ["rebound_bindings"] = rebound,
                ["deleted_sheet_name"] = source.Value.Name,
                // 0 이 아니면 컬럼 id 대신 컬럼 이름으로 저장돼 있던 셀이 복구되었다.
                ["recovered_cells"] = result.RecoveredCellCount,
                ["carried_cells"] = result.CarriedCellCount,
                ["message"] =
                    $"Merged '{source.Value.Name}' into '{result.MergedSheetName}': " +
                    $"{result.MovedRowCount} row(s) moved, {result.AddedColumns.Count} column(s) added, " +
                    $"{result.ReboundReferences.Count} node binding(s) re-pointed. " +
                    (result.RecoveredCellCount > 0
                        ? $"{result.RecoveredCellCount} cell(s) had been stored under a column NAME instead of a " +
                          "column id and were recovered. "
                        : "") +
                    (result.CarriedCellCount > 0
                        ? $"{result.CarriedCellCount} cell(s) matched no column; their values were carried over " +
                          "under the original key and are NOT displayed — tell the user so the data is not assumed lost. "
                        : "") +
                    $"'{source.Value.Name}' was deleted. Tell the user which columns were combined."
            });
        }
        catch (Exception ex)
        {
            // 오류 본문을 사용자 메시지에 싣는다.
            Serilog.Log.Warning("[MCP] merge_data_sheets 실패 — {Kind}",
                ex is SheetLifecycleException sle ? sle.Kind.ToString() : ex.GetType().Name);
            // Failures from the store, the callbacks or MergeAsync all end here, and the caller
            // sees the raw exception message after "Merge failed: ".
            return McpToolResult.Fail("Merge failed: " + ex.Message);
        }
    }
}
