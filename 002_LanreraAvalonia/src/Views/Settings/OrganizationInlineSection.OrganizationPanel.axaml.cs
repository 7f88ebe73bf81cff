/*
 * Creates a vertical stack panel whose child controls sit 10 units apart.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace Lanrera.Avalonia.Views.Settings;

public partial class OrganizationInlineSection : UserControl
{
    private static StackPanel BuildOrganizationPanel()
    {
        var panel = new StackPanel();
        panel.BeginInit();
        // Template priority lets a later local value on the panel override this spacing.
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        panel.EndInit();
        return panel;
    }
}
