/*
 * Reads mail data through McpMailDataSource and reshapes rows into MCP records or string-keyed
 * dictionaries for the tool layer. Detail and sender-statistics calls go to the optional canonical
 * provider when one was supplied, and are computed from the data source otherwise. The draft list
 * merges in-memory agent drafts with mailbox drafts and drops mailbox entries that match a local
 * draft, so each draft is listed once. Body text is clipped to 200 characters for draft previews
 * and 2000 for history snippets.
 */
using System.Text.RegularExpressions;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 메일함 읽기 도구 — 메일 DB 조회(검색·개요·상세·이력·초안·첨부 메타).
/// <see cref="WorkflowAIContextProvider"/> 가 있으면 상세/통계는 그쪽에 맡긴다.
/// </summary>
public sealed class McpMailReadService : IMcpMailReadService
{
    private readonly McpMailDataSource _data;
    private readonly IMcpDraftStore? _drafts;
    /// <summary>
    /// When non-null, the detail, recent-detail and statistics methods return its results and never
    /// touch _data.
    /// </summary>
    private readonly WorkflowAIContextProvider? _canonical;

    /// <summary>
    /// Maximum length of the tag-stripped draft preview built in DraftRow.
    /// </summary>
    internal const int PreviewLength = 200;

    public McpMailReadService(
        McpMailDataSource data,
        IMcpDraftStore? drafts = null,
        WorkflowAIContextProvider? canonical = null)
    {
        _data = data;
        _drafts = drafts;
        _canonical = canonical;
    }

    private static McpMailDetailEntry ToMcp(WorkflowAIContextProvider.MailDetailEntry d)
        => new(d.Subject, d.SenderEmail, d.BodySnippet, d.Timestamp);

    public async Task<IReadOnlyList<McpEmailSnapshot>> FetchEmailSnapshotsAsync(
        McpEmailSearchQuery query,
        CancellationToken ct = default)
    {
        // Bodies are loaded only when a body, fulltext or broad query is set; subject or
        // sender-only searches skip them.
        var rows = await _data.SearchAsync(
            query,
            includeBody: query.BodyQuery is not null || query.FulltextQuery is not null
                  || query.BroadQuery is not null,   // 광역 검색도 본문까지 → deep
            ct);
        return rows.Select(e => new McpEmailSnapshot(
                e.Id, e.Subject, e.Email, e.Sender, Inbox: null, e.Timestamp, e.IsRead, e.AccountEmail))
            .ToList();
    }

    public Task<IReadOnlyList<EmailEntity>> FetchEmailEntitiesAsync(
        string? searchText, string? account, int limit, CancellationToken ct = default)
        => _data.FinderAsync(searchText, account, limit, ct);

    public async Task<IReadOnlyList<McpMailOverviewEntry>> FetchMailOverviewAsync(
        int limit,
        CancellationToken ct = default)
    {
        // A missing body record gives no attachment hint and a count of 0, and an empty AI summary
        // is passed as null.
        var rows = await _data.RecentAcrossAccountsAsync(limit, includeBody: true, receivedOnly: false, ct);
        return rows.Select(e => new McpMailOverviewEntry(
                e.Id,
                e.Subject ?? string.Empty,
                e.Email ?? string.Empty,
                e.Sender,
                string.Empty,
                e.IsRead,
                e.Body?.HasAttachmentsHint == true,
                e.Body?.AttachmentsCount ?? 0,
                NullIfEmpty(e.AiSummary),
                e.Timestamp))
            .ToList();
    }

    public async Task<IReadOnlyList<McpMailDetailEntry>> FetchMailDetailsAsync(
        IReadOnlyList<string> senderEmails,
        int limit,
        CancellationToken ct = default)
    {
        if (_canonical is not null)
            return (await _canonical.FetchMailDetailsAsync(senderEmails, limit, ct)).Select(ToMcp).ToList();
        var result = new List<McpMailDetailEntry>();
        // Fallback path: blank addresses are skipped, and each sender contributes up to limit rows
        // before the merged list is sorted newest first (null timestamps last) and cut to limit.
        // With 3 senders and limit 10, up to 30 rows are fetched and 10 kept.
        foreach (var s in senderEmails.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            var part = await _data.SenderHistoryAsync(s, limit, ct);
            result.AddRange(part.Select(ToDetail));
        }

        return result
            .OrderByDescending(d => d.Timestamp ?? DateTime.MinValue)
            .Take(limit)
            .ToList();
    }

