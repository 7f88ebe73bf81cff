using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// What a mail row cell needs from the list above it: hover, reading and tick state, the
/// flag command and the row click. Implemented by each mail list's view model.
/// </summary>
public interface IMailCellHost
{
    string? HoveredMailKey { get; }
    string? ReadingSelectedMailKey { get; }
    int SelectionRevision { get; }
    int UserColorsRevision { get; }
    bool IsSearching { get; }
    bool ShowMailboxChips { get; }
    bool OpensApprovalPopover { get; }

    bool IsMailChecked(IMailRow row);
    bool IsReadingSelected(IMailRow row);
    bool IsHoveredRow(IMailRow row);

    IRelayCommand ToggleFlagCommand { get; }
    IRelayCommand ToggleReadCommand { get; }

    void SetHovered(IMailRow row, bool isHovering);
    void SetMailSelected(IMailRow row, bool isSelected);
    void OpenFromRowClick(IMailRow row);
}
