
/*
 * Ranks a URL pool by how many query terms appear in each URL's looked-up title and keeps the top
 * cap entries, while pools within cap or queries with no usable terms keep their original order.
 */
namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// Trims an over-collected URL frontier by lexical match of the page titles
/// against the query terms, keeping the original order among equal scores.
/// </summary>
internal static class RelevanceRecallTool
{
    public static List<string> Trim(IReadOnlyList<string> pool,
        IReadOnlyDictionary<string, string> titleMap,
        IReadOnlyList<string> terms, int cap)
    {
        if (pool.Count <= cap) return pool.ToList();
        // Terms shorter than two characters after lowercasing are dropped. If none remain, the
        // first cap URLs come back unranked.
        var lowTerms = terms.Select(t => (t ?? string.Empty).ToLowerInvariant())
            .Where(t => t.Length >= 2).ToList();
        if (lowTerms.Count == 0) return pool.Take(cap).ToList();
        return pool
            .Select((url, order) =>
            {
                string key = (url ?? string.Empty).ToLowerInvariant();
                // The title is looked up by the lowercased URL first, then by the key
                // WebCrawlVisitedStore.UrlKey derives from it. A URL with no title scores zero.
                string title = (Lookup(titleMap, key) ?? Lookup(titleMap, WebCrawlVisitedStore.UrlKey(key)) ?? string.Empty)
                    .ToLowerInvariant();
                // Each term counts once however often it occurs: with terms [rust, async] the
                // title "async rust guide" scores 2.
                int score = lowTerms.Count(t => title.Contains(t, StringComparison.Ordinal));
                return (score, order, url: url ?? string.Empty);
            })
            .OrderByDescending(x => x.score).ThenBy(x => x.order)
            .Take(cap).Select(x => x.url).ToList();
    }

    private static string? Lookup(IReadOnlyDictionary<string, string> map, string key)
        => map.TryGetValue(key, out var title) ? title : null;
}
