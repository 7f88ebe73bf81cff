/*
 * A sealed AppEvent subtype with no fields, so its type is all it conveys.
 */
using Lanrera.Windows.Core;

namespace Lanrera.Windows.Imap.Sync;

public sealed record AllBodySyncCompleted : AppEvent;
