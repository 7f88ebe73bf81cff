/*
 * Maps one calendar event to a row of the CalendarEvents table through data annotations, with a
 * string key, an optional owning account, text fields, nullable start and end times and attendees
 * stored as JSON text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrera.Windows.Models;

[Table("CalendarEvents")]
public class CalendarEventEntity
{
    /// <summary>
    /// A new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens) as its key, well
    /// inside the 128-character limit.
    /// </summary>
    [Key]
    [MaxLength(128)]
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Account that owns this row (mailbox email).</summary>
    [MaxLength(320)]
    public string? AccountEmail { get; set; }

    [MaxLength(512)]
    public string? Title { get; set; }

    public string? Description { get; set; }

    [MaxLength(512)]
    public string? Location { get; set; }

    public DateTime? StartAt { get; set; }

    public DateTime? EndAt { get; set; }

    public bool IsAllDay { get; set; }

    public string? AttendeesJson { get; set; }

    [MaxLength(256)]
    public string? Organizer { get; set; }

    [MaxLength(128)]
    public string? SourceEmailId { get; set; }

    /// <summary>
    /// Defaults to the moment the object is created, in UTC.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
