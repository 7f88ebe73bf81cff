/*
 * Builds the statistics behind each insight section for a list of accounts over one period and
 * returns them as a JSON string. ComputeAsync dispatches on the section type to one private
 * method. Most sections walk the account stores through InsightQuery.ForEachAccountAsync; its
 * callback gets each store's EmailDbContext and adds that store's results into locals or
 * collections the section captures. Period, direction and trash/spam filters come from
 * InsightQuery helpers, sender and subject tests from InsightHeuristics. Thread-based sections
 * first gather ThreadID sets from every store and then take a set difference.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using System.Text.Json;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Dispatcher
/// </summary>
public sealed class EmailStatsCalculator
{
    #region  Dependency Injection

    /// <summary>
    /// Supplies the per-account store iteration and the shared query filters that every section
    /// relies on.
    /// </summary>
    private readonly InsightQuery _query;

    public EmailStatsCalculator(InsightQuery query)
    {
        _query = query;
    }

    #endregion
    #region  Dispatcher

    /// <summary>
    /// Every listed section type goes to a method that ends in InsightJson.Encode, so callers
    /// always get JSON text back. Any other enum value throws the error built by
    /// InsightError.NotImplemented.
    /// </summary>
    public async Task<string> ComputeAsync(
        InsightSectionType type,
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        return type switch
        {
            InsightSectionType.Volume => await ComputeVolumeAsync(accounts, period, ct),
            InsightSectionType.ReplyRate => await ComputeReplyRateAsync(accounts, period, ct),
            InsightSectionType.Unanswered => await ComputeUnansweredAsync(accounts, period, ct),
            InsightSectionType.ForwardStats => await ComputeForwardStatsAsync(accounts, period, ct),
            InsightSectionType.MonthOverMonth => await ComputeMonthOverMonthAsync(accounts, period, ct),
            InsightSectionType.AwaitingReply => await ComputeAwaitingReplyAsync(accounts, period, ct),
            InsightSectionType.UnreadNewsletters => await ComputeUnreadNewslettersAsync(accounts, period, ct),
            InsightSectionType.LongestThreads => await ComputeLongestThreadsAsync(accounts, period, ct),
            InsightSectionType.AutomatedSenderRatio => await ComputeAutomatedSenderRatioAsync(accounts, period, ct),
            InsightSectionType.CategoryBreakdown => await ComputeCategoryBreakdownAsync(accounts, period, ct),
            _ => throw InsightError.NotImplemented(type),
        };
    }

    #endregion
    #region  Volume (收发信量)

    /// <summary>
    /// Returns totals across all stores plus one breakdown entry per account. Each entry carries
    /// its own period-over-period deltas, so every store is counted eight times in all.
    /// </summary>
    private async Task<string> ComputeVolumeAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        // The totals come from separate passes over the stores, not from summing the breakdown
        // entries below.
        var received = await CountAcrossStoresAsync(accounts, period, outgoing: false, ct);
        var sent = await CountAcrossStoresAsync(accounts, period, outgoing: true, ct);

        // The comparison window is whatever PreviousPeriod yields for this period, and it is
        // counted with the same filters as the current one.
        var prev = period.PreviousPeriod();
        var prevReceived = await CountAcrossStoresAsync(accounts, prev, outgoing: false, ct);
        var prevSent = await CountAcrossStoresAsync(accounts, prev, outgoing: true, ct);

        var breakdown = new List<VolumeData.AccountVolume>();
        // The callback adds to breakdown, so the list's order follows the order in which
        // ForEachAccountAsync invokes it.
        await _query.ForEachAccountAsync(accounts, async (ctx, account) =>
        {
            var accReceived = await CountInStoreAsync(ctx, period, outgoing: false, ct);
            var accSent = await CountInStoreAsync(ctx, period, outgoing: true, ct);
            var prevAccReceived = await CountInStoreAsync(ctx, prev, outgoing: false, ct);
            var prevAccSent = await CountInStoreAsync(ctx, prev, outgoing: true, ct);
            breakdown.Add(new VolumeData.AccountVolume
            {
                Email = account,
                Received = accReceived,
                Sent = accSent,
                PrevReceived = prevAccReceived,
                PrevSent = prevAccSent,
                DeltaReceived = Delta(accReceived, prevAccReceived),
                DeltaSent = Delta(accSent, prevAccSent),
            });
        }, ct);

        var data = new VolumeData
        {
            Received = received,
            Sent = sent,
            PrevReceived = prevReceived,
            PrevSent = prevSent,
            DeltaReceived = Delta(received, prevReceived),
            DeltaSent = Delta(sent, prevSent),
            AccountBreakdown = breakdown,
        };

        return InsightJson.Encode(data);
    }

    /// <summary>
    /// Counts one store's mail in the period for one direction. The count runs as a query and no
    /// rows are loaded. AsNoTracking keeps the read-only query from attaching entities to the
    /// context.
    /// </summary>
    private static async Task<int> CountInStoreAsync(
        EmailDbContext ctx,
        InsightPeriod period,
        bool outgoing,
        CancellationToken ct)
    {
        // The period filter is applied first, and the incoming or outgoing filter is then stacked
        // on the same query.
        IQueryable<EmailEntity> q = InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period);
        q = outgoing ? InsightQuery.Outgoing(q) : InsightQuery.Incoming(q);
        return await q.CountAsync(ct);
    }

    #endregion
    #region  Reply Rate (回信率)

    /// <summary>
    /// Gives three reply rates with shrinking denominators that share one numerator. Example: 100
    /// received, 20 automated, 5 from the user's own accounts and 30 replies give Rate 0.3,
    /// ActualRate 30/80 = 0.375 and CommRate 30/75 = 0.4. The rates are not clamped, so more
    /// replies than received mail gives a value above 1.
    /// </summary>
    private async Task<string> ComputeReplyRateAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var totalReceived = await CountAcrossStoresAsync(accounts, period, outgoing: false, ct);
        // A reply is any outgoing message in the period that has an InReplyTo header or a
        // reply-style subject (see CountRepliesAcrossStoresAsync).
        var replyCount = await CountRepliesAcrossStoresAsync(accounts, period, ct);
        var automatedCount = await CountAutomatedAcrossStoresAsync(accounts, period, ct);
        var rate = totalReceived > 0 ? (double)replyCount / totalReceived : 0;

        // 计算过滤自动化邮件后的真人回信率
        var actualTotal = totalReceived - automatedCount;
        var actualRate = actualTotal > 0 ? (double)replyCount / actualTotal : 0;

        // 进一步剔除来自自己账号的收件，分母改用普通收件。
        var selfReceivedCount = await CountSelfReceivedAcrossStoresAsync(accounts, period, ct);
        // Each denominator falls back to a rate of 0 when it is zero or negative, so none of the
        // divisions can divide by zero.
        var commTotal = totalReceived - automatedCount - selfReceivedCount;
        var commRate = commTotal > 0 ? (double)replyCount / commTotal : 0;

        return InsightJson.Encode(new ReplyRateData
        {
            Rate = rate,
            ReplyCount = replyCount,
            TotalReceived = totalReceived,
            ActualRate = actualRate,
            ActualTotal = actualTotal,
            AutomatedCount = automatedCount,
            CommRate = commRate,
            CommTotal = commTotal,
            SelfReceivedCount = selfReceivedCount,
        });
    }

    /// <summary>
    /// Counts incoming messages in the period whose sender address equals one of the managed
    /// accounts. The match is case-insensitive, and the sender address is trimmed first.
    /// </summary>
    private async Task<int> CountSelfReceivedAcrossStoresAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        // 受管账号集合（小写化），按发件地址精确匹配。
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();
        // With no accounts nothing can match, so the store walk is skipped.
        if (myAccounts.Count == 0) return 0;

        var total = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Only the sender column is loaded, because the trim-and-lowercase match runs in
            // memory rather than in the query.
            var emails = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => e.Email)
                .ToListAsync(ct);
            // A null sender becomes an empty string and so never matches a managed account.
            total += emails.Count(s => myAccounts.Contains((s ?? "").Trim().ToLowerInvariant()));
        }, ct);
        return total;
    }

    /// <summary>
    /// Counts incoming messages in the period whose sender address InsightHeuristics classifies as
    /// automated, using the AutoPatterns10 set. The other sections in this class pass AutoPatterns
    /// instead.
    /// </summary>
    private async Task<int> CountAutomatedAcrossStoresAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var total = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var emails = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => e.Email)
                .ToListAsync(ct);
            total += emails.Count(s => InsightHeuristics.IsAutomatedSender(s, InsightHeuristics.AutoPatterns10));
        }, ct);
        return total;
    }

    #endregion
    #region  Unanswered (待回复)

    /// <summary>
    /// A thread counts as unanswered when it received mail in the period and holds no sent or
    /// outgoing message at any time. The items list the individual incoming messages of those
    /// threads, oldest first.
    /// </summary>
    private async Task<string> ComputeUnansweredAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        // These sets merge ThreadIDs from every store by value, and the difference is taken only
        // after all stores are read.
        var allReceived = new HashSet<long>();
        var allReplied = new HashSet<long>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // ThreadID 0 is excluded here and in the other thread-based sections.
            var receivedIds = (await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Where(e => e.ThreadID != 0)
                .Select(e => e.ThreadID)
                .Distinct()
                .ToListAsync(ct)).ToHashSet();
            foreach (var id in receivedIds) allReceived.Add(id);
            // Stops this store's callback early when it has no received threads in the period,
            // which skips the reply query for it.
            if (receivedIds.Count == 0) return;

            // The reply test is not limited to the period, so a reply sent before or after the
            // period still marks the thread as answered. A message counts as a reply when its
            // folder role is "sent" (compared case-insensitively) or it is flagged outgoing.
            foreach (var id in await ctx.Emails
                .AsNoTracking()
                .Where(e => receivedIds.Contains(e.ThreadID))
                .Where(e => e.FolderRole != null && e.FolderRole.ToLower() == "sent" || e.IsOutgoing)
                .Select(e => e.ThreadID)
                .Distinct()
                .ToListAsync(ct))
            {
                allReplied.Add(id);
            }
        }, ct);

        // Copies allReceived so the set difference leaves the collected received set unchanged.
        var unansweredIds = new HashSet<long>(allReceived);
        unansweredIds.ExceptWith(allReplied);

        var items = new List<(string Subject, string From, int DaysAgo)>();
        if (unansweredIds.Count > 0)
        {
            var unansweredList = unansweredIds.ToList();
            await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
            {
                // Loads every incoming message of the unanswered threads outside trash and spam,
                // regardless of period. A thread with three such messages therefore adds three
                // items.
                var emails = await InsightQuery.ExcludeTrashSpam(ctx.Emails.AsNoTracking())
                    .Where(e => unansweredList.Contains(e.ThreadID) && !e.IsOutgoing)
                    .OrderByDescending(e => e.Timestamp)
                    .ToListAsync(ct);
                var now = DateTime.Now;
                foreach (var e in emails)
                {
                    // 跳过自动化发件人
                    if (InsightHeuristics.IsAutomatedSender(e.Email, InsightHeuristics.AutoPatterns)) continue;
                    // TimeSpan.Days truncates, so a message 2 days and 23 hours old reports 2. A
                    // message without a timestamp reports 0.
                    var days = e.Timestamp.HasValue ? (now - e.Timestamp.Value).Days : 0;
                    items.Add((e.Subject ?? NoSubject(), e.Sender ?? e.Email ?? "", days));
                }
            }, ct);
        }

        // Sorting by DaysAgo in descending order puts the longest-waiting messages first.
        var itemList = items
            .OrderByDescending(i => i.DaysAgo)
            .Select(i => new UnansweredData.UnansweredItem
            {
                Subject = i.Subject,
                From = i.From,
                DaysAgo = i.DaysAgo,
            })
            .ToList();

        // Count is the number of listed messages, not threads. Every item goes into Others, and
        // the AiSuggested and Burning lists stay empty.
        var data = new UnansweredData
        {
            Count = itemList.Count,
            AiSuggested = new List<UnansweredData.UnansweredItem>(),
            Burning = new List<UnansweredData.UnansweredItem>(),
            Others = itemList,
        };

        return InsightJson.Encode(data);
    }

    #endregion
    #region  Forward Stats (转发统计)

    /// <summary>
    /// Counts the messages in the period whose subject InsightHeuristics recognizes as a forward,
    /// separately for sent and received mail. Subjects are loaded because the test runs in memory.
    /// </summary>
    private async Task<string> ComputeForwardStatsAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var sent = 0;
        var received = 0;

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var outgoingSubjects = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => e.Subject)
                .ToListAsync(ct);
            sent += outgoingSubjects.Count(s => InsightHeuristics.IsForwardSubject(s));

            var incomingSubjects = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => e.Subject)
                .ToListAsync(ct);
            received += incomingSubjects.Count(s => InsightHeuristics.IsForwardSubject(s));
        }, ct);

        return InsightJson.Encode(new ForwardStatsData { Sent = sent, Received = received });
    }

    #endregion
    #region  Month-over-Month (环比上月)

    /// <summary>
    /// Returns the same four counts as the Volume totals, shaped as current/previous/delta pairs,
    /// without a per-account breakdown. The earlier window is PreviousPeriod, whatever length the
    /// period has.
    /// </summary>
    private async Task<string> ComputeMonthOverMonthAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var curReceived = await CountAcrossStoresAsync(accounts, period, outgoing: false, ct);
        var curSent = await CountAcrossStoresAsync(accounts, period, outgoing: true, ct);

        var prev = period.PreviousPeriod();
        var prevReceived = await CountAcrossStoresAsync(accounts, prev, outgoing: false, ct);
        var prevSent = await CountAcrossStoresAsync(accounts, prev, outgoing: true, ct);

        return InsightJson.Encode(new MonthOverMonthData
        {
            Received = new MonthOverMonthData.PeriodComparison
            {
                Current = curReceived,
                Prev = prevReceived,
                Delta = Delta(curReceived, prevReceived),
            },
            Sent = new MonthOverMonthData.PeriodComparison
            {
                Current = curSent,
                Prev = prevSent,
                Delta = Delta(curSent, prevSent),
            },
        });
    }

    /// <summary>
    /// Adds up CountInStoreAsync over every store that ForEachAccountAsync visits. An empty account
    /// list, or one that yields no stores, gives 0.
    /// </summary>
    private async Task<int> CountAcrossStoresAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        bool outgoing,
        CancellationToken ct)
    {
        var total = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            total += await CountInStoreAsync(ctx, period, outgoing, ct);
        }, ct);
        return total;
    }

    /// <summary>
    /// The header bytes and the subject are loaded into memory because parsing InReplyTo needs
    /// JsonSerializer, which the query cannot run.
    /// </summary>
    private async Task<int> CountRepliesAcrossStoresAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var total = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var rows = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => new { e.Subject, e.HeaderInfoJSON })
                .ToListAsync(ct);
            foreach (var r in rows)
            {
                // A message whose header JSON is missing, empty or unparsable has no InReplyTo,
                // and it can still count as a reply through its subject.
                var hasInReplyTo = DeserializeInReplyTo(r.HeaderInfoJSON) != null;
                if (hasInReplyTo || InsightHeuristics.IsReplySubject(r.Subject)) total++;
            }
        }, ct);
        return total;
    }

    #endregion
    #region  Awaiting Reply (待对方回复)

    /// <summary>
    /// A thread is awaiting a reply when the user sent mail into it during the period and no
    /// incoming message outside the sent folder arrived in it during the same period. Unlike the
    /// unanswered section, the reply check here is limited to the period.
    /// </summary>
    private async Task<string> ComputeAwaitingReplyAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var allSent = new HashSet<long>();
        var allReplied = new HashSet<long>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Collects the distinct non-zero threads that had outgoing mail in the period. The IDs
            // go into the shared set before the early return, so a store with no sent threads adds
            // nothing and skips the reply query.
            var sentIds = (await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Where(e => e.ThreadID != 0)
                .Select(e => e.ThreadID)
                .Distinct()
                .ToListAsync(ct)).ToHashSet();
            foreach (var id in sentIds) allSent.Add(id);
            if (sentIds.Count == 0) return;

            // An incoming message counts as a reply only if it is not flagged outgoing, its folder
            // role is null or not "sent" (compared case-insensitively), and its timestamp lies in
            // the period's half-open UTC range.
            foreach (var id in await ctx.Emails
                .AsNoTracking()
                .Where(e => sentIds.Contains(e.ThreadID))
                .Where(e => !e.IsOutgoing && (e.FolderRole == null || e.FolderRole.ToLower() != "sent"))
                .Where(e => e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc)
                .Select(e => e.ThreadID)
                .Distinct()
                .ToListAsync(ct))
            {
                allReplied.Add(id);
            }
        }, ct);

        // 找出已发送但本期无回复的线程
        var awaitingIds = new HashSet<long>(allSent);
        awaitingIds.ExceptWith(allReplied);

        var rawItems = new List<(string Subject, string To, DateTime SentAt, int DaysAgo)>();
        if (awaitingIds.Count > 0)
        {
            var awaitingList = awaitingIds.ToList();
            await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
            {
                // Lists every outgoing message of the awaiting threads outside trash and spam,
                // with no period limit. A thread with several sent messages therefore yields
                // several items.
                var emails = await InsightQuery.Outgoing(InsightQuery.ExcludeTrashSpam(ctx.Emails.AsNoTracking())
                        .Where(e => awaitingList.Contains(e.ThreadID)))
                    .OrderByDescending(e => e.Timestamp)
                    .ToListAsync(ct);
                var now = DateTime.Now;
                foreach (var e in emails)
                {
                    var days = e.Timestamp.HasValue ? (now - e.Timestamp.Value).Days : 0;
                    // When a message has no timestamp, SentAt falls back to the local current time
                    // and DaysAgo to 0.
                    rawItems.Add((e.Subject ?? NoSubject(), e.ToRecipients ?? "", e.Timestamp ?? now, days));
                }
            }, ct);
        }

        // Sorting by DaysAgo in ascending order puts the most recently sent messages first.
        var itemList = rawItems
            .OrderBy(i => i.DaysAgo)
            .Select(i => new AwaitingReplyData.AwaitingItem
            {
                Subject = i.Subject,
                To = i.To,
                SentAt = i.SentAt,
                DaysAgo = i.DaysAgo,
            })
            .ToList();

        // Count is the number of awaiting threads, while Items holds one entry per sent message,
        // so the two can differ.
        return InsightJson.Encode(new AwaitingReplyData
        {
            Count = awaitingIds.Count,
            Items = itemList,
        });
    }

    #endregion
    #region  Unread Newsletters (未读订阅)

    /// <summary>
    /// Flags senders of incoming mail in the period that sent at least 3 messages with at least
    /// half of them unread. Example: 4 received with 2 unread gives 0.5 and is listed, while 2
    /// received and both unread is dropped for its count. The list is sorted by unread ratio,
    /// highest first.
    /// </summary>
    private async Task<string> ComputeUnreadNewslettersAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        // 按发件人聚合收到数和未读数
        var senderStats = new Dictionary<string, (string Name, int Received, int Unread)>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var rows = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => new { e.Email, e.Sender, e.IsRead })
                .ToListAsync(ct);
            foreach (var r in rows)
            {
                // Senders are keyed by trimmed, lowercased address, so the same address merges
                // across stores and letter cases. An empty address is skipped.
                var normalized = (r.Email ?? "").Trim().ToLowerInvariant();
                if (normalized.Length == 0) continue;
                var tuple = senderStats.TryGetValue(normalized, out var existing) ? existing : (r.Sender, 0, 0);
                tuple.Item2++;
                if (!r.IsRead) tuple.Item3++;
                tuple.Item1 ??= r.Sender;
                // The tuple is a value type, so the changed copy must be written back or the
                // counts would be lost.
                senderStats[normalized] = tuple;
            }
        }, ct);

        var items = senderStats
            .Where(kv => kv.Value.Received >= 3)
            .Where(kv => (double)kv.Value.Unread / kv.Value.Received >= 0.5)
            .OrderByDescending(kv => (double)kv.Value.Unread / kv.Value.Received)
            .Select(kv => new UnreadNewsletterData.NewsletterItem
            {
                SenderName = kv.Value.Name,
                SenderEmail = kv.Key,
                TotalReceived = kv.Value.Received,
                TotalUnread = kv.Value.Unread,
                UnreadRatio = (double)kv.Value.Unread / kv.Value.Received,
            })
            .ToList();

        return InsightJson.Encode(new UnreadNewsletterData { Items = items });
    }

    #endregion
    #region Longest Threads (最长线程)

    /// <summary>
    /// Ranks threads by how many of their messages fall in the period outside trash and spam, and
    /// returns the top 3. Each thread carries its first non-null subject, up to 5 distinct sender
    /// addresses and its latest timestamp.
    /// </summary>
    private async Task<string> ComputeLongestThreadsAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        // Threads from different stores that share a ThreadID value merge into one entry.
        var threadData = new Dictionary<long, (int Count, string? Subject, HashSet<string> Participants, DateTime LastActivity)>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var rows = await InsightQuery.ExcludeTrashSpam(ctx.Emails
                    .AsNoTracking()
                    .Where(e => e.Timestamp >= period.StartUtc && e.Timestamp < period.EndUtc && e.ThreadID != 0))
                .Select(e => new { e.ThreadID, e.Subject, Addr = e.Email, e.Timestamp })
                .ToListAsync(ct);
            foreach (var r in rows)
            {
                // A new thread starts at count 0 with DateTime.MinValue as its last activity. That
                // value stays if no row has a timestamp.
                var tuple = threadData.TryGetValue(r.ThreadID, out var existing) ? existing : (0, null, new HashSet<string>(), DateTime.MinValue);
                tuple.Item1++;
                tuple.Item2 ??= r.Subject;
                // The HashSet uses default string equality, so addresses that differ only in case
                // count as different participants.
                if (!string.IsNullOrEmpty(r.Addr)) tuple.Item3.Add(r.Addr);
                if (r.Timestamp is { } ts && ts > tuple.Item4) tuple.Item4 = ts;
                threadData[r.ThreadID] = tuple;
            }
        }, ct);

        // With fewer than 3 threads, all of them are returned.
        var items = threadData.Values
            .OrderByDescending(t => t.Count)
            .Take(3)
            .Select(t => new LongestThreadsData.ThreadItem
            {
                Subject = t.Subject ?? NoSubject(),
                MessageCount = t.Count,
                Participants = t.Participants.Take(5).ToList(),
                LastActivityAt = t.LastActivity,
            })
            .ToList();

        return InsightJson.Encode(new LongestThreadsData { Threads = items });
    }

    #endregion
    #region  Automated Sender Ratio (自动化邮件占比)

    /// <summary>
    /// Measures how much of the period's incoming mail comes from automated senders and lists the
    /// 10 most frequent of them. Example: 200 received with 150 automated gives Ratio 0.75 and
    /// HumanCount 50, and 20 sent messages give HumanReplyRate 20/50 = 0.4. HumanReplyRate counts
    /// every outgoing message, not only replies, so it can exceed 1.
    /// </summary>
    private async Task<string> ComputeAutomatedSenderRatioAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var totalReceived = 0;
        var totalSent = 0;
        var automatedCount = 0;
        var autoSenderCounts = new Dictionary<string, (string Name, int Count)>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var rows = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => new { e.Email, e.Sender })
                .ToListAsync(ct);
            foreach (var r in rows)
            {
                totalReceived++;
                // The address is lowercased but not trimmed, unlike in the newsletter section. The
                // lowercased form is both tested against AutoPatterns and used as the grouping
                // key.
                var normalized = (r.Email ?? "").ToLowerInvariant();
                if (InsightHeuristics.IsAutomatedSender(normalized, InsightHeuristics.AutoPatterns))
                {
                    automatedCount++;
                    // The display name is the Sender of the first automated message seen for the
                    // address, and it stays null if that row had none.
                    var tuple = autoSenderCounts.TryGetValue(normalized, out var existing) ? existing : (r.Sender, 0);
                    tuple.Item2++;
                    autoSenderCounts[normalized] = tuple;
                }
            }

            // Sent mail is counted in the query per store, so outgoing rows are never loaded.
            totalSent += await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .CountAsync(ct);
        }, ct);

        var topAutoSenders = autoSenderCounts
            .OrderByDescending(kv => kv.Value.Count)
            .Take(10)
            .Select(kv => new AutomatedSenderData.SenderItem { Name = kv.Value.Name, Email = kv.Key, Count = kv.Value.Count })
            .ToList();

        var ratio = totalReceived > 0 ? (double)automatedCount / totalReceived : 0;
        var humanCount = totalReceived - automatedCount;

        // ByInbox is always sent as an empty list.
        return InsightJson.Encode(new AutomatedSenderData
        {
            TotalReceived = totalReceived,
            AutomatedCount = automatedCount,
            Ratio = ratio,
            HumanCount = humanCount,
            TotalSent = totalSent,
            HumanReplyRate = humanCount > 0 ? (double)totalSent / humanCount : 0,
            TopAutoSenders = topAutoSenders,
            ByInbox = new List<AutomatedSenderData.InboxAutoRatio>(),
        });
    }

    #endregion
    #region  Category Breakdown

    /// <summary>
    /// The stored mail has no AI category (see MailboxArchiveLoaderTool.FetchCategoryBreakdownAsync), so the
    /// period's received mail is one item under its "Uncategorized" key; a period without mail has no items.
    /// </summary>
    private async Task<string> ComputeCategoryBreakdownAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct)
    {
        var received = await CountAcrossStoresAsync(accounts, period, outgoing: false, ct);
        var data = new CategoryBreakdownData();
        if (received > 0) data.Items.Add(new CategoryBreakdownData.CategoryItem { Name = Lanrera.Windows.WorkflowEngine.Core.MailboxArchiveLoaderTool.UncategorizedKey, Ratio = 1.0 });
        return InsightJson.Encode(data);
    }

    #endregion
    #region  Shared Helpers

    /// <summary>
    /// Returns the relative change from prev to current, or null when prev is 0 or below. Example:
    /// 120 after 100 gives 0.2, and 50 after 100 gives -0.5.
    /// </summary>
    internal static double? Delta(int current, int prev) =>
        prev > 0 ? (double)(current - prev) / prev : null;

    /// <summary>
    /// Supplies the localized placeholder used when a subject is null.
    /// </summary>
    private static string NoSubject() => InsightLocalizer.L("insight.card.noSubject");

    /// <summary>
    /// 从 EmailEntity.HeaderInfoJSON 反序列化出 EmailHeaderInfo，
    /// 用于读取 IMAP 解析时写入的 InReplyTo 字段。
    /// 失败（坏 JSON / 空）时返回 null。
    /// </summary>
    private static string? DeserializeInReplyTo(byte[]? headerJson)
    {
        if (headerJson is null || headerJson.Length == 0)
            return null;

        // Only JsonException is caught, so any other exception from deserialization reaches the
        // caller. A JSON literal null gives a null info, and the method then also returns null.
        try
        {
            var info = JsonSerializer.Deserialize<EmailHeaderInfo>(headerJson);
            return info?.InReplyTo;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    #endregion
}
