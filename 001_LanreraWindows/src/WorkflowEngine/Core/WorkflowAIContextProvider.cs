using Microsoft.EntityFrameworkCore;

using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Mcp;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Gathers the user's current canvas data (environment info like organizations, contacts, and mail
/// traffic statistics) and provides it to the AI as LLM prompt context.
///
/// The mail body is not included — only aggregate statistics, subjects and AI summaries.
/// </summary>
public sealed class WorkflowAIContextProvider
{
    private readonly PersistenceController _persistence;
    private readonly Func<IReadOnlyList<string>> _linkedEmails;

    /// <summary>내가 자주 연락하는 사람'을 추출하는 delegate.</summary>
    private readonly Func<Task<IReadOnlyList<ContactInfo>>>? _frequentContacts;

    /// <summary>사용자 환경의 '캘린더' 목록을 풀링하는 delegate (사이드바 캐시).</summary>
    private readonly Func<Task<IReadOnlyList<CalendarInfo>>>? _calendars;

    /// <summary>'데이터 시트(워크플로우 산출 데이터)' 목록을 풀링하는 delegate (사이드바 캐시).</summary>
    private readonly Func<Task<IReadOnlyList<DataSheetInfo>>>? _dataSheets;

    /// <summary>조직 + 멤버를 풀링하는 delegate (DB 쿼리).</summary>
    private readonly Func<Task<IReadOnlyList<OrganizationInfo>>>? _organizations;

    /// <param name="persistence">
    /// 계정별 메일 스토어를 여는 <see cref="PersistenceController"/>.
    /// </param>
    /// <param name="linkedEmails">연동된(감시 중인) 메일 계정 이메일 목록 delegate.</param>
    /// <param name="frequentContacts">자주 연락하는 사람을 풀링. null인 경우 생략.</param>
    /// <param name="calendars">연동된 캘린더 목록을 풀링. null인 경우 사이드바 캐시로 대체.</param>
    /// <param name="dataSheets">데이터 시트 목록을 풀링. null인 경우 생략.</param>
    /// <param name="organizations">조직 목록을 풀링. null인 경우 DB 쿼리로 대체.</param>
    public WorkflowAIContextProvider(
        PersistenceController persistence,
        Func<IReadOnlyList<string>> linkedEmails,
        Func<Task<IReadOnlyList<ContactInfo>>>? frequentContacts = null,
        Func<Task<IReadOnlyList<CalendarInfo>>>? calendars = null,
        Func<Task<IReadOnlyList<DataSheetInfo>>>? dataSheets = null,
        Func<Task<IReadOnlyList<OrganizationInfo>>>? organizations = null)
    {
        _persistence = persistence;
        _linkedEmails = linkedEmails;
        _frequentContacts = frequentContacts;
        _calendars = calendars;
        _dataSheets = dataSheets;
        _organizations = organizations;
    }

