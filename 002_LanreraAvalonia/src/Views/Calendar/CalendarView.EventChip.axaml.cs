/*
 * Builds, in code, the visual for one calendar event: a rounded, hand-cursor chip whose colors,
 * tooltip, time and title are bound to its data context. It also attaches a context menu with
 * email, duplicate and delete items. The named items are registered in the caller's name scope so
 * they can be looked up by name. A second method wraps BuildMonthCell as a data template for month
 * cells.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Avalonia.Views.Calendar
{
public partial class CalendarView : global::Avalonia.Controls.UserControl
{
    private Control BuildEventChip(INameScope nameScope)
    {
        // The converter is fetched once and shared by every color binding below, turning the data
        // context's ARGB values into brushes.
        var brushConverter = this.FindResource("ArgbBrushConv") as IValueConverter;
        // Caption size is applied with SetValue rather than a binding, so it is fixed when the
        // chip is built.
        var captionSize = this.FindResource("LanreraFontSize.Caption");

        var chip = new Border
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(6, 0, 6, 0),
            Height = 24,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // These bindings name no source, so they resolve against the chip's inherited DataContext.
        chip.Bind(Border.BackgroundProperty, new Binding("BackgroundArgb") { Converter = brushConverter });
        chip.Bind(Border.BorderBrushProperty, new Binding("BorderArgb") { Converter = brushConverter });
        chip.Bind(ToolTip.TipProperty, new Binding("Title"));

        var contextMenu = new ContextMenu();
        contextMenu.AddHandler(MenuBase.OpenedEvent, OnEventContextMenuOpened);

        var openEmailItem = new MenuItem { Name = "CtxOpenEmailItem" };
        nameScope.Register("CtxOpenEmailItem", openEmailItem);
        openEmailItem.Click += OnEventOpenEmail;
        contextMenu.Items.Add(openEmailItem);

        var openEmailSeparator = new Separator { Name = "CtxOpenEmailSeparator" };
        nameScope.Register("CtxOpenEmailSeparator", openEmailSeparator);
        contextMenu.Items.Add(openEmailSeparator);

        var duplicateItem = new MenuItem { Name = "CtxDuplicateItem" };
        nameScope.Register("CtxDuplicateItem", duplicateItem);
        duplicateItem.Click += OnEventDuplicate;
        contextMenu.Items.Add(duplicateItem);

        // This separator is neither named nor registered, unlike the one after the email item.
        contextMenu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Name = "CtxDeleteItem" };
        nameScope.Register("CtxDeleteItem", deleteItem);
        deleteItem.Click += OnEventDelete;
        contextMenu.Items.Add(deleteItem);

        chip.ContextMenu = contextMenu;

        var panel = new DockPanel { VerticalAlignment = VerticalAlignment.Center };

        var timeText = new TextBlock
        {
            Margin = new Thickness(0, 0, 6, 0),
            FontWeight = FontWeight.Bold,
        };
        // Time is added first and docked left. The title, as the last child, fills the remaining
        // width and is trimmed with an ellipsis.
        DockPanel.SetDock(timeText, Dock.Left);
        timeText.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        timeText.SetValue(TextBlock.FontSizeProperty, captionSize);
        timeText.Bind(TextBlock.ForegroundProperty, new Binding("TimeForegroundArgb") { Converter = brushConverter });
        panel.Children.Add(timeText);

        var titleText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.Bold,
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.SetValue(TextBlock.FontSizeProperty, captionSize);
        titleText.Bind(TextBlock.ForegroundProperty, new Binding("TitleForegroundArgb") { Converter = brushConverter });
        panel.Children.Add(titleText);

        chip.Child = panel;
        return chip;
    }

    private IDataTemplate CreateMonthCellTemplate()
    {
        // The cell and name scope arguments go unused, so each cell gets a fresh control that
        // takes its content from bindings.
        return new FuncDataTemplate<MonthCellViewModel>((cell, nameScope) => BuildMonthCell());
    }
}
}
