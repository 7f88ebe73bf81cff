/*
 * Calendar enums for API error kinds, event filters, recurrence frequency, view scope, sync
 * provider and pending operation types.
 */
namespace Lanrera.Windows.Calendar;

public enum CalendarApiErrorKind
{
    Http,
    RateLimited,
    Conflict,
    Unauthorized,
    NotConnected,
}

public enum CalendarEventFilter
{
    All,
    Timed,
    AllDay,
    LinkedEmail,
}

public enum CalendarRecurrenceFreq
{
    Daily,
    Weekly,
    Monthly,
    Yearly,
}

public enum CalendarScope
{
    Month,
    Week,
    Day,
}

public enum CalendarSyncProvider
{
    Google,
    Outlook,
}

public enum PendingOperationType
{
    Push,
    Delete,
}
