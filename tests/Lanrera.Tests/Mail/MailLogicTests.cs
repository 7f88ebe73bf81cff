/*
 * Checks the mail logic with no server involved: dedupe decisions, own-address correction, logical
 * stream ids, thread ids, MIME parsing and sanitizing, draft id kinds, network-failure
 * classification and the background list filter. OutboxTests then runs a fresh OutboxManager
 * against fake effects. Each effect appends its step name to a shared log under a lock. The step
 * that ends a run completes a TaskCompletionSource, so each test waits on that signal before it
 * reads the order of the log.
 */
using System.Text;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;
using MimeKit;
using Xunit;

namespace Lanrera.Tests;

public class MailLogicTests
{
    [Fact]
    public void Dedupe_local_draft_wins_and_composite_id_promotes_optimistic_row()
    {
        var row = new EmailEntity { Id = "x" };
        // An id with the local draft prefix is skipped even when rows exist under both keys.
        Assert.Equal(DedupeDecision.SkipLocalDraft, DedupeWinnerTool.Decide("drft-1", "cid:a", row, row));
        // No row under the primary id, but one found under the composite id: that optimistic row
        // is promoted instead of creating a new one.
        Assert.Equal(DedupeDecision.PromoteOptimistic, DedupeWinnerTool.Decide("INBOX:5", "cid:a", null, row));
        // When the primary-id row exists, it is updated, whatever the composite lookup found.
        Assert.Equal(DedupeDecision.Update, DedupeWinnerTool.Decide("INBOX:5", "cid:a", row, row));
        // Without a composite id the secondary-key row is ignored.
        Assert.Equal(DedupeDecision.CreateFresh, DedupeWinnerTool.Decide("INBOX:5", null, null, row));
    }

    [Fact]
    public void Address_fix_swaps_own_sender_for_first_recipient_on_received_rows_only()
    {
        var received = new EmailEntity { Email = "Me@x.com", Sender = "Me@x.com", ToRecipients = "bob@y.com, carol@z.com", InboxType = "Received", FolderRole = "inbox" };
        // The sender equals the account apart from case, and the row is a received inbox row, so
        // Email becomes the first address in ToRecipients.
        EmailAddressMatchTool.Fix(received, "me@x.com");
        Assert.Equal("bob@y.com", received.Email);

        var sent = new EmailEntity { Email = "me@x.com", ToRecipients = "bob@y.com", InboxType = "Received", FolderRole = "inbox, sent" };
        // FolderRole also lists sent, so the row keeps its own address as Email.
        EmailAddressMatchTool.Fix(sent, "me@x.com");
        Assert.Equal("me@x.com", sent.Email);
    }

    [Fact]
    public void Address_match_ignores_case_and_spaces_and_falls_back_to_account()
    {
        // A list entry matches after trimming and ignoring case. The second case matches through
        // the account fallback. An empty list matches nothing, even when an account is given.
        Assert.True(EmailAddressMatchTool.Matches(new[] { " Bob@Y.com " }, "bob@y.com", null));
        Assert.True(EmailAddressMatchTool.Matches(new[] { "me@x.com" }, "bob@y.com", "ME@x.com"));
        Assert.False(EmailAddressMatchTool.Matches(Array.Empty<string>(), "bob@y.com", "me@x.com"));
    }

    [Fact]
    public void Stream_id_prefers_anchor_then_message_id_then_row_id()
    {
        // AnchorURI is trimmed and wins when present; without it RfcMessageID is used, and with
        // neither the row Id.
        Assert.Equal("anchor", StreamIdentifier.LogicalId(new EmailEntity { Id = "r", RfcMessageID = "m", AnchorURI = " anchor " }));
        Assert.Equal("m", StreamIdentifier.LogicalId(new EmailEntity { Id = "r", RfcMessageID = "m" }));
        Assert.Equal("r", StreamIdentifier.LogicalId(new EmailEntity { Id = "r" }));
    }

