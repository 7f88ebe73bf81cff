/*
 * Turns lists of RemindItem events into layout data for a calendar's month and week views, and
 * does the date arithmetic behind dragging, resizing and drag-creating events. EventTiming
 * supplies the effective start and end that every other method works from, and Overlaps uses it to
 * test whether an event touches a local day. For the month view, BuildMonthGrid produces 42 day
 * cells, and BuildMonthSpanLayout turns those cells into per-week bar segments. For the week view,
 * WeekDates yields the Sunday-first week, BuildTimedLayouts assigns side-by-side columns, and the
 * all-day helpers size and fill a band whose visible row count the static stepper methods keep in
 * range. The class holds no fields, so every result is derived from its arguments and the local
 * clock.
 */
using System.Globalization;
using Lanrera.Windows;
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.Calendar;

public sealed class CalendarEngine
{
    public const double HourHeight = 56;
    public const double GutterWidth = 56;
    public const double DayHeaderHeight = 34;
    public const double AllDayRowHeight = 22;
    public const double AllDayRowSpacing = 2;
    public const double AllDayVerticalInset = 5;
    public const double AllDayMinHeight = 36;

    // Reserved height for the "+N more" overflow row below the visible all-day rows.
    public const double AllDayOverflowRowHeight = 16;

    /// <summary>
    /// Minute granularity for snapping is exposed as a constant; nothing in this class rounds to
    /// it.
    /// </summary>
    public const int MinuteSnapInterval = 15;

    /// <summary>
    /// Besides being the default, this value is the threshold above which the row stepper appears
    /// and a chosen row count is honoured.
    /// </summary>
    public const int DefaultVisibleAllDayRows = 3;
    public const int MinVisibleAllDayRows = 1;
    public const int MaxVisibleAllDayRows = 10;

    public const double AllDayGutterLabelHeight = 13;
    public const double AllDayStepperGap = 2;
    public const double AllDayStepperHeight = 14;

    /// <summary>
    /// MonthSpanMaxSlots caps the per-cell bar counts reported by BuildMonthSpanLayout; the grid is
    /// always six weeks of seven days.
    /// </summary>
    public const int MonthSpanMaxSlots = 3;
    public const int MonthGridCellCount = 7 * 6;

    /// <summary>
    /// Month grid: 42 consecutive days starting on the Sunday on or before the first of the month.
    /// Each cell holds the events overlapping that local day, all-day events first.
    /// </summary>
    public IReadOnlyList<CalendarDayCell> BuildMonthGrid(DateOnly anchor, IEnumerable<RemindItem> events)
    {
        // Reusing a list the caller already holds keeps the 42 per-cell queries from
        // re-enumerating a lazy sequence.
        var indexed = events as IReadOnlyList<RemindItem> ?? events.ToList();
        var gridStart = MonthGridStart(anchor);
        var cells = new List<CalendarDayCell>(MonthGridCellCount);
        for (var i = 0; i < MonthGridCellCount; i++)
        {
            var day = gridStart.AddDays(i);
            var dayStart = day.ToDateTime(TimeOnly.MinValue);
            var dayEnd = dayStart.AddDays(1);
            // Every event is tested against every cell, so the cost is 42 times the event count;
            // all-day events sort ahead of timed ones, each group in start order.
            var dayEvents = indexed
                .Where(e => Overlaps(e, dayStart, dayEnd))
                .OrderBy(e => e.IsAllDay ? 0 : 1)
                .ThenBy(e => e.Date)
                .ToList();
            var today = DateOnly.FromDateTime(DateTime.Today);
            cells.Add(new CalendarDayCell(
                Day: day,
                InCurrentMonth: day.Month == anchor.Month,
                IsToday: day == today,
                IsWeekend: day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                Events: dayEvents));
        }
        return cells;
    }

    public DateOnly MonthGridStart(DateOnly anchor)
    {
        var firstOfMonth = new DateOnly(anchor.Year, anchor.Month, 1);
        // DayOfWeek numbers Sunday as 0, so subtracting it lands on the Sunday on or before the
        // first; if the first is a Wednesday (3), the grid starts three days earlier.
        return firstOfMonth.AddDays(-(int)firstOfMonth.DayOfWeek);
    }

