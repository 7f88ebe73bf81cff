/*
 * Runs end-to-end mail jobs against a local IMAP and SMTP server. The app's services are paired
 * with direct MailKit sessions that plant mail and then read the results straight off the server.
 * Most tests first call LinkAnnAsync, which links the Ann mailbox through the custom-email wizard
 * only when it is not linked yet, so the tests share one linked account across the collection.
 * Sync is asynchronous, so checks go through EventuallyAsync, which polls a probe and can press
 * the app's fetch-all. Each test adds a random suffix to its subject or name, so mail left by
 * other runs does not match.
 */
using Avalonia.Headless.XUnit;
using LanreraServer;
using Lanrera.Windows.AiProposal.Transport;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Views.Settings;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>
/// The mail jobs against the mail server on this machine (stubs/mail/start, which .ci/run starts):
/// users ann@lanrera.test and ben@lanrera.test on IMAP localhost:993 and SMTP localhost:587.
/// </summary>
[CollectionDefinition("MailServer", DisableParallelization = true)]
public class MailServerCollection : ICollectionFixture<MailServerCollection.AnnUnlinkedAtEnd>
{
    /// <summary>When the collection ends, ann's mailbox is removed as Settings removes an account: its sync stops, so ann's
    /// mail no longer reloads the app's mail list under the tests after it.</summary>
    public sealed class AnnUnlinkedAtEnd : IAsyncDisposable
    {
        /// <summary>
        /// xUnit disposes a collection fixture once after the collection's last test, so the unlink
        /// runs exactly then.
        /// </summary>
        public async ValueTask DisposeAsync() =>
            await Service<Lanrera.Windows.Manager.Auth.AuthManager>().UnlinkEmailAsync("ann@lanrera.test", force: true);
    }
}

/// <summary>
/// Joining the collection runs these tests one at a time and ties them to the fixture's unlink at
/// the end.
/// </summary>
[Collection("MailServer")]
public class MailServerTests
{
    private const string Ann = "ann@lanrera.test", AnnPassword = "ann-lanrera";
    private const string Ben = "ben@lanrera.test", BenPassword = "ben-lanrera";

    /// <summary>
    /// Opens a direct IMAP session on port 993 with TLS from the start of the connection; the
    /// caller owns and disposes it.
    /// </summary>
    private static async Task<ImapClient> OpenAsync(string user, string password)
    {
        var imap = new ImapClient();
        await imap.ConnectAsync("localhost", 993, MailKit.Security.SecureSocketOptions.SslOnConnect);
        await imap.AuthenticateAsync(user, password);
        return imap;
    }

    /// <summary>
    /// Fills the custom-email wizard for a manual "other" account with both hosts set to localhost.
    /// Connecting is left to the caller through ConnectImapCommand.
    /// </summary>
    private static CustomEmailWizardViewModel Wizard(string email, string password)
    {
        var wizard = Service<CustomEmailWizardViewModel>();
        wizard.ChooseKindCommand.Execute("other");
        wizard.SelectPresetCommand.Execute(wizard.Presets.Single(p => p.IsManual));
        wizard.Email = email;
        wizard.OtherPassword = password;
        wizard.ImapHost = "localhost";
        wizard.SmtpHost = "localhost";
        return wizard;
    }

    /// <summary>Signed in on the stand-in server and ann's mailbox linked through the wizard, unless an earlier test linked it.</summary>
    internal static async Task LinkAnnAsync()
    {
        // Compares addresses ignoring case, so repeated calls from several tests link the mailbox
        // only once.
        if (Service<Lanrera.Windows.Manager.UserManager>().FetchLinkedEmails().Contains(Ann, StringComparer.OrdinalIgnoreCase)) return;
        // Creates a session for a stub user and sets it as a restored token, so the wizard runs
        // while signed in.
        var token = StubStore.NewSession(StubStore.UserByEmail("mail-tests@example.com", "google"));
        Service<SessionTokenManager>().SetToken(token, SessionTokenManager.TokenSource.Restore);
        var wizard = Wizard(Ann, AnnPassword);
        await wizard.ConnectImapCommand.ExecuteAsync(null);
        // A failed connection leaves Step at another value, so this assert stops a dependent test
        // at its first step.
        Assert.Equal(WizardStep.Success, wizard.Step);
    }

