using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Core;
using Serilog;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// Remind CRUD store (SQLite-backed)
/// </summary>
public sealed class RemindStore
{
    /// <summary>
    /// Camel case and null-skipping apply to both the Description blob and the attendee column, so
    /// reads must use the same options or property names stop matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    // A decoded item together with the entity's UpdatedAt at decode time.
    private sealed record CacheBox(RemindItem Item, DateTime UpdatedAt);

    /// <summary>
    /// Filled in when an item has no provider on save, and used for items rebuilt from columns
    /// alone.
    /// </summary>
    private const string DefaultProvider = "local";

    private readonly PersistenceController _persistence;

    /// <summary>Keep the cache bounded by the number of entries.</summary>
    private const int DecodeCacheLimit = 4000;

    // Store items persisted (parsed from Description JSON) in a cache keyed on Id, so calendar views
    // re-materialising the same range don't redo the JSON decode on every render.
    // STALE GUARD: if the entity's UpdatedAt differs from the cached entry, the entry is rebuilt.
    private readonly Dictionary<string, CacheBox> _decodeCache = new Dictionary<string, CacheBox>();
    /// <summary>
    /// Guards only the dictionary; decoding runs outside the lock, so two threads may both decode
    /// one row and the later SetCache wins.
    /// </summary>
    private readonly object _cacheLock = new object();

    public RemindStore(PersistenceController persistence)
    {
        _persistence = persistence;
    }

    /// <summary>
    /// [WHY] Emitted when a schedule is deleted. Supplies the deleted item so subscribers can clean up
    /// while still knowing its identity — the row is gone by the time this fires.
    /// </summary>
    public event Action<RemindItem>? ItemDeleted;

    /// <summary>
    /// [WHY] Raised when an existing schedule is saved with a different start than before.
    /// Carries (oldStart, updated-item).
    /// </summary>
    public event Action<DateTime, RemindItem>? ItemMoved;

    /// <summary>
    /// [WHY] Signal fan-out must never fail a write — a faulting handler is logged and swallowed
    /// so the caller doesn't see a storage failure for a save that already completed.
    /// </summary>
    private static void Raise(Action fire, string what)
    {
        try
        {
            fire();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[RemindStore] 일정 변경 신호 처리 실패 — 저장은 끝났다 what={What}", what);
        }
    }

    /// <summary>UPSERT remind (stored inside the calendar_events row)</summary>
    public async Task<RemindItem?> SaveAsync(RemindItem item, CancellationToken ct = default)
    {
        // Persistence is impossible without a sourceEmailId (the account key).
        if (string.IsNullOrEmpty(item.EmailId)) { return null; }
        // Runs before the row is touched, so the persisted StartAt/EndAt are already snapped, and
        // the move check compares normalized values.
        Normalize(item);

        var now = DateTime.UtcNow;
        await using var ctx = _persistence.OpenStoreFor(item.EmailId).Create();
        var entity = await ctx.CalendarEvents.FirstOrDefaultAsync(e => e.Id == item.Id, ct);
        var isNew = entity is null;
        entity ??= new CalendarEventEntity { Id = item.Id };
        // Null for a new row (its StartAt is still unset), so a first save never raises ItemMoved.
        var oldStart = entity?.StartAt;

        if (string.IsNullOrEmpty(item.Provider)) { item.Provider = DefaultProvider; }
        // An existing row keeps a caller-supplied CreatedAt; if the caller left it default, the
        // row's previous UpdatedAt stands in, as there is no CreatedAt column.
        item.CreatedAt = isNew ? (item.CreatedAt == default ? now : item.CreatedAt) : (item.CreatedAt == default ? entity.UpdatedAt : item.CreatedAt);
        item.UpdatedAt = now;

        // Description is serialized after UpdatedAt is set, so the JSON blob and the UpdatedAt
        // column carry the same stamp.
        ApplyToEntity(item, entity);
        if (isNew) { ctx.CalendarEvents.Add(entity); }
        await ctx.SaveChangesAsync(ct);
        // Cached under the same UpdatedAt written to the row, so the next MakeItem for this row is
        // a cache hit instead of a re-decode.
        SetCache(item);
        if (oldStart is { } was && entity.StartAt is { } now2 && was != now2)
        {
            // The cache is updated before the signal so a subscriber observes the persisted anchor.
            // Fires only on an actual reschedule.
            Raise(() => ItemMoved?.Invoke(was, item), "moved");
        }
        return item;
    }

    public async Task UpdateAsync(string accountEmail, string id, Action<RemindItem> mutate, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var entity = await ctx.CalendarEvents.FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entity is null) { return; }

        // Decoded fresh instead of taken from the cache, so the mutation below never changes the
        // object other readers got from the cache.
        var item = BuildItem(entity);
        // Read before ApplyToEntity overwrites the tracked entity, otherwise old and new start
        // would always match.
        var oldStart = entity.StartAt;
        mutate(item);
        Normalize(item);
        item.UpdatedAt = DateTime.UtcNow;
        if (string.IsNullOrEmpty(item.Provider)) { item.Provider = DefaultProvider; }

