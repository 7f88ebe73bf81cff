/*
 * Builds the insight drilldown figures for a set of mail accounts over one period, from stored
 * emails, network contacts, read-tracking events and calendar events. Each public Compute method
 * hands a callback to InsightQuery.ForEachAccountAsync, which supplies a data context and an
 * account name; the callbacks pull small projections into memory and fold them into lists, sets
 * and dictionaries declared in the calling method, which are then shaped into result records.
 * Methods that need separate per-account figures call ForEachAccountAsync once per account; the
 * others pass the whole list and merge. Static helpers classify subjects, clean them, split
 * recipient strings and group rows into ordered cross-table buckets.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.Insights;

public sealed class InsightDrilldownService
{
    /// <summary>
    /// Source of the per-account data contexts; every database read in this class goes through its
    /// ForEachAccountAsync.
    /// </summary>
    private readonly InsightQuery _query;
    /// <summary>
    /// Calendar list provider; ComputeFeaturesAsync invokes it on each call, so calendar identities
    /// are reread every time rather than cached here.
    /// </summary>
    private readonly Func<IReadOnlyList<SidebarCalendarItem>> _calendars;

    public InsightDrilldownService(InsightQuery query, Func<IReadOnlyList<SidebarCalendarItem>>? calendars = null)
    {
        _query = query;
        // When no provider is given, each invocation builds a new CalendarSidebarStateStore and
        // loads from it; a caller can pass a delegate returning a fixed list instead.
        _calendars = calendars ?? (() => new CalendarSidebarStateStore().LoadCalendars());
    }

    /// <summary>
    /// Monday-first display order for weekday rows and buckets; the DayOfWeek enum itself numbers
    /// Sunday as 0 and Saturday as 6.
    /// </summary>
    private static readonly DayOfWeek[] WeekdayOrder = { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

    /// <summary>
    /// Uses the enum's integer value, so Monday gives "insight.weekday.1" and Sunday gives
    /// "insight.weekday.0", whatever the display order.
    /// </summary>
    private static string WeekdayKey(string prefix, DayOfWeek d) => $"{prefix}.{(int)d}";

    /// <summary>
    /// In-memory row for one message in the mail activity pass. Hour and Weekday hold local time
    /// and fall back to 0 and Sunday when the message has no timestamp, so such mail lands in the
    /// midnight block on Sunday.
    /// </summary>
    private sealed class RawEmail
    {
        public string Account = string.Empty;
        public bool IsOutgoing;
        public bool IsReply;
        public bool IsForward;
        public bool IsSelfSend;
        public int Hour;
        public DayOfWeek Weekday;
    }

    /// <summary>B1 邮件总览。</summary>
    public async Task<MailActivityResult> ComputeMailActivityAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default)
    {
        // Lowercased set of the queried accounts, used to recognise the user's own addresses. The
        // set uses the default ordinal comparer, so every lookup lowercases the candidate address
        // first.
        var myAccounts = new HashSet<string>(accounts.Select(a => a.ToLowerInvariant()));
        var raws = new List<RawEmail>();
        var doneWithout = new List<AiActionItem>();

        // The callback appends to raws and doneWithout, which are shared across all accounts; each
        // RawEmail records which account produced it so the per-account split below can filter on
        // it.
        await _query.ForEachAccountAsync(accounts, async (ctx, account) =>
        {
            // Only the listed columns are fetched, which keeps the in-memory pass small even for
            // long periods.
            var emails = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)
                .Select(e => new { e.Subject, e.IsOutgoing, e.Timestamp, e.ToRecipients, e.HeaderInfoJSON, e.Action })
                .ToListAsync(ct);
            foreach (var e in emails)
            {
                var subject = e.Subject ?? string.Empty;
                // Reply and forward detection looks at the subject text only, so the marker may
                // appear anywhere in it, not just as a prefix.
                var isReply = HasReplyMark(subject);
                var isFwd = HasForwardMark(subject);
                var local = e.Timestamp.HasValue ? InsightPeriod.LocalOf(e.Timestamp.Value) : (DateTime?)null;
                var recipients = SplitLower(e.ToRecipients);
                var isSelfSend = false;
                // A sent mail counts as self-send only when it has at least one recipient and all
                // of them are the user's own accounts; without the Count check, All would return
                // true for an empty recipient list.
                if (e.IsOutgoing && myAccounts.Count > 0)
                    isSelfSend = recipients.Count > 0 && recipients.All(r => myAccounts.Contains(r));
                raws.Add(new RawEmail
                {
                    Account = account,
                    IsOutgoing = e.IsOutgoing,
                    IsReply = isReply,
                    IsForward = isFwd,
                    IsSelfSend = isSelfSend,
                    Hour = local?.Hour ?? 0,
                    Weekday = local?.DayOfWeek ?? DayOfWeek.Sunday
                });

                // Only outgoing replies and forwards are matched against completed AI actions;
                // those whose matching action key is not marked done are collected as actions
                // taken without a suggestion.
                if (e.IsOutgoing && (isReply || isFwd))
                {
                    // Completed action keys come from parsing the message's Action JSON through
                    // ActionSnapshot.
                    var done = CompletedActionKeys(e.Action);
                    var header = HeaderOf(e.HeaderInfoJSON);
                    var recips = new List<RecipientAddr>();
                    if (header != null)
                    {
                        // Header To and Cc give display names as well as addresses; own accounts
                        // are dropped after lowercasing the mailbox so the set lookup matches.
                        foreach (var addr in header.To.Concat(header.Cc))
                        {
                            var m = (addr.Mailbox ?? string.Empty).ToLowerInvariant();
                            if (!myAccounts.Contains(m)) recips.Add(new RecipientAddr(addr.DisplayName, m));
                        }
                    }
                    // Falls back to the plain ToRecipients list, without display names, when there
                    // is no parsed header or every header recipient was one of the user's own
                    // accounts.
                    if (recips.Count == 0) recips.AddRange(recipients.Select(r => new RecipientAddr(null, r)));
                    var subj = CleanSubject(subject);
                    // A reply is reported unless the "reply" key is completed.
                    if (isReply && !done.Contains("reply"))
                        doneWithout.Add(new AiActionItem(account, recips, subj, e.Timestamp, "reply"));
                    // A forward is reported unless "shared_to_email" or "shared_to" is completed.
                    // A subject like "Re: Fwd: plan" can add both a reply item and a forward item
                    // for the same message.
                    if (isFwd && !done.Contains("shared_to_email") && !done.Contains("shared_to"))
                        doneWithout.Add(new AiActionItem(account, recips, subj, e.Timestamp, "forward"));
                }
            }
        }, ct);

        // ---- 汇总行 ----
        var byHour = BuildHourBlocks(raws);
        // Weekday and inbox rows are built over all accounts together, as the hour blocks are
        // above.
        var byWeekday = BuildWeekday(raws);
        var byInbox = BuildInboxRow(raws);

        // 按账号分组（多账户时才需要）
        var perAccount = new List<PerAccountActivity>();
        // The per-account split is built only for two or more accounts; with one account the
        // combined rows already are that account's figures, so PerAccount stays empty.
        if (accounts.Count > 1)
        {
            foreach (var account in accounts)
            {
                // Matches the account string that the query callback received for each message,
                // using ordinal string equality.
                var accRaws = raws.Where(r => r.Account == account).ToList();
                perAccount.Add(new PerAccountActivity(
                    account,
                    BuildInboxRow(accRaws),
                    BuildHourBlocks(accRaws),
                    BuildWeekday(accRaws)));
            }
        }

        // Account summaries run their own queries, one account at a time, and do not reuse the
        // rows gathered above.
        var byAccount = await BuildAccountSummariesAsync(accounts, period, myAccounts, ct);

        return new MailActivityResult(
            AccountSummaries: byAccount,
            ByInbox: byInbox,
            ByHour: byHour,
            ByWeekday: byWeekday,
            PerAccount: perAccount,
            ContactComm: new List<ContactComm>(),
            SuggestedNotDone: new List<AiActionItem>(),
            DoneWithoutSuggestion: doneWithout);
    }

    // ---------- B1 / B6 共用的纯函数（静态便于单测）----------

    /// <summary>回复判定：主题含「Re:」。忽略大小写。</summary>
    internal static bool HasReplyMark(string? subject) =>
        !string.IsNullOrEmpty(subject) && subject.Contains("Re:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive match on "Fwd:" or "FW:" anywhere in the subject, so "fw: notes" also
    /// counts as a forward.
    /// </summary>
    internal static bool HasForwardMark(string? subject) =>
        !string.IsNullOrEmpty(subject)
        && (subject.Contains("Fwd:", StringComparison.OrdinalIgnoreCase)
            || subject.Contains("FW:", StringComparison.OrdinalIgnoreCase));

    /// <summary>清洗 Subject：取粗体标题或首段，去 HTML 标签与星号，取首行，截断 80 字。</summary>
    internal static string? CleanSubject(string? raw)
    {
        // Appends an ellipsis after 80 characters, so a cut result is 81 characters long.
        static string Cut(string t) => t.Length <= 80 ? t : t.Substring(0, 80) + "…";

        // Null or empty input gives null, which callers pass through as a missing subject.
        if (string.IsNullOrEmpty(raw)) return null;

        // 邮件摘要结构：**标题** - 描述 —— 取粗体标题，丢弃正文描述（body）
        if (raw.StartsWith("**", StringComparison.Ordinal))
        {
            // The search starts at index 2 so the opening marker is not found again. For
            // "**Budget** - details" the closing marker is at 8 and the result is "Budget".
            int close = raw.IndexOf("**", 2, StringComparison.Ordinal);
            // If the bold part is empty after trimming, as in "****x", processing falls through to
            // the dash and plain-text rules.
            if (close > 0)
            {
                var inner = raw.Substring(2, close - 2).Trim();
                if (inner.Length > 0) return Cut(inner);
            }
        }
        // 无加粗标题时按 " - " 切，取第一段
        int dash = raw.IndexOf(" - ", StringComparison.Ordinal);
        // Requires the dash to come after at least one character; for "Plan review - notes" the
        // result is "Plan review", with any asterisks removed.
        if (dash > 0)
        {
            var first = Regex.Replace(raw.Substring(0, dash), @"\*+", "").Trim();
            if (first.Length > 0) return Cut(first);
        }

        // Plain-text fallback: strip anything that looks like an HTML tag, then asterisks, then
        // keep only the first line.
        var s = Regex.Replace(raw, @"<[^>]+>", "");
        s = Regex.Replace(s, @"\*+", "");                 // 去 markdown 残余星号
        // Splits on CR, LF and the Unicode line, paragraph and next-line separators, so
        // "Title\r\nBody" keeps "Title".
        s = s.Split(new[] { "\r", "\n", "\u2028", "\u2029", "\u0085" },
                    StringSplitOptions.None)[0].Trim();
        // Text that is empty after cleaning, including whitespace-only input, returns null instead
        // of an empty string.
        if (s.Length > 80) return s.Substring(0, 80) + "…";
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Returns null for an empty list so callers can tell that there is no data apart from zero
    /// counts. The reply rate is outgoing replies divided by incoming mail: 10 incoming and 4
    /// replies give 0.4, and no incoming mail gives 0. The sent count includes replies.
    /// </summary>
    private static InboxRow? BuildInboxRow(List<RawEmail> emails)
    {
        if (emails.Count == 0) return null;
        var inbox = emails.Count(e => !e.IsOutgoing);
        var reply = emails.Count(e => e.IsOutgoing && e.IsReply);
        var sent  = emails.Count(e => e.IsOutgoing);
        return new InboxRow("", inbox, reply, inbox > 0 ? (double)reply / inbox : 0, sent);
    }

    /// <summary>
    /// Always returns eight blocks starting at hours 0, 3, …, 21, including blocks with no mail;
    /// hour 23 falls in the block starting at 21.
    /// </summary>
    private List<HourBlockRow> BuildHourBlocks(List<RawEmail> emails)
    {
        var blocks = new List<HourBlockRow>();
        for (int start = 0; start < 24; start += 3)
        {
            var slice = emails.Where(e => e.Hour >= start && e.Hour < start + 3).ToList();
            var inbox = slice.Count(e => !e.IsOutgoing);
            var reply = slice.Count(e => e.IsOutgoing && e.IsReply);
            var sent = slice.Count(e => e.IsOutgoing);
            blocks.Add(new HourBlockRow(start, inbox, reply, sent));
        }
        return blocks;
    }

    /// <summary>
    /// Always returns seven rows in Monday-first order, with zero rows kept so charts have a fixed
    /// shape.
    /// </summary>
    private List<WeekdayRow> BuildWeekday(List<RawEmail> emails)
    {
        var rows = new List<WeekdayRow>();
        foreach (var wd in WeekdayOrder)
        {
            var slice = emails.Where(e => e.Weekday == wd).ToList();
            rows.Add(new WeekdayRow(
                wd,
                WeekdayKey("insight.weekday", wd),
                slice.Count(e => !e.IsOutgoing),
                slice.Count(e => e.IsOutgoing && e.IsReply),
                slice.Count(e => e.IsOutgoing)));
        }
        return rows;
    }

    // ---------- per-account ----------

    private async Task<List<AccountActivity>> BuildAccountSummariesAsync(
        IReadOnlyList<string> accounts, InsightPeriod period,
        HashSet<string> myAccounts, CancellationToken ct)
    {
        // Counters and sets are reset for each account so its summary covers only its own outgoing
        // mail.
        var result = new List<AccountActivity>();
        foreach (var account in accounts)
        {
            int sent = 0, selfSend = 0, reply = 0, fwd = 0, newMail = 0;
            var recipientNew = new HashSet<string>();
            var recipientExisting = new HashSet<string>();
            var contactCounts = new Dictionary<string, (string? name, int reply, int newMail)>();

            // Runs the query for a single account, so the contact first-seen map below comes only
            // from that account's contact table.
            await _query.ForEachAccountAsync(new[] { account }, async (ctx, _) =>
            {
                // 联系人库首次出现时间：区分新/老收件人
                var firstSeenMap = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                var contacts = await ctx.NetworkContacts.AsNoTracking()
                    .Select(nc => new { nc.PrimaryEmail, nc.FirstSeenAt })
                    .ToListAsync(ct);
                foreach (var nc in contacts)
                {
                    // If the same address appears more than once, the last row read wins.
                    firstSeenMap[nc.PrimaryEmail.ToLowerInvariant()] = nc.FirstSeenAt;
                }

                // Full entities are loaded because HeaderInfo needs the entity, not just a
                // projected column.
                var emails = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                    .ToListAsync(ct);
                foreach (var e in emails)
                {
                    sent++;
                    var subject = e.Subject ?? string.Empty;
                    var isReply = HasReplyMark(subject);
                    var isFwd = HasForwardMark(subject);

                    var recipients = SplitLower(e.ToRecipients);
                    // Unlike the activity pass, this check does not test whether the account set
                    // is empty; with no own accounts, any recipient fails the lookup, so nothing
                    // counts as self-send.
                    bool isSelfSend = recipients.Count > 0 && recipients.All(r => myAccounts.Contains(r));

                    // Self-sent mail is counted once and then excluded from the reply, forward and
                    // new-mail counts and from all contact statistics.
                    if (isSelfSend) { selfSend++; continue; }

                    // Reply takes precedence: a subject carrying both markers counts as a reply,
                    // not a forward.
                    if (isReply) reply++;
                    else if (isFwd) fwd++;
                    else newMail++;

                    // 外部联系人：邮件头 To/Cc/Bcc（含展示名）
                    var header = EmailEntityInsightExtensions.HeaderInfo(e);
                    // Unlike the activity pass, Bcc is included here, and a message with no parsed
                    // header adds no contacts.
                    var contactAddrs = header == null
                        ? Array.Empty<RecipientAddr>().AsEnumerable()
                        : header.To.Concat(header.Cc).Concat(header.Bcc)
                            .Select(a => new RecipientAddr(a.DisplayName, (a.Mailbox ?? string.Empty).ToLowerInvariant()));
                    foreach (var addr in contactAddrs.Where(a => !myAccounts.Contains(a.Email)))
                    {
                        // An address is new when the contact table has no record of it or first
                        // saw it at or after the period start. Each address goes into one set
                        // consistently, so the counts are distinct addresses, not messages.
                        if (!firstSeenMap.TryGetValue(addr.Email, out var seen) || seen >= period.StartUtc)
                        {
                            recipientNew.Add(addr.Email);
                        }
                        else
                        {
                            recipientExisting.Add(addr.Email);
                        }
                        (string? name, int reply, int newMail) stat = contactCounts.TryGetValue(addr.Email, out var existing) ? existing : (addr.Name, 0, 0);
                        if (isReply) stat.reply++; else stat.newMail++;
                        if (stat.name == null && !string.IsNullOrEmpty(addr.Name)) stat.name = addr.Name;
                        contactCounts[addr.Email] = stat;
                    }
                }
            }, ct);

            // Top five contacts by total outgoing mail to them (replies plus others).
            var topContacts = contactCounts
                .OrderByDescending(kv => kv.Value.reply + kv.Value.newMail)
                .Take(5)
                .Select(kv => new ContactPattern(kv.Value.name, kv.Key, kv.Value.reply, kv.Value.newMail))
                .ToList();

            result.Add(new AccountActivity(
                Email: account,
                TotalSent: sent,
                ReplyCount: reply,
                NewMailCount: newMail,
                ForwardCount: fwd,
                SelfSendCount: selfSend,
                ToExistingCount: recipientExisting.Count,
                ToNewContactCount: recipientNew.Count,
                TopContacts: topContacts));
        }
        return result;
    }

    // ---------- B6 sub-chart ② 联系人业务往来（收件-发件人 + 发件-To/Cc）----------

    private async Task<List<ContactComm>> BuildContactCommAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, HashSet<string> myAccounts,
        CancellationToken ct)
    {
        // Incoming counts keyed by lowercased sender address, keeping the Sender name from the
        // first message seen; sentTo counts how often each external address appeared in To or Cc
        // of outgoing mail.
        var receivedFrom = new Dictionary<string, (string? name, int received)>();
        var sentTo = new Dictionary<string, int>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var incoming = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => new { e.Email, e.Sender })
                .ToListAsync(ct);
            foreach (var e in incoming)
            {
                var email = (e.Email ?? string.Empty).ToLowerInvariant();
                if (email.Length == 0) continue;
                // Automated senders are left out of the received counts; they can still be counted
                // in sentTo but never reach the output, which is driven by receivedFrom.
                if (InsightHeuristics.IsAutomatedSender(email, InsightHeuristics.AutoPatterns10)) continue;
                (string? name, int received) cur = receivedFrom.TryGetValue(email, out var v) ? v : (e.Sender, 0);
                cur.received++;
                receivedFrom[email] = cur;
            }

            // JSON 过滤器不翻译，只能拉出本期发件的 HeaderInfoJSON，
            // 把收件人解析交给邮件头解析器。
            var outgoingHeaders = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)
                .Where(e => e.IsOutgoing)
                .Select(e => e.HeaderInfoJSON)
                .ToListAsync(ct);
            foreach (var headerBytes in outgoingHeaders)
            {
                var header = HeaderOf(headerBytes);
                if (header == null) continue;
                foreach (var addr in header.To.Concat(header.Cc))
                {
                    var m = (addr.Mailbox ?? string.Empty).ToLowerInvariant();
                    if (myAccounts.Contains(m)) continue;
                    // GetValueOrDefault returns 0 for a first sighting, so the count starts at 1.
                    sentTo[m] = sentTo.GetValueOrDefault(m) + 1;
                }
            }
        }, ct);

        // Only addresses that sent the user mail appear; addresses that were only written to are
        // dropped. The ratio is sent over received, so 4 received and 2 sent give 0.5. Rows are
        // ordered by received count.
        return receivedFrom
            .Select(kv =>
            {
                int sent = sentTo.GetValueOrDefault(kv.Key);
                double ratio = kv.Value.received > 0 ? (double)sent / kv.Value.received : 0;
                return new ContactComm(kv.Value.name, kv.Key, kv.Value.received, sent, ratio);
            })
            .OrderByDescending(c => c.Received)
            .ToList();
    }

    /// <summary>
    /// 关系：多收件人发件（To/Cc/Bcc 排除本人后至少 2 人）+ 带 To/Cc 的收件 + 联系人往来。
    /// </summary>
    public async Task<RelationshipResult> ComputeRelationshipAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default)
    {
        // Own addresses are compared in lowercase; outbound and inbound collect mail from every
        // account before the final sort.
        var myAccounts = new HashSet<string>(accounts.Select(a => a.ToLowerInvariant()));
        var outbound = new List<MultiRecipientMail>();
        var inbound = new List<MultiRecipientMail>();

        await _query.ForEachAccountAsync(accounts, async (ctx, account) =>
        {
            // 发件：邮件头 To / Cc / Bcc，排除本人账号
            var rawEmails = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .OrderByDescending(e => e.Timestamp)
                .ToListAsync(ct);
            foreach (var e in rawEmails)
            {
                var header = EmailEntityInsightExtensions.HeaderInfo(e);
                // Drops the user's own addresses by comparing lowercased mailboxes, while the
                // RecipientAddr keeps the mailbox as written. A null list, which happens when
                // there is no header, gives an empty result.
                List<RecipientAddr> ExceptMine(IEnumerable<EmailHeaderInfo.Address>? list) =>
                    (list ?? Array.Empty<EmailHeaderInfo.Address>())
                        .Where(a => !myAccounts.Contains((a.Mailbox ?? string.Empty).ToLowerInvariant()))
                        .Select(a => new RecipientAddr(a.DisplayName, a.Mailbox ?? string.Empty))
                        .ToList();

                var to = ExceptMine(header?.To);
                var cc = ExceptMine(header?.Cc);
                var bcc = ExceptMine(header?.Bcc);
                // Keeps only mail with at least two external recipients across To, Cc and Bcc: To
                // one colleague and Cc oneself gives 1, so it is skipped.
                if (to.Count + cc.Count + bcc.Count < 2) continue;
                // Outbound rows have no sender name and an empty sender address; a missing
                // timestamp becomes DateTime.MinValue, which sorts last.
                outbound.Add(new MultiRecipientMail(
                    e.AccountEmail ?? account, e.Subject, null, string.Empty, to, cc, bcc,
                    e.Timestamp ?? DateTime.MinValue));
            }

            var incoming = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .OrderByDescending(e => e.Timestamp)
                .ToListAsync(ct);
            foreach (var e in incoming)
            {
                var h = EmailEntityInsightExtensions.HeaderInfo(e);
                List<RecipientAddr> ExceptMine(IEnumerable<EmailHeaderInfo.Address>? list) =>
                    (list ?? Array.Empty<EmailHeaderInfo.Address>())
                        .Where(a => !myAccounts.Contains((a.Mailbox ?? string.Empty).ToLowerInvariant()))
                        .Select(a => new RecipientAddr(a.DisplayName, a.Mailbox ?? string.Empty))
                        .ToList();

                var to = ExceptMine(h?.To);
                var cc = ExceptMine(h?.Cc);
                // Incoming mail is kept when at least one external To or Cc address is present;
                // its Bcc list is always empty.
                if (to.Count + cc.Count == 0) continue;
                inbound.Add(new MultiRecipientMail(
                    e.AccountEmail ?? account, e.Subject, EmailEntityInsightExtensions.FromName(e),
                    EmailEntityInsightExtensions.SafeSenderEmail(e) ?? string.Empty,
                    to, cc, new List<RecipientAddr>(), e.Timestamp ?? DateTime.MinValue));
            }
        }, ct);

        // The merged lists are sorted newest first across accounts; rows without a timestamp stay
        // at the end.
        outbound = outbound.OrderByDescending(m => m.Timestamp).ToList();
        inbound = inbound.OrderByDescending(m => m.Timestamp).ToList();

        // Contact exchange counts run as a separate pass over the same accounts and period.
        var comms = await BuildContactCommAsync(accounts, period, myAccounts, ct);

        return new RelationshipResult(outbound, inbound, comms);
    }

    /// <summary>
    /// Wraps the raw bytes in a temporary EmailEntity so the existing HeaderInfo extension can
    /// parse them; null or empty bytes give null without parsing.
    /// </summary>
    private static EmailHeaderInfo? HeaderOf(byte[]? json) =>
        json is { Length: > 0 } ? new EmailEntity { HeaderInfoJSON = json }.HeaderInfo() : null;

    // ---------- B7 联系人详情 ----------

    public async Task<ContactDetailItem> ComputeContactDetailAsync(
        IReadOnlyList<string> accounts, InsightPeriod period,
        string email, string? name, int inbound, int outbound,
        CancellationToken ct = default)
    {
        // The address is trimmed and lowercased so it matches the lowercased database comparisons
        // below; a null address becomes an empty string.
        var target = (email ?? string.Empty).Trim().ToLowerInvariant();
        // A caller-supplied name takes precedence over the contact table's display name.
        string? displayName = name;
        DateTime? firstSeen = null, lastSeen = null;

        int totalFromSender = 0, readCount = 0;
        // Thread counts keyed by thread id, keeping the subject of the first message seen in each
        // thread.
        var threadCounts = new Dictionary<long, (string subject, int count)>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // 联系人库元数据（已齐全则跳过）
            if (string.IsNullOrEmpty(displayName) || !firstSeen.HasValue || !lastSeen.HasValue)
            {
                var contact = await ctx.NetworkContacts.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.PrimaryEmail.ToLower() == target, ct);
                if (contact != null)
                {
                    if (string.IsNullOrEmpty(displayName)) displayName = contact.DisplayName;
                    // Across accounts the earliest first-seen and latest last-seen dates are kept.
                    if (!firstSeen.HasValue || contact.FirstSeenAt < firstSeen) firstSeen = contact.FirstSeenAt;
                    if (!lastSeen.HasValue || contact.LastSeenAt > lastSeen) lastSeen = contact.LastSeenAt;
                }
            }

            // 收件箱里该发件地址的邮件（不含发件箱）
            var rows = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Where(e => e.Email != null && e.Email.ToLower() == target)
                .Select(e => new { e.IsRead, e.ThreadID, e.Subject })
                .ToListAsync(ct);
            foreach (var m in rows)
            {
                totalFromSender++;
                if (m.IsRead) readCount++;
                // A thread id of 0 is treated as no thread, so such messages count toward the
                // totals but not toward top threads.
                if (m.ThreadID != 0)
                {
                    var cur = threadCounts.TryGetValue(m.ThreadID, out var v) ? v : (m.Subject ?? string.Empty, 0);
                    cur.Item2++;
                    threadCounts[m.ThreadID] = cur;
                }
            }
        }, ct);

        // AutoMailRatio is all-or-nothing: 1.0 if the address matches the automated patterns,
        // otherwise 0.0.
        bool isAuto = InsightHeuristics.IsAutomatedSender(target, InsightHeuristics.AutoPatterns10);
        // For example, 6 read out of 8 received gives 0.75; no received mail gives 0.
        double readRate = totalFromSender > 0 ? (double)readCount / totalFromSender : 0;
        // Top three threads by message count from this sender.
        var topThreads = threadCounts.Values.OrderByDescending(t => t.Item2).Take(3)
            .Select(t => new ContactThreadSummary(t.Item1, t.Item2)).ToList();

        // TotalCount, Inbound and Outbound come from the caller's arguments, not from the rows
        // counted here.
        return new ContactDetailItem(
            Name: displayName,
            Email: target,
            TotalCount: inbound + outbound,
            Inbound: inbound,
            Outbound: outbound,
            AutoMailRatio: isAuto ? 1.0 : 0.0,
            ReadRate: readRate,
            BurningCount: 0,
            TopThreads: topThreads,
            FirstSeenAt: firstSeen,
            LastSeenAt: lastSeen);
    }

    // ---------- B2 收件流转 ----------

    public async Task<InboundResult> ComputeInboundAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default)
    {
        // Each account gets two passes: one over received mail in the period, one over
        // read-tracking events for those messages.
        var perAccount = new List<ReadPathRow>();
        foreach (var account in accounts)
        {
            // Messages without an id are skipped entirely, as the event join below needs the id; a
            // duplicate id is counted once.
            var receivedIds = new HashSet<string>();
            var readIds = new HashSet<string>();
            var emailTimestamps = new Dictionary<string, DateTime>();
            await _query.ForEachAccountAsync(new[] { account }, async (ctx, _) =>
            {
                var received = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                    .Select(e => new { e.Id, e.IsRead, e.Timestamp })
                    .ToListAsync(ct);
                foreach (var e in received)
                {
                    if (string.IsNullOrEmpty(e.Id)) continue;
                    receivedIds.Add(e.Id);
                    if (e.IsRead) readIds.Add(e.Id);
                    if (e.Timestamp.HasValue) emailTimestamps[e.Id] = e.Timestamp.Value;
                }
            }, ct);

            // With no received mail the account gets an empty row and the event query is skipped.
            if (receivedIds.Count == 0)
            {
                perAccount.Add(ReadPathRow.Empty(account));
                continue;
            }

            // 已读来源 & 用户已读时间戳
            var userReadIds = new HashSet<string>();
            var systemReadIds = new HashSet<string>();
            var userReadDates = new List<(string EmailId, DateTime ReadAt)>();
            await _query.ForEachAccountAsync(new[] { account }, async (ctx, _) =>
            {
                // Events are restricted to this period's received message ids, so reads of older
                // mail are not counted.
                var events = await ctx.ReadTrackingEvents.AsNoTracking()
                    // 排除带 ActionType 的行，避免重复计数
                    .Where(e => e.ActionType == null && e.EmailId != null && receivedIds.Contains(e.EmailId))
                    .Select(e => new { e.EmailId, e.Source, e.ReadAt })
                    .ToListAsync(ct);
                foreach (var ev in events)
                {
                    if (ev.EmailId == null) continue;
                    // Only Source "user" counts as an in-app read; any other source, null
                    // included, is treated as system-marked.
                    if (ev.Source == "user")
                    {
                        userReadIds.Add(ev.EmailId);
                        userReadDates.Add((ev.EmailId, ev.ReadAt));
                    }
                    else
                    {
                        systemReadIds.Add(ev.EmailId);
                    }
                }
            }, ct);

            // 去重：同一邮件只归入一个已读来源（同时进 user+system+others 会双算）
            systemReadIds.ExceptWith(userReadIds);
            // Messages whose read flag is set but have no tracking event of either kind count as
            // read elsewhere.
            var allEventIds = new HashSet<string>(userReadIds);
            allEventIds.UnionWith(systemReadIds);
            var otherReadIds = new HashSet<string>(readIds);
            otherReadIds.ExceptWith(allEventIds);
            int otherRead = otherReadIds.Count;

            // 从收件总数扣除已归类的已读数量，差值归 "others"
            int eventCovered = userReadIds.Count + systemReadIds.Count + otherRead;
            int others = Math.Max(receivedIds.Count - eventCovered, 0);

            // 用户已读时间（按邮件去重取最早一次）
            var perEmailUserRead = new Dictionary<string, DateTime>();
            // Several user read events for one message reduce to the earliest, so latency measures
            // the first open.
            foreach (var (id, at) in userReadDates)
            {
                if (!perEmailUserRead.TryGetValue(id, out var prev) || at < prev)
                    perEmailUserRead[id] = at;
            }
            var durations = new List<double>();
            foreach (var kv in perEmailUserRead)
            {
                // Messages without a timestamp are not measured, and a read time before the
                // message timestamp is dropped rather than counted as negative.
                if (emailTimestamps.TryGetValue(kv.Key, out var emailTime))
                {
                    var minutes = (kv.Value - emailTime).TotalMinutes;
                    if (minutes >= 0) durations.Add(minutes);
                }
            }

            // The buckets are fractions of measured reads. Latencies of 30, 90, 300 and 2000
            // minutes give 0.25 in each bucket (up to 1 h, 1–4 h, 4–24 h, over 24 h) and an
            // average of 605 minutes.
            double n = Math.Max(durations.Count, 1);
            double avg = durations.Count == 0 ? 0 : durations.Sum() / durations.Count;
            double bucket1h = durations.Count == 0 ? 0 : durations.Count(d => d <= 60) / n;
            double bucket4h = durations.Count == 0 ? 0 : durations.Count(d => d > 60 && d <= 240) / n;
            double bucket1d = durations.Count == 0 ? 0 : durations.Count(d => d > 240 && d <= 24 * 60) / n;
            double bucketLt1d = durations.Count == 0 ? 0 : durations.Count(d => d > 24 * 60) / n;

            // 已读时段热力
            var hourRead = new int[24];
            // Indexed by DayOfWeek, so position 0 is Sunday.
            var weekRead = new int[7];
            foreach (var (_, at) in userReadDates)
            {
                var local = InsightPeriod.LocalOf(at);
                hourRead[local.Hour]++;
                weekRead[(int)local.DayOfWeek]++;
            }
            // ArgMax returns the earliest index on ties, so with no events the peak is hour 0 and
            // Sunday.
            int peakHour = ArgMax(hourRead);
            int peakWeekday = ArgMax(weekRead);

            perAccount.Add(new ReadPathRow(
                Email: account,
                TotalReceived: receivedIds.Count,
                AppReadCount: userReadIds.Count,
                SystemMarkedCount: systemReadIds.Count,
                ExternalReadCount: otherRead,
                UnreadCount: others,
                LatencyAvgMinutes: avg,
                LatencyWithin1h: bucket1h,
                LatencyWithin4h: bucket4h,
                LatencyWithin24h: bucket1d,
                LatencyOver24h: bucketLt1d,
                LatencyMeasured: durations.Count,
                PeakHour: peakHour,
                PeakWeekday: peakWeekday,
                AppReadEventCount: userReadDates.Count));
        }

        return new InboundResult(PerAccount: perAccount);
    }

    // ---------- B6 跨表分类占比（all / per-account）----------

    public async Task<CrossTableResult> ComputeCrossTableAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default)
    {
        // 全部账号汇总
        var all = await ComputeCrossDataAsync(accounts, period, ct);

        // The per-account breakdown runs only for two or more accounts, and each one is a separate
        // full query, so every account's mail is read twice in total.
        var perAccount = new List<(string account, CrossTableData data)>();
        if (accounts.Count > 1)
        {
            foreach (var account in accounts)
            {
                var data = await ComputeCrossDataAsync(new[] { account }, period, ct);
                perAccount.Add((account, data));
            }
        }

        return new CrossTableResult(all, perAccount);
    }

    private async Task<CrossTableData> ComputeCrossDataAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        // 行查询只取布尔类目 + from，JSON 过滤器不翻译
        var rows = new List<(bool IsRead, bool IsOutgoing, string EmailAddr, int Hour, DayOfWeek Weekday)>();
        // Rows from all given accounts are merged into one list before grouping.
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var list = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)
                .Select(e => new { e.IsRead, e.IsOutgoing, e.Email, e.Timestamp })
                .ToListAsync(ct);
            foreach (var e in list)
            {
                // A missing timestamp is bucketed as hour 0 on Sunday, as in the activity pass.
                var local = e.Timestamp.HasValue ? InsightPeriod.LocalOf(e.Timestamp.Value) : (DateTime?)null;
                rows.Add((e.IsRead, e.IsOutgoing, (e.Email ?? string.Empty).ToLowerInvariant(),
                    local?.Hour ?? 0, local?.DayOfWeek ?? DayOfWeek.Sunday));
            }
        }, ct);

        // With no mail in the period every breakdown is an empty list, not a zero row.
        int total = rows.Count;
        if (total == 0)
        {
            return new CrossTableData(
                ByCategory: new List<CrossRow>(),
                BySenderType: new List<CrossRow>(),
                ByReadStatus: new List<CrossRow>(),
                ByHourBlock: new List<CrossRow>(),
                ByWeekday: new List<CrossRow>());
        }

        // 1) 未分类（全部邮件一行）
        var uncategorized = GroupCross(rows, total, _ => "insight.mcp.uncategorized");

        // 2) 收件来源（真人 / 自动 / 我发出的）
        var recvSubType = GroupCross(rows, total, r =>
        {
            // Outgoing mail forms its own bucket; incoming mail is split by the sender pattern
            // check, which here uses AutoPatterns rather than AutoPatterns10.
            if (r.IsOutgoing) return "insight.cross.mySentMail";
            return InsightHeuristics.IsAutomatedSender(r.EmailAddr, InsightHeuristics.AutoPatterns)
                ? "insight.cross.autoMail"
                : "insight.cross.human";
        });

        // 3) 已读 X/X · 未读 X/X（仅收件）
        var recvRows = rows.Where(r => !r.IsOutgoing).ToList();
        // Read and unread shares use incoming mail as the denominator: 40 incoming with 30 read
        // give a read row of 0.75.
        var readReceived = GroupCross(recvRows, recvRows.Count, r => r.IsRead ? "insight.cross.read" : "insight.cross.unread");

        // 4) 时段 X/X（本地时间，每 3 小时一段）
        var recvTimeType = OrderedCross(rows, total, r => (r.Hour / 3) * 3, Enumerable.Range(0, 8).Select(i => i * 3),
            block => $"insight.time.hourRange|{block}|{block + 2}");

        // 5) 星期 X/X
        var recvTimeWeekday = OrderedCross(rows, total, r => (int)r.Weekday, WeekdayOrder.Select(d => (int)d),
            wd => WeekdayKey("insight.weekday", (DayOfWeek)wd));

        // Arguments map in order to ByCategory, BySenderType, ByReadStatus, ByHourBlock and
        // ByWeekday.
        return new CrossTableData(uncategorized, recvSubType, readReceived, recvTimeType, recvTimeWeekday);
    }

    /// <summary>
    /// For each key, counts incoming, outgoing and read incoming mail; the read flag is ignored for
    /// outgoing mail.
    /// </summary>
    private static List<CrossRow> GroupCross(
        List<(bool IsRead, bool IsOutgoing, string EmailAddr, int Hour, DayOfWeek Weekday)> source,
        int total,
        Func<(bool IsRead, bool IsOutgoing, string EmailAddr, int Hour, DayOfWeek Weekday), string> keyFn)
    {
        var groups = new Dictionary<string, (int recv, int sent, int read)>();
        foreach (var row in source)
        {
            var key = keyFn(row);
            if (!groups.TryGetValue(key, out var g)) g = (0, 0, 0);
            if (row.IsOutgoing)
            {
                g.sent++;
            }
            else
            {
                g.recv++;
                if (row.IsRead) g.read++;
            }
            groups[key] = g;
        }
        // The share is volume over total: 25 rows in a group out of 100 gives 0.25. The divisor
        // falls back to 1 so an empty source cannot divide by zero.
        int denom = total > 0 ? total : 1;
        // Groups are ordered by total volume, largest first.
        return groups
            .OrderByDescending(kv => kv.Value.recv + kv.Value.sent)
            .Select(kv => new CrossRow(kv.Key, kv.Value.recv, kv.Value.sent, kv.Value.read, (double)(kv.Value.recv + kv.Value.sent) / denom))
            .ToList();
    }

    // 按已知顺序输出有数据的桶
    private static List<CrossRow> OrderedCross(
        List<(bool IsRead, bool IsOutgoing, string EmailAddr, int Hour, DayOfWeek Weekday)> source,
        int total,
        Func<(bool IsRead, bool IsOutgoing, string EmailAddr, int Hour, DayOfWeek Weekday), int> bucketFn,
        IEnumerable<int> order,
        Func<int, string> labelFn)
    {
        // Rows are grouped by their label, then only labels that occurred are output, in the given
        // order. An hour of 14 maps to block 12 and label "insight.time.hourRange|12|14"; blocks
        // with no mail are omitted, unlike BuildHourBlocks.
        var grouped = GroupCross(source, total, r => labelFn(bucketFn(r)));
        var result = new List<CrossRow>();
        foreach (var b in order)
        {
            var label = labelFn(b);
            // Linear search per bucket; there are at most eight buckets.
            var existing = grouped.FirstOrDefault(r => r.LabelKey == label);
            if (existing != null) result.Add(existing);
        }
        return result;
    }

    private static List<string> SplitLower(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new List<string>();
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .Select(s => s.ToLowerInvariant())
                  .ToList();
    }

    /// <summary>
    /// Uses a strict comparison, so on ties the earliest index wins; an all-zero array returns 0.
    /// </summary>
    private static int ArgMax(int[] arr)
    {
        int idx = 0;
        for (int i = 1; i < arr.Length; i++)
        {
            if (arr[i] > arr[idx]) idx = i;
        }
        return idx;
    }

    // ---------- B3 功能使用情况 ----------

    /// <summary>B3 功能使用 — 日历 + AI 提醒</summary>
    public async Task<FeaturesResult> ComputeFeaturesAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default)
    {
        // All calendar events are loaded; the period is applied in memory through StartIn and
        // CreatedIn.
        var all = new List<CalendarFacts>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            foreach (var e in await ctx.CalendarEvents.AsNoTracking().ToListAsync(ct))
            {
                var f = CalendarFacts.Of(e);
                // Events that CalendarFacts cannot describe, and cancelled events, are left out of
                // every count.
                if (f != null && !f.IsCancelled) all.Add(f);
            }
        }, ct);
        var idents = CalendarFacts.InfoMap(_calendars());
        var stats = new List<AccountCalendarStat>();
        // Statistics are grouped by event owner, not by the queried account, and ordered by owner
        // with ordinal comparison.
        foreach (var g in all.GroupBy(f => f.Owner, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            int allAuto = 0, allInP = 0, allInPAuto = 0;
            int invZ = 0, invTn = 0, invTf = 0;
            var items = g.ToList();
            foreach (var f in items)
            {
                // Auto events count toward the totals and period totals but are kept out of the
                // creation/start matrix below.
                bool auto = f.IsAuto(idents);
                if (auto) allAuto++;
                bool s = f.StartIn(period);
                if (s)
                {
                    allInP++;
                    if (auto) allInPAuto++;
                }
                if (auto) continue;
                bool c = f.CreatedIn(period);
                // Matrix cells: created and starting in the period; created in the period but
                // starting outside it; created outside but starting inside. Events that match
                // neither test are not counted in any cell.
                if (c && s) invZ++;
                else if (c) invTn++;
                else if (!c && s) invTf++;
            }
            // Registered counts are totals minus auto events.
            stats.Add(new AccountCalendarStat(
                Email: g.Key,
                TotalAll: items.Count, TotalAuto: allAuto, TotalRegistered: items.Count - allAuto,
                PeriodAll: allInP, PeriodAuto: allInPAuto,
                PeriodRegistered: allInP - allInPAuto,
                CreatedInStartIn: invZ, CreatedInStartOut: invTn, CreatedOutStartIn: invTf));
        }

        // ---------- AI 提醒：已完成 remind_date 的收件 ----------
        var aiItems = new List<FeatureAiAccountItems>();
        foreach (var account in accounts)
        {
            var done = new List<FeatureAiMailItem>();
            await _query.ForEachAccountAsync(new[] { account }, async (ctx, _) =>
            {
                // The substring test in the query is only a prefilter; each Action is then parsed
                // and kept only when remind_date is a completed key.
                var emails = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                    .Where(e => e.Action != null && e.Action.Contains("remind_date"))
                    .Select(e => new { e.Action, e.Sender, e.Email, e.Subject, e.Timestamp })
                    .ToListAsync(ct);
                foreach (var e in emails)
                {
                    if (CompletedActionKeys(e.Action).Contains("remind_date"))
                        done.Add(new FeatureAiMailItem(e.Sender, e.Email, e.Subject, e.Timestamp));
                }
            }, ct);
            // Only accounts with at least one completed reminder are included, and the first item
            // list is always empty.
            if (done.Count > 0)
                aiItems.Add(new FeatureAiAccountItems(account, Array.Empty<FeatureAiMailItem>(), done));
        }

        return new FeaturesResult(stats, aiItems);
    }

    // Action JSON 中已完成的动作键。
    internal static HashSet<string> CompletedActionKeys(string? actionJson) =>
        ActionSnapshot.Of(actionJson).CompletedKeys;

    // ---------- B6 收发总览 ----------

    public async Task<MailOverviewResult> ComputeMailOverviewAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct = default)
    {
        // Each account is queried and counted on its own.
        var list = new List<OverviewAccount>();
        foreach (var account in accounts)
        {
            int received = 0, sent = 0, readCount = 0, afterR = 0, afterS = 0, afterRead = 0;
            int autoTotal = 0, workHours = 0, afterHours = 0;
            var hourDist = new int[24]; var weekdayDist = new int[7];
            // A 7 by 8 grid: rows are DayOfWeek values with Sunday as 0, columns are 3-hour
            // blocks.
            var grid = new int[7][] { new int[8], new int[8], new int[8], new int[8], new int[8], new int[8], new int[8] };
            var autoWd = new int[7]; var autoHb = new int[8];

            await _query.ForEachAccountAsync(new[] { account }, async (ctx, _) =>
            {
                var rows = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)
                    .Select(e => new { e.IsOutgoing, e.IsRead, e.Email, e.Timestamp })
                    .ToListAsync(ct);
                foreach (var e in rows)
                {
                    var local = e.Timestamp.HasValue ? InsightPeriod.LocalOf(e.Timestamp.Value) : (DateTime?)null;
                    int h = local?.Hour ?? 0; var wd = local?.DayOfWeek ?? DayOfWeek.Sunday;
                    // After hours means before 08:00, from 19:00 on, or any time on Saturday or
                    // Sunday: Tuesday at 18:30 is working time, 19:05 is after hours.
                    bool afterHoursMail = h < 8 || h >= 19 || wd == DayOfWeek.Sunday || wd == DayOfWeek.Saturday;
                    // Outgoing mail adds only to the sent and after-hours-sent counts; the
                    // distributions, grid and work/after-hours split below cover incoming mail
                    // only.
                    if (e.IsOutgoing) { sent++; if (afterHoursMail) afterS++; }
                    else
                    {
                        received++; if (e.IsRead) readCount++;
                        if (afterHoursMail) { afterR++; if (e.IsRead) afterRead++; afterHours++; } else workHours++;
                        // h / 3 maps hours 0–23 to blocks 0–7; Math.Min caps the index at the last
                        // column.
                        hourDist[h]++; weekdayDist[(int)wd]++; grid[(int)wd][Math.Min(h / 3, 7)]++;
                        if (InsightHeuristics.IsAutomatedSender(e.Email, InsightHeuristics.AutoPatterns10))
                        {
                            autoTotal++; autoWd[(int)wd]++; autoHb[Math.Min(h / 3, 7)]++;
                        }
                    }
                }
            }, ct);

            // The total passed here is received plus sent.
            list.Add(new OverviewAccount(account, received, sent, readCount, afterR, afterS, afterRead,
                hourDist, weekdayDist, received + sent, autoTotal, autoWd, autoHb, grid, workHours, afterHours));
        }
        return new MailOverviewResult(list);
    }
}
