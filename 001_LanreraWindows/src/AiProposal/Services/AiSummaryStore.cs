using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using System.Linq.Expressions;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// content.db(이메일 본문/요약) 접근 구현. PersistenceController 가 여는 EmailDbContext(content.db = 이메일 본문/요약 DB)를
/// AiProposal 표면(계정 열거 / 요약 누락 메일 조회 / 본문 대기 집계·진단)에 맞춘 어댑터다.
/// 계정 열거는 LinkedEmailManager.ListAsync 로 연동 계정을 얻고, 계정마다 그 계정의 이메일 DB 를 연다.
/// </summary>
public sealed class AiSummaryStore : IAiSummaryStore
{
    private readonly PersistenceController _persistence;
    private readonly LinkedEmailManager _linked;

    // Diagnose 열거 상한. 상태별 카운트는 DB count 라 상한의 영향 없이 정확하고,
    // 행 단위 열거만 이 상한으로 자른다.
    private const int DiagnosticScanLimit = 2000;

    public AiSummaryStore(PersistenceController persistence, LinkedEmailManager linked)
    {
        _persistence = persistence;
        _linked = linked;
    }

    /// <summary>연동 계정의 이메일 주소 목록(중복/빈 값 제거). 순서 보존.</summary>
    public Task<IReadOnlyList<string>> ListAccountsAsync(CancellationToken ct = default) => GetAccountsAsync(ct);

    public async Task<bool> HasAnyReadySummaryAsync(string account, CancellationToken ct = default)
    {
        // An empty string counts as no summary, which matches the missing-summary filter.
        await using var ctx = _persistence.OpenStoreFor(account).Create();
        return await ctx.Emails.AsNoTracking()
            .AnyAsync(e => e.AiSummary != null && e.AiSummary != "", ct);
    }

    /// <summary>
    /// 요약(ai_summary)이 비었지만 IMAP 본문(plain 또는 html)은 있는 메일을 account 의 이메일 DB 에서
    /// 최신순으로 최대 <paramref name="limit"/> 건 읽고, 그 스레드의 나머지 메일을 덧붙인다.
    /// </summary>
    public async Task<IReadOnlyList<AiRequestEmailPayload>> FetchEmailsMissingSummaryAsync(string account, int limit = 100, CancellationToken ct = default)
    {
        var result = new List<AiRequestEmailPayload>();
        await using var ctx = _persistence.OpenStoreFor(account).Create();

        // 1) 본문 보유 + 요약 미생성인 대표 행을 최신순으로.
        var emails = await ctx.Emails.AsNoTracking()
            .Where(e => (e.AiSummary == null || e.AiSummary == "")
                        && e.Body != null
                        && ((e.Body.ImapPlainBody != null && e.Body.ImapPlainBody != "")
                            || (e.Body.ImapHtmlBody != null && e.Body.ImapHtmlBody != "")))
            .OrderByDescending(e => e.Timestamp)
            .Take(limit)
            .Select(e => new { e.Id, e.ThreadID, e.AccountEmail })
            .ToListAsync(ct);
        // ThreadID 0 is skipped. Otherwise the thread query would pull in every message stored
        // with thread 0 as if they shared one thread.
        var threadIds = emails.Select(r => r.ThreadID).Where(t => t != 0).Distinct().ToList();

        // 중복 제거(Id 기준) 시드
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in emails)
        {
            // The representative rows are seeded first, so they stay at the front in newest-first
            // order. Thread mates already seen, and rows without an Id, are skipped.
            if (string.IsNullOrEmpty(r.Id) || !seen.Add(r.Id)) continue;
            // When AccountEmail is null, the payload falls back to the account the store was
            // opened for.
            result.Add(new AiRequestEmailPayload(r.Id, r.ThreadID, r.AccountEmail ?? account));
        }

        // 2) 해당 스레드의 나머지 메일(최신순) — 스레드 병합 컨텍스트로 쓰도록.
        //    요약이 이미 있는 메일도 스레드 컨텍스트로 포함한다.
        if (threadIds.Count > 0)
        {
            // This query has no Take, so the result can hold more than limit entries. For example,
            // limit 100 with a 40-message thread can return up to 139.
            var extra = await ctx.Emails.AsNoTracking()
                .Where(e => threadIds.Contains(e.ThreadID))
                .OrderByDescending(e => e.Timestamp)
                .Select(e => new { e.Id, e.ThreadID, e.AccountEmail })
                .ToListAsync(ct);
            foreach (var r in extra)
            {
                if (string.IsNullOrEmpty(r.Id) || !seen.Add(r.Id)) continue;
                result.Add(new AiRequestEmailPayload(r.Id, r.ThreadID, r.AccountEmail ?? account));
            }
        }

