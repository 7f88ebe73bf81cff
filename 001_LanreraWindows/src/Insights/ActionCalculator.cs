/*
 * Builds the JSON payload for three action-related insight sections (reminders, flags and
 * per-account mail counts) by running untracked queries against each selected account through
 * InsightQuery.ForEachAccountAsync. ComputeAsync picks the section, and any other section type
 * throws. Each branch adds results from every account into local variables captured by the
 * per-account callback, then encodes one result object with InsightJson. The reminder section runs
 * two passes: it first counts remind_date actions in incoming mail, then hands those counts to the
 * calendar analysis, which also reads the calendar list from the injected delegate.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

/* ActionCalculator — runs per-account DB queries for the action-related insight
   sections and returns the result as JSON. No UI dependency. */
public sealed class ActionCalculator
{
    private readonly InsightQuery _query;
    /// <summary>
    /// Supplies the sidebar calendar list used to tell auto events from registered ones; it is
    /// called only when at least one event survives filtering.
    /// </summary>
    private readonly Func<IReadOnlyList<SidebarCalendarItem>> _calendars;

    public ActionCalculator(InsightQuery query, Func<IReadOnlyList<SidebarCalendarItem>>? calendars = null)
    {
        _query = query;
        // With no delegate, each analysis builds a fresh CalendarSidebarStateStore and loads from
        // it; a caller can pass a fixed list instead.
        _calendars = calendars ?? (() => new CalendarSidebarStateStore().LoadCalendars());
    }

    public async Task<string> ComputeAsync(InsightSectionType type, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        switch (type)
        {
            case InsightSectionType.ReminderStats: return await ComputeReminderStatsAsync(accounts, period, ct);
            case InsightSectionType.FlagStats: return await ComputeFlagStatsAsync(accounts, period, ct);
            case InsightSectionType.AccountStats: return await ComputeAccountStatsAsync(accounts, period, ct);
            default: throw InsightError.NotImplemented(type);
        }
    }