    [Fact]
    public void Reply_joins_the_thread_of_the_message_it_references()
    {
        // One builder keeps state across calls. The reply references the root, so it gets the
        // root's thread id. The reply to the reply carries both ids and lands in the same thread.
        // An unrelated id starts a new thread.
        var tb = new ThreadBuilder();
        var root = tb.ComputeThreadId("<a@x>", null, null);
        var reply = tb.ComputeThreadId("<b@x>", new[] { "<a@x>" }, "<a@x>");
        var replyToReply = tb.ComputeThreadId("<c@x>", new[] { "<a@x>", "<b@x>" }, "<b@x>");
        Assert.Equal(root, reply);
        Assert.Equal(root, replyToReply);
        Assert.NotEqual(root, tb.ComputeThreadId("<z@x>", null, null));
    }

    [Fact]
    public void Mails_with_an_empty_message_id_and_no_references_stay_in_threads_of_their_own()
    {
        var tb = new ThreadBuilder();
        // Two equal but empty message ids must not be merged into one thread just because they
        // compare equal.
        Assert.NotEqual(tb.ComputeThreadId("", null, null), tb.ComputeThreadId("", null, null));
    }

    [Fact]
    public void Parsing_mime_strips_scripts_and_keeps_attachments()
    {
        // The HTML carries an inline handler, a javascript link and a script element. Each must be
        // gone from parsed.Html, while the text body and the attachment survive.
        var builder = new BodyBuilder
        {
            HtmlBody = "<p onclick=\"x()\">hi<a href=\"javascript:evil()\">l</a></p><script>bad()</script>",
            TextBody = "hi",
        };
        builder.Attachments.Add("a.txt", Encoding.UTF8.GetBytes("data"), new ContentType("text", "plain"));
        var msg = new MimeMessage { Subject = "s", Body = builder.ToMessageBody() };
        // The message is written out to bytes because Parse takes the raw message data.
        using var ms = new MemoryStream();
        msg.WriteTo(ms);

        var parsed = new EmailParser().Parse(ms.ToArray());

        Assert.DoesNotContain("script", parsed.Html);
        Assert.DoesNotContain("onclick", parsed.Html);
        Assert.DoesNotContain("javascript:", parsed.Html);
        Assert.Equal("hi", parsed.Plain?.Trim());
        Assert.Equal("a.txt", Assert.Single(parsed.Attachments).FileName);
    }

    [Theory]
    [InlineData("123", DraftIdKind.ImapUid)]
    [InlineData("AAMkAGI2=", DraftIdKind.GraphMessageId)]
    [InlineData("", DraftIdKind.None)]
    public void Draft_id_kind_decides_how_a_draft_is_removed(string id, DraftIdKind kind)
    {
        // For the numeric id the out uid is 123; for the Graph-style id and the empty id it stays
        // 0.
        Assert.Equal(kind, DraftComposer.ClassifyDraftId(id, out var uid));
        Assert.Equal(kind == DraftIdKind.ImapUid ? 123u : 0u, uid);
    }

    [Fact]
    public void Only_connection_failures_send_a_draft_to_the_device()
    {
        // A socket error wrapped as an inner exception still counts as a network failure.
        // Cancellation and an unrelated error do not count.
        Assert.True(DraftComposer.IsNetworkFailure(new InvalidOperationException("wrap", new System.Net.Sockets.SocketException())));
        Assert.False(DraftComposer.IsNetworkFailure(new OperationCanceledException()));
        Assert.False(DraftComposer.IsNetworkFailure(new InvalidOperationException("no drafts folder")));
    }

