/*
 * Builds the panel that lays out folder items and the data template for inbox folder nodes, both
 * through Avalonia function templates.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Lanrera.Windows.Views.MainUI.Sidebar;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public partial class SidebarView : UserControl
{
    private static ITemplate<Panel?> CreateFolderItemsPanel() =>
        new FuncTemplate<Panel?>(() =>
        {
            var panel = new StackPanel();
            // Template priority lets a local value replace this 1-pixel spacing.
            panel.SetValue(StackPanel.SpacingProperty, 1d, BindingPriority.Template);
            return panel;
        });

    private static IDataTemplate CreateInboxFolderTemplate() =>
        new FuncDataTemplate<NavigatorViewModel.InboxFolderNode>((_, _) => BuildInboxFolderNodeView());
}
