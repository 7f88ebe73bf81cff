/*
 * Turns crawled rows into one prompt, asks the AI client to compose a document, and uses the
 * default Markdown builder when the call fails or returns no text. BuildSourceData writes each row
 * as a numbered section, cutting its summary and content to their per-row budgets. ComposeAsync
 * then clips that whole block to the total budget before sending it.
 */
using System.Text;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 웹 문서 합성 도구 — WEB_DOCUMENT_COMPOSE.
/// 수집된 웹문서 행을 모아 사용자 서식 지시에 맞춰 문서(Markdown)를 합성한다.
/// 합성이 실패하면 기본 Markdown 으로 폴백한다.
/// </summary>
internal static class WebDocumentComposeTool
{
    // 합성 입력 예산 (본문 6000·요약 3000·전체 15000 자)
    public const int PromptBodyPerRow = 6_000;
    public const int PromptSummaryPerRow = 3_000;
    public const int PromptAggregateTotal = 15_000;

    public static string BuildSourceData(IReadOnlyList<CrawlResultRow> rows)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Sections are numbered from 1, and a row with a null Title is headed by its URL.
            sb.Append("### [").Append(i + 1).Append("] ").Append(r.Title ?? r.Url).Append('\n');
            sb.Append("URL: ").Append(r.Url).Append('\n');
            if (!string.IsNullOrEmpty(r.Summary))
                sb.Append("Extracted result:\n").Append(Truncate(r.Summary, PromptSummaryPerRow)).Append('\n');
            if (!string.IsNullOrEmpty(r.Content))
                sb.Append("Page content:\n").Append(Truncate(r.Content, PromptBodyPerRow)).Append('\n');

            sb.Append('\n');
        }

        return sb.ToString();
    }

    public static async Task<string> ComposeAsync(
        IWorkflowAiClient ai, IReadOnlyList<CrawlResultRow> rows, string formatPrompt, string searchPrompt,
        CancellationToken ct = default)
    {
        var sourceData = BuildSourceData(rows);
        // Only the collected-data block is clipped, so the search and format instructions are
        // always sent whole; for example, three rows of about 9,000 characters each give about
        // 27,000, which is cut to 15,000, so later rows can be lost.
        var prompt = "Write a document based on the information gathered from the following web pages.\n\n" +
            "[Search instruction] " + searchPrompt + "\n" +
            "[Document format instruction] " + formatPrompt + "\n\n" +
            $"[Collected data ({rows.Count} URLs)]\n" + TextClip.Prefix(sourceData, PromptAggregateTotal);

        LlmCallOutcome outcome;
        using (AiObservation.Use("document"))
            outcome = await ai.RequestDocumentCompositionOutcomeAsync(prompt, EmailEntitySnapshot.Empty, ct).ConfigureAwait(false);

        // Both a failed call and a successful call with empty text end at the fallback below. Only
        // non-empty text is returned as it is.
        if (outcome.IsFailure)
        {
            // 합성만 실패했다 — 이미 수집한 행은 버리지 않고 기본 Markdown 으로 폴백한다.
            var reason = outcome.FailureReason ?? "http_failed";
            Serilog.Log.Warning(
                "[WebDocumentComposeTool] 문서 합성 LLM 실패({Reason}) — 이미 수집한 {Rows}건을 버리지 않고 결정론 합성 본문으로 폴백한다. 이 문서는 AI 가 형식 지시대로 쓴 것이 **아니다**.",
                reason, rows.Count);
        }
        else if (!string.IsNullOrEmpty(outcome.Text))
        {
            return outcome.Text;
        }

        return WebSearchDocumentComposeTool.BuildDefaultMarkdown(rows, searchPrompt);
    }

    private static string Truncate(string s, int max) => TextClip.Prefix(s, max);
}
