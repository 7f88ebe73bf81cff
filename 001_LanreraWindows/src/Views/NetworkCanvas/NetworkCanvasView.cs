using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>An avatar on an organisation card: its initial and its colour.</summary>
public sealed record OrgCardAvatarItem(string Initial, string AvatarColorHex);

/// <summary>
/// Row backing the canvas header dropdown: a label, an optional icon, whether it is the
/// current choice, and the command that selects it.
/// </summary>
public sealed class CanvasPillItem(string title, string iconKey, Func<bool> isOn, Action select)
    : ObservableObject
{
    /// <summary>
    /// IsOn calls this delegate on every read, so it reports the current choice rather than one
    /// captured when the row was built.
    /// </summary>
    private readonly Func<bool> _isOn = isOn;

    public string Title { get; } = title;

    /// <summary>Header icon — null or empty for rows that stay text-only.</summary>
    public string? IconKey { get; } = iconKey;

    /// <summary>
    /// Null and empty are treated alike, so a row built with an empty key shows no icon.
    /// </summary>
    public bool HasIcon => !string.IsNullOrEmpty(IconKey);

    /// <summary>
    /// No change notice is raised on its own; bindings only see a new value after Refresh.
    /// </summary>
    public bool IsOn => _isOn();

    public IRelayCommand SelectCommand { get; } = new RelayCommand(select);

    /// <summary>Re-reads the selection so the checkmark follows changes made since the list was built.</summary>
    internal void Refresh() => OnPropertyChanged(nameof(IsOn));
}

/// <summary>An organisation a contact can be assigned to.</summary>
public sealed record OrgAssignTarget(string Id, string Name);
