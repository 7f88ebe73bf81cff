/*
 * One queued calendar write. Each new instance gets its own Guid Id and a UTC CreatedAt, while
 * RetryCount and the original calendar and account stay settable.
 */
namespace Lanrera.Windows.Calendar;

/// <summary>
/// 보류된 캘린더 쓰기 작업(추가·갱신·삭제) 한 건.
/// </summary>
public sealed class PendingCalendarOperation
{
    public PendingOperationType Type { get; set; }

    public RemindItem? Item { get; set; }

    public SidebarCalendarItem? PreferredCalendar { get; set; }

    public int RetryCount { get; set; }

    public string? OriginalCalendarId { get; set; }

    public string? OriginalAccountEmail { get; set; }

    public string Id { get; set; } = Guid.NewGuid().ToString();

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

