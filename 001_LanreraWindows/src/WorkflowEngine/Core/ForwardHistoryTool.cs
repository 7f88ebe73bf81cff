namespace Lanrera.Windows.WorkflowEngine.Core;

// 보낸 편지함에서 '전달한 메일' 패턴으로 받은 사람 후보를 찾는 경량 도구 — 순수 문자열 로직.
public static class ForwardHistoryTool
{
    // '전달한 메일' 제목 패턴 — 한·영(FW:/Fwd:/전달)
    private static readonly string[] ForwardSubjectTokens = ["fwd", "fw:", "전달"];
    public static bool MatchesForwardSubject(string? subject)
    {
        if (string.IsNullOrEmpty(subject)) return false;
        foreach (string token in ForwardSubjectTokens)
            if (subject.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    // 보낸 편지함 스캔 상한
    public const int MaxScan = 300;

    // 보낸 편지함 행(제목·받는 사람·요약) → 받는 사람 후보. 보낸 사람 자신 제외·주소별 점수 합산 → 최고치로 정규화 → min(0.95, 0.55 + 0.4×t)
    public readonly record struct SentRow(string? Subject, string? ToRecipients, string? AiSummary);
    public static IReadOnlyList<RecipientCandidate> ForwardTargets(IEnumerable<SentRow>? rows, string? senderEmail, string? senderDomain, int limit)
    {
        if (rows is null) return [];
        string? domain = senderDomain?.Trim().ToLowerInvariant();
        string? same = senderEmail?.Trim().ToLowerInvariant();
        var score = new Dictionary<string, double>(StringComparer.Ordinal);
        var displayOrig = new Dictionary<string, string>(StringComparer.Ordinal);   // 점수키 → 받는사람 원본(정규화 전 bare 주소 — 사용자 표기 보존)
        var order = new List<string>();
        foreach (SentRow r in rows)
        {
            if (!MatchesForwardSubject(r.Subject)) continue;
            string body = $"{r.Subject ?? string.Empty} {r.AiSummary ?? string.Empty}".ToLowerInvariant();
            double weight = 1.0;
            // The address weight is checked after the domain weight, so a row naming both scores
            // 4, not 7.
            if (!string.IsNullOrEmpty(domain) && body.Contains(domain)) weight = 3.0;   // 본문이 보낸 사람 도메인을 언급
            if (!string.IsNullOrEmpty(same) && body.Contains(same)) weight = 4.0;   // 본문이 보낸 사람 주소를 언급
            foreach (string part in (r.ToRecipients ?? string.Empty).Split(','))
            {
                string? bare = BareEmail(part);
                if (bare is null) continue;
                string key = bare.ToLowerInvariant();
                if (same is not null && key == same) continue;   // 보낸 사람 자신은 제외
                // Weights add up per address, so a person on three plain forwards scores 3.0.
                if (!score.ContainsKey(key)) { order.Add(key); score[key] = 0d; } score[key] += weight;
                // The first spelling seen is the one shown, while later case variants only add to
                // the score.
                if (!displayOrig.ContainsKey(key)) displayOrig[key] = bare;
            }
        }
        if (score.Count == 0) return [];
        // max is greater than zero because every stored score had at least weight 1 added.
        double max = score.Values.Max();
        // OrderByDescending is stable, so ties keep first-seen order. Scores 4 and 2 give
        // confidences 0.95 and 0.75.
        return order.OrderByDescending(key => score[key]).Take(Math.Max(0, limit))
            .Select(key => new RecipientCandidate(displayOrig[key], null, Math.Min(0.95, 0.55 + 0.4 * (score[key] / max)), "forward_history")).ToList();
    }

    // "이름 <a@b.com>" → "a@b.com"/" a@b.com" → "a@b.com"/"not-a-mail" → null(후보 제외)
    private static string? BareEmail(string token)
    {
        string t = token.Trim();
        // LastIndexOf takes the final bracket pair, so a display name containing "<" does not
        // confuse the split.
        int lt = t.LastIndexOf('<'), gt = t.LastIndexOf('>');
        if (lt >= 0 && gt >= 0 && lt < gt)
        {
            string inner = t[(lt + 1)..gt].Trim();
            return inner.Contains('@') ? inner : null;
        }
        return t.Contains('@') ? t : null;
    }
}
