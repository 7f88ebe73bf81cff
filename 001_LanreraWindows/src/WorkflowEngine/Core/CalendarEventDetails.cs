/*
 * Holds event fields as extracted text and derives start and end DateTimes from them, returning
 * null rather than throwing when text will not parse.
 */
using System.Globalization;

namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed record CalendarEventDetails(
    string? Title,
    string? Description,
    string? Date,
    string? StartTime,
    string? EndTime,
    int? DurationMinutes,
    string? Location,
    bool IsAllDay)
{
    public static CalendarEventDetails Empty { get; } = new(null, null, null, null, null, null, null, false);

    public DateTime? StartDate
    {
        get
        {
            // Any Date not exactly yyyy-MM-dd makes both StartDate and EndDate null.
            if (!DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(StartTime))
            {
                return day;
            }

            // A blank start time yields midnight of that day, but a non-blank one that fails to
            // parse yields null.
            return TryParseClock(StartTime, out var t) ? day.Add(t) : null;
        }
    }

    // Accepted formats are strictly H:mm and HH:mm, leading and trailing whitespace trimmed,
    // nothing else: no locale-dependent parsing, no 12-hour markers, no seconds, no date+time.
    internal static bool TryParseClock(string text, out TimeSpan clock)
    {
        return TimeSpan.TryParseExact(
                   (text ?? string.Empty).Trim(),
                   ["h\\:mm", "hh\\:mm"],
                   CultureInfo.InvariantCulture,
                   out clock)
               && clock < TimeSpan.FromDays(1);
    }

    public DateTime? EndDate
    {
        get
        {
            var start = StartDate;
            if (start == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(EndTime) && TryParseClock(EndTime, out var t))
            {
                var candidate = start.Value.Date.Add(t);
                // An end at or before the start moves to the next day: start 23:00, end 01:00 ends
                // at 01:00 the following day, and equal times give 24 hours.
                return candidate <= start ? candidate.AddDays(1) : candidate;
            }

            // DurationMinutes is not consulted, so a missing or invalid end time gives null.
            return null;
        }
    }
}