    /// <summary>
    /// Date window the month view loads: the grid's first to last cell, padded by
    /// <paramref name="padDays"/> on each side.
    /// </summary>
    public (DateTime startLocal, DateTime endLocal) MonthGridRange(DateOnly anchor, int padDays = 7)
    {
        var cells = MonthGridStart(anchor);
        var end = cells.AddDays(MonthGridCellCount - 1);
        // The end uses TimeOnly.MaxValue so the whole last padded day is included; with the
        // default pad of 7, the window covers 56 days.
        return (cells.AddDays(-padDays).ToDateTime(TimeOnly.MinValue),
            end.AddDays(padDays).ToDateTime(TimeOnly.MaxValue));
    }

    /// <summary>
    /// Computes the month view's multi-day spanning segments: one segment per grid row an
    /// event covers, stacked into sub-slots. Longer events are placed first, ties broken on
    /// start column. The returned id set holds every event rendered as a span.
    /// </summary>
    public MonthSpanLayout BuildMonthSpanLayout(IReadOnlyList<CalendarDayCell> cells)
    {
        var dayIndex = new List<DateOnly>(cells.Count);
        var cellIndex = new Dictionary<DateOnly, int>();
        for (var i = 0; i < cells.Count; i++)
        {
            var day = cells[i].Day;
            dayIndex.Add(day);
            // Only the first index of a date is kept, so a repeated date in the list maps to its
            // earliest cell, while dayIndex keeps cell order for the bounds checks below.
            if (!cellIndex.ContainsKey(day)) cellIndex[day] = i;
        }

        var spans = new List<(RemindItem Item, int StartCol, int EndCol)>();
        var spanningIds = new HashSet<string>();
        for (var j = 0; j < cells.Count; j++)
        {
            foreach (var item in cells[j].Events)
            {
                // The id set doubles as a dedupe guard: an event appearing in several cells is
                // measured once, from the first cell where it shows up.
                if (spanningIds.Contains(item.Id)) continue;

                var (start, end) = EventTiming(item);
                var firstDay = DateOnly.FromDateTime(start);
                // Subtracting a second puts an end at exactly midnight on the previous day; an
                // all-day event on the 3rd ending at the 4th 00:00 has lastDay equal to firstDay
                // and is skipped as a single-day event.
                var lastDay = DateOnly.FromDateTime(end.AddSeconds(-1));
                if (lastDay <= firstDay) continue;

                var startCol = cellIndex.TryGetValue(firstDay, out var foundStart) ? foundStart : j;
                int endCol;
                // An end before the grid falls back to the current cell, and an end after the grid
                // clamps to the last cell.
                if (cellIndex.TryGetValue(lastDay, out var foundEnd))
                    endCol = foundEnd;
                else if (dayIndex.Count > 0 && lastDay < dayIndex[0])
                    endCol = j;
                else
                    endCol = dayIndex.Count - 1;

                var lo = Math.Max(0, Math.Min(startCol, dayIndex.Count - 1));
                var hi = Math.Max(lo, Math.Min(endCol, dayIndex.Count - 1));
                // Events that collapse to a single cell after clipping are not recorded as spans,
                // so they stay ordinary cell events.
                if (hi > lo)
                {
                    spanningIds.Add(item.Id);
                    spans.Add((item, lo, hi));
                }
            }
        }

        // Longest spans go first, then the leftmost, so long bars claim the lowest slots.
        spans.Sort((lhs, rhs) =>
        {
            var lhsLength = lhs.EndCol - lhs.StartCol;
            var rhsLength = rhs.EndCol - rhs.StartCol;
            if (lhsLength != rhsLength) return rhsLength.CompareTo(lhsLength);
            return lhs.StartCol.CompareTo(rhs.StartCol);
        });

        // Each entry holds the next free slot for one cell of the six-by-seven grid.
        var slotCounts = new int[6, 7];
        var grouped = new List<MonthSpanSegment>();
        foreach (var span in spans)
        {
            // A span is cut at week boundaries; StartCol 5 to EndCol 9 becomes row 0 columns 5–6
            // and row 1 columns 0–2.
            var firstRow = span.StartCol / 7;
            var lastRow = span.EndCol / 7;
            for (var row = firstRow; row <= Math.Min(lastRow, 5); row++)
            {
                var rowStart = row * 7;
                var segStart = Math.Max(span.StartCol, rowStart);
                var segEnd = Math.Min(span.EndCol, rowStart + 7 - 1);
                var startColumn = segStart % 7;
                var endColumn = segEnd % 7;

                // The segment takes the highest occupancy among its columns, so it clears every
                // bar in any covered cell, and all covered columns then advance past it, even ones
                // that had lower gaps.
                var slot = 0;
                for (var c = startColumn; c <= endColumn; c++)
                    slot = Math.Max(slot, slotCounts[row, c]);
                for (var c = startColumn; c <= endColumn; c++)
                    slotCounts[row, c] = slot + 1;

                // This holds for the segment in the span's first row; since StartCol was clipped
                // to the grid, an event that began before the grid is still flagged in its first
                // visible row.
                var isStart = row == firstRow && startColumn == span.StartCol % 7;
                grouped.Add(new MonthSpanSegment(span.Item.Id, span.Item, row, startColumn, endColumn, slot, isStart));
            }
        }

        // Only the per-cell counts are capped; each segment keeps its uncapped slot number.
        var clippedColumnCounts = new int[6, 7];
        for (var row = 0; row < 6; row++)
        {
            for (var col = 0; col < 7; col++)
                clippedColumnCounts[row, col] = Math.Min(slotCounts[row, col], MonthSpanMaxSlots);
        }

        return new MonthSpanLayout(grouped, spanningIds, clippedColumnCounts);
    }

