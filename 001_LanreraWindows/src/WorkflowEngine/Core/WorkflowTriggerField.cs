/*
 * Fields of the triggering mail, along with the current time and user, that workflow steps can
 * reference.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum WorkflowTriggerField
{
    FullMail, Subject, Body, BodyText, Summary, ReceivedDate, ReceivedTime, MailId,
    SenderEmail, SenderName, SenderDomain, SenderDisplay,
    RecipientEmail, RecipientName, Cc, Bcc, AllRecipients, CleanSubject,
    Today, CurrentTime, CurrentDateTime, MyEmail, MyName,
    AttachmentNames, AttachmentCount, HasAttachment,
}
