using System.Text.Json;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// ask_user 도구(요청 해석)와 전용 인터셉트(답 해석)를 한 곳에 묶는다. 질문에 실리는
/// sentinel(__custom__/__confirm__/__multi__) 형식이 바뀌면 디코드가 살아 있게 이 쪽도
/// 함께 고친다.
/// </summary>
public static class AgentAskUserAnswerCodecTool
{
    /// <summary>
    /// Turns the model's raw ask_user arguments into a form request. askUserCallNumber is the
    /// 1-based count of ask_user calls and overrides the model's own step number.
    /// </summary>
    public static async Task<McpAskUserRequest> BuildRequestAsync(
        IReadOnlyDictionary<string, object> args,
        int askUserCallNumber,
        Func<Task<IReadOnlyList<McpAskUserRequest.Choice>>>? workflowChoices = null)
    {
        var question = McpParams.AsString(McpParams.GetValueOrDefault(args, "question")) ?? McpSummaryLocalizer.L("wf.mcp.askUserFallback");
        var rawType = McpParams.AsString(McpParams.GetValueOrDefault(args, "type"))?.ToLowerInvariant();
        var type = McpAskUserTypeExtensions.FromRaw(rawType);

        var choices = new List<McpAskUserRequest.Choice>();
        var choicesRaw = McpParams.AsDictArray(McpParams.GetValueOrDefault(args, "choices"));
        if (choicesRaw is { Count: > 0 })
        {
            // Object choices keep their position as a fallback id, so the second choice without an
            // id gets "1".
            choices = choicesRaw.Select((c, index) =>
            {
                var id = McpParams.AsString(McpParams.GetValueOrDefault(c, "id")) ?? index.ToString();
                var label = McpParams.AsString(McpParams.GetValueOrDefault(c, "label")) ?? McpSummaryLocalizer.L("wf.mcp.choiceFallback", (index + 1).ToString());
                var desc = McpParams.AsString(McpParams.GetValueOrDefault(c, "description")) ?? "";
                var icon = McpParams.AsString(McpParams.GetValueOrDefault(c, "icon"));
                return new McpAskUserRequest.Choice(id, label, desc, icon);
            }).ToList();
        }
        else
        {
            // Runs only when the value was not an array of objects, for example ["A","B"], which
            // becomes the ids "0" and "1".
            var stringChoices = McpParams.AsStringArray(McpParams.GetValueOrDefault(args, "choices"));
            if (stringChoices is { Count: > 0 })
            {
                choices = stringChoices.Select((label, index) =>
                    new McpAskUserRequest.Choice(index.ToString(), label, "")).ToList();
            }
        }

        // 선택지를 안 담은 질문이라도 "어떤 워크플로우를 고를까요"는 결정 자체가
        // 되묻는 목록이다 — 선택지만 빠진 폼을 보여 줘 막힌 길이 되지 않게 워크플로우
        // 목록으로 채운다. 텍스트 입력·확인은 손대지 않는다.
        if (choices.Count == 0 && type is not (McpAskUserType.TextInput or McpAskUserType.Confirm)
            && workflowChoices is not null)
        {
            // This is a substring match on the lower-cased question. Any question that mentions a
            // workflow, including ones not asking which workflow to pick, will pull in the list.
            var lower = question.ToLowerInvariant();
            if (WorkflowQuestionTokens.Any(t => lower.Contains(t, StringComparison.Ordinal)))
                choices = (await workflowChoices().ConfigureAwait(false)).ToList();
        }

        // type 이 안 왔는데 선택지마저 없으면 답이 열린 질문이다 — 직접 입력으로 묻는다.
        if (rawType is null && choices.Count == 0)
        {
            Log.Warning("[MCPClient] ask_user: type 없음 + 선택지 없음 → 직접 입력(text_input) 으로 바꾼다");
            type = McpAskUserType.TextInput;
        }

        // 확인(confirm)은 정해진 예/아니오다 — 선택지는 말이 안 된다. 주워 오지 않게 비운다.
        if (type == McpAskUserType.Confirm)
            choices = [];

        var step = McpParams.AsInt(McpParams.GetValueOrDefault(args, "step"));
        var totalSteps = McpParams.AsInt(McpParams.GetValueOrDefault(args, "totalSteps"));
        // The step counter appears only if the model sent step or totalSteps. When it does, the
        // model's step value is ignored in favour of the call count.
        var resolvedStep = step is null && totalSteps is null ? (int?)null : askUserCallNumber;
        // The total never drops below the current call number. On call 4 with totalSteps 3 the
        // total shown is 4, so the step never exceeds the total.
        var resolvedTotal = totalSteps is not null ? Math.Max(totalSteps.Value, askUserCallNumber) : (int?)null;

        return new McpAskUserRequest(
            question,
            choices,
            null,
            resolvedStep,
            resolvedTotal,
            type,
            McpParams.AsString(McpParams.GetValueOrDefault(args, "placeholder")),
            McpParams.AsString(McpParams.GetValueOrDefault(args, "default"))
                ?? McpParams.AsString(McpParams.GetValueOrDefault(args, "defaultValue"))
        );
    }

