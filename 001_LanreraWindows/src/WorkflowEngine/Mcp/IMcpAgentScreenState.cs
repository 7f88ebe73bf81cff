namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>The compose screen's own state and affordances the agent's
/// logic needs: a thin adapter over the real compose screen.</summary>
public interface IMcpAgentScreenState
{
    /// <summary>Whether the compose screen currently shows its review
    /// pane.</summary>
    bool IsComposeReviewLive { get; }

    /// <summary>Assembled recipient-list size in the screen's OWN panes.</summary>
    int ComposeRecipientCount { get; }

    /// <summary>The selected email (null when none).</summary>
    string? CurrentSelectedEmailId { get; }

    /// <summary>The saved workflow behind the open graph surface (null =
    /// unsaved draft context).</summary>
    string? CurrentWorkflowId { get; }

    /// <summary>The open workflow's name (null = unnamed/unsaved).</summary>
    string? CurrentWorkflowName { get; }

    /// <summary>The screen's active tab title.</summary>
    string? CurrentActiveTab { get; }

    /// <summary>The selected email's account (null = no account
    /// context).</summary>
    string? CurrentSelectedEmailAccount { get; }

    /// <summary>The compose screen's send acknowledgement counter.</summary>
    int ComposeSendAckToken { get; }

    /// <summary>The last send failure reported by the compose screen
    /// (null when none).</summary>
    string? ComposeSendFailure { get; }

    /// <summary>Opens the compose document, seeded with
    /// <paramref name="draft"/>.</summary>
    void OpenCompose(McpAgentComposeDraft draft);

    /// <summary>Opens the screen's own finder over the given emails.</summary>
    void OpenMailFinder(McpAgentFinderRequest request, IReadOnlyList<Lanrera.Windows.Models.EmailEntity> emails);

    /// <summary>The compose screen's current snapshot. DEFAULT null for
    /// test doubles that do not render a pane.</summary>
    McpComposeScreenSnapshot? ComposeScreen => null;

    /// <summary>Requests the screen's send for the given recipient lists
    /// and reports the outcome.</summary>
    McpComposeSendOutcome RequestComposeSend(
        IReadOnlyList<string> to,
        IReadOnlyList<string> cc,
        IReadOnlyList<string> bcc);

    /// <summary>Closes the compose screen.</summary>
    void Close();
}
