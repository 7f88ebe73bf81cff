using System.Text.RegularExpressions;
using Serilog;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

// ---------------- Reply ----------------

/// <summary>MCPQuickReplyTool.C# — <c>draft_reply</c>.</summary>
public sealed class MCPQuickReplyTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPQuickReplyTool(IMcpServices s) => _s = s;
    public override string Name => "draft_reply";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description =>
        "Saves an AI-generated reply to an email as a draft (does NOT send). Stores it only so the user can review, edit, and send. To send immediately, use send_reply.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["email_id"] = new(McpParamType.String, "Exact ID of the email to reply to (from search_emails or get_email_by_id)", Required: true),
        ["instruction"] = new(McpParamType.String, "Reply instruction (e.g. 'politely decline', 'propose a meeting time', 'say thanks')", Required: true),
        ["account_email"] = new(McpParamType.String, "Sending account email", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Each required parameter is checked in schema order and fails with its own message, so a
        // call missing both email_id and instruction reports only email_id.
        string? emailId = McpParams.String(p, "email_id"); if (emailId == null) return McpToolResult.Fail("email_id is required");
        string? instruction = McpParams.String(p, "instruction"); if (instruction == null) return McpToolResult.Fail("instruction is required");
        string? account = McpParams.String(p, "account_email"); if (account == null) return McpToolResult.Fail("account_email is required");
        // The service check runs after parameter validation, so a malformed call is reported as
        // malformed even when the mail, composer or draft services are absent.
        if (_s.MailCommand == null || _s.AiComposer == null || _s.Drafts == null) return McpToolResult.Fail("Reply service is unavailable.");

        // The id is trimmed once here so that the requested list, the fetch and the exactness
        // check all compare the same string.
        emailId = emailId.Trim();
        // Refuse a guessed id / duplicate-client fallback — replying to the wrong message is no better than sending to the wrong address.
        IReadOnlyList<string> requested = new[] { emailId };
        // The fetch asks for exactly one id; whatever comes back is then checked against the
        // requested list rather than trusted as-is.
        IReadOnlyList<McpMailRef> fetched = await _s.MailCommand.FetchEmailsAsync(new[] { emailId }, default);
        // ExactOnly filters the fetched mails against the requested ids and reports unmatched ids
        // through missing; FirstOrDefault takes the single surviving match, or null if none.
        McpMailRef? email = McpMailHelper.ExactOnly(requested, fetched, out IReadOnlyList<string> missing).FirstOrDefault();
        // A reported missing id or an empty match both end in the same refusal, with a count of 1
        // and the verbs used to phrase the message.
        if (missing.Count > 0 || email == null) return McpMailHelper.RefuseNotExact(Name, new[] { emailId }, 1, "replying", "drafted");
        // A null body becomes empty, and only the leading 3000 characters go into the prompt,
        // which keeps the prompt bounded for very long emails.
        string body = TextClip.Prefix(email.BodyPlain ?? "", 3000);
        // The instruction, sender, subject and clipped body are embedded verbatim, and the model
        // is asked for an HTML body only, which is why a tag-stripped copy is built below.
        string prompt = $"Write a reply to the following email.\nInstruction: {instruction}\n\nOriginal email:\n- From: {email.SenderName} <{email.SenderEmail}>\n- Subject: {email.Subject}\n- Body: {body}\n\nWrite only the reply body, in HTML format.";
        string? reply = await _s.AiComposer.RequestCompositionAsync(prompt, default);
        // Null or empty composer output stops the call before anything is stored, so no empty
        // draft is ever created.
        if (string.IsNullOrEmpty(reply)) return McpToolResult.Fail("AI reply generation failed");

        string subjectRaw = email.Subject ?? "";
        // A null subject is turned into an empty string before ReplyForwardTool.Apply derives the
        // reply subject from it.
        string subject = ReplyForwardTool.Apply(subjectRaw);
        // The draft is addressed only to the original sender; when the sender address is null the
        // draft is still saved, with an empty To list.
        string[] toOnly = email.SenderEmail == null ? Array.Empty<string>() : new[] { email.SenderEmail };
        // Use the reply's plain text for the draft preview — a raw blob of inline CSS + every tag start reads as a wall of noise in the drafts list.
        string bodyPlain = Regex.Replace(reply, "<[^>]+>", "");
        // The HTML reply and its tag-stripped text are passed separately, along with the original
        // message's RFC message id; the returned id is reported back as draftId.
        string id = await _s.Drafts.UpsertAsync(account, null, toOnly, "", subject, reply, bodyPlain, email.RfcMessageId, default);

        // The result echoes the fetched email's id rather than the raw input, and the message
        // names the sender by display name, then address, then nothing.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["draftId"] = id, ["email_id"] = email.Id, ["to"] = email.SenderEmail ?? "", ["subject"] = subject,
            ["message"] = $"Created reply draft to \"{email.SenderName ?? email.SenderEmail ?? ""}\"",
        });
    }
}

