/*
 * Opens the mail screens headlessly on view models taken from the app's container. The tests check
 * what those screens draw and how their controls reach the models. Tests that add mails or recent
 * searches to a model remove them again before closing their window. The recent-search test drives
 * real pointer input through a local Click helper, which waits for the animated popup to settle.
 * The sidebar test builds rows from the sidebar's own data templates inside an AccountSectionHost,
 * so their context menus bind to an account section.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia;
using Lanrera.Avalonia.Views.EmailControl;
using Lanrera.Avalonia.Views.MainUI;
using Lanrera.Avalonia.Views.MainUI.Compose;
using Lanrera.Avalonia.Views.MainUI.EmailDetail;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.MainUI.Sidebar;
using Lanrera.Avalonia.Views.MainUI.Toolbar;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.MainUI.Sidebar;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The mail screens open on their view models from the app's container and show what those hold.</summary>
public class P12MailViewsTests
{
    private static EmailEntity Mail(string id, string subject) => new()
    {
        Id = id, AccountEmail = "p12@example.com", Email = "bob@example.com", Sender = "Bob",
        Subject = subject, Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
    };

    [AvaloniaFact]
    public void Main_screen_shows_its_panes_and_the_mails_of_its_model()
    {
        var vm = Service<MainUIViewModel>();
        var view = new MainUIView { DataContext = vm };
        var window = Show(view);

        Assert.Single(view.GetVisualDescendants().OfType<SidebarView>());
        Assert.Single(view.GetVisualDescendants().OfType<ToolbarView>());
        Assert.Single(view.GetVisualDescendants().OfType<EmailDetailView>());
        var list = Assert.Single(view.GetVisualDescendants().OfType<EmailListView>());

        var mail = Mail("p12-main", "Quarterly plan review");
        // On top, as the list draws only the rows in view; a reload of a mailbox that an earlier test linked may
        // replace the model's rows meanwhile, and then the mail is put back.
        for (var i = 0; i < 20 && !Texts(list).Any(t => t.Contains("Quarterly plan review")); i++)
        {
            // The mail goes back in only if a reload dropped it; each round settles the window and
            // sleeps 50 ms, giving up after 20 rounds, about a second, and leaving the final
            // assert to decide.
            if (!vm.Emails.Contains(mail)) vm.Emails.Insert(0, mail);
            Settle(window);
            Thread.Sleep(50);
        }
        Assert.Contains(Texts(list), t => t.Contains("Quarterly plan review"));

        vm.SelectedEmail = null!;
        vm.Emails.Remove(mail);
        window.Close();
    }

    [AvaloniaFact]
    public void A_recent_search_row_runs_its_search_and_its_x_removes_it()
    {
        var vm = Service<MainUIViewModel>();
        var view = new ToolbarView { DataContext = vm };
        var window = Show(view);
        // Submitting the two queries records them as recent searches; leaving the results then
        // empties the box so the popup lists them.
        foreach (var query in new[] { "p12 zebra", "p12 picnic" })
        {
            vm.SearchText = query;
            vm.SubmitSearchCommand.Execute(null);
        }
        vm.ExitSearchResultsCommand.Execute(null);
        Settle(window);

        // The user clicks into the empty box: the two searches show as rows.
        void Click(Control target, bool press = true)
        {
            var top = TopLevel.GetTopLevel(target)!;
            // The target's centre in top-level coordinates, read again on each round because the
            // panel moves while it grows.
            Point At() => target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), top)!.Value;
            // The panel grows in (0.18 s): the pointer waits until the target stands still and takes the hit there.
            var point = At();
            // Up to 100 rounds of 20 ms with a forced render tick; a round ends the wait when two
            // samples match and the hit test lands on the target or one of its children.
            for (var i = 0; i < 100; i++)
            {
                Thread.Sleep(20);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Settle(window);
                var now = At();
                if (now == point && top.InputHitTest(now) is Visual hit && (hit == target || target.IsVisualAncestorOf(hit))) break;
                point = now;
            }
            top.MouseMove(point);
            if (press)
            {
                top.MouseDown(point, MouseButton.Left);
                top.MouseUp(point, MouseButton.Left);
            }
            Settle(window);
        }
        Click(view.FindControl<Border>("SearchBox")!);
        // A row is looked up anew on each call by its recentRow class and the query in its
        // CommandParameter, so it reflects the popup as it stands.
        Button Row(string query) => view.FindControl<Popup>("RecentPopup")!.Child!.GetVisualDescendants().OfType<Button>()
            .First(b => b.Classes.Contains("recentRow") && Equals(b.CommandParameter, query));

        // The x of one row (shown while the pointer is over the row) removes it; the other row runs its search.
        Click(Row("p12 picnic"), press: false);
        // The x is the one button inside the row carrying recentDelete; clicking it must drop only
        // that query from RecentSearches.
        Click(Row("p12 picnic").GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("recentDelete")));
        Assert.DoesNotContain("p12 picnic", vm.RecentSearches);
        // Clicking the remaining row puts its query in the box and switches to search results.
        Click(Row("p12 zebra"));
        Assert.Equal("p12 zebra", vm.SearchText);
        Assert.True(vm.IsShowingSearchResults);

        // Cleanup leaves search mode and removes the zebra entry, the only one of the two still
        // recorded.
        vm.ExitSearchResultsCommand.Execute(null);
        vm.RemoveRecentSearchCommand.Execute("p12 zebra");
        window.Close();
    }

    [AvaloniaFact]
    public void Compose_prefills_a_reply_to_the_source_mail()
    {
        var compose = new ComposeView();
        var window = Show(compose);

        // A Reply session on a mail with the subject Budget draft must show that subject somewhere
        // in the compose form.
        compose.BeginSession(new ComposeRequested("p12@example.com", Mail("p12-compose", "Budget draft"), ComposeMode.Reply));
        Settle(window);

        Assert.Contains(Texts(compose), t => t.Contains("Budget draft"));
        window.Close();
    }

    [AvaloniaFact]
    public void Email_workspace_shows_the_sender_form_of_its_model()
    {
        var vm = Service<EmailControlViewModel>();
        var view = new EmailWorkspaceView { DataContext = vm };
        var window = Show(view);

        var sender = Assert.Single(view.GetVisualDescendants().OfType<EmailSenderView>());
        // The sender form must run on the workspace's own SenderVM, so a subject set there appears
        // in its texts through binding.
        Assert.Same(vm.SenderVM, sender.DataContext);
        Assert.Single(view.GetVisualDescendants().OfType<PersonaSidebarView>());

        vm.SenderVM.Subject = "Launch checklist";
        Assert.Contains(Texts(sender), t => t == "Launch checklist");
        window.Close();
    }

    [AvaloniaFact]
    public void A_category_row_and_a_label_row_are_built_and_their_menus_reach_their_account_section()
    {
        var sidebar = new SidebarView();
        var windows = new List<Window>();
        List<MenuItem> OpenMenu(string templateKey, string email, string provider, out SidebarViewModel.AccountSectionVM section)
        {
            // Builds a row for a node named Red from the sidebar's named template and hosts it
            // under an AccountSectionHost that carries a fresh section for the given account. It
            // then opens the row's single context menu and returns that menu's items.
            var template = Assert.IsAssignableFrom<IDataTemplate>(sidebar.FindResource(templateKey));
            section = new SidebarViewModel.AccountSectionVM(new UserEntity { Email = email, Provider = provider },
                Service<MainUIViewModel>().Navigator, Service<GmailLabelApiClient>(), new GraphCategoryApiClient(), Service<AccessTokenManager>());
            var node = new NavigatorViewModel.InboxFolderNode { Name = "Red", FullPath = "Red" };
            var row = template.Build(node)!;
            row.DataContext = node;
            // The host supplies the section the menu's commands are read from; the asserts below
            // compare those commands by identity.
            var window = Show(new AccountSectionHost { Section = section, Content = row });
            windows.Add(window);
            Assert.Contains("Red", Texts(row));
            var button = row.GetVisualDescendants().OfType<Button>().Single(b => b.ContextMenu is not null);
            button.ContextMenu!.Open(button);
            Settle(window);
            return button.ContextMenu.Items.OfType<MenuItem>().ToList();
        }

        var categoryItems = OpenMenu("CategoryNodeTemplate", "cat@outlook.com", "microsoft", out var categories);
        Assert.Equal(categories.CategoryColorMenu, categoryItems[0].Header);
        Assert.Same(categories.SetLabelColorCommand, categoryItems[1].Command);
        // The parameter joins the account, the mscategory kind, the name Red and an empty last
        // field with pipes.
        Assert.Equal("cat@outlook.com|mscategory|Red|", categoryItems[1].CommandParameter);
        Assert.Same(categories.DeleteCategoryCommand, categoryItems[2].Command);

        var labelItems = OpenMenu("GmailLabelNodeTemplate", "label@gmail.com", "google", out var labels);
        // In the label menu the colour command sits at index 1 and the delete command at index 3.
        Assert.Same(labels.SetLabelColorCommand, labelItems[1].Command);
        Assert.Same(labels.DeleteLabelCommand, labelItems[3].Command);
        windows.ForEach(w => w.Close());
    }
}
