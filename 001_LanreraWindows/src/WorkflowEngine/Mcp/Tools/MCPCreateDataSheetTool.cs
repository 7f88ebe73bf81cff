/*
 * Creates a new data sheet for a workflow while guarding against duplicate names. After the
 * required parameters and the workflow are checked, requested column names are paired with
 * optional types by position. All of the workflow's sheets are then loaded. A trimmed,
 * case-insensitive name match returns a Fail result that describes the existing sheet, unless
 * confirm_new forces creation. A forced sheet whose name already exists exactly gets a numbered
 * suffix. After creation, the sheet's actual columns are compared with the requested names, and
 * any name that did not make it is reported.
 */
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPCreateDataSheetTool(IMcpServices s, McpResolve resolve) : McpToolBase
{
    public override string Name => "create_data_sheet";

    public override string Description =>
        "Creates a NEW data sheet for a workflow. Call list_data_sheets FIRST — if a fitting sheet already exists, reuse it (add_sheet_row / add_sheet_column / bind via dataSheetId) instead. A name collision returns the existing sheet's schema rather than silently creating a duplicate. Use it for recipient lists, attendee management, storing crawl results, and similar tasks.";

    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"]  = new(McpParamType.String,      "ID of the workflow to attach the data sheet to", true),
        ["name"]         = new(McpParamType.String,      "Data sheet name",    true),
        ["columns"]      = new(McpParamType.StringArray, "List of column names (e.g. [\"Name\", \"Email\", \"Organization\"])", true),
        ["confirm_new"]  = new(McpParamType.Bool,        "Set true ONLY when a sheet with the same name already exists AND you genuinely need a separate one. Default false: a name collision returns the existing sheet's schema so you can reuse it instead of creating a duplicate.", false),
        ["column_types"] = new(McpParamType.StringArray, "List of column types (text, email, status, number, date, url)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var name          = McpParams.String(p, "name");
        var columnNames   = McpParams.StringArray(p, "columns");

        if (workflowIdRaw == null || name == null || columnNames == null)
            return McpToolResult.Fail("The workflow_id, name, and columns parameters are required");

        if (s.DataSheets == null)
            return McpToolResult.Fail("The data sheet store is unavailable");

        var wf = await resolve.WorkflowAsync(workflowIdRaw);
        if (wf == null)
            return await McpResolve.WorkflowNotFoundAsync(s, workflowIdRaw);

        // A missing column_types parameter becomes an empty list, so every column falls back to
        // "text".
        var columnTypes = McpParams.StringArray(p, "column_types") ?? [];
        // Types are matched to names by index, and names beyond the end of the type list default
        // to "text". For example, columns [Name, Email, Age] with types [text, email] give Age the
        // text type.
        var columns = columnNames.Select((colName, idx) => new DataSheetColumn
        {
            Name = colName,
            Type = (idx < columnTypes.Count ? columnTypes[idx] : "text").ParseColumnType()
        }).ToList();

        // COLLISION GUARD: a case-insensitive name hit returns the existing
        // schema with a concrete next step instead of creating a duplicate.
        var existing = await s.DataSheets.LoadAllSheetsAsync(wf.Value.Id);
        // Both sides are trimmed and lowercased with the invariant culture, so a request for "
        // Leads " matches an existing sheet named "leads".
        var normalized = name.Trim().ToLowerInvariant();
        var dup = existing.FirstOrDefault(s2 => s2.Name.Trim().ToLowerInvariant() == normalized);
        // confirm_new is accepted either as a boolean true or as the string "true" in any letter
        // case. Any other value leaves the collision guard active.
        var forceNew = McpParams.Bool(p, "confirm_new") == true
                       || string.Equals(McpParams.String(p, "confirm_new"), "true",
                           StringComparison.OrdinalIgnoreCase);

        // The collision is returned as a Fail result, so no sheet is created. The message carries
        // the existing id, schema, row count, and both ways to continue.
        if (dup != null && !forceNew)
        {
            var existingCols = string.Join(", ",
                dup.Columns.Select(c => $"{c.Name}({c.Type.RawValue()})"));
            // Requested columns the existing sheet lacks by NAME are listed so
            // the caller adds them before binding the node.
            var existingLower = new HashSet<string>(dup.Columns.Select(c => c.Name.ToLowerInvariant()));
            // Names are compared lowercased but not trimmed. A requested "Email" counts as present
            // when the sheet has "email", but "Email " does not.
            var missingByName = columnNames.Where(n => !existingLower.Contains(n.ToLowerInvariant())).ToList();
            // When nothing is missing, the gap note is an empty string, and the message goes
            // straight from the column list to the choices.
            var gapNote = missingByName.Count == 0 ? "" :
                $"\nREQUIRED FIRST — these requested columns were not found BY NAME in the existing sheet: " +
                $"[{string.Join(", ", missingByName)}]. For each one decide whether it is genuinely missing or " +
                $"just the existing sheet's equivalent under another name; for every genuinely missing one call " +
                $"add_sheet_column(workflow_id, sheet_id: '{dup.Id}', column_name, column_type) BEFORE binding the " +
                $"node — otherwise that field is silently dropped from every row.";
            return McpToolResult.Fail(
                $"A data sheet named '{dup.Name}' already exists in this workflow (sheet_id: {dup.Id}, " +
                $"{dup.Columns.Count} columns, {dup.Rows.Count} rows).\n" +
                $"Its columns: [{existingCols}].{gapNote}\n" +
                $"Decide which you need:\n" +
                $"• REUSE (usually correct) — to store data there, call add_sheet_row or bulk_add_sheet_rows with " +
                $"sheet_id '{dup.Id}'. To attach it to a node, call add_workflow_node_config with config " +
                $"{{\"dataSheetId\": \"{dup.Id}\", \"dataSheetCreateNewSheet\": false}}. To change its shape, use " +
                $"add_sheet_column.\n" +
                $"• NEW — only if you genuinely need a SEPARATE sheet with different data, call create_data_sheet " +
                $"again with confirm_new: true (it will be auto-numbered).");
        }

        // Forced duplicates get a "(2)", "(3)" suffix.
        var existingNames = new HashSet<string>(existing.Select(s2 => s2.Name));
        // This check uses exact, case-sensitive names, unlike the guard above. A forced "Leads"
        // next to an existing "leads" keeps its name without a suffix.
        var finalName = name;
        if (existingNames.Contains(name))
        {
            // k starts at 2 and increases until a free name is found. With "Leads" and "Leads (2)"
            // both present, the result is "Leads (3)".
            var k = 2;
            while (existingNames.Contains($"{name} ({k})")) k++;
            finalName = $"{name} ({k})";
        }

        // The stored sheet's columns may differ from the list passed here, which is why later code
        // reads sheet.Columns rather than the local list.
        var sheet = await s.DataSheets.CreateSheetAsync(wf.Value.Id, finalName, columns);

        var createdResult = new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.Id,
            ["sheet_id"]    = sheet.Id,
            ["name"]        = sheet.Name,
            ["column_count"] = sheet.Columns.Count,
            // A freshly created sheet is NEVER bound to a node.
            ["bound_to_node"] = false,
            ["next_action"] =
                $"This sheet is NOT attached to any node yet. To make a DataSheet node use it, call " +
                $"add_workflow_node_config with config {{\"dataSheetId\": \"{sheet.Id}\", " +
                $"\"dataSheetCreateNewSheet\": false}} on that node. Skipping this leaves the node's target DB empty.",
            ["message"] = $"Data sheet '{sheet.Name}' created ({sheet.Columns.Count} columns)" +
                          (finalName != name ? " (auto-numbered because a sheet with the same name already exists)" : "") +
                          " — not yet attached to a node; set dataSheetId on the target node.",
        };

        // Requested names missing from the created sheet collided with engine
        // keys and were not created; report them instead of claiming success.
        var createdLower = new HashSet<string>(sheet.Columns.Select(c => c.Name.ToLowerInvariant()));
        // Every requested name with no case-insensitive match among the created columns is
        // collected once. All of them get the same reason label, reserved_column_name.
        var rejected = columnNames.Where(n => !createdLower.Contains(n.ToLowerInvariant())).Distinct().ToList();
        if (rejected.Count > 0)
        {
            createdResult["rejected_columns"] = rejected;
            createdResult["rejected_reason"] = "reserved_column_name";
            // In an interpolated string, four braces produce two literal braces, so the text reads
            // {{summary}}. The earlier binding instruction is appended after the new text, so both
            // stay in next_action.
            createdResult["next_action"] =
                $"These column names collide with workflow engine keys (e.g. {{{{summary}}}}, {{{{subject}}}}) " +
                $"and were NOT created: {string.Join(", ", rejected)}. Tell the user which columns were " +
                $"dropped, then call add_sheet_column with a non-colliding name (prefix it, e.g. " +
                $"'article_{rejected[0]}'). Do NOT claim the sheet has these columns. " +
                (createdResult["next_action"] as string);
        }

        // The result is still Ok when columns were rejected. The only signal is the
        // rejected_columns key and the rewritten next_action.
        return McpToolResult.Ok(createdResult);
    }
}
