using Lanrera.Windows.WorkflowEngine.Core;
using WorkflowEngineType = Lanrera.Windows.WorkflowEngine.Core.WorkflowNodeType;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// 트리거 매칭 범위 결정 — 현재는 항상 현재 메일(Current) 범위를 돌려준다.
/// </summary>
internal static class TriggerScopeResolveTool
{
    /// <summary>
    /// Always returns Current, whatever trigger or next node types are passed in.
    /// </summary>
    public static TriggerMatchScope Resolve(
        WorkflowEngineType triggerType,
        IReadOnlyList<WorkflowEngineType> nextNodeTypes)
    {
        _ = triggerType;
        _ = nextNodeTypes;

        return TriggerMatchScope.Current;
    }
}
