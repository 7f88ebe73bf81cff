using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Lanrera.Windows.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lanrera.Windows.Views.MainUI.Toolbar;

/// <summary>
/// 검색 필드 아래 "최근 검색" 드롭다운 (로컬만). 필드 <b>포커스</b>와 빈 문자열에서만 <b>ShouldShow</b>가 참이다 —
/// 타이핑을 시작하는 순간 즉시 사라진다.
/// </summary>
public sealed partial class SearchRecentPanelViewModel : ObservableObject, IDisposable
{
    public const int MaxRows = 5;

    private readonly MainUIViewModel _main;

    [ObservableProperty]
    private bool _isFieldFocused;

    [ObservableProperty]
    private bool _isDismissed;

    public SearchRecentPanelViewModel(MainUIViewModel main)
    {
        _main = main ?? throw new ArgumentNullException(nameof(main));
        SelectCommand = new RelayCommand<string>(Select);
        DeleteCommand = new RelayCommand<string>(Delete);
        ClearAllCommand = new RelayCommand(ClearAll);
        _main.PropertyChanged += OnMainPropertyChanged;
        _main.RecentSearches.CollectionChanged += OnRecentSearchesChanged;
        // Fills the rows from the current list at construction instead of waiting for the first
        // change.
        RebuildRows();
    }

    /// <summary>이 뷰모델이 주어진 메인 ViewModel의 것인지(소유권 확인).</summary>
    public bool IsFor(MainUIViewModel main) => ReferenceEquals(_main, main);

    /// <summary>구독 회수 — 핸들러 누수 방지용.</summary>
    public void Dispose()
    {
        _main.PropertyChanged -= OnMainPropertyChanged;
        _main.RecentSearches.CollectionChanged -= OnRecentSearchesChanged;
    }

    public ObservableCollection<SearchRecentRowViewModel> Rows { get; } = [];

    /// <summary>드롭다운을 그려야 하는가. 포커스가 있고, 필드가 비어 있고, 표시할 행이 있고, 이번 입력에서
    /// 닫히지 않았을 때 참.</summary>
    public bool ShouldShow => IsFieldFocused && string.IsNullOrEmpty(_main.SearchText) && Rows.Count > 0 && !IsDismissed;

    /// <summary>포커스가 있고 닫히지 않음 — 필드 내용·표시 행 유무와 무관하다.</summary>
    public bool IsPanelOpen => IsFieldFocused && !IsDismissed;

    public string HeaderText => L("search.recentSearches");

    public string ClearAllText => L("search.clearAll");

    public IRelayCommand<string> SelectCommand { get; }

    public IRelayCommand<string> DeleteCommand { get; }

    public IRelayCommand ClearAllCommand { get; }

