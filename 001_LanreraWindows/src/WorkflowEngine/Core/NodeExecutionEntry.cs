/*
 * Records one node's run: its id, type and start time are fixed at creation, while completion
 * time, result and error message stay settable.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 단일 노드 실행 기록.
/// </summary>
public sealed class NodeExecutionEntry
{
    public required string NodeId { get; init; }
    public required WorkflowNodeType NodeType { get; init; }
    public required DateTime StartedAt { get; init; }
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// Defaults to Running until it is updated.
    /// </summary>
    public EntryResult Result { get; set; } = EntryResult.Running;
    public string? ErrorMessage { get; set; }

    /// <summary>노드 실행 결과</summary>
    public enum EntryResult
    {
        Running,
        Success,
        Failed,
        Skipped
    }
}
