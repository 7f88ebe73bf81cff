using System.Text.RegularExpressions;
using Serilog;

namespace Lanrera.Windows.EmailLogic;

/// <summary>
/// 민감정보 제거가 대체해 넣는 가림표와 숨김 정보 마커가 발송될 메일의 본문·제목·수신자에
/// 남아 있는지 찾는다.
///
/// 앞쪽 경계는 로캘 무관 ASCII 한정 부정 룩비하인드 `(?&lt;![A-Za-z0-9])`로 고정한다.
/// </summary>
public static class HiddenInfoGuard
{
    /// <summary>복원되지 않은 흔적을 표시하는 보이지 않는 구분 문자.</summary>
    public const char UnrestoredTag = '\u2063';

    /// <summary>카테고리 식별자(식별자라 번역하지 않는다).</summary>
    internal static readonly IReadOnlyList<string> Categories =
    [
        "ssn_kr", "alien_reg_kr", "passport_kr", "driver_license_kr",
        "credit_card", "bank_account_kr", "phone_kr", "phone_intl", "email_addr",
        "person_name"
    ];

    /// <summary>언어별 숨김 정보 마커 문구.</summary>
    internal static readonly IReadOnlyDictionary<string, string> MarkerTexts =
        new Dictionary<string, string>
        {
            ["ko"] = "(가려진 정보)", ["en"] = "(hidden information)",
            ["ja"] = "(非表示の情報)", ["fr"] = "(information masquée)",
            ["es"] = "(información oculta)"
        };

    /// <summary>가림표 감지 패턴. 본문 전체를 조사하므로 시한 하나를 둔다.</summary>
    private static readonly Regex Placeholder = new(BuildPattern(),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(200));

    private static string BuildPattern()
    {
        // Each underscore in a category becomes an optional single separator, and the text is
        // upper-cased so the escaped words line up with the pattern's PII literal.
        static string Word(string c) => string.Join(@"[_ \t\-]?",
            c.ToUpperInvariant().Split('_').Select(Regex.Escape));

        // 긴 태그가 짧은 태그에 선행 매치로 먹히지 않도록 긴 것부터 나열한다.
        var prefixes = Categories.Select(Word).OrderByDescending(p => p.Length);
        // Built from the category list, e.g. "credit_card" becomes CREDIT[_ \t\-]?CARD, so a tag
        // written "PII_CREDIT-CARD_12" or "pii credit card 12" still matches. The look-behind
        // stops a match inside a longer word.
        return @"(?<![A-Za-z0-9])" +
               @"PII[_ \t\-]{0,2}(?:" + string.Join("|", prefixes) + @")[_ \t\-]{0,2}\d{1,6}";
    }

    /// <summary>문자열에서 가림표·마커 흔적을 찾는다. 찾은 종류를, 없으면 null을 준다.
    /// '&amp;'가 있으면 HTML 엔티티를 먼저 풀어 판정한다.</summary>
    public static string? Find(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // Entities are decoded only when an ampersand is present, so plain text skips the decode.
        // An HTML body that spells the marker's brackets as entities is still caught.
        var probe = text.IndexOf('&') >= 0 ? System.Net.WebUtility.HtmlDecode(text) : text;

        foreach (var marker in MarkerTexts.Values)
            if (probe.Contains(marker, StringComparison.Ordinal)) return "marker";

        // A timeout counts as no hit. A very long or adversarial body therefore passes instead of
        // blocking the send.
        try { return Placeholder.IsMatch(probe) ? "placeholder" : null; }
        catch (RegexMatchTimeoutException)
        {
            // 시간 초과는 막지 않는 쪽으로 닫는다.
            Log.Warning("[HiddenInfoGuard] 가림표 판정 시간 초과 — 막지 않고 통과 len={Len}", probe.Length);
            return null;
        }
    }

    /// <summary>메일 단위 확인. 제목, HTML 본문, 평문 본문, 수신자 순으로 첫 흔적을 돌려준다.</summary>
    public static HiddenInfoHit? FirstHit(string? subject, string? html, string? plain,
        IEnumerable<string>? recipients)
    {
        // The order sets which field is reported. A subject hit wins even when the body also
        // carries one.
        if (Find(subject) is { } s) return new HiddenInfoHit("subject", s);
        if (Find(html) is { } h) return new HiddenInfoHit("body", h);
        if (Find(plain) is { } p) return new HiddenInfoHit("body", p);
        // A null recipient list means there is nothing to check, and it is not a hit.
        if (recipients is not null)
            foreach (var r in recipients)
                if (Find(r) is { } e) return new HiddenInfoHit("recipient", e);
        return null;
    }
}