    /// <summary>
    /// Collects the environment context like organizations, contacts, and mail statistics and formats it into a string.
    /// This string is injected into the assistant prompt.
    /// </summary>
    public async Task<string> GatherUserContextAsync(CancellationToken ct = default)
    {
        // Blank entries are dropped here, so every later step in this method only opens stores for
        // non-empty account addresses.
        var emails = _linkedEmails().Where(e => !string.IsNullOrEmpty(e)).ToList();

        // Organizations are collected first so that the mail statistics can distinguish organization members
        var orgs = _organizations is not null
            ? await _organizations()
            : await FetchOrganizationsAsync(emails, ct);

        var contacts = _frequentContacts is not null
            ? await _frequentContacts()
            : Array.Empty<ContactInfo>();

        var senderStats = await FetchSenderStatisticsAsync(emails, orgs, ct);
        // Each account returns at most 500 rows, and the merged list is re-sorted by time before
        // being cut to 500, so the newest mail across all accounts is kept.
        var mailOverview = await FetchMailOverviewAsync(emails, 500, ct);

        var dataSheets = _dataSheets is not null
            ? await _dataSheets()
            : Array.Empty<DataSheetInfo>();

        // Calendars fall back to the sidebar cache read when no delegate is wired (no DB query needed).
        var calendars = _calendars is not null
            ? await _calendars()
            : FetchCachedCalendars();

        // The header line is always present, so the result is never empty even when no account or
        // data is available.
        var lines = new List<string>
        {
            "[User environment info — always use these actual values when configuring the workflow]",
        };

        if (emails.Count > 0)
            lines.Add($"My email accounts: {string.Join(", ", emails)}");

        if (orgs.Count > 0)
        {
            lines.Add("Organizations:");
            foreach (var org in orgs)
            {
                // At most 10 member addresses are listed per organization, to keep the prompt
                // short. An organization with no members says so explicitly.
                var members = org.MemberEmails.Count == 0
                    ? "No members"
                    : string.Join(", ", org.MemberEmails.Take(10));
                lines.Add($"  - \"{org.Name}\" (id: {org.Id}) — members: {members}");
            }
        }

        if (contacts.Count > 0)
        {
            lines.Add("Frequent contacts (aggregation period: cumulative over the entire linked period):");
            foreach (var c in contacts)
                lines.Add($"  - {c.DisplayName ?? c.Email} <{c.Email}> ({c.MessageCount} messages)");
        }

        if (calendars.Count > 0)
        {
            lines.Add("Available calendars (action_calendar.calendarCreateTargetCalendar must be one of these ids):");
            foreach (var cal in calendars)
                lines.Add($"  - id: {cal.CalendarId} | provider: {cal.Provider} | account: {cal.AccountEmail} | name: {cal.Name}{(cal.IsPrimary ? " [primary]" : string.Empty)}");
        }

        if (dataSheets.Count > 0)
        {
            lines.Add("Data sheets:");
            foreach (var ds in dataSheets)
                lines.Add($"  - \"{ds.Name}\" (id: {ds.Id}, workflow: {ds.WorkflowName}) — {ds.RowCount} rows, columns: {string.Join(", ", ds.ColumnNames.Take(8))}");
        }

        if (senderStats.Count > 0)
        {
            lines.Add("Mail receipt statistics (aggregation period: cumulative over the entire linked period, receipt count per sender, top 30):");
            foreach (var s in senderStats)
                lines.Add($"  - {s.SenderName ?? s.SenderEmail} <{s.SenderEmail}> — {s.Count} messages{(s.BelongsToOrganization ? " [organization member]" : string.Empty)}");
        }

        if (mailOverview.Count > 0)
        {
            lines.Add($"Recent received mail ({mailOverview.Count} messages, AI summary included when available):");
            foreach (var m in mailOverview)
            {
                // An empty or missing inbox name is shown as "Uncategorized" so every line keeps
                // the same bracketed layout.
                var inbox   = string.IsNullOrEmpty(m.Inbox) ? "Uncategorized" : m.Inbox;
                var attStr  = m.HasAttachments ? $" [{m.AttachmentCount} attachments]" : string.Empty;
                var head    = $"  - [{inbox}] {m.SenderName ?? m.SenderEmail}: {m.Subject}{attStr}";
                // AI-generated summary (if available) — shows content so the assistant can suggest quickly without reading the body.
                if (m.AiSummary is { } summary)
                {
                    // Summaries over data redacted by the assistant's anonymization are flagged
                    // as placeholder-only — workflows should not branch on their content.
                    head += "\n    Summary: " + summary
                          + (RedactedSummary.IsRedacted(summary) ? " (masked values, not real data)" : string.Empty);
                }
                lines.Add(head);
            }
            lines.Add("(If you need the full body of a specific sender's mail, please request it)");
        }

        // Lines are joined with "\n". Summaries already contain an embedded newline, so one mail
        // entry can span two lines.
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The AI-facing mail-overview query as a typed API — recent received mail of the given accounts.
    /// </summary>
    /// <param name="limit">max number of entries in the result. Default 500.</param>
    public async Task<List<MailOverviewEntry>> FetchMailOverviewAsync(
        IReadOnlyList<string> accounts, int limit = 500, CancellationToken ct = default)
    {
        var all = new List<MailOverviewEntry>();
        foreach (var email in accounts)
        {
            // The context is disposed at the end of each iteration, so at most one account store
            // is open at a time.
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await ctx.Emails
                .AsNoTracking()
                .Include(e => e.Body)
                .Where(e => !e.IsOutgoing)
                .OrderByDescending(e => e.Timestamp)
                .Take(limit)
                .ToListAsync(ct);
            // Rows are already newest-first and capped per account. The helper receives the same
            // limit, so it never returns more than one store's share.
            all.AddRange(ContextMailQueryTool.FetchOverview(rows.Select(ContextMailQueryTool.FromEntity), limit));
        }

        return all.OrderByDescending(m => m.Timestamp ?? DateTime.MinValue).Take(limit).ToList();
    }

    /// <summary>
    /// The typed query API with a sender filter: received mail from the given senders across the
    /// linked accounts. Returns up to <paramref name="limit"/> entries by recency.
    /// </summary>
    public async Task<List<MailDetailEntry>> FetchMailDetailsAsync(
        IReadOnlyList<string> senderEmails, int limit = 20, CancellationToken ct = default)
    {
        // Addresses that normalize to empty are discarded. If nothing is left, the method returns
        // an empty list without opening any store.
        var normalized = senderEmails.Select(ContextMailQueryTool.NormalizeAddress).Where(e => e.Length > 0).ToHashSet();
        if (normalized.Count == 0) return [];
        var all = new List<MailDetailEntry>();
        foreach (var email in _linkedEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await ctx.Emails
                .AsNoTracking()
                .Include(e => e.Body)
                .Where(e => !e.IsOutgoing && e.Email != null && normalized.Contains(e.Email.ToLower()))
                .OrderByDescending(e => e.Timestamp)
                .Take(limit)
                .ToListAsync(ct);
            all.AddRange(ContextMailQueryTool.FetchRecentDetails(rows.Select(ContextMailQueryTool.FromEntity), limit));
        }

        // Each account contributes up to `limit` rows, and the union is re-sorted before the final
        // cut. With 3 accounts and limit 20, up to 60 rows are merged and the 20 newest kept.
        // Entries with no timestamp sort last.
        return all.OrderByDescending(d => d.Timestamp ?? DateTime.MinValue).Take(limit).ToList();
    }

    /// <summary>
    /// Recent received mail with body details across the linked accounts — the "view my mail" path.
    /// </summary>
    /// <param name="limit">max number of entries in the result. Default 10.</param>
    public async Task<List<MailDetailEntry>> FetchRecentMailDetailsAsync(int limit = 10, CancellationToken ct = default)
    {
        var all = new List<MailDetailEntry>();
        foreach (var email in _linkedEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            var rows = await ctx.Emails
                .AsNoTracking()
                .Include(e => e.Body)
                .Where(e => !e.IsOutgoing)
                .OrderByDescending(e => e.Timestamp)
                .Take(limit)
                .ToListAsync(ct);
            all.AddRange(ContextMailQueryTool.FetchRecentDetails(rows.Select(ContextMailQueryTool.FromEntity), limit));
        }

        // Same merge as the sender query: up to limit × accounts rows, re-sorted, then cut to the
        // newest `limit`. Missing timestamps go to the end.
        return all.OrderByDescending(d => d.Timestamp ?? DateTime.MinValue).Take(limit).ToList();
    }

    /// <summary>
    /// Public entry for the sender statistics of the linked accounts,
    /// fetching organizations internally through this provider's delegate.
    /// </summary>
    public async Task<IReadOnlyList<McpSenderStat>> FetchSenderStatisticsPublicAsync(CancellationToken ct = default)
    {
        var emails = _linkedEmails().Where(e => !string.IsNullOrEmpty(e)).ToList();
        // Same organization source as the prompt path, so the member flags here match those shown
        // in the gathered context.
        var orgs = _organizations is not null ? await _organizations() : await FetchOrganizationsAsync(emails, ct);
        return await FetchSenderStatisticsAsync(emails, orgs, ct);
    }

    /// <summary>Fetches the received-mail count per sender, top 30.</summary>
    public async Task<List<McpSenderStat>> FetchSenderStatisticsAsync(
        IReadOnlyList<string> accounts, IReadOnlyList<OrganizationInfo> orgs, CancellationToken ct = default)
    {
        // Taken once from the organizations passed in, so the member flag reflects exactly those
        // organizations. That is why callers load organizations before calling this.
        var orgEmails = ContextOrgContactsTool.FetchOrganizationMemberEmails(orgs);
        var countMap = new Dictionary<string, (string? Sender, int Count)>();

        foreach (var email in accounts)
        {
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            // Only the address and sender name are loaded, so bodies are never read for
            // statistics. Outgoing mail and empty addresses are excluded.
            var all = await ctx.Emails
                .AsNoTracking()
                .Where(e => !e.IsOutgoing && e.Email != null && e.Email != string.Empty)
                .Select(e => new { e.Email, e.Sender })
                .ToListAsync(ct);

            foreach (var row in all)
            {
                var key = ContextMailQueryTool.NormalizeAddress(row.Email);
                var existing = countMap.GetValueOrDefault(key);
                // The key is the normalized address, so different spellings of the same address
                // are counted as one sender. The first non-null display name seen is kept, and
                // later names never replace it.
                countMap[key] = (existing.Sender ?? row.Sender, existing.Count + 1);
            }
        }

        // Only the 30 largest counts survive. A sender ranked 31st is omitted entirely rather than
        // grouped under an "other" entry.
        return countMap
            .OrderByDescending(kv => kv.Value.Count)
            .Take(30)
            .Select(kv => new McpSenderStat(kv.Key, kv.Value.Sender, kv.Value.Count, orgEmails.Contains(kv.Key)))
            .ToList();
    }

    /// <summary>Counts received emails from the specified sender across the linked accounts, optionally since a date.</summary>
    public async Task<int> CountEmailsBySenderAsync(string email, DateTime? since = null, CancellationToken ct = default)
    {
        var normalized = ContextMailQueryTool.NormalizeAddress(email);
        // An address that normalizes to empty counts as zero, and no store is opened.
        if (normalized.Length == 0) return 0;

        var total = 0;

        foreach (var accountEmail in _linkedEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();

            var q = ctx.Emails
                .AsNoTracking()
                .Where(e => e.Email != null && e.Email.ToLower() == normalized && !e.IsOutgoing);

            if (since.HasValue)
            {
                // Copied into a non-nullable local, so the query predicate compares against a
                // plain DateTime instead of the nullable parameter.
                var s = since.Value;
                q = q.Where(e => e.Timestamp >= s);
            }

            // Counts are summed across accounts. If the same message is stored under two linked
            // accounts, it is counted once per account.
            total += await q.CountAsync(ct);
        }

        return total;
    }

    private async Task<IReadOnlyList<OrganizationInfo>> FetchOrganizationsAsync(
        IReadOnlyList<string> accounts,
        CancellationToken ct)
    {
        var rows = new List<ContextOrgContactsTool.OrgRow>();

        foreach (var email in accounts)
        {
            // A failure in one account's store is logged at Verbose level and skipped.
            // Organizations from the other accounts are still returned.
            try
            {
                await using var ctx = _persistence.OpenStoreFor(email).Create();
                var orgs = await ctx.NetworkOrganizations
                    .AsNoTracking()
                    .OrderBy(o => o.Name)
                    .ToListAsync(ct);

                // Fetch the members as a dictionary in one go (avoiding N+1).
                if (orgs.Count > 0)
                {
                    // Runs only when the account has organizations, so stores without any skip the
                    // join entirely.
                    var memberships = await ctx.NetworkOrganizationMemberships
                        .AsNoTracking()
                        .Join(ctx.NetworkContacts.AsNoTracking(),
                              m => m.ContactId,
                              c => c.Id,
                              (m, c) => new { m.OrganizationId, c.PrimaryEmail })
                        .ToListAsync(ct);

                    var emailsByOrg = memberships
                        .GroupBy(m => m.OrganizationId)
                        .ToDictionary(
                            g => g.Key,
                            g => g.Select(m => m.PrimaryEmail).ToList());

                    rows.AddRange(orgs.Select(o => ContextOrgContactsTool.FromEntity(
                        o,
                        emailsByOrg.TryGetValue(o.Id, out var ems) ? ems : Array.Empty<string>())));
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Verbose(ex, "[AIContextProvider] 조직 조회 실패 ({Account})", email);
            }
        }

        return ContextOrgContactsTool.FetchOrganizations(rows);
    }

    private static IReadOnlyList<CalendarInfo> FetchCachedCalendars()
    {
        try
        {
            // Any exception while reading the sidebar cache yields an empty calendar list, so
            // prompt building never fails because of calendars.
            return ContextEnvironmentTool.FetchAvailableCalendars(new CalendarSidebarStateStore())
                .Select(c => new CalendarInfo(c.CalendarId, c.Provider ?? string.Empty, c.AccountEmail, c.Name, c.IsPrimary))
                .ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Verbose(ex, "[AIContextProvider] 캘린더 캐시 조회 실패");
            return Array.Empty<CalendarInfo>();
        }
    }

    public readonly record struct OrganizationInfo(string Id, string Name, IReadOnlyList<string> MemberEmails);
    public readonly record struct ContactInfo(string Email, string? DisplayName, int MessageCount);

    /// <summary>연결된 계정의 캘린더 요약 (캘린더 선택 UI/AI 컨텍스트용).</summary>
    public readonly record struct CalendarInfo(string CalendarId, string Provider, string AccountEmail, string Name, bool IsPrimary);

    /// <summary>워크플로우가 산출한 데이터 시트 요약.</summary>
    public readonly record struct DataSheetInfo(string Id, string Name, string WorkflowName, IReadOnlyList<string> ColumnNames, int RowCount);

    /// <summary>
    /// Query unit for mail overview entries / 1-line summaries. No body is returned.
    /// <list type="bullet">
    ///   <item><description><see cref="AiSummary"/>: populated if an AI summary was generated. Contains a masking placeholder if the source data was redacted.</description></item>
    ///   <item><description><see cref="IsRead"/>: <c>true</c> if user has read it, <c>false</c> if unread.</description></item>
    /// </list>
    /// </summary>
    public readonly record struct MailOverviewEntry(
        string? Id,
        string? Subject,
        string SenderEmail,
        string? SenderName,
        string? Inbox,
        string? AiSummary,
        bool IsRead,
        bool HasAttachments,
        int AttachmentCount,
        DateTime? Timestamp);

    /// <summary>Mail detail result with a body snippet.</summary>
    public readonly record struct MailDetailEntry(
        string? Subject,
        string SenderEmail,
        string? BodySnippet,
        DateTime? Timestamp);
}
