namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// A saved draft plus its form payload.
/// </summary>
/// <param name="DraftId">Draft identifier.</param>
/// <param name="AccountEmail">Account address the draft belongs to.</param>
/// <param name="Form">Form payload.</param>
/// <param name="BodyMissing">True when the draft body is missing.</param>
public sealed record McpMailboxDraft(
    string DraftId,
    string AccountEmail,
    McpDraftForm Form,
    bool BodyMissing);
