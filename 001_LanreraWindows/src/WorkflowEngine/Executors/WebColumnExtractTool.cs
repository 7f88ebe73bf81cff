/*
 * Asks the AI client for up to max short aspects of a crawl goal and turns its free-text reply
 * into a cleaned, case-insensitively unique list. Any exception other than cancellation is logged
 * and gives an empty list. Cancellation still propagates.
 */
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 수집 목표를 관련 측면(낱말·짧은 구)으로 넓힌다 — 탐색이 링크를 고를 때 키워드만으로 놓치는 주소를
/// 건지게 한다. AI 가 실패하거나 비면 빈 목록(호출부는 키워드로 돌아간다).
/// </summary>
internal static class WebColumnExtractTool
{
    internal static async Task<List<string>> ExpandRelevanceGoalAsync(IWorkflowAiClient ai, string goal, int max, CancellationToken ct)
    {
        // The goal is passed through PromptSanitizer with a 1000 limit before it enters the
        // prompt.
        var prompt =
            "List up to " + max + " short search aspects (keywords or 2-4 word phrases) that a web page relevant to the goal below would mention. " +
            "One per line, no numbering, no explanations.\n\nGoal:\n" + PromptSanitizer.Sanitize(goal, 1000);
        LlmCallOutcome outcome;
        try
        {
            outcome = await ai.RequestExtractionOutcomeAsync(prompt, EmailEntitySnapshot.Empty, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("[WebColumnExtract] 목표 확장 실패 — 키워드만 쓴다 kind={Kind}", ex.GetType().Name);
            return new List<string>();
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each line has bullets, quotes and leading numbering like "3." or "2)" removed, so "-
        // \"price trends\"" becomes price trends. It is kept only if it has 1 to 80 characters and
        // is not yet seen, and at most max are returned.
        return outcome.TextOrEmpty
            .Split('\n')
            .Select(l => l.Trim().TrimStart('-', '*', '•', ' ', '\t').Trim().Trim('"', '\''))
            .Select(l => System.Text.RegularExpressions.Regex.Replace(l, @"^\d+[.)]\s*", string.Empty))
            .Where(l => l.Length is > 0 and <= 80 && seen.Add(l))
            .Take(max)
            .ToList();
    }
}
