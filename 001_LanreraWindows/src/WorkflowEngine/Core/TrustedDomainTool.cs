namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// URL 호스트의 클라우드 도메인(구글/네이버/애플) 판정 단일 지점.
/// 호출별 도메인 집합을 넘기면 기본 집합 대신 그것으로 판정한다.
/// </summary>
public static class TrustedDomainTool
{
    /// <summary>
    /// 기본 클라우드 저장소 도메인 집합.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultCloudDomains =
        new HashSet<string>(StringComparer.Ordinal)
        {
            // Google Drive·아이클라우드·네이버
            "drive.google.com", "docs.google.com",
            "icloud.com", "www.icloud.com",
            "naver.me", "mail.naver.com", "drive.naver.com",
        };

    /// <summary>URL 호스트가 화이트리스트 도메인(하위 포함)인지.</summary>
    public static bool IsTrusted(string host,
        IReadOnlySet<string>? domains = null)
    {
        var set = domains ?? DefaultCloudDomains;
        // The host is lowercased but the set compares ordinally, so a caller-supplied set must
        // hold lowercase entries to match.
        var h = host.ToLowerInvariant();
        return set.Contains(h) ||
               set.Any(d => h.EndsWith("." + d, StringComparison.Ordinal));
    }

    /// <summary>URL 전체(호스트 추출)의 화이트리스트 판정.</summary>
    public static bool IsTrusted(Uri url,
        IReadOnlySet<string>? domains = null) =>
        url.IsAbsoluteUri && IsTrusted(url.Host, domains);

    /// <summary>URL 묶음 중 화이트리스트 호스트만 남긴다.</summary>
    public static List<Uri> Filter(IEnumerable<Uri> urls,
        IReadOnlySet<string>? domains = null) =>
        urls.Where(u => IsTrusted(u, domains)).ToList();
}
