/*
 * Factory methods build the day-grid parts of the reminder popover in code: a weekday header
 * label, a seven-column by six-row panel, and a clickable day cell. Every visual state comes from
 * bindings to the data context's properties, which toggle style classes on and off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;

namespace Lanrera.Avalonia.Views.Proposal;

public partial class RemindPopover : UserControl {
    private static Control BuildWeekdayText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.LineHeight = 14;
        text.Classes.Add("weekday");
        // Each bound boolean adds or removes its class, so styles can colour weekend labels.
        text.BindClass("sun", new Binding("IsSunday"), null);
        text.BindClass("sat", new Binding("IsSaturday"), null);
        return text;
    }

    private static Panel BuildDayPanel()
    {
        var grid = new UniformGrid();
        // Seven columns by six rows gives 42 slots. Template priority lets a locally set value or
        // a style trigger still override these counts.
        grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
        grid.SetValue(UniformGrid.RowsProperty, 6, BindingPriority.Template);
        return grid;
    }

    private Control BuildDayCell()
    {
        var button = new Button();
        button.Classes.Add("rmBtn");
        button.Classes.Add("dayCell");
        // Listening for both bubbling and direct routing sends the button's clicks to OnDayClick.
        button.AddHandler(Button.ClickEvent, OnDayClick, RoutingStrategies.Bubble | RoutingStrategies.Direct);

        var circle = new Border();
        button.Content = circle;
        circle.Classes.Add("dayCircle");
        circle.BindClass("today", new Binding("IsToday"), null);
        circle.BindClass("selected", new Binding("IsSelected"), null);
        circle.BindClass("outside", new Binding("IsOutside"), null);

        var dayText = new TextBlock();
        circle.Child = dayText;
        dayText.Bind(TextBlock.TextProperty, new Binding("Day"));
        dayText.Classes.Add("dayText");
        // The text repeats the circle's flags, so styles can target either element.
        dayText.BindClass("sun", new Binding("IsSunday"), null);
        dayText.BindClass("sat", new Binding("IsSaturday"), null);
        dayText.BindClass("outside", new Binding("IsOutside"), null);
        dayText.BindClass("today", new Binding("IsToday"), null);
        dayText.BindClass("selected", new Binding("IsSelected"), null);
        return button;
    }
}