    /// <summary>The mail header's "fetch all", pressed by a wait whose mail may come only with the next IDLE change.</summary>
    internal static Task FetchAllAsync() => Service<Lanrera.Windows.ViewModels.MainUIViewModel>().SyncNowCommand.ExecuteAsync(null);

    /// <summary>
    /// Polls the probe up to 120 times with 500 ms pauses, about a minute in all, and returns the
    /// first non-null result. After every twentieth miss (i = 19, 39, …) it runs the nudge before
    /// pausing, which presses fetch-all roughly every ten seconds. With no result it throws
    /// TimeoutException.
    /// </summary>
    internal static async Task<T> EventuallyAsync<T>(Func<Task<T?>> probe, Func<Task>? nudge = null) where T : class
    {
        for (var i = 0; i < 120; i++)
        {
            if (await probe() is { } found) return found;
            if (i % 20 == 19 && nudge is not null) await nudge();
            await Task.Delay(500);
        }
        throw new TimeoutException("not seen within a minute");
    }

    [AvaloniaFact]
    public async Task Wizard_links_the_mailbox_and_sync_lists_a_mail_put_in_it()
    {
        // The first eight hex digits of a new Guid make the subject unique to this run.
        var subject = "Sync check " + Guid.NewGuid().ToString("N")[..8];
        using (var imap = await OpenAsync(Ann, AnnPassword))
        {
            var mail = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "put there by the test" } };
            mail.From.Add(MailboxAddress.Parse(Ben));
            mail.To.Add(MailboxAddress.Parse(Ann));
            await imap.Inbox.AppendAsync(mail, MessageFlags.None);
        }

        // Linking comes after the mail is planted, so either the first sync or a nudged fetch-all
        // must bring it in.
        await LinkAnnAsync();

        var repo = Service<IEmailRepository>();
        // Linked by an earlier test, the mailbox gets the mail over IDLE; fetch-all is pressed as for the other mails put there.
        var synced = await EventuallyAsync(async () => (await repo.GetEmailsAsync(Ann, "inbox")).FirstOrDefault(e => e.Subject?.Contains(subject) == true),
            FetchAllAsync);
        // On a received row Email holds the other party, here the sender.
        Assert.Equal(Ben, synced.Email);
    }

    [AvaloniaFact]
    public async Task A_mailbox_removed_and_linked_again_syncs_its_earlier_mail_once()
    {
        await LinkAnnAsync();
        var subject = "Relink check " + Guid.NewGuid().ToString("N")[..8];
        using (var imap = await OpenAsync(Ann, AnnPassword))
            await imap.Inbox.AppendAsync(new MimeMessage([MailboxAddress.Parse(Ben)], [MailboxAddress.Parse(Ann)], subject,
                new TextPart("plain") { Text = "there before the removal" }), MessageFlags.None);
        var repo = Service<IEmailRepository>();
        async Task<List<Lanrera.Windows.Models.EmailEntity>?> RowsAsync()
        {
            var rows = (await repo.GetEmailsAsync(Ann, "inbox")).Where(e => e.Subject?.Contains(subject) == true).ToList();
            return rows.Count == 0 ? null : rows;
        }
        // The first sighting proves the row exists before the account is removed.
        await EventuallyAsync(RowsAsync, FetchAllAsync);

        // Removed as Settings removes it (its store goes), then linked again: the mail from before the removal comes back once.
        Assert.Equal(UnlinkResult.Done, await Service<AuthManager>().UnlinkEmailAsync(Ann, force: true));
        await LinkAnnAsync();
        // No nudge here: after relinking, sync alone must bring the mail back, and Single fails if
        // it is listed twice.
        Assert.Single(await EventuallyAsync(RowsAsync));
    }

    [AvaloniaFact]
    public async Task Unsubscribe_by_mailto_on_a_synced_mail_sends_the_request_to_the_list()
    {
        await LinkAnnAsync();
        var token = "unsubscribe-" + Guid.NewGuid().ToString("N")[..8];
        using (var imap = await OpenAsync(Ann, AnnPassword))
        {
            var mail = new MimeMessage { Subject = "Newsletter " + token, Body = new TextPart("plain") { Text = "news" } };
            mail.From.Add(MailboxAddress.Parse(Ben));
            mail.To.Add(MailboxAddress.Parse(Ann));
            // The header points unsubscribe at a mailto for Ben with the token as its subject, so
            // the request can be found later by that token.
            mail.Headers.Add("List-Unsubscribe", $"<mailto:{Ben}?subject={token}>");
            await imap.Inbox.AppendAsync(mail, MessageFlags.None);
        }

        var repo = Service<IEmailRepository>();
        // A mail put in the mailbox while IDLE starts can wait for the next change; the header's "fetch all" takes it.
        var synced = await EventuallyAsync(async () => (await repo.GetEmailsAsync(Ann, "inbox")).FirstOrDefault(e => e.Subject?.Contains(token) == true),
            FetchAllAsync);
        // BuildPlan reads the synced row; IsType asserts that it produced a plan and not another
        // result.
        var plan = Assert.IsType<UnsubscribeService.UnsubPlan>(UnsubscribeService.BuildPlan(synced));
        Assert.Equal(UnsubscribeService.UnsubResult.Unsubscribed, (await Service<UnsubscribeService>().PerformAsync(plan, Ann)).Result);

        // Success is only proven once the mailto request itself arrives in Ben's inbox, found by
        // searching the token.
        await FindAsync(Ben, BenPassword, imap => imap.Inbox, token);
    }

    [AvaloniaFact]
    public async Task Sent_mail_with_an_attachment_arrives_for_the_recipient_and_in_the_sent_folder()
    {
        await LinkAnnAsync();
        var subject = "Send check " + Guid.NewGuid().ToString("N")[..8];

        // Enqueue does not wait for delivery; the outcome is observed only on the server.
        Service<OutboxManager>().Enqueue(new MailSendRequest
        {
            From = Ann, To = [Ben, Ann], Subject = subject, HtmlBody = "<p>the plan</p>", PlainBody = "the plan",
            Attachments = [new MailSendAttachment("q3 numbers"u8.ToArray(), "plan.txt")],
        }, subject);

        var arrived = await FindAsync(Ben, BenPassword, imap => imap.Inbox, subject);
        Assert.Equal("plan.txt", Assert.Single(arrived.Attachments.OfType<MimePart>()).FileName);
        // The To header keeps the recipients in the order they were given.
        Assert.Equal([Ben, Ann], arrived.To.Mailboxes.Select(m => m.Address));
        // Ann is also a recipient, so her inbox must get a copy, and her Sent folder must hold the
        // sent copy.
        await FindAsync(Ann, AnnPassword, imap => imap.Inbox, subject);
        await FindAsync(Ann, AnnPassword, imap => imap.GetFolder(SpecialFolder.Sent), subject);
    }

    /// <summary>The mail with this subject in a user's folder, read straight off the server once it is there.</summary>
    private static async Task<MimeMessage> FindAsync(string user, string password, Func<ImapClient, IMailFolder> folderOf, string subject)
    {
        // The session stays open across polls. Each probe reopens the folder read-only, searches
        // the subject, fetches the first match and closes the folder again.
        using var imap = await OpenAsync(user, password);
        var folder = folderOf(imap);
        return await EventuallyAsync(async () =>
        {
            await folder.OpenAsync(FolderAccess.ReadOnly);
            var uids = await folder.SearchAsync(MailKit.Search.SearchQuery.SubjectContains(subject));
            var found = uids.Count == 0 ? null : await folder.GetMessageAsync(uids[0]);
            await folder.CloseAsync();
            return found;
        });
    }

    [AvaloniaFact]
    public async Task Marking_a_mail_read_and_unread_from_its_row_sets_the_flag_on_the_server()
    {
        await LinkAnnAsync();
        var subject = "Read check " + Guid.NewGuid().ToString("N")[..8];
        // This session stays open for the whole test and is reused by each flag probe below.
        using var imap = await OpenAsync(Ann, AnnPassword);
        var mail = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "read me" } };
        mail.From.Add(MailboxAddress.Parse(Ben));
        mail.To.Add(MailboxAddress.Parse(Ann));
        await imap.Inbox.AppendAsync(mail, MessageFlags.None);

        var repo = Service<IEmailRepository>();
        var row = await EventuallyAsync(async () => (await repo.GetEmailsAsync(Ann, "inbox")).FirstOrDefault(e => e.Subject?.Contains(subject) == true),
            FetchAllAsync);
        // The row's unread dot binds its list's ToggleReadCommand.
        Lanrera.Windows.ViewModels.IMailCellHost list = Service<Lanrera.Windows.ViewModels.MainUIViewModel>();
        // The first toggle marks the unread mail read and the second marks it unread. Each toggle
        // waits until the server's Seen flag agrees.
        foreach (var read in new[] { true, false })
        {
            list.ToggleReadCommand.Execute(row);
            await EventuallyAsync(async () =>
            {
                await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
                var uids = await imap.Inbox.SearchAsync(MailKit.Search.SearchQuery.SubjectContains(subject));
                // Single assumes exactly one mail carries the unique subject.
                var flags = (await imap.Inbox.FetchAsync(uids, MessageSummaryItems.Flags)).Single().Flags;
                await imap.Inbox.CloseAsync();
                // The subject is returned only as a non-null marker, because EventuallyAsync needs
                // a reference result.
                return flags!.Value.HasFlag(MessageFlags.Seen) == read ? subject : null;
            });
        }
    }

    /// <summary>A draft from ann to ben with this subject, saved to the server through the program's DraftComposer.</summary>
    private static Task<string> SaveDraftAsync(string subject)
    {
        var draft = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "to finish later" } };
        draft.From.Add(MailboxAddress.Parse(Ann));
        draft.To.Add(MailboxAddress.Parse(Ben));
        // Returns the id under which the composer saved the draft on the server.
        return Service<DraftComposer>().SaveDraftAsync(Ann, "localhost", 993, draft);
    }

    [AvaloniaFact]
    public async Task A_draft_saved_to_the_server_has_its_row_in_the_draft_folder()
    {
        await LinkAnnAsync();
        var subject = "Draft check " + Guid.NewGuid().ToString("N")[..8];
        var composer = Service<DraftComposer>();
        var draftId = await SaveDraftAsync(subject);

        // The row is read straight after saving, with no polling, so the save itself must write
        // the local draft row.
        var row = Assert.Single(await Service<IEmailRepository>().GetEmailsAsync(Ann, "draft"), e => e.Subject?.Contains(subject) == true);
        // LocalRowIdFor maps the server draft id to the local row id, and the saved row must carry
        // exactly that id.
        Assert.Equal(composer.LocalRowIdFor(draftId), row.Id);
        // ToRecipients is a comma-separated string; with one recipient it splits to a single
        // address.
        Assert.Equal([Ben], row.ToRecipients!.Split(','));

        // Reopened from its row and sent, the draft is removed from the server's Drafts folder under the row's id.
        await composer.FinalizeAfterSendAsync(Ann, "localhost", 993, row.Id, toTrash: false);
        // The local draft row must be gone as soon as finalizing returns, and the server's Drafts
        // folder must no longer hold the subject.
        Assert.DoesNotContain(await Service<IEmailRepository>().GetEmailsAsync(Ann, "draft"), e => e.Id == row.Id);
        using var imap = await OpenAsync(Ann, AnnPassword);
        var drafts = imap.GetFolder(SpecialFolder.Drafts);
        await drafts.OpenAsync(FolderAccess.ReadOnly);
        Assert.Empty(await drafts.SearchAsync(MailKit.Search.SearchQuery.SubjectContains(subject)));
    }

    [AvaloniaFact]
    public async Task A_draft_deleted_from_the_draft_list_lies_in_the_trash_as_no_draft()
    {
        await LinkAnnAsync();
        var subject = "Draft delete " + Guid.NewGuid().ToString("N")[..8];
        await SaveDraftAsync(subject);
        var repo = Service<IEmailRepository>();
        var row = Assert.Single(await repo.GetEmailsAsync(Ann, "draft"), e => e.Subject?.Contains(subject) == true);

        // The row's delete in the Draft list; the sync lists any mail flagged \Draft (or any draft row) under Draft.
        await Service<Lanrera.Windows.ViewModels.MainUIViewModel>().TrashCommand.ExecuteAsync(row);
        // The same row id is found under trash at once, with IsDraft cleared.
        Assert.False(Assert.Single(await repo.GetEmailsAsync(Ann, "trash"), e => e.Id == row.Id).IsDraft);
        using var imap = await OpenAsync(Ann, AnnPassword);
        var trash = imap.GetFolder(SpecialFolder.Trash);
        // The server's trash copy can lag behind the local row, so it is polled.
        var trashed = await EventuallyAsync(async () =>
        {
            await trash.OpenAsync(FolderAccess.ReadOnly);
            var uids = await trash.SearchAsync(MailKit.Search.SearchQuery.SubjectContains(subject));
            var found = uids.Count == 0 ? null : (await trash.FetchAsync(uids, MessageSummaryItems.Flags)).Single();
            await trash.CloseAsync();
            return found;
        });
        // The server copy must lose its Draft flag too, or sync would list it under Draft again.
        Assert.False(trashed.Flags!.Value.HasFlag(MessageFlags.Draft));
    }

    [AvaloniaFact]
    public async Task The_sidebar_shows_the_mailbox_section_by_its_address_with_a_folder_made_on_its_server()
    {
        await LinkAnnAsync();
        // The new folder is created under the first personal namespace; the true argument makes it
        // a folder that holds messages.
        var folder = "Projects-" + Guid.NewGuid().ToString("N")[..8];
        using (var imap = await OpenAsync(Ann, AnnPassword))
            await imap.GetFolder(imap.PersonalNamespaces[0]).CreateAsync(folder, true);

        var view = new Lanrera.Avalonia.Views.MainUI.Sidebar.SidebarView();
        var window = Show(view);
        // Counts are refreshed and accounts loaded explicitly, then Until waits for both the
        // address and the new folder name to appear among the view's texts.
        await Service<Lanrera.Windows.ViewModels.MainUIViewModel>().Navigator.RefreshCountsAsync();
        await Assert.IsType<Lanrera.Windows.Views.MainUI.Sidebar.SidebarViewModel>(view.DataContext).LoadAccountsAsync();
        await Until(() => Texts(view).Contains(Ann) && Texts(view).Contains(folder));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Wizard_with_a_wrong_password_shows_the_login_error()
    {
        // The wizard is filled with a password that the server rejects.
        var wizard = Wizard(Ben, "not-" + BenPassword);
        await wizard.ConnectImapCommand.ExecuteAsync(null);
        Assert.Equal(WizardStep.Error, wizard.Step);
        // The error must be exactly the localized string that the wizard's indexer returns for the
        // auth-failure key.
        Assert.Equal(wizard["wf.customWizard.errorAuthFailed"], wizard.ErrorMessage);
    }
}
