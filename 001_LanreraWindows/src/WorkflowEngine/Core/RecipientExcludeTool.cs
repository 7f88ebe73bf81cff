namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>범용 수신자 제외 도구 — List&lt;RecipientCandidate&gt; + Set&lt;string&gt; → 차집합.
/// 예: 내부 도메인 제외 / 특정 도메인 차단. 이메일은 소문자+trim 정규화 후 비교.</summary>
public static class RecipientExcludeTool
{
    public static IReadOnlyList<RecipientCandidate> Excluding(
        IReadOnlyList<RecipientCandidate> candidates,
        IReadOnlySet<string> emails)
    {
        // Entries that are blank after trimming are dropped, so an empty address in the set never
        // removes a candidate.
        var norm = emails.Select(e => e.ToLowerInvariant().Trim())
                         .Where(e => e.Length > 0)
                         .ToHashSet(StringComparer.Ordinal);
        // An empty exclusion set returns the caller's own list instance, not a copy.
        if (norm.Count == 0) return candidates;
        // Candidate addresses get the same lowercase and trim as the set, so the match ignores
        // case and surrounding spaces.
        return candidates.Where(c => !norm.Contains(c.Email.ToLowerInvariant().Trim())).ToList();
    }

    /// <summary>IEnumerable 오버로드 — IReadOnlySet 를 만들지 않아도 사용 가능.</summary>
    public static IReadOnlyList<RecipientCandidate> Excluding(
        IReadOnlyList<RecipientCandidate> candidates,
        IEnumerable<string> emails)
        => Excluding(candidates, (IReadOnlySet<string>)emails.ToHashSet(StringComparer.Ordinal));
}
