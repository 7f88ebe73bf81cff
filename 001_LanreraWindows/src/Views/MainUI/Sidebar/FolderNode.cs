using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.MainUI.Sidebar;

/// <summary>One box row in the sidebar (an account's standard box, category, or a combined box).</summary>
public sealed partial class FolderNode : ObservableObject
{
    public string? Role { get; init; }
    public string InboxType { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string IconKey { get; init; } = string.Empty;
    public int UnreadCount { get; init; }
    public int TotalCount { get; init; }

    [ObservableProperty]
    private bool _isSelected;
}
