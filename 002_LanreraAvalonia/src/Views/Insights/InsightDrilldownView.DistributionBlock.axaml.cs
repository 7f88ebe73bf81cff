/*
 * Builds the distribution block's visual tree in code and binds it to the current DataContext. The
 * block has a header with a title and a legend made of a colored dot and a label, then a
 * horizontal row with one cell per item in RawSegments, then a secondary right-hand label. Each
 * cell shows share and percent text. Text colors follow theme brushes through resource
 * observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    /// <summary>
    /// Binding to the resource observable keeps the foreground tied to the resource key, so the
    /// color updates when the resource changes instead of keeping one brush captured at build time.
    /// </summary>
    private static void BindThemeBrush(TextBlock textBlock, string resourceKey)
    {
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable(resourceKey));
    }

    private Control BuildDistributionBlock()
    {
        var root = new StackPanel
        {
            Spacing = 4.0,
            Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
        };

        var header = new DockPanel();
        root.Children.Add(header);

        var title = new TextBlock
        {
            FontSize = 15.0,
            FontWeight = FontWeight.Bold,
            LineHeight = 18.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The title is docked right and the legend is added last. With the DockPanel's default
        // last-child fill, the legend takes the remaining space on the left.
        DockPanel.SetDock(title, Dock.Right);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindThemeBrush(title, "LanreraSystemLabelBrush");
        header.Children.Add(title);

        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        header.Children.Add(legend);

        var dot = new Ellipse
        {
            Width = 6.0,
            Height = 6.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The converter is looked up once, when the block is built. If the resource is not
        // reachable from this view then, the as-cast leaves Converter null and the raw Color value
        // goes to Fill.
        dot.Bind(Shape.FillProperty, new Binding("Color")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter
        });
        legend.Children.Add(dot);

        var label = new TextBlock
        {
            FontSize = 11.0,
            FontWeight = FontWeight.Medium,
            LineHeight = 14.0,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindThemeBrush(label, "LanreraSystemLabelBrush");
        legend.Children.Add(label);

        var cells = new ItemsControl
        {
            Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
            ItemsPanel = new FuncTemplate<Panel>(BuildCellsPanel),
            ItemTemplate = new FuncDataTemplate<DistributionCell>((_, _) => BuildCell())
        };
        cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("RawSegments"));
        root.Children.Add(cells);

        var rightLabel = new TextBlock
        {
            FontSize = 11.0,
            LineHeight = 14.0,
            Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
        };
        rightLabel.Bind(TextBlock.TextProperty, new Binding("RightLabel"));
        BindThemeBrush(rightLabel, "LanreraSystemSecondaryLabelBrush");
        root.Children.Add(rightLabel);

        return root;
    }

    private static Panel BuildCellsPanel()
    {
        var panel = new StackPanel();
        // Setting these at Template priority lets a local value or style on the panel override the
        // horizontal layout and 12-unit spacing.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 12.0, BindingPriority.Template);
        return panel;
    }

    private static Control BuildCell()
    {
        var cell = new StackPanel
        {
            Spacing = 2.0
        };

        var share = new TextBlock
        {
            FontSize = 12.0,
            FontWeight = FontWeight.Bold,
            LineHeight = 15.0,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        share.Bind(TextBlock.TextProperty, new Binding("ShareText"));
        BindThemeBrush(share, "LanreraSystemLabelBrush");
        cell.Children.Add(share);

        var percent = new TextBlock
        {
            FontSize = 11.0,
            LineHeight = 14.0,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        percent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        BindThemeBrush(percent, "LanreraSystemSecondaryLabelBrush");
        cell.Children.Add(percent);

        return cell;
    }

    private static Panel BuildSpacedPanel()
    {
        var panel = new StackPanel();
        // Only spacing is set, so the panel keeps StackPanel's default vertical orientation, and a
        // higher-priority value can override the 10-unit spacing.
        panel.SetValue(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
        return panel;
    }
}
