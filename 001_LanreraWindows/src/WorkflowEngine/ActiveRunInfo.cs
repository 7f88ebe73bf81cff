namespace Lanrera.Windows.WorkflowEngine;

using Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 実行中フローの情報
/// </summary>
public sealed record ActiveRunInfo(
    string RunId,
    string WorkflowId,
    string CurrentNodeType,
    string CurrentNodeId,
    int RunningNodeCount,
    DateTime StartedAtUtc,
    string TriggerSource,
    string? TriggerMailId = null,
    TriggerMailShape? TriggerMail = null
);
