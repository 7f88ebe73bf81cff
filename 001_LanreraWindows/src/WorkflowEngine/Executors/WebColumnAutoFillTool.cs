using System.Globalization;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// [steward] Shared "source + column → DataSheet column" mapping for crawled web results. Pre-resolved
/// <see cref="CrawlResultRow"/> rows are exploded into per-paragraph entries and rows keyed by English and
/// Korean column names; single values are mapped by column type with a keyword fallback.
/// </summary>
internal static class WebColumnAutoFillTool
{
    /// <summary>
    /// One entry per paragraph unit of each successful <see cref="CrawlResultRow"/>
    /// (<c>url, title, content, summary, published_at, fetched_at</c>), plus a matching row dictionary keyed by
    /// English and Korean column names. A row with no blocks collapses to a single entry over <c>Content</c> directly.
    /// </summary>
    public static (List<Dictionary<string, string>> Translations, List<Dictionary<string, string>> Rows) Build(
        IReadOnlyList<CrawlResultRow> results, DateTime fetchedAtDate)
    {
        string fetchedAt = IsoDay(fetchedAtDate);
        // Failed crawl rows, those with a non-null Error, are dropped before exploding into
        // paragraphs.
        var translations = results.Where(r => r.Error == null).SelectMany(r =>
            ExplodeUnits(r.Blocks, r.Content).Select(body => new Dictionary<string, string>
            {
                ["url"] = r.Url,
                ["title"] = r.Title ?? string.Empty,
                ["content"] = body,
                ["summary"] = r.Summary ?? string.Empty,
                ["published_at"] = r.PublishedAt ?? string.Empty,
                ["fetched_at"] = fetchedAt
            })).ToList();
        // Each value is stored under English and Korean aliases so a sheet column matches in
        // either language; status is always the fixed collected token.
        var rows = translations.Select(t => new Dictionary<string, string>
        {
            ["url"] = t["url"], ["URL"] = t["url"], ["링크"] = t["url"],
            ["title"] = t["title"], ["제목"] = t["title"],
            ["content"] = t["content"], ["본문"] = t["content"], ["내용"] = t["content"],
            ["summary"] = t["summary"], ["요약"] = t["summary"],
            ["published_at"] = t["published_at"], ["발행일"] = t["published_at"],
            ["fetched_at"] = t["fetched_at"], ["수집일"] = t["fetched_at"],
            ["status"] = "수집완료"
        }).ToList();
        return (translations, rows);
    }

    public static IReadOnlyList<string> ExplodeUnits(IReadOnlyList<string> blocks, string content)
    {
        // Blocks win over Content; Content is used only when there are no blocks, and null Content
        // becomes one empty entry.
        if (blocks != null && blocks.Count > 0) return blocks;
        return new List<string> { content ?? string.Empty };
    }

    /// <summary>Auto-fills one column from a crawled hub row — Url by column type or keyword, title by keyword,
    /// Status by column type only; any other column stays empty. Body/summary are not filled here; they come
    /// from the exploded rows built by <see cref="Build"/>.</summary>
    public static string Value(DataSheetColumnType columnType, string columnName, string url, string title, bool succeeded)
    {
        // Column names are matched case-insensitively by substring, so "Source URL" or "링크 주소"
        // both map to the url.
        string c = columnName.ToLowerInvariant();
        // The url check runs first, so a column named like "title link" gets the url, not the
        // title.
        if (columnType == DataSheetColumnType.Url || c.Contains("url") || c.Contains("링크") || c.Contains("link")) return url;
        if (c.Contains("제목") || c.Contains("title")) return title ?? string.Empty;
        // [steward] Status columns stamp the localized Done/Failed token.
        if (columnType == DataSheetColumnType.Status)
            return succeeded ? Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.dataSheet.webSearch.statusOption.done") : Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.dataSheet.webSearch.statusOption.failed");
        return string.Empty;
    }

    /// <summary>
    /// The invariant culture keeps the date as yyyy-MM-dd whatever the user's locale, e.g.
    /// 2024-03-05.
    /// </summary>
    private static string IsoDay(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
