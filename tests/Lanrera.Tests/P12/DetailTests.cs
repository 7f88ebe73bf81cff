using Avalonia.Headless.XUnit;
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
}
