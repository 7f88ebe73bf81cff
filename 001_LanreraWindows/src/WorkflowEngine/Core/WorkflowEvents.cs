namespace Lanrera.Windows.WorkflowEngine.Core;

using Lanrera.Windows.Core;

/// <summary>Broadcasts a node execution state change (pending → running →
/// completed/failed) during a workflow run. The designer canvas subscribes
/// to redraw node status badges.</summary>
public sealed record WorkflowNodeExecutionChanged(
    string NodeId,
    string Status,
    string NodeType,
    string? Error = null) : AppEvent;

/// <summary>Broadcasts success or failure when a workflow run terminates.
/// Headless listeners (EventWatcher live-delete, QuickAction X, HintsToast)
/// subscribe to know when a run ended so they can act on its result.</summary>
public sealed record WorkflowExecutionCompleted(
    string RunId,
    string WorkflowId,
    string WorkflowName,
    string Status,
    string EmailId,
    string? EmailSubject = null,
    bool Partial = false,
    bool SendUnverified = false) : AppEvent;

/// <summary>Broadcasts that a workflow run is suspended and waiting for the
/// user to respond to an ApproveWorkflowNode prompt.</summary>
public sealed record WorkflowSuspendedForApproval(
    string WorkflowName,
    string Question,
    string RunId) : AppEvent;

/// <summary>Broadcasts that a WriteDraftNode finished writing or updating a
/// draft email into the workflow's Drafts folder.</summary>
public sealed record WorkflowDraftCreated(
    string RunId,
    string WorkflowId) : AppEvent;

/// <summary>Broadcasts that a ProposeCannedResponseNode persisted a pending
/// proposal for the user to confirm and send.</summary>
public sealed record WorkflowProposalCreated(
    string RunId,
    string WorkflowId) : AppEvent;
