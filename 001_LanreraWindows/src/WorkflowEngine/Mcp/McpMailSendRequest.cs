namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Input for sending a mail message.
/// </summary>
/// <param name="From">Sender address.</param>
/// <param name="To">One or more destination addresses.</param>
/// <param name="Subject">Subject line.</param>
/// <param name="HtmlBody">Rich HTML body.</param>
/// <param name="PlainBody">Plain-text variant.</param>
/// <param name="InReplyToRfc">Optional Message-ID this message replies to.</param>
/// <param name="OriginDraftId">Optional draft this message originates from.</param>
/// <param name="References">Optional RFC Message-ID thread chain.</param>
/// <param name="Cc">Optional Cc addresses.</param>
public sealed record McpMailSendRequest(
    string From,
    IReadOnlyList<string> To,
    string Subject,
    string HtmlBody,
    string PlainBody,
    string? InReplyToRfc = null,
    string? OriginDraftId = null,
    IReadOnlyList<string>? References = null,
    IReadOnlyList<string>? Cc = null);
