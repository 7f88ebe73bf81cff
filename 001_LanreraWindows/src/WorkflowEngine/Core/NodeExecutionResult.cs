namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 노드 실행 결과.
/// - Continue: 일반 노드 — 다음 노드 실행
/// - Branch: 분기 노드 (Condition) — OutputIndex 인덱스 엣지로 라우팅.
/// - Stop: 명시적 종료 (End 노드) 또는 분기 no-match.
/// - ForEachRow: 분배형 (Excel ForEach Row) — Rows 각각에 대해 실행.
/// </summary>
public abstract record NodeExecutionResult
{
    /// <summary>공용 Continue 인스턴스</summary>
    public static readonly NodeExecutionResult ContinueResult = new Continue();

    /// <summary>공용 Stop 인스턴스</summary>
    public static readonly NodeExecutionResult StopResult = new Stop();

    /// <summary>OutputIndex 로 분기하는 Branch 결과 생성</summary>
    public static NodeExecutionResult BranchTo(int index) => new Branch(index);

    /// <summary>
    /// Shared instances suffice because these records carry no data; record value equality makes
    /// any new Continue or Stop compare equal to ContinueResult or StopResult.
    /// </summary>
    public sealed record Continue : NodeExecutionResult;

    /// <summary>분기 노드 (Switch / Condition) — Edges[OutputIndex]로 라우팅</summary>
    public sealed record Branch(int OutputIndex) : NodeExecutionResult;

    /// <summary>
    /// 병렬 분기 — Paths 각각을 실행한다.
    /// </summary>
    public sealed record Parallel(IReadOnlyList<WorkflowNode> Paths) : NodeExecutionResult;

    /// <summary>명시적 종료 또는 no-match</summary>
    public sealed record Stop : NodeExecutionResult;

    /// <summary>분배형 노드 (Excel ForEach Row) — Rows 각각에 대해 실행</summary>
    public sealed record ForEachRow(IReadOnlyList<DataSheetRow> Rows, WorkflowDataSheet Sheet) : NodeExecutionResult;

    /// <summary>
    /// 인터랙티브(유저 입력) 체크포인트 — 워크플로우 실행 중단. <c>CheckpointId</c> 로 재개 대기.
    /// </summary>
    public sealed record Suspended(string CheckpointId) : NodeExecutionResult;

    /// <summary>
    /// v2.0.2 — 통합 루프 마커. 루프 종류는 Kind 로 전달된다.
    /// </summary>
    public sealed record Loop(WorkflowLoopKind Kind) : NodeExecutionResult;
}
