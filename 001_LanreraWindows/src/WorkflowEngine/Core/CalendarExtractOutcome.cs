/*
 * Result of one extraction; any non-null failure reason marks it failed.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public readonly record struct CalendarExtractOutcome(CalendarEventDetails? Details, string? RawText, string? FailureReason)
{
    public bool Failed => FailureReason != null;
}
