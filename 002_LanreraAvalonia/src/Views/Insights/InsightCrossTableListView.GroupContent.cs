using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightCrossTableListView
{
    /// <summary>One group: its title, then each of its sections drawn with the CtlTableTemplate resource.</summary>
    private Control CreateCrossTableGroupContent(CrossTableGroup group)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = group.Title, FontSize = 13, FontWeight = global::Avalonia.Media.FontWeight.SemiBold });
        // The template is looked up from this view when the group is built. If CtlTableTemplate
        // cannot be found there, ItemTemplate is null and the sections are shown without it.
        panel.Children.Add(new ItemsControl
        {
            ItemsSource = group.Sections,
            ItemTemplate = this.FindResource("CtlTableTemplate") as IDataTemplate,
        });
        return panel;
    }
}
