/*
 * Builds the group list in code: a spaced vertical stack holds the groups, and each group item
 * stacks a thin separator above a content control rendered by the CtlGroupTemplate resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
namespace Lanrera.Avalonia.Views.Insights;
public partial class InsightCrossTableListView : UserControl
{
    private static Panel BuildGroupsPanel()
    {
        return new StackPanel { Spacing = 20 };
    }

    private Control BuildGroupItem()
    {
        var panel = new StackPanel { Spacing = 20 };

        var separator = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 8, 0, 8)
        };
        separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("LanreraWorkspaceSeparatorBrush"));
        // The "!" negates IsFirst, so the separator appears only between groups, never above the
        // first.
        separator.Bind(Visual.IsVisibleProperty, new Binding("!IsFirst"));
        panel.Children.Add(separator);

        var group = new ContentControl();
        panel.Children.Add(group);
        // An empty binding passes the item's own data context in as content.
        group.Bind(ContentControl.ContentProperty, new Binding());
        group.ContentTemplate = this.FindResource("CtlGroupTemplate") as IDataTemplate;

        return panel;
    }
}
