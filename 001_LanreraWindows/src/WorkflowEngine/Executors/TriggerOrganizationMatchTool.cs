namespace Lanrera.Windows.WorkflowEngine.Executors;

// 트리거 조직 매칭의 순수 판정.
public static class TriggerOrganizationMatchTool
{

    /// <summary>
    /// Both sides must already be lowercase; only the sender side is lowercased and trimmed here.
    /// An empty sender never matches.
    /// </summary>
    public static bool MatchesMemberEmail(ISet<string>? memberEmails, string? senderEmail)
    {
        var normalized = senderEmail?.ToLowerInvariant().Trim() ?? string.Empty;
        if (normalized.Length == 0) return false;
        return memberEmails != null && memberEmails.Contains(normalized);
    }

    // 도메인 동등 매칭:
    // (a) 발신자 도메인 ∈ 멤버 이메일에서 추출한 도메인 집합 (정확히 일치)
    // (b) 보조: 점을 뺀 도메인과 조직명(공백·점 제거, 소문자)이 서로 substring 관계
    public static bool MatchesByDomain(
        IReadOnlyList<string>? memberEmails,
        IReadOnlyList<string>? orgNames,
        string? senderDomain,
        bool matchEmptyOrgName = false)
    {
        if (senderDomain is null) return false;

        var senderDomainLower = senderDomain.ToLowerInvariant();
        // With matchEmptyOrgName set, an empty domain can reach the substring check below, where
        // "" is contained in every org name.
        if (!matchEmptyOrgName && senderDomainLower.Length == 0) return false;

        // (a) 멤버 이메일 도메인 정확 일치
        if (ExtractDomains(memberEmails).Contains(senderDomainLower))
            return true;

        // (b) 도메인 보조 검증: 도메인의 점 제거 후 조직명과 substring 매칭
        var stripped = senderDomainLower.Replace(".", string.Empty, StringComparison.Ordinal);
        if (orgNames is null) return false;

        // Substring matching runs in both directions. For example "acme.co.kr" stripped to
        // "acmecokr" matches the org name "Acme".
        foreach (var raw in orgNames)
        {
            var orgName = raw.ToLowerInvariant()
                .Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace(".", string.Empty, StringComparison.Ordinal);
            if (!matchEmptyOrgName && orgName.Length == 0) continue;
            if (stripped.Contains(orgName, StringComparison.Ordinal)
                || orgName.Contains(stripped, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    public static HashSet<string> ExtractDomains(IReadOnlyList<string>? emails)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (emails is null) return set;
        foreach (var email in emails)
        {
            var parts = email.ToLowerInvariant().Split('@', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2) set.Add(parts[1]);
        }
        return set;
    }
}
