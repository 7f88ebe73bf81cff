/*
 * Highlight state for the rows of a mail picker. Only two mail keys are kept: the row under the
 * mouse and the picked row. SetHovered and Pick both write them through SetKeys, which raises a
 * single HoveredMailKey notification. Rows then ask IsHoveredRow whether they match either key.
 * The selection, reading and flag members return fixed values or do nothing. StartObservingColors
 * and StopObservingColors are meant to be called as a pair, so that user colour changes bump
 * UserColorsRevision.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Lanrera.Windows.Theme.Customization;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// 메일 선택창의 메일 칸 호스트(<see cref="IMailCellHost"/>). 선택·읽기·중첩 표시는 쓰지 않고,
/// 마우스가 올라간 메일과 고른 메일(<see cref="Pick"/>)만 강조한다.
/// </summary>
public sealed class MailPickerCellHost : ObservableObject, IMailCellHost
{
    private static readonly IRelayCommand NoOp = new RelayCommand(() => { });

    private string? _hoveredKey;
    private string? _pickedKey;
    private int _colorsRevision;
    private bool _observingColors;

    public string? HoveredMailKey =>
        _hoveredKey is not null || _pickedKey is not null
            ? _hoveredKey + "\u0002" + _pickedKey
            : null;

    public string? ReadingSelectedMailKey => null;
    public int SelectionRevision => 0;
    public int UserColorsRevision => _colorsRevision;
    public bool IsSearching => false;
    public bool ShowMailboxChips => false;
    public bool OpensApprovalPopover => false;

    public bool IsMailChecked(IMailRow row) => false;
    public bool IsReadingSelected(IMailRow row) => false;
    public bool IsHoveredRow(IMailRow row)
    {
        var key = MainUIViewModel.MailKey(row);
        // An empty key never matches. The stored keys are never empty, because SetHovered and Pick
        // skip or null them.
        return key is { Length: > 0 }
               && (string.Equals(key, _hoveredKey, StringComparison.Ordinal)
                   || string.Equals(key, _pickedKey, StringComparison.Ordinal));
    }

    /// <summary>선택창에서는 중첩 표시를 하지 않는다.</summary>
    public IRelayCommand ToggleFlagCommand => NoOp;
    public IRelayCommand ToggleReadCommand => NoOp;

    public void SetHovered(IMailRow row, bool isHovering)
    {
        var key = MainUIViewModel.MailKey(row);
        // Rows without a key leave the hover state untouched.
        if (key.Length == 0) return;
        if (isHovering)
        {
            SetKeys(hovered: key, picked: _pickedKey);
            return;
        }

        // 떠난 행이 지금 올라가 있는 행일 때만 비운다.
        if (string.Equals(_hoveredKey, key, StringComparison.Ordinal))
        {
            SetKeys(hovered: null, picked: _pickedKey);
        }
    }

    /// <summary>선택창에서는 메일 선택 상태를 두지 않는다.</summary>
    public void SetMailSelected(IMailRow row, bool isSelected) { }

    public void OpenFromRowClick(IMailRow row)
    {
        // 행 클릭으로 메일을 열지 않는다.
    }

    /// <summary>
    /// 메일을 고른다 — 고른 메일은 강조된 채 남는다.
    /// </summary>
    public void Pick(IMailRow row)
    {
        var key = MainUIViewModel.MailKey(row);
        // An empty key clears the pick instead of storing "".
        SetKeys(hovered: _hoveredKey, picked: key.Length == 0 ? null : key);
    }

    /// <summary>사용자 색 변경 관찰을 시작한다.</summary>
    public void StartObservingColors()
    {
        // The flag makes repeated starts harmless. The shared store's event holds this host until
        // StopObservingColors detaches it.
        if (_observingColors) return;
        _observingColors = true;
        LanreraColorStore.Shared.ColorsChanged += OnColorsChanged;
    }

    /// <summary>사용자 색 변경 관찰을 그친다.</summary>
    public void StopObservingColors()
    {
        if (!_observingColors) return;
        _observingColors = false;
        LanreraColorStore.Shared.ColorsChanged -= OnColorsChanged;
    }

    private void OnColorsChanged(object? sender, EventArgs e)
    {
        // The store may raise its event on any thread, so the revision bump and notification are
        // moved to the UI thread.
        UiThread.RunOrPost(() =>
        {
            _colorsRevision++;
            OnPropertyChanged(nameof(UserColorsRevision));
        });
    }

    private void SetKeys(string? hovered, string? picked)
    {
        // Re-entering the same row raises no notification.
        if (string.Equals(hovered, _hoveredKey, StringComparison.Ordinal)
            && string.Equals(picked, _pickedKey, StringComparison.Ordinal)) return;
        _hoveredKey = hovered;
        _pickedKey = picked;
        OnPropertyChanged(nameof(HoveredMailKey));
    }
}
