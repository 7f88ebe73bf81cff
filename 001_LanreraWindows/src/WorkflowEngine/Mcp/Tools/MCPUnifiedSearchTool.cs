/*
 * Runs one keyword search across up to eight data domains and returns a dictionary keyed by
 * domain, plus the original query. ExecuteAsync picks the requested scopes and runs one local
 * "arm" function per domain, one after another, through ArmAsync. ArmAsync stores each arm's
 * result, or a placeholder with an error note if the arm throws. The workflows, sheets and
 * documents arms share a single workflow list that is loaded on first use. Emails and contacts are
 * filtered by their services. The other arms filter in memory against the lower-cased query, using
 * CalendarSearchMatches and IsoUtc for calendar events.
 */
using System.Globalization;
using Serilog;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>Searches all domains (emails, workflows, sheets, documents, contacts, calendar, orgs, insights). Each domain is searched in turn; an exception degrades only that domain's result.</summary>
public sealed class MCPUnifiedSearchTool(IMcpServices s) : McpToolBase
{
    public override string Name => "search_all";
    public override string Description => "Searches emails, workflows, data sheets, documents, contacts, calendar events, organizations, and insights all at once. Performs a cross-cutting keyword search across all data.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["query"] = new(McpParamType.String, "Search keyword", Required: true),
        ["scope"] = new(McpParamType.StringArray, "Search scope: emails, workflows, sheets, documents, contacts, calendar, organizations, insights (default: all)"),
    };

    /// <summary>
    /// Used when the caller sends no scope array or an empty one. Scope names are compared by
    /// exact, case-sensitive equality, so a name not in this list matches no arm and is silently
    /// ignored.
    /// </summary>
    internal static readonly string[] DefaultScopes = ["emails", "workflows", "sheets", "documents", "contacts", "calendar", "organizations", "insights"];

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var query = McpParams.String(p, "query");
        if (string.IsNullOrWhiteSpace(query)) return McpToolResult.Fail("A search query is required");
        // An empty "scope" array counts as absent and falls back to all eight scopes.
        var scopes = McpParams.StringArray(p, "scope") is { Count: > 0 } list ? list : DefaultScopes;

        // When more than 4 domains run, each arm's result count is reduced (10 → 5) to keep the aggregated payload roughly constant.
        var perScope = scopes.Count > 4 ? 5 : 10;
        // Only the in-memory arms compare against this lower-cased copy. Emails and contacts pass
        // the original query text to their services.
        var lower = query.ToLowerInvariant();
        // A domain whose scope was not requested, or whose service is null, gets no key at all
        // rather than an empty result.
        var results = new Dictionary<string, object?> { ["query"] = query };

        // The services are read once into locals that the local functions below capture. Each
        // function uses "!" on them, relying on the null check made before its arm is started.
        var mailRead = s.MailRead;
        var workflowStore = s.Workflows;
        var dataSheets = s.DataSheets;
        var documentStore = s.DocumentStore;
        var contactsSvc = s.Contacts;
        var calendarSvc = s.Calendar;
        var insightsSvc = s.Insights;

        // Lazy once-only workflow load per run — if multiple arms (sheets + documents) request the same store, only one FetchAllAsync call.
        IReadOnlyList<WorkflowEngine.Core.WorkflowDefinition>? loadedWorkflows = null;

        // Each back-end runs in turn; an exception degrades only that domain's result (empty items plus an error note) instead of dropping the whole search.
        if (scopes.Contains("emails") && mailRead is not null)
        {
            // Arms are awaited one at a time, so results and loadedWorkflows are never touched
            // concurrently.
            await ArmAsync("emails", SearchEmailsAsync);
        }

        if (scopes.Contains("workflows") && workflowStore is not null)
        {
            await ArmAsync("workflows", SearchWorkflowsAsync);
        }

        // Sheets are loaded per workflow id, so this arm also needs the workflow store.
        if (scopes.Contains("sheets") && dataSheets is not null && workflowStore is not null)
        {
            await ArmAsync("sheets", SearchSheetsAsync);
        }

        if (scopes.Contains("documents") && documentStore is not null && workflowStore is not null)
        {
            await ArmAsync("documents", SearchDocumentsAsync);
        }

        if (scopes.Contains("contacts") && contactsSvc is not null)
        {
            await ArmAsync("contacts", SearchContactsAsync);
        }

        if (scopes.Contains("calendar") && calendarSvc is not null)
        {
            await ArmAsync("calendar", SearchCalendarAsync);
        }

        // Organizations come from the contacts service, so no separate service is checked.
        if (scopes.Contains("organizations") && contactsSvc is not null)
        {
            await ArmAsync("organizations", SearchOrganizationsAsync);
        }

        if (scopes.Contains("insights") && insightsSvc is not null)
        {
            await ArmAsync("insights", SearchInsightsAsync);
        }

        // Succeeds even if every arm failed or none ran; failures show only as per-domain "error"
        // entries.
        return McpToolResult.Ok(results);

        // Catches any exception from an arm, including one from the shared workflow load, and
        // replaces that domain with count 0, empty items and a fixed error message. The exception
        // itself is only logged.
        async Task ArmAsync(string key, Func<Task<Dictionary<string, object?>>> body)
        {
            try
            {
                results[key] = await body();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[search_all] {Arm} arm 실패 — 해당 도메인만 강등하고 나머지는 그대로 반환", key);
                results[key] = new Dictionary<string, object?>
                {
                    ["count"] = 0,
                    ["items"] = new List<Dictionary<string, object?>>(),
                    ["error"] = "This domain could not be searched in this run.",
                };
            }
        }

        // Loads all workflows once per run and caches them for later arms (sheets and documents both need them).
        async Task<IReadOnlyList<WorkflowEngine.Core.WorkflowDefinition>> LoadWorkflowsOnceAsync()
        {
            // The cache is set only after a successful fetch, so if FetchAllAsync throws, the next
            // arm that needs workflows tries again.
            if (loadedWorkflows is not null) return loadedWorkflows;
            var list = await workflowStore!.FetchAllAsync(CancellationToken.None);
            loadedWorkflows = list;
            return list;
        }

        async Task<Dictionary<string, object?>> SearchEmailsAsync()
        {
            var searchQuery = new McpEmailSearchQuery { BroadQuery = query, Limit = perScope };
            // The mail service does the matching and applies the perScope limit, so count here is
            // at most what the service returns.
            var emails = await mailRead!.FetchEmailSnapshotsAsync(searchQuery, CancellationToken.None);
            // The search submission and the number of visible results are recorded together.
            try
            {
                // Sensor failures are swallowed so that recording never fails the email arm. Only
                // the exception type name is logged.
                SearchActionSensor.Submitted("mcp_agent", "global_search");
                SearchActionSensor.Visible(emails.Count, "mcp_agent", "global_search", "all", null);
            }
            catch (Exception ex)
            {
                Log.Debug("[search_all] 검색 기록 실패 code={Code}", ex.GetType().Name);
            }

            return new Dictionary<string, object?>
            {
                ["count"] = emails.Count,
                ["items"] = emails.Select(s => new Dictionary<string, object?>
                {
                    ["id"] = s.Id ?? "",
                    ["subject"] = s.Subject ?? "",
                    ["sender"] = s.Email ?? "",
                }).ToList(),
            };
        }

        async Task<Dictionary<string, object?>> SearchWorkflowsAsync()
        {
            var all = await LoadWorkflowsOnceAsync();
            // Matches on the workflow name or any node name, case-insensitively. For example,
            // "Invoice" matches a node named "Send INVOICE".
            var matches = all.Where(w =>
                w.Name.ToLowerInvariant().Contains(lower) ||
                w.Nodes.Any(n => n.Name.ToLowerInvariant().Contains(lower))).ToList();
            // count is the full number of matches, while items holds at most the first 10 in store
            // order.
            return new Dictionary<string, object?>
            {
                ["count"] = matches.Count,
                ["items"] = matches.Take(10).Select(w => new Dictionary<string, object?>
                {
                    ["id"] = w.Id,
                    ["name"] = w.Name,
                    ["node_count"] = w.Nodes.Count,
                }).ToList(),
            };
        }

        async Task<Dictionary<string, object?>> SearchSheetsAsync()
        {
            var sheetResults = new List<Dictionary<string, object?>>();
            var workflows = await LoadWorkflowsOnceAsync();
            foreach (var wf in workflows)
            {
                // This makes one LoadAllSheetsAsync call per workflow. Each sheet is then scanned
                // in memory: its name, every column name and every cell value of every row.
                var wfSheets = await dataSheets!.LoadAllSheetsAsync(wf.Id, CancellationToken.None);
                foreach (var sheet in wfSheets)
                {
                    var nameMatches = sheet.Name.ToLowerInvariant().Contains(lower);
                    var columnMatches = sheet.Columns.Any(c => c.Name.ToLowerInvariant().Contains(lower));
                    var cellMatches = sheet.Rows.Any(r => r.Cells.Values.Any(v => v.ToLowerInvariant().Contains(lower)));

                    // A sheet is added at most once, even when its name, columns and cells all
                    // match.
                    if (nameMatches || columnMatches || cellMatches)
                        sheetResults.Add(new Dictionary<string, object?>
                        {
                            ["id"] = sheet.Id,
                            ["name"] = sheet.Name,
                            ["workflow"] = wf.Name,
                            ["workflow_id"] = wf.Id,
                            ["row_count"] = sheet.Rows.Count,
                            ["column_count"] = sheet.Columns.Count,
                        });
                }
            }
            // count covers all matching sheets across workflows; items keeps the first 10.
            return new Dictionary<string, object?> { ["count"] = sheetResults.Count, ["items"] = sheetResults.Take(10).ToList() };
        }

        async Task<Dictionary<string, object?>> SearchDocumentsAsync()
        {
            var docs = new List<Dictionary<string, object?>>();
            var workflows = await LoadWorkflowsOnceAsync();
            foreach (var wf in workflows)
            {
                var wfDocs = await documentStore!.ListDocumentsAsync(wf.Id, CancellationToken.None);
                // A document matches on its title or its full content, case-insensitively.
                docs.AddRange(wfDocs.Where(d => d.Title.ToLowerInvariant().Contains(lower) || d.Content.ToLowerInvariant().Contains(lower))
                    .Select(doc => new Dictionary<string, object?>
                    {
                        ["id"] = MCPListDocumentsTool.DocumentId(doc),
                        ["title"] = doc.Title,
                        ["workflow"] = wf.Name,
                        ["type"] = MCPListDocumentsTool.TypeDisplay(doc.Type),
                    }));
            }
            return new Dictionary<string, object?> { ["count"] = docs.Count, ["items"] = docs.Take(10).ToList() };
        }

        async Task<Dictionary<string, object?>> SearchContactsAsync()
        {
            // The contacts service does the matching with the original query and the perScope
            // limit.
            var contacts = await contactsSvc!.SearchContactsAsync(query, perScope, CancellationToken.None);
            return new Dictionary<string, object?>
            {
                ["count"] = contacts.Count,
                ["items"] = contacts.Select(c =>
                {
                    var item = new Dictionary<string, object?>
                    {
                        ["email"] = c.Email,
                        ["messageCount"] = c.MessageCount,
                    };
                    // displayName is left out entirely, rather than set to null, when the contact
                    // has none.
                    if (c.DisplayName is not null) item["displayName"] = c.DisplayName;
                    return item;
                }).ToList(),
            };
        }

        async Task<Dictionary<string, object?>> SearchCalendarAsync()
        {
            // Events are fetched for a window from one year before now to one year after, and only
            // matching events in that window are searched.
            var now = DateTime.UtcNow;
            var from = now.AddYears(-1);
            var to = now.AddYears(1);
            var events = await calendarSvc!.FetchEventsAsync(from, to, CancellationToken.None);
            var matches = events.Where(e => CalendarSearchMatches(e, lower)).ToList();
            // count is every match, and truncated is true when that exceeds perScope. Items are
            // ordered by distance from now in either direction, with ties broken by ordinal Id.
            // For example, at noon an event at 10:00 (2 h away) comes before one at 15:00 (3 h
            // away).
            return new Dictionary<string, object?>
            {
                ["count"] = matches.Count,
                ["truncated"] = matches.Count > perScope,
                ["window"] = new Dictionary<string, object?> { ["from"] = IsoUtc(from), ["to"] = IsoUtc(to) },
                ["items"] = matches.OrderBy(e => Math.Abs((e.Start - now).Ticks), Comparer<long>.Default).ThenBy(e => e.Id, StringComparer.Ordinal).Take(perScope)
                    .Select(e => new Dictionary<string, object?>
                    {
                        ["id"] = e.Id,
                        ["title"] = e.Title ?? "",
                        ["start"] = IsoUtc(e.Start),
                        ["end"] = IsoUtc(e.End),
                    }).ToList(),
            };
        }

        async Task<Dictionary<string, object?>> SearchOrganizationsAsync()
        {
            var all = await contactsSvc!.FetchOrganizationsAsync(CancellationToken.None);
            // Organizations match on name only; the member emails are counted but not searched.
            var matches = all.Where(o => o.Name.ToLowerInvariant().Contains(lower)).ToList();
            return new Dictionary<string, object?>
            {
                ["count"] = matches.Count,
                ["items"] = matches.Take(perScope).Select(o => new Dictionary<string, object?>
                {
                    ["id"] = o.Id,
                    ["name"] = o.Name,
                    ["memberCount"] = o.MemberEmails.Count,
                }).ToList(),
            };
        }

        async Task<Dictionary<string, object?>> SearchInsightsAsync()
        {
            // Only the latest insight's metadata is checked, so this arm returns at most one item.
            var meta = await insightsSvc!.FetchLatestInsightMetaAsync(CancellationToken.None);
            var matched = meta is not null && meta.Title.ToLowerInvariant().Contains(lower);
            var items = matched
                ? new List<Dictionary<string, object?>> { new()
                {
                    // The "!" is safe here because matched is true only when meta is non-null.
                    ["id"] = meta!.Id,
                    ["title"] = meta.Title,
                    ["createdAt"] = meta.CreatedAt.ToString("o"),
                    ["periodType"] = meta.PeriodType,
                    ["sectionCount"] = meta.SectionCount,
                }}
                : new List<Dictionary<string, object?>>();
            return new Dictionary<string, object?>
            {
                ["count"] = matched ? 1 : 0,
                ["items"] = items,
            };
        }
    }

    /// <summary>Whether a calendar event matches the already lower-cased query: title, note, location, or any attendee.</summary>
    internal static bool CalendarSearchMatches(McpCalendarBusySlot e, string lowercasedQuery)
    {
        // A null field is treated as an empty string and so never matches. The comparison is
        // ordinal because both sides are already lower-cased.
        bool C(string v) => (v ?? "").ToLowerInvariant().Contains(lowercasedQuery, StringComparison.Ordinal);
        if (C(e.Title) || C(e.Note) || C(e.Location)) return true;
        var people = e.People;
        // A null attendee list means no match on attendees; otherwise one matching entry is
        // enough.
        return people is not null && people.Any(C);
    }

    /// <summary>
    /// A Local value is converted to UTC. Unspecified and Utc values are only relabelled, with no
    /// shift. For example, Local 09:00 at UTC+9 gives 00:00Z, while Unspecified 09:00 gives 09:00Z.
    /// Fractional seconds are dropped by the format.
    /// </summary>
    internal static string IsoUtc(DateTime value) => (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc))
        .ToString(@"yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
