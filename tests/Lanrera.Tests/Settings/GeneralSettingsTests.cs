using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Lanrera.Avalonia;
using Lanrera.Avalonia.Views.MainUI.Components;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Avalonia.Views.Workflow.Alarm;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Workflow.Alarm;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>
/// The General page of Settings: its general settings bound to the app's one GeneralSettingsViewModel, the
/// notification settings and alarm history, and the problem-report entry, used as a user uses them.
/// </summary>
[Collection("SignIn")]
public sealed class GeneralSettingsTests
{
    /// <summary>
    /// Single throws when no descendant matches or when more than one does, so each lookup also
    /// checks that the control is unique on the page.
    /// </summary>
    private static T Find<T>(Visual root, Func<T, bool> match) where T : Visual =>
        root.GetVisualDescendants().OfType<T>().Single(match);

    [AvaloniaFact]
    public void Theme_chosen_on_the_general_page_is_applied_to_the_app()
    {
        var vm = Service<GeneralSettingsViewModel>();
        var section = new GeneralSettingsSection();
        // The section sets its own DataContext to the very instance the container hands out.
        Assert.Same(vm, section.DataContext);
        var window = Show(section);
        var (before, suggestion) = (vm.AppearanceMode, vm.ThemeSuggestionEnabled);
        try
        {
            // Theme suggestions are turned off first so that only the clicks below decide the
            // applied variant.
            vm.ThemeSuggestionEnabled = false;
            foreach (var (mode, variant) in new[] { ("dark", ThemeVariant.Dark), ("light", ThemeVariant.Light) })
            {
                // Raising Click on the radio button tagged with the mode stands in for the user's
                // click; after the window settles, the app's ActualThemeVariant must match.
                Find<RadioButton>(section, r => Equals(r.Tag, mode)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Settle(window);
                Assert.Equal(variant, Application.Current!.ActualThemeVariant);
                Assert.True(Find<RadioButton>(section, r => Equals(r.Tag, mode)).IsChecked);
            }
        }
        finally
        {
            // The mode and suggestion setting are restored so later tests start from the same
            // theme.
            vm.AppearanceMode = before;
            vm.ThemeSuggestionEnabled = suggestion;
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Calendar_reminders_turned_on_from_settings_alert_into_the_history_that_settings_shows()
    {
        var center = WorkflowAlarmCenter.Shared;
        var section = new AlarmHistorySection();
        var window = Show(section);
        var previous = UserPrompt.Presenter;
        // The preference's earlier value is kept so that finally can restore it.
        var wasOn = NotificationPreferences.Shared.IsEnabled(NotificationCategory.CalendarUpcoming);
        try
        {
            // Notification settings opens the settings view; its calendar row turns reminders on.
            var opener = Find<Button>(section, b => b.Flyout is not null);
            // The flyout is shown so that its content is in the visual tree for the row lookup
            // below.
            opener.Flyout!.ShowAt(opener);
            Settle(window);
            var settings = Assert.IsType<NotificationSettingsView>(((Flyout)opener.Flyout).Content);
            // The preference is switched off first so the toggle below has to turn it on rather
            // than find it already on.
            NotificationPreferences.Shared.Set(NotificationCategory.CalendarUpcoming, false);
            Settle(window);
            var title = NotificationCategory.CalendarUpcoming.Title();
            // The row is the DockPanel that holds a TextBlock with the category's title; its one
            // ToggleButton is the switch.
            var row = settings.GetVisualDescendants().OfType<DockPanel>()
                .Single(d => d.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == title));
            row.GetVisualDescendants().OfType<ToggleButton>().Single().IsChecked = true;
            Assert.True(NotificationPreferences.Shared.IsEnabled(NotificationCategory.CalendarUpcoming));
            opener.Flyout.Hide();

            // An event two minutes ahead: the reminder service's first check raises its alert.
            var calendar = Service<CalendarRepository>();
            var account = $"reminder-{Guid.NewGuid():N}@example.com";
            var start = DateTime.Now.AddMinutes(2);
            var item = await calendar.SaveItemAsync(new RemindItem { EmailId = account, Title = "Standup " + account, Date = start, EndDate = start.AddMinutes(30) });
            // The service is given only the account that owns the event.
            var service = new CalendarUpcomingAlarmService(calendar, () => new[] { account });
            service.Start();
            // Polls at most 100 times at 50 ms each, about 5 s, for an alarm titled as the event;
            // each pass settles the window so the section's list can update.
            for (var i = 0; i < 100 && !center.History.Any(a => a.LocalizedTitle == item.Title); i++)
            {
                await Task.Delay(50);
                Settle(window);
            }
            service.Stop();
            Assert.Contains(Texts(section), t => t == item.Title);
            // The inbox title is formatted with the center's unread count, so this also checks
            // that the count the section shows is the center's own.
            Assert.Contains(Texts(section), t => t == Lanrera.Windows.Insights.InsightLocalizer.L("wf.alarm.inbox.title", center.UnreadCount));

            Find<Button>(section, b => Equals(b.Content, Lanrera.Windows.Insights.InsightLocalizer.L("wf.alarm.inbox.markAllRead")))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Mark all read brings the unread count to zero.
            Assert.Equal(0, center.UnreadCount);

            // Clear asks first with the center's own texts; confirming empties the history and the list.
            string? asked = null;
            // The fake presenter records the title and message and returns 0, which confirms the
            // clear.
            UserPrompt.Presenter = (t, message, choices, _) => { asked = t + "|" + message; return 0; };
            var expected = center.ClearHistoryConfirmTitle + "|" + center.ClearHistoryConfirmMessage;
            Find<Button>(section, b => Equals(b.Content, Lanrera.Windows.Insights.InsightLocalizer.L("wf.alarm.inbox.clearHistory")))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Settle(window);
            Assert.Equal(expected, asked);
            Assert.Empty(center.History);
            Assert.DoesNotContain(Texts(section), t => t == item.Title);
        }
        finally
        {
            UserPrompt.Presenter = previous;
            // The preference goes back to its earlier value even when an assertion failed.
            NotificationPreferences.Shared.Set(NotificationCategory.CalendarUpcoming, wasOn);
            CloseBanners();
            window.Close();
        }
    }

    /// <summary>
    /// The alert's banner in the main window is closed as the user closes it: it would cover the window's top right for
    /// the tests after this one.
    /// </summary>
    private static void CloseBanners()
    {
        // The close buttons are the tagged buttons docked right inside the banner popup's child;
        // ToList collects them all before any click changes the tree.
        if (NotificationBannerHost.Current?.FindControl<Popup>("BannerPopup")?.Child is { } banners)
            foreach (var close in banners.GetVisualDescendants().OfType<Button>().Where(b => b.Tag is not null && DockPanel.GetDock(b) == Dock.Right).ToList())
                close.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task A_calendar_event_made_before_the_first_mailbox_link_reminds()
    {
        var center = WorkflowAlarmCenter.Shared;
        var wasOn = NotificationPreferences.Shared.IsEnabled(NotificationCategory.CalendarUpcoming);
        // The container is the test's own and is disposed at the end; only its session's current
        // user is set, with no token and no linked mailbox.
        using var host = ProgramSignIn.NewHost();
        // Signed in with nothing linked: the event two minutes ahead sits in the user's own store, which the calendar lists.
        var email = $"prelink{Guid.NewGuid():N}"[..14] + "@example.com";
        host.Services.GetRequiredService<SessionManager>().SetCurrentUser(email);
        var start = DateTime.Now.AddMinutes(2);
        var item = await host.Services.GetRequiredService<CalendarRepository>()
            .SaveItemAsync(new RemindItem { EmailId = email, Title = "Call " + email, Date = start, EndDate = start.AddMinutes(30) });
        // The service comes from the same container, so it reads this user's own store.
        var service = host.Services.GetRequiredService<CalendarUpcomingAlarmService>();
        try
        {
            NotificationPreferences.Shared.Set(NotificationCategory.CalendarUpcoming, true);
            service.Start();
            await Until(() => center.History.Any(a => a.LocalizedTitle == item!.Title));
        }
        finally
        {
            service.Stop();
            NotificationPreferences.Shared.Set(NotificationCategory.CalendarUpcoming, wasOn);
            // Acknowledges each alarm this test raised, matched by the event's title.
            foreach (var alarm in center.History.Where(a => a.LocalizedTitle == item!.Title).ToList()) center.Acknowledge(alarm.Id);
            CloseBanners();
        }
    }

    [AvaloniaFact]
    public async Task Problem_report_sent_from_the_general_page_reaches_the_stand_in()
    {
        var services = App.Services!;
        var email = $"report{Guid.NewGuid():N}"[..14] + "@example.com";
        var (signedIn, detail) = await ProgramSignIn.RunAsync(services, email);
        Assert.True(signedIn, detail);
        var section = new GeneralSettingsSection();
        var window = Show(section);
        try
        {
            Find<Button>(section, b => b.Name == "ProblemReportButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Settle(window);
            // The dialog opens inside the same window's visual tree, and exactly one must be
            // there.
            var dialog = Assert.Single(window.GetVisualDescendants().OfType<ProblemReportDialog>());
            var report = Assert.IsType<ProblemReportViewModel>(dialog.DataContext);
            report.Description = "Settings test report";
            report.ConsentGiven = true;
            await report.SendCommand.ExecuteAsync(null);

            // A non-empty id means the send finished with a report id from the server.
            Assert.False(string.IsNullOrEmpty(report.ReportIdText));
            // The stand-in holds it as this user's: the user's own delete finds it.
            var uploader = new DiagnosticReportUploader(services.GetRequiredService<ApiClient>());
            Assert.Equal(DiagnosticDeleteStatus.Deleted, await uploader.DeleteAsync(report.ReportIdText));
        }
        finally
        {
            // The app's session goes back to its earlier user and the sign-in flow returns to its
            // first step.
            ProgramSignIn.EndAppSession(services);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Add_domain_on_the_general_page_shows_the_hosted_domain_wizard()
    {
        var services = App.Services!;
        var (signedIn, detail) = await ProgramSignIn.RunAsync(services, $"domain{Guid.NewGuid():N}"[..14] + "@example.com");
        Assert.True(signedIn, detail);
        var vm = Service<SettingsViewModel>();
        var view = new SettingsView { DataContext = vm };
        var window = Show(view);
        try
        {
            // An org is made first; the button below must then be visible on the General page.
            await services.GetRequiredService<OrgApiClient>().CreateAsync("Acme");
            await vm.Org.LoadAsync();
            vm.SelectCategoryCommand.Execute(SettingsCategory.General);
            Settle(window);
            var addDomain = Find<Button>(view, b => b.Command == vm.Org.AddDomainCommand);
            Assert.True(addDomain.IsEffectivelyVisible);
            addDomain.Command!.Execute(null);
            // Waits twice the slot's swap duration so that the wizard has finished swapping in
            // before it is looked up.
            await Task.Delay(CustomEmailWizardSlot.SwapDuration * 2);
            Settle(window);
            var wizard = Find<CustomEmailWizardView>(view, _ => true);
            Assert.True(wizard.IsEffectivelyVisible);
            // Add domain opens the wizard at the HostedInput step.
            Assert.Equal(WizardStep.HostedInput, ((CustomEmailWizardViewModel)wizard.DataContext!).Step);
        }
        finally
        {
            // The slot is told the screen was left before the session ends and the window closes.
            vm.WizardSlot.OnScreenLeft();
            ProgramSignIn.EndAppSession(services);
            window.Close();
        }
    }

    [Fact]
    public void Devices_list_titles_a_linux_distribution_as_linux()
    {
        // The Debian name maps to the kind "linux", and a row built from that kind must have a
        // different title from a row with no OS kind.
        var kind = SessionTokenManager.DeviceOsKind("Debian GNU/Linux 12 (bookworm)");
        var row = LoggedInDevicesViewModel.Project(new DeviceSession("d1", true, kind, null, null));
        Assert.Equal("linux", kind);
        Assert.NotEqual(LoggedInDevicesViewModel.Project(new DeviceSession("d2", false, null, null, null)).Title, row.Title);
    }
}
