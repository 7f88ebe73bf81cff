namespace Lanrera.Windows.AppStatus.Sensors;

/// <summary>
/// Central log record for a failed MCP tool invocation.
/// </summary>
public sealed record MCPToolFailureRecord(
    string ToolName,
    string Reason);
