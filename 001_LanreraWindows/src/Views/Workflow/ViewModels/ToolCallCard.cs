namespace Lanrera.Windows.Views.Workflow.ViewModels;

/// <summary>
/// 에이전트 한 턴 동안 호출된 도구 하나를 카드에 표시할 때 쓰는 모델.
///
/// 중요: 도구 이름은 **반드시 한국어**로 표시한다(앱 전체 언어 규칙).
/// 원본 도구 이름(WriteInput, Task 등)을 그대로 노출하지 않고
/// <see cref="LanreraCalendarAgent.DisplayNameFor"/>로 표시 이름을 변환해 사용한다.
/// </summary>
/// <param name="DisplayName">한국어 표시 이름(예: 줄글 다듬기)</param>
/// <param name="Icon">Segoe Fluent Icons 글리프</param>
/// <param name="Summary">결과 요약(길면 자른 텍스트)</param>
/// <param name="Success">성공 여부(실패하면 행 오른쪽에 ✕)</param>
/// <param name="DurationMs">소요 ms (없으면 표시 생략)</param>
/// <param name="IsSelfCorrection">
///   의도적인 에러→재시도→성공 쌍(워크플로 자기수정) 한 벌 — 실패로 치지 않는다.
///   true이면 자기수정 톤(파랑 ⟳)으로 그리고, 카드의 "N개 작업 완료" 실패
///   집계에서도 제외된다(진행 로그에 자기수정이 일어난 것과 일치시키기 위함).
/// </param>
public sealed record ToolCallCard(
    string DisplayName,
    string Icon,
    string Summary,
    bool Success,
    int? DurationMs,
    bool IsSelfCorrection = false,
    string? ReturnText = null,
    string? ErrorDetail = null)
{
    /// <summary>실제로 실패한 호출인지(자기수정 쌍은 제외 — LanreraCalendar.Windows.Agent의 표시 규칙과 동일).</summary>
    public bool IsFailure => !Success && !IsSelfCorrection;
}