// ---------------- Conversations (local conversation archive) ----------------

/// <summary>MCPSearchConversationsTool.C# — <c>search_conversations</c>.</summary>
public sealed class MCPSearchConversationsTool : McpToolBase
{
    private readonly IMcpServices _s;
    public MCPSearchConversationsTool(IMcpServices s) => _s = s;
    public override string Name => "search_conversations";
    public override string Description =>
        "Searches the past conversation history for relevant content when the user mentions an earlier conversation or refers to something they did before.\nExamples: \"the mail workflow I made last time\", \"the conditional branch I edited earlier\", \"that thing we talked about\".\nReturns the title, date, and key message snippets of the matching conversations.\nFor vague meta-queries (e.g. \"what did we talk about last time\", \"what were we discussing\", \"summarize our conversation\"),\ncall with a single space (\" \") as the query to fall back to a list of recent conversation titles.\nThe current conversation is automatically excluded, and the search spans all prior conversation sessions stored locally.\nIf the user seems to be referring to a past conversation, call this tool first to establish context.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["query"] = new(McpParamType.String, "Keyword or topic to search for (e.g. 'mail workflow', 'conditional branch'). For a meta-query, use a single space (\" \")", Required: true),
        ["limit"] = new(McpParamType.Int, "Maximum number of search results (default: 5)", Required: false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        string? query = McpParams.String(p, "query");
        // IsNullOrEmpty rejects only null and the empty string, so a single-space query passes
        // this check and reaches the recent-sessions branch below.
        if (string.IsNullOrEmpty(query)) return McpToolResult.Fail("query is required");
        if (_s.Conversations == null) return McpToolResult.Fail("Conversation search service is unavailable.");
        // The limit defaults to 5 and is handed to the store as given, with no clamping here.
        int limit = McpParams.Int(p, "limit") ?? 5;
        // The active conversation id is read once and passed to both search and recent listing, so
        // the current session is excluded in either path; it may be null.
        string? currentConvId = await _s.Conversations.ActiveConversationIdAsync(default);

        IReadOnlyList<McpConversationRef> sessions;
        bool fallbackUsed;
        // Any whitespace-only query, not only a single space, takes this branch.
        if (query.Trim().Length == 0)
        {
            // Pure space-only query means "what did we talk about" — just list recent sessions.
            sessions = await _s.Conversations.RecentConversationsAsync(currentConvId, limit, default);
            // The flag is set even if the recent list is empty; that case is caught below before
            // the flag is ever reported.
            fallbackUsed = true;
        }
        else
        {
            IReadOnlyList<McpConversationRef> found = await _s.Conversations.SearchConversationsAsync(query, currentConvId, limit, default);
            if (found.Count == 0)
            {
                // No keyword match — fall back to the most recent sessions.
                sessions = await _s.Conversations.RecentConversationsAsync(currentConvId, limit, default);
                // The flag is true only when the recent list actually has entries; for example, no
                // keyword match plus three recent sessions yields fallback_used true and a message
                // about the 3 most recent conversations.
                fallbackUsed = sessions.Count > 0;
            }
            else { sessions = found; fallbackUsed = false; }
        }

        // Reached when both the search and the recent list return nothing, or when a whitespace
        // query finds no recent sessions at all.
        if (sessions.Count == 0)
            // An empty result here means no conversation history exists at all,
            // so any retry is pure waste — tell the model to stop and ask for a topic instead.
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["found"] = false, ["message"] = "No related conversations found.", ["conversations"] = new List<Dictionary<string, object?>>(),
                ["hint"] = "No matching conversations and no prior sessions exist. Do NOT retry with keyword variations — there is simply no local conversation history yet. Ask the user for a specific topic instead of claiming to remember past sessions.",
            });

        // Each session becomes id, title, formatted date and snippets; a null snippet list becomes
        // empty, and any role other than "user" is reported as "assistant".
        var results = sessions.Select(r => new Dictionary<string, object?>
        {
            ["conversation_id"] = r.Id, ["title"] = r.Title, ["date"] = ConversationDate(r.UpdatedAt),
            ["snippets"] = (r.Snippets ?? Array.Empty<Lanrera.Windows.WorkflowEngine.Models.ConversationSnippet>()).Select(sn => new Dictionary<string, object?> { ["role"] = sn.Role == "user" ? "user" : "assistant", ["content"] = sn.Content }).ToList(),
        }).ToList();

        // The message wording depends on whether the results are keyword matches or the
        // recent-sessions fallback.
        string msg = fallbackUsed ? $"Returned the {sessions.Count} most recent conversations instead of keyword matches." : $"Found {sessions.Count} related conversation(s).";
        return McpToolResult.Ok(new Dictionary<string, object?> { ["found"] = true, ["count"] = sessions.Count, ["fallback_used"] = fallbackUsed, ["message"] = msg, ["conversations"] = results });
    }

    /// <summary>Formats a stored timestamp as local "M/d HH:mm"; non-local values are treated as UTC and converted to local time first.</summary>
    internal static string ConversationDate(DateTime updatedAt)
    {
        // Local values are kept as they are; Utc and Unspecified values are both labelled Utc and
        // converted, so an Unspecified 02:30 on a UTC+9 machine is shown as 11:30.
        DateTime local = updatedAt.Kind == DateTimeKind.Local ? updatedAt
                       : DateTime.SpecifyKind(updatedAt, DateTimeKind.Utc).ToLocalTime();
        // The invariant culture keeps the separators fixed whatever the machine locale is; month
        // and day carry no leading zeros, while hour and minute are always two digits in 24-hour
        // form.
        return local.ToString("M/d HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
}

// ---------------- Execution logs ----------------

/// <summary>MCPGetExecutionLogsTool.C# — <c>get_execution_logs</c>.</summary>
public sealed class MCPGetExecutionLogsTool : McpToolBase
{
    /// <summary>
    /// McpResolve turns a raw workflow id or name into the canonical workflow id used by the
    /// archive calls.
    /// </summary>
    private readonly IMcpServices _s; private readonly McpResolve _resolve;
    public MCPGetExecutionLogsTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "get_execution_logs";
    public override string Description => "Retrieves a workflow's execution history. Shows success/failure, duration, and per-node execution results.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (omit for recent logs across all workflows)", false),
        ["limit"] = new(McpParamType.Int, "Number of logs to retrieve (default 10)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        if (_s.WorkflowArchive == null) return McpToolResult.Fail("Execution history service is unavailable.");
        // The limit defaults to 10 and is forwarded unchecked.
        int limit = McpParams.Int(p, "limit") ?? 10;

        string? wfId = null;
        string? workflowIdRaw = McpParams.String(p, "workflow_id");
        // workflow_id is resolved only when it is supplied; a value that does not resolve returns
        // the not-found result instead of widening to all workflows.
        if (workflowIdRaw != null)
        {
            (string id, string _)? wf = await _resolve.WorkflowAsync(workflowIdRaw, default);
            if (wf == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
            wfId = wf.Value.id;
        }

        // A null wfId asks the archive for recent logs across every workflow.
        IReadOnlyList<Dictionary<string, object?>> results = await _s.WorkflowArchive.ExecutionLogsAsync(wfId, limit, default);
        return McpToolResult.Ok(new Dictionary<string, object?> { ["count"] = results.Count, ["logs"] = results });
    }
}

// ---------------- Metrics ----------------

/// <summary>MCPGetMetricsTool.C# — <c>get_workflow_metrics</c>.</summary>
public sealed class MCPGetMetricsTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpToolUsageMetrics _usage; private readonly McpToolRegistry _registry;
    public MCPGetMetricsTool(IMcpServices s, McpToolUsageMetrics usage, McpToolRegistry registry) { _s = s; _usage = usage; _registry = registry; }
    public override string Name => "get_workflow_metrics";
    public override string Description => "Retrieves the workflow execution metrics dashboard. Shows 24-hour statistics, success rate, P95 latency, bottleneck nodes, failure causes, and per-MCP-tool usage counts plus the list of unused tools.";
    /// <summary>
    /// The schema is empty, so this tool takes no parameters.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // The archive snapshot is copied into a fresh dictionary so tool_usage can be added
        // without mutating it; without an archive, the result holds only tool_usage.
        Dictionary<string, object?> data = _s.WorkflowArchive != null
            ? new Dictionary<string, object?>(await _s.WorkflowArchive.WorkflowMetricsSnapshotAsync(default))
            : new Dictionary<string, object?>();
        // The names of all registered tools are passed in so the usage snapshot can also account
        // for tools that were never called.
        var toolNames = _registry.AllTools.Select(t => t.Name).ToList();
        data["tool_usage"] = _usage.MetricsSnapshot(toolNames);
        return McpToolResult.Ok(data);
    }
}

