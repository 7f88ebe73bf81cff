namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// What the agent plans to send, carried from the interception point (its pending tool call) to
/// the moment the user sees the confirmation. The HTML body travels with it so the card can show the
/// message itself rather than a suggestion to go find it.
/// </summary>
public sealed record McpAgentComposeDraft
{
    /// <summary>The mailbox the message would send from.</summary>
    public string AccountEmail { get; init; } = string.Empty;

    /// <summary>
    /// The recipient lists default to empty rather than null, so readers can enumerate them without
    /// a null check.
    /// </summary>
    public IReadOnlyList<string> To { get; init; } = [];
    public IReadOnlyList<string> Cc { get; init; } = [];
    public IReadOnlyList<string> Bcc { get; init; } = [];

    public string Subject { get; init; } = string.Empty;
    /// <summary>
    /// The body is HTML and is meant to be shown on the confirmation card as-is.
    /// </summary>
    public string HtmlBody { get; init; } = string.Empty;

    /// <summary>The message being replied to, when the agent drafted a reply rather than composing fresh.</summary>
    public string? ReplyToEmailId { get; init; }
}
