/*
 * Builds an Avalonia data template that turns CrossTableGroup items into controls for this list
 * view.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lanrera.Windows.Views.Insights;

namespace Lanrera.Avalonia.Views.Insights;

public partial class InsightCrossTableListView : UserControl
{
    private IDataTemplate CreateCrossTableGroupTemplate()
    {
        // The template matches CrossTableGroup data, ignores the name-scope argument and calls
        // CreateCrossTableGroupContent each time it builds an item.
        return new FuncDataTemplate<CrossTableGroup>((group, _) => CreateCrossTableGroupContent(group));
    }
}
