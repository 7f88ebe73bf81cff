namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 라벨 붙이기 결과. <see cref="MailEditExecutor.ExecuteAsync"/> 의 분류 분기가 어느 라벨을 실제로 붙였는지
/// 집계해 <c>mail_edit_labels</c> 컨텍스트에 넘기고, 아웃풋 카드
/// (<see cref="Lanrera.Windows.Views.Workflow.Model.NodeOutcomeKind.MailClassification"/>)까지 흘리는 데 쓰인다 —
/// *실제 적용된* 라벨만 실행 이력에 남아야 사용자가 "노드가 성공한 것 같은데 라벨이 안 붙었다" 류 혼란을
/// 겪지 않는다.
/// </summary>
/// <param name="Applied">실제로 붙인 라벨 이름(<c>mail_edit_labels</c> 아웃풋).</param>
/// <param name="Skipped">붙이지 못한 라벨 이름 — 훅 미주입(IO 자체를 하지 않음) 또는 대상 계정에 같은 라벨이
/// 없는 경우. 호출자가 "처리됨"으로 집계하면 안 된다.</param>
public sealed record WorkflowLabelApplyResult(
    IReadOnlyList<string> Applied,
    IReadOnlyList<string> Skipped)
{
    /// <summary>
    /// A shared instance with empty arrays, used as the "no labels attempted" value so callers
    /// never see null lists.
    /// </summary>
    public static WorkflowLabelApplyResult Empty { get; } = new(Array.Empty<string>(), Array.Empty<string>());

    /// <summary>라벨은 매핑됐지만(<c>mailEditLabels</c>) 하나도 붙이지 못한 케이스 — 전부 Skipped 로
    /// 돌려준다(Applied 는 비어 있음 그대로).</summary>
    public static WorkflowLabelApplyResult SkippedAll(IReadOnlyList<string> requested) =>
        new(Array.Empty<string>(), requested);
}
