/*
 * Enums for attachment checks, draft id kinds, picker sort order, label color sync, transport
 * results, outbox display, remote name creation and sent-lookup results.
 */
namespace Lanrera.Windows.EmailLogic;

public enum AttachmentVerdict
{
    /// <summary>
    /// Ok is 0, so a default AttachmentVerdict is Ok.
    /// </summary>
    Ok,
    TooMany,
    BannedType,
    SizeUnknown,
    TooLarge,
    TotalTooLarge,
}

public enum DraftIdKind
{
    None,
    ImapUid,
    LocalPlaceholder,
    GraphMessageId,
}

public enum EmailPickerSortValue
{
    DateDesc,
    DateAsc,
    FromAZ,
    SubjectAZ,
}

public enum LabelColorSyncAction
{
    None,
    AdoptRemote,
    PushLocal,
}

public enum MailTransportResult
{
    Delivered,
    Accepted,
}

public enum OutboxDisplayKind
{
    Idle,
    Sending,
    Sent,
    Failed,
}

public enum RemoteNameCreateOutcome
{
    Created,
    AlreadyExists,
    Failed,
}

public enum SentLookupResult
{
    Found,
    NotFound,
    Error,
}
