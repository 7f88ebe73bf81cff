/*
 * Pins down the mail screen's pure helpers and small coordinators by calling them directly, with
 * no window or store. It covers which rows a box shows, the tick rules, row text, the mapping
 * between box names and folder roles, navigator selection events, recipient checks, reply quoting,
 * notification routing and the alert queue. Each test builds its own EmailEntity rows or lambdas.
 * The only shared state is MailRowDisplay.ContactNameLookup, which one test swaps and then
 * restores. The router and alert-queue tests take their dependencies as delegates, so the test can
 * drive the order of calls step by step.
 */
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Xunit;

namespace Lanrera.Tests;

public class MainViewModelTests
{
    // ── the mail list: which rows a box shows, and the tick (selection) rules ──

    [Fact]
    public void Box_membership_goes_by_folder_role_and_only_some_rows_fall_back_to_labels()
    {
        // The four rows cover placement by folder role (inbox, sent), by role regardless of
        // InboxType (trash), and by the comma-separated label list in InboxType when the role is
        // all_mail.
        var inbox = new EmailEntity { Id = "1", FolderRole = "inbox", InboxType = "Received" };
        var sent = new EmailEntity { Id = "2", FolderRole = "sent", InboxType = "Sent" };
        var trash = new EmailEntity { Id = "3", FolderRole = "trash", InboxType = "Received" };
        var allMail = new EmailEntity { Id = "4", FolderRole = "all_mail", InboxType = "inbox,important" };

        Assert.True(MainUIViewModel.BelongsToInboxScope(inbox, "Received"));
        // The sent row fails Received and passes Sent, so a row in a named folder does not show up
        // in every box.
        Assert.False(MainUIViewModel.BelongsToInboxScope(sent, "Received"));
        Assert.True(MainUIViewModel.BelongsToInboxScope(sent, "Sent"));
        // Trash is decided by the folder role only, whatever the row's labels say.
        Assert.False(MainUIViewModel.BelongsToInboxScope(trash, "Received"));
        Assert.True(MainUIViewModel.BelongsToInboxScope(trash, "Trash"));
        // An all_mail row is placed by its labels.
        Assert.True(MainUIViewModel.BelongsToInboxScope(allMail, "Received"));
        // The all_mail row's labels are inbox and important, yet it passes Received and Important.
        // So labels are compared with box names through the inbox/Received mapping and without
        // regard to case.
        Assert.True(MainUIViewModel.BelongsToInboxScope(allMail, "Important"));
        Assert.False(MainUIViewModel.BelongsToInboxScope(allMail, "Sent"));
    }

    [Fact]
    public void Select_all_needs_every_filtered_row_ticked_and_pruning_drops_ticks_that_left()
    {
        // filtered is the set of ids the current box shows, and ticks are judged against it rather
        // than against all mail.
        var filtered = new HashSet<string> { "a", "b" };
        // Two empty sets give false: with nothing shown, select-all stays off instead of being
        // vacuously true.
        Assert.False(MainUIViewModel.ComputeIsAllMailSelected(new HashSet<string>(), new HashSet<string>()));
        Assert.False(MainUIViewModel.ComputeIsAllMailSelected(new HashSet<string> { "a" }, filtered));
        // {a, c} is the same size as filtered but lacks b, so the check is by membership, not by
        // count.
        Assert.False(MainUIViewModel.ComputeIsAllMailSelected(new HashSet<string> { "a", "c" }, filtered));
        Assert.True(MainUIViewModel.ComputeIsAllMailSelected(new HashSet<string> { "a", "b" }, filtered));

        var ticked = new HashSet<string> { "a", "gone" };
        // PruneCheckedIds removes ids from ticked in place and returns whether it removed any.
        // Here it drops gone, which is no longer in filtered, and returns true.
        Assert.True(MainUIViewModel.PruneCheckedIds(ticked, filtered));
        Assert.Equal(new[] { "a" }, ticked);
        // A second prune has nothing to drop and returns false, so the return value tells a real
        // change from a no-op.
        Assert.False(MainUIViewModel.PruneCheckedIds(ticked, filtered));
    }

