/*
 * Two read-only agent tools for data sheets share the same opening steps. Each resolves the
 * workflow, then resolves the sheet inside that workflow through _resolve, and returns the
 * resolver's not-found result on either miss. find_sheet_references then loads every workflow and
 * asks SheetIntegrityTool which nodes bind the resolved sheet id, marking those in the same
 * workflow. analyze_sheet_columns loads the sheet itself and reshapes each pair from
 * SheetColumnAffinityTool.Analyze into an evidence dictionary with a safe-pair tally. Neither tool
 * writes anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Lets the agent ask "which nodes still point at this sheet?" before it removes a sheet.
///
/// Every node type carries its own sheet binding (dataSheetId, documentSourceSheetId,
/// webCrawlURLSheetId), so "no column references this sheet" does not imply it is unused: a
/// ScrapeText or WebCrawl node can still bind it.
///
/// Read-only: no side effects.
/// </summary>
public sealed class MCPFindSheetReferencesTool : McpToolBase
{
    /// <summary>
    /// Service bundle; Workflows may be null and is checked only after the workflow and sheet are
    /// resolved.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Turns the raw workflow and sheet text into resolved ids before the reference scan.
    /// </summary>
    private readonly McpResolve _resolve;

    public MCPFindSheetReferencesTool(IMcpServices s, McpResolve resolve)
    {
        _s = s;
        _resolve = resolve;
    }

    public override string Name => "find_sheet_references";

    public override string Description =>
        "Lists every workflow node that currently binds to a data sheet, across ALL workflows (a " +
        "node in one workflow can bind a sheet owned by another). Each entry reports the workflow, " +
        "the node, and the exact config field holding the sheet id — dataSheetId, " +
        "documentSourceSheetId, or webCrawlURLSheetId. " +
        "Call this BEFORE deleting a sheet, before re-pointing bindings, or after merging sheets, " +
        "then fix each entry with add_workflow_node_config by setting that SAME field on that node.";

    /// <summary>
    /// Both parameters are required; the sheet is looked up inside the given workflow.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new McpParamDef(McpParamType.String, "Workflow ID or name that owns the sheet", Required: true),
            ["sheet_id"] = new McpParamDef(McpParamType.String, "ID or name of the data sheet to look up", Required: true)
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        // Only absence fails here; empty strings pass on to the resolver, which decides whether
        // they match anything.
        if (workflowIdRaw is null || sheetIdRaw is null) return McpToolResult.Fail("Required parameters are missing");

        // Order matters: the sheet lookup below needs the resolved workflow Id.
        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        var sh = await _resolve.SheetAsync(wf.Value.Id, sheetIdRaw);
        if (sh is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        if (_s.Workflows is null) return McpToolResult.Fail("Workflow store is not available");

        // All workflows are loaded, not just the owner, because a node in any workflow can bind
        // the sheet.
        var all = await _s.Workflows.FetchAllAsync();

        // Never report "no references" when the workflow being edited is missing from the load.
        // An empty reference list gives the agent the green light to delete a sheet that
        // nodes in the unreadable workflow still bind to — the exact outcome this tool exists to
        // prevent. Fail instead of asserting what we could not check.
        if (!all.Any(w => w.Id == wf.Value.Id))
            return McpToolResult.Fail(
                "Could not load workflows to check which nodes reference this data sheet. " +
                "Refusing to answer — reporting zero references here would wrongly suggest " +
                "the sheet is safe to delete. Retry once the workflows are loadable.");

        // The search uses the resolved sheet Id, so a sheet given by name is still matched by its
        // id in node configs.
        var hits = SheetIntegrityTool.ReferencingNodesInAll(all, sh.Value.Id);

        // same_workflow compares against the resolved owner Id, letting the agent spot
        // cross-workflow bindings.
        var references = hits.Select(hit => new Dictionary<string, object?>
        {
            ["workflow_id"] = hit.WorkflowId,
            ["workflow_name"] = hit.WorkflowName,
            ["node_index"] = hit.NodeIndex,
            ["node_id"] = hit.NodeId,
            ["node_name"] = hit.NodeName,
            ["field"] = hit.Field,
            ["same_workflow"] = hit.WorkflowId == wf.Value.Id
        }).ToList();

        // reference_count and the references list both come from hits, so they always agree.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["sheet_id"] = sh.Value.Id,
            ["sheet_name"] = sh.Value.Name,
            ["reference_count"] = hits.Count,
            ["references"] = references,
            ["message"] = hits.Count == 0
                ? "No node references this sheet — it can be deleted safely."
                : $"{hits.Count} node binding(s) reference this sheet."
        });
    }
}

/// <summary>
/// Detects columns that hold the same information under different names — typically one field
/// that a sheet merge split into two columns, because the merge matches columns by name only.
///
/// Pure analysis: it returns EVIDENCE (name similarity, value-shape match, co-occurrence,
/// conflicts) and explains what it means rather than issuing a verdict. Deciding is the
/// agent's job.
/// </summary>
public sealed class MCPAnalyzeSheetColumnsTool : McpToolBase
{
    /// <summary>
    /// Service bundle; a null DataSheets is reported below as sheet-not-found rather than as a
    /// missing service.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Resolves workflow and sheet text to ids before the sheet is loaded.
    /// </summary>
    private readonly McpResolve _resolve;

    public MCPAnalyzeSheetColumnsTool(IMcpServices s, McpResolve resolve)
    {
        _s = s;
        _resolve = resolve;
    }

    public override string Name => "analyze_sheet_columns";

    public override string Description =>
        "Finds column pairs in a sheet that may hold the SAME information under different names " +
        "(e.g. 'url' and 'link' after merging two sheets — sheet merge matches columns by name, so " +
        "differently-named columns stay separate). Returns evidence, NOT a decision: name similarity " +
        "(0-1), the dominant value shape of each column (url/email/date/number/boolean/text), how many " +
        "rows have a value in only one column vs both, the conflict rate, and sample values.\n" +
        "Read the evidence and decide yourself, then confirm with the user before calling " +
        "merge_sheet_columns.\n" +
        "The strongest signal is mutually_exclusive=true (no row has a value in both columns) combined " +
        "with same_shape=true — that is the exact fingerprint of one field split in two by a sheet merge. " +
        "safety is a hint: \"safe\" (mutually exclusive + same shape), \"review\" (some signal, verify with " +
        "the samples), \"risky\" (do NOT merge without strong reason — pairs like start_date/end_date score " +
        "high on name similarity but hold DIFFERENT data, which is why they show a high conflict rate).";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["workflow_id"] = new McpParamDef(McpParamType.String, "Workflow ID or name", Required: true),
            ["sheet_id"] = new McpParamDef(McpParamType.String, "ID or name of the data sheet to analyze", Required: true)
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        // Missing parameters fail before any lookup; empty strings go on to the resolver.
        if (workflowIdRaw is null || sheetIdRaw is null) return McpToolResult.Fail("Required parameters are missing");

        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        var sh = await _resolve.SheetAsync(wf.Value.Id, sheetIdRaw);
        if (sh is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // A sheet can resolve and still fail to load; both that case and a missing DataSheets
        // service fall through to the same not-found result.
        var sheet = _s.DataSheets is null ? null : await _s.DataSheets.LoadSheetAsync(wf.Value.Id, sh.Value.Id);
        if (sheet is null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.Id, sheetIdRaw);

        // Which column pairs come back, and with what scores, is decided inside Analyze; 0.34 is
        // passed as its second argument.
        var pairs = SheetColumnAffinityTool.Analyze(sheet, 0.34);

        // Each pair's fields are copied under snake_case keys, shapes are turned into raw strings,
        // and samples are copied into lists for the result.
        var candidates = pairs.Select(pr => new Dictionary<string, object?>
        {
            ["column_a"] = pr.ColumnA,
            ["column_b"] = pr.ColumnB,
            ["name_similarity"] = pr.NameSimilarity,
            ["shape_a"] = pr.ShapeA.RawValue(),
            ["shape_b"] = pr.ShapeB.RawValue(),
            ["same_shape"] = pr.SameShape,
            ["same_type"] = pr.SameType,
            ["rows_only_a"] = pr.RowsOnlyA,
            ["rows_only_b"] = pr.RowsOnlyB,
            ["rows_both"] = pr.RowsBoth,
            ["mutually_exclusive"] = pr.MutuallyExclusive,
            ["conflict_rate"] = pr.ConflictRate,
            ["safety"] = pr.Safety,
            ["sample_a"] = pr.SampleA.ToList(),
            ["sample_b"] = pr.SampleB.ToList()
        }).ToList();

        // Counts pairs whose Safety is exactly the string "safe", used only in the summary
        // message.
        var safe = pairs.Count(pr => pr.Safety == "safe");

        // candidate_count equals the number of pairs Analyze returned, since every pair becomes
        // one candidate.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["sheet_id"] = sh.Value.Id,
            ["sheet_name"] = sh.Value.Name,
            ["column_count"] = sheet.Columns.Count,
            ["row_count"] = sheet.Rows.Count,
            ["candidate_count"] = candidates.Count,
            ["candidates"] = candidates,
            ["message"] = candidates.Count == 0
                ? "No column pair looks mergeable in this sheet."
                : $"{candidates.Count} candidate pair(s), {safe} rated safe. " +
                  "Evidence only — confirm with the user, then call merge_sheet_columns."
        });
    }
}
