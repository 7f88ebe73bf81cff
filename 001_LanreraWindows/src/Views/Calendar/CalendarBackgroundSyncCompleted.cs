using Lanrera.Windows.Core;

namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// Reports that a background calendar sync finished, with the number of
/// changed events.
/// </summary>
public sealed record CalendarBackgroundSyncCompleted(int ChangedCount) : AppEvent;
