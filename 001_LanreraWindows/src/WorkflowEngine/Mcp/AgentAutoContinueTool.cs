using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 에이전트가 도구를 부르지 않고 산문만 내고 멈출 때 자동으로 이어 가게 할지 정하는
/// 판정 규칙이다. 화면도 상태 기계도 모르는 순수 함수만 있다.
/// </summary>
public static class AgentAutoContinueTool
{
    // 자동 재촉 횟수의 상한.
    public const int MaxAutoRetries = 6;

    /// <summary>
    /// 지금 턴에 자동 재촉을 보내야 하는가.
    /// </summary>
    public static bool ShouldRetry(
        int autoRetryCount,
        string? stepStatus,
        IReadOnlyList<McpToolCallDisplay> turnToolCalls,
        string? content,
        int? lastAskUserStep,
        int? lastAskUserTotalSteps,
        int? planStepIndex,
        int? planStepCount)
    {
        // This hard cap is checked before every other rule, so even tool_not_called stops
        // prompting after six retries.
        if (autoRetryCount >= MaxAutoRetries)
            return false;

        var incompleteSkeleton = HasIncompleteSkeletonFlow(turnToolCalls);

        // 단계가 요구한 도구를 부르지 않았다 — 한 번 더 기회를 준다.
        if (stepStatus == "tool_not_called")
            return true;

        // 도구가 거부됐으면 재촉하지 않는다.
        if (stepStatus == "tool_rejected")
            return false;

        // 계획 단계를 마쳤으면 끊긴 틀이 남았을 때만 다시 부른다.
        if (stepStatus is "plan_completed" or "tool_called" or "step_completed")
        {
            // tool_called and step_completed never trigger a retry. plan_completed triggers one
            // only while a skeleton is still unfinalised.
            return stepStatus == "plan_completed" && incompleteSkeleton;
        }

        // The prose heuristics below judge every prose-only response, whether or not the turn
        // made tool calls before it. An unfinished skeleton always triggers a retry.
        if (incompleteSkeleton)
            return true;

        // "다음 단계로 진행하겠습니다" 류로만 끝난 응답
        if (LooksIncomplete(content))
            return true;

        // 본문에 선택지 JSON 만 적고 ask_user 를 부르지 않은 응답
        if (ContainsAskUserJson(content))
            return true;

        // 마지막 ask_user 가 다단계 중간이었는데 완료 선언이 없는 응답
        if (lastAskUserStep is { } s && lastAskUserTotalSteps is { } t
            && s < t && !LooksComplete(content))
        {
            // The ask_user step numbers belong to the last ask_user call. A step of 2 with a
            // total of 3 means the multi-step sequence is unfinished.
            return true;
        }

        // 계획에 단계가 더 남았으면 이어 간다.
        if (planStepIndex is not null && planStepCount is not null)
            return planStepIndex < planStepCount;

        // Unknown statuses and null statuses with no plan end here without a retry.
        return false;
    }

    /// <summary>
    /// 자동 재촉으로 보낼 문장.
    /// </summary>
    public static string RetryPrompt(
        string? stepStatus,
        IReadOnlyList<string>? expectedTools,
        bool incompleteSkeleton,
        bool hasPlan)
    {
        // tool_not_called with no expected tools falls through to the later prompts.
        if (stepStatus == "tool_not_called" && expectedTools is { Count: > 0 })
        {
            return $"You did not call any tools in your previous response. Required tool categories for this step: {string.Join(", ", expectedTools)}. Call the tools immediately without explanations.";
        }

        if (incompleteSkeleton)
        {
            return "The workflow skeleton was created but node configurations are not yet complete. Please call add_workflow_node_config for the nodes listed in unconfiguredNodes from the create_workflow_skeleton result, then call finalize_workflow.";
        }

        if (hasPlan)
        {
            // 계획 단계 뒤에는 다음 단계의 도구를 부르게 밀어낸다.
            return "Previous step complete. Continue with the next step's tools.";
        }

        return "Please continue. Call the next tool immediately. You must use the ask_user tool to present choices.";
    }

    /// <summary>
    /// 워크플로우 틀은 만들어졌는데(create_workflow_skeleton 성공) finalize_workflow 까지
    /// 가지 않았는지 본다.
    /// </summary>
    public static bool HasIncompleteSkeletonFlow(IReadOnlyList<McpToolCallDisplay> toolCalls) =>
        toolCalls.Any(c => c.ToolName == "create_workflow_skeleton" && c.Success)
        && !toolCalls.Any(c => c.ToolName == "finalize_workflow");

