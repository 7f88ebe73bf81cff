/*
 * Lists the permission areas for workflow actions, from mail to files, web and AI.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum PermissionScope
{
    ReadMail,
    SendMail,
    EditMail,
    ExternalApi,
    FileRead,
    FileWrite,
    WebCrawl,
    Calendar,
    DataSheet,
    Document,
    BulkMail,
    AiCompose,
}