// ---------------- Data sheets ----------------

/// <summary>MCPImportCSVTool.C# — <c>import_csv_to_sheet</c>.</summary>
public sealed class MCPImportCSVTool : McpToolBase
{
    private readonly IMcpServices _s; private readonly McpResolve _resolve;
    public MCPImportCSVTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "import_csv_to_sheet";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Imports CSV data into a data sheet. Provide csv_content directly, or specify sheet_id/sheet_name.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["csv_content"] = new(McpParamType.String, "CSV text", false),
        ["csv_file_path"] = new(McpParamType.String, "CSV file path (use instead of csv_content)", false),
        ["sheet_id"] = new(McpParamType.String, "Existing sheet ID to append to (omit to create a new sheet)", false),
        ["sheet_name"] = new(McpParamType.String, "Name for the new sheet", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // The workflow id is required before anything else; the sheet store check comes next, then
        // workflow resolution.
        string? workflowIdRaw = McpParams.String(p, "workflow_id"); if (workflowIdRaw == null) return McpToolResult.Fail("workflow_id is required");
        if (_s.DataSheets == null) return McpToolResult.Fail("Data sheet store is unavailable.");
        (string id, string name)? wf = await _resolve.WorkflowAsync(workflowIdRaw, default);
        if (wf == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);

        string? csvContent = McpParams.String(p, "csv_content");
        // A non-empty csv_content always wins; csv_file_path is consulted only when csv_content is
        // null or empty.
        if (string.IsNullOrEmpty(csvContent))
        {
            // file path → decode, or surface the candidate list so the agent uses ask_user before re-invoking.
            string? csvFilePath = McpParams.String(p, "csv_file_path");
            // Without a path sandbox a file path cannot be vetted, so this case is reported the
            // same way as a missing path.
            if (string.IsNullOrEmpty(csvFilePath) || _s.PathSandbox == null) return McpToolResult.Fail("csv_content or csv_file_path is required");
            // The resolver classifies the path as Ready, as needing a choice among candidates, or
            // as something else carrying an error message.
            CsvReadTarget target = CsvReadTargetResolveTool.Resolve(_s.PathSandbox, csvFilePath);
            switch (target.Kind)
            {
                case CsvReadTargetKind.Ready:
                    byte[]? raw = await SandboxedFileAccessTool.ReadBytesOrNull(target.Path);
                    // A null read result means the file could not be read at the resolved path.
                    if (raw == null) return McpToolResult.Fail("Could not read CSV file: " + target.Path);
                    // Decode returns null when the bytes match none of the encodings it
                    // recognises, which the next check turns into a failure.
                    csvContent = CSVTableTool.Decode(raw);
                    if (csvContent == null)
                        return McpToolResult.Fail("Could not read CSV file: " + target.Path + " — unknown text encoding (supported: UTF-8, UTF-16 with BOM, CP949/EUC-KR)");
                    break;
                case CsvReadTargetKind.NeedSelection:
                    // At most 20 candidates are offered, with ids csv_0, csv_1 and so on, while
                    // count reports the full number; 35 matches give 20 entries and a count of 35.
                    var cands = target.Candidates.Take(20).Select((path, i) => (Dictionary<string, object?>)new() { ["id"] = $"csv_{i}", ["label"] = Path.GetFileName(path), ["description"] = path, ["path"] = path }).ToList();
                    return McpToolResult.Ok(new Dictionary<string, object?>
                    {
                        ["needs_user_selection"] = true, ["selection_type"] = "csv_file_path", ["csv_candidates"] = cands,
                        ["count"] = target.Candidates.Count, ["message"] = target.Message,
                        ["next_action"] = "Have the user pick one of csv_candidates via ask_user, then call again with the chosen description (path) as csv_file_path.",
                    });
                // Any other kind fails with the resolver's own message.
                default: return McpToolResult.Fail(target.Message);
            }
        }

        string? sheetIdRaw = McpParams.String(p, "sheet_id");
        // A non-empty sheet_id appends to that existing sheet, and sheet_name is ignored in this
        // path; otherwise a new sheet is created.
        if (!string.IsNullOrEmpty(sheetIdRaw))
        {
            (string id, string name)? sh = await _resolve.SheetAsync(wf.Value.id, sheetIdRaw, default);
            if (sh == null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.id, sheetIdRaw);
            // The import reports success as a bool, so a false result becomes a generic failure.
            if (!await _s.DataSheets.ImportCsvAsync(wf.Value.id, sh.Value.id, csvContent, default)) return McpToolResult.Fail("CSV import failed");
            // The sheet is reloaded so that rows_total reflects the row count after the append; a
            // null load reports 0.
            var existing = await _s.DataSheets.LoadSheetAsync(wf.Value.id, sh.Value.id, default);
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = wf.Value.id, ["sheet_id"] = sh.Value.id, ["sheet_name"] = sh.Value.name, ["rows_total"] = existing?.Rows.Count ?? 0, ["message"] = "CSV data imported",
            });
        }
        else
        {
            // A new sheet is named "CSV Import" when sheet_name is absent.
            string? sheetId = await _s.DataSheets.ImportCsvAsNewSheetAsync(wf.Value.id, csvContent, McpParams.String(p, "sheet_name") ?? "CSV Import", default);
            // A null id is treated as a parse failure, hence the hint that the first row must be a
            // header.
            if (sheetId == null) return McpToolResult.Fail("CSV parsing failed. Make sure the first row is a header.");
            var sheet = await _s.DataSheets.LoadSheetAsync(wf.Value.id, sheetId, default);
            // Import succeeded but the sheet could not be loaded, so no column or row details can
            // be reported.
            if (sheet == null) return McpToolResult.Fail("CSV import failed");
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["workflow_id"] = wf.Value.id, ["sheet_id"] = sheet.Id, ["name"] = sheet.Name, ["columns"] = sheet.Columns.Select(c => c.Name).ToList(), ["row_count"] = sheet.Rows.Count,
                ["message"] = $"Created sheet \"{sheet.Name}\" ({sheet.Columns.Count} columns, {sheet.Rows.Count} rows)",
            });
        }
    }
}

