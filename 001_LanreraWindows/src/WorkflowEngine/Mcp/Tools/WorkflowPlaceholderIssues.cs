/*
 * Produces the error-level issues for a workflow that is already loaded. First it collects every
 * sheet id the nodes refer to and loads each one through the sheet store, recording column names
 * in sheetCols; ids that fail or come back null are left out. Next, sheet nodes and other
 * sheet-reading fields whose ids are missing from sheetCols become errors carrying recovery
 * instructions. These sheet checks run only when a store is given. Last,
 * WorkflowPlaceholderValidator runs against the same sheetCols, and its errors get a "did you
 * mean" hint appended where a suggestion exists.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

/// <summary>
/// The placeholder check and the data-sheet integrity check an agent sees — the
/// same ones the workflow editor shows — computed over a workflow already loaded
/// from its file.
/// </summary>
/// <remarks>
/// Unreadable sheets count as broken references — the contract the editor applies.
/// </remarks>
internal static class WorkflowPlaceholderIssues
{
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<ValidationIssue>> ComputeAsync(WorkflowDefinition workflow, IMcpDataSheetStore? sheets)
    {
        // The set compares ids ordinally, so case differences count. It also merges ids shared by
        // several nodes, so each sheet is loaded only once.
        var referencedSheetIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var n in workflow.Nodes)
        {
            if (n.NodeType is WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionBindingDataSheet)
            {
                if (!string.IsNullOrEmpty(n.Config.DataSheetId))
                {
                    referencedSheetIds.Add(n.Config.DataSheetId);
                }
            }

            // SheetReferences can also yield the dataSheetId field (it is filtered out further
            // down), so the set absorbs any overlap with the id added above.
            foreach (var (_, v) in SheetIntegrityTool.SheetReferences(n.Config))
            {
                referencedSheetIds.Add(v);
            }
        }

        var sheetCols = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
        if (sheets is not null)
        {
            foreach (var sid in referencedSheetIds)
            {
                try
                {
                    var sheet = await sheets.LoadSheetAsync(workflow.Id, sid);
                    // A null sheet is treated like a failed load: its id stays out of sheetCols
                    // and is reported as broken later.
                    if (sheet is not null)
                    {
                        sheetCols[sid] = sheet.Columns.Select(c => c.Name).ToList();
                    }
                }
                catch (System.Exception ex)
                {
                    // Unreadable = truly broken, the same contract as the editor.
                    Log.Warning("[MCP/검증] 시트를 읽지 못함 — 끊긴 참조로 본다 reason=sheet_load_failed error={Error}", ex.GetType().Name);
                }
            }
        }

        const string reloadInstruction = "The data sheet this node points to could not be loaded (the stored dataSheetId resolved to nothing readable — the sheet may have been removed, or its file may be unreadable or corrupted). Do NOT assume it is gone and do NOT replace it blindly: first call list_data_sheets to check whether the sheet still exists. If it does, re-point this node with add_workflow_node_config(config: {\"dataSheetId\": \"<existing_id>\"}). Only if no usable sheet is listed, set dataSheetCreateNewSheet=true to start a fresh one.";
        var issues = new System.Collections.Generic.List<ValidationIssue>();
        if (sheets is not null)
        {
            foreach (var n in workflow.Nodes.Where(n => n.NodeType is WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionBindingDataSheet))
            {
                var sid = n.Config.DataSheetId;
                // An unset id is not this pass's concern. Only ids that are set but did not load
                // are candidates.
                if (string.IsNullOrEmpty(sid) || sheetCols.ContainsKey(sid))
                {
                    continue;
                }

                // A node told to create a new sheet or to import from a path is not expected to
                // have a readable sheet yet, so its unresolved id is not flagged.
                if (n.Config.DataSheetCreateNewSheet == true || !string.IsNullOrWhiteSpace(n.Config.DataSheetImportPath))
                {
                    continue;
                }

                // A sheet node is reported only when it has a binding connection in either
                // direction; an unwired one is skipped.
                if (!n.HasOutgoingBindingConnection(workflow.Connections) && !n.HasIncomingBindingConnection(workflow.Connections))
                {
                    continue;
                }

                issues.Add(new ValidationIssue
                {
                    NodeId = n.Id,
                    NodeName = n.Name,
                    Severity = ValidationIssue.SeverityLevel.Error,
                    Field = "dataSheetId",
                    Message = reloadInstruction,
                });
            }

            // This holds every node id at either end of any connection, not only sheet
            // connections. A node absent from it is unwired, and its read fields are not reported.
            var connectedToSheet = new System.Collections.Generic.HashSet<string>(
                workflow.Connections.SelectMany(c => new[] { c.FromNodeId, c.ToNodeId }),
                System.StringComparer.Ordinal);
            const string readInstruction = "The data sheet this node reads through config.{0} could not be loaded (the stored id resolved to nothing readable — the sheet may have been removed, or its file may be unreadable or corrupted). This fails silently at run time: the node still reports success but produces an empty result. Do NOT replace it blindly — first call list_data_sheets to check whether the sheet still exists, then re-point this node with add_workflow_node_config setting that same field to a valid sheet id.";
            foreach (var n in workflow.Nodes)
            {
                // dataSheetId is excluded here because the sheet-node pass above already handles
                // it.
                foreach (var (field, id) in SheetIntegrityTool.SheetReferences(n.Config).Where(r => r.Item1 != "dataSheetId"))
                {
                    if (sheetCols.ContainsKey(id) || !connectedToSheet.Contains(n.Id))
                    {
                        continue;
                    }

                    issues.Add(new ValidationIssue
                    {
                        NodeId = n.Id,
                        NodeName = n.Name,
                        Severity = ValidationIssue.SeverityLevel.Error,
                        Field = field,
                        Message = string.Format(System.Globalization.CultureInfo.InvariantCulture, readInstruction, field),
                    });
                }
            }
        }

        // A workflow containing an email-address trigger is validated with an empty email
        // snapshot; any other workflow uses the schedule snapshot.
        var trigger = workflow.Nodes.Any(n => n.NodeType == WorkflowNodeType.TriggerEmailAddress) ? EmailEntitySnapshot.Empty : EmailEntitySnapshot.ScheduleSnapshot(null);
        var placeholderIssues = WorkflowPlaceholderValidator.Validate(workflow, trigger, sheetCols)
            .Where(i => i.Severity == ValidationIssue.SeverityLevel.Error)
            .Select(i =>
            {
                // Issues without message arguments pass through unchanged. Otherwise the first
                // argument is what Suggestion is asked to match.
                if (i.MessageArgs is not { Count: > 0 } args)
                {
                    return i;
                }

                var node = workflow.Nodes.FirstOrDefault(n => n.Id == i.NodeId);
                string? suggestion;
                if (node is not null)
                {
                    suggestion = WorkflowPlaceholderValidator.Suggestion(args[0], node, workflow, sheetCols);
                    if (suggestion is not null)
                    {
                        // Builds a copy of the issue with its message extended. For example, the
                        // suggestion customer.name appends "→ did you mean {{customer.name}}?",
                        // because each doubled brace in the interpolation is a literal brace.
                        return new ValidationIssue
                        {
                            NodeId = i.NodeId,
                            NodeName = i.NodeName,
                            Severity = i.Severity,
                            Field = i.Field,
                            Acceptable = i.Acceptable,
                            Message = $"{i.Message}  → did you mean {{{{{suggestion}}}}}?",
                            MessageKey = i.MessageKey,
                            MessageArgs = i.MessageArgs,
                        };
                    }
                }

                return i;
            });
        // The returned list puts sheet integrity issues before placeholder issues.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Concat(issues, placeholderIssues));
    }
}
