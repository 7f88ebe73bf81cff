/*
 * Builds the read-and-processing insight payloads by querying each account's emails and
 * read-tracking events for a period and encoding the totals as JSON through InsightJson.
 * ComputeAsync sends a section type to one private calculator. Each calculator passes a closure to
 * _query.ForEachAccountAsync, and that closure adds to local sets, lists or counters, so the
 * totals cover all the accounts. Read-rate and read-time work takes two passes: the first collects
 * email ids or read events, and the second queries the other table using those ids. The shared
 * helpers group counts, choose the best and worst groups, and find the busiest hour or weekday.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Computes the "read & processing tracking" insight sections from
/// recorded reads and processing.
/// </summary>
public sealed class ReadTrackingCalculator
{
    /// <summary>
    /// Supplies the per-account database contexts that every calculator iterates over through
    /// ForEachAccountAsync.
    /// </summary>
    private readonly InsightQuery _query;
    public ReadTrackingCalculator(InsightQuery query) => _query = query;

    /// <summary>
    /// Names are in DayOfWeek order with Sunday at index 0, so a cast DayOfWeek value can index
    /// this array directly. A new localized array is built on each call.
    /// </summary>
    private static string[] WeekdayNames() =>
        new[] { "sun", "mon", "tue", "wed", "thu", "fri", "sat" }
        .Select(d => InsightLocalizer.L("wf.module.trigger.dayShort." + d)).ToArray();

    /// <summary>
    /// UserReadRate and ReadRateSummary return the same ReadStatusData payload. Any section type
    /// without a case here throws InsightError.NotImplemented.
    /// </summary>
    public async Task<string> ComputeAsync(
        InsightSectionType type, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct) =>
        type switch
        {
            InsightSectionType.UserReadRate or InsightSectionType.ReadRateSummary =>
                await ComputeUserReadRateAsync(accounts, period, ct),
            InsightSectionType.BurningAnalysis =>
                await ComputeBurningAnalysisAsync(accounts, period, ct),
            InsightSectionType.AiReplySuggestion =>
                await ComputeAiSuggestionAsync(reply: true, accounts, period, ct),
            InsightSectionType.AiForwardSuggestion =>
                await ComputeAiSuggestionAsync(reply: false, accounts, period, ct),
            InsightSectionType.WorkflowDependency =>
                await ComputeWorkflowDependencyAsync(accounts, period, ct),
            InsightSectionType.ReadTimePattern =>
                await ComputeReadTimePatternAsync(accounts, period, ct),
            _ => throw InsightError.NotImplemented(type),
        };

    // ---- USER_READ_RATE / READ_RATE_SUMMARY ----
    private async Task<string> ComputeUserReadRateAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        // Holds one entry per usable incoming email row, used for the grouped breakdowns. Category
        // is always "uncategorized", so byCategory ends up with at most one key.
        var allMeta = new List<(bool IsRead, string Category, int HourBlock, int Weekday, bool IsAuto)>();
        // Ids are collected in sets, so an id that appears in more than one account counts once in
        // TotalReceived.
        var receivedIds = new HashSet<string>();
        var readIds = new HashSet<string>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var rows = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => new { e.Id, e.IsRead, e.Timestamp, e.Email }).ToListAsync(ct);
            foreach (var m in rows)
            {
                // A row with a null or empty Id is skipped entirely and does not appear in any
                // total or breakdown.
                if (string.IsNullOrEmpty(m.Id)) continue;
                receivedIds.Add(m.Id!);
                if (m.IsRead) readIds.Add(m.Id!);
                // When an email has no timestamp, the hour falls back to 0 and the weekday to 0
                // (Sunday), which puts it in block "0-2" and the Sunday group.
                var local = m.Timestamp == null ? (DateTime?)null
                    : InsightPeriod.LocalOf(m.Timestamp.Value);
                var hour = local?.Hour ?? 0;
                var wd = local == null ? 0 : (int)local.Value.DayOfWeek;
                var senderLocal = InsightHeuristics.LocalPart(m.Email);
                // An email counts as automated when its sender's local part contains any of the
                // patterns, matched ordinally and case-sensitively.
                var isAuto = InsightHeuristics.AutoPatterns10.Any(p =>
                    senderLocal.Contains(p, StringComparison.Ordinal));
                // Dividing by three gives hour blocks 0 to 7. For example, 14:xx local time goes
                // to block 4, labelled "12-14" further down.
                allMeta.Add((m.IsRead, "uncategorized", hour / 3, wd, isAuto));
            }
        }, ct);

        // With nothing received, the second query is skipped and an empty ReadStatusData is
        // encoded.
        if (receivedIds.Count == 0)
            return InsightJson.Encode(new ReadStatusData());

        var userReadIds = new HashSet<string>();
        var systemReadIds = new HashSet<string>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // The second pass uses only events with a null ActionType whose email is among those
            // received. Source "user" counts as an app read, and any other Source, null included,
            // counts as a system read.
            var events = await ctx.ReadTrackingEvents.AsNoTracking()
                .Where(e => e.ActionType == null && e.EmailId != null && receivedIds.Contains(e.EmailId))
                .Select(e => new { e.EmailId, e.Source }).ToListAsync(ct);
            foreach (var te in events)
            {
                if (te.EmailId == null) continue;
                if (te.Source == "user") userReadIds.Add(te.EmailId);
                else systemReadIds.Add(te.EmailId);
            }
        }, ct);

        // When an email has both a user event and a system event it counts as a user read, so the
        // user and system-only sets stay disjoint.
        var systemOnly = new HashSet<string>(systemReadIds);
        systemOnly.ExceptWith(userReadIds);
        var readAny = new HashSet<string>(userReadIds);
        readAny.UnionWith(systemReadIds);
        // External reads are emails whose IsRead flag is set but which have no tracking event. For
        // example, received {a,b,c,d}, flagged {a,b,c}, user {a}, system {a,b} gives user 1,
        // system 1 (b), external 1 (c), unread 1.
        var externalIds = new HashSet<string>(readIds);
        externalIds.ExceptWith(readAny);

        var externalCount = externalIds.Count;
        var user = userReadIds.Count;
        var system = systemOnly.Count;
        var attributedAll = user + system;
        var attributedOverall = user + system + externalCount;
        // All three counted sets are disjoint subsets of receivedIds. An email that has a tracking
        // event counts as read even when its IsRead flag is false.
        var unread = receivedIds.Count - attributedOverall;

        var byCategory = new Dictionary<string, (int Total, int Read)>();
        var byWeekday = new Dictionary<string, (int Total, int Read)>();
        var byHour = new Dictionary<string, (int Total, int Read)>();
        var autoTotal = 0; var autoRead = 0; var humanTotal = 0; var humanRead = 0;
        var weekdays = WeekdayNames();
        // The breakdowns rely only on each row's IsRead flag. They do not use the tracking
        // attribution above.
        foreach (var meta in allMeta)
        {
            Accumulate(byCategory, meta.Category, meta.IsRead);
            // Clamping keeps the array index within the seven weekday names.
            Accumulate(byWeekday, weekdays[Math.Clamp(meta.Weekday, 0, 6)], meta.IsRead);
            Accumulate(byHour, $"{meta.HourBlock * 3}-{meta.HourBlock * 3 + 2}", meta.IsRead);
            if (meta.IsAuto) { autoTotal++; if (meta.IsRead) autoRead++; }
            else { humanTotal++; if (meta.IsRead) humanRead++; }
        }

        // A category, weekday or hour block must have at least three emails before it can be named
        // best or worst.
        var (bestCategory, worstCategory) = BestWorst(byCategory, 3);
        var (bestWeekday, worstWeekday) = BestWorst(byWeekday, 3);
        var (bestHourBlock, worstHourBlock) = BestWorst(byHour, 3);

        var summary = new ReadStatusData.ReadRateSummary
        {
            BestCategory = bestCategory,
            WorstCategory = worstCategory,
            BestWeekday = bestWeekday,
            WorstWeekday = worstWeekday,
            BestHourBlock = bestHourBlock,
            WorstHourBlock = worstHourBlock,
            AutoReadRate = autoTotal > 0 ? (double)autoRead / autoTotal : 0,
            HumanReadRate = humanTotal > 0 ? (double)humanRead / humanTotal : 0,
            AutoCount = autoTotal,
            HumanCount = humanTotal,
        };

        // SystemMarkedReadRate divides only by tracked reads (user plus system-only).
        // OverallReadRate also counts external reads and divides by all received emails.
        var data = new ReadStatusData
        {
            AppReadCount = user,
            SystemMarkedReadCount = system,
            ExternalReadCount = externalCount,
            UnreadCount = Math.Max(unread, 0),
            TotalReceived = receivedIds.Count,
            SystemMarkedReadRate = attributedAll > 0 ? (double)system / attributedAll : 0,
            OverallReadRate = receivedIds.Count > 0 ? (double)attributedOverall / receivedIds.Count : 0,
            Summary = summary,
        };
        return InsightJson.Encode(data);
    }

    // ---- BURNING_ANALYSIS ----
    // Burning classification is not stored, so only the received count is computed.
    private async Task<string> ComputeBurningAnalysisAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        int totalReceived = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Counts are added per account without removing duplicates across accounts, unlike the
            // id sets in the read-rate calculation.
            totalReceived += await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)).CountAsync(ct);
        }, ct);

        // Only TotalReceived is measured. Every burning field is encoded as 0.
        var data = new BurningAnalysisData
        {
            TotalReceived = totalReceived,
            AiAnalyzedCount = 0,
            BurningCount = 0,
            BurningRate = 0,
            BurningReadCount = 0,
            BurningReadRate = 0,
            BurningUnreadCount = 0,
        };
        return InsightJson.Encode(data);
    }

    // ---- AI_REPLY_SUGGESTION / AI_FORWARD_SUGGESTION ----
    // Reply / forward recommendations are not stored, so the suggestion counts stay 0.
    private async Task<string> ComputeAiSuggestionAsync(
        bool reply, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        int totalReceived = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            totalReceived += await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)).CountAsync(ct);
        }, ct);

        // The two payload types receive the same values. Only the encoded type depends on reply.
        if (reply)
        {
            var data = new AIReplySuggestionData
            {
                TotalReceived = totalReceived,
                AiAnalyzedCount = 0,
                SuggestedCount = 0,
                SuggestedRate = 0,
                CompletedCount = 0,
                CompletedRate = 0,
                PendingCount = 0,
            };
            return InsightJson.Encode(data);
        }
        else
        {
            var data = new AIForwardSuggestionData
            {
                TotalReceived = totalReceived,
                AiAnalyzedCount = 0,
                SuggestedCount = 0,
                SuggestedRate = 0,
                CompletedCount = 0,
                CompletedRate = 0,
                PendingCount = 0,
            };
            return InsightJson.Encode(data);
        }
    }

    // ---- WORKFLOW_DEPENDENCY ----
    private async Task<string> ComputeWorkflowDependencyAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        int readUser = 0, readWorkflow = 0, readNil = 0, readTotal = 0;
        int archiveUser = 0, archiveWorkflow = 0, archiveNil = 0, archiveTotal = 0;
        int sentUser = 0, sentWorkflow = 0, sentNil = 0, sentTotal = 0;

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // This query filters the period on Timestamp directly and does not use
            // InsightQuery.Incoming. Because && binds tighter than ||, a row is kept if its
            // FolderRole is null or contains neither "trash" nor "spam".
            var rows = await ctx.Emails.AsNoTracking()
                .Where(e => e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc)
                .Where(e => e.FolderRole == null || !e.FolderRole.Contains("trash") && !e.FolderRole.Contains("spam"))
                .Select(e => new { e.ProcessedBy, e.IsOutgoing, e.IsRead, e.IsArchived })
                .ToListAsync(ct);
            foreach (var m in rows)
            {
                // Only the exact strings "user" and "workflow" are attributed. Anything else, null
                // included, goes to the unattributed count.
                var actor = m.ProcessedBy;
                // An outgoing email counts only as sent. An incoming email can count as both read
                // and archived, so it can add two to TotalProcessed.
                if (m.IsOutgoing)
                {
                    sentTotal++;
                    if (actor == "user") sentUser++;
                    else if (actor == "workflow") sentWorkflow++;
                    else sentNil++;
                }
                else
                {
                    if (m.IsRead)
                    {
                        readTotal++;
                        if (actor == "user") readUser++;
                        else if (actor == "workflow") readWorkflow++;
                        else readNil++;
                    }
                    if (m.IsArchived)
                    {
                        archiveTotal++;
                        if (actor == "user") archiveUser++;
                        else if (actor == "workflow") archiveWorkflow++;
                        else archiveNil++;
                    }
                }
            }
        }, ct);

        // Actions with a zero total are left out, and an empty list is encoded as a null
        // Breakdown.
        var breakdown = new List<WorkflowDependencyData.ActionBreakdown>();
        if (readTotal > 0) breakdown.Add(new WorkflowDependencyData.ActionBreakdown
        { ActionType = "read", UserCount = readUser, WorkflowCount = readWorkflow, UnattributedCount = readNil, Total = readTotal });
        if (archiveTotal > 0) breakdown.Add(new WorkflowDependencyData.ActionBreakdown
        { ActionType = "archive", UserCount = archiveUser, WorkflowCount = archiveWorkflow, UnattributedCount = archiveNil, Total = archiveTotal });
        if (sentTotal > 0) breakdown.Add(new WorkflowDependencyData.ActionBreakdown
        { ActionType = "sent", UserCount = sentUser, WorkflowCount = sentWorkflow, UnattributedCount = sentNil, Total = sentTotal });

        // Example: read 10 (4 by workflow), archive 5 (1 by workflow), no sent gives 5 / 15 ≈
        // 0.33.
        var workflowOnlyCount = readWorkflow + archiveWorkflow + sentWorkflow;
        var totalProcessed = readTotal + archiveTotal + sentTotal;

        var data = new WorkflowDependencyData
        {
            WorkflowOnlyCount = workflowOnlyCount,
            TotalProcessed = totalProcessed,
            Ratio = totalProcessed > 0 ? (double)workflowOnlyCount / totalProcessed : 0,
            Breakdown = breakdown.Count == 0 ? null : breakdown,
            SendSummary = null,
        };
        return InsightJson.Encode(data);
    }

    // ---- READ_TIME_PATTERN ----
    private async Task<string> ComputeReadTimePatternAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        var userEvents = new List<(DateTime ReadTime, string EmailId)>();
        var systemEvents = new List<DateTime>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Only events whose ReadAt falls in the half-open period [StartUtc, EndUtc) and whose
            // ActionType is null are used.
            var events = await ctx.ReadTrackingEvents.AsNoTracking()
                .Where(e => e.ActionType == null && e.ReadAt >= period.StartUtc && e.ReadAt < period.EndUtc)
                .Select(e => new { e.ReadAt, e.EmailId, e.Source }).ToListAsync(ct);
            foreach (var ev in events)
            {
                // A null EmailId becomes an empty string. Such events still count toward
                // AppReadPattern but are left out of latency.
                if (ev.Source == "user") userEvents.Add((ev.ReadAt, ev.EmailId ?? ""));
                else systemEvents.Add(ev.ReadAt);
            }
        }, ct);

        // When an email has several user events, later ones in list order overwrite earlier ones,
        // so each email keeps a single read time for latency.
        var readEvents = new Dictionary<string, DateTime>();
        foreach (var (readTime, emailId) in userEvents)
            if (!string.IsNullOrEmpty(emailId)) readEvents[emailId] = readTime;

        ReadTimePatternData.LatencySummary? latency = null;
        if (readEvents.Count > 0)
        {
            // The keys are copied to a list so the Contains call can become an IN filter in the
            // query.
            var ids = readEvents.Keys.ToList();
            var latencies = new List<double>();
            await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
            {
                // The email lookup has no period or folder filter, so an email received before the
                // period can still give a latency for a read made inside it.
                var rows = await ctx.Emails.AsNoTracking()
                    .Where(e => e.Id != null && ids.Contains(e.Id))
                    .Select(e => new { e.Id, e.Timestamp }).ToListAsync(ct);
                foreach (var m in rows)
                {
                    if (m.Id == null) continue;
                    if (m.Timestamp is { } emailTime && readEvents.TryGetValue(m.Id, out var readTime))
                    {
                        var minutes = (readTime - emailTime).TotalMinutes;
                        // A read time earlier than the email's timestamp would give a negative
                        // latency, so it is dropped.
                        if (minutes >= 0) latencies.Add(minutes);
                    }
                }
            }, ct);
            if (latencies.Count > 0)
            {
                // The buckets are ≤60, (60,240], (240,1440] and >1440 minutes, and together they
                // add up to 1. For example, latencies 30, 90 and 2000 give an average of about
                // 706.7 and one third each in Within1h, Within4h and Over24h.
                double n = latencies.Count;
                latency = new ReadTimePatternData.LatencySummary
                {
                    AvgMinutes = latencies.Sum() / n,
                    Within1h = latencies.Count(x => x <= 60) / n,
                    Within4h = latencies.Count(x => x is > 60 and <= 240) / n,
                    Within24h = latencies.Count(x => x is > 240 and <= 1440) / n,
                    Over24h = latencies.Count(x => x > 1440) / n,
                    TotalMeasured = latencies.Count,
                };
            }
        }

        var data = new ReadTimePatternData
        {
            AppReadPattern = MakeSummary(userEvents.Select(e => e.ReadTime).ToList()),
            SystemMarkedPattern = MakeSummary(systemEvents),
            Latency = latency,
        };
        return InsightJson.Encode(data);
    }

    // ---- helpers ----

    private static void Accumulate(Dictionary<string, (int Total, int Read)> map, string key, bool isRead)
    {
        (int Total, int Read) cur = map.TryGetValue(key, out var v) ? v : (0, 0);
        // The value is a tuple struct copied out of the dictionary, so it has to be written back
        // to keep the change.
        cur.Total += 1;
        if (isRead) cur.Read += 1;
        map[key] = cur;
    }

    private static (ReadStatusData.AxisItem? Best, ReadStatusData.AxisItem? Worst) BestWorst(
        Dictionary<string, (int Total, int Read)> grouped, int minCount = 3)
    {
        // If no group reaches minCount, both best and worst are null. With exactly one eligible
        // group, the same item is returned as both.
        var eligible = grouped.Where(kv => kv.Value.Total >= minCount).ToList();
        if (eligible.Count == 0) return (null, null);
        // Both sorts are stable, so when rates tie, the best and the worst are each the first tied
        // group in dictionary order.
        var sorted = eligible.OrderByDescending(kv => (double)kv.Value.Read / kv.Value.Total).ToList();
        var best = sorted.First();
        var worst = eligible.OrderBy(kv => (double)kv.Value.Read / kv.Value.Total).First();
        ReadStatusData.AxisItem Toitem(KeyValuePair<string, (int Total, int Read)> kv) =>
            new() { Label = kv.Key, ReadRate = (double)kv.Value.Read / kv.Value.Total, Count = kv.Value.Total };
        return (Toitem(best), Toitem(worst));
    }

    private static ReadTimePatternData.TimePatternSummary MakeSummary(List<DateTime> dates)
    {
        // Hours are bucketed by local hour (0–23) and days by DayOfWeek, with Sunday as 0.
        var hourCounts = new int[24];
        var dayCounts = new int[7];
        foreach (var d in dates)
        {
            var local = InsightPeriod.LocalOf(d);
            hourCounts[local.Hour]++;
            dayCounts[(int)local.DayOfWeek]++;
        }
        // An empty list leaves every count at zero, so BusiestHour is 0, BusiestDay is Sunday's
        // name and Count is 0.
        int busiestHour = ArgMax(hourCounts);
        int busiestDay = ArgMax(dayCounts);
        return new ReadTimePatternData.TimePatternSummary
        {
            BusiestHour = busiestHour,
            BusiestDay = WeekdayNames()[busiestDay],
            Count = dates.Count,
        };
    }

    private static int ArgMax(int[] arr)
    {
        int best = 0;
        // The strict comparison keeps the lowest index when counts tie.
        for (int i = 1; i < arr.Length; i++) if (arr[i] > arr[best]) best = i;
        return best;
    }
}