    /* ReminderStats — reminder suggestions + calendar events merged.
       AI-reminder counts come from incoming mail carrying a remind_date action; completed ones are also counted apart. */
    private async Task<string> ComputeReminderStatsAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        int aiSuggested = 0, aiCompleted = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // The Contains filter is only a coarse text match in the database; ActionSnapshot.Of
            // then parses each match, and only rows with HasAction count. Example: 5 matching
            // rows, 4 parsed with HasAction, 2 of those with remind_date completed gives suggested
            // 4 and completed 2.
            var remindActions = await InsightQuery.Incoming(
                    InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Where(e => e.Action != null && e.Action.Contains("remind_date"))
                .Select(e => e.Action!)
                .ToListAsync(ct);
            foreach (var raw in remindActions)
            {
                var snap = ActionSnapshot.Of(raw);
                if (snap.HasAction)
                {
                    // Every remind_date action counts as suggested; only completed ones also
                    // count as completed.
                    aiSuggested += 1;
                    if (snap.CompletedKeys.Contains("remind_date")) aiCompleted += 1;
                }
            }
        }, ct);

        // If no non-cancelled event exists, the analysis returns null and the AI counts go with
        // it, so Calendar in the JSON is null.
        var calendarData = await ComputeCalendarAnalysisAsync(accounts, period, aiSuggested, aiCompleted, ct);
        return InsightJson.Encode(new ReminderStatsData { Calendar = calendarData });
    }

    /* CalendarAnalysis — merged into ReminderStats. */
    private async Task<CalendarAnalysisData?> ComputeCalendarAnalysisAsync(
        IReadOnlyList<string> accounts, InsightPeriod period,
        int aiSuggested, int aiCompleted, CancellationToken ct)
    {
        var all = new List<CalendarFacts>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Loads every event with no period filter, because the totals cover all events and the
            // period split is done in memory below.
            foreach (var e in await ctx.CalendarEvents.AsNoTracking().ToListAsync(ct))
            {
                var f = CalendarFacts.Of(e);
                // Events that CalendarFacts.Of cannot turn into facts, and cancelled events, are
                // left out of every total.
                if (f != null && !f.IsCancelled) all.Add(f);
            }
        }, ct);

        if (all.Count == 0) return null;

        var info = CalendarFacts.InfoMap(_calendars());
        // Registered is the remainder, so auto and registered always add up to all.Count; 10
        // events with 3 auto gives 7 registered.
        int totalAuto = all.Count(f => f.IsAuto(info));
        int totalRegistered = all.Count - totalAuto;

        // Despite its name, this list holds every event starting in the period, auto ones
        // included; periodAuto and periodRegistered split it.
        var registered = all.Where(f => f.StartIn(period)).ToList();
        int periodAuto = registered.Count(f => f.IsAuto(info));
        int periodRegistered = registered.Count - periodAuto;

        // These counters cover only non-auto events, and an event neither created nor starting in
        // the period lands in none of them. Example: an event created before the period that
        // starts inside it adds one to createdOutStartIn.
        int createdInStartIn = 0, createdInStartOut = 0, createdOutStartIn = 0;
        foreach (var f in all)
        {
            if (f.IsAuto(info)) continue;
            bool created = f.CreatedIn(period), starts = f.StartIn(period);
            if (created && starts) createdInStartIn += 1;
            else if (created && !starts) createdInStartOut += 1;
            else if (!created && starts) createdOutStartIn += 1;
        }

        // Groups period events by calendar key with ordinal comparison, largest groups first.
        var byCalendar = registered
            .GroupBy(f => f.CalendarKey, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .Select(g =>
            {
                // A key missing from the calendar map keeps the raw key as its name, with an empty
                // account and IsAuto false.
                bool infoHit = info.TryGetValue(g.Key, out var c);
                return new CalendarAnalysisData.CalendarCount
                {
                    Name = infoHit ? c.Name : g.Key,
                    Account = infoHit ? c.Account : "",
                    Count = g.Count(),
                    IsAuto = infoHit && c.ReadOnly,
                };
            }).ToList();

        return new CalendarAnalysisData
        {
            TotalAll = all.Count, TotalAuto = totalAuto, TotalRegistered = totalRegistered,
            PeriodAll = registered.Count, PeriodAuto = periodAuto, PeriodRegistered = periodRegistered,
            CreatedInStartIn = createdInStartIn, CreatedInStartOut = createdInStartOut,
            CreatedOutStartIn = createdOutStartIn,
            AiSuggestedCount = aiSuggested, AiCompletedCount = aiCompleted,
            ByCalendar = byCalendar,
        };
    }

    /* FlagStats — count-only (DB has IsFlagged boolean, not a category). */
    private async Task<string> ComputeFlagStatsAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        int total = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Bounds are start-inclusive and end-exclusive on Timestamp, trash and spam are
            // excluded, and no direction filter is applied, so flagged outgoing mail also counts.
            total += await InsightQuery.ExcludeTrashSpam(
                ctx.Emails.AsNoTracking().Where(e =>
                    e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc && e.IsFlagged))
                .CountAsync(ct);
        }, ct);

        // ByCategory is always an empty list, since only a flagged boolean is counted.
        return InsightJson.Encode(new FlagStatsData { Count = total, ByCategory = new List<FlagStatsData.CategoryCount>() });
    }

    /* AccountStats — per-account received/sent counts. */
    private async Task<string> ComputeAccountStatsAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        var items = new List<AccountStatsData.AccountItem>();
        // Adds one item per visited account, in visit order, keyed by the account string the
        // callback receives.
        await _query.ForEachAccountAsync(accounts, async (ctx, account) =>
        {
            // Received and sent share the same period filter; mail matching neither direction
            // filter is not counted.
            int received = await InsightQuery.Incoming(
                InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)).CountAsync(ct);
            int sent = await InsightQuery.Outgoing(
                InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)).CountAsync(ct);
            items.Add(new AccountStatsData.AccountItem { Email = account, Received = received, Sent = sent });
        }, ct);

        return InsightJson.Encode(new AccountStatsData { Accounts = items });
    }
}
