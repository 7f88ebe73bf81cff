/*
 * Implements agent-callable tools for forwarding a stored email, requesting an AI-written email
 * body, opening a workflow, switching its tab, reporting the current view and listing a fixed
 * resource catalog. Each tool derives from McpToolBase and declares a name, a description and a
 * parameter schema. Its ExecuteAsync reads the raw parameter map through McpParams and answers
 * with McpToolResult.Ok or Fail. Most tools reach the application only through the injected
 * IMcpServices, whose members are null-checked before use. Forwarding resolves the email by exact
 * id before anything is sent, and its card preview repeats that same resolution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

// ── Email ───────────────────────────────────────────────────────────

public sealed class ForwardEmailTool : McpToolBase, IMcpMailCardPreview
{
    /// <summary>
    /// Source of MailCommand, which both ExecuteAsync and PreviewMailCardAsync use to fetch the
    /// email by id; MailCommand itself may be null.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Performs the actual send; ExecuteAsync returns a failure instead of sending when this is
    /// null.
    /// </summary>
    private readonly Lanrera.Windows.AiProposal.Services.ShareManager _share;
    public ForwardEmailTool(IMcpServices s,
        Lanrera.Windows.AiProposal.Services.ShareManager share) { _s = s; _share = share; }
    public override string Name        => "forward_email";
    public override string Description =>
        "Forwards an existing email to other recipients immediately (destructive). "
      + "The original body, attachments, and the AI summary card are composed automatically from the stored email — "
      + "do not rewrite or re-compose the content yourself. "
      + "Use search_emails or get_email_by_id first to obtain the email id.";
    /// <summary>
    /// Destructive because a successful call sends mail at once; this tool has no step that can
    /// undo it.
    /// </summary>
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Destructive;

    /// <summary>
    /// A new dictionary is built on every read; note is the only optional parameter, and to is a
    /// string array.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["emailId"]      = new(McpParamType.String,      "ID of the email to forward",                                  Required: true),
        ["accountEmail"] = new(McpParamType.String,      "Sender account email (the account that owns the email)",      Required: true),
        ["to"]           = new(McpParamType.StringArray, "List of recipient emails",                       Required: true),
        ["note"]         = new(McpParamType.String,      "Optional note shown above the forwarded content"),
    };

    /// <summary>
    /// Validates the inputs, resolves the email by exact id, checks the caller's account against
    /// the email's recorded owner, then hands the id, account, recipients and note to
    /// ShareDetailedAsync. Missing parameters throw. Unavailable services, unmatched ids and
    /// ownership mismatches return Fail results, so nothing is sent in those cases.
    /// </summary>
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Trimming first means an id made only of spaces counts as missing.
        var emailId = McpParams.String(p, "emailId")?.Trim();
        if (string.IsNullOrEmpty(emailId)) throw McpToolException.MissingParameter("emailId");
        var account = McpParams.String(p, "accountEmail")?.Trim();
        if (string.IsNullOrEmpty(account)) throw McpToolException.MissingParameter("accountEmail");
        var to      = McpParams.StringArray(p, "to");
        // An empty recipient array is treated the same as an absent one.
        if (to == null || to.Count == 0) throw McpToolException.MissingParameter("to");

        // Parameters are checked before services, so a missing parameter is reported even when the
        // mail service is down.
        if (_s.MailCommand == null) return McpToolResult.Fail("The mail service is unavailable");
        if (_share == null) return McpToolResult.Fail("The forward service is unavailable");

        // Exact ids only — adopting a fuzzy emailId match could forward a
        // DIFFERENT email.
        var refs = await _s.MailCommand.FetchEmailsAsync(
            new[] { emailId }, CancellationToken.None);
        // ExactOnly filters the fetched refs against the requested id and reports the ids it could
        // not match in unresolved.
        var email = McpMailHelper.ExactOnly(new[] { emailId }, refs, out var unresolved)
            .FirstOrDefault();
        // Either an unmatched id or no returned email ends the call here, before the ownership
        // check or any send.
        if (unresolved.Count > 0 || email == null)
            return McpMailHelper.RefuseNotExact(Name, new[] { emailId }, 1,
                "forwarding", "sent");

        // Account ownership is keyed to the RESOLVED email — an inferred
        // account must never override this check.
        var owner = email.AccountEmail;
        // An email with no recorded owner cannot be checked against accountEmail, so it is refused
        // rather than sent from the caller's account.
        if (string.IsNullOrEmpty(owner))
            return McpToolResult.Fail("The owning account of this email is unknown: " +
                $"{emailId}. Call get_email_by_id to confirm which account owns it, " +
                "then pass that account as accountEmail — forwarding with an unverified " +
                "account would send nothing.");
        // The comparison ignores case, so two addresses that differ only in letter case count as
        // the same account.
        if (!string.Equals(owner, account, StringComparison.OrdinalIgnoreCase))
            return McpToolResult.Fail(
                $"accountEmail mismatch: this email belongs to {owner}. Pass that " +
                "account as accountEmail to forward it.");

        var note = McpParams.String(p, "note");
        // An empty note is turned into null so the share call receives no note rather than a blank
        // one.
        if (string.IsNullOrEmpty(note)) note = null;

        // The resolved email.Id is passed instead of the raw input, so the send targets the record
        // that passed the checks.
        var r = await _share.ShareDetailedAsync(
            new[] { email.Id }, account, to, note);
        if (r.Ok)
        {
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["sent"]            = true,
                ["to"]              = to,
                ["forwardedEmailId"] = email.Id,
                ["forwardedSubject"] = email.Subject ?? "",
            });
        }
        var err = r.Error;
        // Only transport errors have their message passed back to the caller; every other failure,
        // including a null error, gets the generic text.
        if (err != null && err.Kind == Lanrera.Windows.AiProposal.Services.ShareManager.ShareErrorKind.Transport)
            return McpToolResult.Fail("Failed to forward the email: " + err.Message);
        return McpToolResult.Fail("Failed to forward the email.");
    }

    /// <summary>
    /// Builds the confirmation card for a forward. Unlike ExecuteAsync it never throws on missing
    /// parameters. A missing id, a missing mail service or an inexact match all yield a card marked
    /// Unavailable.
    /// </summary>
    public async Task<MailConfirmCard> PreviewMailCardAsync(
        IReadOnlyDictionary<string, object> p)
    {
        var to = McpParams.StringArray(p, "to");
        var note = McpParams.String(p, "note");

        McpMailRef? email = null;
        var emailId = McpParams.String(p, "emailId")?.Trim();
        if (!string.IsNullOrEmpty(emailId) && _s.MailCommand != null)
        {
            // Same exact-only resolution as ExecuteAsync.
            var refs = await _s.MailCommand.FetchEmailsAsync(
                new[] { emailId }, CancellationToken.None);
            email = McpMailHelper.ExactOnly(new[] { emailId }, refs, out var unresolved)
                .FirstOrDefault();
            // A partial match is discarded, so the card never describes an email that the execute
            // path would refuse.
            if (unresolved.Count > 0) email = null;
        }

        if (email == null)
        {
            // The with expression copies the card built by ForSend and sets Unavailable, keeping
            // the recipients and note for display.
            return MailConfirmCard.ForSend(MailSendVia.Forward, to, null, null,
                null, note, 0, null) with
            {
                Unavailable = true,
            };
        }

        // Takes the larger of the stored count and the loaded list size; a stored count of 3 with
        // 2 loaded attachments shows 3.
        var attachmentCount = Math.Max(email.AttachmentCount, email.Attachments.Count);
        var thr = MailConfirmCard.ThreadOf(email);
        var card = MailConfirmCard.ForSend(MailSendVia.Forward, to, null, null,
            ForwardSubjectOf(email.Subject), note, attachmentCount, thr);
        // The sender shown on the card is the raw accountEmail parameter, not the owner of the
        // resolved email.
        card.SenderAccount = McpParams.String(p, "accountEmail");
        // The note and the original body travel together, split by a unit
        // separator.
        card.ExecBody   = note + "\u001F" + email.BodyPlain;
        card.ExecTarget = email.Id;
        // No digest is computed when the stored count exceeds the loaded list, because the loaded
        // references would not cover every attachment. For example, a count of 3 with 2 loaded
        // gives null, while 2 and 2 gives a digest.
        card.AttachmentDigest = (attachmentCount > email.Attachments.Count) ? null
            : await MailConfirmCard.DigestAttachmentsAsync(
                MailConfirmCard.RefsOf(email.Id, email.Attachments));
        return card;
    }

    // Strips a bold-marked subject down to its inner text, then applies the
    // forward prefix.
    internal static string ForwardSubjectOf(string? subjectLine)
    {
        // A null subject becomes empty, so the regex and the forward prefix still run.
        var subject = subjectLine ?? string.Empty;
        // The non-greedy match keeps only the first bold span: "**A** and **B**" yields "A". A
        // subject with no bold span is used whole.
        var m = Regex.Match(subject, @"\*\*(.+?)\*\*");
        if (m.Success) subject = m.Groups[1].Value;
        return ReplyForwardTool.ForwardSubject(subject);
    }
}

/// <summary>
/// Passes a free-text prompt to the AI composer and returns the generated text under composedBody.
/// </summary>
public sealed class ComposeWithAITool : McpToolBase
{
    private readonly IMcpServices _s;
    public ComposeWithAITool(IMcpServices s) => _s = s;
    public override string Name        => "compose_with_ai";
    public override string Description => "Generates an email body using AI";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["prompt"]    = new(McpParamType.String, "Writing instruction prompt",            Required: true),
        ["model"]     = new(McpParamType.String, "AI model (default: selected model)"),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Only a missing prompt throws; an empty string is passed through to the composer.
        var prompt = McpParams.String(p, "prompt") ?? throw McpToolException.MissingParameter("prompt");

        if (_s.AiComposer == null) return McpToolResult.Fail("The AI composition service is unavailable");
        var body = await _s.AiComposer.RequestCompositionAsync(prompt);

        // A null or empty reply from the composer is reported as a failure rather than as an empty
        // body.
        return string.IsNullOrEmpty(body)
            ? McpToolResult.Fail("AI composition failed")
            : McpToolResult.Ok(new Dictionary<string, object?> { ["composedBody"] = body });
    }
}

// ── UI control (Workflow) ───────────────────────────────────────

public sealed class McpOpenWorkflowTool : McpToolBase
{
    private readonly IMcpServices _s;
    public McpOpenWorkflowTool(IMcpServices s) => _s = s;
    public override string Name        => "open_workflow";
    public override string Description => "Opens and displays a specific workflow on screen. Optionally navigates to a specific tab (canvas, database, documents).";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"] = new(McpParamType.String, "ID (UUID) or name of the workflow to open",                                    Required: true),
        ["tab"]         = new(McpParamType.String, "Tab to navigate to: canvas, database, documents (default: canvas). Triggers and schedule are edited on the canvas, not a separate tab."),
    };

    // Ambiguity refusal: when the name matches more than one workflow the tool must
    // NOT guess and open an arbitrary one — it returns the candidates so the agent can
    // ask_user and re-call with the exact chosen id. A non-existent name still falls
    // through to the normal not-found envelope; a unique name still resolves via
    // FetchByIdOrNameAsync.
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var workflowId = McpParams.String(p, "workflow_id");
        // Only an absent value fails here; a blank one is trimmed and then looked up like any
        // other name.
        if (workflowId == null) return McpToolResult.Fail("workflow_id is required");

        if (_s.Workflows == null) return McpToolResult.Fail("Workflow store is unavailable");
        var trimmed = workflowId.Trim();
        // All workflows are loaded first so that same-named entries can be counted before
        // resolving.
        var matches = await _s.Workflows.FetchAllAsync();

        // Exact id wins outright. Only a NAME that collides with several (and
        // matches no id) is ambiguous and refused.
        var byId = matches.Any(w => w.Id == trimmed);
        // The id test is an exact, case-sensitive match, while the name test below ignores case.
        if (!byId)
        {
            var named = matches.Where(w => string.Equals(w.Name, trimmed, StringComparison.OrdinalIgnoreCase)).ToList();
            // A single match or no match is left to FetchByIdOrNameAsync below; only two or more
            // same-named workflows are refused.
            if (named.Count > 1)
            {
                // Each candidate carries its id, node count and update time so the user can tell
                // them apart. updated_at is rendered in UTC with the invariant culture, so its
                // format does not depend on the machine's locale.
                var candidates = named.Select(w => new Dictionary<string, object?>
                {
                    ["id"]         = w.Id,
                    ["name"]       = w.Name,
                    ["node_count"] = w.Nodes.Count,
                    ["updated_at"] = w.UpdatedAt.ToUniversalTime()
                                        .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                                            CultureInfo.InvariantCulture),
                }).ToList();
                string candidatesJson;
                try
                {
                    // Relaxed escaping keeps non-ASCII names readable in the message. If
                    // serialization throws, the list falls back to "[]" and the refusal is still
                    // returned.
                    candidatesJson = JsonSerializer.Serialize(candidates,
                        new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                }
                catch { candidatesJson = "[]"; }
                return McpToolResult.Fail(
                    $"Ambiguous workflow name \"{trimmed}\": {named.Count} workflows share this name. " +
                    $"Do NOT guess or open one arbitrarily. Present these candidates to the user with " +
                    $"ask_user (use each candidate's id as the choice id), then re-call open_workflow " +
                    $"with the exact id the user picks. Candidates: {candidatesJson}");
            }
        }

        // Reached for an id match or at most one name match; this lookup decides which record is
        // returned.
        var def = await _s.Workflows.FetchByIdOrNameAsync(trimmed);
        if (def == null)
        {
            // The untrimmed input is handed to the not-found helper.
            return await McpResolve.WorkflowNotFoundAsync(_s, workflowId);
        }

        // The tab is not validated here, unlike in switch_tab, so an unknown value is passed to
        // navigation and echoed in the message unchanged.
        var tab = McpParams.String(p, "tab") ?? "canvas";
        // With no navigation service the call still returns Ok with the workflow details.
        _s.Navigation?.NavigateToWorkflow(def.Id, tab);

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"]   = def.Id,
            ["workflow_name"] = def.Name,
            ["node_count"]    = def.Nodes.Count,
            ["tab"]           = tab,
            ["message"]       = $"Opened workflow \"{def.Name}\" (id: {def.Id}) on the {TabDisplayName(tab)} tab",
        });
    }

    // Friendly UI label for a tab id; unknown ids pass through unchanged.
    private static string TabDisplayName(string tab) => tab switch
    {
        "canvas"    => "Canvas",
        "database"  => "Database",
        "documents" => "Documents",
        _           => tab,
    };
}

/// <summary>
/// Switches the tab on the workflow screen after checking the requested name against a fixed list
/// of three.
/// </summary>
public sealed class McpSwitchTabTool : McpToolBase
{
    private readonly IMcpServices _s;
    public McpSwitchTabTool(IMcpServices s) => _s = s;
    public override string Name        => "switch_tab";
    public override string Description => "Switches the tab in the workflow screen. Navigates between Canvas (node editing — also where triggers and schedule are configured), Database (spreadsheet), and Documents tabs. If no workflow is selected, the first workflow is automatically selected.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["tab"] = new(McpParamType.String, "Tab to navigate to: canvas, database, documents", Required: true),
    };

    public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var tab = McpParams.String(p, "tab");
        if (tab == null) return Task.FromResult(McpToolResult.Fail("tab is required"));

        var validTabs = new[] { "canvas", "database", "documents" };
        // Contains is an exact, case-sensitive match here, so "Canvas" is rejected while "canvas"
        // is accepted.
        if (!validTabs.Contains(tab))
            return Task.FromResult(McpToolResult.Fail($"Invalid tab: {tab}. Available: {string.Join(", ", validTabs)}"));

        // With no navigation service the call still reports that the tab was switched.
        _s.Navigation?.SwitchTab(tab);

        var displayName = tab switch
        {
            "canvas"    => "Canvas",
            "database"  => "Database",
            "documents" => "Documents",
            _           => tab,
        };

        return Task.FromResult(McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["tab"]     = tab,
            ["message"] = $"Switched to the {displayName} tab",
        }));
    }
}

/// <summary>
/// Reports the open workflow and active tab as the agent screen sees them, along with a capped
/// listing of stored workflows.
/// </summary>
public sealed class McpGetCurrentViewTool : McpToolBase
{
    private readonly IMcpServices _s;
    public McpGetCurrentViewTool(IMcpServices s) => _s = s;
    public override string Name        => "get_current_view";
    public override string Description => "Retrieves information about the currently open workflow and the active tab.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // A missing workflow store yields an empty list rather than a failure, so the view can
        // still be reported.
        var allWorkflows = _s.Workflows == null
            ? Array.Empty<WorkflowDefinition>()
            : (await _s.Workflows.FetchAllAsync()).ToArray();

        // Current workflow as the screen knows it right now (what the canvas
        // is showing), not just the first row in the list.  Names are carried
        // alongside because an unsaved canvas workflow may not be in the
        // persisted list yet.
        string? currentId = _s.AgentScreen?.CurrentWorkflowId;
        string? currentName = _s.AgentScreen?.CurrentWorkflowName;
        // Falls back to canvas when there is no screen service or it reports no active tab.
        var currentTab = _s.AgentScreen?.CurrentActiveTab ?? "canvas";

        // current stays null when the open workflow is not in the stored list, for example an
        // unsaved one; its details then come from the screen.
        var current = allWorkflows.FirstOrDefault(w => w.Id == currentId);
        // workflow_count counts every stored workflow, but workflows lists only the first 10. For
        // example, 25 stored workflows give a count of 25 and ten entries.
        var result = new Dictionary<string, object?>
        {
            ["active_tab"]      = currentTab,
            ["workflow_count"]  = allWorkflows.Length,
            ["workflows"] = allWorkflows.Take(10).Select(w => new Dictionary<string, object?>
            {
                ["id"] = w.Id, ["name"] = w.Name,
                ["is_enabled"] = w.IsEnabled, ["node_count"] = w.Nodes.Count,
            }).ToList(),
            ["available_tabs"]  = new List<object> { "canvas", "database", "documents" },
            // Steers the model away from wasted re-read/re-list calls: the answer for "which
            // workflow is open?" is right here, not behind another tool round trip.
            ["hint"]            = "This is the current view. If current_workflow is present, that workflow is already open — do NOT re-open or re-list to verify. Use open_workflow only to open a DIFFERENT workflow, or switch_tab to change tabs.",
        };
        if (currentId != null)
        {
            // The name is taken from the screen first, then from the stored record, then left
            // empty; node_count is 0 when the workflow is not stored.
            result["current_workflow"] = new Dictionary<string, object?>
            {
                ["id"]         = currentId,
                ["name"]       = currentName ?? current?.Name ?? "",
                ["node_count"] = current?.Nodes.Count ?? 0,
            };
        }
        else
        {
            result["current_workflow"] = null;
            // The general hint set above is replaced when no workflow is open.
            result["hint"] = "No workflow is currently open. Use open_workflow to open one; the list above shows the available workflows.";
        }

        return McpToolResult.Ok(result);
    }
}

// ── Resource ────────────────────────────────────────────────────

public sealed class MCPListResourcesTool : McpToolBase
{
    public override string Name        => "list_resources";
    public override string Description => "Returns the list of available MCP data resources. Each resource is identified by a URI, and its data can be fetched with read_resource.";

    // Static catalog — a pure description of the available resources.
    private static readonly List<Dictionary<string, object?>> Catalog = new()
    {
        new() { ["uri"] = "lanrera://emails/recent",                 ["name"] = "Recent emails",    ["description"] = "Snapshot list of recently received emails", ["mimeType"] = "application/json" },
        new() { ["uri"] = "lanrera://drafts",                        ["name"] = "Drafts",           ["description"] = "List of saved drafts (newest first). params: {accountEmail?: string, limit?: int, query?: string}. Response: {count, totalBeforeLimit, accountEmails: [list of associated accounts], drafts: [{draftId, accountEmail, to, subject, preview, savedAt}]}. Usage: (1) If the result has exactly one draft, send it immediately with send_email(draftId=..., accountEmail=...). (2) If the drafts span two or more accountEmail values, you **must** first confirm the account via ask_user(single_select), then pick a draft from that account. (3) If you only need a specific account, narrow it down ahead of time with the accountEmail parameter.", ["mimeType"] = "application/json" },
        new() { ["uri"] = "lanrera://workflows",                     ["name"] = "Workflows",        ["description"] = "The user's full list of workflows", ["mimeType"] = "application/json" },
        new() { ["uri"] = "lanrera://contacts",                      ["name"] = "Contacts",         ["description"] = "The user's contact list", ["mimeType"] = "application/json" },
        new() { ["uri"] = "lanrera://accounts",                      ["name"] = "Email accounts",   ["description"] = "List of connected email accounts", ["mimeType"] = "application/json" },
        new() { ["uri"] = "lanrera://workflow/{workflow_id}/sheets", ["name"] = "Data sheets",      ["description"] = "List of data sheets for a workflow", ["mimeType"] = "application/json" },
    };

    /// <summary>
    /// Takes no parameters.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>();

    /// <summary>
    /// Returns the shared static Catalog instance on every call, so count is always its six
    /// entries.
    /// </summary>
    public override Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var result = new Dictionary<string, object?>
        {
            ["count"]     = Catalog.Count,
            ["resources"] = Catalog,
        };
        return Task.FromResult(McpToolResult.Ok(result));
    }
}
