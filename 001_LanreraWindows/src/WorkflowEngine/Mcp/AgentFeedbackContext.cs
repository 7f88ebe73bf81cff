/*
 * Records bundle the conversation turns, tool outcomes, confirmation answers, an "after" value,
 * the model and known names into one context, with snake_case JSON names fixed by attributes for
 * serialization. ShapeForLog reports only counts, the summed character length of turn texts, and
 * the After value, so no message text reaches the log.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 에이전트 작업을 검토할 때 넘기는 대화·도구 결과·확인 답의 묶음이다.
/// </summary>
public sealed record AgentFeedbackContext(
    [property: JsonPropertyName("turns")] IReadOnlyList<AgentFeedbackTurn> Turns,
    [property: JsonPropertyName("tools")] IReadOnlyList<AgentFeedbackToolOutcome> Tools,
    [property: JsonPropertyName("confirmations")] IReadOnlyList<AgentFeedbackConfirmation> Confirmations,
    [property: JsonPropertyName("after")] string After,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("known_names")] IReadOnlyList<string> KnownNames)
{
    /// <summary>로그용으로 묶음의 크기만 요약한다. 글의 내용은 싣지 않는다.</summary>
    public string ShapeForLog() =>
        $"차례 {Turns.Count} · 글 {Turns.Sum(t => t.Text.Length)}자 · 이름 {KnownNames.Count}"
        + $" · 도구 {Tools.Count} · 확인 {Confirmations.Count} · 뒤 {After}";
}

/// <summary>
/// One conversation turn serialized as "role" and "text". ShapeForLog reads Text.Length on every
/// turn, so a null Text would throw there.
/// </summary>
public sealed record AgentFeedbackTurn(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("text")] string Text);