    [Fact]
    public void Filter_keeps_received_mail_of_the_account_matching_every_search_token()
    {
        // Every DTO defaults to the Bob sender and an invoice subject, so only the overridden
        // field decides whether a row drops out.
        EmailFilterManager.EmailFilterDTO Dto(string id, string role, string account = "me@x.com", bool archived = false, string subject = "invoice")
            => new(new EmailEntity { Id = id, AccountEmail = account, FolderRole = role, Sender = "Bob", Email = "bob@y.com", Subject = subject, IsArchived = archived });
        var dtos = new[]
        {
            Dto("keep", "received"), Dto("trash", "trash"), Dto("archived", "received", archived: true),
            Dto("other", "received", account: "you@x.com"), Dto("sent", "sent"), Dto("nomatch", "received", subject: "hello"),
            Dto("removing", "sent"),
        };
        // The account differs only in case, the tab is Received, and the search "bob invoice" has
        // two tokens, both of which must match.
        var snapshot = new EmailFilterManager.FilterSnapshot("ME@x.com", "Received", "", new HashSet<string>(), "bob invoice",
            EmailFilterManager.ArchiveCategory.All);
        var context = new EmailFilterManager.FilterContext(new Dictionary<string, string>(), new Dictionary<string, string>(), new[] { "Received" });

        // Traced: keep passes every check. The trash, archived, other-account, sent and nomatch
        // rows each fail one check. The removing row is kept only because its id is in the last
        // set.
        var ids = EmailFilterManager.Shared.FilterInBackground(dtos, snapshot, context, new HashSet<string>(), new HashSet<string> { "removing" });

        // A row being removed stays until its animation ends, whatever the filters say.
        Assert.Equal(new[] { "keep", "removing" }, ids);
    }
}

public class OutboxTests
{
    /// <summary>
    /// Builds an outbox whose effects record their order. Persist and Send succeed or fail as
    /// asked. RemoveRow always ends a run, and RestoreDraft ends it when persist failed, since
    /// nothing is removed then.
    /// </summary>
    private static (OutboxManager Outbox, List<string> Log, TaskCompletionSource Done) Build(bool persistOk, bool sendOk)
    {
        var log = new List<string>();
        // RunContinuationsAsynchronously keeps the waiting test from resuming inline inside an
        // effect that still holds the log lock.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var fx = new OutboxManager.OutboxEffects(
            Persist: _ => { lock (log) log.Add("persist"); return Task.FromResult(persistOk); },
            Send: _ => { lock (log) log.Add("send"); return sendOk ? Task.CompletedTask : Task.FromException(new IOException("smtp down")); },
            RemoveRow: (_, _) => { lock (log) log.Add("remove"); done.TrySetResult(); return Task.FromResult(true); },
            RestoreDraft: _ => { lock (log) log.Add("draft"); if (!persistOk) done.TrySetResult(); return Task.FromResult(true); },
            ShowAlarm: (_, _, _) => { });
        // The logger writes to a null factory, so logging has no effect on the run.
        var logger = new Lanrera.Windows.Logger.ImapLogger(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        return (new OutboxManager(fx, new Lanrera.Windows.Core.EventBus(), logger), log, done);
    }

    private static MailSendRequest Request(string body) => new() { From = "me@x.com", To = new[] { "bob@y.com" }, Subject = "s", HtmlBody = body };

    [Fact]
    public async Task Failed_send_restores_a_draft_before_dropping_the_row_and_unsaved_mail_is_never_sent()
    {
        // Send fails after a good persist: the draft is restored first and the row removed after,
        // giving the four-step log.
        var (outbox, log, done) = Build(persistOk: true, sendOk: false);
        outbox.Enqueue(Request("a"), "s");
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "persist", "send", "draft", "remove" }, log);

        // Persist fails: Send is never reached, and only the draft restore follows.
        var (unsaved, log2, done2) = Build(persistOk: false, sendOk: true);
        unsaved.Enqueue(Request("b"), "s");
        await done2.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { "persist", "draft" }, log2);
    }

    [Fact]
    public async Task Same_content_under_a_new_client_id_within_seconds_is_blocked()
    {
        var (outbox, log, done) = Build(persistOk: true, sendOk: true);
        outbox.Enqueue(Request("same"), "s");
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The second enqueue repeats the same body right after the first run ended. Within the 200
        // ms wait it must not reach Persist again.
        outbox.Enqueue(Request("same"), "s");
        await Task.Delay(200);
        Assert.Equal(1, log.Count(l => l == "persist"));
    }
}
