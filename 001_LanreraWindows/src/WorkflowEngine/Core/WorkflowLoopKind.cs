namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// v2.0.2 — 통합 루프 노드의 종류.
/// </summary>
public abstract record WorkflowLoopKind
{
    /// <summary>카운트 루프 — N회 반복.</summary>
    public sealed record Count(int Iterations) : WorkflowLoopKind;

    /// <summary>조건 루프 — 최대 MaxIterations 회.</summary>
    public sealed record Condition(int MaxIterations) : WorkflowLoopKind;
}
