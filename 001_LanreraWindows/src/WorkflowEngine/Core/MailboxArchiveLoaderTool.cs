using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.WorkflowEngine.Core;

// Lanrera.Windows.WorkflowEngine.Core.MailboxArchiveLoaderTool — 우편함 DB 조회·분류 순수 로직
//
// 정책: 전역 온라인 검색은 사용하지 않는다. 로컬 EmailDbContext 만 쿼리한다.

/// <summary>우편함 DB 조회·분류 순수 로직. 로컬 EmailDbContext 만 쿼리(전역 검색 금지).</summary>
public static class MailboxArchiveLoaderTool
{
    /// <summary>
    /// Substituted only for a null subject; an empty subject is kept as is.
    /// </summary>
    private const string NoSubjectFallback = "(제목 없음)";
    internal const string UncategorizedKey = "Uncategorized";

    /// <summary>요약용 레코드 — 엔티티를 그대로 노출하지 않고 필요한 필드만 전달한다.</summary>
    public sealed record EmailSummary(
        string Subject,
        string Sender,
        DateTime? Date,
        bool IsOutgoing);

    // ── 쿼리 조건 ─────────────────────────────────────────────────────────

    /// <summary>휴지통(Trash)·스팸(Spam) 폴더 메일을 제외한다.</summary>
    public static IQueryable<EmailEntity> ExcludeTrashSpam(IQueryable<EmailEntity> q) =>
        q.Where(e => e.FolderRole == null
                     || (e.FolderRole.ToLower() != "trash" && e.FolderRole.ToLower() != "spam"));

    /// <summary>해당 계정이 보낸(발신) 메일 쿼리. <paramref name="since"/> 가 주어지면
    /// 보낸 시각(Timestamp)이 그 이후인 것만 남긴다.</summary>
    public static IQueryable<EmailEntity> SentQuery(EmailDbContext ctx, string account, DateTime? since = null)
    {
        // Sent mail is matched either by a "sent" folder role in any case or by the outgoing flag,
        // so both storage conventions are included.
        var q = ctx.Emails.AsNoTracking()
            .Where(e => e.AccountEmail == account
                        && ((e.FolderRole != null && e.FolderRole.ToLower() == "sent") || e.IsOutgoing));
        if (since is { } s)
        {
            // Timestamp 는 DateTimeKind.Utc 로 저장된다.
            var su = ToStoredUtc(s);
            // Comparing against the UTC-normalised bound keeps local callers from shifting the
            // window by their UTC offset.
            q = q.Where(e => e.Timestamp >= su);
        }
        return q;
    }

    /// <summary>호출자의 DateTime 을 저장 기준(Utc) 으로 정규화한다.
    /// Utc 는 그대로, Local 은 UTC 변환, Unspecified 는 Local 로 간주.</summary>
    internal static DateTime ToStoredUtc(DateTime since) => since.Kind switch
    {
        DateTimeKind.Utc => since,
        DateTimeKind.Local => since.ToUniversalTime(),
        _ => DateTime.SpecifyKind(since, DateTimeKind.Local).ToUniversalTime(),
    };

    /// <summary>단일 계정의 최근 답장(Sent + "Re:" 제목) 쿼리. Timestamp 정렬은 호출부에서 수행한다.
    /// FolderRole/IsOutgoing 은 다양한 저장 관례의 Sent 메일을 모두 포함하기 위해 OR 로 묶는다.</summary>
    public static IQueryable<EmailEntity> RecentRepliesQuery(EmailDbContext ctx, string account) =>
        ctx.Emails.AsNoTracking()
            .Where(e => e.AccountEmail == account
                        && ((e.FolderRole != null && e.FolderRole.ToLower() == "sent") || e.IsOutgoing)
                        && e.Subject != null
                        && e.Subject.StartsWith("Re:"));

    // ── 요약/카운트 ────────────────────────────────────────────────────────

    /// <summary>최근 답장(Re:) 요약 목록 — 휴지통/스팸 제외.</summary>
    public static async Task<List<EmailSummary>> FetchRecentRepliesAsync(
        EmailDbContext ctx, string account, int limit = 10, CancellationToken ct = default)
    {
        // Ordering newest first happens before Take, so the limit keeps the most recent replies
        // rather than an arbitrary subset.
        var entities = await ExcludeTrashSpam(RecentRepliesQuery(ctx, account))
            .OrderByDescending(e => e.Timestamp)
            .Take(limit)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Mapping runs in memory after the query, so the subject and sender fallbacks do not
        // affect filtering or ordering.
        return Map(entities);
    }

    /// <summary>보낸 메일 요약 목록 — 휴지통/스팸 제외.</summary>
    public static async Task<List<EmailSummary>> FetchRecentSentAsync(
        EmailDbContext ctx, string account, int limit = 10, CancellationToken ct = default)
    {
        var entities = await ExcludeTrashSpam(SentQuery(ctx, account, since: null))
            .OrderByDescending(e => e.Timestamp)
            .Take(limit)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return Map(entities);
    }

