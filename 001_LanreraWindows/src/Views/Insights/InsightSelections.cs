using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Views.Insights;

/// <summary>분석 항목 하나(섹션 타입)의 선택 상태.</summary>
public partial class InsightSectionSelection : ObservableObject
{
    public InsightSectionType Type { get; }
    public string DisplayName => Type.DisplayName();

    [ObservableProperty] private bool _isSelected;
    /// <summary>The item's description while disclosed (info icon tapped), null while closed.</summary>
    [ObservableProperty] private string? _tooltip;

    public InsightSectionSelection(InsightSectionType type) => Type = type;

    /// <summary>Opens or closes the item's description.</summary>
    public void ToggleDescription() => Tooltip = Tooltip is null ? Type.Description() : null;
}

/// <summary>분석 항목 묶음(카테고리) — 제목과 그 안의 항목들.</summary>
public partial class InsightCategorySelection : ObservableObject
{
    public string Title { get; }
    public IReadOnlyList<InsightSectionSelection> Items { get; }
    public int SelectedCount => Items.Count(i => i.IsSelected);
    public bool AreAllSelected => Items.All(i => i.IsSelected);

    public InsightCategorySelection(string title, IReadOnlyList<InsightSectionSelection> items)
    {
        Title = title;
        Items = items;
    }

    /// <summary>항목 선택이 바뀌면 부른다 — 묶음의 선택 수를 다시 알린다.</summary>
    public void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(AreAllSelected));
    }
}

/// <summary>인사이트 대상 계정 칩 하나 — 누르면 소유 뷰 모델의 토글 규칙을 따른다.</summary>
public partial class InsightAccountSelection : ObservableObject
{
    public string Email { get; }
    public IRelayCommand ToggleCommand { get; }

    [ObservableProperty] private bool _isSelected;

    public InsightAccountSelection(string email, Action<InsightAccountSelection> toggle)
    {
        Email = email;
        ToggleCommand = new RelayCommand(() => toggle(this));
    }
}

/// <summary>표시 기간 선택지 하나(ComboBox 항목).</summary>
public partial class InsightTimeRangeOption : ObservableObject
{
    public InsightTimeRange Range { get; }
    public string Label { get; }

    [ObservableProperty] private bool _isSelected;

    public InsightTimeRangeOption(InsightTimeRange range, string label, bool isSelected)
    {
        Range = range;
        Label = label;
        _isSelected = isSelected;
    }
}
