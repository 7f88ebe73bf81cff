using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 인사이트 탭 루트 ViewModel — 문서 내역 + 생성 패널(표시 기간 드롭다운 + 분석 항목), 선택한 문서 상세.
/// </summary>
public partial class InsightsViewModel : ObservableObject
{
    private readonly InsightCalculator _calculator;
    private readonly PersistenceController _persistence;
    private readonly SessionManager _session;
    private readonly LinkedEmailManager _linkedEmails;
    private readonly InsightDetailViewModelFactory _detailFactory;
    private readonly NetworkContactSync _contactSync;

    public ObservableCollection<InsightDocumentRowViewModel> Documents { get; } = new();
    public ObservableCollection<InsightCategorySelection> Categories { get; } = new();
    /// <summary>인사이트 계정 후보 — 연동된 계정 전체. 기본은 전체 선택.</summary>
    public ObservableCollection<InsightAccountSelection> Accounts { get; } = new();
    public IReadOnlyList<InsightTimeRange> TimeRanges { get; } =
    [
        InsightTimeRange.ThisWeek, InsightTimeRange.ThisMonth, InsightTimeRange.ThisYear,
        InsightTimeRange.Week, InsightTimeRange.Month, InsightTimeRange.Year, InsightTimeRange.All,
    ];
    /// <summary>표시 기간 옵션 — ComboBox 바인딩. IsSelected 동기화는 선택값 변경 때 (MAUI 대조).</summary>
    public ObservableCollection<InsightTimeRangeOption> TimeRangeOptions { get; } = new();

    [ObservableProperty]
    private InsightTimeRange _selectedTimeRange = InsightTimeRange.Month;
    [ObservableProperty]
    private bool _isPeriodCollapsed;
    [ObservableProperty]
    private bool _isAccountsCollapsed;
    [ObservableProperty]
    private bool _isSectionsCollapsed;
    [ObservableProperty]
    private string _creationTitle = "";
    [ObservableProperty]
    private bool _isCreationOpen;
    [ObservableProperty]
    private bool _isComputing;
    [ObservableProperty]
    private string? _creationError;
    [ObservableProperty]
    private InsightDetailViewModel? _selectedDetail;
    [ObservableProperty]
    private bool _isEmpty = true;

    public bool ShowAccountSection => Accounts.Count > 1;
    public string AccountsHeaderLabel => InsightLocalizer.L("insight.accountsSection");
    public int SelectedAccountCount => Accounts.Count(a => a.IsSelected);
    public bool AccountsAllSelected => Accounts.Count > 0 && SelectedAccountCount == Accounts.Count;
    public string AccountsCountLabel => AccountsAllSelected
        ? InsightLocalizer.L("insight.allSelected")
        : InsightLocalizer.L("insight.selectedCount", SelectedAccountCount, Accounts.Count);
    public string AccountsToggleAllLabel => AccountsAllSelected
        ? InsightLocalizer.L("insight.deselect")
        : InsightLocalizer.L("insight.all");
    public IRelayCommand ToggleAccountsCollapseCommand { get; }
    public IRelayCommand ToggleAllAccountsCommand { get; }
    /// <summary>인사이트 탭은 기간별 인사이트 전용 — 연락처별 인사이트는 제공하지 않음.</summary>
    public string TitlePlaceholder => InsightLocalizer.L("insight.titlePlaceholder");
    /// <summary>생성 버튼 활성 조건 — 퀵스타트와 통일: 다음 버튼 선택지 진행 조건.</summary>
    public bool HasSelectedSections => SelectedSectionCount > 0;
    public string SelectedTimeRangeLabel => DisplayName(SelectedTimeRange);
    public int SelectedSectionCount =>
        Categories.SelectMany(c => c.Items).Count(i => i.IsSelected);
    public string AnalysisItemsLabel => InsightLocalizer.L("insight.analysisItems");
    /// <summary>Every analysis item ticked — the same CategorizedTypes comparison as SelectAllLabel.</summary>
    public bool SectionsAllSelected => SelectedSectionCount == InsightSectionTypeExtensions.CategorizedTypes.Count;
    public string SectionsCountLabel => SectionsAllSelected
        ? InsightLocalizer.L("insight.allSelected")
        : InsightLocalizer.L("insight.selectedCount", SelectedSectionCount, Categories.Sum(c => c.Items.Count));
    public IRelayCommand ToggleSectionsCollapseCommand { get; }
    /// <summary>One category's select-all-or-none: all ticked → all cleared, otherwise all ticked.</summary>
    public IRelayCommand<InsightCategorySelection?> ToggleCategoryCommand { get; }
    public IRelayCommand<InsightSectionSelection?> ToggleSectionCommand { get; }
    public string NewInsightLabel => InsightLocalizer.L("insight.new");
    public string EmptyLabel => InsightLocalizer.L("insight.empty");
    public string EmptyHintLabel => InsightLocalizer.L("insight.emptyHint");
    public string DocumentsLabel => InsightLocalizer.L("insight.documents");
    public string CreateNewLabel => InsightLocalizer.L("insight.createNew");
    public string CreateLabel => IsComputing
        ? InsightLocalizer.L("insight.calculating")
        : InsightLocalizer.L("insight.createCount", SelectedSectionCount);
    public string PeriodLabel => InsightLocalizer.L("insight.period");
    public string AccountLabel => InsightLocalizer.L("header.account");
    public string SelectOrCreateLabel => InsightLocalizer.L("insight.selectOrCreate");
    public string PeriodBasedLabel => InsightLocalizer.L("insight.periodBased");
    public string ContactDetailLabel => InsightLocalizer.L("insight.contactDetail");
    public string ComingSoonLabel => InsightLocalizer.L("insight.comingSoon");
    /// <summary>
    /// The label compares the count against CategorizedTypes. It reads "deselect all" only when the ticked
    /// count equals the size of CategorizedTypes, which assumes the categories hold exactly those types.
    /// </summary>
    public string SelectAllLabel => SelectedSectionCount == InsightSectionTypeExtensions.CategorizedTypes.Count
        ? InsightLocalizer.L("insight.deselectAll")
        : InsightLocalizer.L("insight.selectAll");
    public IRelayCommand ToggleCreationCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand CreateCommand { get; }
    public IRelayCommand SelectAllCommand { get; }
    public IRelayCommand<InsightTimeRange?> SelectTimeRangeCommand { get; }
    public IRelayCommand TogglePeriodCommand { get; }

