/*
 * Record carrying one email's id, subject, sender, inbox, timestamp, read flag and account.
 */
namespace Lanrera.Windows.WorkflowEngine.Mcp;

public sealed record McpEmailSnapshot(
    string Id,
    string? Subject,
    string Email,
    string? Sender,
    string? Inbox,
    DateTime? Timestamp,
    bool IsRead,
    string Account);