    public async Task<IReadOnlyList<McpMailDetailEntry>> FetchRecentMailDetailsAsync(
        int limit, CancellationToken ct = default)
    {
        if (_canonical is not null)
            return (await _canonical.FetchRecentMailDetailsAsync(limit, ct)).Select(ToMcp).ToList();
        var rows = await _data.RecentAcrossAccountsAsync(limit, includeBody: true, receivedOnly: false, ct);
        return rows.Select(ToDetail).ToList();
    }

    public async Task<IReadOnlyList<McpSenderStat>> FetchSenderStatisticsAsync(CancellationToken ct = default)
    {
        if (_canonical is not null)
            return await _canonical.FetchSenderStatisticsPublicAsync(ct);
        var rows = await _data.RecentAcrossAccountsAsync(5000, includeBody: false, receivedOnly: true, ct);
        return rows.Where(e => !string.IsNullOrEmpty(e.Email))
            .GroupBy(e => e.Email!.Trim().ToLowerInvariant())
            .Select(g => new McpSenderStat(
                g.Key,
                g.Select(x => x.Sender).FirstOrDefault(s => !string.IsNullOrEmpty(s)),
                g.Count(),
                false))
            .OrderByDescending(s => s.Count)
            .ToList();
    }

    public Task<int> CountEmailsBySenderAsync(string email, CancellationToken ct = default)
        => _data.CountBySenderAsync(email, ct);

    public async Task<IReadOnlyList<Dictionary<string, object?>>> FetchThreadHistoryAsync(
        long threadId, string account, int limit, CancellationToken ct = default)
    {
        var rows = await _data.ThreadHistoryAsync(threadId, account, limit, ct);
        return rows.Select(ToHistoryDict).ToList();
    }

    public async Task<IReadOnlyList<Dictionary<string, object?>>> FetchSenderHistoryAsync(
        string senderEmail, int limit, CancellationToken ct = default)
    {
        var rows = await _data.SenderHistoryAsync(senderEmail, limit, ct);
        return rows.Select(ToHistoryDict).ToList();
    }

    public async Task<IReadOnlyList<Dictionary<string, object?>>> FetchRecentSentAsync(
        int limit, CancellationToken ct = default)
    {
        // History-shaped rows from the "sent" folder only.
        var rows = await _data.RecentByFolderAsync("sent", limit, ct);
        return rows.Select(ToHistoryDict).ToList();
    }

    public Task<IReadOnlyList<string>> GetAccountEmailsAsync(CancellationToken ct = default)
        => Task.FromResult(_data.AccountEmails());

    /// <summary>
    /// Local drafts are read only when the store is the concrete McpDraftStore; other store types
    /// contribute none. The limit is passed only to the mailbox query, so local drafts are never
    /// capped, and they come first in the result.
    /// </summary>
    public async Task<IReadOnlyList<Dictionary<string, object?>>> FetchDraftsAsync(
        string? accountFilter, int limit, CancellationToken ct = default)
    {
        // 1) 에이전트 초안 — 메모리.
        var local = _drafts is McpDraftStore store
            ? store.LiveDrafts(accountFilter)
            : [];

        // 2) 메일함 초안 — 에이전트 초안의 서버 사본(id/UID 또는 제목·수신자 일치)은 뺀다.
        var rows = local.Select(d => DraftRow(d.Id, d.AccountEmail, d.To, d.Subject,
                                              d.Plain, d.Html, d.UpdatedAt)).ToList();
        // Each mailbox row is checked against every local draft; matches are counted in hidden and
        // skipped instead of listed.
        var mailbox = await _data.DraftRowsAsync(accountFilter, limit, ct);
        var hidden = 0;
        foreach (var entity in mailbox)
        {
            var to = entity.ToAddresses();
            // Uses the same subject rule as LoadMailboxDraftAsync, so copy detection compares like
            // with like.
            var subject = MailboxDraftSubject(entity);
            if (local.Any(d => IsMailboxCopyOf(entity, to, subject, d)))
            {
                hidden++;
                continue;
            }

            rows.Add(DraftRow(entity.Id, entity.AccountEmail ?? string.Empty, to, subject,
                              entity.GetPlainBody(), entity.GetHtmlBody(),
                              entity.Timestamp ?? DateTime.MinValue));
        }

        // Mailbox count is logged after subtracting the hidden copies.
        Log.Debug("[McpMailReadService] 초안 목록 — 에이전트 {Local} · 메일함 {Mailbox}(사본 {Hidden} 뺌)",
                  local.Count, mailbox.Count - hidden, hidden);
        return rows;
    }

