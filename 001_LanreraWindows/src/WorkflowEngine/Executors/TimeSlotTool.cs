namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// [steward] Calendar free-slot math: find every open slot in a range, resolve double-bookings, and
/// title-stable dedup. Pure functions over busy intervals; no I/O, no view dependencies, no ViewModel references.
/// </summary>
public static class TimeSlotTool
{
    private const int WorkdayStartHour = 9;   // [steward] 09:00 workday start
    private const int WorkdayEndHour = 18;    // [steward] 18:00 workday end
    private const int GridMinutes = 15;       // [steward] slot grid size in minutes — 15-minute granularity

    /// <summary>
    /// Returns the first grid-aligned free slot of at least <paramref name="durationMinutes"/> within
    /// [<paramref name="searchStart"/>, <paramref name="searchEnd"/>), skipping all busy intervals.
    /// Returns <c>null</c> if no fitting slot exists in the range.
    /// </summary>
    /// <param name="busy">Busy intervals; all-day entries and empty entries are ignored.</param>
    /// <param name="durationMinutes">Required length in minutes; must be positive.</param>
    /// <param name="searchStart">Start of the search range (inclusive).</param>
    /// <param name="searchEnd">End of the search range (exclusive); weekends and off-hours are skipped within it.</param>
    public static FreeSlot? FirstFreeSlot(IReadOnlyList<BusyInterval> busy, int durationMinutes,
        DateTime searchStart, DateTime searchEnd)
    {
        IReadOnlyList<FreeSlot> found = FreeSlots(busy, durationMinutes, searchStart, searchEnd, maxSlots: 1);
        return found.Count > 0 ? found[0] : null;
    }

    /// <summary>
    /// Returns up to <paramref name="maxSlots"/> non-overlapping free slots in
    /// [<paramref name="searchStart"/>, <paramref name="searchEnd"/>) that can each hold
    /// <paramref name="durationMinutes"/>, in ascending order. The busy intervals are swept in a
    /// single pass and each found slot blocks the remaining search, so every returned slot is
    /// itself fittable.
    /// </summary>
    /// <param name="busy">Busy intervals; all-day entries and empty entries are ignored.</param>
    /// <param name="durationMinutes">Required length in minutes; must be positive.</param>
    /// <param name="searchStart">Start of the search range (inclusive).</param>
    /// <param name="searchEnd">End of the search range (exclusive).</param>
    /// <param name="maxSlots">Cap on how many slots to return; must be positive.</param>
    public static IReadOnlyList<FreeSlot> FreeSlots(IReadOnlyList<BusyInterval> busy, int durationMinutes,
        DateTime searchStart, DateTime searchEnd, int maxSlots = 15)
    {
        var found = new List<FreeSlot>();
        if (durationMinutes <= 0 || searchEnd <= searchStart || maxSlots <= 0) return found;
        TimeSpan duration = TimeSpan.FromMinutes(durationMinutes);
        var sortedBusy = busy.Where(b => !b.IsAllDay && b.End > b.Start)
            .Select(b => (b.Start, b.End)).OrderBy(b => b.Start).ToList();
        // The sweep never starts in the past: a range that began earlier is clamped to now, then
        // rounded up to the grid, so 10:07 becomes 10:15.
        DateTime candidate = RoundUpToQuarterHour(searchStart < DateTime.Now ? DateTime.Now : searchStart);
        const double SweepCeiling = 40000d;  // [steward] overflow cap.
        // [steward] Budget scales with the range, so long ranges + small durations + busy layouts
        //  do not run out of iterations early.
        int maxIterations = (int)Math.Min(SweepCeiling, ((searchEnd - candidate).TotalMinutes / GridMinutes) + sortedBusy.Count + 8);
        int guard = 0;
        // A slot must end by searchEnd, so a 60-minute request at 17:30 with searchEnd 18:00 stops
        // the loop.
        while (candidate.AddMinutes(durationMinutes) <= searchEnd && found.Count < maxSlots && guard++ < maxIterations)
        {
            if (candidate.DayOfWeek == DayOfWeek.Saturday || candidate.DayOfWeek == DayOfWeek.Sunday)
            {
                candidate = NextWorkdayStart(candidate);
                continue;
            }
            // Before 09:00 jumps to 09:00 of the same day, which is already on the grid.
            if (candidate.Hour < WorkdayStartHour) { candidate = candidate.Date.AddHours(WorkdayStartHour); continue; }
            // The check covers the slot's end too, so a slot starting at 17:45 that would run past 18:00 moves to the next workday.
            if (candidate.Hour >= WorkdayEndHour || candidate.Add(duration) > candidate.Date.AddHours(WorkdayEndHour)) { candidate = NextWorkdayStart(candidate); continue; }
            DateTime end = candidate.Add(duration);
            DateTime? blockedUntil = null;
            foreach ((DateTime start, DateTime busyEnd) in sortedBusy)
            {
                // Strict overlap: a busy interval ending exactly at the candidate start, or
                // starting exactly at its end, does not block.
                if (start >= end || busyEnd <= candidate) continue;
                // Keep the latest end among all overlapping intervals so one jump clears the whole
                // overlapping cluster.
                if (blockedUntil == null || busyEnd > blockedUntil) blockedUntil = busyEnd;
            }
            if (blockedUntil != null)
            {
                DateTime next = RoundUpToQuarterHour(blockedUntil.Value);
                // If rounding the blocking end does not move forward, step one grid unit so the
                // loop always advances.
                candidate = next > candidate ? next : candidate.AddMinutes(GridMinutes);
                continue;
            }
            // [steward] Slot established — block it for subsequent candidates in the sweep so
            //  consecutive slots never double-book each other.
            found.Add(new FreeSlot(candidate, end));
            // The next candidate starts at this slot's end, so returned slots are back to back and
            // never overlap.
            candidate = end;
        }
        return found;
    }

