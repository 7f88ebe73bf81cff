/*
 * Declares immutable event records, each deriving from AppEvent, that carry account-deletion,
 * session, connectivity and email-change notices as positional values. Because they are records,
 * two instances whose field values are equal compare equal.
 */
namespace Lanrera.Windows.Core
{
    /// <summary>
    /// Both parameters have defaults, so constructing this with no arguments gives zero leftover
    /// items and RetryLost false.
    /// </summary>
    public sealed record AccountDeletionCompleted(int LeftoverItems = 0, bool RetryLost = false) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record AccountDeletionCancelled() : global::Lanrera.Windows.Core.AppEvent;

    /// <summary>
    /// PurgeAfter is nullable, so a pending deletion can be reported without a purge time.
    /// </summary>
    public sealed record AccountDeletionPending(System.DateTimeOffset? PurgeAfter) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record AccountDeletionPendingEnded() : global::Lanrera.Windows.Core.AppEvent;

    public sealed record SessionEndNotice(string Reason) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record LoginHeldForOwnerCheck() : global::Lanrera.Windows.Core.AppEvent;

    public sealed record ServerLogoutNotDelivered(bool WillRetry) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record WebSocketConnectionChanged(bool Connected) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record NetworkAvailabilityChanged(bool Available) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record EmailChanged(string AccountEmail, global::Lanrera.Windows.Core.EmailChangeKind Kind, string EmailId) : global::Lanrera.Windows.Core.AppEvent;

    /// <summary>
    /// Record equality compares Changes by list reference, so two batches holding identical changes
    /// in different list instances are not equal.
    /// </summary>
    public sealed record EmailChangeBatch(string AccountEmail, System.Collections.Generic.IReadOnlyList<global::Lanrera.Windows.Core.EmailChanged> Changes) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record SentCountChanged(string AccountEmail, string EmailId) : global::Lanrera.Windows.Core.AppEvent;

    public sealed record DraftSendFailed(string AccountEmail, string DraftId) : global::Lanrera.Windows.Core.AppEvent;
}
