namespace Lanrera.Windows.NetworkCanvas;

/// <summary>
/// 메일 목적 규칙 판정 — 제목·본문 줄·발신 주소·내가 답했는지로 목적 이름 하나를 고른다.
/// 맞는 규칙이 없으면 null(AI나 다음 단계가 정한다). 규칙은 위에서부터 처음 맞는 것.
/// </summary>
public static class MailPurpose
{
    public const string Conversation = "업무·대화";
    public const string AccountSecurity = "계정·보안";
    public const string Billing = "결제·구독";
    public const string Orders = "주문·배송";
    public const string Policy = "정책·약관";
    public const string Promotion = "프로모션";
    public const string Newsletter = "뉴스레터";
    public const string Activity = "활동·알림";

    /// <summary>아는 목적 이름 — AI 답도 이 이름만 받는다.</summary>
    public static readonly IReadOnlySet<string> Names = new HashSet<string>(StringComparer.Ordinal)
    {
        Conversation, AccountSecurity, Billing, Orders, Policy, Promotion, Newsletter, Activity,
    };

    /// <summary>
    /// Rules are tried top to bottom and the first rule with any matching word wins. So "결제 비밀번호
    /// 변경" is 계정·보안, not 결제. Each word is a case-insensitive substring test with no word
    /// boundaries.
    /// </summary>
    private static readonly (string Purpose, string[] Words)[] Rules =
    {
        (AccountSecurity, new[] { "비밀번호", "로그인", "인증번호", "인증 코드", "보안", "본인 확인", "password", "sign-in", "sign in", "log in", "login", "verification", "verify", "security", "two-factor", "2fa", "otp" }),
        (Billing, new[] { "결제", "영수증", "청구", "구독", "인보이스", "자동 갱신", "receipt", "invoice", "payment", "billing", "subscription", "renewal" }),
        (Orders, new[] { "주문", "배송", "출고", "발송 완료", "order", "shipped", "shipping", "delivery", "delivered" }),
        (Policy, new[] { "약관", "개인정보", "처리방침", "정책 변경", "terms of service", "terms of use", "privacy", "policy update" }),
        (Promotion, new[] { "(광고)", "[광고]", "할인", "특가", "쿠폰", "세일", "혜택", "% off", "sale", "coupon", "deal", "promo", "discount", "offer" }),
        (Newsletter, new[] { "뉴스레터", "newsletter", "weekly digest", "digest", "this week in" }),
        (Activity, new[] { "알림", "댓글", "멘션", "초대", "notification", "mentioned", "commented", "invited", "reminder", "activity", "new follower" }),
    };

    /// <summary>
    /// 목적 판정. 내가 답한 스레드는 대화. 그 밖에는 제목을 먼저, 다음으로 본문 줄을 규칙에 대 본다.
    /// </summary>
    public static string? Classify(string? subject, IReadOnlyList<string> lines, string? email, bool repliedByMe)
    {
        if (repliedByMe) return Conversation;

        var s = subject ?? string.Empty;
        // A subject hit wins over every body line, even a line that matches an earlier rule.
        var byTitle = Match(s);
        if (byTitle != null) return byTitle;

        // Lines are checked in their given order, and the first line with any hit decides. A null
        // list is treated as empty.
        foreach (var line in lines ?? Array.Empty<string>())
        {
            var byLine = Match(line);
            if (byLine != null) return byLine;
        }

        // 발신 주소의 앞부분만 보이는 경우 — 뉴스레터·마케팅 주소.
        var local = LocalPart(email);
        // These checks run only when no text rule matched. Their order decides ties: a local part
        // with both "news" and "promo" is 뉴스레터. LocalPart already lowercased it, so ordinal
        // comparison ignores case here.
        if (local.Contains("newsletter", StringComparison.Ordinal) || local.Contains("news", StringComparison.Ordinal)) return Newsletter;
        if (local.Contains("marketing", StringComparison.Ordinal) || local.Contains("promo", StringComparison.Ordinal)) return Promotion;
        if (local.Contains("security", StringComparison.Ordinal)) return AccountSecurity;
        if (local.Contains("billing", StringComparison.Ordinal) || local.Contains("invoice", StringComparison.Ordinal)) return Billing;
        return null;
    }

    private static string? Match(string text)
    {
        // A blank subject or line never matches a rule.
        if (string.IsNullOrWhiteSpace(text)) return null;
        foreach (var (purpose, words) in Rules)
            foreach (var w in words)
                if (text.Contains(w, StringComparison.OrdinalIgnoreCase)) return purpose;
        return null;
    }

    private static string LocalPart(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return string.Empty;
        var at = email.IndexOf('@');
        // With no '@', the whole address is treated as the local part.
        return (at < 0 ? email : email[..at]).Trim().ToLowerInvariant();
    }
}
