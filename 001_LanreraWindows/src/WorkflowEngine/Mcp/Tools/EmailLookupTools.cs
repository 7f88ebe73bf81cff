/*
 * Exposes five read-only mail lookup tools that each take their arguments through McpParams and
 * query the shared s.MailRead service. Every tool returns a Fail result when s.MailRead is null;
 * otherwise it makes one MailRead fetch or count call. Four of the tools wrap the returned list in
 * a dictionary that McpResultGuard.Apply bounds before returning. search_emails does the most
 * work: it folds Gmail-style operators found in the subject query into the structured filters,
 * turns date bounds into UTC and logs the search to a sensor. It also attaches a hint saying
 * whether the result is complete or capped.
 */
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Imap;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// Builds one McpEmailSearchQuery from every supplied filter and makes a single
/// FetchEmailSnapshotsAsync call, so any combination of filters is resolved by the mail read
/// service, not here.
/// </summary>
public sealed class SearchEmailsTool(IMcpServices s) : McpToolBase
{
    public override string Name => "search_emails";
    public override string Description => "Searches emails across composite metadata dimensions. An email's identity is spread across SUBJECT, SENDER EMAIL/DOMAIN, SENDER NAME, RECIPIENTS, BODY, and user LABEL — a topic may live in ANY of them, not just the subject. IMPORTANT: for 'emails about/from a SERVICE or ORGANIZATION' (GitHub, Slack, Google, a company), the name is usually in the SENDER DOMAIN (e.g. github.com) or body footer, NOT the subject — use `sender` (domain) or `fulltext_query`, not subject keywords. Use subject keywords (query/any_of/all_of/none_of) only when the word is literally in the subject line. Express multiple subject keywords in a single call with any_of(OR)/all_of(AND)/none_of(NOT) — do not split into separate calls. (Absorbed filter_emails, 2026-04-27.)";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["query"] = new(McpParamType.String, "Single SUBJECT keyword (substring). Matches subject line only. For multiple keywords use any_of/all_of/none_of. Not for service/org names — those are in the sender domain, use `sender`", false),
        ["any_of"] = new(McpParamType.StringArray, "OR match on SUBJECT — matches if any keyword appears in the subject. e.g. ['cat','dog']. Auto-deduplicated by email_id", false),
        ["all_of"] = new(McpParamType.StringArray, "AND match on SUBJECT — matches only if all keywords appear in the subject. e.g. ['meeting','schedule']", false),
        ["none_of"] = new(McpParamType.StringArray, "NOT match on SUBJECT — excludes if any keyword appears in the subject. e.g. ['ad','newsletter']", false),
        ["body_query"] = new(McpParamType.String, "Body keyword search (substring). Emails whose body has not been fetched cannot match. Use only when the keyword is clearly in the body", false),
        ["fulltext_query"] = new(McpParamType.String, "Cross-field keyword — matches across SUBJECT, BODY, SENDER NAME, and SENDER EMAIL/DOMAIN. Best for 'emails about/from X' when X is a service/org/person and you are unsure which field holds it (e.g. 'GitHub' matches notifications@github.com even though the subject has no 'GitHub'). Prefer this over subject `query` whenever the location is uncertain", false),
        ["sender"] = new(McpParamType.String, "Sender email or DOMAIN (e.g. noreply@github.com or github.com). Best signal for a service/organization — a bare domain like 'github.com' matches every sender at that domain", false),
        ["sender_name"] = new(McpParamType.String, "Sender display-name keyword (e.g. 'JANE DOE'). For email/domain use sender", false),
        ["recipient"] = new(McpParamType.String, "Recipient keyword — matches emails whose To list contains this address or name (e.g. find mail addressed to a person)", false),
        ["label"] = new(McpParamType.String, "User custom label keyword — matches emails tagged with this label (e.g. 'Work', 'Receipts')", false),
        ["has_attachment"] = new(McpParamType.Bool, "Attachment presence filter (true=with only, false=without only, omit=any)", false),
        ["account"] = new(McpParamType.String, "Recipient account email — searches only this account's mailbox. Omit to search all linked accounts together", false),
        ["folder"] = new(McpParamType.String, "Folder (e.g. inbox, sent, trash, spam, draft, archive)", false),
        ["date_from"] = new(McpParamType.String, "Start date (ISO8601, e.g. 2025-12-31T00:00:00Z)", false),
        ["date_to"] = new(McpParamType.String, "End date (ISO8601, e.g. 2025-12-31T23:59:59Z)", false),
        ["is_read"] = new(McpParamType.Bool, "Read-status filter (true=read, false=unread)", false),
        ["limit"] = new(McpParamType.Int, "Number of results (default 50)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // This check runs before any argument is read, so a missing mail service returns Fail
        // regardless of the arguments.
        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var query = McpParams.String(p, "query");
        // Empty strings are dropped from each keyword array. An omitted array and an array holding
        // only empty strings both end up as an empty list, never null; for example ['', 'cat']
        // becomes ['cat'].
        var anyOf = (McpParams.StringArray(p, "any_of") ?? Array.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
        var allOf = (McpParams.StringArray(p, "all_of") ?? Array.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
        var noneOf = (McpParams.StringArray(p, "none_of") ?? Array.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
        // Only these five text filters turn "" into null. query, sender, account, inbox and folder
        // keep an empty string as given.
        var bodyQuery = NullIfEmpty(McpParams.String(p, "body_query"));
        var fulltextQuery = NullIfEmpty(McpParams.String(p, "fulltext_query"));
        var senderName = NullIfEmpty(McpParams.String(p, "sender_name"));
        var recipient = NullIfEmpty(McpParams.String(p, "recipient"));
        var label = NullIfEmpty(McpParams.String(p, "label"));
        var hasAttachment = McpParams.Bool(p, "has_attachment");
        var sender = McpParams.String(p, "sender");
        string? account = McpParams.String(p, "account");  // 수신 계정
        // "inbox" is not declared in ParameterSchema but is still read. It is used only as a
        // folder alias and as the sensor's label.
        var inbox = McpParams.String(p, "inbox");
        var folder = McpParams.String(p, "folder");
        // The limit comes from ClampLimit with 50 and 200. The second result records whether the
        // value was clamped, and that adds limit_clamped_to to the response.
        var (limit, limitClamped) = McpResultGuard.ClampLimit(McpParams.Int(p, "limit"), 50, 200);
        // The camelCase key isRead is read only when the snake_case is_read is absent.
        var isRead = McpParams.Bool(p, "is_read") ?? McpParams.Bool(p, "isRead");
        // A date-only date_to is stretched to the end of its day. For example, "2025-12-31"
        // becomes 23:59:59.9999999 local time before UTC conversion, so mail from that whole day
        // still matches.
        var dateFrom = QueryUtc(McpParams.String(p, "date_from"), endOfDayIfDateOnly: false);
        var dateTo = QueryUtc(McpParams.String(p, "date_to"), endOfDayIfDateOnly: true);

        // Gmail 스타일 연산자(after:/before:/from:/to:)를 검색어에서 추출
        if (!string.IsNullOrEmpty(query) && System.Text.RegularExpressions.Regex.IsMatch(query, @"(?i)\b(after|before|from|to):"))
        {
            var ops = ParseGmailOperators(query);
            query = string.IsNullOrEmpty(ops.Cleaned) ? null : ops.Cleaned;
            // Explicit parameters win: ??= and the IsNullOrEmpty checks let operator values fill
            // only the filters that the caller left empty.
            dateFrom ??= ops.After;
            dateTo ??= ops.Before;
            if (string.IsNullOrEmpty(sender)) sender = ops.From;
            // A to: operator sets the searched account, not the recipient filter.
            if (string.IsNullOrEmpty(account)) account = ops.To;
        }

        // "받은편지함/received" 등 메일 폴더 이름이 inbox 인자로 들어오면 folder로 승격
        var inboxAliases = new HashSet<string> { "INBOX", "inbox", "Inbox", "received", "Received", "받은편지함" };
        // An inbox alias is promoted only when no folder was given. The HashSet uses the default
        // case-sensitive comparer, so only the listed spellings match; "iNbox" would not.
        if (inbox != null && inboxAliases.Contains(inbox) && string.IsNullOrEmpty(folder))
            folder = "inbox";

        var results = await s.MailRead.FetchEmailSnapshotsAsync(new McpEmailSearchQuery
        {
            SearchText = query,
            AnyOf = anyOf,
            AllOf = allOf,
            NoneOf = noneOf,
            BodyQuery = bodyQuery,
            FulltextQuery = fulltextQuery,
            SenderName = senderName,
            Recipient = recipient,
            Label = label,
            HasAttachment = hasAttachment,
            Sender = sender,
            Folder = folder,
            DateFrom = dateFrom,
            DateTo = dateTo,
            IsRead = isRead,
            Account = account,
            Limit = limit,
        });

        // 검색 기록 — mcp/search_emails
        try { SearchActionSensor.Submitted("mcp", "search_emails"); SearchActionSensor.Visible(results.Count, "mcp", "search_emails", inbox ?? "all", account); }
        catch (Exception ex) { Serilog.Log.Debug("[search_emails] 검색 기록 실패 code={Code}", ex.GetType().Name); }

        // subject and sender are always present and fall back to "", and isRead is always
        // included. id, date and account are added only when the snapshot has them.
        var mapped = results.Select(e =>
        {
            var m = new Dictionary<string, object?> { ["subject"] = e.Subject ?? "", ["sender"] = e.Email ?? "", ["isRead"] = e.IsRead };
            if (e.Id != null) m["id"] = e.Id;
            if (e.Timestamp is { } d) m["date"] = GetMailOverviewTool.Iso(d);
            if (e.Account != null) m["account"] = e.Account;
            return m;
        }).ToList();

        // '있음/없음' 완결 신호 — limit 도달 시 부분집합 명시(분석 쿼리에서 재호출 루프 방지)
        var hasMore = mapped.Count >= limit;
        // has_more is inferred from the count alone. With limit 50, exactly 50 results give
        // has_more true and the capped hint, while 49 give the "complete" hint.
        string hint;
        if (hasMore)
            hint = $"Result is capped at your limit ({limit}). For broad analysis like 'top N this week' switch to get_mail_overview(limit=5000) — a SINGLE call returns the full recent inbox. Do NOT retry search_emails with varied keywords to paginate.";
        else if (mapped.Count == 0)
            hint = "Zero matches. Before concluding, note the topic may live in a DIFFERENT metadata dimension than the one you searched. If you searched the SUBJECT (query/any_of): a service/org (GitHub, Slack, a company) is almost never in the subject — retry with sender:'<domain>' (e.g. github.com) or fulltext_query (which also scans sender name/email). If you searched a person: try recipient or sender_name. Try ONE broader dimension before giving up; do NOT just re-run the same subject keyword. If still zero after a cross-field/sender retry, then report zero (optionally confirm the intent via get_mail_overview).";
        else
            hint = $"Complete result ({mapped.Count} of {limit}) — these are ALL matching mails for this filter. Do NOT call search_emails again with varied keywords expecting more.";
        // count, returned_count and total_matched all hold mapped.Count, because no separate total
        // is available from the search.
        var response = new Dictionary<string, object?>
        {
            ["count"] = mapped.Count,
            ["returned_count"] = mapped.Count,
            ["requested_limit"] = limit,
            ["total_matched"] = mapped.Count,
            ["has_more"] = hasMore,
            ["results"] = mapped.Cast<object?>().ToList(),
            ["hint"] = hint,
        };
        if (limitClamped) response["limit_clamped_to"] = limit;
        // The guard runs last, on the fully built response, with "results" as the list it may act
        // on.
        McpResultGuard.Apply(response, new[] { "results" }, 6000, 5);
        return McpToolResult.Ok(response);
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>검색 경계 날짜 파싱 → UTC. date-only(YYYY-MM-DD)는 로컬 자정, date_to date-only는 자정→23:59:59.9999999. 비-ISO 입력은 null.</summary>
    internal static DateTime? QueryUtc(string? s, bool endOfDayIfDateOnly)
    {
        // ParseIsoArgument yields null for missing or non-ISO text, and the date filter is then
        // left unset.
        var parsed = DateNormalizeTool.ParseIsoArgument(s);
        if (parsed is not { } local) return null;
        // Only date-only input is stretched. A full timestamp such as 2025-12-31T12:00:00Z is kept
        // exactly as given.
        if (endOfDayIfDateOnly && DateNormalizeTool.IsDateOnlyArgument(s))
            local = local.Date.AddDays(1).AddTicks(-1); // 그 날의 마지막 순간
        return DateNormalizeTool.ToUtcAssumingLocal(local);
    }

    /// <summary>
    /// Returns the query with the recognized operators removed, plus the parsed after and before
    /// dates and the raw from and to values.
    /// </summary>
    private static (string? Cleaned, DateTime? After, DateTime? Before, string? From, string? To)
        ParseGmailOperators(string rawQuery)
    {
        var cleaned = rawQuery;

        // Only the first occurrence of each keyword is extracted, and its value runs up to the
        // next whitespace. \b stops "to:" from matching inside a word such as "xto:".
        static string? ExtractOperator(string keyword, ref string cleaned)
        {
            var match = System.Text.RegularExpressions.Regex.Match(cleaned, @"(?i)\b" + keyword + @":([^\s]+)");
            if (!match.Success) return null;
            var value = match.Groups[1].Value;
            cleaned = cleaned.Remove(match.Index, match.Length);
            return value;
        }

        // Each call removes its match from cleaned through the ref parameter, so the later
        // keywords search the already-shortened text.
        var afterStr = ExtractOperator("after", ref cleaned);
        var beforeStr = ExtractOperator("before", ref cleaned);
        var from = ExtractOperator("from", ref cleaned);
        var to = ExtractOperator("to", ref cleaned);

        // A value that none of the date formats accept gives null. Its operator text has already
        // been removed, so "after:yesterday" simply disappears from the query.
        var after = ParseLooseDate(afterStr);
        var before = ParseLooseDate(beforeStr);
        // This collapses the gaps left by removals; for example "a from:x b" becomes "a  b" and
        // then "a b".
        var clean = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();
        return (clean, after, before, from, to);
    }

    // yyyy.MM.dd / yyyy/MM/dd / yyyy-MM-dd / yyyyMMdd 허용 — Gmail 사용자는 '.' 또는 '/'를
    // 쓰는데 이 포맷 목록이 누락되면 연산자가 날짜 필터 없이 조용히 폐기됨
    internal static DateTime? ParseLooseDate(string? s)
    {
        // Null or empty input (the operator was absent) returns null without parsing.
        if (string.IsNullOrEmpty(s)) return null;
        // Matching is exact: "2026.05.10" and "20260510" are accepted, but "2026-5-10" is rejected
        // because of the single-digit month.
        string[] fmts = { "yyyy/MM/dd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyyMMdd" };
        return DateTime.TryParseExact(s, fmts, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var d)
            // date-only 연산자(after:2026-05-10)는 LOCAL 자정 → UTC 정규화
            ? DateNormalizeTool.ToUtcAssumingLocal(d) : null;
    }
}

/// <summary>
/// Returns one thread's messages for a given account, up to a clamped limit.
/// </summary>
public sealed class GetThreadHistoryTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_thread_history";
    public override string Description => "Retrieves the full conversation history of a specific thread";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["threadID"] = new(McpParamType.Int, "Thread ID", true),
        ["account"] = new(McpParamType.String, "Account email", true),
        ["limit"] = new(McpParamType.Int, "Number to retrieve (default 20)", false)
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Both required arguments are checked before the service, so a missing argument throws
        // McpToolException even when MailRead is null.
        var threadId = McpParams.Int(p, "threadID") ?? throw McpToolException.MissingParameter("threadID");
        var account = McpParams.String(p, "account") ?? throw McpToolException.MissingParameter("account");
        // The clamp flag is discarded, so unlike search_emails this response never reports
        // limit_clamped_to.
        var (limit, _) = McpResultGuard.ClampLimit(McpParams.Int(p, "limit"), 20, 50);
        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var messages = await s.MailRead.FetchThreadHistoryAsync(threadId, account, limit);
        // count and total_matched are the same value, the number of messages returned.
        var data = new Dictionary<string, object?>
        {
            ["count"] = messages.Count,
            ["total_matched"] = messages.Count,
            ["messages"] = messages.Cast<object?>().ToList(),
        };
        McpResultGuard.Apply(data, new[] { "messages" }, 6000, 5);
        return McpToolResult.Ok(data);
    }
}

/// <summary>
/// Returns messages exchanged with one sender address, with the same limit bounds and guard as the
/// thread tool.
/// </summary>
public sealed class GetSenderHistoryTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_sender_history";
    public override string Description => "Retrieves the conversation history with a specific sender";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["senderEmail"] = new(McpParamType.String, "Sender email", true),
        ["limit"] = new(McpParamType.Int, "Number to retrieve (default 20)", false)
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // senderEmail is required and is read before the service check, so a missing value throws.
        var sender = McpParams.String(p, "senderEmail") ?? throw McpToolException.MissingParameter("senderEmail");
        var (limit, _) = McpResultGuard.ClampLimit(McpParams.Int(p, "limit"), 20, 50);
        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var messages = await s.MailRead.FetchSenderHistoryAsync(sender, limit);
        var data = new Dictionary<string, object?>
        {
            ["count"] = messages.Count,
            ["total_matched"] = messages.Count,
            ["messages"] = messages.Cast<object?>().ToList(),
        };
        McpResultGuard.Apply(data, new[] { "messages" }, 6000, 5);
        return McpToolResult.Ok(data);
    }
}