    // 다음 단계로 이어 가겠다는 산문에 흔히 나오는 말.
    private static readonly string[] IncompletePatterns = [
        "다음 단계", "다음단계", "진행해보", "정해보", "들어가볼", "해볼까",
        "시작해볼", "살펴볼", "확인해볼", "넘어가", "이어서", "계속해서",
        "진행하겠", "단계에서", "단계로",
        "next step", "let's proceed", "let me", "shall i", "let's start",
        "moving on", "continue with"
    ];

    // 작업을 마쳤다는 산문에 흔히 나오는 말.
    private static readonly string[] CompletionPatterns = [
        "완료되었습니다", "완료했습니다", "활성화되었", "생성되었습니다", "설정되었습니다",
        "마무리하겠습니다", "처리되었습니다", "적용되었습니다", "수정되었습니다", "삭제되었습니다",
        "실행 완료", "실행이 완료", "워크플로우를 실행했", "워크플로우가 실행",
        "has been completed", "successfully created", "has been activated",
        "has been applied", "has been updated", "has been deleted"
    ];

    /// <summary>
    /// 응답이 다음 단계로 이어 가겠다는 말로 끝났는지 본다. 완료 선언이 섞이면 아니다.
    /// </summary>
    public static bool LooksIncomplete(string? content)
    {
        // Lower-casing lets the English patterns match regardless of case. Korean is not affected.
        var trimmed = (content ?? string.Empty).Trim().ToLowerInvariant();
        if (trimmed.Length == 0) return false;

        // 완료 선언이 섞인 보고는 끊김으로 보지 않는다.
        if (CompletionPatterns.Any(p => trimmed.Contains(p, StringComparison.Ordinal)))
            return false;

        // "let me" and "단계로" are broad patterns, so many ordinary replies count as incomplete
        // unless a completion phrase is also present.
        return IncompletePatterns.Any(p => trimmed.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// 응답이 완료 선언을 담았는지 본다.
    /// </summary>
    public static bool LooksComplete(string? content)
    {
        // Not lower-cased, unlike LooksIncomplete, so the English completion phrases only match
        // when written in lower case.
        var trimmed = (content ?? string.Empty).Trim();
        if (trimmed.Length == 0) return false;

        return CompletionPatterns.Any(p => trimmed.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// 본문에 ask_user 요청 모양의 JSON(question 과 choices 또는 type)이 적혀 있는지 본다.
    /// </summary>
    public static bool ContainsAskUserJson(string? content)
    {
        if (content is null || !content.Contains("\"question\"", StringComparison.Ordinal))
            return false;

        // 선택지 모양(choices/type)이 함께 실려야 한다.
        if (!content.Contains("\"choices\"", StringComparison.Ordinal)
            && !content.Contains("\"type\"", StringComparison.Ordinal))
        {
            return false;
        }

        // 첫 여는 중괄호부터 마지막 닫는 중괄호까지를 JSON 후보로 본다.
        var start = content.IndexOf('{');
        // The span from the first '{' to the last '}' takes in everything between them. Two
        // separate objects in the text make an invalid candidate, and the result is false.
        var end = content.LastIndexOf('}');
        if (start < 0 || end <= start) return false;

        try
        {
            // Only a JsonException is caught. Any other exception from parsing propagates to the
            // caller.
            using var doc = JsonDocument.Parse(content[start..(end + 1)]);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("question", out var q) || q.ValueKind != JsonValueKind.String)
                return false;

            // 모든 선택지에 label 이 있는 선택지 배열
            if (root.TryGetProperty("choices", out var choices)
                && choices.ValueKind == JsonValueKind.Array
                && choices.GetArrayLength() > 0
                && choices.EnumerateArray().All(c =>
                    c.ValueKind == JsonValueKind.Object
                    && c.TryGetProperty("label", out var l)
                    && l.ValueKind == JsonValueKind.String))
                return true;

            // 선택지 없이 type 만 실린 요청
            return root.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String
                && type.GetString() is "text_input" or "confirm";
        }
        catch (JsonException ex)
        {
            // Only the exception type is logged, never the model's text.
            Serilog.Log.Debug("[MCPClient] 글 속 ask_user JSON 후보가 JSON 이 아님 — 재촉 판정 false ({Kind})", ex.GetType().Name);
            return false;
        }
    }
}
