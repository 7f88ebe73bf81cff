/*
 * Exercises pure domain logic: organisation proposals, calendar recurrence, graph layout, insight
 * queries, the proposal store, reminders and contact sync, with one class per area. Most tests
 * call static builders and parsers with inline data. The reminder and contact-sync tests each get
 * a fresh folder under the temp path, so every run starts empty. Dates are fixed so expected lists
 * can be written out by hand, except in the reminder test, which works relative to now.
 */
using Lanrera.Windows.Calendar;
using Lanrera.Windows.NetworkCanvas;
using Xunit;

namespace Lanrera.Tests;

public class OrgProposalGroupingTests
{
    /// <summary>
    /// Builds a SenderMail with no body lines and the false flag; the last flag is true exactly
    /// when a purpose is given.
    /// </summary>
    private static SenderMail Mail(string email, string subject, string? purpose = null)
        => new(email, subject, Array.Empty<string>(), false, purpose, purpose != null);

    [Fact]
    public void Grid_groups_by_registered_domain_skips_public_mail_and_refs_resolve_back_to_lanes()
    {
        // Two mails come from shop.acme.co.kr and one from acme.co.kr, and both senders share the
        // registered domain acme.co.kr under the two-part suffix co.kr.
        var mails = new[]
        {
            Mail("news@shop.acme.co.kr", "Sale", "프로모션"),
            Mail("news@shop.acme.co.kr", "Sale 2", "프로모션"),
            Mail("help@acme.co.kr", "Ticket"),
            Mail("friend@gmail.com", "hi"),
            Mail("bot@beta.io", "Alert"),
        };
        var groups = SenderGrid.Build(mails, new Dictionary<string, string>());

        // gmail.com is a public provider, so it forms no group; the bigger sender comes first.
        Assert.Equal(new[] { "acme.co.kr", "beta.io" }, groups.Select(g => g.SenderKey));
        // Lanes are per sender address, with the busier sender first: news@ has two mails and
        // help@ one.
        Assert.Equal(new[] { "news@shop.acme.co.kr", "help@acme.co.kr" }, groups[0].Lanes.Select(l => l.Id));
        // Hints are counted per lane and written as the hint followed by ×count, so the two mails
        // with the same purpose become one hint with ×2.
        Assert.Equal(new[] { "프로모션×2" }, groups[0].Lanes[0].PurposeHints);

        var order = SenderGrid.LaneOrder(groups, 0);
        Assert.Equal("L0001", SenderGrid.RefAt(0));
        // The reply writes one ref in lower case (l0002), repeats L0002 in a second org and cites
        // L9999, which no lane has.
        var reply = "{\"orgs\":[{\"name\":\"Acme\",\"refs\":[\"L0001\",\"l0002\"],\"why\":\"same company\"}," +
                    "{\"name\":\"Dup\",\"refs\":[\"L0002\",\"L0003\",\"L9999\"]}]}";
        var orgs = OrgProposal.Parse(reply, order, out var stats);

        Assert.Equal(new[] { "news@shop.acme.co.kr", "help@acme.co.kr" }, orgs[0].MemberEmails);
        // The second org loses L0002 to the first claim and keeps only L0003.
        Assert.Equal(new[] { "bot@beta.io" }, orgs[1].MemberEmails);
        // The repeated L0002 and the unknown L9999 are only counted in stats; neither stops
        // parsing.
        Assert.Equal((1, 1), (stats.DupRefs, stats.UnknownRefs));
    }

    [Fact]
    public void Payload_shrinks_detail_under_budget_but_keeps_every_lane()
    {
        // Thirty mails over the five addresses a0 to a4 at acme.com give one group of five lanes
        // with six mails each, and the long subjects make the payload large enough to trim.
        var mails = Enumerable.Range(0, 30).Select(i => Mail($"a{i % 5}@acme.com", $"Subject number {i} with some padding text")).ToList();
        var groups = SenderGrid.Build(mails, new Dictionary<string, string>());
        // With an unlimited budget nothing is cut and the out value is 0.
        var full = SenderGrid.ToPayload(groups, 0, int.MaxValue, out var noCap);
        // A budget one character below the full length forces trimming: the out value turns
        // positive and the text gets shorter.
        var small = SenderGrid.ToPayload(groups, 0, full.Length - 1, out var cap);

        Assert.Equal(0, noCap);
        Assert.True(cap > 0 && small.Length < full.Length);
        // L0005, the last of the five lanes, is still present, so trimming drops detail but never
        // a lane.
        Assert.Contains("L0005", small);
    }

