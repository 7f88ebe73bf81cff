using Lanrera.Windows.Core;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Published as an event on the shared bus. FailRate is stored as given, so its scale (fraction or
/// percent) and the size of the RecentRuns window are set by whoever publishes it.
/// </summary>
public sealed record WorkflowHighFailureRate(double FailRate, int RecentRuns, string Message) : AppEvent;

/// <summary>
/// DurationMs is an int holding milliseconds, so it covers runs up to about 24.8 days before
/// overflow.
/// </summary>
public sealed record WorkflowSlowExecution(string WorkflowName, int DurationMs, string Message) : AppEvent;

/// <summary>Published when a user submits an action from the Approval Queue view.</summary>
public sealed record WorkflowProposalActioned(
    string EmailId,
    string AccountEmail,
    string ActionType,
    string FeedbackType,
    string? WorkflowId = null,
    string? OriginalContent = null,
    string? EditedContent = null) : AppEvent;

/// <summary>
/// Emitted by a workflow node to surface an alarm to subscribers.
///
/// Carries the workflow scope, the run id and, when the workflow was mail-triggered,
/// the mail metadata. Consumers that don't need the metadata can simply ignore the
/// extra fields.
/// </summary>
/// <param name="ApprovalRunId">
/// Non-empty when the alarm was raised from inside an approval block. The value is
/// the RunId of the approval queue row that is currently pending.
/// </param>
public sealed record WorkflowAlarmRaised(
    string WorkflowId,
    string WorkflowName,
    string Title,
    string Body,
    string RunId,
    string? ApprovalRunId = null,
    string? MailId = null,
    string? MailAccount = null) : AppEvent;
