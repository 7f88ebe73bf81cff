using System;
using System.Collections.Generic;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// Request parameters for creating a calendar event.
/// </summary>
public sealed record McpCalendarEventRequest(
    string Title,
    DateTime Start,
    DateTime End,
    bool IsAllDay,
    string? Location,
    string? Notes,
    string? AccountEmail);

/// <summary>
/// Result payload returned after creating a calendar event.
/// </summary>
public sealed record McpCalendarEventResult(
    string EventId,
    string Provider)
{
    /// <summary>
    /// Defaults to false when not set in an object initializer, so a result reports no remote sync
    /// unless the creator says otherwise.
    /// </summary>
    public bool SyncedToRemote { get; init; }
}

/// <summary>
/// Represents an existing busy slot on a calendar.
/// </summary>
public sealed record McpCalendarBusySlot(
    string Title,
    DateTime Start,
    DateTime End,
    string CalendarId,
    string Status)
{
    /// <summary>
    /// Starts as an empty string rather than null, so readers get a non-null value even when no
    /// identifier was assigned.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public bool IsAllDay { get; init; }
    public string? Transparency { get; init; }
    public string? AccountEmail { get; init; }
    public string? Note { get; init; }
    public string? Location { get; init; }
    /// <summary>
    /// Null is distinct from an empty list here; callers should handle both.
    /// </summary>
    public IReadOnlyList<string>? People { get; init; }
}
