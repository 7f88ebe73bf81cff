/*
 * An immutable, value-equal AppEvent record carrying an account, a folder role, two status flags
 * and the last UID.
 */
using Lanrera.Windows.Core;

namespace Lanrera.Windows.Imap.Sync;

public sealed record FolderSyncStateChanged(
    string AccountEmail,
    string FolderRole,
    bool HeaderCompleted,
    bool HeaderInProgress,
    long LastUid) : AppEvent;