    public async Task<McpMailboxDraft?> LoadMailboxDraftAsync(
        string accountEmail, string draftId, CancellationToken ct = default)
    {
        // An unknown account/id pair yields null rather than an empty draft.
        var entity = await _data.MailboxDraftAsync(accountEmail, draftId, ct);
        if (entity is null)
            return null;

        var html = entity.GetHtmlBody();
        var plain = entity.GetPlainBody();
        // An entry counts as a stub only when both bodies are empty and the body record does not
        // report content. Empty bodies are passed as null rather than "".
        var stub = html.Length == 0 && plain.Length == 0 && entity.Body?.HasBodyContent != true;
        // CC comes from the body record and stays null when there is none.
        var form = new McpDraftForm(
            entity.ToAddresses(),
            MailboxDraftSubject(entity),
            html.Length > 0 ? html : null,
            plain.Length > 0 ? plain : null,
            entity.Body?.CcRecipients);
        // Falls back to the requested account when the stored row has no account.
        return new McpMailboxDraft(entity.Id, entity.AccountEmail ?? accountEmail, form, stub);
    }

    private static string MailboxDraftSubject(EmailEntity e)
    {
        // A non-blank header subject wins and is trimmed; otherwise the stored subject is passed
        // through ExtractSubject.
        var header = e.HeaderInfo()?.Subject;
        if (string.IsNullOrWhiteSpace(header))
            return Core.BuildDraftPayloadTool.ExtractSubject(e.Subject ?? string.Empty);
        return header.Trim();
    }

