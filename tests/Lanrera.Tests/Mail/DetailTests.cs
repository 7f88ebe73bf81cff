using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.MainUI.EmailDetail;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The reading pane shows the AI summary of the selected mail above its body.</summary>
public class P12DetailTests
{
    [AvaloniaFact]
    public void Detail_shows_the_ai_summary_of_the_selected_mail()
    {
        var vm = Service<MainUIViewModel>();
        var view = new EmailDetailView { DataContext = vm };
        var window = Show(view);

        var mail = new EmailEntity
        {
            Id = "p12-summary", AccountEmail = "p12@example.com", Email = "ann@example.com", Sender = "Ann",
            Subject = "Budget vote", Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
            AiSummary = "*#/0The board approved the budget.*#/1Hiring starts in May.",
            Body = new EmailBodyEntity { ImapPlainBody = "Minutes of the board meeting." },
        };
        vm.Emails.Add(mail);
        vm.SelectedEmail = mail;
        Settle(window);

        var page = P12ReadingPaneTests.Pages(view);
        Assert.Contains("The board approved the budget.", page);
        Assert.Contains("Minutes of the board meeting.", page);

        vm.SelectedEmail = null!;
        vm.Emails.Remove(mail);
        window.Close();
    }
    [AvaloniaFact]
    public void Selecting_another_mail_hands_the_host_that_mails_page()
    {
        var vm = Service<MainUIViewModel>();
        var view = new EmailDetailView { DataContext = vm };
        var list = new Button();
        var window = Show(new DockPanel { Children = { list, view } });
        EmailEntity Mail(string id, string subject) => new()
        {
            Id = id, AccountEmail = "p12@example.com", Email = "ann@example.com", Sender = "Ann", Subject = subject,
            Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
            Body = new EmailBodyEntity { ImapPlainBody = subject + " body." },
        };
        var first = Mail("p12-first", "Picnic plan");
        var second = Mail("p12-second", "Roof repair");
        vm.Emails.Add(first);
        vm.Emails.Add(second);

        vm.SelectedEmail = second;
        Settle(window);
        Assert.Contains("Roof repair body.", P12ReadingPaneTests.Pages(view));
        // The user reads the page, then clicks another mail in the list: focus leaves the page.
        view.GetVisualDescendants().OfType<WindowlessWebViewHost>().First().Focus();
        list.Focus();
        vm.SelectedEmail = first;
        Settle(window);
        Assert.Contains("Picnic plan body.", P12ReadingPaneTests.Pages(view));

        vm.SelectedEmail = null!;
        vm.Emails.Remove(first);
        vm.Emails.Remove(second);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_text_box_keeps_the_focus_when_the_empty_pane_shows_its_page_again()
    {
        // The pane shows its empty-state page when no mail is listed: the rows that earlier tests left are taken out for now.
        var vm = Service<MainUIViewModel>();
        var listed = vm.Emails.ToList();
        vm.Emails.Clear();
        var view = new EmailDetailView { DataContext = vm };
        var box = new TextBox();
        var window = Show(new DockPanel { Children = { box, view } });
        var host = view.GetVisualDescendants().OfType<WindowlessWebViewHost>().First();
        var web = host.GetVisualDescendants().OfType<NativeWebView>().Single();
        var shown = 0;
        host.PageShown += () => shown++;
        // The engine reports a page shown (headless, no engine runs).
        void Shown() => ((EventHandler<WebViewNavigationCompletedEventArgs>?)typeof(NativeWebView)
            .GetField("_navigationCompleted", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(web))
            ?.Invoke(web, new WebViewNavigationCompletedEventArgs { IsSuccess = true });

        // With no mail selected the pane shows its empty-state page; that first page makes it ready and focused.
        await Until(() => host.Document?.Contains("rp-empty") == true);
        Shown();
        await Until(() => host.IsFocused);
        // The user clicks the box; the pane shows the empty-state page again, and the box keeps the focus.
        box.Focus();
        await Task.Delay(300);
        Shown();
        await Until(() => shown == 2);
        Assert.True(box.IsFocused);
        window.Close();
        foreach (var mail in listed) vm.Emails.Add(mail);
    }
}