    /// <summary>필드가 포커스를 얻었다 — 닫힘을 풀고 선택을 지우며 문구를 새로 고친다.</summary>
    public void BeginEditing()
    {
        // Clears the dismissal a previous Escape set, so the panel can show again on the next
        // focus.
        IsDismissed = false;
        _main.SelectedRecentSearchIndex = null;
        // Header strings are raised again on each focus so a language change shows without
        // rebuilding the panel.
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(ClearAllText));
        IsFieldFocused = true;
    }

    /// <summary>필드 포커스를 잃었다 — 패널을 닫는다.</summary>
    public void EndEditing()
    {
        IsFieldFocused = false;
    }

    /// <summary>이번 입력에서 강제 닫기 — 다시 포커스를 얻을 때까지 머문다.</summary>
    public void Collapse()
    {
        IsDismissed = true;
        _main.SelectedRecentSearchIndex = null;
    }

    /// <summary>↑/↓로 행 하이라이트를 순환시킨다. 열려 있지 않으면 무시.</summary>
    public void MoveSelection(bool down)
    {
        if (!ShouldShow) return;
        var count = Rows.Count;
        if (count == 0) return;
        // Wraps around: down from the last row goes to 0, up from row 0 goes to the last; with no
        // valid selection, down starts at the top and up at the bottom.
        var next = _main.SelectedRecentSearchIndex is { } c && c >= 0 && c < count
            ? (down ? (c + 1) % count : (c - 1 + count) % count)
            : (down ? 0 : count - 1);
        _main.SelectedRecentSearchIndex = next;
    }

    /// <summary>
    /// Enter 라우팅: 패널이 열려 있고 하이라이트가 있으면 그 항목으로 전환, 아니면 필드 텍스트 확정.
    /// </summary>
    public void Submit()
    {
        // A highlight only counts while the panel is visible; otherwise Enter submits the typed
        // text.
        if (ShouldShow && _main.SelectedRecentSearchIndex is { } i && i >= 0 && i < Rows.Count)
        {
            Serilog.Log.Information("[검색] 확정 source=recent idx={Idx} query={Query}", i, ActionLog.Text(Rows[i].Query));
            // Passes logged: true because the line above has already recorded this choice.
            Select(Rows[i].Query, logged: true);
            return;
        }
        var can = _main.SubmitSearchCommand.CanExecute(null);
        Serilog.Log.Information("[검색] 확정 source=typed query={Query} → {Result}",
            ActionLog.Text(_main.SearchText), can ? "submit" : "refused:cannot_execute");
        if (can) _main.SubmitSearchCommand.Execute(null);
    }

    /// <summary>Esc 계층 닫기: 패널이 열려 있으면 패널만 닫고, 아니면 검색 결과에서 나간다.</summary>
    public void Escape()
    {
        // First Escape closes only the panel; a second Escape leaves the search results.
        if (IsPanelOpen)
        {
            Collapse();
            return;
        }
        // 패널이 닫힌 상태에서는 검색 결과 종료로.
        IsDismissed = true;
        _main.SelectedRecentSearchIndex = null;
        if (_main.ExitSearchResultsCommand.CanExecute(null)) _main.ExitSearchResultsCommand.Execute(null);
    }

    private void Select(string? query) => Select(query, logged: false);

    private void Select(string? query, bool logged)
    {
        // Clicking a null or empty row does nothing.
        if (string.IsNullOrEmpty(query))
        {
            Serilog.Log.Debug("[검색] 최근 검색 선택 무시 — 빈 검색어");
            return;
        }
        if (!logged) Serilog.Log.Information("[검색] 확정 source=recent_click query={Query}", ActionLog.Text(query));
        _main.SelectRecentSearchCommand.Execute(query);
    }

    private void Delete(string? query)
    {
        if (query is null)
        {
            Serilog.Log.Debug("[검색] 최근 검색 삭제 무시 — 인자 없음");
            return;
        }
        Serilog.Log.Information("[검색] 최근 검색 삭제 query={Query} before={N}", ActionLog.Text(query), _main.RecentSearches.Count);
        _main.RemoveRecentSearchCommand.Execute(query);
    }

    private void ClearAll()
    {
        Serilog.Log.Information("[검색] 최근 검색 전체 삭제 {N}개", _main.RecentSearches.Count);
        _main.ClearRecentSearchesCommand.Execute(null);
    }

    private void OnMainPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainUIViewModel.SearchText))
        {
            RaiseShow();
            return;
        }
        if (e.PropertyName == nameof(MainUIViewModel.SelectedRecentSearchIndex))
            SyncSelection();
    }

    private void OnRecentSearchesChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildRows();

    private void RebuildRows()
    {
        Rows.Clear();
        foreach (var saved in _main.RecentSearches)
        {
            // Only the first five saved searches are shown; the rest stay in the saved list but
            // get no row.
            if (Rows.Count >= MaxRows) break; // 드롭다운은 최대 5행
            Rows.Add(new SearchRecentRowViewModel(saved));
        }
        // 행 수 변화로 선택이 범위를 벗어났으면 선택을 끝낸다.
        if (_main.SelectedRecentSearchIndex is { } i && (i < 0 || i >= Rows.Count))
            _main.SelectedRecentSearchIndex = null;
        SyncSelection();
        RaiseShow();
    }

    /// <summary>행의 <b>IsSelected</b>를 현재 선택 인덱스로 맞춘다.</summary>
    private void SyncSelection()
    {
        var selected = _main.SelectedRecentSearchIndex;
        for (var k = 0; k < Rows.Count; k++)
            Rows[k].IsSelected = selected.HasValue && selected.Value == k;
    }

    private void RaiseShow()
    {
        OnPropertyChanged(nameof(ShouldShow));
        OnPropertyChanged(nameof(IsPanelOpen));
    }

    /// <summary>
    /// ShouldShow and IsPanelOpen are computed, so every input they read has to raise them
    /// explicitly.
    /// </summary>
    partial void OnIsFieldFocusedChanged(bool value) => RaiseShow();

    partial void OnIsDismissedChanged(bool value) => RaiseShow();

    private static string L(string key) => Lanrera.Windows.Insights.InsightLocalizer.L(key);
}