    /// <summary>받은 메일 카테고리 분포.
    /// 엔티티에는 AI 가 분류한 카테고리 필드가 없으므로 전체를 단일 키("Uncategorized")로
    /// 집계한다 — 명시적 한계 표기. <paramref name="since"/> 가 주어지면 그 시점 이후 도착
    /// 메일만 집계한다.</summary>
    public static async Task<Dictionary<string, int>> FetchCategoryBreakdownAsync(
        EmailDbContext ctx, string account, DateTime? since = null, CancellationToken ct = default)
    {
        // Only incoming mail is counted here; the outgoing flag alone decides direction, unlike
        // the sent queries, which also accept a "sent" folder role.
        var q = ExcludeTrashSpam(ctx.Emails.AsNoTracking()
            .Where(e => e.AccountEmail == account && !e.IsOutgoing));
        if (since is { } s)
        {
            // Timestamp 는 DateTimeKind.Utc 로 저장되므로 Utc 로 변환(Unspecified 면 Local 로 간주)
            var su = ToStoredUtc(s);
            q = q.Where(e => e.Timestamp >= su);
        }
        var total = await q.CountAsync(ct).ConfigureAwait(false);

        // A zero count yields an empty dictionary rather than a zero entry, so the formatter
        // prints "(none)".
        return total <= 0
            ? new Dictionary<string, int>()
            : new Dictionary<string, int> { [UncategorizedKey] = total };
    }

    /// <summary>카테고리 분포 문자열 포맷 — "고객문의 30 emails (60%), 알림 20 emails (40%)".
    /// total 이 0 이거나 비어 있으면 "(none)".</summary>
    public static string FormatCategoryBreakdown(IReadOnlyDictionary<string, int> categories, int total)
    {
        // The caller supplies total separately; with a total of zero the percentage would divide
        // by zero, so that case returns early.
        if (categories.Count == 0 || total <= 0) return "(none)";
        return string.Join(", ",
            categories.OrderByDescending(kv => kv.Value)
                      .Select(kv =>
                      {
                          // Each percentage is rounded on its own, so the sum can drift from 100;
                          // for example, three categories of 1 out of 3 give 33% each, 99% in all.
                          var percent = (int)Math.Round((double)kv.Value / total * 100.0);
                          return $"{kv.Key} {kv.Value} emails ({percent}%)";
                      }));
    }

    /// <summary>mailbox_query_mcp 전용 — 구독 계정들의 최근 보낸 메일을 <paramref name="openStore"/> 로 연 DB 에서
    /// 조회해 MCP용 dict 리스트로 반환한다. DbContext 생성은 호출부(MCP worker)가 쥔다.</summary>
    public static async Task<List<Dictionary<string, object>>> FetchRecentSentForMcpAsync(
        IReadOnlyList<string> accounts, Func<string, EmailDbContext> openStore,
        int limit = 20, CancellationToken ct = default)
    {
        var all = new List<EmailSummary>();
        foreach (var acct in accounts)
        {
            // Each account gets its own context, disposed before the next account is opened.
            await using var ctx = openStore(acct);
            all.AddRange(await FetchRecentSentAsync(ctx, acct, limit, ct).ConfigureAwait(false));
        }
        // Each account returns up to limit rows, so the combined list is re-sorted by time and
        // cut back to limit, keeping the newest mail across all accounts.
        return MapForMcp(all.OrderByDescending(s => s.Date ?? DateTime.MinValue).Take(limit));
    }

    // ── 매핑 ──────────────────────────────────────────────────────────────

    /// <summary>EmailEntity → summary 매핑 — subject null 은 "(제목 없음)", sender null 은 Email fallback.</summary>
    public static List<EmailSummary> Map(IEnumerable<EmailEntity> entities) =>
        entities.Select(e => new EmailSummary(
            e.Subject ?? NoSubjectFallback,
            e.Sender ?? e.Email ?? string.Empty,
            e.Timestamp,
            e.IsOutgoing)).ToList();

    /// <summary>MCP output schema: [{subject, sender, date, isOutgoing}].</summary>
    public static List<Dictionary<string, object>> MapForMcp(IEnumerable<EmailSummary> summaries) =>
        summaries.Select(s =>
        {
            var dict = new Dictionary<string, object>
            {
                ["subject"] = s.Subject,
                ["sender"] = s.Sender,
                ["isOutgoing"] = s.IsOutgoing,
            };
            // A null date leaves the key absent rather than null; the round-trip "o" format keeps
            // the UTC kind in the text.
            if (s.Date is { } d) dict["date"] = d.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            return dict;
        }).ToList();
}