    public IReadOnlyList<DateOnly> WeekDates(DateOnly anchor)
    {
        // Sunday-first week containing the anchor, for the same reason as MonthGridStart.
        var weekStart = anchor.AddDays(-(int)anchor.DayOfWeek);
        return Enumerable.Range(0, 7).Select(d => weekStart.AddDays(d)).ToList();
    }

    /// <summary>
    /// Lays out the week view's timed events per day, assigning overlap columns.
    /// </summary>
    public IReadOnlyList<TimedLayout> BuildTimedLayouts(IReadOnlyList<DateOnly> weekDates, IEnumerable<RemindItem> events)
    {
        // Only timed events are laid out, and each day is handled separately, so a timed event
        // crossing midnight yields one segment per day it touches.
        var timed = (events as IReadOnlyList<RemindItem> ?? events.ToList()).Where(e => !e.IsAllDay).ToList();
        var layouts = new List<TimedLayout>();
        for (var dayIdx = 0; dayIdx < weekDates.Count; dayIdx++)
        {
            var dayStart = weekDates[dayIdx].ToDateTime(TimeOnly.MinValue);
            var dayEnd = dayStart.AddDays(1);
            var segments = new List<TimedSeg>();
            foreach (var item in timed)
            {
                var (start, end) = EventTiming(item);
                if (start < dayEnd && end > dayStart)
                {
                    var clippedStart = start > dayStart ? start : dayStart;
                    var clippedEnd = end < dayEnd ? end : dayEnd;
                    var startMinute = Math.Max(0, MinutesBetween(dayStart, clippedStart));
                    // Segments are clipped to the day and given at least five minutes so very
                    // short events stay visible; 10:00–10:02 becomes minutes 600–605, and the end
                    // is capped at 1440.
                    var endMinute = Math.Max(startMinute + 5, MinutesBetween(dayStart, clippedEnd));
                    segments.Add(new TimedSeg(item, startMinute, Math.Min(1440, endMinute)));
                }
            }

            // Start-then-end order is what the greedy column pass below relies on.
            segments.Sort((a, b) => a.StartMinute != b.StartMinute
                ? a.StartMinute.CompareTo(b.StartMinute)
                : a.EndMinute.CompareTo(b.EndMinute));

            var active = new List<(int EndMinute, int Column)>();
            for (var i = 0; i < segments.Count; i++)
            {
                var segStart = segments[i].StartMinute;
                // Greedy interval colouring: events that ended by this start are dropped, then the
                // lowest free column is taken; A 9:00–10:00 gets 0, B 9:30–11:00 gets 1, C
                // 10:00–10:30 gets 0 again because A's end of 600 is not after C's start.
                active.RemoveAll(a => a.EndMinute <= segStart);
                var used = new HashSet<int>(active.Select(a => a.Column));
                var column = 0;
                while (used.Contains(column)) column++;
                segments[i] = segments[i] with { Column = column };
                active.Add((segments[i].EndMinute, column));
            }

            for (var x = 0; x < segments.Count; x++)
            {
                // Each segment's width divisor is the largest column plus one among itself and the
                // segments directly overlapping it, so widths can differ within a chain of
                // overlaps; in the example above all three get 2.
                var columnCount = segments[x].Column + 1;
                for (var y = 0; y < segments.Count; y++)
                {
                    if (y == x) continue;
                    if (segments[y].StartMinute < segments[x].EndMinute && segments[y].EndMinute > segments[x].StartMinute)
                        columnCount = Math.Max(columnCount, segments[y].Column + 1);
                }
                segments[x] = segments[x] with { ColumnCount = columnCount };
            }

            foreach (var seg in segments)
                layouts.Add(new TimedLayout(seg.Item, dayIdx, seg.StartMinute, seg.EndMinute, seg.Column, Math.Max(1, seg.ColumnCount)));
        }
        return layouts;
    }

