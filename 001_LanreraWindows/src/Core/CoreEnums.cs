/*
 * Core enums for kinds of email change, logout reset scope, pending delete targets and sync
 * phases.
 */
namespace Lanrera.Windows.Core;

public enum EmailChangeKind
{
    HeaderInserted,
    HeaderUpdated,
    BodyInserted,
    BodyUpdated,
    AiDataUpdated,
    Deleted,
}

public enum LogoutResetScope
{
    Soft,
    Hard,
    Delete,
    /// <summary>Nothing to clear; implementers return at once.</summary>
    None,
}

public enum PendingDeleteKind
{
    Mail,
    Workflow,
}

public enum SyncPhase
{
    /// <summary>
    /// Idle is 0, so an unset SyncPhase reads as Idle.
    /// </summary>
    Idle,
    HeaderSyncing,
    BodyDownloading,
    Completed,
    Error,
}
