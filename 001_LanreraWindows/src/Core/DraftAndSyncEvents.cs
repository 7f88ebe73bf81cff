/*
 * Declares three account-scoped AppEvent records: a draft's deletion, a draft re-saved under a new
 * server id, and sync phase progress.
 */
using System.Collections.Immutable;

namespace Lanrera.Windows.Core;

public sealed record DraftDeleted(string AccountEmail, string RowId, long Uid, string Origin) : AppEvent;

public sealed record DraftResaved(string AccountEmail, string PreviousRowId, long PreviousUid, string PreviousServerId, string NewServerId) : AppEvent;

public sealed record SyncStatusUpdated(string AccountEmail, SyncPhase Phase, double Progress) : AppEvent;
