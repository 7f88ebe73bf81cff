/*
 * Tests the calendar screen's view model against SQLite stores kept in new temporary folders. Most
 * tests make events through the month-grid actions, then build a fresh screen on the same
 * PersistenceController, or a new app container on the same folder, and refresh it to read the
 * events back. Screen wires a SessionManager, CalendarEngine and CalendarRepository by hand. One
 * test instead builds the app's host and migrates the global store before signing in. The last two
 * tests cover the week's now-line, placed from an injected clock, and a reply template saved
 * through one sidebar and inserted through another sidebar on a new ReplyTemplateStore.
 */
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Bootstrap;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.EmailControl;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Lanrera.Tests;

/// <summary>
/// The calendar screen's model on an account with no remote calendar (the local mail account): its events are the
/// device's own, stored in the account's store and read back by a fresh screen, as after a restart.
/// </summary>
public sealed class CalendarJobTests
{
    /// <summary>
    /// The sole linked mailbox a screen reports whenever a test passes no list of its own.
    /// </summary>
    private const string Account = "ann@lanrera.test";

    /// <summary>The screen as the app joins it, signed in as <paramref name="user"/> (none: not signed in).</summary>
    private static CalendarViewModel Screen(PersistenceController persistence, string? user = null, IReadOnlyList<string>? linked = null)
    {
        // Each screen gets its own session; when user is null, SetCurrentUser is never called and
        // the screen runs signed out.
        var session = new SessionManager(null!, new EventBus(), new AuthLogger(NullLoggerFactory.Instance));
        if (user is not null) session.SetCurrentUser(user);
        // The linked-mailbox callback captures the list itself, so a test can add to linked and a
        // screen built later sees the change; with no list it reports Account alone.
        return new(session, new CalendarEngine(), new CalendarRepository(persistence), () => linked ?? new[] { Account }, null);
    }

    private static PersistenceController Persistence()
    {
        // A new temporary root per call, so no two tests share a user store.
        var paths = new AppPaths(Path.Combine(Path.GetTempPath(), "lanrera-cal-" + Guid.NewGuid().ToString("N")));
        var services = new ServiceCollection()
            .AddDbContextFactory<UserDbContext>(o => o.UseSqlite($"Data Source={paths.UserStorePath}"))
            .BuildServiceProvider();
        // Screens built from the same controller share the SQLite file at UserStorePath, which is
        // what lets a later screen read earlier events.
        return new PersistenceController(paths, new EventBus(), services.GetRequiredService<IDbContextFactory<UserDbContext>>());
    }

    [Fact]
    public async Task Events_made_on_the_month_grid_are_stored_listed_back_edited_and_deleted()
    {
        var persistence = Persistence();
        // A fixed day keeps the grid and the expected 09:00 start independent of when the test
        // runs.
        var day = new DateOnly(2026, 3, 11);
        var vm = Screen(persistence);
        vm.AnchorDate = day;
        string? opened = null;
        // Records the id that the create action hands to the editor; the test only checks that one
        // was requested.
        vm.RequestEditItemById = id => opened = id;
        // A quick-created timed event on the day, then an all-day event spanning the day's cell
        // and the next one, with both indexes taken from the grid's date list.
        await vm.MonthQuickCreateAsync(day);
        var index = vm.MonthDates.ToList().IndexOf(day);
        await vm.MonthCreateMultiDayAsync(index, index + 1);
        Assert.NotNull(opened);

        var again = Screen(persistence);
        again.AnchorDate = day;
        await again.RefreshAsync();
        var timed = again.Items.Single(i => !i.IsAllDay);
        var allDay = again.Items.Single(i => i.IsAllDay);
        // Quick-create starts the timed event at 09:00; the all-day span over index and index + 1
        // ends on March 12 once its end date is taken back one day.
        Assert.Equal((day.ToDateTime(new TimeOnly(9, 0)), day.AddDays(1)), (timed.Date, DateOnly.FromDateTime(allDay.EndDate!.Value).AddDays(-1)));
        // The all-day end is exclusive. The month cells list each event on its days, the all-day one first.
        Assert.Equal(new[] { allDay.Id, timed.Id }, again.MonthCells[index].Badges.Select(b => b.ItemId));
        // The next day's cell holds only the all-day event, because the timed one stays on its own
        // day.
        Assert.Equal(allDay.Id, Assert.Single(again.MonthCells[index + 1].Badges).ItemId);

        again.BeginInspectorEdit(timed.Id);
        // A two-line text is split at the newline: the first line becomes the title and the rest
        // the note, as the third screen's read shows.
        again.InspectorEditor!.TitleOrNotes = "Standup\nroom 2";
        await again.SaveInspectorEditAsync();
        Assert.True(await again.DeleteItemAsync(allDay.Id));

        // A third screen proves that both the edit and the delete reached the store, not just the
        // second screen's list.
        var third = Screen(persistence);
        third.AnchorDate = day;
        await third.RefreshAsync();
        var left = Assert.Single(third.Items);
        Assert.Equal(("Standup", "room 2"), (left.Title, left.Note));
    }

