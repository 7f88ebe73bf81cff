using CommunityToolkit.Mvvm.ComponentModel;

namespace Lanrera.Windows.Views.MainUI.Toolbar;

/// <summary>최근 검색 드롭다운의 1줄. 표시 데이터(검색어)만 둔다 — 동작은 부모가 묶는다.</summary>
public sealed partial class SearchRecentRowViewModel : ObservableObject
{
    public SearchRecentRowViewModel(string query)
    {
        Query = query;
    }

    /// <summary>저장된 검색어 — 항목과 접근성 이름의 근거.</summary>
    public string Query { get; }

    /// <summary>키보드 하이라이트 여부.</summary>
    [ObservableProperty]
    private bool _isSelected;
}