/// <summary>MCPExportCSVTool.C# — <c>export_sheet_to_csv</c>.</summary>
public sealed class MCPExportCSVTool : McpToolBase
{
    private readonly IMcpServices _s; private readonly McpResolve _resolve;
    public MCPExportCSVTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "export_sheet_to_csv";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;
    public override string Description => "Exports a data sheet to CSV. Saves to a file when save_path is given, otherwise returns the text.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID", Required: true),
        ["sheet_id"] = new(McpParamType.String, "Data sheet ID", Required: true),
        ["save_path"] = new(McpParamType.String, "File save path (omit to return as text)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        string? workflowIdRaw = McpParams.String(p, "workflow_id");
        string? sheetIdRaw = McpParams.String(p, "sheet_id");
        // Both ids are checked together and share a single failure message.
        if (workflowIdRaw == null || sheetIdRaw == null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.DataSheets == null) return McpToolResult.Fail("Data sheet store is unavailable.");
        (string id, string name)? wf = await _resolve.WorkflowAsync(workflowIdRaw, default);
        if (wf == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        (string id, string name)? sh = await _resolve.SheetAsync(wf.Value.id, sheetIdRaw, default);
        // The sheet is resolved within the resolved workflow, so a sheet id from another workflow
        // is not found.
        if (sh == null) return await McpResolve.SheetNotFoundAsync(_s, wf.Value.id, sheetIdRaw);
        string? csv = await _s.DataSheets.ExportCsvAsync(wf.Value.id, sh.Value.id, default);
        if (csv == null) return McpToolResult.Fail("CSV export failed");

        string? savePath = McpParams.String(p, "save_path");
        // The file is written only when save_path is given and a sandbox exists; without a sandbox
        // save_path is ignored and the text is returned inline.
        if (!string.IsNullOrEmpty(savePath) && _s.PathSandbox != null)
        {
            (bool ok, string full, string err) = SandboxedFileAccessTool.Check(_s.PathSandbox, savePath);
            if (!ok) return McpToolResult.Fail(err);
            if (!await SandboxedFileAccessTool.WriteTextAsync(full, csv)) return McpToolResult.Fail("Failed to save the CSV file");
            return McpToolResult.Ok(new Dictionary<string, object?> { ["saved_to"] = full, ["message"] = "CSV export complete" });
        }
        // Inline text is clipped at 15000; size still reports the UTF-8 byte count of the whole
        // CSV, and truncated tells whether the clip removed anything.
        var (text, truncated) = ContentLimits.ClipToolResult(csv, 15000);
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.id, ["sheet_id"] = sh.Value.id, ["csv"] = text, ["size"] = System.Text.Encoding.UTF8.GetByteCount(csv), ["truncated"] = truncated,
            ["message"] = truncated ? "CSV export complete (truncated — pass save_path to get the full file)" : "CSV export complete",
        });
    }
}

