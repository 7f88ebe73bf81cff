using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights
{
    public partial class InsightDrilldownView : UserControl
    {
        private static class DrilldownLayout
        {
            public static Panel BuildSectionsPanel()
            {
                return new StackPanel { Spacing = 16 };
            }

            public static Control BuildCalendarCard()
            {
                var card = new Border
                {
                    CornerRadius = new CornerRadius(8, 8, 8, 8),
                    Padding = new Thickness(12, 12, 12, 12)
                };
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("InsSecondary03Brush"));

                var content = new StackPanel { Spacing = 6 };
                card.Child = content;

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                content.Children.Add(header);

                var icon = new LanreraIcon
                {
                    Size = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                icon.Bind(LanreraIcon.DataProperty, icon.GetResourceObservable("LanreraIcon.Calendar"));
                icon.Bind(LanreraIcon.BrushProperty, icon.GetResourceObservable("LanreraAccentBrush"));
                header.Children.Add(icon);

                var title = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    LineHeight = 17,
                    VerticalAlignment = VerticalAlignment.Center
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
                header.Children.Add(title);

                var stats = new ItemsControl
                {
                    ItemsPanel = new FuncTemplate<Panel?>(BuildStatRowsPanel),
                    ItemTemplate = new FuncDataTemplate<CalendarStatRowVm>((row, scope) => BuildStatRow())
                };
                stats.Bind(ItemsControl.ItemsSourceProperty, new Binding("Stats"));
                content.Children.Add(stats);

                return card;
            }

            public static Panel BuildStatRowsPanel()
            {
                return new StackPanel { Spacing = 6 };
            }

            public static Control BuildStatRow()
            {
                var row = new StackPanel { Spacing = 6 };

                var separator = new Border
                {
                    Height = 1,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
                separator.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));
                row.Children.Add(separator);

                var line = new DockPanel { Margin = new Thickness(8, 2, 8, 2) };
                row.Children.Add(line);

                var value = new TextBlock();
                DockPanel.SetDock(value, Dock.Right);
                value.Bind(TextBlock.TextProperty, new Binding("Value"));
                value.Classes.Add("statValue");
                value.BindClass("bold", new Binding("IsBold"), null);
                value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("LanreraSystemLabelBrush"));
                line.Children.Add(value);

                var label = new TextBlock();
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Classes.Add("statLabel");
                label.BindClass("bold", new Binding("IsBold"), null);
                line.Children.Add(label);

                return row;
            }

            public static Panel BuildCardsPanel()
            {
                return new StackPanel { Spacing = 16 };
            }
        }
    }
}
