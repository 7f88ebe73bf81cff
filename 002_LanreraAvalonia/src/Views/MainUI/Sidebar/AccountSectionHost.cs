/*
 * A ContentControl that carries one nullable account-section view model in the styled Section
 * property, which templates and bindings can read and write through Avalonia's property system.
 */
using Avalonia;
using Avalonia.Controls;
using Lanrera.Windows.Views.MainUI.Sidebar;

namespace Lanrera.Avalonia.Views.MainUI.Sidebar;

public class AccountSectionHost : ContentControl
{
    public static readonly StyledProperty<SidebarViewModel.AccountSectionVM?> SectionProperty =
        AvaloniaProperty.Register<AccountSectionHost, SidebarViewModel.AccountSectionVM?>(nameof(Section));

    public SidebarViewModel.AccountSectionVM? Section
    {
        get => GetValue(SectionProperty);
        set => SetValue(SectionProperty, value);
    }
}
