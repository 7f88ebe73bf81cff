using System.Linq.Expressions;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Core;

namespace Lanrera.Windows.Insights;

/// <summary>
/// insight 쿼리 공통 진입점 — 계정 루프 / 기간 필터 + trash·spam 제외 /
/// outgoing·incoming 정의.
/// </summary>
public sealed class InsightQuery
{
    private readonly PersistenceController _persistence;

    public InsightQuery(PersistenceController persistence)
    {
        _persistence = persistence;
    }

    /// <summary>계정마다 EmailDbContext를 하나 열고, 처리 후 해제한다.</summary>
    public async Task ForEachAccountAsync(
        IReadOnlyList<string> accounts,
        Func<EmailDbContext, string, Task> body,
        CancellationToken ct = default)
    {
        foreach (var email in accounts)
        {
            // A new context is opened for each account and disposed before the next one, so only
            // one is open at a time. The cancellation token is not checked inside the loop.
            await using var ctx = _persistence.OpenStoreFor(email).Create();
            await body(ctx, email);
        }
    }

    /// <summary>휴지통/스팸 제외 (필수) — folder_role이 없거나 null이면 유지.</summary>
    public static IQueryable<EmailEntity> ExcludeTrashSpam(IQueryable<EmailEntity> q)
        => q.Where(e =>
            e.FolderRole == null
            || (e.FolderRole.ToLower() != "trash" && e.FolderRole.ToLower() != "spam"));

    /// <summary>기간 필터(타임스탬프 기준) + trash/spam 제외.</summary>
    public static IQueryable<EmailEntity> InPeriod(IQueryable<EmailEntity> q, InsightPeriod period)
        => ExcludeTrashSpam(q.Where(e => e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc));

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this means (role is "sent") OR IsOutgoing.
    /// Incoming is the complement, so a sent-folder mail with IsOutgoing false counts only as
    /// outgoing.
    /// </summary>
    public static IQueryable<EmailEntity> Outgoing(IQueryable<EmailEntity> q)
        => q.Where(e => e.FolderRole != null && e.FolderRole.ToLower() == "sent" || e.IsOutgoing);

    public static IQueryable<EmailEntity> Incoming(IQueryable<EmailEntity> q)
        => q.Where(e => !e.IsOutgoing && (e.FolderRole == null || e.FolderRole.ToLower() != "sent"));
}
