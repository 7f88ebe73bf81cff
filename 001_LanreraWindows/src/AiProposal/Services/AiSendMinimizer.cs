using System.Text.RegularExpressions;

namespace Lanrera.Windows.AiProposal.Services;

/// <summary>
/// AI 서버로 보내는 본문을 최소화한다. text/plain 본문은 인용·서명 시작 지점 이후와 '>' 인용 줄을
/// 잘라내고, 길이가 <see cref="MaxBodyChars"/> 를 넘으면 앞부분과 끝 <see cref="TailChars"/> 만 남긴다.
/// 플래그 기본값은 false(비활성).
/// </summary>
public static class AiSendMinimizer
{
    /// <summary>opt-in 플래그 — 기본 비활성.</summary>
    public static bool Enabled = false;
    /// <summary>
    /// Cap output length: MaxBodyChars - TailChars (5000) head chars + Omitted + 1000 tail chars;
    /// e.g. a 9000-char body keeps 0..4999 and 8000..8999.
    /// </summary>
    public const int MaxBodyChars = 6000;
    public const int TailChars = 1000;
    public const string Omitted = "\n[… omitted …]\n";

    /// <summary>
    /// Matches a whole line that opens a quoted reply or forward header in several languages; the
    /// 200 ms timeout bounds the cost of the .{0,200} wildcards.
    /// </summary>
    private static readonly Regex QuoteStart = new(
        @"^\s*(?:On\b.{0,200}\bwrote:|-{2,}\s*Original Message\s*-{2,}|-{2,}\s*Forwarded message\s*-{2,}|-{2,}\s*원본 메일\s*-{2,}|-{2,}\s*전달된 메일\s*-{2,}|.{0,200}님이 작성:|\d{4}[년./-].{0,120}(?:작성|wrote):|Le\b.{0,200}\ba écrit\s?:|El\b.{0,200}\bescribió:|.{0,200}のメール:)\s*$",
        RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Standard "-- " signature delimiter line, with or without the trailing space and a CRLF
    /// ending.
    /// </summary>
    private static readonly Regex Signature = new(
        "^-- ?\r?$", RegexOptions.Multiline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    public static string TrimBody(string body, string mimeType)
    {
        // Disabled or empty bodies pass through unchanged; HTML bodies skip quote stripping and
        // are only capped.
        if (!Enabled || string.IsNullOrEmpty(body)) return body;
        return Cap(string.Equals(mimeType, "text/plain", StringComparison.OrdinalIgnoreCase) ? StripQuoted(body) : body);
    }

    internal static string StripQuoted(string text)
    {
        try
        {
            // The cut is the earliest match of either pattern; with no match the whole text is
            // kept.
            int cut = text.Length;
            foreach (var re in new[] { QuoteStart, Signature })
            {
                var m = re.Match(text);
                if (m.Success && m.Index < cut) cut = m.Index;
            }
            // Lines starting with '>' after leading whitespace are dropped even above the cut;
            // lines are rejoined with "\n" only.
            string kept = string.Join("\n", text.Substring(0, cut).Split('\n').Where(l => !l.TrimStart().StartsWith('>'))).Trim();
            return kept.Length > 0 ? kept : text; // 전부 잘려 비는 경우는 원본 폴백
        }
        catch (RegexMatchTimeoutException) { return text; }
    }

    internal static string Cap(string text) => text.Length > MaxBodyChars
        ? text.Substring(0, MaxBodyChars - TailChars) + Omitted + text.Substring(text.Length - TailChars)
        : text;
}