    [Fact]
    public void Company_rule_places_lane_into_the_only_org_holding_its_company()
    {
        // Three acme.com lanes: a carries a purpose hint, b none, and c a hint different from a's.
        var lanes = new[]
        {
            new SenderLane("a@acme.com", "a@acme.com", 3, new[] { "계정·보안×3" }, default),
            new SenderLane("b@acme.com", "b@acme.com", 2, Array.Empty<string>(), default),
            new SenderLane("c@acme.com", "c@acme.com", 2, new[] { "프로모션×2" }, default),
        };
        var group = new SenderGroup("acme.com", "Acme", Array.Empty<string>(), Array.Empty<string>(), lanes);
        var laneByRef = new Dictionary<string, SenderLane> { ["L1"] = lanes[0], ["L2"] = lanes[1], ["L3"] = lanes[2] };
        var groupOf = lanes.ToDictionary(l => l.Id, _ => group);
        // Acme already owns L1, so it is the only fixed org holding an acme.com lane.
        var frozen = new List<(string, IReadOnlyList<string>)> { ("Acme", new[] { "L1" }) };
        var ambiguous = new Dictionary<string, IReadOnlyList<string>>();

        // In affiliation mode L2 is placed into Acme with the company basis, while L3 is recorded
        // in ambiguous and not placed.
        var placed = OrgPlacement.PlaceByCompany(new[] { "L2", "L3" }, frozen, laneByRef, groupOf, "affiliation", ambiguous);

        // No purpose on L2 counts as agreement; L3's different purpose goes to the model.
        Assert.Equal(("L2", "Acme", OrgPlacement.BasisCompany), (placed.Single().Ref, placed.Single().OrgName, placed.Single().Basis));
        Assert.Equal(new[] { "L3" }, ambiguous.Keys);
        // In mail_type mode the company rule places nothing, not even L2.
        Assert.Empty(OrgPlacement.PlaceByCompany(new[] { "L2" }, frozen, laneByRef, groupOf, "mail_type", ambiguous));
    }

    [Fact]
    public void Addition_is_rejected_per_newcomer_together_with_existing_members()
    {
        var add = new OrganizationSuggestion("1", "Acme", "", new[] { "n1@x.com", "n2@x.com" })
        {
            TargetOrganizationName = "Acme",
            ExistingMemberEmails = new[] { "old@x.com" },
            PlacementBasis = OrgPlacement.BasisCompany,
        };
        Assert.True(add.IsAddition);
        // The company placement basis marks this as decided by rule, not by the AI.
        Assert.False(add.IsAiDecision);
        // Existing members are listed first, then the newcomers.
        Assert.Equal(new[] { "old@x.com", "n1@x.com", "n2@x.com" }, add.RejectionEmails);
        // Each rejection set pairs all existing members with one newcomer, so n1 and n2 can be
        // refused separately.
        Assert.Equal(new[] { "old@x.com|n1@x.com", "old@x.com|n2@x.com" }, add.RejectionSets.Select(s => string.Join("|", s)));

        // A fresh org with no target and no basis counts as an AI decision and has a single
        // rejection set.
        var fresh = new OrganizationSuggestion("2", "New", "", new[] { "a@y.com" });
        Assert.True(fresh.IsAiDecision);
        Assert.Single(fresh.RejectionSets);
    }

    [Fact]
    public void Mail_purpose_rules_reply_first_then_subject_then_body()
    {
        // The reply flag is checked first, so a receipt subject on a reply still gives
        // Conversation.
        Assert.Equal(MailPurpose.Conversation, MailPurpose.Classify("Your receipt", Array.Empty<string>(), "a@x.com", true));
        // Without the reply flag the subject decides, and a receipt gives Billing.
        Assert.Equal(MailPurpose.Billing, MailPurpose.Classify("Your receipt", Array.Empty<string>(), "a@x.com", false));
        // With a neutral subject the body lines decide, and a verification-code phrase gives
        // AccountSecurity.
        Assert.Equal(MailPurpose.AccountSecurity, MailPurpose.Classify("Hello", new[] { "Use this verification code" }, "a@x.com", false));
        // When nothing matches, Classify returns null rather than a default purpose.
        Assert.Null(MailPurpose.Classify("Hello", Array.Empty<string>(), "a@x.com", false));
    }
}

