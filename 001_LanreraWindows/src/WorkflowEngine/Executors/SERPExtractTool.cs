using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 검색 결과·크롤 주소 도구 — 같은 문서를 가리키는 주소를 한 키로 묶고(DedupKey),
/// 주소 모양으로 기사(수집) 페이지인지 목록(탐색) 페이지인지 가른다.
/// </summary>
internal static class SERPExtractTool
{
    private static readonly Regex DatePath = new(@"/(19|20)\d{2}([/-]?\d{2})", RegexOptions.Compiled);
    private static readonly Regex LongNumber = new(@"\d{5,}", RegexOptions.Compiled);
    private static readonly Regex ArticleWord = new(@"(article|news|story|post|view|read|blog|entry|doc)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// 중복 판정 키 — 스킴·"www."·조각(#)·추적 파라미터(utm_*, fbclid, gclid)·끝 슬래시를 뺀 주소.
    /// 주소로 읽히지 않으면 앞뒤 공백만 지운 원문이다.
    /// </summary>
    public static string DedupKey(string url)
    {
        var raw = (url ?? string.Empty).Trim();
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return raw;
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        var query = string.Join("&", uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(kv => !kv.StartsWith("utm_", StringComparison.OrdinalIgnoreCase)
                         && !kv.StartsWith("fbclid=", StringComparison.OrdinalIgnoreCase)
                         && !kv.StartsWith("gclid=", StringComparison.OrdinalIgnoreCase)));
        var path = uri.AbsolutePath.TrimEnd('/');
        var port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port;
        return host + port + path + (query.Length > 0 ? "?" + query : string.Empty);
    }

    /// <summary>
    /// 기사처럼 보이는 주소인지 — 날짜 경로, 긴 번호, 기사 낱말이 든 깊은 경로, .html 류 파일.
    /// 도메인 첫 화면·짧은 분류 경로는 목록으로 본다.
    /// </summary>
    public static bool IsLikelyArticleUrl(string url)
    {
        if (!Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var uri)) return false;
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.Length == 0) return false;
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var last = segments[^1];
        if (DatePath.IsMatch(path) || LongNumber.IsMatch(path + uri.Query)) return true;
        if (last.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || last.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)
            || last.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return true;
        if (segments.Length >= 2 && ArticleWord.IsMatch(path) && last.Length >= 8) return true;
        // 낱말 여럿을 이은 슬러그(my-long-article-title)는 기사로 본다.
        return last.Count(c => c == '-') >= 3;
    }
}
