/*
 * Builds a JSON summary of one period's mail activity across the given accounts. It covers sent,
 * reply, forward, self-send, received and automated counts, the previous period's sent total, and
 * a ranked list of per-contact trends. Five ForEachAccountAsync passes add into local counters and
 * dictionaries that the lambdas capture. The contact-lookup pass must run after the per-contact
 * pass, because it queries only the mailboxes that pass collected. Contacts are then split into
 * new or existing by FirstSeenAt against the period start, sorted, and encoded with InsightJson.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Models.NetworkCanvas;

namespace Lanrera.Windows.Insights;

public sealed class ReplyIntensityCalculator
{
    private readonly InsightQuery _query;
    private readonly PersistenceController _persistence;

    public ReplyIntensityCalculator(InsightQuery query, PersistenceController persistence)
    {
        _query = query;
        _persistence = persistence;
    }

    /// <summary>
    /// limit caps only the Contacts list. Every aggregate count covers all contacts and mails, not
    /// just the returned ones.
    /// </summary>
    public async Task<string?> ComputeAsync(IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        // Recipients and mailboxes are lowercased before lookup in this set, so own-account
        // matching ignores case. Accounts that differ only by case collapse into one entry.
        var myAccounts = accounts.Select(a => a.ToLowerInvariant()).ToHashSet();
        var emailTotalSent = 0;
        var emailReplyCount = 0;
        var emailForwardCount = 0;
        var communicationCount = 0;
        var selfSendCount = 0;
        var selfSendTargets = new HashSet<string>();
        var commReplyCount = 0;
        var commForwardCount = 0;
        var emailTotalReceived = 0;
        var emailAutomatedCount = 0;

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            // Only sender addresses are loaded. HumanCount is later derived as TotalReceived minus
            // AutomatedCount rather than counted directly.
            var allReceived = await InsightQuery.Incoming(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .Select(e => e.Email)
                .ToListAsync(ct);
            emailTotalReceived += allReceived.Count;
            emailAutomatedCount += allReceived.Count(s => InsightHeuristics.IsAutomatedSender(s, InsightHeuristics.AutoPatterns10));
        }, ct);

        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var sent = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .ToListAsync(ct);
            foreach (var mail in sent)
            {
                emailTotalSent++;

                // A mail can be both a reply and a forward. NewMailCount is computed as TotalSent
                // minus ReplyCount, so forwards that are not replies fall into NewMailCount.
                var isReply = InsightHeuristics.IsReply(mail);
                if (isReply)
                {
                    emailReplyCount++;
                }

                var isForward = InsightHeuristics.IsForwardSubject(mail.Subject);
                if (isForward)
                {
                    emailForwardCount++;
                }

                // With an empty account set, the mail still counts toward the totals above but
                // toward neither the self-send nor the communication bucket.
                if (myAccounts.Count <= 0)
                {
                    continue;
                }

                var recipients = (mail.ToRecipients ?? "")
                    .ToLowerInvariant()
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList();

                // A null or empty recipient list fails the Count check, so such a mail counts as
                // communication, not as a self-send.
                if (recipients.Count > 0 && recipients.All(r => myAccounts.Contains(r)))
                {
                    selfSendCount++;
                    foreach (var recipient in recipients)
                    {
                        selfSendTargets.Add(recipient);
                    }
                }
                else
                {
                    communicationCount++;
                    if (isReply)
                    {
                        commReplyCount++;
                    }
                    if (isForward)
                    {
                        commForwardCount++;
                    }
                }
            }
        }, ct);

        // Only the sent count of the previous period is needed, for comparison in PrevTotalSent.
        var prev = period.PreviousPeriod();
        var emailPrevTotalSent = 0;
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var count = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), prev))
                .CountAsync(ct);
            emailPrevTotalSent += count;
        }, ct);

        // The key is the lowercase mailbox. Name keeps the first non-empty display name seen
        // across all mails and accounts.
        var contactCountMap = new Dictionary<string, (int Total, int Reply, string? Name)>();
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var sent = await InsightQuery.Outgoing(InsightQuery.InPeriod(ctx.Emails.AsNoTracking(), period))
                .ToListAsync(ct);

            foreach (var mail in sent)
            {
                // This pass uses the parsed To, Cc and Bcc headers rather than ToRecipients, so
                // Bcc recipients count here. A mail without header info has no recipients and is
                // skipped.
                var header = mail.HeaderInfo();
                var to = new List<EmailHeaderInfo.Address>();
                if (header != null)
                {
                    to.AddRange(header.To);
                    to.AddRange(header.Cc);
                    to.AddRange(header.Bcc);
                }

                var toFiltered = to.Where(a => !myAccounts.Contains(a.Mailbox.ToLowerInvariant())).ToList();
                if (toFiltered.Count == 0)
                {
                    continue;
                }

                var isReply = InsightHeuristics.IsReply(mail);
                foreach (var addr in toFiltered)
                {
                    var key = addr.Mailbox.ToLowerInvariant();
                    // The tuple is a value type, so entry is a copy. It has to be written back
                    // into the map after the updates below.
                    var entry = contactCountMap.TryGetValue(key, out var existing)
                        ? existing
                        : (Total: 0, Reply: 0, Name: (string?)null);
                    // For example, a contact addressed in 3 sent mails, one of them a reply, ends
                    // with Total 3 and Reply 1, which later gives NewMailCount 2.
                    entry.Total++;
                    if (isReply)
                    {
                        entry.Reply++;
                    }
                    if (entry.Name == null && !string.IsNullOrEmpty(addr.DisplayName))
                    {
                        entry.Name = addr.DisplayName;
                    }
                    contactCountMap[key] = entry;
                }
            }
        }, ct);

        var contactMap = new Dictionary<string, NetworkContactEntity>(StringComparer.OrdinalIgnoreCase);
        await _query.ForEachAccountAsync(accounts, async (ctx, _) =>
        {
            var keys = contactCountMap.Keys.ToList();
            var relevant = await ctx.NetworkContacts.AsNoTracking()
                .Where(c => keys.Contains(c.PrimaryEmail))
                .ToListAsync(ct);
            foreach (var c in relevant)
            {
                // TryAdd keeps the entity from the first account that returns it when several
                // accounts hold the same contact.
                contactMap.TryAdd(c.PrimaryEmail.ToLowerInvariant(), c);
            }
        }, ct);

        var existingEmails = new HashSet<string>();
        var newEmails = new HashSet<string>();
        var contacts = new List<MailActivityTrendData.ContactTrend>();

        foreach (var (email, counts) in contactCountMap)
        {
            var contactEntry = contactMap.GetValueOrDefault(email);
            // A mailbox with no stored contact entity counts as existing, not new.
            var isNewContact = contactEntry != null && contactEntry.FirstSeenAt >= period.StartUtc;

            // A display name taken from the headers wins over the stored one.
            var displayName = counts.Name ?? contactEntry?.DisplayName;

            if (isNewContact)
            {
                newEmails.Add(email);
            }
            else
            {
                existingEmails.Add(email);
            }

            contacts.Add(new MailActivityTrendData.ContactTrend
            {
                Email = email,
                Name = displayName,
                ReplyCount = counts.Reply,
                NewMailCount = Math.Max(0, counts.Total - counts.Reply),
                IsNewContact = isNewContact
            });
        }

        // ReplyCount plus NewMailCount equals the contact's Total, so contacts are ranked by mails
        // sent to them. A limit of zero or less yields an empty list.
        var topContacts = contacts
            .OrderByDescending(i => i.ReplyCount + i.NewMailCount)
            .Take(limit)
            .ToList();

        return InsightJson.Encode(new MailActivityTrendData
        {
            TotalSent = emailTotalSent,
            ReplyCount = emailReplyCount,
            NewMailCount = emailTotalSent - emailReplyCount,
            ForwardCount = emailForwardCount,
            PrevTotalSent = emailPrevTotalSent,
            ToExistingCount = existingEmails.Count,
            ToNewContactCount = newEmails.Count,
            CommunicationCount = communicationCount,
            SelfSendCount = selfSendCount,
            SelfSendAccountCount = selfSendTargets.Count,
            CommReplyCount = commReplyCount,
            CommForwardCount = commForwardCount,
            TotalReceived = emailTotalReceived,
            AutomatedCount = emailAutomatedCount,
            HumanCount = emailTotalReceived - emailAutomatedCount,
            Contacts = topContacts
        });
    }
}
