/*
 * Holds the state of a card that creates or renames an organization: a name plus a hex color
 * chosen from up to eight palette swatches. Each swatch's select action sets SelectedHex, whose
 * change handler marks the swatches with a matching Hex as selected and raises the derived color
 * properties. Commit is enabled only for a non-blank name, and CommitAsync hands the trimmed name
 * and hex to the caller's delegate. Cancel only invokes the caller's action.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.NetworkCanvas;

/// <summary>
/// 조직 생성·편집 카드의 상태 — 이름 + 프리셋 컬러. 저장은 NetworkWorkspaceModel로 위임한다(빈 이름 무시 — 규격 §10.2).
/// </summary>
public sealed partial class OrgEditorCardModel : ObservableObject
{
    internal const int SwatchCount = 8; // 규격 §10.2 OrgPalette 8색

    private readonly Func<string, string, Task<bool>> _commitAsync;
    private readonly Action _cancel;
    /// <summary>
    /// Set before awaiting the commit delegate, so further clicks during or after a successful save
    /// return early. It is cleared only when the delegate returns false.
    /// </summary>
    private bool _committed;

    /// <summary>null이면 생성, 값이면 해당 조직 이름 변경.</summary>
    public string? OrgId { get; }
    public bool IsEdit => OrgId is not null;
    // XAML 표시 문자열 — 호출 측(LocalizationManager)이 넘김.
    public string NamePlaceholder { get; }
    public string CommitLabel { get; }
    public string CancelLabel { get; }

    public IReadOnlyList<OrgSwatchItem> Swatches { get; }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _selectedHex = string.Empty;

    public OrgEditorCardModel(Func<string, string, Task<bool>> commitAsync, Action cancel,
        string? orgId = null, string initialName = "", string initialHex = "",
        string namePlaceholder = "", string commitLabel = "", string cancelLabel = "")
    {
        _commitAsync = commitAsync;
        _cancel = cancel;
        OrgId = orgId;
        NamePlaceholder = namePlaceholder;
        CommitLabel = commitLabel;
        CancelLabel = cancelLabel;
        Swatches = NetworkCanvasStore.OrgPalette
            .Take(SwatchCount)
            .Select(hex => new OrgSwatchItem(hex, () => SelectedHex = hex))
            .ToList();
        // The commands and Swatches must exist before Name and SelectedHex are assigned. Their
        // change handlers call CommitCommand and loop over Swatches.
        CommitCommand = new AsyncRelayCommand(CommitAsync, () => CanCommit);
        CancelCommand = new RelayCommand(_cancel);
        Name = initialName;
        // An empty initialHex leaves SelectedHex empty. No swatch is marked, HasExplicitColor is
        // false and SelectedArgb shows gray.
        if (initialHex.Length > 0) SelectedHex = initialHex;
    }

    public bool CanCommit => !string.IsNullOrWhiteSpace(Name);

    /// <summary>네이티브 선택 ring(위상 1 시각) — 선택한 색. 미지 hex면 회색(#808080).</summary>
    public uint SelectedArgb => ColorHex.FromHex(SelectedHex) ?? 0xFF808080;
    public bool HasExplicitColor => !string.IsNullOrWhiteSpace(SelectedHex);

    public IAsyncRelayCommand CommitCommand { get; }
    public IRelayCommand CancelCommand { get; }

    private async Task CommitAsync()
    {
        if (_committed) { Log.Debug("[NetworkCanvas] 조직 카드 커밋 무시 — 이미 커밋됨(연타) edit={Edit}", IsEdit); return; }
        // The name is trimmed before sending, so "  Sales " commits as "Sales".
        var name = (Name ?? string.Empty).Trim();
        if (name.Length == 0) { Log.Debug("[NetworkCanvas] 조직 카드 커밋 무시 — 빈 이름 edit={Edit}", IsEdit); return; }
        _committed = true;
        if (!await _commitAsync(name, SelectedHex)) _committed = false; // 저장 실패 → 재시도 허용
    }

    // Commit는 async 커맨드라 자동 연결이 없다 — 이름이 바뀌면 실행 가능 여부를 직접 알린다.
    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(CanCommit));
        CommitCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedHexChanged(string value)
    {
        OnPropertyChanged(nameof(SelectedArgb));
        OnPropertyChanged(nameof(HasExplicitColor));
        foreach (var swatch in Swatches) swatch.IsSelected = swatch.Hex == value;
    }
}

public sealed partial class OrgSwatchItem : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public string Hex { get; }
    public uint Argb { get; }
    public IRelayCommand SelectCommand { get; }

    public OrgSwatchItem(string hex, Action select)
    {
        Hex = hex;
        // Falls back to opaque gray 0xFF808080 when the hex cannot be parsed.
        Argb = ColorHex.FromHex(hex) ?? 0xFF808080;
        SelectCommand = new RelayCommand(select);
    }
}
