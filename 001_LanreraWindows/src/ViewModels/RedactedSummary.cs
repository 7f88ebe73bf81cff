namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 요약 본문의 마스킹 표지
/// </summary>
public static class RedactedSummary
{
    /// <summary>
    /// Matching is ordinal, so only this exact three-character run counts as a mark.
    /// </summary>
    public const string Mark = "■■■";

    /// <summary>
    /// 에이전트가 읽는 마스킹 머리말 — 모델이 ■ 를 실제 값으로 옮기지 않게 한다
    /// </summary>
    public const string AgentHint =
        "Some personal details in this summary are masked (■■■). " +
        "They are not real values — never quote them. Read the email body if you need them.";

    public static bool IsRedacted(string? text) =>
        !string.IsNullOrEmpty(text) && text.Contains(Mark, StringComparison.Ordinal);

    /// <summary>이미 HTML 로 인코딩한 본문에서 마스킹 표지만 칩으로 바꾼다</summary>
    public static string ChipHtml(string encodedHtml) =>
        encodedHtml.Contains(Mark, StringComparison.Ordinal)
            ? encodedHtml.Replace(Mark, "<span class=\"rp-redacted\">■■■</span>", StringComparison.Ordinal)
            : encodedHtml;
}
