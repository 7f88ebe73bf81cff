/*
 * Computes recipient-group insights over a set of mail accounts and returns each result as an
 * encoded JSON string. ComputeAsync picks one of four routines by section type. Each routine walks
 * the emails in the period through InsightQuery.ForEachAccountAsync, adds into counters and
 * frequency dictionaries captured by the callback, then builds a data object. Groups and
 * candidates are keyed by their lowercased addresses, sorted ordinally and joined with '|', so the
 * same set of people gets one key whatever order the headers list them in. Display names are read
 * afterwards from each account's contact store and attached only when the output is built.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;
using Lanrera.Windows.Models.NetworkCanvas;

using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

public sealed class RecipientGroupCalculator {
    /// <summary>
    /// Caps the recipient count for which AddPairs lists pairs; n recipients give n(n-1)/2 pairs,
    /// so 20 recipients give 190 pairs and a larger list adds none.
    /// </summary>
    private const int MaxRecipientsForPairs = 20;
    /// <summary>
    /// Minimum number of emails a group, pair or recommendation needs before it is reported.
    /// </summary>
    private const int MinFrequency = 2;
    /// <summary>
    /// Maximum number of groups, pairs or recommendations kept after sorting by frequency.
    /// </summary>
    private const int TopLimit = 20;

    private readonly InsightQuery _query;
    private readonly PersistenceController _persistence;

    public RecipientGroupCalculator(InsightQuery query, PersistenceController persistence) {
        _query = query;
        _persistence = persistence;
    }

    /// <summary>
    /// Selects the routine for the section type; any other type throws through
    /// InsightError.NotImplemented, so callers must pass one of the four recipient-group types.
    /// </summary>
    public async Task<string> ComputeAsync(
        InsightSectionType type,
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct) {
        return type switch {
            InsightSectionType.RecipientGroupOutbound => await ComputeOutboundAsync(accounts, period, ct),
            InsightSectionType.RecipientGroupInbound => await ComputeInboundAsync(accounts, period, ct),
            InsightSectionType.RecipientGroupShared => await ComputeSharedAsync(accounts, period, ct),
            InsightSectionType.NetworkGroupRecommendation => await ComputeGroupRecommendationAsync(accounts, period, ct),
            _ => throw InsightError.NotImplemented(type)
        };
    }

    // -----------------------------------------------------------
    // RecipientGroupOutbound
    // -----------------------------------------------------------

    private async Task<string> ComputeOutboundAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct) {
        // Own addresses are lowercased so they can be removed from the lowercased recipient sets
        // below.
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();
        var totalSent = 0;
        var totalRecipientSum = 0;
        var multiRecipientCount = 0;
        var ccUsageCount = 0;
        var bccUsageCount = 0;
        // groupFreq counts emails per exact recipient set, groupMembers keeps the sorted member
        // list for each key so it never has to be split back apart, and pairFreq counts every
        // two-person combination.
        var groupFreq = new Dictionary<string, int>();
        var pairFreq = new Dictionary<string, int>();
        var groupMembers = new Dictionary<string, List<string>>();

        // The counters live outside the callback, so everything it processes adds into one set of
        // totals rather than one set per account.
        await _query.ForEachAccountAsync(accounts, async (ctx, _) => {
            var emails = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)).ToListAsync(ct);

            foreach (var e in emails) {
                var to = e.ToAddresses();
                var cc = e.CcAddresses();
                var bcc = e.BccAddresses();
                // Exclude account's own addresses
                var allRecipients = to.Concat(cc).Concat(bcc).Select(s => s.ToLowerInvariant()).ToHashSet();
                // Because this is a set, an address that appears in both To and Cc, or differs
                // only in case, counts once.
                allRecipients.ExceptWith(myAccounts);

                // An email addressed only to the user's own accounts is empty here and is left out
                // of every statistic, including TotalSent.
                if (allRecipients.Count == 0) continue;
                totalSent++;
                totalRecipientSum += allRecipients.Count;

                if (allRecipients.Count >= 2) multiRecipientCount++;
                // These checks read the raw Cc and Bcc lists, so an email whose Cc holds only the
                // user's own account still counts as using Cc.
                if (cc.Count > 0) ccUsageCount++;
                if (bcc.Count > 0) bccUsageCount++;

                // Build group key for 2+ recipients
                if (allRecipients.Count >= 2) {
                    // The ordinal sort makes the key independent of header order: recipients c, a,
                    // b give the key "a|b|c", the same key as a later email to b, a, c.
                    var sorted = allRecipients.OrderBy(s => s, StringComparer.Ordinal).ToList();
                    var key = string.Join("|", sorted);
                    groupFreq[key] = groupFreq.GetValueOrDefault(key) + 1;
                    // TryAdd keeps the first list stored for a key; any later list for that key is
                    // identical, since the key is built from the list.
                    groupMembers.TryAdd(key, sorted);

                    // Pairs
                    AddPairs(pairFreq, sorted);
                }
            }
        }, ct);

        // Get display names from contact DB
        var nameMap = await BuildNameMapAsync(accounts, ct);

        // Outbound passes no known-contact set, so every outbound group reports IsKnownGroup as
        // false.
        var topGroups = BuildTopGroups(groupFreq, groupMembers, nameMap, null);
        var topPairs = BuildTopPairs(pairFreq, nameMap);

        // Ratios fall back to zero when nothing was sent; for example, 4 multi-recipient emails
        // out of 10 give 0.4, and 25 recipients over 10 emails give an average of 2.5.
        var data = new RecipientGroupOutboundData {
            TotalSent = totalSent,
            MultiRecipientCount = multiRecipientCount,
            MultiRecipientRatio = totalSent > 0 ? (double)multiRecipientCount / totalSent : 0,
            AvgRecipients = totalSent > 0 ? (double)totalRecipientSum / totalSent : 0,
            CcUsageCount = ccUsageCount,
            BccUsageCount = bccUsageCount,
            TopGroups = topGroups,
            TopPairs = topPairs
        };

        return InsightJson.Encode(data);
    }

    // -----------------------------------------------------------
    // RecipientGroupInbound
    // -----------------------------------------------------------

    private async Task<string> ComputeInboundAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct) {
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();
        // Loaded before the scan and used only to flag top groups whose members are all in a
        // contact store.
        var knownEmails = await BuildKnownEmailsAsync(accounts, ct);
        var totalReceived = 0;
        var multiRecipientCount = 0;
        var groupFreq = new Dictionary<string, int>();
        var pairFreq = new Dictionary<string, int>();
        var groupMembers = new Dictionary<string, List<string>>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) => {
            var emails = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period)).ToListAsync(ct);

            foreach (var e in emails) {
                var to = e.ToAddresses();
                var cc = e.CcAddresses();
                // Bcc is not read for incoming mail; only To and Cc make up the recipient set.
                var allRecipients = to.Concat(cc).Select(s => s.ToLowerInvariant()).ToHashSet();
                allRecipients.ExceptWith(myAccounts);

                if (allRecipients.Count == 0) continue;
                totalReceived++;
                // This counter rises only for emails that still have two or more recipients
                // after the user's own accounts are removed.
                if (allRecipients.Count >= 2) multiRecipientCount++;

                var sorted = allRecipients.OrderBy(s => s, StringComparer.Ordinal).ToList();

                if (allRecipients.Count >= 2) {
                    var key = string.Join("|", sorted);
                    groupFreq[key] = groupFreq.GetValueOrDefault(key) + 1;
                    groupMembers.TryAdd(key, sorted);
                }

                // Pairs (for anyone with 2+)
                if (sorted.Count >= 2) {
                    AddPairs(pairFreq, sorted);
                }
            }
        }, ct);

        var nameMap = await BuildNameMapAsync(accounts, ct);

        // Passing the contact set lets BuildTopGroups mark a group as known when all of its
        // members are contacts.
        var topGroups = BuildTopGroups(groupFreq, groupMembers, nameMap, knownEmails);
        var topPairs = BuildTopPairs(pairFreq, nameMap);

        // Known groups are a subset of the top groups, so they are also capped at TopLimit and
        // need at least MinFrequency emails.
        var knownContactGroups = topGroups.Where(g => g.IsKnownGroup).ToList();

        var data = new RecipientGroupInboundData {
            TotalReceived = totalReceived,
            MultiRecipientCount = multiRecipientCount,
            MultiRecipientRatio = totalReceived > 0 ? (double)multiRecipientCount / totalReceived : 0,
            TopGroups = topGroups,
            TopPairs = topPairs,
            KnownContactGroups = knownContactGroups
        };

        return InsightJson.Encode(data);
    }

    // -----------------------------------------------------------
    // RecipientGroupShared (Forward chains)
    // -----------------------------------------------------------

    // Matches "From: Name <email@example.com>" or "From: email@example.com"
    // in forwarded messages (Gmail, Outlook, Apple Mail style headers).
    private static readonly Regex BodyFromRegex = new(
        @"From:\s*(?:(.+?)\s*<(\S+@\S+)>|(\S+@\S+))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Forward-type delimiters, ordered by priority (first match wins).
    private static readonly string[] ForwardDelimiters = {
        "---------- Forwarded message",
        "-----Original Message",
        "Begin forwarded message",
        "-------- Forwarded message",
    };

    /// <summary>
    /// Collects forwarded emails, both sent and received, with their original sender, then tallies
    /// who forwards to the user and whom the user forwards to. An email counts as a forward only
    /// when its subject passes InsightHeuristics.IsForwardSubject.
    /// </summary>
    private async Task<string> ComputeSharedAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct) {
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();
        var sentItems = new List<ForwardShareItem>();
        var receivedItems = new List<ForwardShareItem>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) => {
            // Bodies are included because the second strategy reads the message text.
            var emails = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period).Include(e => e.Body).ToListAsync(ct);

            // Build ThreadID lookup for nested forward resolution
            var byThread = new Dictionary<long, List<EmailEntity>>();
            // A ThreadID of 0 marks an email with no thread, so such emails are left out of the
            // lookup and skip the thread strategy.
            foreach (var e in emails.Where(e => e.ThreadID != 0)) {
                if (!byThread.TryGetValue(e.ThreadID, out var list))
                    byThread[e.ThreadID] = list = [];
                list.Add(e);
            }

            foreach (var email in emails) {
                var subject = email.Subject ?? "";
                if (!InsightHeuristics.IsForwardSubject(subject)) continue;

                var header = email.HeaderInfo();

                // Strategy 1: Thread prior email sender
                string? originalSenderName = null;
                string? originalSenderEmail = null;
                if (email.ThreadID != 0 && byThread.TryGetValue(email.ThreadID, out var threadEmails)) {
                    // Takes the earliest incoming email in the same thread other than this one; an
                    // email with no timestamp sorts as DateTime.MinValue and so is picked first.
                    var prior = threadEmails
                        .Where(m => m.Id != email.Id && !m.IsOutgoing)
                        .OrderBy(m => m.Timestamp ?? DateTime.MinValue)
                        .FirstOrDefault();
                    if (prior != null) {
                        originalSenderName = prior.FromName();
                        originalSenderEmail = prior.SafeSenderEmail();
                    }
                }

                // Strategy 2: Body "From:" regex for received forwards
                if (originalSenderEmail == null) {
                    // Reached whenever no thread sender address was found, including when the
                    // thread email's SafeSenderEmail returned null.
                    var body = email.GetPlainBody();
                    if (string.IsNullOrEmpty(body)) {
                        // With no plain body, the HTML body is flattened: the three br spellings
                        // become newlines and every tag is then stripped, so the regex's lazy name
                        // match, which cannot cross a newline, stays on the From line.
                        var html = email.GetHtmlBody();
                        if (!string.IsNullOrEmpty(html))
                            body = Regex.Replace(html
                                .Replace("<br>", "\n", StringComparison.OrdinalIgnoreCase)
                                .Replace("<br/>", "\n", StringComparison.OrdinalIgnoreCase)
                                .Replace("<br />", "\n", StringComparison.OrdinalIgnoreCase),
                                "<[^>]+>", "");
                    }

                    var match = ParseOriginalSender(body);
                    if (match.HasValue) {
                        (originalSenderName, originalSenderEmail) = match.Value;
                    }
                }

                // When the original sender is one of the user's own accounts, its name is replaced
                // by a localized label and the address is kept.
                if (originalSenderEmail != null && myAccounts.Contains(originalSenderEmail.ToLowerInvariant())) {
                    originalSenderName = InsightLocalizer.L("insight.myAccountParen");
                }

                if (email.IsOutgoing) {
                    // Sent forward: user forwarded to someone
                    var allRecipients = new List<EmailHeaderInfo.Address>();
                    if (header != null) {
                        allRecipients.AddRange(header.To);
                        allRecipients.AddRange(header.Cc);
                    }
                    // Own addresses are dropped case-insensitively; a forward with no other To or
                    // Cc recipient, or with no parsed header, is not recorded.
                    var filtered = allRecipients.Where(a => !myAccounts.Contains(a.Mailbox.ToLowerInvariant())).ToList();
                    if (filtered.Count == 0) continue;

                    sentItems.Add(new ForwardShareItem {
                        Subject = subject,
                        OriginalSenderName = originalSenderName,
                        OriginalSenderEmail = originalSenderEmail,
                        Recipients = filtered.Select(a => new GroupMember { Name = a.DisplayName, Email = a.Mailbox }).ToList(),
                        AccountEmail = email.AccountEmail,
                        Timestamp = email.Timestamp ?? DateTime.MinValue
                    });
                } else {
                    // Received forward: someone forwarded to the user
                    receivedItems.Add(new ForwardShareItem {
                        Subject = subject,
                        OriginalSenderName = originalSenderName,
                        OriginalSenderEmail = originalSenderEmail,
                        ForwarderName = email.FromName(),
                        ForwarderEmail = email.SafeSenderEmail(),
                        Recipients = [],
                        AccountEmail = email.AccountEmail,
                        Timestamp = email.Timestamp ?? DateTime.MinValue
                    });
                }
            }
        }, ct);

        // Items are sorted newest first; items without a timestamp were given DateTime.MinValue
        // and so end up last.
        sentItems.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
        receivedItems.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

        // Aggregate top forwarders and forward targets from received items
        var forwarderFreq = new Dictionary<string, (string Name, int Count)>();
        // Keys are lowercased addresses; forwards whose sender address is null are not counted.
        foreach (var item in receivedItems) {
            if (item.ForwarderEmail == null) continue;
            var key = item.ForwarderEmail.ToLowerInvariant();
            // The tuple is a value type, so the updated copy must be written back below; the first
            // non-null name seen for an address is kept.
            var val = forwarderFreq.TryGetValue(key, out var v) ? v : (Name: item.ForwarderName, Count: 0);
            val.Count++;
            if (val.Name == null) val.Name = item.ForwarderName;
            forwarderFreq[key] = val;
        }
        var topForwarders = forwarderFreq
            .Select(kv => new ForwardContactSummary { Name = kv.Value.Name, Email = kv.Key, Count = kv.Value.Count })
            .OrderByDescending(s => s.Count)
            .ToList();

        // Aggregate forward targets from sent items (recipients of forwarded messages)
        var targetFreq = new Dictionary<string, (string Name, int Count)>();
        // Each recipient of a sent forward counts once per forward, so forwarding one message to
        // three people adds one to each of three targets.
        foreach (var item in sentItems) {
            foreach (var member in item.Recipients) {
                var key = member.Email.ToLowerInvariant();
                var val = targetFreq.TryGetValue(key, out var v) ? v : (Name: member.Name, Count: 0);
                val.Count++;
                if (val.Name == null) val.Name = member.Name;
                targetFreq[key] = val;
            }
        }
        var topForwardTargets = targetFreq
            .Select(kv => new ForwardContactSummary { Name = kv.Value.Name, Email = kv.Key, Count = kv.Value.Count })
            .OrderByDescending(s => s.Count)
            .ToList();

        // The summaries are cut to ten entries, but every sent and received item is returned in
        // full.
        var data = new RecipientGroupSharedData {
            TotalForwardedSent = sentItems.Count,
            TotalForwardedReceived = receivedItems.Count,
            TopForwarders = topForwarders.Take(10).ToList(),
            TopForwardTargets = topForwardTargets.Take(10).ToList(),
            SentItems = sentItems,
            ReceivedItems = receivedItems
        };

        return InsightJson.Encode(data);
    }

    /// <summary>
    /// Detects inline forwarded content and parses the original sender
    /// from the "From:" header in the forwarded message body.
    /// Returns (Name, Email) or null if no forwarded content detected.
    /// </summary>
    private static (string? Name, string Email)? ParseOriginalSender(string body) {
        if (string.IsNullOrEmpty(body)) return null;

        // Find the first matching forward delimiter, in priority order
        int delimIdx = -1;
        // Delimiters are tried in array order, and the first one present anywhere in the body wins
        // even if another appears earlier in the text; the search ignores case.
        foreach (var delim in ForwardDelimiters) {
            var idx = body.IndexOf(delim, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0) {
                // The search starts after the delimiter text, so a From line above the forwarded
                // block is not used.
                delimIdx = idx + delim.Length;
                break;
            }
        }
        if (delimIdx < 0) return null;

        var afterDelim = body[delimIdx..];
        // The first alternative needs a name followed by an address in angle brackets; the second
        // takes a bare address. Only the first From after the delimiter is used.
        var fromMatch = BodyFromRegex.Match(afterDelim);
        if (!fromMatch.Success) return null;

        // Name + Email form: groups 1 (name) and 2 (email)
        if (fromMatch.Groups[2].Success) {
            // For "From: Support Team <address>", group 1 gives the trimmed name "Support Team"
            // and group 2 the address; the bare form returns a null name instead.
            var name = fromMatch.Groups[1].Success ? fromMatch.Groups[1].Value.Trim() : null;
            var email = fromMatch.Groups[2].Value.Trim();
            return (name, email);
        }

        // Email-only form: group 3
        if (fromMatch.Groups[3].Success) {
            var email = fromMatch.Groups[3].Value.Trim();
            return (null, email);
        }

        return null;
    }

    // -----------------------------------------------------------
    // NetworkGroupRecommendation
    // -----------------------------------------------------------

    private async Task<string> ComputeGroupRecommendationAsync(
        IReadOnlyList<string> accounts,
        InsightPeriod period,
        CancellationToken ct) {
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();
        // Candidates are keyed like groups, by the sorted address set; each entry keeps the member
        // list, the distinct reasons seen, up to three subjects, and the number of emails that
        // produced the key under any reason.
        var candidates = new Dictionary<string, (List<string> Members, HashSet<string> Reasons, List<string> Subjects, int Count)>();

        await _query.ForEachAccountAsync(accounts, async (ctx, _) => {
            // Every email in the period is scanned, outgoing and incoming alike.
            var emails = await InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period).ToListAsync(ct);

            // Detection 1: Same recipients sent to (outbound)
            foreach (var e in emails) {
                var header = e.HeaderInfo();
                var subject = e.Subject ?? "";

                List<string> outRecipients;
                if (e.IsOutgoing) {
                    var allOut = new List<EmailHeaderInfo.Address>();
                    if (header != null) { allOut.AddRange(header.To); allOut.AddRange(header.Cc); allOut.AddRange(header.Bcc); }
                    // Outgoing emails use To, Cc and Bcc, minus the user's own accounts.
                    outRecipients = allOut.Select(n => n.Mailbox.ToLowerInvariant())
                        .Where(m => !myAccounts.Contains(m))
                        .ToList();
                    AddCandidate(outRecipients, InsightLocalizer.L("insight.card.reason.multiSend"), subject);
                } else {
                    // Same recipients received (inbound)
                    var allRecips = new List<EmailHeaderInfo.Address>();
                    if (header != null) { allRecips.AddRange(header.To); allRecips.AddRange(header.Cc); }
                    // Incoming emails use To and Cc only.
                    var recips = allRecips.Select(o => o.Mailbox.ToLowerInvariant())
                        .Where(m => !myAccounts.Contains(m))
                        .ToList();
                    AddCandidate(recips, InsightLocalizer.L("insight.card.reason.multiRecv"), subject);

                    // Forwarded shared email
                    if (InsightHeuristics.IsForwardSubject(subject)) {
                        // A forward also adds a candidate made of its sender plus the other
                        // recipients, so one incoming forward can raise two candidates: the
                        // recipient set, and the sender-plus-recipients set.
                        var sender = e.SafeSenderEmail();
                        if (sender != null && !myAccounts.Contains(sender)) {
                            var forwarder = new List<string> { sender };
                            forwarder.AddRange(recips);
                            AddCandidate(forwarder, InsightLocalizer.L("insight.card.reason.shared"), subject);
                        }
                    }
                }
            }
        }, ct);

        var nameMap = await BuildNameMapAsync(accounts, ct);
        // A candidate needs at least MinFrequency emails and two distinct members; a list like x,
        // x passes the length check in AddCandidate but collapses to one member after
        // de-duplication, and it is dropped here.
        var recommendations = candidates.Values
            .Where(c => c.Count >= MinFrequency && c.Members.Count >= 2)
            .OrderByDescending(c => c.Count)
            .Take(TopLimit)
            .Select(c => new NetworkGroupRecommendationData.GroupRecommendation {
                Members = c.Members.Select(e => new GroupMember { Name = nameMap.GetValueOrDefault(e), Email = e }).ToList(),
                Reason = string.Join(", ", c.Reasons.OrderBy(r => r)),
                RelatedSubject = c.Subjects.FirstOrDefault(),
                Count = c.Count
            })
            .ToList();

        var data = new NetworkGroupRecommendationData {
            Recommendations = recommendations
        };

        return InsightJson.Encode(data);

        // Local helper to add a candidate
        void AddCandidate(IReadOnlyList<string> members, string reason, string subject) {
            // The length check runs before de-duplication, so a list made only of duplicates still
            // gets through and is filtered out later. This local function is declared after the
            // return but is callable from the callback above, and it updates the captured
            // candidates dictionary.
            if (members.Count < 2) return;
            var sorted = members.ToHashSet().OrderBy(s => s, StringComparer.Ordinal).ToList();
            var key = string.Join("|", sorted);
            // New entries start with a count of zero. Reasons and Subjects are reference types and
            // are updated in place, but Count lives in the tuple copy, so the entry is stored back
            // afterwards.
            var c = candidates.TryGetValue(key, out var existing) ? existing : (Members: sorted, Reasons: new HashSet<string>(), Subjects: new List<string>(), Count: 0);
            c.Reasons.Add(reason);
            c.Count++;
            // Only the first three subjects are kept.
            if (c.Subjects.Count < 3) c.Subjects.Add(subject);
            candidates[key] = c;
        }
    }

    // -----------------------------------------------------------
    // Shared helpers
    // -----------------------------------------------------------

    private static void AddPairs(Dictionary<string, int> pairFreq, List<string> sorted) {
        // Limit to 20 emails to avoid O(n²) explosion
        if (sorted.Count > MaxRecipientsForPairs) return;
        // Expects a sorted list, so each pair key has the smaller address first; for a, b, c this
        // counts "a|b", "a|c" and "b|c" once each.
        for (var i = 0; i < sorted.Count; i++)
            for (var j = i + 1; j < sorted.Count; j++) {
                var pk = sorted[i] + "|" + sorted[j];
                pairFreq[pk] = pairFreq.GetValueOrDefault(pk) + 1;
            }
    }

    private async Task<Dictionary<string, string>> BuildNameMapAsync(
        IReadOnlyList<string> accounts, CancellationToken ct) {
        // Keys are lowercased addresses and the comparer ignores case; TryAdd keeps the name from
        // the first account that has one, and contacts without a primary address share the empty
        // key.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in accounts) {
            // Each account has its own store; the context is disposed after its query.
            var ctx = _persistence.OpenStoreFor(a).Create();
            await using (ctx) {
                var named = await ctx.NetworkContacts.AsNoTracking()
                    .Where(c => c.DisplayName != null && c.DisplayName != "")
                    .Select(c => new { c.PrimaryEmail, c.DisplayName })
                    .ToListAsync(ct);
                foreach (var b in named)
                    map.TryAdd((b.PrimaryEmail ?? "").ToLowerInvariant(), b.DisplayName!);
            }
        }
        return map;
    }

    private async Task<HashSet<string>> BuildKnownEmailsAsync(
        IReadOnlyList<string> accounts, CancellationToken ct) {
        // Null primary addresses become the empty string; the set ignores case.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in accounts) {
            var ctx = _persistence.OpenStoreFor(a).Create();
            await using (ctx) {
                var emails = await ctx.NetworkContacts.AsNoTracking().Select(c => c.PrimaryEmail).ToListAsync(ct);
                foreach (var e in emails)
                    set.Add((e ?? "").ToLowerInvariant());
            }
        }
        return set;
    }

    /// <summary>
    /// Keeps groups seen at least MinFrequency times, orders them by count descending and takes
    /// TopLimit before building the members with display names; a member missing from the name map
    /// gets a null name.
    /// </summary>
    private static List<RecipientGroup> BuildTopGroups(
        Dictionary<string, int> groupFreq,
        Dictionary<string, List<string>> groupMembers,
        Dictionary<string, string> nameMap,
        HashSet<string>? knownEmails) {
        return groupFreq
            .Where(kv => kv.Value >= MinFrequency)
            .OrderByDescending(kv => kv.Value)
            .Take(TopLimit)
            .Where(kv => groupMembers.ContainsKey(kv.Key))
            .Select(kv => {
                var members = groupMembers[kv.Key];
                var groupMembersList = members.Select(e => new GroupMember {
                    Name = nameMap.GetValueOrDefault(e),
                    Email = e
                }).ToList();

                // A group is known only if a contact set was given and each member address is in
                // it; all member addresses are already lowercased.
                bool isKnown = knownEmails != null && members.All(knownEmails.Contains);

                return new RecipientGroup {
                    Members = groupMembersList,
                    EmailCount = kv.Value,
                    IsKnownGroup = isKnown
                };
            })
            .ToList();
    }

    /// <summary>
    /// Applies the same ranking as for groups to the pair counts, then splits each key back into
    /// its two addresses.
    /// </summary>
    private static List<RecipientPair> BuildTopPairs(
        Dictionary<string, int> pairFreq,
        Dictionary<string, string> nameMap) {
        return pairFreq
            .Where(kv => kv.Value >= MinFrequency)
            .OrderByDescending(kv => kv.Value)
            .Take(TopLimit)
            .Select(kv => {
                var parts = kv.Key.Split('|');
                // An address containing '|' splits into more than two parts; such a pair is
                // dropped, so fewer than TopLimit pairs may be returned.
                if (parts.Length != 2) return null;
                return new RecipientPair {
                    Member1 = new GroupMember { Name = nameMap.GetValueOrDefault(parts[0]), Email = parts[0] },
                    Member2 = new GroupMember { Name = nameMap.GetValueOrDefault(parts[1]), Email = parts[1] },
                    EmailCount = kv.Value
                };
            })
            .Where(p => p != null)
            .ToList()!;
    }
}
