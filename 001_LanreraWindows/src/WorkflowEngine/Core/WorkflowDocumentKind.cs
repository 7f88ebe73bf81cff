/*
 * Kinds of workflow document: report, task status or file.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public enum WorkflowDocumentKind
{
    Report,
    TaskStatus,
    File,
}
