using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Calendar
{
    public partial class CalendarView : UserControl
    {
        private IDataTemplate CreateEventChipTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var chip = new Border();
                chip.Bind(Border.BackgroundProperty, new Binding("BackgroundArgb")
                {
                    Converter = this.FindResource("ArgbBrushConv") as IValueConverter
                });
                chip.Bind(Border.BorderBrushProperty, new Binding("BorderArgb")
                {
                    Converter = this.FindResource("ArgbBrushConv") as IValueConverter
                });
                chip.BorderThickness = new Thickness(1, 1, 1, 1);
                chip.CornerRadius = new CornerRadius(10, 10, 10, 10);
                chip.Padding = new Thickness(6, 0, 6, 0);
                chip.Bind(ToolTip.TipProperty, new Binding("Title"));
                chip.Cursor = new Cursor(StandardCursorType.Hand);

                var menu = new ContextMenu();
                chip.ContextMenu = menu;
                menu.AddHandler(MenuBase.OpenedEvent, OnEventContextMenuOpened);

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

                menu.Items.Add(new Separator());

                var deleteItem = new MenuItem { Name = "CtxDeleteItem" };
                scope.Register("CtxDeleteItem", deleteItem);
                deleteItem.Click += OnEventDelete;
                menu.Items.Add(deleteItem);

                var title = new TextBlock();
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.VerticalAlignment = VerticalAlignment.Center;
                title.TextTrimming = TextTrimming.CharacterEllipsis;
                if (this.FindResource("LanreraFontSize.Caption") is double captionSize)
                {
                    title.FontSize = captionSize;
                }
                title.FontWeight = FontWeight.Bold;
                title.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundArgb")
                {
                    Converter = this.FindResource("ArgbBrushConv") as IValueConverter
                });
                chip.Child = title;

                return chip;
            });
        }

        private static ITemplate<Panel?> CreateSingleRowPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var grid = new UniformGrid();
                grid.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
                return grid;
            });
        }

        private static IDataTemplate CreateDayHeaderTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) =>
            {
                var header = new Border();
                header.Classes.Add("dayHeader");
                header.BindClass("today", new Binding("IsToday"), null);
                header.Height = 34;

                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Classes.Add("dayHdr");
                label.BindClass("today", new Binding("IsToday"), null);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.FontSize = 11;
                label.MaxLines = 1;
                header.Child = label;

                return header;
            });
        }

        private static ITemplate<Panel?> CreateAllDayPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() => new AllDayPanel());
        }
    }
}