public class CalendarRecurrenceTests
{
    [Fact]
    public void Weekly_byday_with_count_expands_and_skips_exception_and_cancelled()
    {
        var start = new DateTime(2026, 1, 5, 9, 0, 0); // Monday
        var master = new RemindItem
        {
            Id = "m", EmailId = "me@x.com", Date = start, EndDate = start.AddHours(1),
            Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;BYDAY=MO,WE;COUNT=4" },
        };
        // moved is tied to the master by RecurringEventId. Its OriginalStartDate, Wednesday 7
        // January at 9:00, names the occurrence it replaces, and its Date moves that occurrence to
        // 12:00.
        var moved = new RemindItem
        {
            Id = "e", EmailId = "me@x.com", RecurringEventId = "m",
            OriginalStartDate = start.AddDays(2), Date = start.AddDays(2).AddHours(3),
        };
        // gone is cancelled and is left out of the output. The master's first occurrence at the
        // same time still appears.
        var gone = new RemindItem { Id = "c", EmailId = "me@x.com", Date = start, Status = "cancelled" };

        // WEEKLY with BYDAY=MO,WE and COUNT=4 from Monday 5 January gives 5, 7, 12 and 14 January,
        // each at 9:00.
        var rule = CalendarRecurrenceRule.TryParse(master.Recurrence[0])!;
        Assert.Equal(
            new[] { start, start.AddDays(2), start.AddDays(7), start.AddDays(9) },
            CalendarRecurrenceExpander.EnumerateOccurrences(rule, start).ToList());

        // The range runs from a day before start to 30 days after, so it covers all four
        // occurrences.
        var items = CalendarRecurrenceExpander.ExpandForRange(new[] { master, moved, gone }, Array.Empty<RemindItem>(),
            start.AddDays(-1), start.AddDays(30));
        var dates = items.Select(i => i.Date).OrderBy(d => d).ToList();

        // The Wednesday occurrence is replaced by its exception row; the cancelled row is dropped.
        Assert.Equal(new[] { start, start.AddDays(2).AddHours(3), start.AddDays(7), start.AddDays(9) }, dates);
        // Occurrences generated from the rule, such as 12 January, are marked as virtual
        // instances.
        Assert.All(items.Where(i => i.Date == start.AddDays(7)), i => Assert.True(CalendarRecurrenceExpander.IsVirtualInstance(i)));
    }

    [Fact]
    public void Synced_series_with_one_edited_occurrence_keeps_its_other_occurrences()
    {
        var start = new DateTime(2026, 1, 5, 9, 0, 0); // Monday
        var master = new RemindItem
        {
            Id = "local-m", ExternalEventId = "g-series", EmailId = "me@x.com", Date = start, EndDate = start.AddHours(1),
            Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;COUNT=3" },
        };
        // RecurringEventId holds the master's ExternalEventId, g-series, not its local Id, and the
        // link still matches the occurrence.
        var edited = new RemindItem
        {
            Id = "local-e", ExternalEventId = "g-series_1", EmailId = "me@x.com", RecurringEventId = "g-series",
            OriginalStartDate = start.AddDays(7), Date = start.AddDays(7).AddHours(2),
        };

        var items = CalendarRecurrenceExpander.ExpandForRange(new[] { master, edited }, Array.Empty<RemindItem>(),
            start.AddDays(-1), start.AddDays(30));

        // Weekly COUNT=3 gives 5, 12 and 19 January. The 12th is replaced by the edited row at
        // 11:00, and the other two remain.
        Assert.Equal(new[] { start, start.AddDays(7).AddHours(2), start.AddDays(14) },
            items.Select(i => i.Date).OrderBy(d => d).ToList());
    }

    [Fact]
    public void Yearly_rule_on_the_fourth_thursday_of_november_follows_the_weekday()
    {
        var start = new DateTime(2025, 11, 27, 12, 0, 0); // fourth Thursday of November 2025
        // BYMONTH=11 with BYDAY=4TH picks the fourth Thursday each year: 27 November 2025, 26
        // November 2026 and 25 November 2027, each keeping the start's 12:00.
        var rule = CalendarRecurrenceRule.TryParse("RRULE:FREQ=YEARLY;BYMONTH=11;BYDAY=4TH;COUNT=3")!;

        Assert.Equal(
            new[] { start, new DateTime(2026, 11, 26, 12, 0, 0), new DateTime(2027, 11, 25, 12, 0, 0) },
            CalendarRecurrenceExpander.EnumerateOccurrences(rule, start).ToList());
    }
}