    public InsightsViewModel(
        InsightCalculator calculator,
        PersistenceController persistence,
        SessionManager session,
        LinkedEmailManager linkedEmails,
        InsightDetailViewModelFactory detailFactory,
        NetworkContactSync contactSync)
    {
        _calculator = calculator;
        _persistence = persistence;
        _session = session;
        _linkedEmails = linkedEmails;
        _detailFactory = detailFactory;
        _contactSync = contactSync;
        ToggleCreationCommand = new RelayCommand(() => IsCreationOpen = !IsCreationOpen);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Account selection is left out of this predicate on purpose. Only sections gate creation,
        // and CreateAsync handles the case of no accounts.
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => SelectedSectionCount > 0 && !IsComputing);
        SelectAllCommand = new RelayCommand(ToggleSelectAll);
        // A null argument is ignored, so the current range is kept.
        SelectTimeRangeCommand = new RelayCommand<InsightTimeRange?>(r => { if (r is { } rr) SelectedTimeRange = rr; });
        TogglePeriodCommand = new RelayCommand(() => IsPeriodCollapsed = !IsPeriodCollapsed);
        ToggleAccountsCollapseCommand = new RelayCommand(() => IsAccountsCollapsed = !IsAccountsCollapsed);
        ToggleAllAccountsCommand = new RelayCommand(ToggleAllAccounts);
        ToggleSectionsCollapseCommand = new RelayCommand(() => IsSectionsCollapsed = !IsSectionsCollapsed);
        ToggleCategoryCommand = new RelayCommand<InsightCategorySelection?>(c =>
        {
            if (c is null) return;
            var allSelected = c.AreAllSelected;
            foreach (var item in c.Items) item.IsSelected = !allSelected;
        });
        ToggleSectionCommand = new RelayCommand<InsightSectionSelection?>(i => { if (i is not null) i.IsSelected = !i.IsSelected; });
        foreach (var r in TimeRanges)
            TimeRangeOptions.Add(new InsightTimeRangeOption(r, DisplayName(r), r == SelectedTimeRange));
        BuildCategories();
        // This is fire-and-forget: the constructor does not wait, and an exception thrown inside
        // InitAsync is not observed here.
        _ = InitAsync();
    }

    partial void OnSelectedTimeRangeChanged(InsightTimeRange value)
    {
        foreach (var option in TimeRangeOptions) option.IsSelected = option.Range == value;
        OnPropertyChanged(nameof(SelectedTimeRangeLabel));
    }

    partial void OnIsComputingChanged(bool value) => OnPropertyChanged(nameof(CreateLabel));

    private void ToggleSelectAll()
    {
        // This uses the same CategorizedTypes comparison as SelectAllLabel, so the button's action always
        // matches its label. Any partial selection selects everything.
        var allSelected = SelectedSectionCount == InsightSectionTypeExtensions.CategorizedTypes.Count;
        foreach (var item in Categories.SelectMany(c => c.Items)) item.IsSelected = !allSelected;
    }

    private async Task InitAsync()
    {
        await LoadAccountsAsync();
        await RefreshAsync();
        // 설정에서 산정 기간을 바꾸면 저장된 문서를 새 기간으로 다시 산정한다 — 사용자가 문서를 열 때
        // 재산정하던 경로는 사용자가 직접 상호작용할 때만 돌았고, 백그라운드 자동 흐름이 없어 갱신이
        // 적용되지 않았다.
        await RecalculateOutdatedDocumentsAsync();
    }

    /// <summary>
    /// 저장된 인사이트 문서를 현재 산정 기간으로 다시 산정한다 — 수신 정제 직후의 인사이트 스테이지와
    /// 같은 경로. 산정이 데이터에만 의존하고 설정 시점에 박히지 않도록 언제든 안전하게 다시 돌릴 수 있다.
    /// </summary>
    private async Task RecalculateOutdatedDocumentsAsync()
    {
        // This is taken after LoadAccountsAsync in InitAsync, so it sees the loaded accounts
        // rather than the empty starting list.
        var accounts = LinkedAccountEmails();
        foreach (var account in accounts)
        {
            // Each account is recalculated in turn, and each call also gets the full list so that
            // its result can draw on every linked account.
            await Task.Run(() => _calculator.RecalculateOutdatedAsync(account, accounts));
        }
    }

    /// <summary>생성·갱신에 가져올 연동 계정 — 퀵스타트와 동일: 연동 계정이 곧 인사이트 대상.</summary>
    private List<string> LinkedAccountEmails()
    {
        var emails = Accounts.Select(a => a.Email).ToList();
        // When no account is listed, this falls back to the session email. With neither present it
        // returns an empty list, and refresh and recalculation then do nothing.
        if (emails.Count == 0 && !string.IsNullOrEmpty(_session.CurrentUserEmail))
            emails.Add(_session.CurrentUserEmail);
        return emails;
    }


    private void BuildCategories()
    {
        Categories.Clear();
        foreach (var category in InsightSectionTypeExtensions.Categorized)
        {
            var sel = new InsightCategorySelection(
                InsightLocalizer.L(category.TitleKey),
                category.Types.Select(t => new InsightSectionSelection(t) { IsSelected = true }).ToList());
            foreach (var item in sel.Items)
                item.PropertyChanged += (_, e) =>
                {
                    // Only IsSelected changes affect the count-based labels and the create
                    // command's can-execute state, so other property changes are ignored.
                    if (e.PropertyName != nameof(InsightSectionSelection.IsSelected)) return;
                    CreateCommand.NotifyCanExecuteChanged();
                    sel.NotifySelectionChanged();
                    OnPropertyChanged(nameof(SelectAllLabel));
                    OnPropertyChanged(nameof(CreateLabel));
                    OnPropertyChanged(nameof(HasSelectedSections));
                    OnPropertyChanged(nameof(SectionsAllSelected));
                    OnPropertyChanged(nameof(SectionsCountLabel));
                };
            Categories.Add(sel);
        }
    }

    private async Task LoadAccountsAsync()
    {
        Accounts.Clear();
        var linked = await _linkedEmails.ListAsync();
        // Linked entries with an empty email are skipped, because an email is needed to open each
        // account's store.
        foreach (var u in linked.Where(u => !string.IsNullOrEmpty(u.Email)))
            Accounts.Add(new InsightAccountSelection(u.Email, ToggleAccount) { IsSelected = true });
        if (Accounts.Count == 0 && !string.IsNullOrEmpty(_session.CurrentUserEmail))
            Accounts.Add(new InsightAccountSelection(_session.CurrentUserEmail, ToggleAccount) { IsSelected = true });
        OnPropertyChanged(nameof(ShowAccountSection));
        NotifyAccountSelectionChanged();
    }

    /// <summary>
    /// Clicking a selected account turns it off only while another stays selected, so the selection
    /// never drops to zero; clicking an unselected one always turns it on.
    /// </summary>
    internal void ToggleAccount(InsightAccountSelection account)
    {
        if (account.IsSelected)
        {
            if (SelectedAccountCount > 1) account.IsSelected = false;
        }
        else
        {
            account.IsSelected = true;
        }
        NotifyAccountSelectionChanged();
    }

    internal void ToggleAllAccounts()
    {
        if (Accounts.Count == 0) return;
        var allSelected = AccountsAllSelected;
        // 전체 선택은 첫 계정(로그인 계정)만 남긴다 — 전부 해제는 의미가 없으므로 불가.
        for (var i = 0; i < Accounts.Count; i++)
            Accounts[i].IsSelected = !allSelected || i == 0;
        NotifyAccountSelectionChanged();
    }

    private void NotifyAccountSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedAccountCount));
        OnPropertyChanged(nameof(AccountsAllSelected));
        OnPropertyChanged(nameof(AccountsCountLabel));
        OnPropertyChanged(nameof(AccountsToggleAllLabel));
        // CreateCommand.NotifyCanExecuteChanged()는 하지 않는다 — 계정 선택은 생성 가능 조건이 아님.
        // 버튼 비활성화는 섹션 선택(HasSelectedSections/SelectedSectionCount)만 따른다.
    }

    public async Task RefreshAsync()
    {
        var accounts = LinkedAccountEmails();
        var all = new List<(InsightDocument doc, string account)>();
        foreach (var account in accounts)
        {
            // Each account has its own store, so documents are read per account and tagged with
            // that account for later open and delete calls.
            await using var ctx = _persistence.OpenStoreFor(account).Create();
            var docs = await ctx.InsightDocuments.AsNoTracking()
                .Include(d => d.Sections)
                .OrderByDescending(d => d.GeneratedAt)
                .ToListAsync();
            foreach (var d in docs) all.Add((d, account));
        }
        Documents.Clear();
        // The list is sorted again after merging, because each per-account query is ordered only
        // within its own store.
        foreach (var (doc, account) in all.OrderByDescending(x => x.doc.GeneratedAt))
            Documents.Add(new InsightDocumentRowViewModel(doc, account, OpenDocumentAsync, DeleteDocumentAsync));
        IsEmpty = Documents.Count == 0;
    }

    /// <summary>인사이트 문서 카드의 삭제 버튼 (정실 삭제는 Owlu에서만). 내역 재조회로 반영.</summary>
    private async Task DeleteDocumentAsync(InsightDocumentRowViewModel row)
    {
        // The detail pane is cleared before the delete so it does not keep showing a document that
        // is being removed.
        if (row.IsActive) SelectedDetail = null;
        var found = false;
        await using (var ctx = _persistence.OpenStoreFor(row.AccountEmail).Create())
        {
            var doc = await ctx.InsightDocuments.FirstOrDefaultAsync(d => d.Id == row.DocumentId);
            if (doc is not null)
            {
                ctx.InsightDocuments.Remove(doc);
                await ctx.SaveChangesAsync();
                found = true;
            }
        }
        Log.Information("[인사이트] 문서 삭제 doc={Doc} account={Account} sections={Sections} → {Result}",
            ActionLog.Id(row.DocumentId), ActionLog.Account(row.AccountEmail),
            row.SectionCount, found ? "deleted" : "not_found");
        // The list is rebuilt from the stores even when nothing was found, so a row that was
        // already gone disappears as well.
        await RefreshAsync();
    }

    private async Task OpenDocumentAsync(InsightDocumentRowViewModel row)
    {
        // Only the opened row is marked active. DeleteDocumentAsync reads this flag to decide
        // whether to clear the detail pane.
        foreach (var d in Documents) d.IsActive = d == row;
        // Owlu별 독립 모드 (MAUI 대조): 인사이트 문서 오픈 = 인사이트 패널만. 생성 패널 펼침은 자동 전환 대상 아님.
        if (IsCreationOpen) IsCreationOpen = false;
        // 열기 = 재계산 (MAUI와 동일): 저장된 스냅샷이 아니라 라이브 데이터로 산정 → "마지막 편지 40일 전" 같은 노후 스냅샷 방지.
        // 연동 계정 전체를 대상으로 해당 문서만 재계산한다. 관계 섹션이 읽는 연락처 지표에 그 사이 온 메일을 먼저 접는다(증분).
        await Task.Run(() => _contactSync.SyncAsync(LinkedAccountEmails(), false));
        await Task.Run(() => _calculator.RecalculateOutdatedAsync(row.AccountEmail, LinkedAccountEmails(), docId: row.DocumentId));
        SelectedDetail = await _detailFactory.CreateAsync(row.AccountEmail, row.DocumentId);
    }

    private async Task CreateAsync()
    {
        // The order follows CategorizedTypes, not the order of the category lists, so the calculator
        // receives section types in one fixed sequence whatever order they were ticked.
        var selectedTypes = InsightSectionTypeExtensions.CategorizedTypes
            .Where(t => Categories.SelectMany(c => c.Items).Any(i => i.Type == t && i.IsSelected))
            .ToList();
        if (selectedTypes.Count == 0)
        {
            Log.Information("[인사이트] 문서 생성 거절 reason=no_section");
            return;
        }
        // 인사이트 대상 = 사용자가 계정 선택 칩으로 고른 연동 계정 (복수 선택, 기본 전체).
        // 미리 생성된 개별 인사이트(기간 산정값 불변)는 계정별로 재사용되고,
        // 기간 기반 섹션(발신량·자주 쓰는 어휘·월별 등)만 합산 범위가 넓어진다.
        var accounts = Accounts.Where(a => a.IsSelected).Select(a => a.Email).ToList();
        // If no account is selected, every listed account is used instead. The toggles here keep
        // one selected, so this only fills in when the list holds no selected entry.
        if (accounts.Count == 0) accounts = Accounts.Select(a => a.Email).ToList();
        // Accounts can still be empty when there is no linked account and no session email, so
        // creation stops with a shown error instead of calling the calculator with no target.
        if (accounts.Count == 0)
        {
            Log.Information("[인사이트] 문서 생성 거절 reason=no_linked_account sections={Sections}", selectedTypes.Count);
            CreationError = InsightLocalizer.L("insight.error.noLinkedAccount");
            return;
        }
        var period = SelectedTimeRange.ToInsightPeriod();
        var title = string.IsNullOrWhiteSpace(CreationTitle)
            ? AutoTitle(period, SelectedTimeRange) : CreationTitle;
        IsComputing = true;
        CreationError = null;
        CreateCommand.NotifyCanExecuteChanged();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // 생성 = 즉시 산정: 설정의 산정 조건 무시.
            var docId = await _calculator.CreateDocumentAsync(title, accounts, period, selectedTypes);
            Log.Information("[인사이트] 문서 생성 → ok doc={Doc} range={Range} sections={Sections} accounts={Accounts} title={Title} {Ms}ms",
                ActionLog.Id(docId), SelectedTimeRange, selectedTypes.Count, accounts.Count,
                string.IsNullOrWhiteSpace(CreationTitle) ? "auto" : ActionLog.Name(CreationTitle),
                sw.ElapsedMilliseconds);
            // IsComputing is cleared before the refresh and open below. That way the label and the
            // can-execute state are released even while the new document is being recalculated on
            // open.
            IsComputing = false;
            IsCreationOpen = false;
            await RefreshAsync();
            // The new row is looked up by id after the refresh. If it is not in the refreshed
            // list, for example because it was stored under an account that is not listed, nothing
            // is opened.
            var created = Documents.FirstOrDefault(d => d.DocumentId == docId);
            if (created is not null) await OpenDocumentAsync(created);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[인사이트] 문서 생성 실패 code={Code} range={Range} sections={Sections} accounts={Accounts} {Ms}ms",
                ActionLog.Code(ex), SelectedTimeRange, selectedTypes.Count, accounts.Count, sw.ElapsedMilliseconds);
            IsComputing = false;
            CreationError = InsightLocalizer.L("insight.createFailed", ex.Message);
        }
        // This runs after both the success and the failure path, so the button is re-enabled once
        // IsComputing is false.
        CreateCommand.NotifyCanExecuteChanged();
    }

    private static string AutoTitle(InsightPeriod period, InsightTimeRange range)
    {
        string Dr() => InsightLocalizer.L("insight.title.dateRange", period.Start.ToString("yyyy.MM.dd"), period.End.ToString("yyyy.MM.dd"));
        return range switch
        {
            InsightTimeRange.ThisWeek or InsightTimeRange.Week or InsightTimeRange.Month or InsightTimeRange.Year
                => InsightLocalizer.L("insight.title.rangeInsight", DisplayName(range), Dr()),
            InsightTimeRange.ThisMonth => InsightLocalizer.L("insight.title.monthInsight", $"{period.End.Year}", $"{period.End.ToString("MMMM")}"),
            InsightTimeRange.ThisYear => InsightLocalizer.L("insight.title.yearInsight", $"{period.End.Year}"),
            _ => InsightLocalizer.L("insight.title.allTime"),
        };
    }

    public static string DisplayName(InsightTimeRange range) => InsightLocalizer.L($"insight.range.{range}");
}
