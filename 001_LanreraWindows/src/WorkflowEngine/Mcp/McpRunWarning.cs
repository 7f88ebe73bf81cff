namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Non-fatal note produced while expanding a run plan: placeholders that resolve
/// to nothing, flow targets that couldn't be inlined, and similar conditions
/// that don't prevent the run from starting but are almost certainly
/// unintended user-side issues.
/// </summary>
public sealed record McpRunWarning(
    string NodeId,
    string NodeType,
    string LabelKey,
    string Text);
