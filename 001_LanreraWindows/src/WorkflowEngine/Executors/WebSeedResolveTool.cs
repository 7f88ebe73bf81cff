/*
 * Merges configured and sheet-supplied seed URLs into one list; each is trimmed and given a scheme
 * when it lacks one, and blanks and exact duplicates are dropped.
 */
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 웹 검색 시드 URL 해소 — config urls + sheet_urls(runtimeSource) 합성·정규화·중복 제거.
internal static class WebSeedResolveTool
{
    public static List<string> Resolve(
        IReadOnlyList<string>? configUrls,
        IReadOnlyList<string>? sheetUrls,
        Func<string, string> resolveTemplate)
    {
        var merged = new List<string>();
        if (configUrls != null)
            merged.AddRange(configUrls.Select(u => Normalize(resolveTemplate(u))).Where(u => u.Length > 0));
        if (sheetUrls != null)
            merged.AddRange(sheetUrls.Select(Normalize).Where(u => u.Length > 0));
        return merged.Distinct().ToList();
    }

    private static string Normalize(string raw)
    {
        var c = raw.Trim();
        if (c.Length == 0) return string.Empty;
        if (c.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || c.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return c;
        return "https://" + c;
    }
}
