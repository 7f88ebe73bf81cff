/*
 * Answers mail questions by running Entity Framework queries directly against per-account mail
 * stores, then merging the results in memory. Almost every public method follows the same path. It
 * gets the account list from AccountEmails (or ResolveAccounts), opens a fresh context for each
 * account through OpenStoreFor(account).Create(), and filters by AccountEmail. It takes the newest
 * rows for that account, then re-sorts the merged list by Timestamp and trims it to the limit.
 * Text matching folds both the column and the search value with MailTextFold.Fold and compares
 * them with an escaped LIKE pattern built by LikeContains. Identification falls back from an ID
 * lookup to a forward subject match and then to a reverse subject match that is checked in memory.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// MCP 전용 메일 조회 계층. 파이프라인 노드와 분리되어 있으며 EF(SQL)로 직접 검색한다.
/// 계정 해석, 폴더 별칭(folder→FolderRole), 다계정 통합(AccountEmails), 최근·초안 조회,
/// 스레드·발신자 이력, 메일 식별(Identify), 첨부 검색을 제공한다.
/// </summary>
public sealed class McpMailDataSource
{
    /// <summary>
    /// Supplies one database store per account; every query opens and disposes its own context from
    /// it, so no context is shared between calls.
    /// </summary>
    private readonly PersistenceController _persistence;
    /// <summary>
    /// Called anew on every AccountEmails call, so changes to the registered accounts take effect
    /// on the next query without rebuilding this object.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _accountEmails;

    public McpMailDataSource(PersistenceController persistence, Func<IReadOnlyList<string>> accountEmails)
    {
        _persistence = persistence;
        _accountEmails = accountEmails;
    }

    /// <summary>설정에 등록된 계정(이메일 주소들) — 계정 지정을 생략하면 전체가 조회 범위.</summary>
    public IReadOnlyList<string> AccountEmails()
    {
        try
        {
            return _accountEmails().Where(e => !string.IsNullOrWhiteSpace(e))
                .Select(e => e.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch { return []; }
    }

    /// <summary>계정 지정을 실제 조회 범위로. 등록된 계정과 일치하면 그 계정만, 아니면(이름·빈값) 전체.</summary>
    public IReadOnlyList<string> ResolveAccounts(string? account)
    {
        var all = AccountEmails();
        // A null or blank account widens the scope to every registered account.
        if (string.IsNullOrWhiteSpace(account)) return all;
        var hit = all.FirstOrDefault(a => string.Equals(a, account.Trim(), StringComparison.OrdinalIgnoreCase));
        return hit != null ? (IReadOnlyList<string>)[hit] : all;
    }

    // ── 검색 ──

    internal const string LikeEscape = "\\";
    /// <summary>
    /// Only this many of the newest subjects per account are examined by the reverse subject match,
    /// so older mail can never be found that way.
    /// </summary>
    internal const int ReverseSubjectWindow = 50;
    /// <summary>
    /// Subjects shorter than this are skipped by the reverse match, so a short subject cannot be
    /// found inside almost any query text.
    /// </summary>
    internal const int ReverseSubjectMinLength = 4;

    /// <summary>LIKE 포함 패턴 %값%을 만든다. 값의 \, %, _는 와일드카드로 해석되지 않도록
    /// LikeEscape로 이스케이프한다.</summary>
    internal static string LikeContains(string value)
        => $"%{value.Replace(LikeEscape, LikeEscape + LikeEscape).Replace("%", LikeEscape + "%").Replace("_", LikeEscape + "_")}%";

    /// <summary>키워드 중 하나라도 제목에 들어 있으면 참인 조건식 — 키워드별 LIKE 식을 OR로 잇는다.</summary>
    internal static System.Linq.Expressions.Expression<Func<EmailEntity, bool>> AnyOfSubject(IReadOnlyList<string> keywords)
    {
        // Stays null until the first keyword, so the first lambda is used as it is and later ones
        // are OR-ed onto it.
        System.Linq.Expressions.Expression<Func<EmailEntity, bool>>? expression = null;
        foreach (var keyword in keywords)
        {
            var folded = MailTextFold.Fold(keyword);
            // Each keyword is folded once here, outside the expression, so only the column value
            // is folded inside the LIKE.
            System.Linq.Expressions.Expression<Func<EmailEntity, bool>> one =
                e => e.Subject != null
                     && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(folded), LikeEscape);
            // Each lambda has its own parameter e. The new body is rebound to the first lambda's
            // parameter before the two are joined with OrElse. Without that, the combined tree
            // would refer to a parameter that is out of scope and could not be translated.
            expression = expression is null
                ? one
                : System.Linq.Expressions.Expression.Lambda<Func<EmailEntity, bool>>(
                    System.Linq.Expressions.Expression.OrElse(expression.Body,
                        new SwapParameter(one.Parameters[0], expression.Parameters[0]).Visit(one.Body)!),
                    expression.Parameters);
        }
        // With no keywords the result is a condition that matches nothing. SearchAsync calls this
        // method only when at least one keyword is present.
        return expression ?? (e => false);
    }

    /// <summary>
    /// Rewrites one expression tree so that every reference to one parameter node, compared by
    /// reference, points to another. AnyOfSubject uses it to merge lambdas under a single
    /// parameter.
    /// </summary>
    private sealed class SwapParameter(
        System.Linq.Expressions.ParameterExpression from,
        System.Linq.Expressions.ParameterExpression to) : System.Linq.Expressions.ExpressionVisitor
    {
        protected override System.Linq.Expressions.Expression VisitParameter(System.Linq.Expressions.ParameterExpression node)
            => node == from ? to : base.VisitParameter(node);
    }

    /// <summary>제목 역방향 매칭 조건: 메일 제목(4자 이상)이 질의 안에 들어 있으면 ("김포공항주차권 5월분"→
    /// 제목 "김포공항주차권"). SQL의 LIKE 패턴 방향이 반대라 EF로 표현 불가 — 후보를 최근 순으로
    /// 훑어 메모리에서 판정하되, SQL은 길이 필터로 전부 스캔하지 않게 한다.</summary>
    private static async Task<IReadOnlyList<EmailEntity>> ReverseSubjectMatchAsync(
        EmailDbContext ctx, string account, string token, CancellationToken ct)
    {
        // The first pass reads only Id and Subject for the 50 newest qualifying rows, so the
        // in-memory check stays small. The length filter runs in SQL.
        var rows = await ctx.Emails.AsNoTracking()
            .Where(e => e.AccountEmail == account && e.Subject != null && e.Subject!.Length >= ReverseSubjectMinLength)
            .OrderByDescending(e => e.Timestamp)
            .Select(e => new { e.Id, e.Subject })
            .Take(ReverseSubjectWindow)
            .ToListAsync(ct);
        // Both sides are lowercased with the invariant culture and compared ordinally. The raw
        // token is used here, not the folded form used by the LIKE queries.
        var needle = token.ToLowerInvariant();
        // This is the reverse direction of LIKE: the subject must appear inside the query text.
        // For example, the query "김포공항주차권 5월분" contains the subject "김포공항주차권", so that row's Id is
        // kept.
        var ids = rows.Where(r => r.Subject!.Length >= ReverseSubjectMinLength
                                  && needle.Contains(r.Subject!.ToLowerInvariant(), StringComparison.Ordinal))
                      .Select(r => r.Id).ToList();
        if (ids.Count == 0) return [];
        // The second pass loads the full matching rows with Body and Attachments, newest first.
        return await ctx.Emails.AsNoTracking()
            .Include(e => e.Body).ThenInclude(b => b!.Attachments)
            .Where(e => ids.Contains(e.Id))
            .OrderByDescending(e => e.Timestamp)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Builds one filtered query per account from every filled field of the query object; all
    /// filters are combined with AND. Each account returns its newest rows, which are merged and
    /// trimmed again.
    /// </summary>
    public async Task<IReadOnlyList<EmailEntity>> SearchAsync(
        McpEmailSearchQuery q, bool includeBody, CancellationToken ct = default)
    {
        var accounts = ResolveAccounts(q.Account);
        var merged = new List<EmailEntity>();
        // Named folders map to a FolderRole keyword that is matched as a substring. For example,
        // "Inbox" maps to "received", and an unknown "Work" maps to "work".
        var folderAlias = string.IsNullOrEmpty(q.Folder) ? null : FolderAlias(q.Folder);
        // The two sent-folder names are filtered by the literal "sent" role, ahead of the general
        // alias branch.
        var outgoing = string.Equals(q.Folder, "sent", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(q.Folder, "보낸편지함", StringComparison.OrdinalIgnoreCase);
        foreach (var account in accounts)
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            IQueryable<EmailEntity> query = ctx.Emails.AsNoTracking();
            query = query.Where(e => e.AccountEmail == account);  // 다계정 통합: 계정별 파일 안에서도 소속 계정만
            if (outgoing)
                query = query.Where(e => e.FolderRole != null && e.FolderRole.Contains("sent")); // M12: Sent/SentItems/보낸편지함 등 변형 처리
            else if (folderAlias is not null)
                query = query.Where(e => e.FolderRole != null && e.FolderRole.Contains(folderAlias)); // M12: drafts/INBOX/Junk 등 변형 처리

            if (!string.IsNullOrEmpty(q.SearchText))
            {
                var t = MailTextFold.Fold(q.SearchText);
                // The free search text may match any one of sender, address, subject, AI summary
                // or To recipients.
                query = query.Where(e =>
                    e.Sender != null && EF.Functions.Like(MailTextFold.Fold(e.Sender), LikeContains(t), LikeEscape) ||
                    e.Email   != null && EF.Functions.Like(MailTextFold.Fold(e.Email),   LikeContains(t), LikeEscape) ||
                    e.Subject != null && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(t), LikeEscape) ||
                    e.AiSummary != null && EF.Functions.Like(MailTextFold.Fold(e.AiSummary), LikeContains(t), LikeEscape) ||
                    e.ToRecipients != null && EF.Functions.Like(MailTextFold.Fold(e.ToRecipients), LikeContains(t), LikeEscape));
            }

            // Each AllOf keyword adds its own Where, so every one of them must appear in the
            // subject.
            foreach (var keyword in q.AllOf.Where(k => !string.IsNullOrEmpty(k)))
            {
                var k = MailTextFold.Fold(keyword);
                query = query.Where(e => e.Subject != null && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(k), LikeEscape));
            }
            var anyOf = q.AnyOf.Where(k => !string.IsNullOrEmpty(k)).ToList();
            if (anyOf.Count > 0)
                query = query.Where(AnyOfSubject(anyOf));
            // Each NoneOf keyword excludes mail whose subject contains it; mail with a null
            // subject always passes.
            foreach (var keyword in q.NoneOf.Where(k => !string.IsNullOrEmpty(k)))
            {
                var k = MailTextFold.Fold(keyword);
                query = query.Where(e => e.Subject == null || !EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(k), LikeEscape));
            }

            // The body condition applies only when includeBody is true; otherwise BodyQuery is
            // ignored.
            if (includeBody && !string.IsNullOrEmpty(q.BodyQuery))
            {
                var b = MailTextFold.Fold(q.BodyQuery);
                query = query.Where(e => e.Body != null && e.Body.ImapPlainBody != null
                                         && EF.Functions.Like(MailTextFold.Fold(e.Body.ImapPlainBody), LikeContains(b), LikeEscape));
            }
            // 발신인 이름 조건: 접은(fold) Sender 값에 LIKE 부분일치.
            if (!string.IsNullOrEmpty(q.SenderName))
            {
                var n = MailTextFold.Fold(q.SenderName);
                query = query.Where(e => e.Sender != null &&
                    EF.Functions.Like(MailTextFold.Fold(e.Sender), LikeContains(n), LikeEscape));
            }
            if (!string.IsNullOrEmpty(q.Recipient))
            {
                var r = MailTextFold.Fold(q.Recipient);
                query = query.Where(e => e.ToRecipients != null &&
                    EF.Functions.Like(MailTextFold.Fold(e.ToRecipients), LikeContains(r), LikeEscape));
            }
            if (!string.IsNullOrEmpty(q.Label))
            {
                var lb = MailTextFold.Fold(q.Label);
                query = query.Where(e => e.Labels != null &&
                    EF.Functions.Like(MailTextFold.Fold(e.Labels), LikeContains(lb), LikeEscape));
            }
            // Rows without a Body fail this filter whether true or false is requested.
            if (q.HasAttachment.HasValue)
            {
                var hasAtt = q.HasAttachment.Value;
                query = query.Where(e => e.Body != null && e.Body.HasAttachmentsHint == hasAtt);
            }
            // A value containing '@' is treated as a full address and compared for
            // case-insensitive equality. Any other value is a substring match on the sender name
            // or the address.
            if (!string.IsNullOrEmpty(q.Sender))
            {
                var s = MailTextFold.Fold(q.Sender);
                if (q.Sender.Contains('@'))
                    query = query.Where(e => e.Email != null && e.Email.ToLower() == q.Sender.ToLower());
                else
                    query = query.Where(e =>
                        (e.Sender != null && EF.Functions.Like(MailTextFold.Fold(e.Sender), LikeContains(s), LikeEscape)) ||
                        (e.Email  != null && EF.Functions.Like(MailTextFold.Fold(e.Email),  LikeContains(s), LikeEscape)));
            }
            // Both date bounds are inclusive, and mail without a Timestamp is excluded by either
            // bound.
            if (q.DateFrom.HasValue) query = query.Where(e => e.Timestamp != null && e.Timestamp >= q.DateFrom);
            if (q.DateTo.HasValue)   query = query.Where(e => e.Timestamp != null && e.Timestamp <= q.DateTo);
            if (q.IsRead.HasValue)   { var v = q.IsRead.Value;   query = query.Where(e => e.IsRead == v); }

            // 전문 검색 — 제목·본문·발신인·주소 중 하나라도 일치(OR).
            if (!string.IsNullOrEmpty(q.FulltextQuery))
            {
                var full = MailTextFold.Fold(q.FulltextQuery);
                query = query.Where(e =>
                    (e.Subject != null && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(full), LikeEscape)) ||
                    (e.Body != null && e.Body.ImapPlainBody != null && EF.Functions.Like(MailTextFold.Fold(e.Body.ImapPlainBody), LikeContains(full), LikeEscape)) ||
                    (e.Sender != null && EF.Functions.Like(MailTextFold.Fold(e.Sender), LikeContains(full), LikeEscape)) ||
                    (e.Email != null && EF.Functions.Like(MailTextFold.Fold(e.Email), LikeContains(full), LikeEscape)));
            }
            // 광범위 검색 — 제목·본문·발신인·주소·수신자·라벨 중 하나라도 일치(OR).
            if (!string.IsNullOrEmpty(q.BroadQuery))
            {
                var bq = MailTextFold.Fold(q.BroadQuery);
                query = query.Where(e =>
                    (e.Subject != null && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(bq), LikeEscape)) ||
                    (e.Body != null && e.Body.ImapPlainBody != null && EF.Functions.Like(MailTextFold.Fold(e.Body.ImapPlainBody), LikeContains(bq), LikeEscape)) ||
                    (e.Sender != null && EF.Functions.Like(MailTextFold.Fold(e.Sender), LikeContains(bq), LikeEscape)) ||
                    (e.Email != null && EF.Functions.Like(MailTextFold.Fold(e.Email), LikeContains(bq), LikeEscape)) ||
                    (e.ToRecipients != null && EF.Functions.Like(MailTextFold.Fold(e.ToRecipients), LikeContains(bq), LikeEscape)) ||
                    (e.Labels != null && EF.Functions.Like(MailTextFold.Fold(e.Labels), LikeContains(bq), LikeEscape)));
            }

            // A Limit of zero or less still takes one row per account.
            merged.AddRange(await query.OrderByDescending(e => e.Timestamp).Take(Math.Max(q.Limit, 1)).ToListAsync(ct));
        }

        // Merging N accounts can yield up to N times Limit rows. They are re-sorted with null
        // timestamps treated as the oldest, then cut to Limit.
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).Take(Math.Max(q.Limit, 1)).ToList();
    }

    /// <summary>검색어를 공백으로 나눈 각 토큰이 발신인·주소·제목·요약·수신자 중 하나에 들어 있는
    /// 메일을 찾는다(토큰끼리는 AND).</summary>
    public async Task<IReadOnlyList<EmailEntity>> FinderAsync(
        string searchText, string? account, int limit, CancellationToken ct = default)
    {
        var take = Math.Max(limit, 1);
        // A null text or folded result becomes no tokens. The query then has no text filter and
        // returns the newest mail of each account.
        var tokens = (MailTextFold.Fold(searchText) ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var merged = new List<EmailEntity>();
        foreach (var acc in ResolveAccounts(account))
        {
            await using var ctx = _persistence.OpenStoreFor(acc).Create();
            IQueryable<EmailEntity> query = ctx.Emails.AsNoTracking().Where(e => e.AccountEmail == acc);
            // Each token adds its own Where, so every token must match, though each may match a
            // different field.
            foreach (var t in tokens)
            {
                query = query.Where(e =>
                    e.Sender != null && EF.Functions.Like(MailTextFold.Fold(e.Sender), LikeContains(t), LikeEscape) ||
                    e.Email != null && EF.Functions.Like(MailTextFold.Fold(e.Email), LikeContains(t), LikeEscape) ||
                    e.Subject != null && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(t), LikeEscape) ||
                    e.AiSummary != null && EF.Functions.Like(MailTextFold.Fold(e.AiSummary), LikeContains(t), LikeEscape) ||
                    e.ToRecipients != null && EF.Functions.Like(MailTextFold.Fold(e.ToRecipients), LikeContains(t), LikeEscape));
            }
            merged.AddRange(await query.OrderByDescending(e => e.Timestamp).Take(take).ToListAsync(ct));
        }
        // The final list is ordered by time across accounts and cut back to at least one row.
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).Take(take).ToList();
    }

    // ── 최신 ───────────────────────────────────────
    public async Task<IReadOnlyList<EmailEntity>> RecentAcrossAccountsAsync(
        int limit, bool includeBody, bool receivedOnly, CancellationToken ct = default)
    {
        var merged = new List<EmailEntity>();
        // A non-positive limit still fetches one row per account.
        var perAccount = Math.Max(limit, 1);
        foreach (var account in AccountEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            // Body is loaded only when asked for; otherwise EmailEntity.Body is not filled by this
            // query.
            IQueryable<EmailEntity> query = includeBody
                ? ctx.Emails.AsNoTracking().Include(e => e.Body)
                : ctx.Emails.AsNoTracking();
            query = query.Where(e => e.AccountEmail == account);  // 다계정 통합
            // A row counts as received if it is not outgoing or if its folder role contains
            // "received".
            if (receivedOnly) query = query.Where(e => !e.IsOutgoing || (e.FolderRole != null && e.FolderRole.Contains("received")));
            merged.AddRange(await query.OrderByDescending(e => e.Timestamp).Take(perAccount).ToListAsync(ct));
        }
        // Unlike the per-account fetch, this final cut uses limit as given.
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).Take(limit).ToList();
    }

    public async Task<IReadOnlyList<EmailEntity>> RecentByFolderAsync(string folderAlias, int limit, CancellationToken ct = default)
    {
        var merged = new List<EmailEntity>();
        foreach (var account in AccountEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            // folderAlias is matched as a substring of FolderRole as it is, so callers pass an
            // already-mapped keyword such as the output of FolderAlias.
            merged.AddRange(await ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account && e.FolderRole != null && e.FolderRole.Contains(folderAlias))
                .OrderByDescending(e => e.Timestamp).Take(Math.Max(limit, 1)).ToListAsync(ct));
        }
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).Take(limit).ToList();
    }

    // ── 초안 ─────────────────────────────────
    public async Task<IReadOnlyList<EmailEntity>> DraftRowsAsync(string? accountFilter, int perAccount, CancellationToken ct = default)
    {
        var filter = accountFilter?.Trim();
        var merged = new List<EmailEntity>();
        foreach (var account in AccountEmails())
        {
            // The account filter must equal a registered address apart from case. Any other
            // non-empty value, such as a name, skips every account and returns an empty list.
            if (!string.IsNullOrEmpty(filter) && !string.Equals(account, filter, StringComparison.OrdinalIgnoreCase))
                continue;
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            merged.AddRange(await ctx.Emails.AsNoTracking().Include(e => e.Body)
                .Where(e => e.AccountEmail == account && e.FolderRole != null && e.FolderRole.Contains("draft"))
                .OrderByDescending(e => e.Timestamp).Take(Math.Max(perAccount, 1)).ToListAsync(ct));
        }
        // Rows are not re-sorted across accounts: the list is grouped in account order, newest
        // first within each group, with up to perAccount rows per group.
        return merged;
    }

    /// <summary>임시저장함(IsDraft/drafts 폴더)에서 이메일서버 ID로 정확히 찾는다 — 본문 포함.</summary>
    public async Task<EmailEntity?> MailboxDraftAsync(string accountEmail, string draftId, CancellationToken ct = default)
    {
        var id = draftId?.Trim();
        if (string.IsNullOrEmpty(id)) return null;
        // Only registered accounts are searched; an unknown address returns null without opening
        // any store.
        var account = AccountEmails().FirstOrDefault(a => string.Equals(a, accountEmail?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (account is null) return null;
        await using var ctx = _persistence.OpenStoreFor(account).Create();
        // A draft is any row flagged IsDraft or stored in a folder whose role contains "draft".
        // Body is included.
        var drafts = ctx.Emails.AsNoTracking().Include(e => e.Body)
            .Where(e => e.AccountEmail == account
                        && (e.IsDraft || (e.FolderRole != null && e.FolderRole.Contains("draft"))));
        // The server Id is tried first; the ClientID fallback on the next line runs only if this
        // finds nothing.
        var hit = await drafts.FirstOrDefaultAsync(e => e.Id == id, ct);
        // 서버 ID로 없으면 클라이언트 ID로 찾고, 여럿이면 가장 최근 것을 고른다.
        hit ??= await drafts.Where(e => e.ClientID == id).OrderByDescending(e => e.Timestamp).FirstOrDefaultAsync(ct);
        return hit;
    }

    // ── 건수 ─────────────────────────────────────────
    public async Task<int> CountBySenderAsync(string email, CancellationToken ct = default)
    {
        // The address is trimmed and lowercased once, and the column is lowercased in the query,
        // so the count ignores case.
        var lower = email.Trim().ToLowerInvariant();
        var total = 0;
        foreach (var account in AccountEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            // Counts from every account store are added together, so one sender's mail in two
            // accounts is counted in both.
            total += await ctx.Emails.AsNoTracking()
                .Where(e => e.AccountEmail == account && e.Email != null && e.Email.ToLower() == lower)
                .CountAsync(ct);
        }
        return total;
    }

    // ── 이력 ──────────────────────────────────────
    public async Task<IReadOnlyList<EmailEntity>> ThreadHistoryAsync(long threadId, string account, int limit, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(account).Create();
        // Only the given account's store is queried. Rows come oldest first, so limit keeps the
        // earliest messages of the thread.
        return await DataNodeFetchSupport.ThreadHistoryQuery(ctx, threadId, account)
            .Include(e => e.Body)
            .OrderBy(e => e.Timestamp).Take(Math.Max(limit, 1)).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<EmailEntity>> SenderHistoryAsync(string senderEmail, int limit, CancellationToken ct = default)
    {
        var address = senderEmail.Trim();
        var merged = new List<EmailEntity>();
        foreach (var account in AccountEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            // Each account returns its newest rows for this sender with Body loaded. The merge
            // below keeps the overall newest.
            merged.AddRange(await DataNodeFetchSupport.SenderHistoryQuery(ctx, address, account)
                .Include(e => e.Body)
                .OrderByDescending(e => e.Timestamp).Take(Math.Max(limit, 1)).ToListAsync(ct));
        }
        return merged.OrderByDescending(e => e.Timestamp ?? DateTime.MinValue).Take(limit).ToList();
    }

    // ── 식별 ───────────────────────────────
    public async Task<IReadOnlyList<EmailEntity>> IdentifyAsync(IReadOnlyList<string> idsOrSubjects, CancellationToken ct = default)
    {
        var result = new List<EmailEntity>();
        // The set is shared across all tokens, so a mail found by two tokens appears once, at the
        // position of its first match.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var accounts = AccountEmails();
        // Tokens are resolved in order, and each one may add zero, one or, through the reverse
        // match, several mails.
        foreach (var token in idsOrSubjects)
        {
            if (string.IsNullOrWhiteSpace(token)) continue;
            EmailEntity? found = null;
            foreach (var account in accounts)
            {
                // The ID lookup does not filter by AccountEmail; the first account store that
                // holds the Id ends the search.
                await using var ctx = _persistence.OpenStoreFor(account).Create();
                found = await ctx.Emails.AsNoTracking().Include(e => e.Body).ThenInclude(b => b!.Attachments)
                    .FirstOrDefaultAsync(e => e.Id == token, ct);
                if (found is not null) break;
            }
            if (found is null)
            {
                // ID로 못 찾으면 제목 부분일치(LIKE, 대소문자 무시)로 찾고, 일치가 나온 계정에서 멈춘다.
                // 정방향 일치가 없으면 역방향(질의 안에 메일 제목 포함)을 시험해 그 결과를 모두 넣는다.
                var foldedToken = MailTextFold.Fold(token);
                foreach (var account in accounts)
                {
                    await using var ctx = _persistence.OpenStoreFor(account).Create();
                    // Forward fallback: the newest mail whose folded subject contains the folded
                    // token, searched one account at a time.
                    found = await ctx.Emails.AsNoTracking().Include(e => e.Body).ThenInclude(b => b!.Attachments)
                        .Where(e => e.AccountEmail == account && e.Subject != null
                                    && EF.Functions.Like(MailTextFold.Fold(e.Subject!), LikeContains(foldedToken), LikeEscape))
                        .OrderByDescending(e => e.Timestamp)
                        .FirstOrDefaultAsync(ct);
                    if (found is not null) break;
                    // The reverse match runs only for an account where the forward match found
                    // nothing, and only while no earlier account had a hit.
                    var reverse = await ReverseSubjectMatchAsync(ctx, account, token, ct);
                    if (reverse.Count == 0) continue;
                    Log.Information("[McpMailDataSource] 식별 — id · 정방향 제목 일치 없음 → 역방향 제목 일치 {Count}통", reverse.Count);
                    // All reverse hits are added at once. found stays null, so the line after the
                    // loop adds nothing more for this token.
                    foreach (var m in reverse)
                        if (seen.Add(m.Id)) result.Add(m);
                    // The search stops at the first account with reverse hits, so later accounts
                    // are not examined.
                    break;
                }
            }
            if (found is not null && seen.Add(found.Id)) result.Add(found);
        }
        return result;
    }

    /// <summary>
    /// Returns the first resolved mail. For a reverse match with several hits, that is the newest
    /// one in the first matching account.
    /// </summary>
    public async Task<EmailEntity?> IdentifyOneAsync(string idOrSubject, CancellationToken ct = default)
        => (await IdentifyAsync([idOrSubject], ct)).FirstOrDefault();

    /// <summary>실제 첨부(인라인 제외)가 있는 메일을 찾는다 — 제목·발신자로 후보를 좁히고 파일명·확장자로 거른다.
    ///  후보는 Body.HasAttachmentsHint로 고르고 limit의 3배까지 읽어 메모리에서 첨부를 판정한다.</summary>
    public async Task<IReadOnlyList<(EmailEntity Mail, IReadOnlyList<EmailAttachmentEntity> Matched)>> SearchAttachmentsAsync(
        string? subjectKeyword, string? filenameKeyword, string? extensionFilter, string? sender,
        int limit, CancellationToken ct = default)
    {
        var result = new List<(EmailEntity, IReadOnlyList<EmailAttachmentEntity>)>();
        // The sender filter is an exact, case-insensitive address match; an empty but non-null
        // sender filters on an empty address.
        var senderLower = sender?.Trim().ToLowerInvariant();
        foreach (var account in AccountEmails())
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();

            // Only rows whose Body hint marks attachments are candidates, with Attachments loaded
            // for the in-memory check.
            IQueryable<EmailEntity> query = ctx.Emails.AsNoTracking()
                .Include(e => e.Body).ThenInclude(b => b!.Attachments)
                .Where(e => e.AccountEmail == account && e.Body != null && e.Body.HasAttachmentsHint);
            if (!string.IsNullOrEmpty(subjectKeyword))
            {
                var sk = MailTextFold.Fold(subjectKeyword);
                query = query.Where(e => e.Subject != null && EF.Functions.Like(MailTextFold.Fold(e.Subject), LikeContains(sk), LikeEscape));
            }
            if (senderLower is not null)
                query = query.Where(e => e.Email != null && e.Email.ToLower() == senderLower);

            // Three times the limit are read per account, because some candidates may have only
            // inline attachments or no matching file name.
            var candidates = await query.OrderByDescending(e => e.Timestamp)
                .Take(Math.Max(limit, 1) * 3)
                .ToListAsync(ct);
            foreach (var mail in candidates)
            {
                // Inline parts are always dropped. The file name must contain filenameKeyword and
                // end with "." plus extensionFilter, both ignoring case; for example, "pdf" keeps
                // "report.PDF". A null filter skips that test.
                var matched = (mail.Body?.Attachments ?? [])
                    .Where(a => !a.IsInline)
                    .Where(a => filenameKeyword is null || (a.Filename ?? string.Empty).Contains(filenameKeyword, StringComparison.OrdinalIgnoreCase))
                    .Where(a => extensionFilter is null || (a.Filename ?? string.Empty).EndsWith("." + extensionFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matched.Count > 0) result.Add((mail, matched));
                // The search stops once limit mails have matched, even mid-account. Results
                // therefore follow account order, newest first within each account.
                if (result.Count >= limit) break;
            }
            if (result.Count >= limit) break;
        }
        return result.Take(limit).ToList();
    }

    /// <summary>도구의 folder 값을 FolderRole 키워드로 매핑한다. 알 수 없는 값은 소문자로 바꿔 그대로 쓴다.</summary>
    public static string FolderAlias(string folder) => folder.ToLowerInvariant() switch
    {
        "inbox" or "받은편지함" or "received" => "received",
        "보낸편지함" or "sent" => "sent",
        "trash" or "휴지통" => "trash",
        "spam" or "스팸" => "spam",
        "draft" or "임시저장" or "drafts" => "draft",
        "아카이브" or "archive" => "archive",
        "중요" or "important" => "important",
        _ => folder.ToLowerInvariant()
    };
}
