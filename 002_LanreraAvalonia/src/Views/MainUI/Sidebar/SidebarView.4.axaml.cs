/*
 * Builds pieces of the sidebar in code: a stack panel that holds folder items, and a data template
 * for inbox folder nodes.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Lanrera.Windows.Views.MainUI.Sidebar;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public partial class SidebarView : UserControl
{
    public SidebarView()
    {
        InitializeComponent();
    }

    private static StackPanel CreateFolderItemsPanel()
    {
        var panel = new StackPanel();
        panel.BeginInit();
        // Template priority lets a local value set later override this spacing of 1.
        panel.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
        panel.EndInit();
        return panel;
    }

    private static IDataTemplate CreateInboxFolderTemplate()
    {
        // The node and scope are ignored, so every inbox folder node gets the same content.
        return new FuncDataTemplate<NavigatorViewModel.InboxFolderNode>((node, scope) => BuildInboxFolderContent());
    }
}
