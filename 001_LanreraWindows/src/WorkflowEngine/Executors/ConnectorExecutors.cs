using System.Globalization;

namespace Lanrera.Windows.WorkflowEngine.Executors;

// ── Calendar bridge ─

/// <summary>
/// Lightweight interface for listing calendar events in a time range.
/// The default implementation returns no events.
/// </summary>
public interface IWorkflowCalendarBridge
{
    /// <summary>
    /// Default interface method, so an implementer may skip this member and callers still get an
    /// empty list instead of null; the shared empty array is never mutated.
    /// </summary>
    Task<IReadOnlyList<CalendarBridgeEvent>> ListEventsInRangeAsync(
        string accountEmail, DateTime from, DateTime to,
        CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<CalendarBridgeEvent>>(Array.Empty<CalendarBridgeEvent>());
}

/// <summary>
/// Only Title, Start and End are required; optional fields default to null, so consumers must
/// handle missing attendees, calendar, status and transparency.
/// </summary>
public readonly record struct CalendarBridgeEvent(
    string? Id,
    string Title,
    DateTime Start,
    DateTime End,
    bool IsAllDay,
    IReadOnlyCollection<string>? Attendees = null,
    string? CalendarId = null,
    string? Status = null,
    string? Transparency = null);