        return result;
    }

    /// <summary>
    /// 본문 대기 메일 수 — ai_summary 가 비었고 본문 행이 없으며 uid&gt;0, 초안 아님, folder_role 이 NULL 이거나
    /// draft/trash/spam 이 아닌 메일을 연동 계정별 이메일 DB 에서 합산한다.
    /// 사이드바 배너 "동기화 중 N" 용 — 카운트만 요구되므로 행을 읽지 않는다.
    /// </summary>
    public async Task<int> CountEmailsAwaitingBodyAsync(CancellationToken ct = default)
    {
        var accounts = await GetAccountsAsync(ct);
        var total = 0;
        // With no linked accounts the loop never runs and the count is 0. Each account gets its
        // own context, which is disposed before the next one opens.
        foreach (var account in accounts)
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            total += await AwaitingBodyGateQuery(ctx).CountAsync(ct);
        }

        return total;
    }

    /// <summary>
    /// 요약 대상 메일 1건을 본문 포함(Body Include)으로 조회한다. Id 가 PK 라 단일.
    /// 엔터티 원본을 그대로 반환 — 포맷은 진단 창 몫.
    /// </summary>
    public async Task<EmailEntity?> FetchEmailDetailAsync(string account, string id, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(account).Create();
        // Body is loaded with the row. The result is null when no message has this Id.
        return await ctx.Emails.Include(e => e.Body)
            .FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    /// <summary>
    /// 본문 대기 메일 진단. 계정마다 대기 집계(<see cref="AwaitingBodyGateQuery"/>)를 DB count 로 합산하고,
    /// 진단 열거 쿼리(<see cref="AwaitingBodyObservationQuery"/>)의 행을 상한까지 읽어 본문 행 유무, 잘못된 uid,
    /// 초안, folder_role 별 건수로 나눈다. folder_role 은 대소문자 무시로 합친다.
    /// </summary>
    public async Task<AwaitingBodyBreakdown> DescribeEmailsAwaitingBodyAsync(CancellationToken ct = default)
    {
        var scanned = 0; var total = 0; var noBody = 0; var withBody = 0; var invalidUid = 0; var draft = 0;
        var folderCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var scanLimited = false;
        foreach (var account in await GetAccountsAsync(ct))
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();

            // 상태별 카운트는 DB count 라 열거 상한과 무관하게 정확하다.
            total += await AwaitingBodyGateQuery(ctx).CountAsync(ct);

            // 버킷 산출은 행 열거가 필요하므로 열거만 상한(2000)으로 제한한다.
            var rows = await AwaitingBodyObservationQuery(ctx)
                .Select(e => new
                {
                    HasBodyRow = e.Body != null,
                    e.Uid,
                    e.IsDraft,
                    e.FolderRole,
                })
                .Take(DiagnosticScanLimit)
                .ToListAsync(ct);
            // The cap applies per account, so scanned can exceed 2000 with several accounts. An
            // account with exactly 2000 matching rows is also flagged as limited, even when
            // nothing was cut off.
            if (rows.Count >= DiagnosticScanLimit) scanLimited = true;

            foreach (var r in rows)
            {
                // scanned counts only the rows actually read, which is at most 2000 per account.
                // It is not the full number of matching rows.
                scanned++;
                if (r.HasBodyRow) withBody++;
                else noBody++;
                // The observation query does not filter on uid, draft or folder, so these buckets
                // count rows that the gate query leaves out of total. The buckets are therefore
                // not subsets of total.
                if (r.Uid <= 0) invalidUid++;

                // 초안(is_draft 또는 folder_role=draft) — folder_role 은 대소문자 무시 비교.
                if (r.IsDraft || string.Equals(r.FolderRole, "draft", StringComparison.OrdinalIgnoreCase)) draft++;

                // A null and an empty folder_role both land in the same "(없음)" bucket. Because the
                // dictionary ignores case, "Inbox" and "INBOX" merge, and the key keeps the casing
                // seen first.
                var folder = string.IsNullOrEmpty(r.FolderRole) ? "(없음)" : r.FolderRole;
                folderCounts[folder] = folderCounts.TryGetValue(folder, out var c) ? c + 1 : 1;
            }
        }

        // OrderByDescending is stable, so folders with equal counts keep the dictionary's
        // enumeration order.
        var folders = folderCounts.OrderByDescending(kv => kv.Value).ToList();

        return new AwaitingBodyBreakdown(scanned, total, noBody, withBody, invalidUid, draft, folders, scanLimited);
    }

    /// <summary>연동 계정의 이메일 주소 목록(중복/빈 값 제거). 순서 보존.</summary>
    private async Task<IReadOnlyList<string>> GetAccountsAsync(CancellationToken ct)
    {
        var linked = await _linked.ListAsync(ct);
        // Distinct uses the default comparer, so addresses that differ only in case are counted as
        // separate accounts. Null and empty addresses are dropped, and first-seen order is kept.
        return linked.Select(u => u.Email).Where(e => !string.IsNullOrEmpty(e)).Distinct().ToList();
    }

    /// <summary>
    /// 대기 집계 술어 — ai_summary 가 비었고 본문 행이 없으며 uid&gt;0, 초안 아님,
    /// folder_role 이 NULL 이거나 draft/trash/spam 이 아닌(대소문자 무시) 메일.
    /// </summary>
    private static IQueryable<EmailEntity> AwaitingBodyGateQuery(EmailDbContext ctx)
        => ctx.Emails.AsNoTracking()
            .Where(e => (e.AiSummary == null || e.AiSummary == "")
                        && !ctx.EmailBodies.Any(b => b.Id == e.Id)
                        && e.Uid > 0
                        && !e.IsDraft
                        && (e.FolderRole == null
                            || !(e.FolderRole.ToLower() == "draft"
                                 || e.FolderRole.ToLower() == "trash"
                                 || e.FolderRole.ToLower() == "spam")));

    /// <summary>
    /// 진단 열거 쿼리 — ai_summary 가 비었고 본문 행이 없거나 IMAP 본문(plain/html)이 모두 빈 메일.
    /// </summary>
    private static IQueryable<EmailEntity> AwaitingBodyObservationQuery(EmailDbContext ctx)
        => ctx.Emails.AsNoTracking()
            .Where(e => (e.AiSummary == null || e.AiSummary == "")
                        && (e.Body == null || ((e.Body.ImapPlainBody == null || e.Body.ImapPlainBody == "") && (e.Body.ImapHtmlBody == null || e.Body.ImapHtmlBody == ""))));
}
