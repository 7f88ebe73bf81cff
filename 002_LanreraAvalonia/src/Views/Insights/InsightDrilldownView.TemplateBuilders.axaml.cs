/*
 * Builds the Avalonia controls for the drilldown's row list and legend in code. Each factory takes
 * an IServiceProvider, in the way template content builders do, and returns a new control tree on
 * every call. Rows and legend items get their text, visibility and dot colour from bindings
 * against whatever data context they receive. Their brushes come from theme resources looked up
 * from the control itself, so the colours follow the resource tree once the control is attached.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    private static class TemplateBuilders
    {
        public static object BuildRowsPanel(IServiceProvider serviceProvider)
        {
            return new StackPanel { Spacing = 2 };
        }

        public static object BuildRow(IServiceProvider serviceProvider)
        {
            var row = new DockPanel();

            var valueText = new TextBlock();
            row.Children.Add(valueText);
            // The value is docked right and added before the label stack, so the label stack, as
            // the last child, fills the remaining width.
            DockPanel.SetDock(valueText, Dock.Right);
            valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
            valueText.FontSize = 11;
            valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

            var labels = new StackPanel();
            row.Children.Add(labels);
            labels.Orientation = Orientation.Horizontal;
            labels.Spacing = 8;

            var labelText = new TextBlock();
            labels.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelText.FontSize = 11;
            labelText.FontWeight = FontWeight.Medium;
            labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("LanreraSystemLabelBrush"));

            var keyText = new TextBlock();
            labels.Children.Add(keyText);
            keyText.Bind(TextBlock.TextProperty, new Binding("Key"));
            // The key text is shown only while the bound item's IsKeySeparate is true.
            keyText.Bind(Visual.IsVisibleProperty, new Binding("IsKeySeparate"));
            keyText.FontSize = 11;
            keyText.Bind(TextBlock.ForegroundProperty, keyText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

            return row;
        }

        public static object BuildLegendPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }

        public static object BuildLegendItem(IServiceProvider serviceProvider)
        {
            var item = new StackPanel();
            item.Orientation = Orientation.Horizontal;
            // The right margin of 12 keeps legend items apart as the WrapPanel flows them onto
            // lines.
            item.Margin = new Thickness(0, 0, 12, 0);

            var dot = new Ellipse();
            item.Children.Add(dot);
            dot.Width = 6;
            dot.Height = 6;
            dot.VerticalAlignment = VerticalAlignment.Center;
            // The converter is resolved through serviceProvider when the template is built, so
            // "ArgbBrushConv" must be a reachable static resource at that point; it turns Arg into
            // the dot's fill.
            dot.Bind(Shape.FillProperty, new Binding("Arg")
            {
                Converter = (IValueConverter?)new StaticResourceExtension("ArgbBrushConv").ProvideValue(serviceProvider)
            });

            var countText = new TextBlock();
            item.Children.Add(countText);
            countText.Bind(TextBlock.TextProperty, new Binding("Counts"));
            countText.FontSize = 11;
            countText.Margin = new Thickness(4, 0, 0, 0);
            countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

            return item;
        }
    }
}