    public IReadOnlyList<AllDayLayout> BuildAllDayLayouts(IReadOnlyList<DateOnly> weekDates, IEnumerable<RemindItem> events, int maxVisibleRows = 3)
    {
        var allDay = (events as IReadOnlyList<RemindItem> ?? events.ToList()).Where(e => e.IsAllDay).ToList();
        var layouts = new List<AllDayLayout>();
        var maxCount = 0;
        foreach (var date in weekDates)
        {
            var dayStart = date.ToDateTime(TimeOnly.MinValue);
            var dayEnd = dayStart.AddDays(1);
            // The busiest day fixes one shared row count, so every day in the week uses the same
            // band height.
            maxCount = Math.Max(maxCount, allDay.Count(i => Overlaps(i, dayStart, dayEnd)));
        }

        // Clamped to at least one row, even when maxVisibleRows is zero or negative.
        var rows = Math.Max(1, Math.Min(maxCount, maxVisibleRows));
        for (var dayIdx = 0; dayIdx < weekDates.Count; dayIdx++)
        {
            var dayStart = weekDates[dayIdx].ToDateTime(TimeOnly.MinValue);
            var dayEnd = dayStart.AddDays(1);
            var dayEvents = allDay.Where(i => Overlaps(i, dayStart, dayEnd)).ToList();
            if (dayEvents.Count == 0) continue;
            for (var row = 0; row < Math.Min(rows, dayEvents.Count); row++)
            {
                // Only the last visible row carries the hidden count; five events with three rows
                // give rows 0–2, and row 2 reports an overflow of 2.
                var overflow = row == rows - 1 ? Math.Max(0, dayEvents.Count - rows) : 0;
                layouts.Add(new AllDayLayout(dayEvents[row], dayIdx, row, overflow));
            }
        }
        return layouts;
    }

    public int MaxAllDayCount(IReadOnlyList<DateOnly> weekDates, IEnumerable<RemindItem> events)
    {
        var allDay = (events as IReadOnlyList<RemindItem> ?? events.ToList()).Where(e => e.IsAllDay).ToList();
        var maxCount = 0;
        foreach (var date in weekDates)
        {
            var dayStart = date.ToDateTime(TimeOnly.MinValue);
            var dayEnd = dayStart.AddDays(1);
            maxCount = Math.Max(maxCount, allDay.Count(i => Overlaps(i, dayStart, dayEnd)));
        }
        // Same busiest-day count as BuildAllDayLayouts, floored at 1, the value ShowsAllDayStepper
        // and NormalizeVisibleAllDayRows take.
        return Math.Max(1, maxCount);
    }

    public static bool ShowsAllDayStepper(int maxAllDayCount) => maxAllDayCount > DefaultVisibleAllDayRows;

    public static int NormalizeVisibleAllDayRows(int maxAllDayCount, int rows)
    {
        // With the stepper hidden the row count snaps back to the default; otherwise it is clamped
        // to 1..10.
        if (maxAllDayCount > DefaultVisibleAllDayRows)
            return Math.Clamp(rows, MinVisibleAllDayRows, MaxVisibleAllDayRows);
        return DefaultVisibleAllDayRows;
    }

    public static int StepVisibleAllDayRows(int rows, int delta)
    {
        // Moves by one step whatever the size of delta, and stops at the bounds.
        if (delta < 0)
            return rows <= MinVisibleAllDayRows ? rows : rows - 1;
        if (delta > 0)
            return rows >= MaxVisibleAllDayRows ? rows : rows + 1;
        return rows;
    }

    /// <summary>
    /// Top offset of the gutter's "All day" label (and stepper, when shown), centered
    /// against the all-day band and never above the band's inset.
    /// </summary>
    public static double AllDayGutterGroupTop(double allDayHeight, bool showsStepper)
    {
        var groupHeight = showsStepper
            ? AllDayGutterLabelHeight + AllDayStepperGap + AllDayStepperHeight
            : AllDayGutterLabelHeight;
        // A 36-high band without the stepper gives (36 - 13) / 2 = 11.5; with the stepper the
        // group is 29 high, giving 3.5, which is raised to the inset of 5.
        return Math.Max(AllDayVerticalInset, (allDayHeight - groupHeight) / 2);
    }