public class DomainJobTests
{
    [Fact]
    public void Packed_circles_never_overlap()
    {
        // Seven radii, including repeats, are laid out, and every pair of centres must be at least
        // the sum of the two radii apart.
        var radii = new[] { 10.0, 10, 20, 5, 5, 8, 3 };
        var pos = GraphLayoutEngine.Positions(radii);
        for (int i = 0; i < radii.Length; i++)
            for (int j = i + 1; j < radii.Length; j++)
            {
                double d = Math.Sqrt(Math.Pow(pos[i].X - pos[j].X, 2) + Math.Pow(pos[i].Y - pos[j].Y, 2));
                // The 1e-6 allowance covers floating-point error for circles that just touch.
                Assert.True(d >= radii[i] + radii[j] - 1e-6, $"{i} and {j} overlap");
            }
    }

    [Fact]
    public void Insight_period_query_counts_incoming_mail_and_skips_trash_spam_and_other_periods()
    {
        // Only in and norole are both inside the period and incoming. out is outgoing, Trash is
        // excluded despite its capitalised role, spam is excluded, and old is dated a day before
        // the period.
        var t0 = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        var mails = new[]
        {
            new Lanrera.Windows.Models.EmailEntity { Id = "in", FolderRole = "inbox", Timestamp = t0.AddDays(1) },
            new Lanrera.Windows.Models.EmailEntity { Id = "out", FolderRole = "sent", IsOutgoing = true, Timestamp = t0.AddDays(1) },
            new Lanrera.Windows.Models.EmailEntity { Id = "trash", FolderRole = "Trash", Timestamp = t0.AddDays(1) },
            new Lanrera.Windows.Models.EmailEntity { Id = "spam", FolderRole = "spam", Timestamp = t0.AddDays(1) },
            new Lanrera.Windows.Models.EmailEntity { Id = "old", FolderRole = "inbox", Timestamp = t0.AddDays(-1) },
            new Lanrera.Windows.Models.EmailEntity { Id = "norole", Timestamp = t0.AddDays(2) },
        }.AsQueryable();
        // The period runs from 1 March to 1 April, so old, dated 28 February, falls outside it.
        var period = new Lanrera.Windows.Insights.InsightPeriod(t0, t0.AddMonths(1), Lanrera.Windows.Models.Insights.InsightPeriodType.Month);

        var ids = Lanrera.Windows.Insights.InsightQuery.Incoming(Lanrera.Windows.Insights.InsightQuery.InPeriod(mails, period)).Select(e => e.Id);

        // A row with no folder role still counts as incoming.
        Assert.Equal(new[] { "in", "norole" }, ids);
    }

    [Fact]
    public void Insight_period_query_counts_a_sent_folder_mail_as_outgoing_only()
    {
        var t0 = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // The sent row has no IsOutgoing flag, yet its sent folder role alone makes it outgoing
        // and keeps it out of Incoming.
        var mails = new[]
        {
            new Lanrera.Windows.Models.EmailEntity { Id = "in", FolderRole = "inbox", Timestamp = t0.AddDays(1) },
            new Lanrera.Windows.Models.EmailEntity { Id = "sent", FolderRole = "sent", Timestamp = t0.AddDays(1) },
        }.AsQueryable();
        var period = new Lanrera.Windows.Insights.InsightPeriod(t0, t0.AddMonths(1), Lanrera.Windows.Models.Insights.InsightPeriodType.Month);
        var inPeriod = Lanrera.Windows.Insights.InsightQuery.InPeriod(mails, period);

        Assert.Equal(new[] { "sent" }, Lanrera.Windows.Insights.InsightQuery.Outgoing(inPeriod).Select(e => e.Id));
        Assert.Equal(new[] { "in" }, Lanrera.Windows.Insights.InsightQuery.Incoming(inPeriod).Select(e => e.Id));
    }

