/*
 * Turns a user's file request into a search keyword, picks one file among search results, and
 * proposes an alternative keyword after failed searches. Each method makes one independent call
 * through the send delegate, inside an AiObservation scope tagged "file_pick", and reduces the
 * reply to its first line or to a single number. The only shared state is the three system-prompt
 * constants.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

using System.Globalization;
using System.Text;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Tools.Comm;

/// <summary>
/// 파일 검색 키워드 도구.
/// 세 AI 단계(검색 키워드 추출 · 후보 중 고르기 · 재정식화)를 한 벌로 묶는다.
///
/// 수용 기준:
///   - 키워드: LLM 응답의 첫 줄 · 비면 프롬프트 원문.
///   - 선택: 정수로 해독해 1..N 범위만 선택, 그 밖(숫자 아님·범위 밖·실패)은 null.
///   - 재정식화: 첫 줄이 비면 null, 아니면 첫 줄.
/// </summary>
public static class FileSearchKeywordTool
{
    /// <summary>
    /// Each system prompt is passed to send and also to AiObservation as the guide text, so the
    /// recorded guide matches the instruction actually sent.
    /// </summary>
    const string KeywordSystemPrompt = "Output only the file search keyword. No explanation.";
    const string NumberSystemPrompt = "Output only a number.";
    const string ReformulateSystemPrompt = "Output only one alternative file search keyword. No explanation.";

    /// <summary>
    /// 검색 키워드 추출 — LLM 응답의 첫 줄. 비면 프롬프트 원문.
    /// </summary>
    public static async Task<string> ExtractKeywordAsync(
        WorkflowActionSender send,
        string prompt,
        CancellationToken ct = default)
    {
        // A null prompt becomes empty, so the fallback below returns an empty string rather than
        // null.
        var safePrompt = prompt ?? string.Empty;
        var ph = "Extract the key keyword (file name or extension) of the file to find from the instruction below.\n" +
                  "Output only the keyword. Just the word, with no explanation or sentence.\n" +
                  "If there are multiple keywords, output only the single most specific one.\n\n" +
                  "Instruction: " + Prefix(safePrompt, 300);

        LlmCallOutcome result;
        using (AiObservation.Use("file_pick", guideId: "file.keyword", guideText: KeywordSystemPrompt))
        {
            result = await send(ph, "workflow_ask", EmailEntitySnapshot.Empty, KeywordSystemPrompt, ct).ConfigureAwait(false);
        }
        var keyword = FirstLine(result.TextOrEmpty);
        // An empty reply, including the empty text of a failed call, falls back to the full
        // prompt, so callers always get a search term, possibly a whole sentence.
        return keyword.Length > 0 ? keyword : safePrompt;
    }

    /// <summary>
    /// 후보 중 선택 — 답 번호가 1..N이면 그 후보의 경로, 그 밖(숫자 아님·범위 밖·실패)은 null.
    /// </summary>
    public static async Task<string?> SelectBestMatchAsync(
        WorkflowActionSender send,
        string prompt,
        IReadOnlyList<FileSearchTool.Match> matches,
        CancellationToken ct = default)
    {
        var candidates = matches ?? Array.Empty<FileSearchTool.Match>();
        var list = new StringBuilder();
        for (int i = 0; i < candidates.Count; i++)
        {
            var match = candidates[i];
            // Only the last folder name is kept, e.g. C:\Docs\Reports\a.xlsx gives "Reports"; a
            // path with no directory gives an empty name.
            var folder = Path.GetFileName(Path.GetDirectoryName(match.Path) ?? string.Empty);
            // The prompt tells the model to prefer the most recent file when unsure, so a missing
            // date is shown as "?" instead of dropping the field.
            var modified = match.ModifiedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "?";
            if (i > 0)
            {
                list.Append('\n');
            }
            list.Append(i + 1).Append(". ").Append(match.Name).Append(" — Folder: ").Append(folder).Append(", Modified: ").Append(modified);
        }

        var ph = $$"""
            File the user is looking for: {{Prefix(prompt ?? string.Empty, 200)}}

            Search results (number. file name — folder, modified date):
            {{list}}

            Output only the number of the most suitable file (e.g., 1). If it is hard to tell, choose the one with the most recent modified date.
            """;

        LlmCallOutcome result;
        using (AiObservation.Use("file_pick", guideId: "file.pick", guideText: NumberSystemPrompt))
        {
            result = await send(ph, "workflow_ask", EmailEntitySnapshot.Empty, NumberSystemPrompt, ct).ConfigureAwait(false);
        }
        var raw = result.TextOrEmpty.Trim();
        // Candidates are listed 1-based: with three candidates, a reply "2" returns
        // candidates[1].Path, while "0", "4" or any reply to an empty list returns null.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number >= 1 && number <= candidates.Count)
        {
            AiObservation.CheckPassed("file_pick", "candidate.known");
            return candidates[number - 1].Path;
        }
        // A failed call records no check, because there is no reply to judge; only an actual reply
        // that misses the range is logged as a failed check.
        if (!result.IsFailure)
        {
            // This tells an out-of-range number (e.g. "5" of 3, logged as "범위 밖 5") apart from
            // non-numeric text, which is logged only through LogPrivacy.Shape.
            var badRange = int.TryParse(result.TextOrEmpty.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var tried);
            AiObservation.CheckFailed("file_pick", "candidate.known", $"1~{candidates.Count}",
                badRange ? $"범위 밖 {tried}" : "숫자 아님 " + LogPrivacy.Shape(result.TextOrEmpty));
        }
        return null;
    }

    /// <summary>
    /// 재정식화 — 실패한 키워드 목록을 문맥으로 대안 키워드 한 건(첫 줄). 비면 null.
    /// 실패한 키워드는 정렬해 쉼표-스페이스로 잇는다.
    /// </summary>
    public static async Task<string?> ReformulateKeywordAsync(
        WorkflowActionSender send,
        string prompt,
        IReadOnlyCollection<string> tried,
        CancellationToken ct = default)
    {
        // Ordinal sorting makes the same set of tried keywords give the same prompt in any input
        // order, e.g. {"report", "Budget"} gives "Budget, report".
        var triedList = string.Join(", ", (tried ?? Array.Empty<string>()).OrderBy(k => k, StringComparer.Ordinal));
        var ph = "Finding a file failed with these keywords: " + triedList + ".\n" +
                  "Suggest ONE different keyword (try English, a synonym, or a partial file name) for the file described below.\n" +
                  "Output only the keyword. Just the word, with no explanation.\n\n" +
                  "Description: " + Prefix(prompt ?? string.Empty, 300);

        LlmCallOutcome result;
        using (AiObservation.Use("file_pick", guideId: "file.reformulate", guideText: ReformulateSystemPrompt))
        {
            result = await send(ph, "workflow_ask", EmailEntitySnapshot.Empty, ReformulateSystemPrompt, ct).ConfigureAwait(false);
        }
        var alt = FirstLine(result.TextOrEmpty);
        // Unlike ExtractKeywordAsync, there is no fallback here: null tells the caller that no
        // alternative keyword was produced.
        return alt.Length == 0 ? null : alt;
    }

    static string Prefix(string s, int n) => TextClip.Prefix(s, n);

    // 응답 첫 줄 — LLMResponseParseTool.FirstLine의 표준 사양을 따른다.
    static string FirstLine(string raw) => LLMResponseParseTool.FirstLine(raw ?? string.Empty, true);
}
