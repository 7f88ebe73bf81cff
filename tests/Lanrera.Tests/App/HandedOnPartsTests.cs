/*
 * Drives three screen parts in a headless Avalonia window. These are the calendar inspector's date
 * chip with its day popover, the settings account row's promote button with the convert sheet, and
 * the insights detail pane with its drilldown breakdown and mail-send view. Each test resolves its
 * view model from the shared app container and shows the view in a window. It calls Settle after
 * each change to run pending UI jobs and layout. In finally it removes what it added to the shared
 * view models and closes the window, because those view models outlive the test.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.Calendar;
using Lanrera.Avalonia.Views.Insights;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Settings;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>Parts the screens hand on: the inspector's date popover, the account row's promote button, the insights detail pane.</summary>
public class P13bHandedOnPartsTests
{
    /// <summary>
    /// Raises the Click routed event directly, which runs the button's handlers and command without
    /// any pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Calendar_date_chip_opens_its_popover_and_a_picked_day_moves_the_item()
    {
        var vm = Service<CalendarViewModel>();
        var view = new CalendarView { DataContext = vm };
        var window = Show(view);
        var start = DateTime.Today.AddHours(9);
        // The unique title lets the inspector query below match only this item.
        var item = new RemindItem { Title = "Dentist p26", Date = start, EndDate = start.AddHours(1) };
        vm.Items.Add(item);
        vm.InspectorQuery = "Dentist p26";
        Settle(window);
        try
        {
            // The row's popover is found by its data context; Single fails if the query matched no
            // row or several.
            var popup = view.GetVisualDescendants().OfType<Popup>().Single(p => p.DataContext is InspectorItem { Title: "Dentist p26" });
            var row = (InspectorItem)popup.DataContext!;
            // The date chip is the button in the popover's parent panel whose text equals the
            // row's DateText.
            Click(((Panel)popup.Parent!).Children.OfType<Button>().First(b => b.Content as string == row.DateText));
            Settle(window);
            Assert.True(popup.IsOpen);
            // Picks a day other than the item's own so that the move can be seen: on the 1st it
            // picks the 2nd, and on any other day the 1st.
            var picked = start.Day == 1 ? "2" : "1";
            // Day buttons carry the "day" class, and First takes the first one whose text is the
            // picked number.
            var day = ((Control)popup.Child!).GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("day") && b.Content as string == picked);
            Click(day);
            // The item keeps its 9:00 start and moves to the picked day in the same month.
            Assert.Equal(new DateTime(start.Year, start.Month, int.Parse(picked), 9, 0, 0), row.DisplayStart);
        }
        finally
        {
            // Clearing the query and removing the item restores the shared view model for later
            // tests.
            vm.InspectorQuery = "";
            vm.Items.Remove(item);
            window.Close();
        }
    }

    [AvaloniaFact]
    public void Account_row_offers_promotion_for_a_promotable_account_and_opens_the_convert_sheet()
    {
        var vm = Service<SettingsViewModel>();
        var view = new SettingsView { DataContext = vm };
        var window = Show(view);
        // Opens the Account category so that the account rows are built.
        vm.SelectCategoryCommand.Execute(SettingsCategory.Account);
        var account = new UserEntity { Email = "p26@team.example" };
        vm.Accounts.Add(account);
        Settle(window);
        try
        {
            Button Promote() => view.GetVisualDescendants().OfType<Button>()
                .Single(b => ToolTip.GetTip(b) as string == vm.PromoteToOrgText && b.CommandParameter as string == account.Email);
            // The button exists but stays hidden until the email is in PromotableEmails; Promote
            // searches again on each call, so it always sees the current tree.
            Assert.False(Promote().IsVisible);
            // No settle here: a pending promotable recount of the shared app (signed in by an earlier test) would replace the set.
            vm.Org.PromotableEmails = new HashSet<string> { account.Email };
            Assert.True(Promote().IsVisible);
            // Runs the button's command with its own parameter, the account's email, as a click
            // would.
            Promote().Command!.Execute(Promote().CommandParameter);
            Assert.True(vm.Org.IsConvertSheet);
            // The convert domain is the part of the address after "@".
            Assert.Equal("team.example", vm.Org.ConvertDomain);
        }
        finally
        {
            // Closes the sheet and removes the account so the shared view model is left as it was
            // found.
            vm.Org.CloseSheetCommand.Execute(null);
            vm.Accounts.Remove(account);
            window.Close();
        }
    }

    [AvaloniaFact]
    public async Task Insights_detail_pane_shows_an_opened_document_its_breakdown_and_mail_send()
    {
        var account = "p26-insights@example.com";
        // Creates a month-long document with only the Volume section for this one account; the
        // returned id opens it below.
        var docId = await Service<InsightCalculator>().CreateDocumentAsync("P26 month", [account],
            InsightTimeRange.Month.ToInsightPeriod(), [InsightSectionType.Volume]);
        var vm = Service<InsightsViewModel>();
        var view = new InsightsView { DataContext = vm };
        var window = Show(view);
        try
        {
            // The factory builds the detail from the account and the document id, and selecting it
            // shows it in the pane.
            vm.SelectedDetail = await Service<InsightDetailViewModelFactory>().CreateAsync(account, docId);
            Settle(window);
            var detail = vm.SelectedDetail!;
            Assert.Contains("P26 month", Texts(view));
            Assert.NotEmpty(view.GetVisualDescendants().OfType<InsightSectionCardView>());

            // Drilling into the Volume group brings up one AccountColorBreakdownView bound to the
            // drilldown's MailOverview.
            detail.CategoryGroups.Single(g => g.DrilldownType == InsightSectionType.Volume).DrilldownCommand.Execute(null);
            Settle(window);
            var breakdown = Assert.Single(view.GetVisualDescendants().OfType<AccountColorBreakdownView>());
            Assert.Same(detail.SelectedDrilldown!.MailOverview, breakdown.DataContext);
            // Leaves the drilldown before the mail-send view is opened from the pane.
            detail.SelectedDrilldown.BackCommand.Execute(null);

            detail.OpenMailSendCommand.Execute(null);
            Settle(window);
            var send = Assert.Single(view.GetVisualDescendants().OfType<InsightMailSendView>());
            Assert.Same(detail.MailSend, send.DataContext);
            // IsEffectivelyVisible also needs every ancestor to be visible, not only the view
            // itself.
            Assert.True(send.IsEffectivelyVisible);
        }
        finally
        {
            // Clears the selection so the shared view model does not keep this document's detail.
            vm.SelectedDetail = null;
            window.Close();
        }
    }
}
