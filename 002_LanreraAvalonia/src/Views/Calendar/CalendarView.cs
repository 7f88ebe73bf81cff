/*
 * Builds, in code, the visual tree for one day cell of the month grid. The cell is a single Panel
 * that stacks a background border, a ring border and a four-row grid, so later children draw over
 * earlier ones. Style classes bound to the item's flags drive how the cell looks. Taps and double
 * taps on the cell go to the view's month cell handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Avalonia.Views.Calendar;

public partial class CalendarView : UserControl
{
    /// <summary>
    /// One month grid day cell: background, today ring, day number, band spacer, badge strip and the "more" line.
    /// </summary>
    private Panel BuildMonthCell()
    {
        var cell = new Panel();
        cell.Classes.Add("monthCell");
        cell.BindClass("weekend", new Binding("IsWeekend"), null);
        // The class is set when the day is not in the shown month, so the binding negates
        // InCurrentMonth.
        cell.BindClass("outside", new Binding("!InCurrentMonth"), null);
        cell.BindClass("past", new Binding("IsPast"), null);
        cell.BindClass("today", new Binding("IsToday"), null);
        cell.BindClass("selected", new Binding("IsSelected"), null);
        // A fully transparent brush, rather than none, keeps the whole cell hit-testable, so taps
        // on empty space still fire the handlers below.
        cell.Background = new ImmutableSolidColorBrush(0x00FFFFFF);
        cell.ClipToBounds = true;
        cell.Cursor = new Cursor(StandardCursorType.Hand);
        // Listening for bubbled as well as direct events lets taps on the day number or on badges
        // also reach the cell handlers.
        cell.AddHandler(InputElement.TappedEvent, OnMonthCellTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        cell.AddHandler(InputElement.DoubleTappedEvent, OnMonthCellDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var background = new Border();
        background.Classes.Add("cellBg");
        cell.Children.Add(background);

        var ring = new Border { BorderThickness = new Thickness(2) };
        ring.Classes.Add("cellRing");
        // The brush comes through a resource observable, so the ring stroke follows later changes
        // to that resource.
        ring.Bind(Border.BorderBrushProperty, ring.GetResourceObservable("LanreraCalMonthTodayStrokeBrush"));
        cell.Children.Add(ring);

        // Row 0 is a fixed 48 for the day number, row 1 sizes to the band spacer, row 2 takes the
        // remaining height for badges, and row 3 sizes to the more line.
        var layout = new Grid { RowDefinitions = new RowDefinitions("48,Auto,*,Auto") };
        cell.Children.Add(layout);

        var dayNumber = new TextBlock
        {
            Margin = new Thickness(MonthResizeEdgeWidth, 10, 12, 12),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 15
        };
        Grid.SetRow(dayNumber, 0);
        dayNumber.Classes.Add("dayNum");
        dayNumber.Bind(TextBlock.TextProperty, new Binding("DayLabel"));
        layout.Children.Add(dayNumber);

        var bandSpacer = new Border();
        Grid.SetRow(bandSpacer, 1);
        // SpanReservedHeight pushes the badges down to leave room for bands drawn across cells.
        // For example, a value of 40 starts the badge row 88 from the top of the cell.
        bandSpacer.Bind(Layoutable.HeightProperty, new Binding("SpanReservedHeight"));
        layout.Children.Add(bandSpacer);

        // Clipping keeps badges that overflow the star row from drawing into the more line. If
        // EventBadgeTemplate is missing or is not a template, the cast leaves ItemTemplate null.
        var badges = new ItemsControl
        {
            Margin = new Thickness(8, 0, 8, 0),
            ClipToBounds = true,
            ItemTemplate = this.FindResource("EventBadgeTemplate") as IDataTemplate,
            ItemsPanel = new FuncTemplate<Panel?>(() => new MonthBadgePanel())
        };
        Grid.SetRow(badges, 2);
        badges.Classes.Add("cellBadges");
        badges.Bind(ItemsControl.ItemsSourceProperty, new Binding("Badges"));
        layout.Children.Add(badges);

        var more = new TextBlock
        {
            Margin = new Thickness(8, 2, 8, 8),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetRow(more, 3);
        more.Classes.Add("cellMore");
        more.Bind(TextBlock.TextProperty, new Binding("MoreLabel"));
        more.Bind(TextBlock.ForegroundProperty, more.GetResourceObservable("LanreraTextSecondaryBrush"));
        // The "more" line is hidden whenever MoreLabel is null or empty, so it takes no space.
        more.Bind(Visual.IsVisibleProperty, new Binding("MoreLabel") { Converter = StringConverters.IsNotNullOrEmpty });
        layout.Children.Add(more);

        return cell;
    }

    /// <summary>Template for one week row of the month grid.</summary>
    private IDataTemplate CreateGuideRowTemplate() =>
        new FuncDataTemplate<CalendarGuideRow>((_, _) => BuildGuideRow());
}
