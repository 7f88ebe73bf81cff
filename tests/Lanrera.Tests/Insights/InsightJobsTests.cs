/*
 * Drives the Insights screen through a headless window on mailboxes seeded with known mail, and
 * checks what the created documents count and show. OnMailbox builds a fresh host and links one
 * account, or two with secondMailbox. It writes mails, a sent reply and a calendar event into the
 * stores, syncs contacts, shows an InsightsView and ticks only the test's mailboxes. It then hands
 * the view model, view, window and a store opener to the test body, and afterwards unlinks the
 * mailboxes and closes the window. Rows, Received and TopSender read values back from the
 * document's view models, so a test can compare them with rendered texts or with localized counts.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Insights;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Views.Insights;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>
/// The Insights screen on a linked mailbox's own mail (a container built as the app builds it): the period chosen in the
/// create panel, each drilldown kind's rows, and a reopened document recomputed on the mail that arrived since.
/// </summary>
public class P13aInsightJobsTests
{
    [AvaloniaFact]
    public Task Every_drilldown_kind_shows_the_rows_of_its_child_view_model() => OnMailbox(async (insights, view, window, _) =>
    {
        // Creating a document first fills SelectedDetail; its drilldown commands are gathered
        // once, category buttons before card buttons, so each kind's search tries them in that
        // order.
        await insights.CreateCommand.ExecuteAsync(null);
        var detail = insights.SelectedDetail!;
        var opens = detail.CategoryGroups.Select(g => g.DrilldownCommand)
            .Concat(detail.CategoryGroups.SelectMany(g => g.Cards).Select(c => c.DrilldownCommand)).ToList();
        foreach (var kind in Enum.GetValues<DrilldownKind>())
        {
            // Each kind as the user opens it (a category's drilldown button, or else a card's), where it holds rows.
            InsightDrilldownViewModel? d = null;
            // Opened runs the commands until one opens this kind with rows; if none does, the
            // message names the kind.
            Assert.True(await Opened(), $"no {kind} drilldown holds rows");
            Settle(window);
            // The drilldown's own ContentControl in the laid-out tree; every row text must appear
            // among the texts it renders.
            var shown = Texts(view.GetVisualDescendants().OfType<ContentControl>().Single(c => c.Content == d)).ToList();
            Assert.All(Rows(d!), row => Assert.Contains(shown, text => text.Contains(row)));
            // Going back returns to the document, so the next kind starts from the same state.
            d!.BackCommand.Execute(null);

            async Task<bool> Opened()
            {
                foreach (var open in opens)
                {
                    open.Execute(null);
                    // d ends as the drilldown last opened; when it is another kind, the next
                    // command is tried directly.
                    if ((d = detail.SelectedDrilldown)?.Kind != kind) continue;
                    // Waits until this kind's child model stops loading; the ?? chain takes the
                    // first non-null IsLoading, and false when the kind has none of these five.
                    await Until(() => !(d.MailOverview?.IsLoading ?? d.MailActivity?.IsLoading ?? d.Features?.IsLoading
                        ?? d.Relationship?.IsLoading ?? d.Inbound?.IsLoading ?? false));
                    // An opened kind without rows moves on to the next command.
                    if (Rows(d).Any()) return true;
                }
                return false;
            }
        }
    });

    [AvaloniaFact]
    public Task A_period_chosen_in_the_create_panel_reaches_the_created_document() => OnMailbox(async (insights, view, window, _) =>
    {
        // The Year option's label is the same text the create panel's radio button shows, which is
        // how the button is found.
        var year = InsightsViewModel.DisplayName(InsightTimeRange.Year);
        var choice = view.GetVisualDescendants().OfType<RadioButton>().Single(r => Equals(r.Content, year));
        // Runs the radio button's command with its parameter, as a click would.
        choice.Command!.Execute(choice.CommandParameter);
        Settle(window);
        Assert.Contains(year, Texts(view));

        await insights.CreateCommand.ExecuteAsync(null);
        Assert.Equal(InsightPeriodType.Year.DisplayName(), insights.SelectedDetail!.PeriodLabel);
        // Six is the five recent inbox mails plus the 60-day-old one; the outgoing sent reply is
        // not counted as received.
        Assert.Equal(InsightLocalizer.L("insight.unit.count", 6), Received(insights)); // with the mail of two months ago
    });

    [AvaloniaFact]
    public Task An_all_time_document_is_created_on_all_the_mail() => OnMailbox(async (insights, _, _, store) =>
    {
        await using (var ctx = store())
        {
            // A mail 400 days old lies outside a year, so only the all-time period takes it in: 6
            // + 1 = 7.
            ctx.Emails.AddRange(Mails(ctx.Emails.First().AccountEmail!, ("dev@patel.test", "Last year's plan", 400)));
            await ctx.SaveChangesAsync();
        }
        insights.SelectTimeRangeCommand.Execute(InsightTimeRange.All);
        await insights.CreateCommand.ExecuteAsync(null);
        // A null CreationError shows the all-time period was accepted.
        Assert.Null(insights.CreationError);
        Assert.Equal(InsightPeriodType.All.DisplayName(), insights.SelectedDetail!.PeriodLabel);
        Assert.Equal(InsightLocalizer.L("insight.unit.count", 7), Received(insights));
    });

    [AvaloniaFact]
    public Task A_cards_details_button_opens_its_sections_drilldown() => OnMailbox(async (insights, view, window, _) =>
    {
        await insights.CreateCommand.ExecuteAsync(null);
        Settle(window);
        // A Cleanup card: its category has no drilldown button of its own.
        var card = insights.SelectedDetail!.CategoryGroups.Single(g => g.Title == InsightLocalizer.L("insight.cat.cleanup")).Cards[0];
        // Finds the card's own view by DataContext, and inside it the button whose content is the
        // card's drilldown label.
        var details = view.GetVisualDescendants().OfType<InsightSectionCardView>().Single(v => v.DataContext == card)
            .GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, card.DrilldownLabel));
        details.Command!.Execute(null);
        // The opened drilldown's title starts with the section's display name.
        Assert.StartsWith(card.SectionType!.Value.DisplayName(), insights.SelectedDetail.SelectedDrilldown!.Title);
    });

    [AvaloniaFact]
    public Task Reopening_a_document_recomputes_it_on_the_mail_that_arrived_since() => OnMailbox(async (insights, view, window, store) =>
    {
        await insights.CreateCommand.ExecuteAsync(null);
        Assert.Equal(InsightLocalizer.L("insight.unit.count", 5), Received(insights));
        Assert.Equal(InsightLocalizer.L("insight.unit.times", 3), TopSender(insights, "ann@stone.test"));
        await using (var ctx = store())
        {
            // Two mails just over an hour old, one from each sender: received becomes 7 and ann's
            // count becomes 4.
            ctx.Emails.AddRange(Mails(ctx.Emails.First().AccountEmail!, ("ann@stone.test", "Budget, again", 0.05), ("dev@patel.test", "Visit moved", 0.04)));
            await ctx.SaveChangesAsync();
        }

        // Reopens the existing document through its own select command instead of creating a new
        // one; the new counts show it was computed again on the current store.
        await insights.Documents.Single().SelectCommand.ExecuteAsync(null);
        Assert.Equal(InsightLocalizer.L("insight.unit.count", 7), Received(insights));
        Assert.Equal(InsightLocalizer.L("insight.unit.times", 4), TopSender(insights, "ann@stone.test"));
    });

    [AvaloniaFact]
    public Task A_document_created_on_one_of_two_accounts_counts_only_its_mail() => OnMailbox(async (insights, view, window, store) =>
    {
        string account;
        // Store opens this test's main mailbox, so the first stored mail carries its address.
        await using (var ctx = store()) account = ctx.Emails.First().AccountEmail!;
        // The other ticked account is the second mailbox.
        var other = insights.Accounts.Single(a => a.IsSelected && a.Email != account).Email;
        Settle(window);
        // The second mailbox turned off in the create panel's account section: its two mails stay out of the document.
        var choice = view.GetVisualDescendants().OfType<RadioButton>().Single(r => Equals(r.Content, other) && r.IsEffectivelyVisible);
        choice.Command!.Execute(null);
        await insights.CreateCommand.ExecuteAsync(null);
        // Five, the same as with one mailbox: the second mailbox's two mails are not added.
        Assert.Equal(InsightLocalizer.L("insight.unit.count", 5), Received(insights));
    }, secondMailbox: true);

    /// <summary>What each kind's child view model holds, as its rows show it.</summary>
    private static IEnumerable<string> Rows(InsightDrilldownViewModel d) => d.Kind switch
    {
        DrilldownKind.MailOverview => d.MailOverview!.Legend.Select(l => l.Text),
        DrilldownKind.MailActivity => d.MailActivity!.ByHour.Select(r => r.Label),
        DrilldownKind.Features => d.Features!.Accounts.SelectMany(a => a.Rows.Select(r => r.Label).Prepend(a.Email)),
        DrilldownKind.Relationship => d.Relationship!.Collaborators.Visible.Select(r => r.Email)
            .Concat(d.Relationship.ContactComm?.Visible.Select(r => r.Email) ?? []),
        DrilldownKind.Inbound => d.Inbound!.PerAccount.Select(r => r.Email)
            .Concat(d.Inbound.CrossTables.SelectMany(g => g.Sections.SelectMany(s => s.Rows.Select(r => r.Label)))),
        DrilldownKind.ListDetail => new[] { d.ListDetail!.UnansweredAi, d.ListDetail.UnansweredBurning, d.ListDetail.UnansweredOthers }
            .SelectMany(l => l.Visible.Select(r => r.Subject)).Concat(d.ListDetail.Awaiting.Visible.Select(r => r.Subject))
            .Concat(d.ListDetail.Newsletters.Visible.Select(r => r.Email)),
        _ => [d.GenericCard!.Title],
    };

    /// <summary>
    /// The first row value of the Volume card, a localized count like the one insight.unit.count
    /// yields.
    /// </summary>
    private static string Received(InsightsViewModel insights) => insights.SelectedDetail!.CategoryGroups.SelectMany(g => g.Cards)
        .Single(c => c.SectionType == InsightSectionType.Volume).Blocks.OfType<RowBlock>().First().Value;

    /// <summary>
    /// The trailing text of the TopSenders item whose secondary line is the given address.
    /// </summary>
    private static string TopSender(InsightsViewModel insights, string email) => insights.SelectedDetail!.CategoryGroups.SelectMany(g => g.Cards)
        .Single(c => c.SectionType == InsightSectionType.TopSenders).Items.Single(i => i.Secondary == email).Trailing;

    /// <summary>
    /// Inbox mails dated DaysAgo before now, each with a fresh id so repeated seeding never
    /// collides.
    /// </summary>
    private static IEnumerable<EmailEntity> Mails(string account, params (string From, string Subject, double DaysAgo)[] mails) =>
        mails.Select(m => new EmailEntity
        {
            Id = $"ins-{Guid.NewGuid():N}", AccountEmail = account, FolderRole = "inbox", InboxType = "Received", Email = m.From,
            Sender = m.From, Subject = m.Subject, Timestamp = DateTime.UtcNow.AddDays(-m.DaysAgo),
        });

    /// <summary>
    /// A mailbox linked in a container of its own, holding five mails of the last days from two senders, one of two months
    /// ago, one sent reply and a calendar event, with its contacts; its Insights screen shown with only this mailbox ticked
    /// (and, with secondMailbox, another linked mailbox holding two mails of the last days, ticked too).
    /// </summary>
    private static async Task OnMailbox(Func<InsightsViewModel, InsightsView, Window, Func<EmailDbContext>, Task> job, bool secondMailbox = false)
    {
        // Each test gets its own container from ProgramSignIn.NewHost.
        var services = ProgramSignIn.NewHost().Services;
        // Random short addresses keep each test's mailboxes apart from those of other tests and
        // earlier runs.
        var account = $"ins{Guid.NewGuid():N}"[..12] + "@lanrera.test";
        var other = secondMailbox ? $"ins{Guid.NewGuid():N}"[..12] + "@lanrera.test" : null;
        var links = services.GetRequiredService<LinkedEmailManager>();
        await links.EnsureLinkedAsync(account, "custom");
        if (other is not null)
        {
            await links.EnsureLinkedAsync(other, "custom");
            // The second mailbox's two mails go into its own store, not the main account's.
            await using var ctx = services.GetRequiredService<PersistenceController>().OpenStoreFor(other).Create();
            ctx.Emails.AddRange(Mails(other, ("kim@lee.test", "Offer", 1), ("kim@lee.test", "Contract", 2)));
            await ctx.SaveChangesAsync();
        }
        // Each call opens a new context on the main account's store, which the caller disposes.
        EmailDbContext Store() => services.GetRequiredService<PersistenceController>().OpenStoreFor(account).Create();
        await using (var ctx = Store())
        {
            // Four mails from ann, one of them 60 days old, and two from dev, all in the inbox, so
            // a recent period sees five.
            ctx.Emails.AddRange(Mails(account, ("ann@stone.test", "Budget", 1), ("ann@stone.test", "Invoice", 2), ("ann@stone.test", "Plan", 3),
                ("dev@patel.test", "Site visit", 1.5), ("dev@patel.test", "Lunch", 4), ("ann@stone.test", "Old contract", 60)));
            // An outgoing reply to ann in the sent folder, so it counts as sent mail, not
            // received.
            ctx.Emails.Add(new EmailEntity
            {
                Id = "ins-sent", AccountEmail = account, FolderRole = "sent", InboxType = "Sent", IsOutgoing = true, Email = "ann@stone.test",
                Sender = account, Subject = "Re: Budget", Timestamp = DateTime.UtcNow.AddDays(-0.5),
            });
            ctx.CalendarEvents.Add(new CalendarEventEntity { AccountEmail = account, Title = "Review", StartAt = DateTime.UtcNow.AddDays(-1) });
            await ctx.SaveChangesAsync();
        }
        await services.GetRequiredService<NetworkContactSync>().SyncAsync([account], false); // the contacts, as the canvas builds them
        var insights = services.GetRequiredService<InsightsViewModel>();
        var view = new InsightsView { DataContext = insights };
        var window = Show(view);
        try
        {
            // Waits until every test mailbox appears in the account list before ticking.
            await Until(() => insights.Accounts.Any(a => a.Email == account) && (other is null || insights.Accounts.Any(a => a.Email == other)));
            // Every other listed account is unticked, so documents count only this test's
            // mailboxes.
            foreach (var a in insights.Accounts) a.IsSelected = a.Email == account || a.Email == other;
            await job(insights, view, window, Store);
        }
        finally
        {
            // Unlinking runs in finally, so a failed assertion leaves no linked mailbox behind for
            // later tests.
            await links.UnlinkAsync(account);
            if (other is not null) await links.UnlinkAsync(other);
            window.Close();
        }
    }
}
