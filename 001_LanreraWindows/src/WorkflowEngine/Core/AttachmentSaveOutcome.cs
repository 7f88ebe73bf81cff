/*
 * Pairs an attachment save result with an optional path; IsSaved reports the Saved case.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public readonly record struct AttachmentSaveOutcome(AttachmentSaveResult Result, string? Path)
{
    public bool IsSaved => Result == AttachmentSaveResult.Saved;
}
