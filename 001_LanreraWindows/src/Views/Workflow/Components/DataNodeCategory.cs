/*
 * Groups the kinds of data a workflow data node can supply.
 */
namespace Lanrera.Windows.Views.Workflow.Components;

public enum DataNodeCategory
{
    CurrentMail,
    CurrentSender,
    CurrentRecipient,
    SubjectTemplate,
    MailArchive,
    History,
    Context,
    System,
}
