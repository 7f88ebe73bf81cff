using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Lanrera.Avalonia;
using Lanrera.Avalonia.Navigation;
using Lanrera.Avalonia.Views.Calendar;
using Lanrera.Avalonia.Views.Crew;
using Lanrera.Avalonia.Views.Onboarding;
using Lanrera.Avalonia.Views.Plan;
using Lanrera.Avalonia.Views.PriorityStack;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.Views.Onboarding;
using Lanrera.Windows.Views.Plan;
using Lanrera.Windows.Views.PriorityStack;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Tour;
using LanreraServer;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The other screens open on their view models from the app's container and show what those hold.</summary>
public class P13bOtherScreensTests
{
    /// <summary>
    /// Minimal inbox mail for the proposal popovers; the subject is the only field the popover
    /// checks read back.
    /// </summary>
    private static EmailEntity Mail(string id, string subject) => new()
    {
        Id = id, AccountEmail = "p13@example.com", Email = "bob@example.com", Sender = "Bob",
        Subject = subject, Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
    };

    [AvaloniaFact]
    public void Shell_shows_onboarding_then_settings_with_each_category()
    {
        // The shell binds to this container singleton, so routing calls on it change what the
        // fresh ContentView shows.
        var state = Service<AppStateViewModel>();
        var shell = new ContentView();
        var window = Show(shell);

        state.GoToOnboarding();
        Settle(window);
        var onboarding = Assert.Single(shell.GetVisualDescendants().OfType<OnboardingView>());
        Assert.Same(Service<OnboardingViewModel>(), onboarding.DataContext);
        // CurrentPage is static flow state, so the login page is expected only when the flow
        // stands on its first page.
        if (OnboardingFlow.CurrentPage == 0)
            Assert.Single(onboarding.GetVisualDescendants().OfType<GoogleLoginView>());

        // A newly linked account covers the shell with its sync screen until dismissed.
        state.ShowAdditionalAccountSync("p13@example.com");
        Settle(window);
        Assert.Equal("p13@example.com", Assert.Single(shell.GetVisualDescendants().OfType<AdditionalAccountSyncView>()).TargetEmail);
        state.DismissAdditionalAccountSync();
        Settle(window);

        // The rail's settings button: the only route open before sign-in.
        state.GoToSettings();
        Settle(window);
        var vm = Service<SettingsViewModel>();
        var settings = Assert.Single(shell.GetVisualDescendants().OfType<SettingsView>());
        Assert.Same(vm, settings.DataContext);
        // The hero title is read from the model after each switch, so the check holds whatever
        // wording each category uses.
        foreach (var category in new[] { SettingsCategory.Account, SettingsCategory.Ai, SettingsCategory.General, SettingsCategory.Touring })
        {
            vm.SelectCategoryCommand.Execute(category);
            Settle(window);
            Assert.Contains(Texts(settings), t => t == vm.HeroTitle);
        }
        // The account added to the shared list must show its address, role and unlink texts; it is
        // removed again so later tests see the list unchanged.
        vm.SelectCategoryCommand.Execute(SettingsCategory.Account);
        var account = new UserEntity { Email = "linked@example.com" };
        vm.Accounts.Add(account);
        Settle(window);
        Assert.Contains(Texts(settings), t => t == "linked@example.com");
        Assert.Contains(Texts(settings), t => t == vm.LinkedRoleText);
        Assert.Contains(Texts(settings), t => t == vm.UnlinkText);
        vm.Accounts.Remove(account);
        // Opening the custom mailbox wizard fills WizardSlot; switching category must empty it
        // again, which the Null check proves.
        vm.AddCustomWizardCommand.Execute(null);
        Settle(window);
        Assert.Same(vm.WizardSlot.Wizard, Assert.Single(settings.GetVisualDescendants().OfType<CustomEmailWizardView>()).DataContext);
        vm.SelectCategoryCommand.Execute(SettingsCategory.General);
        Settle(window);
        Assert.Null(vm.WizardSlot.Wizard);
        // Single fails if a section is missing or doubled; each must be bound to the matching
        // sub-model of the settings model.
        Assert.Same(vm.Org, settings.GetVisualDescendants().OfType<OrganizationInlineSection>().Single().DataContext);
        Assert.Same(vm.Devices, settings.GetVisualDescendants().OfType<LoggedInDevicesSection>().Single().DataContext);
        Assert.Same(vm.DataExport, settings.GetVisualDescendants().OfType<DataExportSection>().Single().DataContext);
        Assert.Contains(Texts(settings), t => t == vm.Devices.TitleText);
        Assert.Contains(Texts(settings), t => t == vm.DataExport.TitleText);
        window.Close();
    }

