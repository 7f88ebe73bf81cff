/*
 * Builds the drilldown view's paging row and item list layout in code. The row centres two plain
 * buttons whose command and label bind by property name to the current data context. The items
 * panel is a vertical stack with 12-pixel spacing. Each button layers a padded label and a rounded
 * outline, both coloured from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform;
using AvaloniaControl = Avalonia.Controls.Control;
using Lanrera.Avalonia.Services;

namespace Lanrera.Avalonia.Views.Insights
{
    public partial class InsightDrilldownView : UserControl
    {
        private static AvaloniaControl BuildPagingButtons()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 12d,
                Margin = new Thickness(0d, 8d, 0d, 0d)
            };

            panel.Children.Add(CreatePlainButton("ShowMoreCommand", "ShowMoreText"));
            panel.Children.Add(CreatePlainButton("ShowAllCommand", "ShowAllText"));

            return panel;
        }

        private static AvaloniaControl BuildItemsPanel()
        {
            var panel = new StackPanel();
            // Template priority lets a local value set later on this panel take precedence over
            // the 12-pixel default.
            panel.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);
            return panel;
        }

        private static Button CreatePlainButton(string commandPath, string textPath)
        {
            var button = new Button();
            button.Classes.Add("macPlain");
            button.Bind(Button.CommandProperty, new ReflectionBinding(commandPath));
            // Turned off so the outline, which reaches half a pixel past the content, is not
            // clipped.
            button.ClipToBounds = false;

            // A plain Panel overlays its children, so the outline added second is drawn over the
            // padded label.
            var content = new Panel();
            button.Content = content;

            var label = new TextBlock
            {
                FontSize = 11d,
                FontWeight = FontWeight.Medium,
                LineHeight = 14d
            };
            label.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
            // The resource observable updates the brush if the resource changes, such as on a
            // theme switch.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

            content.Children.Add(new Border
            {
                Padding = new Thickness(12d, 5d, 12d, 5d),
                Child = label
            });

            var outline = new Border
            {
                CornerRadius = new CornerRadius(6d),
                BorderThickness = new Thickness(1d),
                Margin = new Thickness(-0.5),
                IsHitTestVisible = false
            };
            outline.Bind(Border.BorderBrushProperty, outline.GetResourceObservable("InsSecondary30Brush"));
            content.Children.Add(outline);

            return button;
        }
    }
}
