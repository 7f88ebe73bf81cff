/*
 * Builds JSON insight payloads about email contacts for a requested section type. For each account
 * it opens a separate store, reads daily contact metrics, interactions, email subjects or
 * contacts, and merges the results across accounts by lowercased primary email before ranking and
 * encoding with InsightJson. Most sections share AggregateAsync, which sums received and sent
 * counts per email over a time window. The new-contact and fading-contact sections instead query
 * interactions and contacts directly. Each store context is created and disposed within a single
 * loop iteration.
 */
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Models.NetworkCanvas;

namespace Lanrera.Windows.Insights;

public sealed class ContactCalculator
{
    /// <summary>
    /// Opens a per-account data store on demand; no context is held between calls.
    /// </summary>
    private readonly PersistenceController _persistence;

    public ContactCalculator(PersistenceController persistence) => _persistence = persistence;

    /// <summary>
    /// Dispatches on the section type with a fixed result limit per section (50, 5, 10 or 20). Any
    /// type not listed throws InsightError.NotImplemented.
    /// </summary>
    public async Task<string> ComputeAsync(
        InsightSectionType type, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
        => type switch
        {
            InsightSectionType.TopSenders => await ComputeTopByDirectionAsync(true, accounts, period, 50, ct),
            InsightSectionType.TopRecipients => await ComputeTopByDirectionAsync(false, accounts, period, 50, ct),
            InsightSectionType.NewContacts => await ComputeNewContactsAsync(accounts, period, ct),
            InsightSectionType.TopCollaborators => await ComputeTopCollaboratorsAsync(accounts, period, 50, ct),
            InsightSectionType.FadingContacts => await ComputeFadingContactsAsync(accounts, period, 5, ct),
            InsightSectionType.OneWayRelationship => await ComputeOneWayRelationshipAsync(accounts, period, 10, ct),
            InsightSectionType.DomainAnalysis => await ComputeDomainAnalysisAsync(accounts, period, 20, ct),
            InsightSectionType.RelationshipTrend => await ComputeRelationshipTrendAsync(accounts, period, 10, ct),
            _ => throw InsightError.NotImplemented(type)
        };

    /// <summary>
    /// Sums daily metrics whose PeriodStart lies in [start, end), keyed case-insensitively by
    /// lowercased primary email, so one contact seen in several accounts merges into one entry. For
    /// example, account A gives 3 received and account B gives 2 received and 1 sent, so the entry
    /// becomes (5, 1). Contacts with a null or empty email are dropped.
    /// </summary>
    private async Task<Dictionary<string, (string Name, int Received, int Sent)>> AggregateAsync(
        IReadOnlyList<string> accounts, DateTime start, DateTime end, CancellationToken ct)
    {
        var grouped = new Dictionary<string, (string Name, int Received, int Sent)>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in accounts)
        {
            // await using disposes this account's context before the next account's store is
            // opened.
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            var metrics = await ctx.NetworkContactMetrics.AsNoTracking()
                .Include(m => m.Contact)
                .Where(m => m.PeriodType == "daily" && m.PeriodStart >= start && m.PeriodStart < end && m.Contact != null)
                .ToListAsync(ct);

            foreach (var m in metrics)
            {
                var email = (m.Contact!.PrimaryEmail ?? "").ToLowerInvariant();
                if (string.IsNullOrEmpty(email)) continue;
                // The first row for an email supplies the name; later rows only add counts.
                var current = grouped.TryGetValue(email, out var existing) ? existing : (Name: m.Contact.DisplayName, Received: 0, Sent: 0);
                current.Received += m.ReceivedCount;
                current.Sent += m.SentCount;
                // Fills the name from a later row only when every earlier row for that email had a
                // null DisplayName.
                current.Name ??= m.Contact.DisplayName;
                grouped[email] = current;
            }
        }
        return grouped;
    }

    /// <summary>
    /// inbound selects the Received total, otherwise Sent. Zero counts are removed before ranking,
    /// so the list can be shorter than the limit.
    /// </summary>
    private async Task<string> ComputeTopByDirectionAsync(
        bool inbound, IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        var grouped = await AggregateAsync(accounts, period.StartUtc, period.EndUtc, ct);
        var contacts = grouped
            .Select(kv => (Email: kv.Key, Name: kv.Value.Name, Count: inbound ? kv.Value.Received : kv.Value.Sent))
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .Take(limit)
            .Select(x => new ContactListData.ContactItem { Name = x.Name, Email = x.Email, Count = x.Count })
            .ToList();
        return InsightJson.Encode(new ContactListData { Contacts = contacts });
    }