    [Fact]
    public async Task An_event_made_before_the_first_mailbox_link_is_still_listed_after_the_link_and_a_restart()
    {
        var persistence = Persistence();
        // Starts empty, so the event is made while the user has no linked mailbox.
        var linked = new List<string>();
        var day = new DateOnly(2026, 3, 11);
        var before = Screen(persistence, "me@lanrera.test", linked);
        before.AnchorDate = day;
        await before.MonthQuickCreateAsync(day);
        var made = Assert.Single(before.Items);

        // The first mailbox is linked only after the event exists; the new screen must still list
        // it under the same id.
        linked.Add(Account);
        var after = Screen(persistence, "me@lanrera.test", linked);
        after.AnchorDate = day;
        await after.RefreshAsync();
        Assert.Equal(made.Id, Assert.Single(after.Items).Id);
    }

    [Fact]
    public async Task Events_of_the_signed_in_users_own_store_are_kept_through_a_start_with_nothing_linked()
    {
        // Both starts share one root, so the second container opens the store that the first one
        // wrote.
        var root = Path.Combine(Path.GetTempPath(), "lanrera-cal-" + Guid.NewGuid().ToString("N"));
        var day = new DateOnly(2026, 3, 11);
        // The app's container on its own data folder, started as the app starts (the boot migration first), signed in with nothing linked.
        async Task<CalendarViewModel> StartAsync()
        {
            _ = LocalServer.Url;
            var services = HostBuilderFactory.Create([], AvaloniaPlatform.Register)
                .ConfigureServices(s => s.AddSingleton(new AppPaths(root))).Build().Services;
            await services.GetRequiredService<PersistenceController>().MigrateGlobalStoreAsync();
            // Signed in with no mailbox linked: the screen must still read this user's own store.
            services.GetRequiredService<SessionManager>().SetCurrentUser("me@lanrera.test");
            var vm = services.GetRequiredService<CalendarViewModel>();
            vm.AnchorDate = day;
            return vm;
        }
        var before = await StartAsync();
        await before.MonthQuickCreateAsync(day);
        var made = Assert.Single(before.Items);

        var after = await StartAsync();
        await after.RefreshAsync();
        Assert.Equal(made.Id, Assert.Single(after.Items).Id);
    }

    [Fact]
    public void The_now_line_of_the_week_sits_at_the_time_of_day()
    {
        // The clock is fixed at 09:30; the other dependencies are null because only NowLineTop is
        // read.
        var vm = new CalendarViewModel(null!, new CalendarEngine(), null!, () => new[] { Account }, null, () => new DateTime(2026, 3, 11, 9, 30, 0));
        // 9.5 hours since midnight times the hour row height gives the line's top.
        Assert.Equal(9.5 * CalendarMetrics.HourHeight, vm.NowLineTop);
    }

    [Fact]
    public async Task A_saved_template_survives_a_restart_and_goes_into_the_compose_with_its_blank_filled()
    {
        // A Guid in the name lets the test find its template among any saved earlier.
        var name = "thanks-" + Guid.NewGuid().ToString("N");
        // This sidebar's insert callback does nothing; only saving matters here.
        var sidebar = new PersonaSidebarViewModel(new ReplyTemplateStore(), _ => Task.FromResult(default(TemplateInsertOutcome)));
        sidebar.NewTemplateCommand.Execute(null);
        sidebar.EditName = name;
        // [Name] is the blank the sidebar later asks to fill, and the \r\n comes back as \n in the
        // inserted text.
        sidebar.EditBody = "Hi [Name],\r\nthanks for the plan.";
        sidebar.SaveTemplateCommand.Execute(null);

        // A new store reads the saved file, as the sender workspace does after a restart.
        var store = new ReplyTemplateStore();
        var template = store.Templates.Single(t => t.Name == name);
        try
        {
            var inserted = new List<string>();
            var reopened = new PersonaSidebarViewModel(store, body =>
            {
                inserted.Add(body);
                return Task.FromResult(new TemplateInsertOutcome(0, "Compose"));
            });
            // Inserting a template that has a blank first lists its fields and holds the insert
            // until they are filled, so inserted stays empty.
            reopened.InsertCommand.Execute(template);
            Assert.Equal("Name", Assert.Single(reopened.FillFields).Label);
            Assert.Empty(inserted);
            reopened.FillFields[0].Value = "Ben";
            // Apply fills [Name] with Ben and only then hands the body to the callback.
            reopened.ApplyFilledCommand.Execute(null);
            Assert.Equal(new[] { "Hi Ben,\nthanks for the plan." }, inserted);
        }
        finally
        {
            // The saved file outlives the test, so the template is deleted through the store that
            // read it.
            store.Delete(template.Id);
        }
    }
}
