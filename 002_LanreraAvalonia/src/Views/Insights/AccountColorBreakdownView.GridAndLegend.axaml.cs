/*
 * Builds in code the Avalonia controls for a grid of rows and for a color legend. Each grid row
 * puts a fixed-width label on the left and a single-row strip of right-aligned cells beside it,
 * and each legend item pairs a colored dot with a name inside a horizontal wrapping panel. The
 * controls bind to the data-context properties Label, Cells, Text, ColorArgb and Name. Every
 * builder takes the caller's IServiceProvider so the color bindings can look up the shared
 * "ArgbBrushConv" converter resource.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class AccountColorBreakdownView : UserControl
{
    private partial class GridAndLegendTemplates
    {
        public static object BuildGridRow(IServiceProvider serviceProvider)
        {
            var row = new DockPanel();

            // The fixed 55-pixel width gives every row's label the same space, so the cell columns
            // line up from row to row.
            var label = new TextBlock { Width = 55, FontSize = 11 };
            DockPanel.SetDock(label, Dock.Left);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // The foreground follows the resource through an observable, so it updates when the
            // resource changes, for example on a theme switch.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            row.Children.Add(label);

            // Added last, the ItemsControl fills the space the DockPanel has left. A new panel and
            // cell are built from the factories each time they are needed.
            var cells = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildCellsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<GridCellVm>((_, _) => (Control)BuildCell(serviceProvider)),
            };
            cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
            row.Children.Add(cells);

            return row;
        }

        public static object BuildCellsPanel(IServiceProvider serviceProvider)
        {
            var panel = new UniformGrid();
            // With Rows set to 1, UniformGrid puts every cell in one row with equal widths.
            // Template priority lets a local value or style override it.
            panel.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return panel;
        }

        public static object BuildCell(IServiceProvider serviceProvider)
        {
            var cell = new TextBlock { FontSize = 11, TextAlignment = TextAlignment.Right };
            cell.Bind(TextBlock.TextProperty, new Binding("Text"));
            // The ARGB value becomes a brush through the shared converter. The legend dot below
            // uses the same converter.
            cell.Bind(TextBlock.ForegroundProperty, new Binding("ColorArgb") { Converter = FindArgbBrushConverter(serviceProvider) });
            return cell;
        }

        public static object BuildLegendPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static object BuildLegendItem(IServiceProvider serviceProvider)
        {
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new global::Avalonia.Thickness(0, 0, 12, 0),
            };

            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            dot.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = FindArgbBrushConverter(serviceProvider) });
            item.Children.Add(dot);

            var name = new TextBlock
            {
                FontSize = 11,
                Margin = new global::Avalonia.Thickness(4, 0, 0, 0),
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
            item.Children.Add(name);

            return item;
        }

        /// <summary>
        /// StaticResourceExtension needs the service provider to find the resource. The cast fails
        /// if the resource is not an IValueConverter.
        /// </summary>
        private static IValueConverter FindArgbBrushConverter(IServiceProvider serviceProvider) =>
            (IValueConverter)new StaticResourceExtension("ArgbBrushConv").ProvideValue(serviceProvider);
    }
}