    /// <summary>
    /// Always lands on 09:00 of a later weekday, skipping Saturday and Sunday.
    /// </summary>
    private static DateTime NextWorkdayStart(DateTime dt)
    {
        DateTime next = dt.Date.AddDays(1).AddHours(WorkdayStartHour);
        while (next.DayOfWeek == DayOfWeek.Saturday || next.DayOfWeek == DayOfWeek.Sunday)
            next = next.AddDays(1);
        return next;
    }

    /// <summary>Rounds <paramref name="dt"/> up to the nearest quarter hour; return value is never earlier than its input.</summary>
    public static DateTime RoundUpToQuarterHour(DateTime dt)
    {
        var truncated = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Kind);
        int remainder = truncated.Minute % GridMinutes;
        // Only an exact quarter-hour with zero seconds and milliseconds is returned as is;
        // 10:15:30 becomes 10:30.
        if (remainder == 0 && dt.Second == 0 && dt.Millisecond == 0) return truncated;
        return truncated.AddMinutes(GridMinutes - remainder);
    }

    /// <summary>True when <paramref name="start"/>..<paramref name="end"/> intersects the busy interval (strict overlap — touching endpoints do not count).</summary>
    public static bool Overlaps(DateTime start, DateTime end, BusyInterval ev) =>
        Max(start, ev.Start) < Min(end, ev.End);

    /// <summary>
    /// Decides how a desired slot relates to an existing busy interval:
    /// <see cref="ConflictKind.Unrelated"/> (no overlap), <see cref="ConflictKind.Same"/> (same start ±5 minutes,
    /// matching normalized title, overlapping attendees when both lists supplied), or
    /// <see cref="ConflictKind.Conflict"/> (genuinely double-booked — occupy the next free slot).
    /// </summary>
    public static ConflictKind ClassifyConflict(DateTime desiredStart, DateTime desiredEnd,
        string desiredTitle, IReadOnlyCollection<string> desiredPeople, BusyInterval existing)
    {
        if (!Overlaps(desiredStart, desiredEnd, existing)) return ConflictKind.Unrelated;
        // Starts within 5 minutes either way count as close; 10:00 vs 10:04 matches, 10:00 vs
        // 10:06 does not.
        bool startClose = Math.Abs((desiredStart - existing.Start).TotalMinutes) <= 5;
        // A blank desired title never matches, even against a blank existing title.
        bool titleMatch = NormalizeTitle(desiredTitle) == NormalizeTitle(existing.Title ?? "")
            && !string.IsNullOrWhiteSpace(desiredTitle);
        bool? peopleOverlap = null;
        // Attendees are compared only when both lists are non-empty; otherwise peopleOverlap stays
        // null and does not block a Same result.
        if (desiredPeople is { Count: > 0 } && existing.People is { Count: > 0 })
            peopleOverlap = desiredPeople.Intersect(existing.People, StringComparer.OrdinalIgnoreCase).Any();
        // Only an explicit no-shared-attendee result blocks Same; a missing list counts as
        // agreement.
        return startClose && titleMatch && peopleOverlap != false ? ConflictKind.Same : ConflictKind.Conflict;
    }

    /// <summary>
    /// Largest free gap inside [rangeStart, rangeEnd) given busy windows; windows are clamped to the range.
    /// </summary>
    public static FreeSlot? LargestFree(DateTime rangeStart, DateTime rangeEnd,
        IReadOnlyList<(DateTime Start, DateTime End)> busyWindows)
    {
        if (rangeEnd <= rangeStart) return null;
        // Windows are clipped to the range so gaps are measured only inside it.
        var windows = busyWindows
            .Where(w => w.End > rangeStart && w.Start < rangeEnd)
            .Select(w => (Start: Max(w.Start, rangeStart), End: Min(w.End, rangeEnd)))
            .OrderBy(w => w.Start).ToList();
        FreeSlot? best = null;
        DateTime cursor = rangeStart;
        foreach ((DateTime start, DateTime end) in windows)
        {
            if (start > cursor)
            {
                var gap = new FreeSlot(cursor, start);
                // Strictly greater keeps the earliest gap when two have equal length.
                if (best == null || gap.End - gap.Start > best.Value.End - best.Value.Start) best = gap;
            }
            // The cursor only moves forward, so nested or overlapping windows do not reopen an
            // already covered span.
            if (end > cursor) cursor = end;
        }
        // The tail after the last window is a gap too; with no windows the whole range is
        // returned.
        if (cursor < rangeEnd)
        {
            var gap = new FreeSlot(cursor, rangeEnd);
            if (best == null || gap.End - gap.Start > best.Value.End - best.Value.Start) best = gap;
        }
        return best;
    }

    /// <summary>
    /// Markdown emphasis and heading markers are stripped and case is folded, so "**Sync**" and
    /// "sync" compare equal.
    /// </summary>
    private static string NormalizeTitle(string raw) =>
        raw.Replace("**", "").Replace("__", "").Replace("##", "").Trim().ToLowerInvariant();

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}
