/*
 * Builds a breakdown row entirely in code: a header line showing the method name, colour name and
 * marking, with a thin stacked bar underneath. Every text and bar value is bound by path against
 * the DataContext, which must expose Color (with Marking, Name and Method.Name) and Segments. Text
 * brushes come from resource observables, so they follow resource changes such as theme switches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lanrera.Avalonia.Views.Insights.Charts;

namespace Lanrera.Avalonia.Views.Insights;

public partial class AccountColorBreakdownView : UserControl
{
    public AccountColorBreakdownView()
    {
        // The bottom margin of 6 separates consecutive rows when several of these views are
        // stacked.
        Content = new StackPanel
        {
            Margin = new(0, 0, 0, 6),
            Children =
            {
                new DockPanel
                {
                    // The undocked method name is the last child, so it fills the remaining
                    // left-hand space.
                    Children =
                    {
                        new TextBlock
                        {
                            // Right-docked children are placed in order from the right edge, so
                            // the marking sits rightmost and the colour name sits just left of it.
                            [DockPanel.DockProperty] = Dock.Right,
                            [!TextBlock.TextProperty] = new Binding("Color.Marking"),
                            FontSize = 12,
                            FontWeight = FontWeight.Bold,
                            [!TextBlock.ForegroundProperty] = this.GetResourceObservable("LanreraTextBrush").ToBinding(),
                            Margin = new(8, 0, 0, 0),
                        },
                        new TextBlock
                        {
                            [DockPanel.DockProperty] = Dock.Right,
                            [!TextBlock.TextProperty] = new Binding("Color.Name"),
                            FontSize = 12,
                            [!TextBlock.ForegroundProperty] = this.GetResourceObservable("LanreraSystemSecondaryLabelBrush").ToBinding(),
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Color.Method.Name"),
                            FontSize = 12,
                            FontWeight = FontWeight.Medium,
                            [!TextBlock.ForegroundProperty] = this.GetResourceObservable("LanreraTextBrush").ToBinding(),
                        },
                    },
                },
                new StackedBar
                {
                    Height = 10,
                    Margin = new(0, 4, 0, 0),
                    [!StackedBar.SegmentsProperty] = new Binding("Segments"),
                },
            },
        };
    }
}