    [AvaloniaFact]
    public void Onboarding_pages_follow_the_flow_page()
    {
        var view = new OnboardingView { DataContext = Service<OnboardingViewModel>() };
        var window = Show(view);
        // The page is shared with the shell test, so the finally block puts back the value found
        // here.
        var before = OnboardingFlow.CurrentPage;
        try
        {
            // Pages 0 to 4 map to these views in order: setting the page alone must swap the child
            // view, and each page must show some non-empty text.
            foreach (var (page, type) in new[] { (0, typeof(GoogleLoginView)), (1, typeof(DeviceCheckView)), (2, typeof(EmailIntegrationView)),
                         (3, typeof(SecurityPolicyView)), (4, typeof(InitialSyncView)) })
            {
                OnboardingFlow.CurrentPage = page;
                Settle(window);
                Assert.Contains(view.GetVisualDescendants(), v => v.GetType() == type);
                Assert.Contains(Texts(view), t => t.Length > 0);
            }
        }
        finally { OnboardingFlow.CurrentPage = before; }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Onboarding_link_list_remove_button_unlinks_the_account()
    {
        var services = App.Services!;
        // Cutting to 14 characters keeps "onbd" plus ten hex digits, so each run gets an address
        // the in-memory store has not seen.
        var email = $"onbd{Guid.NewGuid():N}"[..14] + "@example.com";
        var second = $"onbe{Guid.NewGuid():N}"[..14] + "@example.com";
        // The stand-in lists two mailboxes of the user: the sign-in links both.
        var user = StubStore.UserByEmail(email, "google");
        // Mailboxes is a plain List, so both this write and the later read happen under a lock on
        // it.
        lock (user.Mailboxes)
        {
            user.Mailboxes.Add(new StubMailbox { Email = email, Provider = "custom" });
            user.Mailboxes.Add(new StubMailbox { Email = second, Provider = "custom" });
        }
        // detail carries the failure text that Assert.True shows if sign-in does not succeed.
        var (signedIn, detail) = await ProgramSignIn.RunAsync(services, email);
        Assert.True(signedIn, detail);
        var links = services.GetRequiredService<LinkedEmailManager>();
        // Linking finishes after sign-in returns, so this polls up to 200 times 50 ms, about ten
        // seconds, for the second address; the loop never fails by itself, and Until below fails
        // if the row never appears.
        for (var i = 0; i < 200 && !(await links.ListAsync()).Any(u => u.Email == second); i++) await Task.Delay(50);
        var popup = new IntegrationPopUp();
        var window = Show(popup);
        try
        {
            // The remove button is found by its Tag holding the address, re-queried on each call
            // because the list may rebuild.
            Button? Remove() => popup.GetVisualDescendants().OfType<Button>().SingleOrDefault(b => second.Equals(b.Tag));
            await Until(() => Remove() is not null);
            Remove()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => { lock (user.Mailboxes) return user.Mailboxes.All(m => m.Email != second); });
        }
        finally
        {
            // Runs whatever the outcome: both addresses are unlinked and the session and account
            // folder closed, so later tests do not run on this user.
            var auth = services.GetRequiredService<AuthManager>();
            await auth.UnlinkEmailAsync(second);
            await auth.UnlinkEmailAsync(email);
            ProgramSignIn.EndAppSession(services);
            AccountDataFolder.Close("test_end");
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Logout_screen_and_problem_report_show_their_models()
    {
        // Account deletion puts a fresh LogoutProcessingViewModel on the shell (AppStateViewModel).
        var logoutVm = new LogoutProcessingViewModel();
        // A fresh model, as the shell would make; every card title must appear in the view.
        var logout = new LogoutProcessingView { DataContext = logoutVm };
        var window = Show(logout);
        Assert.Contains(Texts(logout), t => t == logoutVm.Title);
        Assert.All(logoutVm.Cards, card => Assert.Contains(Texts(logout), t => t == card.Title));
        window.Close();

        // The error banner's "report" opens the form over the window, seeded with the error code.
        window = Show(new Panel());
        // Present places the dialog inside this window's visual tree, seeded with the code, so a
        // single dialog bound to its own model must be found there.
        ProblemReportDialog.Present(window, "E-42", null);
        Settle(window);
        var dialog = Assert.Single(window.GetVisualDescendants().OfType<ProblemReportDialog>());
        var reportVm = Assert.IsType<ProblemReportViewModel>(dialog.DataContext);
        Assert.Contains(Texts(dialog), t => t == reportVm.TitleText);
        window.Close();
    }

    [AvaloniaFact]
    public void Calendar_shows_the_month_and_week_of_its_model()
    {
        var vm = Service<CalendarViewModel>();
        var view = new CalendarView { DataContext = vm };
        var window = Show(view);
        vm.ShowMonth();
        Settle(window);
        // The month grid must render one item per date the model lists.
        var month = view.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.Name == "MonthBody");
        Assert.Equal(vm.MonthDates.Count, month.ItemCount);
        Assert.Contains(Texts(view), t => t == vm.AnchorLabel);
        // The item and the inspector query go on the shared model and are undone right after the
        // check.
        var item = new Lanrera.Windows.Calendar.RemindItem { Title = "Board meeting", Date = DateTime.Today.AddHours(10), EndDate = DateTime.Today.AddHours(11) };
        vm.Items.Add(item);
        vm.InspectorQuery = "Board";
        Settle(window);
        Assert.Contains(Texts(view), t => t == "Board meeting");
        vm.InspectorQuery = "";
        vm.Items.Remove(item);
        vm.ShowWeek();
        Settle(window);
        // Week view shows the timeline root; the switch back to month leaves later tests in month
        // view.
        Assert.True(view.GetVisualDescendants().OfType<Grid>().Single(g => g.Name == "TimelineScopeRoot").IsVisible);
        vm.ShowMonth();
        window.Close();
    }

    [AvaloniaFact]
    public void Calendar_month_day_tapped_is_selected()
    {
        var vm = Service<CalendarViewModel>();
        var view = new CalendarView { DataContext = vm };
        var window = Show(view);
        vm.ShowMonth();
        vm.TodayCommand.Execute(null);
        Settle(window);
        // A neighbour day inside the same month: from the 20th it steps back to the 19th, from the
        // 3rd forward to the 4th, so it differs from the anchor and has its own cell.
        var day = vm.AnchorDate.AddDays(vm.AnchorDate.Day > 15 ? -1 : 1);
        Panel Cell() => view.GetVisualDescendants().OfType<Panel>()
            .Single(p => p.Classes.Contains("monthCell") && ((MonthCellViewModel)p.DataContext!).Day == day);
        // The cell's horizontal centre, 24 px down, mapped into window coordinates, so the press
        // and release go through real hit testing.
        var at = Cell().TranslatePoint(new Point(Cell().Bounds.Width / 2, 24), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Settle(window);
        Assert.Equal(day, vm.AnchorDate);
        Assert.Contains("selected", Cell().Classes);
        vm.TodayCommand.Execute(null);
        window.Close();
    }

    [AvaloniaFact]
    public void Calendar_week_without_today_hides_the_now_line_and_the_today_tint_until_today_is_back()
    {
        var vm = Service<CalendarViewModel>();
        var view = new CalendarView { DataContext = vm };
        var window = Show(view);
        // Visibility of the now line and today column, in tree order.
        var drawn = () => view.GetVisualDescendants().Where(c => c.Name is "NowLineHost" or "TodayColumnBg").Select(c => c.IsVisible).ToList();
        vm.ShowWeek();
        vm.TodayCommand.Execute(null);
        Settle(window);
        Assert.Equal(new[] { true, true }, drawn());
        // Next moves a week on, so today leaves the shown week and both hide; Today brings both
        // back.
        vm.NextCommand.Execute(null);
        Settle(window);
        Assert.Equal(new[] { false, false }, drawn());
        vm.TodayCommand.Execute(null);
        Settle(window);
        Assert.Equal(new[] { true, true }, drawn());
        vm.ShowMonth();
        window.Close();
    }

    [AvaloniaFact]
    public void Crew_shows_a_new_crew_and_its_documents()
    {
        // The tests take Crews[0] as the crew just made, and delete it at the end to leave the
        // shared list as found.
        var vm = Service<CrewViewModel>();
        var view = new CrewView { DataContext = vm };
        var window = Show(view);
        vm.CreateNewCrew();
        Settle(window);
        var crew = vm.Crews[0];
        vm.SelectCrew(crew);
        Settle(window);
        Assert.Contains(Texts(view), t => t == crew.Name);
        // A new crew comes with at least one document, and its title must be on screen.
        Assert.NotEmpty(vm.FilteredDocuments);
        Assert.Contains(Texts(view), t => t == vm.FilteredDocuments[0].Title);

        // The page's "crew settings" button opens the settings sheet over the page; Done closes it.
        vm.OpenSettingsCommand.Execute(null);
        Settle(window);
        var sheet = Assert.Single(view.GetVisualDescendants().OfType<CrewSettingsSheet>());
        Assert.True(sheet.IsEffectivelyVisible);
        // The sheet builds one row per automation level.
        Assert.Equal(CrewSettingsOptions.AutomationLevels.Length, sheet.FindControl<StackPanel>("AutomationList")!.Children.Count);
        vm.DoneSettingsCommand.Execute(null);
        Settle(window);
        Assert.False(sheet.IsEffectivelyVisible);
        // Deleting restores the shared crew list for later tests.
        vm.RequestDelete(crew);
        vm.ConfirmDelete();
        window.Close();
    }

    [AvaloniaFact]
    public void Crew_settings_sheet_marks_the_automation_level_picked_in_it()
    {
        var vm = Service<CrewViewModel>();
        var view = new CrewView { DataContext = vm };
        var window = Show(view);
        vm.CreateNewCrew();
        var crew = vm.Crews[0];
        vm.SelectCrew(crew);
        vm.OpenSettingsCommand.Execute(null);
        Settle(window);
        try
        {
            var list = Assert.Single(view.GetVisualDescendants().OfType<CrewSettingsSheet>()).FindControl<StackPanel>("AutomationList")!;
            // The first level other than the crew's current one, so the click must move the tint;
            // rows follow the options array, so the same index is expected.
            var pick = Array.FindIndex(CrewSettingsOptions.AutomationLevels, l => l != crew.AutomationLevel);
            ((Button)list.Children[pick]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Settle(window);
            // Only the active level's row is tinted.
            Assert.Equal(pick, list.Children.OfType<Button>().ToList().FindIndex(b => b.Background != Brushes.Transparent));
        }
        finally
        {
            vm.DoneSettingsCommand.Execute(null);
            vm.RequestDelete(crew);
            vm.ConfirmDelete();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Crew_drops_a_deleted_document_from_its_list()
    {
        var vm = Service<CrewViewModel>();
        vm.CreateNewCrew();
        var crew = vm.Crews[0];
        vm.SelectCrew(crew);
        // Selecting the new crew leaves a document selected, which the test deletes.
        var doc = Assert.IsType<CrewDocument>(vm.SelectedDocument);
        vm.DeleteDocument(doc);

        Assert.DoesNotContain(vm.FilteredDocuments, d => d.Id == doc.Id);
        // The selection must move off the deleted document or be cleared.
        Assert.NotEqual(doc.Id, vm.SelectedDocument?.Id);
        vm.RequestDelete(crew);
        vm.ConfirmDelete();
    }

    [AvaloniaFact]
    public void Priority_stack_shows_its_rows()
    {
        var vm = Service<PriorityStackViewModel>();
        var view = new PriorityStackView { DataContext = vm };
        var window = Show(view);
        // The count suffix text must show next to the rows.
        vm.Stack.Add(new PriorityStackRow("p13-1", "Bob", "Contract renewal", "Needs a signature", "2h", "B", 0xFF3366CC));
        Settle(window);
        Assert.Contains(Texts(view), t => t == "Contract renewal");
        Assert.Contains(Texts(view), t => t == "Needs a signature");
        Assert.Contains(Texts(view), t => t == vm.CountSuffixText);
        window.Close();
    }

    [AvaloniaFact]
    public void Proposal_popovers_show_the_selected_mail()
    {
        var mail = Mail("p13-share", "Offsite agenda");
        var share = new SharePopover();
        share.Configure([mail]);
        // The share popover is shown through its overlay card; text set on its state must appear
        // in the input.
        var window = Show(share.AsOverlayCard());
        var shareState = Assert.IsType<SharePopoverState>(share.DataContext);
        shareState.InputText = "bob@";
        Settle(window);
        Assert.Contains(Texts(share), t => t == "bob@");
        window.Close();

        var remind = new RemindPopover();
        remind.Configure([mail]);
        window = Show(remind);
        Assert.Contains(Texts(remind), t => t == "Offsite agenda");
        window.Close();

        // The action is stored on the mail as JSON; the popover must read the question and summary
        // back from it.
        mail.Action = new Lanrera.Windows.AiProposal.Models.EmailAction
            { ApprovalQuestion = "Send the agenda to the team?", ApprovalProcessSummary = "Drafted from the thread" }.ToJson();
        var action = new EmailActionPopover();
        action.Configure(Service<EmailActionViewModel>(), mail);
        window = Show(action);
        Assert.Contains(Texts(action), t => t == "Send the agenda to the team?");
        Assert.Contains(Texts(action), t => t == "Drafted from the thread");
        window.Close();
    }

    [AvaloniaFact]
    public void Touring_restart_shows_the_tour_card_over_the_main_window()
    {
        // The tour overlay lives in the main window, so this test shows the main window rather
        // than a new one.
        var desktop = (IClassicDesktopStyleApplicationLifetime)global::Avalonia.Application.Current!.ApplicationLifetime!;
        var main = desktop.MainWindow!;
        // Makes sure the notice closer runs before the main window may raise a notice.
        AnswerNotices();
        main.Show();
        // Restarting from settings must bring up the calendar tour over the main window.
        Service<SettingsViewModel>().RestartCalendarTourCommand.Execute(null);
        Settle(main);
        var tour = TourManager.Shared.Calendar;
        try
        {
            Assert.True(tour.IsVisible);
            var overlay = Assert.Single(main.GetLogicalDescendants().OfType<TourOverlay>());
            Assert.True(overlay.IsVisible);
            var title = overlay.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Name == "TitleText");
            // The overlay title must equal the copy looked up for the current step's key; Skip in
            // finally hides the tour for later tests.
            Assert.Equal(TourCopy.L(tour.CurrentStep.TitleKey), title.Text);
        }
        finally { tour.Skip(); }
    }
}
