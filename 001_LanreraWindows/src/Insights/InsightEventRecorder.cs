using System.Globalization;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models.Insights;
using Microsoft.EntityFrameworkCore;

namespace Lanrera.Windows.Insights;

/// <summary>
/// 인사이트 이벤트 집계 읽기 — 이벤트는 계정 저장소의 InsightEventCounters 에 날짜별로 쌓인다.
/// 키는 <c>유형|하위유형|yyyy-MM-dd</c>(횟수)와 <c>…|sum</c>(이벤트 값의 합). 기간은 날짜 단위로 센다.
/// </summary>
public sealed class InsightEventRecorder
{
    private const string SumSuffix = "|sum";

    /// <summary>하위 유형별 합계 — 횟수와 값의 합.</summary>
    public readonly record struct SubTypeCount(string SubType, int Count, long TotalNum);

    /// <summary>기간 안의 한 유형·하위 유형 이벤트 횟수.</summary>
    public static async Task<int> TotalCountAsync(EmailDbContext ctx, string eventType, string subType,
        DateTime start, DateTime end, CancellationToken ct = default)
        => (await CountsBySubTypeAsync(ctx, eventType, start, end, ct).ConfigureAwait(false))
            .Where(c => c.SubType == subType)
            .Sum(c => c.Count);

    /// <summary>기간 안의 한 유형 이벤트를 하위 유형별로 — 횟수 많은 순, 같으면 이름 순.</summary>
    public static async Task<IReadOnlyList<SubTypeCount>> CountsBySubTypeAsync(EmailDbContext ctx, string eventType,
        DateTime start, DateTime end, CancellationToken ct = default)
    {
        var prefix = eventType + "|";
        var rows = await ctx.InsightEventCounters.AsNoTracking()
            .Where(c => c.EventKey.StartsWith(prefix))
            .Select(c => new { c.EventKey, c.Count })
            .ToListAsync(ct).ConfigureAwait(false);

        var counts = new Dictionary<string, (int Count, long Sum)>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var isSum = row.EventKey.EndsWith(SumSuffix, StringComparison.Ordinal);
            var key = isSum ? row.EventKey[..^SumSuffix.Length] : row.EventKey;
            var parts = key.Split('|');
            if (parts.Length != 3
                || !DateTime.TryParseExact(parts[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                || day < start.Date || day > end.Date)
                continue;
            counts.TryGetValue(parts[1], out var acc);
            counts[parts[1]] = isSum ? (acc.Count, acc.Sum + row.Count) : (acc.Count + (int)row.Count, acc.Sum);
        }

        return counts
            .Select(kv => new SubTypeCount(kv.Key, kv.Value.Count, kv.Value.Sum))
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.SubType, StringComparer.Ordinal)
            .ToList();
    }
}
