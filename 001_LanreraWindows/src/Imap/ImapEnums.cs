/*
 * IMAP enums for dedupe choices, error policy, archive outcome, mailbox operation result and
 * sender authentication verdict.
 */
namespace Lanrera.Windows.Imap;

public enum DedupeDecision
{
    Update,
    PromoteOptimistic,
    CreateFresh,
    SkipLocalDraft,
}

public enum IMAPErrorPolicy
{
    Transient,
    Reauth,
    RateLimited,
    Permanent,
    Unknown,
}

public enum MailArchiveOutcome
{
    Applied,
    AlreadyInPlace,
    NoLocalRow,
}

public enum MailboxOpKind
{
    Success,
    NeedsReauth,
    Failed,
}

public enum SenderAuthVerdict
{
    /// <summary>
    /// Unknown is 0, which is the default verdict.
    /// </summary>
    Unknown,
    Pass,
    Fail,
}
