using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Text helpers that strip or pull out plan markers and chat metadata from model replies, and tidy
/// generated titles.
/// </summary>
public static class LLMResponseParseTool
{
    public static string Strip(string text)
    {
        var result = text;
        // LANRERA_PLAN 마커 제거
        var markers = new[] { "\n\n[LANRERA_PLAN]", "\n[LANRERA_PLAN]", "[LANRERA_PLAN]" };
        foreach (var marker in markers)
        {
            // The longest marker is tried first, so the blank lines before the plan are cut along
            // with it.
            var idx = result.IndexOf(marker, StringComparison.Ordinal);
            if (idx >= 0)
            {
                result = result.Substring(0, idx);
                break;
            }
        }
        // Runs on what is left after the open marker was cut, so it only acts when a close marker
        // appears without an open marker before it.
        var closeIdx = result.IndexOf("[/LANRERA_PLAN]", StringComparison.Ordinal);
        if (closeIdx >= 0)
        {
            result = result.Substring(0, closeIdx);
        }
        return result;
    }

    /// <summary>
    /// 마커로 감싼 계획 블록을 원문 그대로 돌려준다 (29-140).
    /// 블록 끝이 응답 끝이 아니면 뒤에 붙은 해설까지 품을 수 있어 닫기 마커에서 끊는다.
    /// </summary>
    public static string? Extract(string text)
    {
        var startIdx = text.IndexOf(PlanMarker, StringComparison.Ordinal);
        if (startIdx < 0) return null;
        // The search starts at the open marker, so a close marker that comes earlier is ignored.
        var endIdx = text.IndexOf(PlanEndMarker, startIdx, StringComparison.Ordinal);
        if (endIdx < 0) return null;
        var end = endIdx + PlanEndMarker.Length;
        return text[startIdx..end];
    }
    private const string PlanMarker = "[LANRERA_PLAN]";
    private const string PlanEndMarker = "[/LANRERA_PLAN]";

    /// <summary>
    /// 계획 카드가 있으면 그 이후 본문만 남겨 채팅 말풍선에 "실행 계획/생성 시각/예상 도구 호출" 메타가
    /// 섞이지 않게 한다 (C2-5).
    /// </summary>
    public static string StripExecutionPlan(string text)
    {
        var result = text;

        if (result.Contains("**실행 계획**") || result.Contains("실행 계획 —"))
        {
            var sep = Regex.Match(result, @"\n\s*---\s*\n");
            if (sep.Success)
            {
                var rest = result.Substring(sep.Index + sep.Length).Trim();
                // The plan is dropped only when more than 50 characters follow the separator; a
                // short tail keeps the whole reply.
                if (rest.Length > 50)
                {
                    result = rest;
                }
            }
        }

        // Singleline lets .* run to the end of the text, so everything from the timestamp footer
        // onward is removed.
        result = Regex.Replace(result, @"\n\s*---\s*\n\s*\*생성 시각:.*$", string.Empty, RegexOptions.Singleline);
        // Without Singleline this cuts only to the end of that line; text on the following lines
        // stays.
        result = Regex.Replace(result, @"\n*예상 도구 호출:.*", string.Empty);

        return result.Trim();
    }

    /// <summary>
    /// LLM 이 생성한 제목에서 첫 줄만 남기고 감싼 따옴표·괄호를 없앤 뒤 30자로 자른다 (C2-5).
    /// </summary>
    public static string? SanitizeGeneratedTitle(string raw)
    {
        var firstLine = raw
            .Trim()
            .Split(NewlineChars)
            .FirstOrDefault()
            ?.Trim(TitleDelimiterChars) ?? string.Empty;

        // A title made only of quote characters becomes null; for example «"안녕"» becomes 안녕.
        return string.IsNullOrEmpty(firstLine) ? null : Prefix(firstLine, 30);
    }

    /// <summary>
    /// char 단위 안전 접두사 (Swift char 와 동일).
    /// </summary>
    private static string Prefix(string s, int max) => Lanrera.Windows.Utilities.TextClip.Prefix(s, max);

    // 줄 구분: LF/CR 외에
    // LINE/PARAGRAPH/NEXT LINE SEPARATOR 까지 명시적으로 Split
    private static readonly char[] NewlineChars = { '\n', '\r', '\u2028', '\u2029', '\u0085' };

    /// <summary>
    /// firstLine 에서 제거하는 따옴표/괄호 묶음 (C2-5). ", ', 「/」, 『/』 제거.
    /// </summary>
    private static readonly char[] TitleDelimiterChars = { '"', '\'', '「', '」', '『', '』' };

    public static string FirstLine(string text, bool trimAndSplitCr = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        if (!trimAndSplitCr)
        {
            // '\n' 앞까지만 — CRLF 의 '\r' 은 남는다
            var idx = text.IndexOf('\n');
            // Untrimmed, so leading blank lines give an empty string.
            return idx >= 0 ? text.Substring(0, idx) : text;
        }
        // 앞뒤 공백을 걷고 '\n' 또는 '\r' 앞까지
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return string.Empty;
        }
        // Splitting on both characters means CRLF yields the first line without a trailing '\r'.
        var first = trimmed.Split(new[] { '\n', '\r' })[0];
        return first.Trim();
    }
}