/// <summary>
/// Takes only a limit and returns the recent sent mail under the key "emails", bounded by the same
/// guard.
/// </summary>
public sealed class GetRecentSentTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_recent_sent";
    public override string Description => "Retrieves the recent sent-mail history";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["limit"] = new(McpParamType.Int, "Number to retrieve (default 20)", false)
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // The limit defaults to 20 and is clamped with 50 as its bound.
        var (limit, _) = McpResultGuard.ClampLimit(McpParams.Int(p, "limit"), 20, 50);
        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var results = await s.MailRead.FetchRecentSentAsync(limit);
        var data = new Dictionary<string, object?>
        {
            ["count"] = results.Count,
            ["total_matched"] = results.Count,
            ["emails"] = results.Cast<object?>().ToList(),
        };
        McpResultGuard.Apply(data, new[] { "emails" }, 6000, 5);
        return McpToolResult.Ok(data);
    }
}

/// <summary>
/// Has two modes: a single-sender count when senderEmail is non-empty, otherwise the top entries of
/// the full statistics list.
/// </summary>
public sealed class GetSenderStatisticsTool(IMcpServices s) : McpToolBase
{
    public override string Name => "get_sender_statistics";
    public override string Description => "Retrieves sender statistics. When the senderEmail argument is given, returns an exact count for that single sender; otherwise returns a list of the top N senders.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["senderEmail"] = new(McpParamType.String, "Specify an email to get an exact count for a single sender. If omitted, returns the top N.", false),
        ["limit"] = new(McpParamType.Int, "Top N senders (default 30, ignored when senderEmail is specified)", false)
    };
    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        if (s.MailRead == null) return McpToolResult.Fail("Mail lookup service is unavailable");
        var senderEmail = McpParams.String(p, "senderEmail");
        // An empty senderEmail is treated as absent and falls through to the top-N listing. In the
        // count branch the limit argument is never read.
        if (!string.IsNullOrEmpty(senderEmail))
        {
            var count = await s.MailRead.CountEmailsBySenderAsync(senderEmail);
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["senderEmail"] = senderEmail,
                ["count"] = count,
                ["metricBasis"] = "all_time_cumulative",
                ["period_label"] = "Cumulative over the entire linked period"
            });
        }
        var stats = await s.MailRead.FetchSenderStatisticsAsync();
        // This limit is not clamped. Take returns an empty list for zero or a negative value, and
        // the whole list when the value exceeds its length.
        var limit = McpParams.Int(p, "limit") ?? 30;
        var data = stats.Take(limit).Select(stat =>
        {
            // belongsToOrganization is always included, while senderName is added only when it is
            // known.
            var entry = new Dictionary<string, object?> { ["senderEmail"] = stat.SenderEmail, ["count"] = stat.Count, ["belongsToOrganization"] = stat.BelongsToOrganization };
            if (stat.SenderName != null) entry["senderName"] = stat.SenderName;
            return entry;
        }).ToList();
        // This response is not passed through McpResultGuard, so its size depends only on the
        // limit.
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["stats"] = data,
            ["period_label"] = "Cumulative over the entire linked period",
            ["metricBasis"] = "all_time_cumulative_top_n",
            ["period_note"] = "These statistics are a cumulative count of received emails since account linking. If you need period-limited statistics like 'last N days', use search_emails(date_from, date_to) and then aggregate by sender."
        });
    }
}
