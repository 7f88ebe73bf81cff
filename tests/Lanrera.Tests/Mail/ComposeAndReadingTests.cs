/*
 * Drives the compose side pane, the reading pane and the compose window through view models taken
 * from the shared service container, and checks what the headless views show or what the view
 * models hold. Recipients are committed one at a time through RecipientText and CommitRecipient,
 * and the folded list is opened with its visible "more" button. The reading test adds a mail to
 * the list, selects it and inspects the page the view hands its host. The two reply-all tests
 * prefill from the same mail built by MailWithCc. Tests that add a mail remove it again, because
 * the view models are shared with later tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Avalonia.Views.MainUI.EmailDetail;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.MainUI.Compose;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The compose form's recipient rows and the reading pane's page of a plain-text mail, on the app's own views.</summary>
public class ComposeAndReadingTests
{
    [AvaloniaFact]
    public void Compose_folds_the_recipients_after_the_first_expands_them_and_warns_of_a_malformed_address()
    {
        var vm = Service<EmailSenderViewModel>();
        var view = new EmailSenderView { DataContext = vm };
        var window = Show(view);
        foreach (var address in new[] { "first@example.com", "second@example.com" })
        {
            vm.RecipientText = address;
            vm.CommitRecipient("to");
        }
        Settle(window);

        // With two "to" recipients committed, only the first is shown while the list is folded.
        Assert.Contains("first@example.com", Texts(view));
        Assert.DoesNotContain("second@example.com", Texts(view));
        // Single also asserts that exactly one visible button carries the ToMoreLabel content; its
        // command is run directly with its own parameter, as a click would.
        var more = view.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible && Equals(b.Content, vm.ToMoreLabel));
        more.Command!.Execute(more.CommandParameter);
        Settle(window);
        Assert.Contains("second@example.com", Texts(view));

        // A value with no at sign is committed the same way as a real address; the visible warning
        // text block must then show EmailWarningText.
        vm.RecipientText = "not-an-address";
        vm.CommitRecipient("to");
        Settle(window);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == vm.EmailWarningText);
        window.Close();
    }

    [AvaloniaFact]
    public void A_plain_text_mail_keeps_its_line_breaks_in_the_reading_page()
    {
        var vm = Service<MainUIViewModel>();
        var view = new EmailDetailView { DataContext = vm };
        var window = Show(view);
        // The plain body is the only body content, so the page must be built from ImapPlainBody
        // with its newline characters intact.
        var mail = new EmailEntity
        {
            Id = "plain-lines", AccountEmail = "plain@example.com", Email = "ben@example.com", Sender = "Ben",
            Subject = "Three lines", Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
            Body = new EmailBodyEntity { ImapPlainBody = "One\nTwo\nThree", HasBodyContent = true },
        };
        vm.Emails.Add(mail);
        vm.SelectedEmail = mail;
        Settle(window);

        var page = P12ReadingPaneTests.Pages(view);
        // The expected text carries an escaped quote, which matches how the class attribute
        // appears in the page returned by Pages, followed directly by the three lines with raw
        // newlines.
        Assert.Contains("lanrera-plain&quot;>One\nTwo\nThree", page);
        // The pre-wrap rule is what keeps those raw newlines visible as line breaks when the page
        // is laid out.
        Assert.Contains(".lanrera-plain{white-space:pre-wrap", page);
        // Clearing the selection and removing the mail keep later tests that share this view model
        // from seeing it.
        vm.SelectedEmail = null!;
        vm.Emails.Remove(mail);
        window.Close();
    }

    [AvaloniaFact]
    public void Reply_all_in_the_compose_window_keeps_the_original_cc_recipients()
    {
        var vm = Service<ComposeViewModel>();
        // The session account decides which address counts as the user's own and is dropped from
        // the reply.
        vm.ResolveSessionAccount("me@example.com");
        vm.PrefillReply(MailWithCc(), replyAll: true);

        // From MailWithCc: the sender comes first, then the To recipients minus the own account,
        // so one of the two To addresses remains; in Cc the own address is dropped and only the
        // other one is kept.
        Assert.Equal(new[] { "ben@example.com", "ann@example.com" }, vm.Recipients.Select(r => r.Email));
        Assert.Equal(new[] { "carl@example.com" }, vm.CcRecipients.Select(r => r.Email));
    }

    [AvaloniaFact]
    public async Task Reply_all_in_the_side_pane_keeps_the_original_cc_recipients()
    {
        var vm = Service<EmailSenderViewModel>();
        vm.UpdateAccountEmail("me@example.com");
        // The side pane keeps recipients as plain strings, so the same expectation is written
        // without selecting Email.
        await vm.EnterReplyAllModeAsync(MailWithCc());

        Assert.Equal(new[] { "ben@example.com", "ann@example.com" }, vm.Recipients);
        Assert.Equal(new[] { "carl@example.com" }, vm.CcRecipients);
    }

    /// <summary>
    /// The own account appears both in To and in Cc, so both recipient lists must drop it.
    /// </summary>
    private static EmailEntity MailWithCc() => new()
    {
        Id = "reply-all-cc", AccountEmail = "me@example.com", Email = "ben@example.com", Sender = "Ben",
        ToRecipients = "me@example.com, ann@example.com", Subject = "Plan", Timestamp = DateTime.Now,
        FolderRole = "inbox", InboxType = "Received",
        Body = new EmailBodyEntity { CcRecipients = "carl@example.com, me@example.com", ImapPlainBody = "Hi", HasBodyContent = true },
    };
}
