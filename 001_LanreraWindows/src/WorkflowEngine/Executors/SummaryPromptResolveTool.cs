namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 분석(요약) PROMPT 기본값 해석 — PROMPT가 비면 검색어를 기본값으로 쓰라는 정책의
/// 단일 구현.
/// </summary>
internal static class SummaryPromptResolveTool
{
    /// <summary>분석 PROMPT를 얻는다 — 없으면(공백) 검색어로, 그것도 없으면 빈 문자열. 둘 다 변수 치환 통과(resolveTemplate).</summary>
    public static string ResolveTask(string? aiPrompt, string? searchQuery, Func<string, string> resolveTemplate)
    {
        // Whitespace-only prompts count as absent; the trimmed text, not the raw input, is what
        // goes through template resolution.
        string explicitTask = (aiPrompt ?? string.Empty).Trim();
        if (explicitTask.Length > 0)
        {
            return resolveTemplate(explicitTask);
        }
        string fallbackTask = (searchQuery ?? string.Empty).Trim();
        // When both inputs are blank the template resolver is not called at all.
        return fallbackTask.Length > 0 ? resolveTemplate(fallbackTask) : string.Empty;
    }
}
