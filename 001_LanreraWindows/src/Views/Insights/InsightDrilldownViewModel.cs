/*
 * Builds the drilldown screen for one insight section. The section type picks one of seven kinds,
 * and the constructor creates only the matching child view model, so exactly one kind-specific
 * property is non-null and its Is flag is true. Accounts and period are derived from the document
 * once and shared with that child; for five of the kinds, the child starts loading in the
 * background. The file also holds formatting and color helpers for the child view models, a list
 * that reveals items in steps, and a counter that lets two document-view lists expand together.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models.Insights;
using Serilog;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.ViewModels.Insights;
using SysMath = System.Math;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 인사이트 상세 카드의 드릴다운 뷰 모델 — `InsightDrilldownView`가 카드 종류별로 다른 SwiftUI 뷰
/// (OverviewDrilldown/RelationshipDrilldown/InboundDrilldown/ListDetailDrilldown/GenericCardDrilldown)
/// 로 분기한 것을 하나의 Avalonia ViewModel + section-type 분해로 대응한다(카드 종류별로
/// 별도 ViewModel/View를 만드는 대신, 섹션 타입 → Kind → 뷰 템플릿 매핑이 더 캡슐화에 적합함).
/// </summary>
public class InsightDrilldownViewModel : ObservableObject
{
    public string Title { get; }
    public DrilldownKind Kind { get; }
    public IRelayCommand BackCommand { get; }

    public string BackLabel => InsightLocalizer.L("common.back");
    public string GoBackLabel => InsightLocalizer.L("insight.detail.goBack");

    public string DocumentTitle { get; }
    public string PeriodName { get; }
    public string AccountsText { get; }
    public string Description { get; }

    public MailOverviewDrilldownViewModel? MailOverview { get; }
    public MailActivityDrilldownViewModel? MailActivity { get; }
    public FeaturesDrilldownViewModel? Features { get; }
    public RelationshipDrilldownViewModel? Relationship { get; }
    public InboundDrilldownViewModel? Inbound { get; }
    public ListDetailDrilldownViewModel? ListDetail { get; }
    public InsightSectionCardViewModel? GenericCard { get; }

    public bool IsMailOverview => Kind == DrilldownKind.MailOverview;
    public bool IsMailActivity => Kind == DrilldownKind.MailActivity;
    public bool IsFeatures => Kind == DrilldownKind.Features;
    public bool IsRelationship => Kind == DrilldownKind.Relationship;
    public bool IsInbound => Kind == DrilldownKind.Inbound;
    public bool IsListDetail => Kind == DrilldownKind.ListDetail;
    public bool IsGeneric => Kind == DrilldownKind.Generic;

    public InsightDrilldownService Service { get; }
    public IReadOnlyList<string> Accounts { get; }
    public InsightPeriod? PeriodForViews { get; }

    public InsightDrilldownViewModel(InsightSection section, InsightDocument document,
        InsightDrilldownService service, Action onBack)
    {
        BackCommand = new RelayCommand(onBack);
        var type = section.TypeOrNull();
        Kind = ResolveKind(type);
        Title = ResolveTitle(type);

        var meta = InsightPayloadBuilder.InsightDocumentMetaOf(document);
        var accounts = meta.Accounts;
        // Falls back to the document's own account when the metadata lists none. If both are
        // empty, the list stays empty and AccountsText shows the count text with zero.
        if (accounts.Count == 0 && !string.IsNullOrEmpty(document.AccountEmail))
            accounts = new List<string> { document.AccountEmail };

        // A stored period type that is not recognized is treated as Month for the queries, while
        // PeriodName is left null in that case.
        var periodType = InsightPeriodTypeExtensions.FromRawValue(document.PeriodType) ?? InsightPeriodType.Month;
        var period = new InsightPeriod(document.PeriodStart, document.PeriodEnd, periodType);

        DocumentTitle = InsightPayloadBuilder.InsightDocumentMetaOf(document).Title ?? string.Empty;
        PeriodName = InsightPeriodTypeExtensions.FromRawValue(document.PeriodType)?.DisplayName();
        // One account shows its address; any other count, zero included, shows the localized
        // account-count text.
        AccountsText = accounts.Count == 1 ? accounts[0] : InsightLocalizer.L("insight.card.accountCount", accounts.Count);
        Description = type?.Description();
        Service = service;
        Accounts = accounts;
        PeriodForViews = period;

        // LoadAsync is started and discarded, so the constructor returns at once and the child
        // fills itself in later. ListDetail and Generic are built straight from the section and
        // need no loading.
        switch (Kind)
        {
            case DrilldownKind.MailOverview:
                MailOverview = new MailOverviewDrilldownViewModel(service, accounts, period);
                _ = MailOverview.LoadAsync();
                break;
            case DrilldownKind.MailActivity:
                MailActivity = new MailActivityDrilldownViewModel(service, accounts, period);
                _ = MailActivity.LoadAsync();
                break;
            case DrilldownKind.Features:
                Features = new FeaturesDrilldownViewModel(service, accounts, period);
                _ = Features.LoadAsync();
                break;
            case DrilldownKind.Relationship:
                Relationship = new RelationshipDrilldownViewModel(service, document, accounts, period);
                _ = Relationship.LoadAsync();
                break;
            case DrilldownKind.Inbound:
                Inbound = new InboundDrilldownViewModel(service, accounts, period);
                _ = Inbound.LoadAsync();
                break;
            case DrilldownKind.ListDetail:
                ListDetail = new ListDetailDrilldownViewModel(section);
                break;
            default:
                GenericCard = new InsightSectionCardViewModel(section);
                break;
        }
    }

    /// <summary>
    /// A null or unlisted section type maps to Generic. Each type appears in only one arm, so its
    /// kind is fixed.
    /// </summary>
    private static DrilldownKind ResolveKind(InsightSectionType? type) => type switch
    {
        InsightSectionType.Volume or InsightSectionType.CategoryBreakdown or InsightSectionType.AccountStats
            or InsightSectionType.MonthOverMonth => DrilldownKind.MailOverview,
        InsightSectionType.ReplyRate or InsightSectionType.ForwardStats or InsightSectionType.ResponseTime
            or InsightSectionType.ReplyIntensity or InsightSectionType.AiReplySuggestion
            or InsightSectionType.AiForwardSuggestion => DrilldownKind.MailActivity,
        InsightSectionType.ReminderStats or InsightSectionType.NetworkGroupRecommendation
            or InsightSectionType.WorkflowDependency => DrilldownKind.Features,
        InsightSectionType.AutomatedSenderRatio or InsightSectionType.UserReadRate or InsightSectionType.ReadRateSummary
            or InsightSectionType.BurningAnalysis or InsightSectionType.ReadTimePattern => DrilldownKind.Inbound,
        InsightSectionType.TopSenders or InsightSectionType.TopRecipients or InsightSectionType.NewContacts
            or InsightSectionType.TopCollaborators or InsightSectionType.RelationshipTrend
            or InsightSectionType.OneWayRelationship or InsightSectionType.DomainAnalysis
            or InsightSectionType.RecipientGroupOutbound or InsightSectionType.RecipientGroupInbound
            or InsightSectionType.RecipientGroupShared => DrilldownKind.Relationship,
        InsightSectionType.Unanswered or InsightSectionType.AwaitingReply or InsightSectionType.UnreadNewsletters
            => DrilldownKind.ListDetail,
        _ => DrilldownKind.Generic,
    };

    /// <summary>
    /// Inbound, ListDetail and Generic share the fallback title: the section's display name plus
    /// the drilldown suffix. A null type gives an empty name, so that title starts with a space.
    /// </summary>
    private static string ResolveTitle(InsightSectionType? type) => ResolveKind(type) switch
    {
        DrilldownKind.MailOverview => InsightLocalizer.L("insight.drill.mailOverview"),
        DrilldownKind.MailActivity => InsightLocalizer.L("insight.drill.mailActivity"),
        DrilldownKind.Features => InsightLocalizer.L("insight.drill.features"),
        DrilldownKind.Relationship => InsightLocalizer.L("insight.drill.contact"),
        _ => (type?.DisplayName() ?? string.Empty) + " " + InsightLocalizer.L("insight.detail.drilldown"),
    };

    // ---- Shared helpers for the per-kind drilldown view models ----
    internal static string L(string key) => InsightLocalizer.L(key);
    /// <summary>
    /// The params overload passes its arguments through for keys that need formatting, such as
    /// counts.
    /// </summary>
    internal static string L(string key, params object[] args) => InsightLocalizer.L(key, args);

    /// <summary>
    /// Logs a warning with the kind, the exception's action code and the number of accounts; the
    /// message states that the screen is left empty.
    /// </summary>
    internal static void LoadFailedForLog(string kind, Exception ex, int accounts) =>
        Log.Warning(ex, "[인사이트/상세] {Kind} 계산 실패 code={Code} accounts={Accounts} — 빈 화면으로 둔다", kind, ActionLog.Code(ex), accounts);

    /// <summary>0~1 비율 → "42.5%" (소수점 한 자리).</summary>
    internal static string Pct(double v) => StringNormalizer.FormatPercentage(v, 1);

    /// <summary>분 → "32분" 또는 "3시간 12분" (`formatMinutes`와 동일).</summary>
    internal static string FmtMinutes(double minutes)
    {
        // The int cast drops any fraction before dividing. For example, 192.7 minutes gives h = 3
        // and m = 12, so the hours-and-minutes text is used, while 45 minutes gives only the
        // minutes text.
        var h = (int)minutes / 60;
        var m = (int)minutes % 60;
        return h > 0 ? L("insight.card.hoursMinutes", h, m) : L("insight.card.minutes", m);
    }

    /// <summary>시스템 팔레트(컬러 에셋) 색을 ARGB uint로. 등록 실패 시 fallback.</summary>
    internal static uint Tok(string key, uint fb) => ThemeTokens.Color(key, fb);

    // ARGB composite helpers (불투명·반투명)
    internal static uint Alpha(uint argb, double a) => ((uint)(SysMath.Clamp(a, 0, 1) * 255) << 24) | (argb & 0x00FFFFFFu);
    /// <summary>
    /// Sets the alpha byte to 0xFF over a 24-bit RGB value, which makes it fully opaque.
    /// </summary>
    internal static uint Rgb(uint rgb) => 0xFF000000u | rgb;
    internal static uint SecondaryTint(double f = 1.0)
    {
        var baseArgb = Tok("LanreraSystemSecondaryLabelBrush", 0x80000000);
        // Scales the token's own alpha by f clamped to 0..1 and keeps its RGB. With the 0x80000000
        // fallback and f = 0.5, alpha 128 becomes 64, giving 0x40000000.
        var a = (uint)SysMath.Round(((baseArgb >> 24) & 0xFF) * SysMath.Clamp(f, 0, 1));
        return (a << 24) | (baseArgb & 0x00FFFFFFu);
    }

    /// <summary>
    /// Eight account colors in a fixed order: four come from theme tokens with opaque fallbacks,
    /// and four are fixed opaque values. A new array is built on each call, so the current token
    /// values are read every time.
    /// </summary>
    internal static IReadOnlyList<uint> AcctPalette() => new uint[]
    {
        Tok("LanreraInfo", Rgb(0x007AFF)), Tok("LanreraPositive", Rgb(0x34C759)), Tok("LanreraWarning", Rgb(0xFF9500)),
        Tok("LanreraSemanticAccent", Rgb(0xAF52DE)), Rgb(0x32ADE6), Rgb(0xFF2D55), Rgb(0xFFCC00), Tok("LanreraCritical", Rgb(0xFF3B30)),
    };
}

/// <summary>
/// 드릴다운/문서뷰의 "전체 보기 N건 / N건 더 보기 / 접기" 가변 목록 — OwluiOS `ExpandableList`와 동일 계약:
/// 기본 5건, "전체 보기" = 전체 개수(더는 늘지 않음), "N건 더 보기" = +STEP(원본 초과하지 않음),
/// STEP을 더할 여지가 없으면 "전체 보기"만, 5건 초과일 때만 "접기" 표시.
/// SwiftUI 레이아웃이 아니라 ObservableCollection(Visible)으로 보이는 개수만 ItemsControl에 바인딩한다.
/// </summary>
public sealed class ExpandableList<T> : ObservableObject
{
    private readonly IReadOnlyList<T> _all;
    private readonly int _defaultLimit;
    private readonly int _step;
    /// <summary>
    /// The number of items currently shown; SetCount keeps it within 0..Total.
    /// </summary>
    private int _current;

    public IRelayCommand ShowAllCommand { get; }
    public IRelayCommand ShowMoreCommand { get; }
    public IRelayCommand CollapseCommand { get; }

    public ObservableCollection<T> Visible { get; } = new();

    public ExpandableList(IEnumerable<T> all, int defaultLimit = 5, int step = 10)
    {
        // Keeps the caller's list when it is already an IReadOnlyList; otherwise it materializes
        // the sequence once, so SetCount can index it.
        _all = all as IReadOnlyList<T> ?? all.ToList();
        _defaultLimit = defaultLimit;
        _step = step;
        ShowAllCommand = new RelayCommand(() => SetCount(_all.Count));
        // Adds one step to the current count, and SetCount clamps the result so it never passes
        // Total.
        ShowMoreCommand = new RelayCommand(() => SetCount(_current + _step));
        CollapseCommand = new RelayCommand(() => SetCount(_defaultLimit));
        // Starts at the default limit, or at Total when there are fewer items.
        SetCount(_defaultLimit);
    }

    public int Total => _all.Count;
    public bool HasAny => _all.Count > 0;
    public bool ShowControls => _all.Count > _defaultLimit;
    public bool CanShowAll => _current < _all.Count;
    /// <summary>
    /// Example with the defaults and 23 items: 5 are shown, and show-more is allowed because 15
    /// &lt; 23. After it, 15 are shown and 25 is not below 23, so only show-all remains, and it
    /// shows 23. Collapse returns to 5.
    /// </summary>
    public bool CanShowMore => _current < _all.Count && _current + _step < _all.Count;
    public bool CanCollapse => _current > _defaultLimit;

    public string ShowAllText => InsightLocalizer.L("insight.rel.showAll", Total);
    public string ShowMoreText => InsightLocalizer.L("insight.rel.showMore", _step);
    public string CollapseText => InsightLocalizer.L("insight.rel.collapse");

    private void SetCount(int count)
    {
        // Rebuilds Visible from the start on every change, so collapsing removes items and
        // expanding re-adds them in source order. Only the three Can flags are re-announced.
        _current = SysMath.Clamp(count, 0, _all.Count);
        Visible.Clear();
        for (var i = 0; i < _current; i++) Visible.Add(_all[i]);
        OnPropertyChanged(nameof(CanShowAll));
        OnPropertyChanged(nameof(CanShowMore));
        OnPropertyChanged(nameof(CanCollapse));
    }
}

/// <summary>
/// 문서뷰(수신 타임라인/수신·발신 너비 표/미회신+뉴스레터/오래 지속 스레드)가 공유하는 단일 표시 카운트 —
/// "전체 보기" 토글 버튼이 두 목록을 한 번에 함께 펼친다(SwiftUI 동일). 카드별 정렬 선택은 VM이 각자 보유.
/// </summary>
public sealed partial class SharedVisibleCount : ObservableObject
{
    /// <summary>
    /// Lists bound to one instance read the same Value, so raising it by Step expands them
    /// together. The generated Value property raises change notification.
    /// </summary>
    public const int Initial = 20;
    public const int Step = 20;

    [ObservableProperty]
    private int _value = Initial;
}