// ---------------- Versions ----------------

/// <summary>MCPListVersionsTool.C# — <c>list_workflow_versions</c>.</summary>
public sealed class MCPListVersionsTool : McpToolBase
{
    private readonly IMcpServices _s; private readonly McpResolve _resolve;
    public MCPListVersionsTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "list_workflow_versions";
    public override string Description => "Retrieves a workflow's version history.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID (UUID) or name", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // The workflow id is required before the version service is checked.
        string? workflowIdRaw = McpParams.String(p, "workflow_id"); if (workflowIdRaw == null) return McpToolResult.Fail("workflow_id is required");
        if (_s.WorkflowArchive == null) return McpToolResult.Fail("Version service is unavailable.");
        (string id, string name)? wf = await _resolve.WorkflowAsync(workflowIdRaw, default);
        if (wf == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        // Versions are listed for the resolved id, so a workflow given by name works the same as
        // one given by id.
        IReadOnlyList<Dictionary<string, object?>> versions = await _s.WorkflowArchive.ListVersionsAsync(wf.Value.id, default);
        return McpToolResult.Ok(new Dictionary<string, object?> { ["count"] = versions.Count, ["versions"] = versions });
    }
}

/// <summary>MCPRollbackWorkflowTool.C# — <c>rollback_workflow</c>. Uses the silent list-changed notification after a successful rollback.</summary>
public sealed class MCPRollbackWorkflowTool : McpToolBase
{
    private readonly IMcpServices _s; private readonly McpResolve _resolve;
    public MCPRollbackWorkflowTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }
    public override string Name => "rollback_workflow";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description => "Rolls a workflow back to an earlier version. Use a version_id obtained from list_workflow_versions.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "Workflow ID or name", Required: true),
        ["version_id"] = new(McpParamType.String, "ID of the version to roll back to", Required: true),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        // Both parameters are read before either is checked, and one message covers a missing
        // value in either.
        string? workflowIdRaw = McpParams.String(p, "workflow_id"); string? versionId = McpParams.String(p, "version_id");
        if (workflowIdRaw == null || versionId == null) return McpToolResult.Fail("Required parameters are missing");
        if (_s.WorkflowArchive == null) return McpToolResult.Fail("Version service is unavailable.");
        (string id, string name)? wf = await _resolve.WorkflowAsync(workflowIdRaw, default);
        if (wf == null) return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        WorkflowDefinition? restored;
        // Only an IOException while saving is caught and logged, with just its type name; any
        // other exception propagates out of the tool.
        try { restored = await _s.WorkflowArchive.RollbackAsync(wf.Value.id, versionId); }
        catch (IOException ex) { Log.Warning("[MCP rollback_workflow] 저장 실패 — {Kind}", ex.GetType().Name); return McpToolResult.Fail("Rollback failed: the workflow could not be saved"); }
        // A null definition means the version id was not found for this workflow.
        if (restored == null) return McpToolResult.Fail("Rollback failed: version not found");
        _resolve.NotifyWorkflowListChanged();  // silent — no "completed" heavy refresh

        // The name and node count come from the restored definition, not from the pre-rollback
        // workflow.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wf.Value.id, ["name"] = restored.Name, ["node_count"] = restored.Nodes.Count, ["message"] = $"Rolled back \"{restored.Name}\"",
        });
    }
}