    public double AllDayHeight(IReadOnlyList<DateOnly> weekDates, IEnumerable<RemindItem> events, int maxVisibleRows = 3)
    {
        var allDay = (events as IReadOnlyList<RemindItem> ?? events.ToList()).Where(e => e.IsAllDay).ToList();
        // An empty week gets the minimum height.
        if (weekDates.Count == 0) return AllDayMinHeight;

        var maxCount = 0;
        var hasOverflow = false;
        foreach (var date in weekDates)
        {
            var dayStart = date.ToDateTime(TimeOnly.MinValue);
            var dayEnd = dayStart.AddDays(1);
            var count = allDay.Count(i => Overlaps(i, dayStart, dayEnd));
            maxCount = Math.Max(maxCount, count);
            if (count > maxVisibleRows) hasOverflow = true;
        }

        maxCount = Math.Max(1, maxCount);
        // No overflow row is reserved while the busiest day has at most DefaultVisibleAllDayRows
        // events, even if maxVisibleRows is smaller.
        if (maxCount <= DefaultVisibleAllDayRows) hasOverflow = false;

        var rows = Math.Max(1, Math.Min(maxCount, maxVisibleRows));
        // Three rows give 10 + 66 + 4 = 80, or 96 with the overflow row.
        var height = AllDayVerticalInset * 2 + rows * AllDayRowHeight + Math.Max(0, rows - 1) * AllDayRowSpacing;
        if (hasOverflow) height += AllDayOverflowRowHeight;
        return Math.Max(AllDayMinHeight, height);
    }

    public (int, int) ComputeMoveOverflow(int startDay, int startMinute, int durationMinute)
    {
        var endMinute = startMinute + durationMinute;
        // The end of a dragged event may pass midnight; an end exactly at midnight is kept as
        // minute 1440 of the earlier day, so 1200 + 1680 = 2880 gives (startDay + 1, 1440) and
        // 1380 + 120 = 1500 gives (startDay + 1, 60).
        if (endMinute <= 1440) return (startDay, endMinute);
        var days = endMinute / 1440;
        var rest = endMinute % 1440;
        if (rest == 0) return (startDay + days - 1, 1440);
        return (startDay + days, rest);
    }

    public int MonthSpanDays(RemindItem item)
    {
        var (start, end) = EventTiming(item);
        // Calendar dates are compared, so 23:00 to 01:00 counts as one day, and an all-day event
        // from the 3rd to the 5th at midnight counts as two.
        var days = (int)(end.Date - start.Date).TotalDays;
        return Math.Max(1, days);
    }

    /// <summary>
    /// Shifts an event by the whole-day difference between two month cells.
    /// </summary>
    public (DateTime, DateTime?)? MonthMove(RemindItem item, IReadOnlyList<DateOnly> monthDates, int startIdx, int targetIdx)
    {
        // Null means nothing to change: an index out of range or a drop on the same cell.
        if (startIdx < 0 || startIdx >= monthDates.Count) return null;
        if (targetIdx < 0 || targetIdx >= monthDates.Count) return null;
        if (startIdx == targetIdx) return null;

        var shift = (monthDates[targetIdx].ToDateTime(TimeOnly.MinValue).Date
            - monthDates[startIdx].ToDateTime(TimeOnly.MinValue).Date).Days;
        if (shift == 0) return null;

        // Start and end move by the same number of days, so time of day and duration are kept, and
        // a missing end stays missing.
        var newStart = item.Date.AddDays(shift);
        DateTime? newEnd = item.EndDate is { } end ? end.AddDays(shift) : null;
        return (newStart, newEnd);
    }

    public int MonthResizeStartIndex(RemindItem item, IReadOnlyList<DateOnly> monthDates, int fallback)
    {
        var startDay = DateOnly.FromDateTime(item.Date.Date);
        for (var i = 0; i < monthDates.Count; i++)
        {
            if (monthDates[i] == startDay) return i;
        }
        // The fallback is returned when the event starts outside the given dates.
        return fallback;
    }