    [Fact]
    public void Proposal_store_returns_only_proposals_since_the_cutoff()
    {
        var store = new Lanrera.Windows.AiProposal.Services.ProposalStore();
        var now = DateTimeOffset.UtcNow;
        // The two proposals are two hours apart, so a cutoff one hour back keeps only the newer
        // one.
        store.AppendAsync(new Lanrera.Windows.AiProposal.Models.AiProposal { Id = "old", CreatedAt = now.AddHours(-2) });
        store.AppendAsync(new Lanrera.Windows.AiProposal.Models.AiProposal { Id = "new", CreatedAt = now });
        Assert.Equal(new[] { "new" }, store.RecentSince(now.AddHours(-1)).Select(p => p.Id));
    }

    [Fact]
    public void Reminder_for_the_same_time_replaces_and_cancel_takes_only_that_minute()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrera-remind-" + Guid.NewGuid().ToString("N"));
        // The scheduler gets its own temp folder and is disposed at the end of the test.
        using var scheduler = new Lanrera.Windows.AiProposal.Services.RemindScheduler(
            new Lanrera.Windows.Core.AppPaths(dir), new Lanrera.Windows.Core.EventBus());
        // a is one day after now, and b is two hours after a.
        var a = DateTime.Now.AddDays(1);
        var b = a.AddHours(2);

        Assert.True(scheduler.Schedule(new[] { a, b }, "t", "mail-1", "me@x.com"));
        // Scheduling the same mail at time a again replaces the earlier entry for a, so the
        // pending count stays at two.
        scheduler.Schedule(new[] { a }, "t2", "mail-1", "me@x.com");
        Assert.Equal(2, scheduler.PendingItems.Count);

        // Cancelling at b removes only that entry and returns 1, leaving a.
        Assert.Equal(1, scheduler.CancelForMail("mail-1", b));
        Assert.Equal(new[] { a }, scheduler.PendingItems.Select(p => p.FireAt));
    }
}

public class NetworkContactSyncTests
{
    [Fact]
    public async Task Mail_folds_into_one_contact_with_counts_once_per_message()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanrera-net-" + Guid.NewGuid().ToString("N"));
        var persistence = new Lanrera.Windows.Core.PersistenceController(
            new Lanrera.Windows.Core.AppPaths(dir), new Lanrera.Windows.Core.EventBus(), null!);
        var t = new DateTime(2026, 2, 1, 9, 0, 0, DateTimeKind.Utc);
        await using (var db = persistence.OpenStoreFor("me@x.com").Create())
        {
            db.Emails.AddRange(
                new Lanrera.Windows.Models.EmailEntity { Id = "1", AccountEmail = "Me@x.com", Email = "bob@y.com", Sender = "Bob", FolderRole = "inbox", Timestamp = t },
                new Lanrera.Windows.Models.EmailEntity { Id = "2", AccountEmail = "me@x.com", IsOutgoing = true, FolderRole = "sent", Subject = "Re: hi", ToRecipients = "Bob <BOB@y.com>, me@x.com", Timestamp = t.AddHours(1) },
                new Lanrera.Windows.Models.EmailEntity { Id = "3", AccountEmail = "me@x.com", Email = "ad@z.com", FolderRole = "spam", Timestamp = t });
            await db.SaveChangesAsync();
        }

        var sync = new NetworkContactSync(persistence, null!);
        // Syncing twice shows that counts are made once per message, not once per run.
        await sync.SyncAsync(new[] { "me@x.com" }, false);
        await sync.SyncAsync(new[] { "me@x.com" }, false); // nothing new since the checkpoint

        await using var check = persistence.OpenStoreFor("me@x.com").Create();
        // Single proves there is one contact: both spellings of Bob's address fold into it, the
        // account's own address adds none, and the spam sender adds none.
        var bob = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Include(check.NetworkContacts, c => c.Metrics).Single();
        Assert.Equal(("bob@y.com", "Bob"), (bob.PrimaryEmail, bob.DisplayName));
        var all = bob.Metrics.Single(m => m.PeriodType == "all");
        // The all-period metric holds one received mail, one sent mail and one reply, the reply
        // being the sent Re: mail.
        Assert.Equal((1, 1, 1), (all.ReceivedCount, all.SentCount, all.ReplyCount));
        // Ordered by time, the inbound mail at 9:00 comes before the outbound reply at 10:00.
        Assert.Equal(new[] { "inbound", "outbound" }, check.NetworkInteractions.OrderBy(i => i.OccurredAt).Select(i => i.Direction));
    }
}
