namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Lightweight summary for an insight document.
/// </summary>
public sealed record McpInsightMeta(
    string Id,
    string Title,
    DateTime CreatedAt,
    string PeriodType,
    int SectionCount);
