/*
 * Builds the drilldown view's segment rows in code: each row has a header, a stacked bar and a
 * wrapless strip of path chips. BuildSegmentRow makes one row. It hands chip layout to
 * BuildChipsPanel and each chip to BuildPathCountItem, and BuildRowsPanel supplies the vertical
 * panel that holds the rows. Every element binds by property name to its DataContext. So row data
 * must expose ValueText, ColorArgb, Label, Segments, Total and Paths, and each PathCountItem must
 * expose ColorArgb, Label and CountText.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Insights.Charts;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{
    /// <summary>
    /// Resolved afresh on each access by searching resources for the "ArgbBrushConv" key; if
    /// nothing is found or it is not a converter, the bindings below get a null converter.
    /// </summary>
    private IValueConverter? ArgbBrushConverter => this.FindResource("ArgbBrushConv") as IValueConverter;

    private Control BuildSegmentRow()
    {
        var row = new StackPanel
        {
            Spacing = 4.0,
            Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
        };

        var header = new DockPanel();
        row.Children.Add(header);

        var valueText = new TextBlock();
        header.Children.Add(valueText);
        // The value is added and docked right before the label panel, so the label panel is the
        // last child and fills whatever width remains, which is why the label trims instead of
        // pushing the value away.
        DockPanel.SetDock(valueText, Dock.Right);
        valueText.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        valueText.FontSize = 11.0;
        valueText.LineHeight = 14.0;
        // A resource observable rather than a one-time lookup, so the brush follows later changes
        // to that resource, such as a theme switch.
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4.0
        };
        header.Children.Add(labelPanel);

        var dot = new Ellipse
        {
            Width = 6.0,
            Height = 6.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelPanel.Children.Add(dot);
        dot.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = ArgbBrushConverter });

        var label = new TextBlock();
        labelPanel.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 11.0;
        label.FontWeight = FontWeight.Medium;
        label.LineHeight = 14.0;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemLabelBrush"));

        var bar = new StackedBar();
        row.Children.Add(bar);
        bar.Bind(StackedBar.SegmentsProperty, new Binding("Segments"));
        bar.Bind(StackedBar.TotalProperty, new Binding("Total"));
        bar.Height = 12.0;

        var paths = new ItemsControl();
        row.Children.Add(paths);
        paths.Bind(ItemsControl.ItemsSourceProperty, new Binding("Paths"));
        paths.ItemsPanel = new FuncTemplate<Panel>(BuildChipsPanel);
        // Both template arguments are ignored; the ItemsControl sets each chip's DataContext to
        // its PathCountItem, which is what the bindings inside resolve against.
        paths.ItemTemplate = new FuncDataTemplate<PathCountItem>((_, _) => BuildPathCountItem());

        return row;
    }

    private static Panel BuildChipsPanel()
    {
        var panel = new StackPanel();
        // Template priority sits below local values, so a value set directly on the panel later
        // still wins.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 8.0, BindingPriority.Template);
        return panel;
    }

    private Control BuildPathCountItem()
    {
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2.0
        };

        var dot = new Ellipse
        {
            Width = 4.0,
            Height = 4.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        item.Children.Add(dot);
        dot.Bind(Shape.FillProperty, new Binding("ColorArgb") { Converter = ArgbBrushConverter });

        var label = new TextBlock();
        item.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.FontSize = 11.0;
        label.FontWeight = FontWeight.Medium;
        label.LineHeight = 14.0;
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("LanreraSystemLabelBrush"));

        var count = new TextBlock();
        item.Children.Add(count);
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.FontSize = 11.0;
        count.LineHeight = 14.0;
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));

        return item;
    }

    private static Panel BuildRowsPanel()
    {
        var panel = new StackPanel();
        // Orientation is left at the StackPanel default, vertical, so rows stack with 10 units
        // between them.
        panel.SetValue(StackPanel.SpacingProperty, 10.0, BindingPriority.Template);
        return panel;
    }
}
