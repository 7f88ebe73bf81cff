/*
 * Builds the control trees for two kinds of rows in the email detail view: a bulleted line of text
 * and a timeline entry. Each builder returns a new, unshared row whose text and visibility come
 * from bindings against the row's DataContext, so one builder call serves one item. Brushes are
 * attached by resource key through BindResource rather than set directly, so the colors follow
 * whatever the resource lookup currently yields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Controls;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail
{
    public partial class EmailDetailView : UserControl
    {
        // Bullet row: a small muted dot followed by the wrapped item text.
        private static Control BuildBulletItem()
        {
            // The 6px bottom margin is the only spacing between consecutive bullet rows.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

            // The 7px top margin centers the 4px dot on the first 18px text line: (18 - 4) / 2 =
            // 7.
            var bullet = new Ellipse
            {
                Width = 4,
                Height = 4,
                VerticalAlignment = VerticalAlignment.Top,
                Opacity = 0.45,
                Margin = new Thickness(0, 7, 8, 0)
            };
            // The dot is docked left, so the text, added last, fills the remaining width and wraps
            // inside it.
            DockPanel.SetDock(bullet, Dock.Left);
            BindResource(bullet, Shape.FillProperty, "LanreraTextSecondaryBrush");
            row.Children.Add(bullet);

            var text = new KoreanTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13.5,
                LineHeight = 18
            };
            // A path-less Binding targets the DataContext itself, so each bullet item is expected
            // to be the text to show.
            text.Bind(TextBlock.TextProperty, new Binding());
            BindResource(text, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
            row.Children.Add(text);

            return row;
        }

        // Timeline entry: accent dot with a connector line on the left, then the
        // label, optional timestamp, optional body text and a loading shimmer line.
        private static Control BuildTimelineItem()
        {
            var row = new DockPanel();

            // Row 0 sizes to the dot, and the star row stretches the connector over the rest of
            // the row's height, which includes the content's 14px bottom margin. This lets the
            // line reach the next entry's dot.
            var rail = new Grid
            {
                Width = 7,
                Margin = new Thickness(0, 0, 12, 0),
                RowDefinitions = new RowDefinitions("Auto,*")
            };
            DockPanel.SetDock(rail, Dock.Left);

            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(0, 5, 0, 0)
            };
            Grid.SetRow(dot, 0);
            BindResource(dot, Shape.FillProperty, "LanreraAccentBrush");
            rail.Children.Add(dot);

            var connector = new Border
            {
                Width = 1,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.6
            };
            Grid.SetRow(connector, 1);
            BindResource(connector, Border.BackgroundProperty, "LanreraBorderBrush");
            // The negated binding hides the connector on the final entry, so the rail ends at the
            // last dot.
            connector.Bind(Visual.IsVisibleProperty, new Binding("!IsLast"));
            rail.Children.Add(connector);

            row.Children.Add(rail);

            var content = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

            var headerLine = new StackPanel { Orientation = Orientation.Horizontal };

            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 11
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            BindResource(label, TextBlock.ForegroundProperty, "LanreraTextSecondaryBrush");
            headerLine.Children.Add(label);

            var timestamp = new TextBlock
            {
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            timestamp.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
            BindResource(timestamp, TextBlock.ForegroundProperty, "LanreraTextTertiaryBrush");
            // Hiding an empty timestamp also removes its 8px left gap beside the label.
            timestamp.Bind(Visual.IsVisibleProperty, new Binding("HasTimestamp"));
            headerLine.Children.Add(timestamp);

            content.Children.Add(headerLine);

            var body = new KoreanTextBlock
            {
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 18
            };
            body.Bind(TextBlock.TextProperty, new Binding("Text"));
            BindResource(body, TextBlock.ForegroundProperty, "LanreraTextBrush");
            // When there is no body text, the block and its 4px top margin drop out of the layout.
            body.Bind(Visual.IsVisibleProperty, new Binding("HasText"));
            content.Children.Add(body);

            var shimmer = new Border
            {
                Height = 11,
                Margin = new Thickness(0, 6, 0, 0),
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Its look comes from styles that target the shimmerLine class. It shows only while
            // IsLoading is true, as a placeholder under the header.
            shimmer.Classes.Add("shimmerLine");
            shimmer.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            content.Children.Add(shimmer);

            row.Children.Add(content);

            return row;
        }

        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            // This binds to the resource observable rather than doing a one-time lookup, so the
            // property updates if the resource under this key changes later.
            control.Bind(property, control.GetResourceObservable(key));
        }
    }
}
