namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Workflow/email conversation context threaded into callbacks.
/// </summary>
public sealed class McpConversationContext
{
    public string? WorkflowId;
    public string? WorkflowName;
    public string? SheetId;
    public string? DocumentId;
    public string? ContactEmail;
    public string? OrganizationId;
    public string? EmailId;
    public long? ThreadId;
    public string? ThreadAccount;
    /// <summary>The backing draft of a revising compose. Drafts are per-mailbox, so
    /// this pins WHICH draft to replace — the draft twin of ThreadId.</summary>
    public string? DraftId;
    public string? DraftAccount;

    /// <summary>Compose held back for user confirmation; a "yes"/"correct" reply resumes it.</summary>
    public string? PendingComposeForConfirmation;

    /// <summary>Whether the user's last message explicitly asks to save a draft.</summary>
    public bool LastUserMessageExplicitlyRequestsDraftSave;
}
