/*
 * Serves read requests for named resources by matching the URI exactly against a fixed set, then
 * handing off to one fetcher per resource. Each fetcher first checks that its backing service on
 * _s is present and fails with a message if it is not. It then queries that service and wraps the
 * rows as dictionaries under a "count" plus list result. The optional "params" object carries
 * per-resource limits and filters. The sheets URI is the only pattern match: its workflow id is
 * cut from the middle of the URI, or taken from params, and resolved through _resolve before its
 * sheets are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Reads an MCP resource (data source) by URI.
/// </summary>
public sealed class MCPReadResourceTool : McpToolBase
{
    /// <summary>
    /// Service bundle whose members may each be null; every fetcher checks only the member it uses,
    /// so one missing service does not block the other resources.
    /// </summary>
    private readonly IMcpServices _s;
    /// <summary>
    /// Used only by FetchSheets to turn the raw workflow id text into a resolved workflow.
    /// </summary>
    private readonly McpResolve _resolve;

    public MCPReadResourceTool(IMcpServices s, McpResolve resolve)
    {
        _s = s;
        _resolve = resolve;
    }

    public override string Name => "read_resource";

    public override string Description =>
        "Reads an MCP data resource identified by a URI. Supports " +
        "lanrera://emails/recent, lanrera://workflows, lanrera://contacts, lanrera://accounts, and lanrera://workflow/{workflow_id}/sheets.";

    /// <summary>
    /// Built as a new dictionary on each access, so callers cannot alter a shared schema.
    /// </summary>
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema =>
        new Dictionary<string, McpParamDef>
        {
            ["uri"] = new McpParamDef(McpParamType.String, "Resource URI (e.g. lanrera://emails/recent)", Required: true),
            ["params"] = new McpParamDef(
                McpParamType.Object,
                "Optional per-resource parameters (e.g. {\"limit\": 20})",
                Required: false)
        };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var uri = McpParams.String(p, "uri");
        // A missing uri fails before any service is touched.
        if (uri is null) return McpToolResult.Fail("The uri parameter is required");

        // An absent params object becomes an empty dictionary, so every fetcher can read optional
        // keys without its own null check.
        IReadOnlyDictionary<string, object?> extra = McpParams.Dict(p, "params") ?? new Dictionary<string, object?>();

        // Matching uses exact ordinal equality, so a trailing slash or any added suffix falls
        // through to the unsupported-URI failure.
        if (uri == "lanrera://emails/recent") return await FetchRecentEmails(extra);
        if (uri == "lanrera://drafts") return await FetchDrafts(extra);
        if (uri == "lanrera://workflows") return await FetchWorkflows();
        if (uri == "lanrera://contacts") return await FetchContacts(extra);
        if (uri == "lanrera://accounts") return await FetchAccounts();
        // The URI test repeats inside ExtractWorkflowId, which still returns null when nothing
        // sits between prefix and suffix; FetchSheets then falls back to params.workflow_id.
        if (uri.StartsWith("lanrera://workflow/", StringComparison.Ordinal) &&
            uri.EndsWith("/sheets", StringComparison.Ordinal))
            return await FetchSheets(ExtractWorkflowId(uri), extra);

        return McpToolResult.Fail($"Unsupported resource URI: {uri}");
    }

    private async Task<McpToolResult> FetchRecentEmails(IReadOnlyDictionary<string, object?> extra)
    {
        if (_s.MailRead is null)
            return McpToolResult.Fail("Mail read service is unavailable");

        // Defaults to 50 and is capped at 5000 (9000 gives 5000); there is no lower bound, so zero
        // or a negative value reaches the service unchanged.
        var limit = Math.Min(McpParams.Int(extra, "limit") ?? 50, 5000);
        // Filters run after the fetch, so the returned count can be smaller than limit.
        IEnumerable<McpMailOverviewEntry> overview = await _s.MailRead.FetchMailOverviewAsync(limit);

        // Optional filters
        var sender = McpParams.String(extra, "sender");
        // An empty sender is treated as no filter.
        if (!string.IsNullOrEmpty(sender))
            overview = overview.Where(e => e.SenderEmail.Contains(sender, StringComparison.OrdinalIgnoreCase));

        var searchText = McpParams.String(extra, "searchText");
        // searchText matches either subject or sender email, ignoring case, and is combined with
        // the sender filter as a further narrowing.
        if (!string.IsNullOrEmpty(searchText))
            overview = overview.Where(e =>
                e.Subject.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                e.SenderEmail.Contains(searchText, StringComparison.OrdinalIgnoreCase));

        // "id" and "senderName" keys appear only when those values are non-null, so consumers must
        // treat them as optional.
        var items = overview.Select(entry =>
        {
            var d = new Dictionary<string, object?>
            {
                ["subject"] = entry.Subject,
                ["senderEmail"] = entry.SenderEmail,
                ["inbox"] = entry.Inbox,
                ["isRead"] = entry.IsRead,
                ["hasAttachments"] = entry.HasAttachments
            };
            if (entry.Id != null) d["id"] = entry.Id;
            if (entry.SenderName != null) d["senderName"] = entry.SenderName;
            return d;
        }).ToList();

        // The list is materialized once, so "count" always equals the length of "emails".
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = items.Count,
            ["emails"] = items
        });
    }

    private async Task<McpToolResult> FetchWorkflows()
    {
        if (_s.Workflows is null)
            return McpToolResult.Fail("Workflow store is unavailable");

        var workflows = await _s.Workflows.FetchAllAsync();

        // Only summary fields are returned, with nodes reduced to their count.
        var items = workflows.Select(w => new Dictionary<string, object?>
        {
            ["id"] = w.Id,
            ["name"] = w.Name,
            ["isEnabled"] = w.IsEnabled,
            ["nodeCount"] = w.Nodes.Count
        }).ToList();

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = items.Count,
            ["workflows"] = items
        });
    }

    private async Task<McpToolResult> FetchContacts(IReadOnlyDictionary<string, object?> extra)
    {
        if (_s.Contacts is null)
            return McpToolResult.Fail("Contact service is unavailable");

        // A missing query becomes an empty string and the limit defaults to 20, with no cap
        // applied here.
        var query = McpParams.String(extra, "query") ?? "";
        var limit = McpParams.Int(extra, "limit") ?? 20;
        var contacts = await _s.Contacts.SearchContactsAsync(query, limit);

        var items = contacts.Select(c =>
        {
            var d = new Dictionary<string, object?>
            {
                ["email"] = c.Email,
                ["messageCount"] = c.MessageCount
            };
            if (c.DisplayName != null) d["displayName"] = c.DisplayName;
            return d;
        }).ToList();

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = items.Count,
            ["contacts"] = items
        });
    }

    private async Task<McpToolResult> FetchAccounts()
    {
        // Account addresses come from the mail read service, so its absence fails this resource
        // too.
        if (_s.MailRead is null)
            return McpToolResult.Fail("Account service is unavailable");

        // Ordinal sorting gives a stable order across calls; each address is wrapped as an {email}
        // object.
        var emails = (await _s.MailRead.GetAccountEmailsAsync()).OrderBy(e => e, StringComparer.Ordinal).ToList();
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = emails.Count,
            ["accounts"] = emails.Select(a => new Dictionary<string, object?> { ["email"] = a }).ToList()
        });
    }

    private async Task<McpToolResult> FetchSheets(string? workflowId, IReadOnlyDictionary<string, object?> extra)
    {
        // An id taken from the URI wins over params.workflow_id.
        var wfIdRaw = workflowId ?? McpParams.String(extra, "workflow_id");
        if (string.IsNullOrEmpty(wfIdRaw))
            return McpToolResult.Fail("workflow_id is required (include it in the URI or pass it via params)");
        if (_s.DataSheets is null)
            return McpToolResult.Fail("Data sheet store is unavailable");

        var wf = await _resolve.WorkflowAsync(wfIdRaw);
        // An unresolved id returns the resolver's own not-found result rather than a generic
        // failure.
        if (wf is null) return await McpResolve.WorkflowNotFoundAsync(_s, wfIdRaw);

        // Sheets are loaded with the resolved Id, not the raw text the caller passed.
        var sheets = await _s.DataSheets.LoadAllSheetsAsync(wf.Value.Id);
        var items = sheets.Select(sheet => new Dictionary<string, object?>
        {
            ["id"] = sheet.Id,
            ["name"] = sheet.Name,
            ["column_count"] = sheet.Columns.Count,
            ["row_count"] = sheet.Rows.Count
        }).ToList();

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = items.Count,
            ["sheets"] = items
        });
    }

    private async Task<McpToolResult> FetchDrafts(IReadOnlyDictionary<string, object?> extra)
    {
        if (_s.MailRead is null)
            return McpToolResult.Fail("Draft read service is unavailable");

        var account = McpParams.String(extra, "accountEmail");
        // An empty account string is passed on as null.
        if (string.IsNullOrEmpty(account)) account = null;

        // Clamped to 1..50 with a default of 10: 0 gives 1, 80 gives 50.
        var limit = Math.Min(Math.Max(McpParams.Int(extra, "limit") ?? 10, 1), 50);
        var query = McpParams.String(extra, "query");
        // The query is lowercased once here, and each row's subject and preview are lowercased
        // below, giving a case-insensitive match.
        query = string.IsNullOrEmpty(query) ? null : query.ToLowerInvariant();

        // A fixed batch of 50 is always fetched, whatever the limit, so query filtering and
        // sorting work over that batch; totalBeforeLimit counts only matches within it.
        var drafts = (await _s.MailRead.FetchDraftsAsync(account, 50)).ToList();

        if (query != null)
        {
            drafts = drafts.Where(row =>
            {
                var s = (McpParams.AsString(McpParams.GetValueOrDefault(row, "subject")) ?? "").ToLowerInvariant();
                var p = (McpParams.AsString(McpParams.GetValueOrDefault(row, "preview")) ?? "").ToLowerInvariant();
                return s.Contains(query) || p.Contains(query);
            }).ToList();
        }

        // Rows without savedAt sort as an empty string and therefore land last in this descending
        // ordinal order.
        drafts = drafts.OrderByDescending(r => McpParams.AsString(McpParams.GetValueOrDefault(r, "savedAt")) ?? "", StringComparer.Ordinal).ToList();
        var limited = drafts.Take(limit).ToList();

        // Account emails are gathered only from the returned page, not from the whole batch.
        var distinct = limited
            .Select(r => McpParams.AsString(McpParams.GetValueOrDefault(r, "accountEmail")))
            .Where(a => a != null)
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .OrderBy(a => a, StringComparer.Ordinal)
            .ToList();

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["count"] = limited.Count,
            ["totalBeforeLimit"] = drafts.Count,
            ["accountEmails"] = distinct,
            ["drafts"] = limited
        });
    }

    private static string? ExtractWorkflowId(string uri)
    {
        // lanrera://workflow/{id}/sheets
        if (!uri.StartsWith("lanrera://workflow/", StringComparison.Ordinal) ||
            !uri.EndsWith("/sheets", StringComparison.Ordinal))
            return null;

        var start = "lanrera://workflow/".Length;
        var end = uri.Length - "/sheets".Length;
        if (start >= end) return null;

        // Everything between prefix and suffix is kept, slashes included.
        return uri[start..end];
    }
}
