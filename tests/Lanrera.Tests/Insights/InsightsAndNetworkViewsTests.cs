/*
 * Headless UI tests that put each screen's view model into its view, show it in a window and check
 * the view's texts or visual children against what the model holds. The network tests turn on the
 * tour demo for organisations to show and drive the workspace (select, open, close) directly,
 * while the side panel test works in the app's real main window. Settle runs after each change so
 * that bindings and layout are up to date before the tree is read. Each test puts the shared
 * models it changed back in a finally block, so later tests find them as before.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Lanrera.Avalonia;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.Insights;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.NetworkCanvas;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.NetworkCanvas;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>The insights and network screens open on their view models from the app's container and show what those hold.</summary>
public class P13aInsightsAndNetworkViewsTests
{
    [AvaloniaFact]
    public void Insights_screen_lists_the_analysis_items_of_its_model()
    {
        var vm = Service<InsightsViewModel>();
        var view = new InsightsView { DataContext = vm };
        var window = Show(view);

        Assert.NotEmpty(vm.Categories);
        // Each category title is expected in upper case among the view's texts.
        Assert.All(vm.Categories, c => Assert.Contains(c.Title.ToUpper(), Texts(view)));

        // A wholly ticked category stays folded; once one of its items is cleared, its items show.
        var category = vm.Categories[0];
        // The first item of the first category is toggled, which clears it.
        vm.ToggleSectionCommand.Execute(category.Items[0]);
        Settle(window);
        try
        {
            var texts = Texts(view).ToList();
            Assert.All(category.Items, item => Assert.Contains(item.DisplayName, texts));
            Assert.Contains(vm.SectionsCountLabel, texts);
        }
        finally
        {
            // Toggling the same item again ticks it back, so the shared model leaves the test as
            // it found it.
            vm.ToggleSectionCommand.Execute(category.Items[0]);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Network_canvas_shows_the_organisations_of_its_model_and_opens_one_in_detail()
    {
        var vm = Service<NetworkCanvasViewModel>();
        var view = new NetworkCanvasView { DataContext = vm };
        var window = Show(view);

        // The test relies on the tour demo for organisations; if there are none, FirstOrDefault
        // gives null and IsType fails.
        vm.ActivateTourDemo();
        Settle(window);
        try
        {
            var org = Assert.IsType<OrganizationNode>(vm.OrganizationNodes.FirstOrDefault());
            var canvas = view.FindControl<Canvas>("CanvasHost")!;
            Assert.NotEmpty(vm.RenderBubbles);
            // Each render bubble is expected to be drawn as exactly one Ellipse on the CanvasHost
            // canvas.
            Assert.Equal(vm.RenderBubbles.Count, canvas.Children.OfType<Ellipse>().Count());
            Assert.All(vm.ColorModePills.Concat(vm.RightTabPills), p => Assert.Contains(p.Title, Texts(view)));
            var card = vm.OrganizationCards.First(c => c.Id == org.Id);
            Assert.Contains(org.Name, Texts(view));
            Assert.Contains(card.MembersCountText, Texts(view));

            // Opening an organisation should bring up exactly one NetworkOrgDetailView bound to
            // vm.OrgDetail, checked by the Single and Same asserts below.
            vm.Workspace.OpenOrganization(org.Id);
            Settle(window);
            var detail = Assert.Single(view.GetVisualDescendants().OfType<NetworkOrgDetailView>());
            Assert.Same(vm.OrgDetail, detail.DataContext);
            var detailTexts = Texts(detail).ToList();
            Assert.Contains(org.Name, detailTexts);
            Assert.Contains(vm.OrgDetail!.MemberCountText, detailTexts);
            Assert.NotEmpty(vm.OrgDetail.Members);
            Assert.All(vm.OrgDetail.Members, m => Assert.Contains(m.Email, detailTexts));

            // The mail list of the selected people opens with its day header.
            vm.Workspace.Select(org.MemberEmails.ToList(), additive: false);
            // Switching the right tab to mail should render rows, whose first day header must be
            // bound to one of vm.MailRows.
            vm.RightTabMail = true;
            Settle(window);
            var header = view.GetVisualDescendants().OfType<MailDateHeaderCell>().First();
            Assert.Contains(header.DataContext!, vm.MailRows);
        }
        finally
        {
            // The right tab, the selection, the opened organisation and the tour demo are undone
            // here, so the next test starts with none of them.
            vm.RightTabOrganization = true;
            vm.Workspace.ClearSelection();
            vm.Workspace.CloseOrganization();
            vm.DeactivateTourDemo();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Network_canvas_press_on_the_view_itself_clears_the_selection()
    {
        var vm = Service<NetworkCanvasViewModel>();
        var view = new NetworkCanvasView { DataContext = vm };
        var window = Show(view);

        vm.ActivateTourDemo();
        Settle(window);
        try
        {
            vm.Workspace.Select(vm.OrganizationNodes.First().MemberEmails.ToList(), additive: false);
            Assert.NotEmpty(vm.Workspace.SelectedContactEmails);
            // A left-button press is raised directly on the view, with the view as source and
            // root, rather than on a bubble or card inside it.
            var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
            view.RaiseEvent(new PointerPressedEventArgs(view, pointer, view, default, 0,
                new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
            Assert.Empty(vm.Workspace.SelectedContactEmails);
        }
        finally
        {
            vm.Workspace.ClearSelection();
            vm.DeactivateTourDemo();
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Side_panel_mail_pill_in_the_main_window_opens_the_mail_tab()
    {
        // The app's own main window is used, since the pill is placed by the main window's title
        // strip.
        var main = (MainWindow)((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;
        AnswerNotices();
        main.Show();
        var state = Service<AppStateViewModel>();
        var previous = state.CurrentScreen;
        var vm = Service<NetworkCanvasViewModel>();
        state.CurrentScreen = vm;
        Settle(main);
        try
        {
            // The pill sits under the title strip's feedback button unless the panel starts below the strip.
            var pill = main.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext == vm.RightTabPills[^1]);
            // The screen change cross-fades (200 ms): the old screen covers the new one, and the panel's place moves,
            // until the fade ends, so the press waits until the pill takes the hit at its own point.
            var point = default(Point);
            // Up to 100 passes of 20 ms (about 2 s): each pass ticks the render timer so the fade
            // advances, then hit-tests the pill's centre, and the loop stops once that point lands
            // on the pill. If it never does, the click goes to the last point computed and the
            // assertion below fails.
            for (var i = 0; i < 100; i++)
            {
                Thread.Sleep(20);
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                Settle(main);
                point = pill.TranslatePoint(new Point(pill.Bounds.Width / 2, pill.Bounds.Height / 2), main)!.Value;
                if ((main.InputHitTest(point) as Visual)?.FindAncestorOfType<Button>(includeSelf: true) == pill) break;
            }
            // A press and a release at the same point make the click that the pill's button
            // handles.
            main.MouseDown(point, MouseButton.Left);
            main.MouseUp(point, MouseButton.Left);
            Settle(main);
            Assert.True(vm.RightTabMail);
        }
        finally
        {
            // Overlay hosts left open in the main window are closed at once so they cannot cover
            // later tests.
            foreach (var host in main.GetVisualDescendants().OfType<WindowOverlayHost>().ToList()) host.CloseNow();
            vm.RightTabOrganization = true;
            // The screen that was current before the test is put back.
            state.CurrentScreen = previous;
            Settle(main);
        }
    }

    [AvaloniaFact]
    public void Membership_banner_shows_the_current_suggestion()
    {
        var manager = OrgMembershipSuggestionManager.Shared;
        var banner = new OrgMembershipSuggestionBanner { DataContext = manager };
        var window = Show(banner);
        try
        {
            // Setting Current is expected to open the banner's popup.
            manager.Current = new OrgMembershipSuggestion("dana@example.com", "p13-org", "Field Team", "domain");
            Settle(window);

            var popup = banner.GetVisualDescendants().OfType<Popup>().Single();
            Assert.True(popup.IsOpen);
            // The texts are read from the popup's child rather than from the banner.
            var texts = Texts(Assert.IsAssignableFrom<Control>(popup.Child)).ToList();
            Assert.Contains(manager.CurrentPrompt, texts);
            Assert.Contains(manager.CurrentReason!, texts);
            Assert.Contains(manager.AcceptLabel, texts);
        }
        finally
        {
            // Clearing Current leaves the shared manager with no suggestion for the next test.
            manager.Current = null;
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Insight_mail_send_sheet_shows_the_draft_of_its_model()
    {
        var document = new InsightDocument { Title = "Weekly mail insight" };
        // The sheet is built from a document with only a title, an empty collection and a callback
        // that does nothing.
        var vm = Service<InsightMailSendViewModelFactory>().Create(document, [], () => { });
        vm.ToRecipients = "team@example.com";
        var view = new InsightMailSendView { DataContext = vm };
        var window = Show(view);

        var texts = Texts(view).ToList();
        Assert.Contains(vm.TitleLabel, texts);
        Assert.Contains(vm.Subject, texts);
        Assert.Contains("team@example.com", texts);
        window.Close();
    }
}
