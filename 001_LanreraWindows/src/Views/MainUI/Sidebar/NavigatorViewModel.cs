using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.MainUI.Sidebar;

/// <summary>
/// The navigator's state: which mailbox (inbox type) is selected, and the folder/label tree nodes
/// the sidebar renders. Also maps inbox types to folder roles and display names.
/// </summary>
public partial class NavigatorViewModel : ObservableObject
{
    public sealed partial class InboxFolderNode : ObservableObject
    {
    }
}
