namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// The agent screen's current composer state, reported by the UI composer itself.
/// </summary>
public sealed record McpComposeScreenSnapshot(
    IReadOnlyList<string> To,
    IReadOnlyList<string> Cc,
    IReadOnlyList<string> Bcc,
    string? Subject,
    string? BodyHtml,
    int AttachmentCount,
    string? ReplyToEmailId,
    string? FromAccount = null,
    IReadOnlyList<MailAttachmentRef>? AttachmentRefs = null);
