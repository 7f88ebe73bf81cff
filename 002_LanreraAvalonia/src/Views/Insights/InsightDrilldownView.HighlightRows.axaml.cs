/*
 * Builds the row templates for a drilldown list in code. Each row is a DockPanel whose text blocks
 * bind by property name to whatever data context the row receives. BuildHighlightRow and
 * BuildValueRow dock their figures to the right and both call BuildTitleStack for the title and
 * subtitle. Brushes are looked up by resource key through observables, so they update when those
 * resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightDrilldownView : UserControl
{

    private Control BuildHighlightRow()
    {
        // A DockPanel docks children in the order they are added, so the delta is added first to
        // sit at the far right, then the value to its left, and the title stack last so it fills
        // the width that is left.
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };

        var delta = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(delta, Dock.Right);
        delta.Bind(TextBlock.TextProperty, new Binding("DeltaText"));
        // The converter is found once, when the row is built; if the key is missing, the as-cast
        // gives null and the binding runs with no converter.
        delta.Bind(TextBlock.ForegroundProperty, new Binding("DeltaColor")
        {
            Converter = this.FindResource("ArgbBrushConv") as IValueConverter
        });
        row.Children.Add(delta);

        var value = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(value, Dock.Right);
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("LanreraSystemLabelBrush"));
        row.Children.Add(value);

        // Trimming is on here because two right-docked figures take width, so long titles end in
        // an ellipsis.
        row.Children.Add(BuildTitleStack(true));
        return row;
    }

    private Control BuildValueRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };

        // Stacks the main value above the secondary value, both right-aligned, as one right-docked
        // block.
        var values = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(values, Dock.Right);

        var value = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right
        };
        value.Bind(TextBlock.TextProperty, new Binding("ValueText"));
        value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("LanreraSystemLabelBrush"));
        values.Children.Add(value);

        var secondary = new TextBlock
        {
            FontSize = 11,
            TextAlignment = TextAlignment.Right
        };
        secondary.Bind(TextBlock.TextProperty, new Binding("SecondaryValueText"));
        secondary.Bind(TextBlock.ForegroundProperty, secondary.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        values.Children.Add(secondary);

        row.Children.Add(values);
        row.Children.Add(BuildTitleStack(false));
        return row;
    }

    /// <summary>
    /// trimText sets ellipsis trimming on both title and subtitle together; highlight rows pass
    /// true and value rows pass false.
    /// </summary>
    private static StackPanel BuildTitleStack(bool trimText)
    {
        var stack = new StackPanel();

        var title = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("LanreraSystemLabelBrush"));
        if (trimText)
        {
            title.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        stack.Children.Add(title);

        var subtitle = new TextBlock { FontSize = 11 };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("LanreraSystemSecondaryLabelBrush"));
        if (trimText)
        {
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        stack.Children.Add(subtitle);

        return stack;
    }
}