    /// <summary>
    /// Ranks by Received plus Sent. Unlike the directional list, entries with a zero total are not
    /// filtered out before the limit is applied.
    /// </summary>
    private async Task<string> ComputeTopCollaboratorsAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        var grouped = await AggregateAsync(accounts, period.StartUtc, period.EndUtc, ct);
        var contacts = grouped
            .OrderByDescending(kv => kv.Value.Received + kv.Value.Sent)
            .Take(limit)
            .Select(kv => new CollaboratorData.CollaboratorItem
            {
                Name = kv.Value.Name,
                Email = kv.Key,
                Inbound = kv.Value.Received,
                Outbound = kv.Value.Sent,
                Total = kv.Value.Received + kv.Value.Sent
            })
            .ToList();
        return InsightJson.Encode(new CollaboratorData { Contacts = contacts });
    }

    /// <summary>
    /// Builds the received list and then the sent list, and each pass reopens every account store.
    /// </summary>
    private async Task<string> ComputeNewContactsAsync(IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        var received = await FetchNewByDirectionAsync(true, accounts, period, ct);
        var sent = await FetchNewByDirectionAsync(false, accounts, period, ct);
        return InsightJson.Encode(new NewContactsData { Received = received, Sent = sent });
    }

    /// <summary>
    /// Takes interactions in [StartUtc, EndUtc) that match the direction and belong to this
    /// account, sorted by OccurredAt. The first occurrence of each email within the account is
    /// therefore its earliest in the period. The seen set spans all accounts, so a contact already
    /// taken from an earlier account keeps that entry, even if a later account saw it sooner.
    /// </summary>
    private async Task<List<NewContactsData.NewContactItem>> FetchNewByDirectionAsync(
        bool inbound, IReadOnlyList<string> accounts, InsightPeriod period, CancellationToken ct)
    {
        var period_ = period;
        var dir = inbound ? "inbound" : "outbound";
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<NewContactsData.NewContactItem>();
        foreach (var account in accounts)
        {
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            var interactions = await ctx.NetworkInteractions.AsNoTracking()
                .Include(i => i.Contact)
                .Where(i => i.Direction == dir && i.AccountEmail == account && i.Contact != null &&
                            i.OccurredAt >= period_.StartUtc && i.OccurredAt < period_.EndUtc)
                .OrderBy(i => i.OccurredAt)
                .ToListAsync(ct);

            // Subjects are fetched in one query for the distinct non-empty email ids of this
            // account's interactions.
            var mailIds = interactions.Select(i => i.EmailId).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            Dictionary<string, string> mailSubjects = new(StringComparer.Ordinal);
            var mails = await ctx.Emails.AsNoTracking()
                .Where(e => mailIds.Contains(e.Id))
                .Select(e => new { e.Id, e.Subject })
                .ToListAsync(ct);
            // TryAdd keeps the first subject if an id appears more than once.
            foreach (var m in mails) mailSubjects.TryAdd(m.Id, m.Subject);

            foreach (var item in interactions)
            {
                var email = (item.Contact!.PrimaryEmail ?? "").ToLowerInvariant();
                if (email.Length == 0 || !seen.Add(email)) continue;
                results.Add(new NewContactsData.NewContactItem
                {
                    Name = item.Contact.DisplayName,
                    Email = email,
                    FirstSeenAt = item.OccurredAt,
                    FirstSubject = item.EmailId != null && mailSubjects.TryGetValue(item.EmailId, out var subj) ? subj : null
                });
            }
        }
        return results;
    }

    /// <summary>
    /// Selects contacts last seen before the period start and ranks them by their all-time volume.
    /// Accounts are handled in order and counts are not merged across accounts; an email taken from
    /// an earlier account is skipped later. Once the limit is reached, no further accounts are
    /// opened. With the limit of 5, a first account yielding five qualifying contacts ends the
    /// search.
    /// </summary>
    private async Task<string> ComputeFadingContactsAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<ContactListData.ContactItem>();
        foreach (var account in accounts)
        {
            if (results.Count >= limit) break;
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            var contacts = await ctx.NetworkContacts.AsNoTracking()
                .Include(c => c.Metrics)
                .Where(c => c.LastSeenAt < period.StartUtc)
                .ToListAsync(ct);

            // Sums sent and received counts only over metrics whose PeriodType is "all". Other
            // period rows are ignored.
            static int TotalFor(NetworkContactEntity c) =>
                c.Metrics.Where(m => m.PeriodType == "all").Sum(m => m.SentCount + m.ReceivedCount);

            foreach (var c in contacts.OrderByDescending(TotalFor))
            {
                var total = TotalFor(c);
                // Contacts with fewer than 5 total messages are not reported, even when fewer than
                // the limit qualify.
                if (total < 5) continue;
                var email = (c.PrimaryEmail ?? "").ToLowerInvariant();
                if (email.Length == 0 || !seen.Add(email)) continue;
                results.Add(new ContactListData.ContactItem { Name = c.DisplayName, Email = email, Count = total });
                if (results.Count >= limit) break;
            }
        }
        return InsightJson.Encode(new ContactListData { Contacts = results });
    }

    /// <summary>
    /// A contact is receive-only when it has Received &gt; 0 and Sent == 0, and send-only in the
    /// reverse case. Contacts with traffic both ways appear in neither list. Each list is capped at
    /// the limit separately.
    /// </summary>
    private async Task<string> ComputeOneWayRelationshipAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        var grouped = await AggregateAsync(accounts, period.StartUtc, period.EndUtc, ct);

        var receiveOnly = grouped
            .Where(kv => kv.Value.Received > 0 && kv.Value.Sent == 0)
            .OrderByDescending(kv => kv.Value.Received)
            .Take(limit)
            .Select(kv => new OneWayRelationshipData.ContactSummary { Name = kv.Value.Name, Email = kv.Key, Count = kv.Value.Received })
            .ToList();
        var sendOnly = grouped
            .Where(kv => kv.Value.Sent > 0 && kv.Value.Received == 0)
            .OrderByDescending(kv => kv.Value.Sent)
            .Take(limit)
            .Select(kv => new OneWayRelationshipData.ContactSummary { Name = kv.Value.Name, Email = kv.Key, Count = kv.Value.Sent })
            .ToList();
        return InsightJson.Encode(new OneWayRelationshipData { ReceiveOnly = receiveOnly, SendOnly = sendOnly });
    }

    private async Task<string> ComputeDomainAnalysisAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        var grouped = await AggregateAsync(accounts, period.StartUtc, period.EndUtc, ct);
        // The default comparer suffices here because the emails are already lowercased in
        // AggregateAsync.
        var byDomain = new Dictionary<string, (int Inbound, int Outbound, HashSet<string> Contacts)>();
        foreach (var (email, value) in grouped)
        {
            var at = email.IndexOf('@');
            // The domain is the text after the first '@'; an address with no '@' becomes its own
            // domain.
            var domain = at >= 0 ? email[(at + 1)..] : email;
            var d = byDomain.TryGetValue(domain, out var existing) ? existing : (Inbound: 0, Outbound: 0, Contacts: new HashSet<string>());
            d.Inbound += value.Received;
            d.Outbound += value.Sent;
            d.Contacts.Add(email);
            byDomain[domain] = d;
        }
        var domains = byDomain
            .OrderByDescending(kv => kv.Value.Inbound + kv.Value.Outbound)
            .Take(limit)
            .Select(kv => new DomainAnalysisData.DomainItem
            {
                Domain = kv.Key,
                Inbound = kv.Value.Inbound,
                Outbound = kv.Value.Outbound,
                Total = kv.Value.Inbound + kv.Value.Outbound,
                ContactCount = kv.Value.Contacts.Count
            })
            .ToList();
        return InsightJson.Encode(new DomainAnalysisData { Domains = domains });
    }

    /// <summary>
    /// Compares each email's total in this period with its total in period.PreviousPeriod(). The
    /// union of both key sets means contacts present in only one period are compared against zero.
    /// </summary>
    private async Task<string> ComputeRelationshipTrendAsync(
        IReadOnlyList<string> accounts, InsightPeriod period, int limit, CancellationToken ct)
    {
        var current = await AggregateAsync(accounts, period.StartUtc, period.EndUtc, ct);
        var prev = period.PreviousPeriod();
        var previous = await AggregateAsync(accounts, prev.StartUtc, prev.EndUtc, ct);

        var emails = new HashSet<string>(current.Keys, StringComparer.OrdinalIgnoreCase);
        emails.UnionWith(previous.Keys);

        var items = new List<RelationshipTrendData.TrendItem>();
        foreach (var email in emails)
        {
            var cur = current.TryGetValue(email, out var c) ? c.Received + c.Sent : 0;
            var prv = previous.TryGetValue(email, out var p) ? p.Received + p.Sent : 0;
            // The change must exceed 3 to count as a trend. For example, current 10 and previous 6
            // gives increasing because 10 > 9, while current 9 and previous 6 is stable and
            // skipped.
            var trend = cur > prv + 3 ? "increasing" : (prv > cur + 3 ? "decreasing" : "stable");
            if (trend == "stable") continue;
            items.Add(new RelationshipTrendData.TrendItem
            {
                Name = current.TryGetValue(email, out var nameVal) ? nameVal.Name : null,
                Email = email,
                CurrentCount = cur,
                PrevCount = prv,
                Trend = trend
            });
        }
        // The largest absolute changes come first, whichever their direction, up to the limit.
        var trendContacts = items.OrderByDescending(i => Math.Abs(i.CurrentCount - i.PrevCount)).Take(limit).ToList();
        return InsightJson.Encode(new RelationshipTrendData { Contacts = trendContacts });
    }
}
