namespace Lanrera.Windows.Imap;

/// <summary>
/// Captures the result of a mailbox operation (Archive / Delete / Move /
/// SetLabels / CreateLabel): success, failure with a reason, or a need
/// to re-authenticate the account.
/// </summary>
public readonly record struct MailboxOpResult(MailboxOpKind Kind, string? Reason = null)
{
    /// <summary>
    /// Success and NeedsReauth carry no Reason, so Reason is null for them; only Failed sets it.
    /// </summary>
    public static MailboxOpResult Success => new(MailboxOpKind.Success);
    public static MailboxOpResult NeedsReauth => new(MailboxOpKind.NeedsReauth);
    public static MailboxOpResult Failed(string reason) => new(MailboxOpKind.Failed, reason);

    /// <summary>
    /// Only Success counts here; NeedsReauth and Failed both read as not successful.
    /// </summary>
    public bool IsSuccess => Kind == MailboxOpKind.Success;
}

/// <summary>
/// Thrown from inside a per-account mailbox op when the op could not be
/// completed right away and has been deferred. Carries the op, the account,
/// how many of the items succeeded out of the total, and whether the
/// account needs re-authentication.
/// </summary>
public sealed class MailboxOpDeferredException : Exception
{
    public MailRetryManager.PendingOpType Op { get; }
    public string? Account { get; }
    /// <summary>
    /// Succeeded and Total are stored as given, with no check that Succeeded stays within 0..Total,
    /// so a partial deferral reads as e.g. 3 of 5.
    /// </summary>
    public int Succeeded { get; }
    public int Total { get; }
    public bool NeedsReauth { get; }

    public MailboxOpDeferredException(
        MailRetryManager.PendingOpType op,
        string? account,
        int succeeded,
        int total,
        string message,
        bool needsReauth = false) : base(message)
    {
        Op = op;
        Account = account;
        Succeeded = succeeded;
        Total = total;
        NeedsReauth = needsReauth;
    }
}

/// <summary>
/// One mailbox item addressed in a batch label op. Carries every identifier
/// the per-account batch endpoints can resolve against, so the same caller
/// can hit a Graph account (ID preferred) and an IMAP account (UID +
/// FolderRole required) without splitting the call site.
/// </summary>
public readonly record struct MailboxItemRef(
    string? GraphId,
    long Uid,
    string? FolderRole = null,
    string? RfcMessageId = null);

/// <summary>
/// One row in a batch label op. Pairs an item with its already-computed post-toggle
/// label set so the per-account service doesn't have to re-derive the diff.
/// </summary>
public readonly record struct MailboxLabelChange(
    MailboxItemRef Item,
    IReadOnlyList<string> LabelsAfter);

/// <summary>
/// Per-item outcome of a batch label op. <see cref="Failed"/>
/// is empty on full success; otherwise it lists every item the provider could
/// not modify.
/// </summary>
public sealed record MailboxLabelBatchResult(
    IReadOnlyList<MailboxItemRef> Failed,
    bool QueuedForRetry,
    bool NeedsReauth)
{
    /// <summary>
    /// Shared instance with an empty Failed list and neither flag set; the empty-list case is what
    /// callers treat as full success.
    /// </summary>
    public static readonly MailboxLabelBatchResult AllApplied =
        new(Array.Empty<MailboxItemRef>(), false, false);
}
