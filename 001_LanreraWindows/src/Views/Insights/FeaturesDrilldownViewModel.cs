/*
 * Turns a features result from InsightDrilldownService into view models for two cards: calendar
 * statistics per account and AI mail tables per account. FeaturesDrilldownViewModel is built with
 * the service, the account list and the period. LoadAsync fetches once and wraps each calendar
 * stat in a CalendarStatAccountVm. It wraps each AI item that has at least one non-empty list in a
 * FeatureAiAccountVm. Each FeatureAiAccountVm holds up to two AiMailTableVm tables, and these page
 * their AiMailRowVm rows five at a time through the ShowMore, ShowAll and Collapse commands.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.Views.Insights;

// ── 계정별 캘린더 통계 행 뷰모델 ──────────────────────────────
public sealed class CalendarStatRowVm
{
    public string Label { get; }
    public string Value { get; }
    public bool Bold { get; }
    public bool DividerBefore { get; }
    /// <summary>
    /// Bold marks a heading row and DividerBefore puts a separator above it; sub-rows are not
    /// flagged but indented by a two-space prefix on the label.
    /// </summary>
    public CalendarStatRowVm(string label, string value, bool bold, bool dividerBefore = false)
    {
        Label = label; Value = value; Bold = bold; DividerBefore = dividerBefore;
    }
}

public sealed class CalendarStatAccountVm
{
    public string Email { get; }
    public IReadOnlyList<CalendarStatRowVm> Rows { get; }
    public CalendarStatAccountVm(AccountCalendarStat s)
    {
        // Every number passes through the localized count unit, so a cell reads as a count with
        // its unit rather than a bare integer.
        string Fmt(int n) => InsightLocalizer.L("insight.unit.count", n);
        static string L(string key) => InsightLocalizer.L(key);
        Email = s.Email;
        // The rows form four blocks: all events, events in the period, registered events in the
        // period split by creation and start, and events created in the period that start outside
        // it. The last row is a remainder clamped at zero. With TotalRegistered 10,
        // PeriodRegistered 4 and CreatedInStartOut 3 it shows 3; with 5, 4 and 3 the difference
        // would be -2, so it shows 0.
        Rows =
        [
            new(L("insight.card.calTotalEvents"), Fmt(s.TotalAll), true),
            new("  " + L("insight.card.calAutoEvents"), Fmt(s.TotalAuto), false),
            new("  " + L("insight.card.calRegisteredEvents"), Fmt(s.TotalRegistered), false),
            new(L("insight.card.calPeriodEvents"), Fmt(s.PeriodAll), true, true),
            new("  " + L("insight.card.calAutoEvents"), Fmt(s.PeriodAuto), false),
            new("  " + L("insight.card.calRegisteredEvents"), Fmt(s.PeriodRegistered), false),
            new(L("insight.card.calPeriodRegistered"), Fmt(s.PeriodRegistered), true, true),
            new("  " + L("insight.card.calCreatedInStartIn"), Fmt(s.CreatedInStartIn), false),
            new("  " + L("insight.card.calCreatedOutStartIn"), Fmt(s.CreatedOutStartIn), false),
            new(L("insight.card.calCreatedInStartOut"), Fmt(s.CreatedInStartOut), false, true),
            new(L("insight.card.calUnrelated"), Fmt(Math.Max(0, s.TotalRegistered - s.PeriodRegistered - s.CreatedInStartOut)), false),
        ];
    }
}

/// <summary>
/// 기능 드릴다운(DrillFeatures) — ViewModel. 카드4 캘린더 통계 + 카드5 AI 추천 후
/// 미처리/완료. 같은 서비스 집계 재사용.
/// </summary>
public partial class FeaturesDrilldownViewModel : ObservableObject
{
    private readonly InsightDrilldownService _service;
    private readonly IReadOnlyList<string> _accounts;
    private readonly InsightPeriod _period;

    public ObservableCollection<CalendarStatAccountVm> Accounts { get; } = [];
    public ObservableCollection<FeatureAiAccountVm> AiAccounts { get; } = [];

    /// <summary>
    /// These are computed from the collections and raise no change event of their own, so LoadAsync
    /// raises them by hand after filling.
    /// </summary>
    public bool HasStats => Accounts.Count > 0;
    public bool HasAiAccounts => AiAccounts.Count > 0;

    /// <summary>
    /// Starts true so the view shows loading before LoadAsync runs; the generated IsLoading
    /// property notifies on each change.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;

    public FeaturesDrilldownViewModel(InsightDrilldownService service,
        IReadOnlyList<string> accounts, InsightPeriod period)
    {
        _service = service;
        _accounts = accounts;
        _period = period;
    }

    public async Task LoadAsync()
    {
        FeaturesResult res;
        try
        {
            res = await _service.ComputeFeaturesAsync(_accounts, _period);
        }
        catch (Exception ex)
        {
            // On failure the error is logged with the account count and the collections stay
            // empty, so HasStats and HasAiAccounts remain false and only the loading flag changes.
            InsightDrilldownViewModel.LoadFailedForLog("Features", ex, _accounts.Count);
            IsLoading = false;
            return;
        }

        foreach (var s in res.CalendarStats)
            Accounts.Add(new CalendarStatAccountVm(s));

        // A null AiItems is treated as empty. An account whose suggested-not-done and
        // done-without-suggestion lists are both empty gets no panel.
        foreach (var ai in res.AiItems ?? [])
            if (ai.SuggestedNotDone.Count > 0 || ai.DoneWithoutSuggestion.Count > 0)
                AiAccounts.Add(new FeatureAiAccountVm(ai));

        OnPropertyChanged(nameof(HasStats));
        OnPropertyChanged(nameof(HasAiAccounts));
        // The flag is cleared last, after the collections are filled and the Has flags have been
        // raised.
        IsLoading = false;
    }
}

/// <summary>카드5 계정 패널 — 앱 페인 [스케줄 미등록][추천없음] 테이블.</summary>
public sealed class FeatureAiAccountVm
{
    public string Account { get; }
    public IReadOnlyList<AiMailTableVm> Tables { get; }

    public FeatureAiAccountVm(FeatureAiAccountItems a)
    {
        Account = a.Account;
        var tables = new List<AiMailTableVm>();
        // Only non-empty lists become tables, and the suggested-not-done table comes first, so a
        // panel has one or two tables. Each table title is coloured from Tok with a resource key
        // and an Rgb value.
        if (a.SuggestedNotDone.Count > 0)
            tables.Add(new(InsightLocalizer.L("insight.card.calAiSuggestedNotDone"), InsightDrilldownViewModel.Tok("LanreraSystemOrangeBrush", InsightDrilldownViewModel.Rgb(0xFF8D28)), a.SuggestedNotDone));
        if (a.DoneWithoutSuggestion.Count > 0)
            tables.Add(new(InsightLocalizer.L("insight.card.calAiDoneWithout"), InsightDrilldownViewModel.Tok("LanreraSystemGreenBrush", InsightDrilldownViewModel.Rgb(0x34C759)), a.DoneWithoutSuggestion));
        Tables = tables;
    }
}

/// <summary>
/// 공용 5개 + "더보기" 하단 컨트롤 테이블(앱 ListPage/SwiftUI AiMailTableCard).
/// "더보기"는 한 번에 +5행(최대 모두), "모두 표시", "접기"는 다시 5행.
/// </summary>
public sealed class AiMailTableVm : ObservableObject
{
    public const int PageSize = 5;

    private readonly IReadOnlyList<AiMailRowVm> _all;
    private int _visible;

    public string Title { get; }
    public uint TitleArgb { get; }
    public string CountText { get; }
    // 헤더
    public string ColSenderLabel => InsightLocalizer.L("insight.card.calAiColSender");
    public string ColSubjectLabel => InsightLocalizer.L("insight.card.calAiColSubject");
    public string ColInboxLabel => InsightLocalizer.L("insight.card.calAiColInbox");
    public string ColDateLabel => InsightLocalizer.L("insight.card.calAiColDate");

    public ObservableCollection<AiMailRowVm> Visible { get; } = [];

    // 하단 컨트롤
    public string ShowAllText => InsightLocalizer.L("insight.action.showAll");
    public string CollapseText => InsightLocalizer.L("insight.action.collapse");
    /// <summary>
    /// ShowControls depends only on the full row count, which never changes after construction, so
    /// SetVisible does not re-raise it.
    /// </summary>
    public bool ShowControls => _all.Count > PageSize;
    public bool CanShowMore => _visible < _all.Count;
    public bool CanCollapse => _visible > PageSize;
    /// <summary>
    /// MoreText is the size of the next step, capped at PageSize. With 12 rows: 5 visible gives
    /// "+5", 10 visible gives "+2", and all 12 give "+0".
    /// </summary>
    public string MoreText => $"+{Math.Min(PageSize, Math.Max(_all.Count - _visible, 0))}";
    public IRelayCommand ShowMoreCommand { get; }
    public IRelayCommand ShowAllCommand { get; }
    public IRelayCommand CollapseCommand { get; }

    public AiMailTableVm(string title, uint titleArgb, IReadOnlyList<FeatureAiMailItem> items)
    {
        Title = title;
        TitleArgb = titleArgb;
        CountText = InsightLocalizer.L("insight.unit.count", items.Count);

        // Rows are striped by position: index 0, 2, 4… get IsEven true, and this is fixed here
        // regardless of how many rows are visible.
        _all = items.Select((it, i) => new AiMailRowVm(it, i % 2 == 0)).ToList();

        ShowMoreCommand = new RelayCommand(() => SetVisible(_visible + PageSize));
        ShowAllCommand = new RelayCommand(() => SetVisible(_all.Count));
        CollapseCommand = new RelayCommand(() => SetVisible(PageSize));
        // Opens at PageSize rows. A list shorter than that is clamped to its own length, so 3
        // items show 3 rows and no controls.
        SetVisible(PageSize);
    }

    private void SetVisible(int n)
    {
        // Every command passes through this clamp, so ShowMore past the end and ShowAll both stop
        // at the row count. Visible is rebuilt from the first row each time rather than appended.
        _visible = Math.Clamp(n, 0, _all.Count);
        Visible.Clear();
        for (int i = 0; i < _visible; i++) Visible.Add(_all[i]);
        OnPropertyChanged(nameof(CanShowMore));
        OnPropertyChanged(nameof(CanCollapse));
        OnPropertyChanged(nameof(MoreText));
    }
}

public sealed class AiMailRowVm
{
    public string SenderName { get; }
    public string SenderEmail { get; }
    public string Subject { get; }
    public string Inbox { get; } = string.Empty; // FeatureAiMailItem에 인박스 없음
    public string DateText { get; }
    public bool IsEven { get; }

    public AiMailRowVm(FeatureAiMailItem it, bool isEven)
    {
        // Only the sender name and subject get localized placeholders when null or empty. A
        // missing email becomes an empty string.
        SenderName = string.IsNullOrEmpty(it.Sender) ? InsightLocalizer.L("insight.contact.noName") : it.Sender;
        SenderEmail = it.SenderEmail ?? string.Empty;
        Subject = string.IsNullOrEmpty(it.Subject) ? InsightLocalizer.L("insight.mcp.noSubject")
            : Lanrera.Windows.WorkflowEngine.Core.BuildDraftPayloadTool.ExtractSubject(it.Subject);
        // A missing timestamp is shown as the current date. The invariant culture keeps the
        // "yyyy.MM.dd" separators the same in every locale.
        DateText = (it.Timestamp ?? DateTime.Now).ToString("yyyy.MM.dd",
            System.Globalization.CultureInfo.InvariantCulture);
        IsEven = isEven;
    }
}
