/*
 * Compose-time enums for reply or forward intent, where recipients came from, why they count as
 * known, and the origin of placeholders, plus a lookup of sent-recipient history.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum ReplyForwardIntent
{
    None,
    Reply,
    Forward,
}

public enum ComposeRecipientSource
{
    None,
    NodeConfig,
    ReplyOriginal,
    Suggested,
    Trigger,
}

public enum RecipientKnownReason
{
    None,
    NodeConfig,
    Thread,
    UserText,
    SentBefore,
    UserApproved,
    OwnMailbox,
}

public enum RecipientPlaceholderOrigin
{
    Other,
    Trigger,
    Ai,
    Summary,
    UpstreamRecipients,
    External,
}

public interface ISentRecipientHistory
{
    bool IsAvailable { get; }

    bool HasSentTo(string email);

    /// <summary>
    /// Own mailboxes are listed so that the user's own addresses can be recognized among
    /// recipients.
    /// </summary>
    IReadOnlyList<string> OwnMailboxes { get; }
}
