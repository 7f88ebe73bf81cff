/*
 * Turns each account's stored mail into JSON summaries for four insight sections: thread depth,
 * receiving-time pattern, after-hours share and response time. ComputeAsync picks the calculator
 * for the section type. Each calculator walks the given accounts through
 * InsightQuery.ForEachAccountAsync, gathers rows for the period into counters or lists shared by
 * all the account callbacks, then derives averages, ratios or buckets and encodes them with
 * InsightJson. Response time runs a second pass over read-tracking events, using email ids
 * collected in its first pass. The static helpers at the end turn second-based samples into minute
 * averages and bucket shares, and pick the busiest index.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

public sealed class ThreadCalculator
{
    /// <summary>
    /// Source of the per-account database contexts; every calculator goes through it to visit each
    /// requested account.
    /// </summary>
    private readonly InsightQuery _query;

    public ThreadCalculator(InsightQuery query)
    {
        _query = query;
    }

    // 依 DayOfWeek 索引（週日為 0）對應的本地化星期簡稱
    private static string[] WeekdayNames() =>
        new[] { "sun", "mon", "tue", "wed", "thu", "fri", "sat" }
            .Select(d => InsightLocalizer.L($"wf.module.trigger.dayShort.{d}")).ToArray();

    /// <summary>
    /// Each section yields a JSON string; any section type without a case here throws the error
    /// built by InsightError.NotImplemented.
    /// </summary>
    public async Task<string> ComputeAsync(
        InsightSectionType type, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default) =>
        type switch
        {
            InsightSectionType.ThreadDepth => await ComputeThreadDepthAsync(accounts, period, ct),
            InsightSectionType.TimePattern => await ComputeTimePatternAsync(accounts, period, ct),
            InsightSectionType.AfterHours => await ComputeAfterHoursAsync(accounts, period, ct),
            InsightSectionType.ResponseTime => await ComputeResponseTimeAsync(accounts, period, ct),
            _ => throw InsightError.NotImplemented(type),
        };

    private async Task<string> ComputeThreadDepthAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        // Message count per ThreadID, summed across all visited accounts; rows with ThreadID 0 are
        // filtered out by the query, so they never form a thread.
        var threadCounts = new Dictionary<long, int>();
        var threadSubjects = new Dictionary<long, string>(); // 每分會第一封的 Subject 作為該分會的「代表標題」
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var pairs = await InsightQuery.ExcludeTrashSpam(ctx.Emails.AsNoTracking()
                    .Where(e => e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc && e.ThreadID != 0))
                .Select(e => new { e.ThreadID, e.Subject })
                .ToListAsync(ct);

            foreach (var p in pairs)
            {
                // GetValueOrDefault gives 0 for a thread not yet seen, so its first row stores 1.
                threadCounts[p.ThreadID] = threadCounts.GetValueOrDefault(p.ThreadID) + 1;
                // Only the first row seen for a thread sets its subject; later rows never
                // overwrite it.
                if (!threadSubjects.ContainsKey(p.ThreadID)) threadSubjects[p.ThreadID] = p.Subject;
            }
        }, ct);

        // With no threaded mail in the period, the result reports zeros and a null subject instead
        // of dividing by zero.
        if (threadCounts.Count == 0)
            return InsightJson.Encode(new ThreadDepthData { Avg = 0, Max = 0, LongestSubject = null });

        var counts = threadCounts.Values.ToList();
        // Average over threads, not messages: threads with 1, 2 and 6 messages give 9 / 3 = 3.
        double avg = (double)counts.Sum() / counts.Count;
        int max = counts.Max();
        // 找第一個達到 max 的 thread 作為 longest
        long topId = threadCounts.OrderByDescending(kv => kv.Value).First().Key;
        var subject = threadSubjects.GetValueOrDefault(topId);

        return InsightJson.Encode(new ThreadDepthData { Avg = avg, Max = max, LongestSubject = subject });
    }

    private async Task<string> ComputeResponseTimeAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        var responseTimes = new List<double>();
        var replyTimes = new List<double>();
        var forwardTimes = new List<double>();
        var newMailTimes = new List<double>();
        // Links each received email id that got a paired outgoing message to that pair's receive
        // and reply times, for the read-time pass below.
        var receivedIdToReplyTime = new Dictionary<string, (DateTime receivedAt, DateTime replyAt)>();
        // Lowercased so it can be compared with the trimmed, lowercased sender addresses gathered
        // per message.
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Built inside the callback, so threads are grouped within one account only and never
            // merged across accounts.
            var byThread = new Dictionary<long, List<(string Id, DateTime ts, bool isOut, string subj, string emailAddr)>>();

            var withThread = await InsightQuery.ExcludeTrashSpam(ctx.Emails.AsNoTracking()
                    .Where(e => e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc && e.ThreadID != 0))
                .OrderBy(e => e.Timestamp)
                .Select(e => new { e.ThreadID, e.Id, e.Timestamp, e.IsOutgoing, e.Subject, e.Email })
                .ToListAsync(ct);

            foreach (var r in withThread)
            {
                // Rows without a timestamp can't be ordered or timed, so they are dropped.
                if (r.Timestamp == null) continue;
                if (!byThread.TryGetValue(r.ThreadID, out var list)) byThread[r.ThreadID] = list = new();
                // Null subjects and addresses become empty strings so the later subject checks and
                // set lookups never see null.
                list.Add((r.Id, r.Timestamp.Value, r.IsOutgoing, r.Subject ?? "", (r.Email ?? "").Trim().ToLowerInvariant()));
            }

            foreach (var kv in byThread)
            {
                var mails = kv.Value;
                // 分會內所有收到的郵件都來自本人任一帳號時（自己寄給自己），不列入回覆時間
                if (myAccounts.Count > 0)
                {
                    var otherSenders = mails.Where(m => !m.isOut).Select(m => m.emailAddr).ToList();
                    // A thread with no incoming mail is not skipped here, but it adds nothing
                    // anyway because the pairing below needs an incoming message.
                    if (otherSenders.Count > 0 && otherSenders.All(myAccounts.Contains)) continue;
                }
                // Pairing needs strict time order.
                var ordered = mails.OrderBy(m => m.ts).ToList();

                (string id, DateTime ts)? waitingIncoming = null;
                foreach (var m in ordered)
                {
                    // A later incoming message replaces an earlier unanswered one, so a run of
                    // incoming mail is timed from its last message.
                    if (!m.isOut) waitingIncoming = (m.Id, m.ts);
                    else if (waitingIncoming != null)
                    {
                        var (recvId, recvTs) = waitingIncoming.Value;
                        // Example: incoming at 10:00 and outgoing at 10:30 gives 1800 seconds,
                        // which passes the range check and later falls in the Within1h bucket.
                        double delta = (m.ts - recvTs).TotalSeconds;
                        if (delta > 0 && delta < 604800) // 7 天上限排除跨週假數據
                        {
                            responseTimes.Add(delta);
                            // Every accepted sample also lands in exactly one of three lists:
                            // reply-like subject first, then a subject containing Fwd: or FW:,
                            // otherwise new mail.
                            if (InsightHeuristics.IsReplySubject(m.subj)) replyTimes.Add(delta);
                            else if (m.subj.Contains("Fwd:", StringComparison.OrdinalIgnoreCase)
                                     || m.subj.Contains("FW:", StringComparison.OrdinalIgnoreCase)) forwardTimes.Add(delta);
                            else newMailTimes.Add(delta);
                            if (recvId != null) receivedIdToReplyTime[recvId] = (recvTs, m.ts);
                        }
                        // Cleared after any outgoing message, even one outside the range, so
                        // further outgoing mail is not timed against the same incoming message.
                        waitingIncoming = null;
                    }
                }
            }
        }, ct);

        double? avgMinutes = Avg(responseTimes);
        var dist = MakeDistribution(responseTimes);

        // 已讀時間：以使用者已讀收到郵件的時間，計算距回信的時間
        var afterReadTimes = new List<double>();
        // The read-time pass runs only when at least one received message was paired with an
        // outgoing one.
        if (receivedIdToReplyTime.Count > 0)
        {
            var ids = receivedIdToReplyTime.Keys.ToList();
            await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
            {
                // User read events with no action type, limited to the paired received ids.
                var rows = await ctx.ReadTrackingEvents.AsNoTracking()
                    .Where(e => e.Source == "user" && e.ActionType == null && e.EmailId != null && ids.Contains(e.EmailId))
                    .ToListAsync(ct);
                foreach (var r in rows)
                {
                    if (r.EmailId is { } id && receivedIdToReplyTime.TryGetValue(id, out var pair))
                    {
                        // Each matching event adds its own sample, so an email read several times
                        // contributes several times; reads after the reply give a negative value
                        // and are dropped.
                        double d = (pair.replyAt - r.ReadAt).TotalSeconds;
                        if (d >= 0) afterReadTimes.Add(d);
                    }
                }
            }, ct);
        }

        var data = new ResponseTimeData
        {
            AvgMinutes = avgMinutes,
            Distribution = dist,
            AfterReadAvgMinutes = Avg(afterReadTimes),
            AfterReadDistribution = afterReadTimes.Count == 0 ? null : MakeDistribution(afterReadTimes),
            ReplyAvgMinutes = Avg(replyTimes),
            ForwardAvgMinutes = Avg(forwardTimes),
            NewMailAvgMinutes = Avg(newMailTimes),
            ReplyCount = replyTimes.Count,
            ForwardCount = forwardTimes.Count,
            NewMailCount = newMailTimes.Count,
        };
        return InsightJson.Encode(data);
    }

    private async Task<string> ComputeTimePatternAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        var hourCounts = new int[24];
        var weekdayCounts = new int[7];

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Only incoming mail in the period counts toward the pattern.
            var rows = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => e.Timestamp)
                .ToListAsync(ct);
            foreach (var ts in rows)
            {
                if (ts == null) continue;
                // Hours and weekdays are taken in local time from LocalOf, so the indexes follow
                // local days, not UTC.
                var local = InsightPeriod.LocalOf(ts.Value);
                hourCounts[local.Hour]++;
                // DayOfWeek casts to 0 for Sunday through 6 for Saturday, matching the order of
                // WeekdayNames.
                weekdayCounts[(int)local.DayOfWeek]++;
            }
        }, ct);

        // With no incoming mail every count is 0 and ArgMax returns 0, so the top day and hour
        // read as Sunday and hour 0.
        int topHour = ArgMax(hourCounts);
        int topDow = ArgMax(weekdayCounts); // 0=Sun…
        var weekdayNames = WeekdayNames();

        var data = new TimePatternData
        {
            TopReceivedDay = weekdayNames[topDow],
            TopReceivedHour = topHour,
            HourDistribution = hourCounts.ToList(),
            WeekdayDistribution = weekdayCounts.Select((c, i) => new TimePatternData.WeekdayCount
            {
                Day = weekdayNames[i],
                Count = c,
            }).ToList(),
        };
        return InsightJson.Encode(data);
    }

    /// <summary>
    /// 以本地時間 09–18 為工作時段；早於 09 或不早於 18 的郵件一律歸為「下班後」。
    /// </summary>
    private async Task<string> ComputeAfterHoursAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        // Both directions are counted; totals split into sent and received by IsOutgoing.
        int totalCount = 0, totalSent = 0, totalReceived = 0;
        int afterHoursCount = 0, afterHoursSent = 0, afterHoursReceived = 0;

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var rows = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)
                .Select(e => new { e.Timestamp, e.IsOutgoing })
                .ToListAsync(ct);

            foreach (var r in rows)
            {
                if (r.Timestamp == null) continue;
                totalCount++;
                if (r.IsOutgoing) totalSent++; else totalReceived++;
                var local = InsightPeriod.LocalOf(r.Timestamp.Value);
                int h = local.Hour;
                // Example: local 08:59 gives hour 8 and local 18:00 gives hour 18, so both count
                // as after hours, while 17:59 does not.
                if (h < 9 || h >= 18)
                {
                    afterHoursCount++;
                    if (r.IsOutgoing) afterHoursSent++; else afterHoursReceived++;
                }
            }
        }, ct);

        // 使用者在 App 內的已讀事件中，落在下班時段的數量與比例
        int userReadTotal = 0, userReadAfterHours = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var hoursRows = await ctx.ReadTrackingEvents.AsNoTracking()
                .Where(e => e.Source == "user" && e.ActionType == null && e.ReadAt >= period.StartUtc && e.ReadAt < period.EndUtc)
                .Select(e => e.ReadAt)
                .ToListAsync(ct);
            // Both tallies accumulate across accounts before one ratio is formed.
            userReadTotal += hoursRows.Count;
            userReadAfterHours += hoursRows
                .Select(InsightPeriod.LocalOf)
                .Count(d => d.Hour < 9 || d.Hour >= 18);
        }, ct);

        // Example: 10 mails with 3 after hours gives 0.3; no mail gives 0 rather than null.
        double ratio = totalCount > 0 ? (double)afterHoursCount / totalCount : 0;
        // Read figures are null, not zero, when no user read events exist.
        double? readRatio = userReadTotal > 0 ? (double)userReadAfterHours / userReadTotal : null;

        var data = new AfterHoursData
        {
            Total = totalCount,
            TotalReceived = totalReceived,
            TotalSent = totalSent,
            Count = afterHoursCount,
            CountReceived = afterHoursReceived,
            CountSent = afterHoursSent,
            Ratio = ratio,
            AppReadAfterHours = userReadTotal > 0 ? userReadAfterHours : (int?)null,
            AppReadRatio = readRatio,
        };
        return InsightJson.Encode(data);
    }

    // ==== helpers ====
    internal static ResponseTimeData.DistributionBuckets MakeDistribution(List<double> times)
    {
        // Each bucket is a share of all samples, not a count; the four shares sum to 1.
        double count = times.Count;
        // No samples return a default-constructed bucket object.
        if (count == 0) return new ResponseTimeData.DistributionBuckets();
        return new ResponseTimeData.DistributionBuckets
        {
            Within1h = times.Count(x => x < 3600) / count,
            Within4h = times.Count(x => x >= 3600 && x < 14400) / count,
            Within24h = times.Count(x => x >= 14400 && x < 86400) / count,
            Over24h = times.Count(x => x >= 86400) / count,
        };
    }

    /// <summary>
    /// Averages seconds and converts to minutes: samples 1800 and 5400 give 7200 / 2 / 60 = 60. An
    /// empty list gives null.
    /// </summary>
    internal static double? Avg(List<double> times) =>
        times.Count == 0 ? (double?)null : times.Sum() / times.Count / 60.0;

    private static int ArgMax(int[] arr)
    {
        int idx = 0;
        // A strict greater-than keeps the earliest index on ties.
        for (int i = 1; i < arr.Length; i++) if (arr[i] > arr[idx]) idx = i;
        return idx;
    }
}
