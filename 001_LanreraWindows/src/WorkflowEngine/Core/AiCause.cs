using System;
using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>AI 호출 실패의 원인 값과 그 판정.</summary>
public static class AiCause
{
    public const string None = "-";

    /// <summary>요청이 나가지 못한 단계(연결 거부·DNS·프로바이더 http 코드).</summary>
    public const string Infra = "ai.infra";

    /// <summary>안내문 탓. 응답이 어긴 규칙이 그 기능의 규칙 집합에 없는 경우.</summary>
    public const string Guide = "ai.guide";

    /// <summary>사용자 입력 탓. 사용자 지시가 비었거나 짧은 경우, 또는 서버 판정.</summary>
    public const string User = "ai.user";

    /// <summary>입력 탓. 입력이 비었거나 잘린 경우, 그리고 제공사 정책으로 거절된 경우.</summary>
    public const string Context = "ai.context";

    /// <summary>모델 탓. 규칙을 어겼거나 출력 상한에 닿아 잘린 경우.</summary>
    public const string Model = "ai.model";

    /// <summary>우리 코드가 던진 예외.</summary>
    public const string Sys = "sys";

    /// <summary>로컬 자원·MCP·CLI·파일 등 외부 의존이 실패.</summary>
    public const string Dep = "dep";

    /// <summary>호출 결과의 원인 값과 판정 근거. 성공·취소·결과 없음은
    /// &lt;see cref="None"/&gt;이다.</summary>
    public static (string Cause, string Basis) For(
        string outcome, string? userPrompt = null, bool userPromptKnown = false,
        int? inputChars = null, string? feature = null, bool truncated = false,
        IEnumerable<string>? guideIds = null)
    {
        // Success, cancellation and a missing outcome all map to no cause, so every later check
        // only ever sees a failed outcome string.
        if (outcome is null or "ok" or "cancelled") return (None, string.Empty);
        // Order matters: prefix checks on server-recorded categories run before the prompt and
        // input heuristics, so a recorded infra, sys or dep failure is never reclassified by a
        // short prompt.
        if (outcome.StartsWith(Infra, StringComparison.Ordinal)) return (Infra, "호출 실패");
        if (outcome.StartsWith(Sys, StringComparison.Ordinal)) return (Sys, "우리 코드 예외");
        if (outcome.StartsWith(Dep, StringComparison.Ordinal)) return (Dep, "외부 의존 실패");
        // 아래 둘은 이미 서버가 원인 종류를 포함해 기록한 값이다
        if (outcome.StartsWith(User, StringComparison.Ordinal)) return (User, "서버 판정");
        if (outcome.StartsWith(Model, StringComparison.Ordinal)) return (Model, "서버 판정");
        // Any agent-prefixed outcome counts as a model fault even though its kind is not one this
        // method knows.
        if (outcome.StartsWith("agent.", StringComparison.Ordinal)) return (Model, "서버 판정 · 미상 분류");
        if (outcome == "ai.contract.refused") return (Context, "제공사 정책");
        if (outcome == "ai.contract.truncated") return (Model, "암묵 규칙 out.complete");
        // Applies only when the caller says the prompt is known; a null prompt then counts as zero
        // characters, so "ab" (2 < 3) or whitespace only is blamed on the user.
        if (userPromptKnown && (userPrompt?.Trim().Length ?? 0) < MinUserPromptChars) return (User, "사용자 지시 비었음·짧음");
        // Only an explicit zero counts as empty input; a null length means unknown and falls
        // through.
        if (inputChars is 0) return (Context, "입력 비었음");
        if (truncated) return (Context, "입력 잘림");
        // 그 외에는 이 응답이 어긴 규칙이 기준이다 — 그 규칙이 기능의 규칙 집합에 있는지 본다
        var rule = AiOutcome.RuleOf(outcome, feature);
        // With no rule to compare against, the guide cannot be blamed, so the result stays with
        // the model.
        if (rule is null)
        {
            return outcome == "ai.contract.empty"
                ? (Model, "암묵 규칙 out.nonempty")
                : (Model, "규칙 미상");
        }

        // Without a feature the guide check is skipped and a known rule is always a model fault.
        return feature is not null && !AiGuideRules.States(feature, rule, guideIds)
            ? (Guide, "규칙 없음")
            : (Model, "규칙 있음");
    }

    /// <summary>사용자 지시의 최소 길이, 문자 수. 이보다 짧은 지시는
    /// 지시로 쓸 수 없는 입력이다.</summary>
    public const int MinUserPromptChars = 3;
}
