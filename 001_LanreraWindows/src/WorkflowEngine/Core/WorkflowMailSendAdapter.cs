using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Sends a workflow's mail through the product's mail transport and records its Message-ID, so the
/// mail triggers do not take the workflow's own mail for a new arrival.
/// </summary>
public sealed class WorkflowMailSendAdapter : IWorkflowMailSendWithAttachments
{
    private readonly MailTransportService _transport;
    private readonly WorkflowSessionManager _sessions;

    public WorkflowMailSendAdapter(MailTransportService transport, WorkflowSessionManager sessions)
    {
        _transport = transport;
        _sessions = sessions;
    }

    public Task SendAsync(WorkflowMailSendRequest request, CancellationToken ct = default) =>
        SendAsync(request, Array.Empty<MailSendAttachment>(), Array.Empty<MailSendInlineAttachment>(), ct);

    public async Task SendAsync(WorkflowMailSendRequest request, IReadOnlyList<MailSendAttachment> attachments,
        IReadOnlyList<MailSendInlineAttachment> inlineAttachments, CancellationToken ct = default)
    {
        var at = request.From.IndexOf('@');
        var messageId = MimeKit.Utils.MimeUtils.GenerateMessageId(at >= 0 ? request.From[(at + 1)..] : "localhost");
        var mail = new MailSendRequest
        {
            From = request.From,
            To = request.To,
            Cc = request.Cc,
            Bcc = request.Bcc,
            Subject = request.Subject,
            HtmlBody = request.HtmlBody,
            PlainBody = request.PlainBody,
            Attachments = attachments,
            InlineAttachments = inlineAttachments,
            InReplyTo = request.InReplyTo,
            References = request.References,
            DedupeKey = request.DedupeKey ?? string.Empty,
            MessageId = messageId,
        };
        // Recorded before the send, so a mail that arrives while the send is still finishing is
        // already known as our own.
        _sessions.RecordSentMessageId(messageId);
        await _transport.SendAndWaitAsync(mail, ct).ConfigureAwait(false);
    }
}