    /// <summary>
    /// UI 가 돌려준 raw 답(selected_id 또는 sentinel)을 모델이 알아보는 결과로 푼다.
    /// </summary>
    public static McpToolResult DecodeAnswer(
        string answer,
        string question,
        IReadOnlyList<McpAskUserRequest.Choice> choices)
    {
        var data = new Dictionary<string, object?> { ["question"] = question };

        // The prefix check is ordinal and case-sensitive, so it has to match the sentinels the UI
        // writes exactly. An id that happens to start with a sentinel prefix is decoded as that
        // sentinel.
        if (answer.StartsWith("__custom__:", StringComparison.Ordinal))
        {
            // 사용자가 직접 입력한 텍스트는 여러 필드에 함께 담아 보낸다.
            var customText = answer["__custom__:".Length..];
            data["custom_text"] = customText;
            data["customInput"] = customText;
            data["selectedChoice"] = "__custom_input__";
            data["selectedLabel"] = customText;
        }
        else if (answer.StartsWith("__confirm__:", StringComparison.Ordinal))
        {
            // Anything other than exactly "yes" after the prefix, including "Yes" or an empty
            // string, counts as a refusal.
            var yes = answer["__confirm__:".Length..] == "yes";
            data["confirmed"] = yes;
            // 모델이 bool 만으로는 의도를 잘못 읽을 수 있어 선택·라벨 필드도 함께 보낸다.
            data["selectedChoice"] = yes ? "yes" : "no";
            data["selectedLabel"] = yes ? "Yes" : "No";
        }
        else if (answer.StartsWith("__multi__:", StringComparison.Ordinal))
        {
            // Empty segments are dropped, so "__multi__:" alone or "a,,b" yield no empty ids. Ids
            // that match no choice stay in selected_ids but add no label.
            var ids = answer["__multi__:".Length..].Split(',').Where(s => s.Length > 0).ToList();
            data["selected_ids"] = ids;
            // 단일 선택처럼 다중 선택도 selectedChoice·라벨을 함께 담아 낸다.
            data["selectedChoice"] = string.Join(",", ids);
            var selectedChoices = ids
                .Select(id => choices.FirstOrDefault(c => c.Id == id))
                .Where(c => c is not null)
                .Cast<McpAskUserRequest.Choice>()
                .ToList();
            data["selectedLabels"] = selectedChoices.Select(c => c.Label).ToList();
            data["selectedLabel"] = string.Join(", ", selectedChoices.Select(c => c.Label));
        }
        else
        {
            // Plain answers are passed through as the id. If the id is unknown, no label field is
            // set and the note falls back to the raw answer.
            data["selected_id"] = answer;
            data["selectedChoice"] = answer;
            var choice = choices.FirstOrDefault(c => c.Id == answer);
            if (choice is not null)
            {
                data["selected_label"] = choice.Label;
                data["selectedLabel"] = choice.Label;
            }
        }

        // 라벨 → 직접 입력 → 선택 id → 원래 답 순으로 결정을 나타낼 말을 고른다.
        var selectedLabel = data.GetValueOrDefault("selectedLabel") as string;
        // When custom text is empty, selectedLabel is empty too, so this chain falls through to
        // "__custom_input__".
        var labelOrId = selectedLabel is { Length: > 0 }
            ? selectedLabel
            : data.GetValueOrDefault("customInput") as string is { Length: > 0 } customInput
                ? customInput
                : data.GetValueOrDefault("selectedChoice") as string is { Length: > 0 } selectedChoice
                    ? selectedChoice
                    : answer;

        // 결정을 단정적으로 못박는다. 이게 없으면 모델이 답을 받고도 선택지를 다시
        // 꺼내 같은 질문을 되물을 수 있다.
        data["note"] = $"The user has made a final decision: {labelOrId}. Treat it as committed — do not re-deliberate, re-list options, or ask the same question again. Proceed immediately with this choice.";

        return McpToolResult.Ok(data);
    }

    // 질문이 워크플로우 선택을 묻는지 가리는 단어들.
    private static readonly string[] WorkflowQuestionTokens = ["워크플로우", "workflow", "자동화", "automation"];
}