    /// <summary>메일함 항목이 로컬 에이전트 초안의 서버 사본인지 — id(스냅샷/서버 id/UID) · (계정·제목·수신자) 세 갈래.</summary>
    internal static bool IsMailboxCopyOf(EmailEntity e, IReadOnlyList<string> to, string subject,
        McpLocalDraftSummary d)
    {
        // Accounts must match (case-insensitive) before any other test; a different account is
        // never a copy.
        if (!string.Equals(e.AccountEmail, d.AccountEmail, StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(e.Id, d.Id, StringComparison.Ordinal))
            return true;
        if (!string.IsNullOrWhiteSpace(d.ServerDraftId))
        {
            if (string.Equals(e.Id, d.ServerDraftId, StringComparison.Ordinal))
                return true;
            // A ServerDraftId that parses as a nonzero uint also matches by IMAP UID; zero is
            // excluded so an unset UID never matches.
            if (uint.TryParse(d.ServerDraftId, out var uid) && uid != 0 && e.Uid == uid)
                return true;
        }

        return string.Equals(subject.Trim(), d.Subject.Trim(), StringComparison.OrdinalIgnoreCase)
               && to.Select(a => a.Trim().ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal)
                    .SequenceEqual(d.To.Select(a => a.Trim().ToLowerInvariant()).OrderBy(a => a, StringComparer.Ordinal));
    }

    /// <summary>목록 행 딕셔너리.</summary>
    private static Dictionary<string, object?> DraftRow(string id, string account,
        IReadOnlyList<string> to, string subject, string? plain, string? html, DateTime savedAt)
    {
        // Plain text is preferred; HTML is used only when plain is null or empty.
        var body = string.IsNullOrEmpty(plain) ? (html ?? string.Empty) : plain!;
        // Strips anything shaped like a tag, so "<p>Hi</p>" becomes "Hi" before clipping to
        // PreviewLength.
        var preview = Regex.Replace(body, "<[^>]+>", string.Empty).Trim();
        preview = TextClip.Prefix(preview, PreviewLength);
        // Local times are converted to UTC; Utc and Unspecified values are relabeled as UTC
        // without shifting, then written with a trailing Z in invariant culture.
        var utc = savedAt.Kind == DateTimeKind.Local ? savedAt.ToUniversalTime() : DateTime.SpecifyKind(savedAt, DateTimeKind.Utc);
        return new Dictionary<string, object?>
        {
            ["draftId"] = id,
            ["accountEmail"] = account,
            ["to"] = to,
            ["subject"] = subject,
            ["preview"] = preview,
            ["savedAt"] = utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    public async Task<IReadOnlyList<Dictionary<string, object?>>> SearchAttachmentsAsync(
        string? subjectKeyword,
        string? filenameKeyword,
        string? extensionFilter,
        string? sender,
        int limit,
        CancellationToken ct = default)
    {
        var hits = await _data.SearchAttachmentsAsync(
            subjectKeyword, filenameKeyword, extensionFilter, sender, limit, ct);
        // Only the attachments that matched the search are listed, with "unknown" and
        // "application/octet-stream" filling missing filename and MIME type.
        return hits.Select(h => new Dictionary<string, object?>
        {
            ["email_id"] = h.Mail.Id,
            ["subject"] = h.Mail.Subject ?? string.Empty,
            ["sender"] = h.Mail.Email ?? string.Empty,
            ["account"] = h.Mail.AccountEmail,
            ["date"] = h.Mail.Timestamp,
            ["attachments"] = h.Matched.Select(a => new Dictionary<string, object?>
            {
                ["filename"] = a.Filename ?? "unknown",
                ["mime_type"] = a.MimeType ?? "application/octet-stream",
                ["size"] = a.Size,
            }).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Fallback counterpart of ToMcp; null subject and address become empty strings.
    /// </summary>
    private static McpMailDetailEntry ToDetail(EmailEntity e)
        => new(e.Subject ?? string.Empty, e.Email ?? string.Empty, BodySnippet(e), e.Timestamp);

    /// <summary>
    /// Keys here differ in casing from the attachment search rows (camelCase versus snake_case).
    /// </summary>
    private static Dictionary<string, object?> ToHistoryDict(EmailEntity e)
        => new()
        {
            ["id"] = e.Id,
            ["subject"] = e.Subject ?? string.Empty,
            ["senderEmail"] = e.Email ?? string.Empty,
            ["senderName"] = e.Sender ?? string.Empty,
            ["isOutgoing"] = e.IsOutgoing,
            ["isRead"] = e.IsRead,
            ["threadID"] = e.ThreadID,
            ["date"] = e.Timestamp,
            ["bodySnippet"] = BodySnippet(e),
        };

    /// <summary>목록용 스니펫(2000자 캡) — 본문 텍스트는 <see cref="EmailEntitySnapshot.BodyTextFor"/>.</summary>
    private static string BodySnippet(EmailEntity e)
    {
        // Picks the text from the IMAP plain and HTML bodies; a missing body record gives an empty
        // snippet.
        var text = EmailEntitySnapshot.BodyTextFor(e.Body?.ImapPlainBody, e.Body?.ImapHtmlBody);
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        return TextClip.Prefix(text.Trim(), 2000);
    }

    /// <summary>
    /// Blank input gives an empty list; otherwise entries are trimmed and empty ones dropped, so
    /// "a, ,b" gives ["a", "b"].
    /// </summary>
    private static IReadOnlyList<string> SplitRecipients(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv))
            return [];
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
