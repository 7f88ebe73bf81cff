/*
 * Builds a calendar reminder item from workflow values and hands it to the bridge's PushAsync,
 * returning whatever that call returns.
 */
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// 캘린더 일정 생성의 순수 조립 + 실행(GoogleCalendarBridge.PushAsync 로 넘긴다).
public static class CalendarEventTool
{
    public static async Task<RemindItem> CreateAsync(
        GoogleCalendarBridge bridge,
        string title,
        DateTime start,
        DateTime end,
        bool isAllDay,
        string location,
        string notes,
        string? emailId,
        string? emailSubject,
        string? senderEmail,
        string provider,
        SidebarCalendarItem? preferredCalendar,
        CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // Only a null or empty notes argument gets the localized auto note built from mail subject
        // and sender; a null subject or sender becomes an empty string.
        var autoNotes = string.IsNullOrEmpty(notes)
            ? WorkflowLocalizer.L("wf.calendarEvent.autoNotes", emailSubject ?? string.Empty, senderEmail ?? string.Empty)
            : notes;

        // The item gets a fresh GUID id, the machine's local time-zone id and no external event
        // id, and CreatedAt and UpdatedAt share one UTC timestamp.
        var item = new RemindItem
        {
            Id = Guid.NewGuid().ToString(),
            EmailId = emailId,
            Date = start,
            EndDate = end,
            IsAllDay = isAllDay,
            Note = autoNotes,
            Provider = provider,
            CalendarId = preferredCalendar?.CalendarId,
            ExternalEventId = null,
            Title = title,
            TimeZoneIdentifier = TimeZoneInfo.Local.Id,
            Location = location,
            CreatedAt = now,
            UpdatedAt = now,
        };

        return await bridge.PushAsync(item, preferredCalendar, null, null, ct);
    }
}
