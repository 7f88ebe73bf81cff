namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Result shape of a bulk mail command: how many items succeeded and how many were updated.
/// </summary>
public sealed record McpMailCommandResult(int SuccessCount, int UpdatedCount);
