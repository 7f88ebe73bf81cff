namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>승인 패널에 보이는 값.</summary>
public sealed record ApprovalValues(
    string Tool,
    ApprovalKind Kind,
    string Scope,
    IReadOnlyList<KeyValuePair<ApprovalField, string>> Fields);