    [Fact]
    public void Row_display_highlights_every_word_hit_and_splits_the_subject_at_the_dash()
    {
        // The query is split at whitespace into plan and an. Each case-insensitive hit becomes a
        // (start, length) span: Plan at 0, plan at 5 and the PLAN inside PLANS at 10, each four
        // long. The hits of an at 2, 7 and 12 all fall inside those spans and add none of their
        // own.
        var spans = MailRowDisplay.HighlightSpans("Plan plan PLANS", "plan an");
        Assert.Equal(new[] { new TextSpan(0, 4), new TextSpan(5, 4), new TextSpan(10, 4) }, spans);
        // A query of only spaces has no words, so there are no spans.
        Assert.Empty(MailRowDisplay.HighlightSpans("Plan", "  "));

        // The text before the first " - " becomes the title with its ** markers removed.
        // Everything after it, including later dashes, is kept as the rest.
        Assert.Equal(new MailRowDisplay.SubjectParts("Q3 plan", "Team notes - draft"), MailRowDisplay.SplitSubject("**Q3 plan** - Team notes - draft"));
        // With no dash, the whole subject is the title and the rest is empty.
        Assert.Equal(new MailRowDisplay.SubjectParts("Hello", string.Empty), MailRowDisplay.SplitSubject("Hello"));

        // FolderRole is read as a comma list, so inbox,sent counts as sent even though inbox comes
        // first.
        Assert.True(MailRowDisplay.IsSent(new EmailEntity { Id = "1", FolderRole = "inbox,sent" }));
        Assert.False(MailRowDisplay.IsSent(new EmailEntity { Id = "2", FolderRole = "inbox", InboxType = "Received" }));
    }

    [Fact]
    public void Sender_line_prefers_the_directory_name_and_shows_recipients_when_asked()
    {
        // ContactNameLookup is a static hook, so it is saved here and put back in finally to keep
        // the stub from leaking into other tests.
        var previous = MailRowDisplay.ContactNameLookup;
        try
        {
            MailRowDisplay.ContactNameLookup = a => a == "bob@y.com" ? "Bob" : null;
            var row = new EmailEntity { Id = "1", Email = "ann@x.com", Sender = "Ann", ToRecipients = "bob@y.com, carol@z.com" };
            Assert.Equal("Ann", MailRowDisplay.SenderLine(row, showsRecipients: false).Text);
            Assert.Equal("Bob, carol@z.com", MailRowDisplay.SenderLine(row, showsRecipients: true).Text);
            // When the sender's address has a directory name, that name wins over the row's own
            // Sender, B.
            Assert.Equal("Bob", MailRowDisplay.SenderLine(new EmailEntity { Id = "2", Email = "bob@y.com", Sender = "B." }, false).Text);
        }
        finally { MailRowDisplay.ContactNameLookup = previous; }
    }

    // ── the navigator: box ↔ folder role, and the selection events the list reloads on ──

    [Fact]
    public void Inbox_types_map_to_store_roles_and_back_while_labels_pass_through()
    {
        // Received and All Mail are renamed to inbox and all_mail, trash passes through as is, and
        // a user label such as Work/Q1 comes back unchanged.
        Assert.Equal("inbox", NavigatorViewModel.InboxTypeToFolderRole("Received"));
        Assert.Equal("all_mail", NavigatorViewModel.InboxTypeToFolderRole("All Mail"));
        Assert.Equal("trash", NavigatorViewModel.InboxTypeToFolderRole("trash"));
        Assert.Equal("Work/Q1", NavigatorViewModel.InboxTypeToFolderRole("Work/Q1"));

        // The reverse mapping undoes the renames and passes labels through, so a label survives a
        // round trip.
        Assert.Equal("Received", NavigatorViewModel.FolderRoleToInboxType("inbox"));
        Assert.Equal("All Mail", NavigatorViewModel.FolderRoleToInboxType("all_mail"));
        Assert.Equal("Work/Q1", NavigatorViewModel.FolderRoleToInboxType("Work/Q1"));
    }

    [Fact]
    public void Selecting_raises_each_change_once_and_repeating_it_raises_nothing()
    {
        // Both constructor dependencies are null!; the test only drives selection and counts the
        // events it raises.
        var nav = new NavigatorViewModel(null!, null!);
        int accountChanges = 0, inboxChanges = 0;
        nav.AccountSelectionChanged += (_, _) => accountChanges++;
        nav.InboxSelectionChanged += (_, _) => inboxChanges++;

        nav.SelectAccountAndInbox("me@x.com", "Sent");
        // Setting the account and the box together raises each event once, not once per property.
        Assert.Equal((1, 1), (accountChanges, inboxChanges));
        Assert.Equal("me@x.com", nav.SelectedEmailAccount);
        Assert.Equal("Sent", nav.SelectedInboxType);

        // Same account in another case, same box: no change, no reload.
        nav.SelectAccountAndInbox("ME@x.com", "Sent");
        Assert.Equal((1, 1), (accountChanges, inboxChanges));

        // All accounts (empty) is a change; an empty box falls back to Received.
        nav.SelectAccountAndInbox(string.Empty, string.Empty);
        // The empty account string is stored as null in SelectedEmailAccount.
        Assert.Null(nav.SelectedEmailAccount);
        Assert.Equal("Received", nav.SelectedInboxType);
        Assert.Equal((2, 2), (accountChanges, inboxChanges));
    }

    // ── compose: recipient validation ──

