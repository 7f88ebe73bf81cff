/*
 * Immutable record holding one mail draft's recipients, subject, plain and HTML bodies, and ids.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

internal sealed record McpLocalDraftSummary(
    string Id,
    string AccountEmail,
    IReadOnlyList<string> To,
    string Subject,
    string Plain,
    string Html,
    DateTime UpdatedAt,
    string ServerDraftId);
