/*
 * Classifies mail for insights from plain strings. A sender counts as automated when the
 * lowercased part before '@' contains a listed pattern. A subject is a reply only when it begins
 * with Re: prefixes, and a forward when Fwd:, FW: or Forward: appears anywhere in it.
 */
using System.Text.RegularExpressions;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Insights;

/// <summary>
/// 자동발송 발신자 판별, 답장·포워드 제목 판별.
/// </summary>
public static class InsightHeuristics
{
    /// <summary>
    /// Eleven patterns; the ten-entry list below is the same minus "do_not_reply".
    /// </summary>
    public static readonly string[] AutoPatterns =
    {
        "no-reply", "noreply", "no_reply", "notification", "mailer-daemon",
        "postmaster", "bounce", "alert", "donotreply", "do-not-reply", "do_not_reply",
    };

    public static readonly string[] AutoPatterns10 =
    {
        "no-reply", "noreply", "no_reply", "notification", "mailer-daemon",
        "postmaster", "bounce", "alert", "donotreply", "do-not-reply",
    };

    /// <summary>
    /// Defaults to AutoPatterns10, so "do_not_reply" senders match only when AutoPatterns is
    /// passed. Patterns found only in the domain never count.
    /// </summary>
    public static bool IsAutomatedSender(string email, string[]? patterns = null)
    {
        var local = LocalPart(email);
        return (patterns ?? AutoPatterns10).Any(p => local.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Lowercases first so the ordinal match above is case-insensitive; null gives "", which
    /// matches no pattern. "No-Reply@x" gives "no-reply".
    /// </summary>
    public static string LocalPart(string email)
    {
        var lower = (email ?? string.Empty).ToLowerInvariant();
        var at = lower.IndexOf('@');
        return at < 0 ? lower : lower.Substring(0, at);
    }

    /// <summary>
    /// Insights 분석용 답장 제목 판별. ^\s*(Re(\[\d+\])?:\s*)+ — 제목 시작에 앵커.
    /// "FWD: Re: invoice"처럼 중간에 오는 Re:는 답장으로 보지 않는다.
    /// </summary>
    private static readonly Regex ReplyRegex = new(
        @"^\s*(Re(\[\d+\])?:\s*)+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsReplySubject(string? subject)
        => !string.IsNullOrEmpty(subject) && ReplyRegex.IsMatch(subject);

    /// <summary>Insights 분석용 답장 여부 — In-Reply-To 헤더 또는 답장 제목.</summary>
    public static bool IsReply(EmailEntity email)
        => email.HeaderInfo()?.InReplyTo != null || IsReplySubject(email.Subject);

    /// <summary>
    /// Unlike IsReplySubject, this is not anchored: "Re: Fwd: plan" is both a reply and a forward.
    /// </summary>
    public static bool IsForwardSubject(string? subject)
    {
        if (string.IsNullOrEmpty(subject)) return false;
        return subject.Contains("Fwd:", StringComparison.OrdinalIgnoreCase)
               || subject.Contains("FW:", StringComparison.OrdinalIgnoreCase)
               || subject.Contains("Forward:", StringComparison.OrdinalIgnoreCase);
    }
}
