/*
 * Engine-facing contracts for fetching attachment reports, writing mail action rows, resolving
 * IMAP endpoints and display names, and sending mail with attachments. Reason and level enums
 * cover mail summaries, notifications and web crawl columns.
 */
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

public interface IWorkflowAttachmentFetchReporter
{
    Task<WorkflowAttachmentFetchReport> FetchAttachmentsReportAsync(EmailEntitySnapshot email, bool includeInline, CancellationToken ct = default);
}

public interface IWorkflowMailActionRowWriter
{
    /// <summary>
    /// Updates the action rows for one email from a JSON string and returns an int result.
    /// </summary>
    Task<int> UpdateActionRowsAsync(string emailId, string actionJson, CancellationToken ct = default);
}

public interface IWorkflowMailEndpointResolver
{
    (string Host, int Port)? ImapEndpoint(string accountEmail);

    /// <summary>
    /// ImapEndpoint returns a nullable tuple that callers must check for null, whereas DisplayName
    /// is declared non-null.
    /// </summary>
    string DisplayName(string accountEmail);
}

/// <summary>
/// Extends the plain send service with an overload that takes regular and inline attachments as
/// separate lists.
/// </summary>
public interface IWorkflowMailSendWithAttachments : IWorkflowMailSendService
{
    Task SendAsync(
        WorkflowMailSendRequest request,
        IReadOnlyList<MailSendAttachment> attachments,
        IReadOnlyList<MailSendInlineAttachment> inlineAttachments,
        CancellationToken ct = default);
}

public enum MailSummaryErrorReason
{
    SummaryNotRun,
    UnknownSignalKey,
    LlmExtractFailed,
}

public enum MailSummaryLookup
{
    Ready,
    NotRun,
    Failed,
}

public enum NotificationErrorReason
{
    PermissionDenied,
    UnknownChannel,
    PriorStateUnavailable,
    DispatchFailed,
}

public enum NotificationInterruptionLevel
{
    Passive,
    Active,
    TimeSensitive,
}

public enum WebCrawlColumnSource
{
    Url,
    Title,
    Content,
    AiExtract,
    Fixed,
    StatusCode,
}
