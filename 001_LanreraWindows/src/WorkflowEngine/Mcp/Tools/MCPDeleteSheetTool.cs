/*
 * Deletes one data sheet from a workflow, as a destructive tool. It resolves the workflow, then
 * the sheet inside that workflow, by id or name. Before deleting, it scans every workflow for node
 * config fields that still bind the sheet, and refuses with a re-binding guide if any are found.
 * It refuses whenever the scan cannot be trusted. Only after that check does it call the store's
 * delete, turning any thrown exception into a failure result so the caller never sees a false
 * success.
 */
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using static Lanrera.Windows.WorkflowEngine.Mcp.McpParams;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPDeleteSheetTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;
    public MCPDeleteSheetTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "delete_data_sheet";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    /// <summary>
    /// This text is what the calling agent reads before choosing the tool, so it spells out the
    /// same refusal rule and recovery steps that ExecuteAsync enforces.
    /// </summary>
    public override string Description =>
        "Deletes a data sheet and all of its rows. This is irreversible. Refused (fail) if any node in ANY " +
        "workflow still references this sheet through one of its sheet binding fields — dataSheetId, " +
        "documentSourceSheetId, or webCrawlURLSheetId. The response lists each offending node together with " +
        "the exact field name. To proceed, re-bind every listed (node, field) pair to a different sheet with " +
        "add_workflow_node_config (set that same field to another existing sheet id), or remove those nodes, " +
        "then call this again.";
    /// <summary>
    /// The dictionary is rebuilt on every read of the property; both parameters are required and
    /// accept either an id or a name.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID or name", true),
        ["sheet_id"] = new(McpParamType.String, "ID or name of the data sheet to delete", true),
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id"); var sheetIdRaw = McpParams.String(p, "sheet_id");
        // A missing parameter fails before any store is touched, so nothing is resolved or loaded.
        if (workflowIdRaw is null || sheetIdRaw is null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.DataSheets is null) return McpToolResult.Fail("Data sheet store is not available");
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        // The sheet lookup is scoped to the resolved workflow's id, so a sheet name only matches
        // inside that workflow.
        var sh = await _resolve.SheetAsync(wf.Value.Id, sheetIdRaw);
        if (sh is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // BLOCK deleting a sheet while any node in ANY workflow still binds it through dataSheetId /
        // documentSourceSheetId / webCrawlURLSheetId. Otherwise a Document node's section (or a WebCrawl
        // node's URL list) silently disappears at runtime — the node reports success but produces an
        // empty section, which an agent can neither detect nor trivially recover from.
        // FAIL CLOSED: if the all-workflow scan is unavailable, refuse rather than risk orphaning.
        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is not available");
        // Every workflow is fetched, not just the resolved one, because a node in another workflow
        // can bind this sheet too.
        var scan = await _s.Workflows.FetchAllAsync();
        // The resolved workflow must appear in the scan; if it is absent, the scan is treated as
        // failed rather than as proof of no references. For example, an empty result from
        // FetchAllAsync makes Any false, so the delete is refused.
        if (!scan.Any(w => w.Id == wf.Value.Id))
            return McpToolResult.Fail("Could not load workflows to check which nodes reference this data sheet. " +
                "Refusing to delete it — deleting without that check could silently orphan node bindings. " +
                "Retry once the workflows are loadable.");
        // Each hit carries the workflow id and name, the node index and name, and the config field
        // that points at this sheet id.
        var referencing = SheetIntegrityTool.ReferencingNodesInAll(scan, sh.Value.Id);
        if (referencing.Count > 0)
        {
            // Hits in the current workflow omit the workflow name, e.g. "node_index=3 (Intro) via
            // config.dataSheetId"; hits elsewhere are prefixed with "workflow 'X'".
            var refs = string.Join(", ", referencing.Select(h => h.WorkflowId == wf.Value.Id
                ? $"node_index={h.NodeIndex} ({h.NodeName}) via config.{h.Field}"
                : $"workflow '{h.WorkflowName}' node_index={h.NodeIndex} ({h.NodeName}) via config.{h.Field}"));
            // Field names are de-duplicated and sorted ordinally so each is named once in a stable
            // order. For example, two dataSheetId hits and one webCrawlURLSheetId hit give
            // "dataSheetId, webCrawlURLSheetId".
            var fields = string.Join(", ", referencing.Select(h => h.Field).Distinct().OrderBy(f => f, StringComparer.Ordinal));
            // This flag only adds the note telling the agent that some bindings must be cleared
            // from a different workflow.
            var crossWorkflow = referencing.Any(h => h.WorkflowId != wf.Value.Id);
            return McpToolResult.Fail(
                $"Cannot delete this data sheet — {referencing.Count} node binding(s) still reference it: {refs}. " +
                "Deleting it would orphan those bindings: a document node with a missing source sheet still " +
                "reports success but produces a document with that section silently missing, and a web crawl " +
                "node loses the URLs it was reading from the sheet (crawling only whatever URLs remain in its " +
                "config). To proceed you must clear every binding listed above: for each one, call " +
                "add_workflow_node_config on that node and set the SAME field it is listed under (" + fields + ") " +
                "to a different existing sheet id (use list_data_sheets to pick a target, or create_data_sheet " +
                "first to make one), or remove those nodes with remove_workflow_node. Then delete this sheet " +
                "again. " +
                (crossWorkflow
                    ? "NOTE: some bindings live in a DIFFERENT workflow (shown above with its name) — you must " +
                      "open that workflow to clear them. "
                    : "") +
                "Note: setting dataSheetCreateNewSheet=true does NOT clear the binding — dataSheetId stays as-is.");
        }
        try
        {
            // This is reached only when no binding references the sheet.
            await _s.DataSheets.DeleteSheetAsync(wf.Value.Id, sh.Value.Id);
        }
        catch (Exception ex)
        {
            // Surface the real I/O cause instead of claiming success or a bare "could not delete".
            Serilog.Log.Error(ex, "[DeleteSheet] 시트 삭제 실패 -> {SheetId}", sh.Value.Id);
            return McpToolResult.Fail("Data sheet was NOT deleted: " + ex.Message + ". Nothing was removed.");
        }
        // On success only the workflow id and a flag are returned; the deleted sheet's id is not
        // echoed.
        return McpToolResult.Ok(new Dictionary<string, object> { ["workflow_id"] = wf.Value.Id, ["deleted"] = true, ["message"] = "Data sheet deleted" });
    }
}