    public (DateTime, DateTime, bool)? MonthResize(RemindItem item, IReadOnlyList<DateOnly> monthDates, int targetIdx)
    {
        if (targetIdx < 0 || targetIdx >= monthDates.Count) return null;

        var startDay = DateOnly.FromDateTime(item.Date.Date);
        // If the start day is not among the dates, the target stands in as the start, which leads
        // to the null or one-hour result below.
        var startIdx = targetIdx;
        for (var i = 0; i < monthDates.Count; i++)
        {
            if (monthDates[i] == startDay)
            {
                startIdx = i;
                break;
            }
        }

        var end = EventTiming(item).Item2;
        var lastDay = DateOnly.FromDateTime(end.AddSeconds(-1).Date);
        var endIdx = startIdx;
        // The last day uses the same minus-one-second rule as the span layout and is searched from
        // the back.
        for (var i = monthDates.Count - 1; i >= 0; i--)
        {
            if (monthDates[i] == lastDay)
            {
                endIdx = i;
                break;
            }
        }

        // Dropping on the current last day is no change.
        if (targetIdx == endIdx) return null;

        var lo = Math.Min(startIdx, targetIdx);
        var hi = Math.Max(startIdx, targetIdx);
        if (hi > lo)
        {
            var rangeStart = monthDates[lo].ToDateTime(TimeOnly.MinValue);
            // The end is the exclusive midnight after the higher cell, and true marks a whole-day
            // range; dragging before the start makes the target the new first day.
            var rangeEnd = monthDates[hi].ToDateTime(TimeOnly.MinValue).AddDays(1);
            return (rangeStart, rangeEnd, true);
        }
        // Reached when the target is the start cell: the event collapses to one hour at its
        // original start, flagged false.
        return (item.Date, item.Date.AddHours(1), false);
    }

    public (DateTime, DateTime)? MonthCreateRange(IReadOnlyList<DateOnly> monthDates, int loIdx, int hiIdx)
    {
        // Drag-to-create accepts indices in either order; a single cell yields null.
        if (loIdx < 0 || hiIdx < 0 || loIdx >= monthDates.Count || hiIdx >= monthDates.Count) return null;
        var lo = Math.Min(loIdx, hiIdx);
        var hi = Math.Max(loIdx, hiIdx);
        if (lo == hi) return null;
        var start = monthDates[lo].ToDateTime(TimeOnly.MinValue);
        var end = monthDates[hi].ToDateTime(TimeOnly.MinValue).AddDays(1);
        return (start, end);
    }

    /// <summary>
    /// Effective start/end of an event: its end date when after the start, otherwise one day
    /// for all-day events and one hour for timed events.
    /// </summary>
    public (DateTime, DateTime) EventTiming(RemindItem item)
    {
        var start = item.Date;
        // An EndDate at or before the start is ignored in favour of the default length.
        if (item.EndDate is { } end && end > start) return (start, end);
        if (item.IsAllDay) return (start, start.AddDays(1));
        return (start, start.AddHours(1));
    }

    public IEnumerable<RemindItem> ApplyFilter(IEnumerable<RemindItem> items, CalendarEventFilter filter)
    {
        // Any other filter value returns the items unfiltered.
        return filter switch
        {
            CalendarEventFilter.Timed => items.Where(i => !i.IsAllDay),
            CalendarEventFilter.AllDay => items.Where(i => i.IsAllDay),
            CalendarEventFilter.LinkedEmail => items.Where(CalendarEmailLink.IsLinked),
            _ => items,
        };
    }

    public IEnumerable<RemindItem> ApplySearch(IEnumerable<RemindItem> items, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return items;
        var q = query.Trim();
        // A trimmed, case-insensitive substring test over title, note and location; null fields
        // never match.
        bool Matches(string? s) => s != null && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        return items.Where(i => Matches(i.Title) || Matches(i.Note) || Matches(i.Location));
    }

    private bool Overlaps(RemindItem item, DateTime dayStart, DateTime dayEnd)
    {
        var (start, end) = EventTiming(item);
        // Intervals are half-open, so an event ending exactly at midnight does not touch the next
        // day.
        return start < dayEnd && end > dayStart;
    }

    /// <summary>
    /// Fractional minutes are truncated toward zero, so 90.5 seconds counts as 1.
    /// </summary>
    public static int MinutesBetween(DateTime start, DateTime end) => (int)(end - start).TotalMinutes;

    public string FormatDay(DateOnly d, CultureInfo? culture = null)
    {
        // Uses the given culture, or the localizer's culture when none is passed.
        return d.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd (ddd)", culture ?? InsightLocalizer.Culture);
    }

    /// <summary>
    /// Working record for BuildTimedLayouts; Column and ColumnCount start at their defaults and are
    /// filled in with `with` copies.
    /// </summary>
    private readonly record struct TimedSeg(RemindItem Item, int StartMinute, int EndMinute, int Column = 0, int ColumnCount = 1);
}