    [Fact]
    public void Send_is_refused_on_the_first_unparsable_recipient_in_to_cc_or_bcc()
    {
        // A blank Cc entry is skipped rather than refused, and an empty subject does not block
        // sending, so FirstInvalidRecipient returns null.
        var ok = new MailSendRequest { To = new[] { "bob@y.com" }, Cc = new[] { " " }, Subject = string.Empty };
        Assert.Null(ok.FirstInvalidRecipient());

        var bad = new MailSendRequest { To = new[] { "bob@y.com" }, Cc = new[] { "not an address" }, Bcc = new[] { "also bad" } };
        // To is checked before Cc and Bcc, and the scan stops at the first failure, so "also bad"
        // in Bcc is never reported.
        Assert.Equal("not an address", bad.FirstInvalidRecipient());
    }

    // ── reply / forward quoting ──

    [Fact]
    public void Quote_escapes_headers_keeps_html_body_and_escapes_plain_body()
    {
        // The sender name holds angle brackets and the plain body a less-than sign, so the asserts
        // can see where HTML escaping is applied.
        var plain = new EmailEntity
        {
            Id = "1",
            Sender = "Ann <boss>",
            Email = "ann@x.com",
            ToRecipients = "me@x.com",
            Subject = "**Plan** - Team",
            Timestamp = new DateTime(2026, 1, 2, 3, 4, 0),
            Body = new EmailBodyEntity { ImapPlainBody = "a < b" },
        };
        var quote = OriginalMessageQuote.Html(plain);
        // The display name is quoted and escaped, and the address is wrapped in escaped angle
        // brackets, so neither can open a tag in the quote.
        Assert.Contains("From: \"Ann &lt;boss&gt;\" &lt;ann@x.com&gt;", quote);
        // The subject loses its ** markers, and the header line ends with <br>.
        Assert.Contains("Subject: Plan<br>", quote);
        // A body that is only plain text is HTML-escaped and placed inside a pre block.
        Assert.Contains(">a &lt; b</pre>", quote);

        plain.Body = new EmailBodyEntity { ImapHtmlBody = "<b>hi</b>", ImapPlainBody = "hi" };
        Assert.Contains("<b>hi</b>", OriginalMessageQuote.Html(plain));
        // When an HTML body is present it is used as is and no pre wrapper is emitted, so the
        // plain-text path is not taken.
        Assert.DoesNotContain("<pre", OriginalMessageQuote.Html(plain));
    }

    // ── mail notifications and alerts ──

    [Fact]
    public async Task A_notification_before_the_main_screen_is_held_and_applied_once()
    {
        // The router reads mainReady through the first delegate on each attempt, so flipping the
        // flag later changes its behaviour without rebuilding it.
        bool mainReady = false;
        var selected = new List<string?>();
        var mail = new EmailEntity { Id = "m1", AccountEmail = "me@x.com" };
        var picked = new List<EmailEntity>();
        var router = new MailNotificationRouter(
            () => mainReady,
            account => Task.FromResult(account == "me@x.com"),
            account => selected.Add(account),
            () => Task.CompletedTask,
            (account, id) => Task.FromResult<EmailEntity?>(id == "m1" ? mail : null),
            m => { picked.Add(m); return Task.CompletedTask; });

        // The main screen is not ready, so the request is held as pending instead of being opened.
        await router.RouteAsync("m1", "me@x.com");
        Assert.True(router.HasPending);
        Assert.Empty(picked);

        mainReady = true;
        // Two consume calls open the mail only once: the first takes the pending request and the
        // second finds nothing.
        await router.ConsumePendingAsync();
        await router.ConsumePendingAsync();
        Assert.False(router.HasPending);
        Assert.Equal(new[] { mail }, picked);
        Assert.Equal(new string?[] { "me@x.com" }, selected);

        // An account that is not linked any more is not opened.
        await router.RouteAsync("m1", "old@x.com");
        // picked still holds only the one mail opened above.
        Assert.Single(picked);
    }

    [Fact]
    public void Alerts_show_one_at_a_time_and_a_newer_waiting_alert_replaces_the_older()
    {
        var shown = new List<string>();
        Action? background = null;
        // The delegates are: show an alert and return the chosen index, start a background run,
        // post work to the UI thread, and translate a key. The background runner is captured
        // instead of started, so the test decides when the queue drains, and posting runs inline.
        var queue = new ToastAlertQueue(
            (title, message, choices) => { shown.Add(message); return 0; },
            run => background = run,
            post => post(),
            key => key);

        // All three enqueues happen before the captured background run executes.
        queue.Enqueue("first", null, null);
        queue.Enqueue("second", null, null);
        queue.Enqueue("third", null, null);
        Assert.NotNull(background);
        background!();
        // The run shows first and then the newest waiting alert; second was replaced by third and
        // is never shown.
        Assert.Equal(new[] { "first", "third" }, shown);

        // Once drained, the next alert starts a new round.
        background = null;
        // background was reset to null, so NotNull proves that this enqueue asked for a fresh run.
        queue.Enqueue("fourth", null, null);
        Assert.NotNull(background);
    }
}
