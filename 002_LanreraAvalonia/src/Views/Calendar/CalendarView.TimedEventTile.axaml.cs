/*
 * Builds one timed-event tile in code: a rounded Border holding a StackPanel with the title and an
 * optional second line, each data-dependent property bound by name to the tile's data context.
 * Colour properties hold ARGB values and pass through the ArgbBrushConv resource converter.
 * Pointer press and move on the tile, the context menu's Opened event and each menu item's Click
 * are routed to the view's handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Calendar
{
    public partial class CalendarView : UserControl
    {
        #region Fields

        private enum DragKind { None, Creating, Moving, ResizingStart, ResizingEnd }

        private enum MonthDragKind { None, PendingEvent, PendingCreate, Moving, Resizing, Creating }

        #endregion

        #region Private Methods - Timed Event Template

        /// One timed-event tile: selection class, ARGB-coloured fill and border, the title
        /// (also its tooltip), an optional second line and the event context menu.
        private Border BuildTimedEventTile()
        {
            // The 'as' cast gives null when the resource is missing or is not an IValueConverter,
            // and the colour bindings then carry the raw value with no converter.
            var brushConv = this.FindResource("ArgbBrushConv") as IValueConverter;

            var tile = new Border();
            tile.Classes.Add("timedEvent");
            // Adds or removes the 'selected' style class whenever IsSelected changes.
            tile.BindClass("selected", new Binding("IsSelected"), null);
            tile.Bind(Border.BackgroundProperty, new Binding("BackgroundArgb") { Converter = brushConv });
            tile.Bind(Border.BorderBrushProperty, new Binding("BorderArgb") { Converter = brushConv });
            tile.CornerRadius = new CornerRadius(6);
            tile.Padding      = new Thickness(5, 3, 5, 3);
            tile.Bind(ToolTip.TipProperty, new Binding("Title"));
            tile.Cursor       = new Cursor(StandardCursorType.SizeAll);
            tile.PointerPressed += OnTimedEventMouseDown;
            tile.PointerMoved   += OnTimedEventHoverMove;

            // Each tile gets its own NameScope, so the fixed names registered below stay unique
            // within it even though every tile reuses them.
            var scope = new NameScope();
            NameScope.SetNameScope(tile, scope);

            var menu = new ContextMenu();
            tile.ContextMenu = menu;
            menu.Opened += OnEventContextMenuOpened;

            // Items are created without headers here; they are named and registered so they can be
            // looked up by name in this tile's scope.
            var openEmailItem = new MenuItem { Name = "CtxOpenEmailItem" };
            scope.Register("CtxOpenEmailItem", openEmailItem);
            openEmailItem.Click += OnEventOpenEmail;
            menu.Items.Add(openEmailItem);

            var openEmailSeparator = new Separator { Name = "CtxOpenEmailSeparator" };
            scope.Register("CtxOpenEmailSeparator", openEmailSeparator);
            menu.Items.Add(openEmailSeparator);

            var duplicateItem = new MenuItem { Name = "CtxDuplicateItem" };
            scope.Register("CtxDuplicateItem", duplicateItem);
            duplicateItem.Click += OnEventDuplicate;
            menu.Items.Add(duplicateItem);

            // Unlike the separator above, this one is neither named nor registered, so it cannot
            // be found by name.
            menu.Items.Add(new Separator());

            var deleteItem = new MenuItem { Name = "CtxDeleteItem" };
            scope.Register("CtxDeleteItem", deleteItem);
            deleteItem.Click += OnEventDelete;
            menu.Items.Add(deleteItem);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextWrapping = TextWrapping.Wrap;
            title.Classes.Add("evtTitle");
            // HasSecondLine drives both this class on the title and the visibility of the second
            // line below, so the two stay in step.
            title.BindClass("twoLine", new Binding("HasSecondLine"), null);
            title.FontWeight = FontWeight.SemiBold;
            title.Bind(TextBlock.ForegroundProperty, new Binding("TitleArgb") { Converter = brushConv });

            var secondLine = new TextBlock();
            secondLine.Bind(TextBlock.TextProperty, new Binding("SecondLineText"));
            secondLine.TextWrapping = TextWrapping.Wrap;
            secondLine.MaxLines     = 1;
            // The negative top margin pulls the second line up one pixel toward the title.
            secondLine.Margin       = new Thickness(0, -1, 0, 0);
            secondLine.FontSize     = 9;
            secondLine.FontWeight   = FontWeight.Medium;
            secondLine.Bind(TextBlock.ForegroundProperty, new Binding("SecondLineArgb") { Converter = brushConv });
            secondLine.Bind(IsVisibleProperty, new Binding("HasSecondLine"));

            var stack = new StackPanel();
            stack.Children.Add(title);
            stack.Children.Add(secondLine);
            tile.Child = stack;

            return tile;
        }

        #endregion
    }
}
