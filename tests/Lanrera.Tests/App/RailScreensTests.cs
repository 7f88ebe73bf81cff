using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Lanrera.Avalonia.Navigation;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Plan;
using Lanrera.Windows.Views.PriorityStack;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>
/// The rail's Insights, Priority stack, Crew and Plan buttons open their screens through AppStateViewModel (in a
/// container built as the app builds it), gated like the other screens, each on the linked mailbox's own mail.
/// </summary>
public class P13bRailScreensTests
{
    [AvaloniaFact]
    public async Task Rail_opens_insights_priority_stack_crew_and_plan_on_the_linked_mailbox()
    {
        // A container of its own, so that its screens load after the mailbox below is linked. Not disposed: the shared
        // tutorial keeps a handler of its AppStateViewModel; the shared flow handlers go back to the app's at the end.
        var services = ProgramSignIn.NewHost().Services;
        var auth = AuthFlowManager.Shared;
        var tutorial = CanvasTutorialStateManager.Shared;
        var handlers = (auth.RouteHandler, auth.TutorialStartHandler, auth.TutorialIsCompletedProvider, tutorial.RouteHandler);
        var account = $"rail{Guid.NewGuid():N}"[..12] + "@lanrera.test";
        await services.GetRequiredService<LinkedEmailManager>().EnsureLinkedAsync(account, "custom");
        await using (var ctx = services.GetRequiredService<PersistenceController>().OpenStoreFor(account).Create())
        {
            ctx.Emails.AddRange(new[] { ("clara@stone.test", "Budget"), ("dev@patel.test", "Site visit"), ("mina@park.test", "Invoice") }
                .Select((m, i) => new EmailEntity
                {
                    Id = $"rail-{i}", AccountEmail = account, FolderRole = "inbox", InboxType = "Received", Email = m.Item1,
                    Sender = m.Item1, Subject = m.Item2, Timestamp = DateTime.UtcNow.AddHours(-i), IsFlagged = i == 2,
                }));
            await ctx.SaveChangesAsync();
        }
        // The user picks the mailbox in the mail sidebar, which makes it the session's account.
        services.GetRequiredService<SessionManager>().SetCurrentUser(account);
        var state = services.GetRequiredService<AppStateViewModel>();
        var shell = new ContentView { DataContext = state };
        var window = Show(shell);
        var (authDone, tutorialDone) = (auth.CurrentPhase == AuthPhase.Completed, tutorial.Phase == CanvasTutorialPhase.Completed);
        void Open(string symbol)
        {
            shell.GetLogicalDescendants().OfType<RailNavButton>().Single(b => b.Symbol == symbol).Command!.Execute(null);
            Settle(window);
        }
        try
        {
            auth.ResetAuthPhase(preserveCompletion: true);
            tutorial.ResetTutorialPhase(preserveCompletion: false);
            var before = state.CurrentScreen;
            Open("chart.bar.xaxis");
            Assert.Same(before, state.CurrentScreen); // a running tutorial blocks it, as it blocks the others
            tutorial.ResetTutorialPhase(preserveCompletion: true);

            Open("chart.bar.xaxis");
            var insights = Assert.IsType<InsightsViewModel>(state.CurrentScreen);
            Assert.True(state.IsRailInsightsActive && !state.IsRailMailActive);
            await Until(() => insights.Accounts.Any(a => a.Email == account));
            Assert.All(insights.Categories.SelectMany(c => c.Items), item => Assert.True(item.IsSelected)); // created with every section, as it opens
            foreach (var a in insights.Accounts) a.IsSelected = a.Email == account;
            await insights.CreateCommand.ExecuteAsync(null);
            var volume = insights.SelectedDetail!.CategoryGroups.SelectMany(g => g.Cards).Single(c => c.SectionType == InsightSectionType.Volume);
            Assert.Equal(InsightLocalizer.L("insight.unit.count", 3), volume.Blocks.OfType<RowBlock>().First().Value); // the inbox's three

            Open("square.stack.3d.up");
            var stack = Assert.IsType<PriorityStackViewModel>(state.CurrentScreen);
            await Until(() => stack.Stack.Count == 3);
            Assert.Equal("Invoice", stack.Stack[0].Subject); // flagged first

            Open("person.3");
            var crew = Assert.IsType<CrewViewModel>(state.CurrentScreen);
            crew.CreateNewCrewCommand.Execute(null);
            var made = crew.Crews[0];
            crew.SelectCrewCommand.Execute(made);
            Assert.Same(made, crew.SelectedCrew);
            crew.RequestDelete(made);
            crew.ConfirmDelete();
            Assert.DoesNotContain(made, crew.Crews);

            Open("crown.fill");
            var plan = Assert.IsType<PlanViewModel>(state.CurrentScreen);
            plan.SelectTierCommand.Execute(plan.Tiers.Last());
            Assert.True(plan.Tiers.Last().IsSelected && state.IsRailPlanActive);

            Open("envelope");
            Assert.IsType<MainUIViewModel>(state.CurrentScreen);
        }
        finally
        {
            (auth.RouteHandler, auth.TutorialStartHandler, auth.TutorialIsCompletedProvider, tutorial.RouteHandler) = handlers;
            tutorial.ResetTutorialPhase(preserveCompletion: tutorialDone);
            auth.ResetAuthPhase(preserveCompletion: authDone);
            await services.GetRequiredService<LinkedEmailManager>().UnlinkAsync(account);
            window.Close();
        }
    }
}
