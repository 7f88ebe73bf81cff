/*
 * Reads and saves insight documents in the account's store, with one short-lived context per call.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Repositories;

/// <summary>인사이트 계약. 이벤트 이력은 쌓기만(삭제·삭감 경로를 열지 않음).</summary>
public interface IInsightRepository
{
    Task<IReadOnlyList<InsightDocument>> RecentAsync(string accountEmail, int take = 10, CancellationToken ct = default);
    Task UpsertAsync(string accountEmail, InsightDocument doc, CancellationToken ct = default);
}

/// <summary>계정 저장소의 인사이트 문서(섹션 포함) 조회·갱신.</summary>
public class InsightRepository(PersistenceController persistence) : IInsightRepository
{
    /// <summary>
    /// Returns up to take documents of the account, newest GeneratedAt first, each with its
    /// Sections loaded and untracked.
    /// </summary>
    public async Task<IReadOnlyList<InsightDocument>> RecentAsync(string accountEmail, int take = 10, CancellationToken ct = default)
    {
        await using var ctx = persistence.OpenStoreFor(accountEmail).Create();
        return await ctx.InsightDocuments
            .Include(d => d.Sections)
            .AsNoTracking()
            .Where(d => d.AccountEmail == accountEmail)
            .OrderByDescending(d => d.GeneratedAt)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task UpsertAsync(string accountEmail, InsightDocument doc, CancellationToken ct = default)
    {
        await using var ctx = persistence.OpenStoreFor(accountEmail).Create();
        // Looks up by primary key: a missing id adds doc and the entities reachable from it, while
        // an existing one gets only doc's scalar property values copied over, so its Sections
        // collection is not written on update.
        var existing = await ctx.InsightDocuments.FindAsync(new object?[] { doc.Id }, ct);
        if (existing is null)
            ctx.InsightDocuments.Add(doc);
        else
            ctx.Entry(existing).CurrentValues.SetValues(doc);
        await ctx.SaveChangesAsync(ct);
    }
}