        ApplyToEntity(item, entity);
        await ctx.SaveChangesAsync(ct);
        SetCache(item);
        // Cache refreshed before the signal — see SaveAsync.
        if (oldStart is { } was && entity.StartAt is { } now && was != now)
        {
            Raise(() => ItemMoved?.Invoke(was, item), "moved");
        }
    }

    /// <summary>
    /// SaveAsync that only applies when the row still exists — for callers whose item may have been deleted
    /// concurrently (otherwise a deletion landing in between would be undone through the UPSERT).
    /// </summary>
    public async Task<RemindItem?> SaveIfExistsAsync(RemindItem item, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(item.EmailId)) { return null; }

        // Disposed by hand right after the check instead of held open, so SaveAsync below opens
        // its own context; a delete landing between the two can still be resurrected.
        var ctx = _persistence.OpenStoreFor(item.EmailId).Create();
        bool alive;
        try
        {
            alive = await ctx.CalendarEvents.AsNoTracking().AnyAsync(e => e.Id == item.Id, ct);
        }
        finally
        {
            await ctx.DisposeAsync();
        }

        if (!alive)
        {
            // Otherwise the save would silently resurrect a just-deleted schedule.
            Log.Information("[RemindStore] 지워진 일정의 되적기 — 되살리지 않는다 id={Id} reason=row_gone", item.Id);
            return null;
        }

        return await SaveAsync(item, ct);
    }

    public async Task DeleteAsync(string accountEmail, string id, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        var entity = await ctx.CalendarEvents.FirstOrDefaultAsync(e => e.Id == id, ct);
        if (entity is not null)
        {
            // [Remind-Notify] Decode the deleted item before removing it and notify subscribers.
            // Do not fire signals if removing the row fails.
            var gone = MakeItem(entity);
            ctx.CalendarEvents.Remove(entity);
            await ctx.SaveChangesAsync(ct);
            // Runs only after the delete commits; if SaveChangesAsync throws, the cache and
            // subscribers are left untouched.
            InvalidateCache(id);
            Raise(() => ItemDeleted?.Invoke(gone), "deleted");
        }
    }

    /// <summary>Fetch schedules within X days from the current time (based on start time)</summary>
    public async Task<IReadOnlyList<RemindItem>> FetchUpcomingAsync(string accountEmail, int upcomingDays, CancellationToken ct = default)
    {
        // Local time, so the window is compared against StartAt as stored without UTC conversion;
        // e.g. upcomingDays 7 at 09:00 covers up to 09:00 a week later.
        var now = DateTime.Now;
        return await FetchRangeAsync(accountEmail, now, now.AddDays(upcomingDays), ct);
    }

    /// <summary>Fetch schedules that start by upper and have not ended before lower</summary>
    public async Task<IReadOnlyList<RemindItem>> FetchRangeAsync(string accountEmail, DateTime lower, DateTime upper, CancellationToken ct = default)
    {
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        // Overlap test: an item ending before lower is dropped, one with no end is kept whenever
        // it starts by upper. Id breaks start-time ties so paging stays stable.
        var rows = await ctx.CalendarEvents.AsNoTracking()
            .Where(e => e.StartAt <= upper && (e.EndAt == null || e.EndAt >= lower))
            .OrderBy(e => e.StartAt).ThenBy(e => e.Id)
            .ToListAsync(ct);
        return rows.Select(MakeItem).ToList();
    }

    public async Task<IReadOnlyList<RemindItem>> FetchRecurringMastersAsync(string accountEmail, DateTime upper, CancellationToken ct = default)
    {
        // [Perf] Pre-filter by Description.Contains("RRULE") before deserialization.
        // Non-recurring rows are skipped entirely — saves the per-row JSON work
        // and MakeItem allocation. Full recurrence parsing still happens downstream in CalendarRecurrenceExpander.
        await using var ctx = _persistence.OpenStoreFor(accountEmail).Create();
        // Text match on the serialized blob can also hit a title or note containing "RRULE"; the
        // IsRecurringMaster filter below drops those.
        var rows = await ctx.CalendarEvents.AsNoTracking()
            .Where(e => e.StartAt <= upper && e.Description != null && e.Description.Contains("RRULE"))
            .OrderBy(e => e.StartAt).ThenBy(e => e.Id)
            .ToListAsync(ct);
        // Keep only rows that actually decode to a recurring master.
        return rows.Select(MakeItem).Where(CalendarRecurrenceExpander.IsRecurringMaster).ToList();
    }

    private void ApplyToEntity(RemindItem item, CalendarEventEntity entity)
    {
        entity.AccountEmail = item.EmailId;
        entity.Title = item.Title;
        entity.Location = item.Location;
        entity.StartAt = item.Date;
        entity.EndAt = item.EndDate;
        entity.IsAllDay = item.IsAllDay;
        // Only one string fits the column: email if present, otherwise the display name.
        entity.Organizer = item.Organizer?.Email ?? item.Organizer?.DisplayName;
        // Store attendee list as JSON; null if none.
        entity.AttendeesJson = item.Attendees is { Count: > 0 } ? JsonSerializer.Serialize(item.Attendees, JsonOpts) : null;
        entity.SourceEmailId = string.IsNullOrEmpty(item.EmailId) ? null : item.EmailId;
        entity.UpdatedAt = item.UpdatedAt;
        entity.Description = System.Text.Json.JsonSerializer.Serialize(item, JsonOpts);
    }

    private RemindItem MakeItem(CalendarEventEntity entity)
    {
        var id = entity.Id;
        lock (_cacheLock)
        {
            // A mismatched UpdatedAt means the row changed since decode, so the entry is rebuilt
            // instead of returned.
            if (_decodeCache.TryGetValue(id, out var cached) && cached.UpdatedAt == entity.UpdatedAt)
            {
                return cached.Item;
            }
        }
        var decoded = BuildItem(entity);
        SetCache(decoded, entity.UpdatedAt);
        return decoded;
    }

    /// <summary>
    /// [WHY] The one entity→RemindItem decode, shared by the cached read path (<see cref="MakeItem"/>) and the
    /// un-cached restore snapshot path (<see cref="RestoreItem"/>), so the two cannot diverge.
    /// </summary>
    internal static RemindItem RestoreItem(CalendarEventEntity entity) => BuildItem(entity);

    private static RemindItem BuildItem(CalendarEventEntity entity)
    {
        if (!string.IsNullOrEmpty(entity.Description))
        {
            try
            {
                var d = System.Text.Json.JsonSerializer.Deserialize<RemindItem>(entity.Description, JsonOpts);
                // A blob without an Id is taken as unusable and falls through to the column
                // rebuild.
                if (d is not null && !string.IsNullOrEmpty(d.Id))
                {
                    // Columns override the blob, so a row edited through its columns wins over
                    // stale JSON. EndDate and IsAllDay are copied even when null or false.
                    d.Id = entity.Id;
                    d.EmailId = entity.AccountEmail ?? d.EmailId;
                    d.Title = entity.Title ?? d.Title;
                    d.Location = entity.Location ?? d.Location;
                    if (entity.StartAt is { } s) { d.Date = s; }
                    d.EndDate = entity.EndAt;
                    d.IsAllDay = entity.IsAllDay;
                    d.UpdatedAt = entity.UpdatedAt;
                    return d;
                }
            }
            catch { }
        }
        // Fallback: Reconstruct from column properties only.
        return new RemindItem
        {
            Id = entity.Id,
            EmailId = entity.AccountEmail ?? "",
            Title = entity.Title,
            Location = entity.Location,
            Date = entity.StartAt ?? DateTime.Now,
            EndDate = entity.EndAt,
            IsAllDay = entity.IsAllDay,
            Provider = DefaultProvider,
            CreatedAt = entity.UpdatedAt,
            UpdatedAt = entity.UpdatedAt,
            Attendees = TryDeserializeAttendees(entity.AttendeesJson),
            Organizer = entity.Organizer is null ? null : new RemindParticipant { Email = entity.Organizer },
        };
    }

    private static List<RemindAttendee>? TryDeserializeAttendees(string? json)
    {
        if (string.IsNullOrEmpty(json)) { return null; }
        try { return System.Text.Json.JsonSerializer.Deserialize<List<RemindAttendee>>(json, JsonOpts); }
        catch { return null; }
    }

    private static void Normalize(RemindItem item)
    {
        if (item.IsAllDay)
        {
            // All-day items span whole days with an exclusive end: start 3 May 14:00 with no end
            // becomes 3 May 00:00 to 4 May 00:00; an end on or before the start is raised to the
            // next midnight.
            var startDate = item.Date.Date;
            var minEnd = startDate.AddDays(1);
            DateTime endDate;
            if (item.EndDate is { } provided)
            {
                var providedDate = provided.Date;
                endDate = providedDate > minEnd ? providedDate : minEnd;
            }
            else
            {
                endDate = minEnd;
            }
            item.Date = startDate;
            item.EndDate = endDate;
        }
        else
        {
            // An end before the start, or no end, becomes a one-hour slot: 10:00 with end 09:00 is
            // stored as 10:00 to 11:00.
            if (item.EndDate is { } provided && provided >= item.Date)
            {
                item.EndDate = provided;
            }
            else
            {
                item.EndDate = item.Date.AddHours(1);
            }
        }
    }

    private void SetCache(RemindItem item) => SetCache(item, item.UpdatedAt);

    private void SetCache(RemindItem item, DateTime updatedAt)
    {
        lock (_cacheLock)
        {
            // When full and the id is new, the whole cache is dropped instead of evicting one
            // entry; overwriting an existing id never clears it.
            if (_decodeCache.Count >= DecodeCacheLimit && !_decodeCache.ContainsKey(item.Id))
            {
                _decodeCache.Clear();
            }
            _decodeCache[item.Id] = new CacheBox(item, updatedAt);
        }
    }

    internal void InvalidateCache(string id)
    {
        lock (_cacheLock) { _decodeCache.Remove(id); }
    }
}
