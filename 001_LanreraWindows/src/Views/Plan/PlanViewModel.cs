/*
 * Backs the plan page. Fixed usage figures become ratios, texts and colors. Four tier card models
 * are built from the tier list, and an eight-row comparison table is assembled from localized
 * strings. Cards keep a reference to this view model and read its SelectedTier, IsAnnual and seat
 * state when asked, so changes reach them only through explicit calls. The select command raises
 * each card's IsSelected notification, and an IsAnnual change makes each card recompute its price.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Views.Plan;

/// <summary>
/// 요금제 페이지 ViewModel — 헤더, 사용량, 요금 카드, 비교표.
/// 현재 요금제와 사용량은 하드코딩 값이다(`this.CurrentTier` = Free).
/// </summary>
public partial class PlanViewModel : ObservableObject
{
    private readonly LocalizationManager _loc;

    public PlanViewModel(LocalizationManager loc)
    {
        // This assignment must come first, because building Tiers and the comparison rows both
        // call L, which reads _loc.
        _loc = loc;
        // Creates one card per tier in AllCases order: Free, Pro, Lifetime, Team. Each card
        // localizes its features and price while this constructor is still running.
        Tiers = new ObservableCollection<PlanTierVm>(
            PlanTierExtensions.AllCases.Select(t => new PlanTierVm(t, this)));
        ComparisonRows = BuildComparisonRows();
        SelectTierCommand = new RelayCommand<PlanTierVm>(tier =>
        {
            // A null command parameter is ignored, and the current selection stays unchanged.
            if (tier == null) return;
            // Logging happens before the assignment, so {Old} still shows the previous tier.
            Log.Information(
                "[요금제] 카드 선택 {Old}→{New} annual={Annual}",
                SelectedTier,
                tier.Tier,
                IsAnnual);
            // This must be set before the loop below. IsSelected on each card is computed from
            // this value and has no notification of its own.
            SelectedTier = tier.Tier;
            // 각 카드의 IsSelected 변경을 알림.
            foreach (PlanTierVm t in Tiers) t.RaiseSelectionChanged();
        });
    }

    // MARK: - Usage (하드코딩 값)

    public PlanTier CurrentTier => PlanTier.Free; // currentTier: Tier = .free (원작 stub)
    public int LifetimeTotalSeats => 1000; // lifetimeTotalSeats
    public int LifetimeRemainingSeats => 743; // lifetimeRemainingSeats
    /// <summary>
    /// Zero or a negative seat count both count as sold out. With 1000 total and 743 remaining,
    /// LifetimeSeatsRatio gives 257 / 1000 = 0.257.
    /// </summary>
    public bool IsLifetimeSoldOut => LifetimeRemainingSeats <= 0;

    /// <summary>소진율(0 ~ 1) — 원작 lifetimeSeatsRatio.</summary>
    public double LifetimeSeatsRatio =>
        (double)(LifetimeTotalSeats - LifetimeRemainingSeats) / LifetimeTotalSeats;

    public int WorkflowUsageCurrent => 1; // workflowUsageCurrent
    public int WorkflowUsageTotal => 2; // workflowUsageTotal
    public int AgentChatUsageCurrent => 12400; // agentChatUsageCurrent
    public int AgentChatUsageTotal => 50000; // agentChatUsageTotal

    /// <summary>
    /// Math.Max keeps the divisor at least 1, so a zero total cannot divide by zero. Math.Min caps
    /// the ratio at 1 when usage exceeds the total. With 1 of 2 used, the ratio is 0.5.
    /// </summary>
    public double WorkflowUsageRatio =>
        Math.Min((double)WorkflowUsageCurrent / Math.Max(WorkflowUsageTotal, 1), 1);

    /// <summary>
    /// 12400 / 50000 = 0.248, which is below the threshold, so the agent chat bar keeps its normal
    /// blue.
    /// </summary>
    public double AgentChatUsageRatio =>
        Math.Min((double)AgentChatUsageCurrent / Math.Max(AgentChatUsageTotal, 1), 1);

    /// <summary>
    /// An exact ratio of 0.8 already counts as near the limit. This flag switches both the bar
    /// gradient and the label color.
    /// </summary>
    public bool WorkflowNearLimit => WorkflowUsageRatio >= 0.8;

    public bool AgentChatNearLimit => AgentChatUsageRatio >= 0.8;

    /// <summary>"에이전트 채팅" 사용량 도움말 — K 단위 표기, 원작 agentChatUsageText 동일.</summary>
    public string AgentChatUsageText =>
        $"{AgentChatUsageCurrent / 1000.0:0.0}K / {AgentChatUsageTotal / 1000.0:0}K tokens";

    /// <summary>"자동화 워크플로우" 사용량 텍스트.</summary>
    public string WorkflowUsageText => $"{WorkflowUsageCurrent} / {WorkflowUsageTotal}";

    /// <summary>바 그래디언트(시작,끝) — 80% 미만: 항목 색상(불투명도 0.8)→항목 색상,
    /// 80% 이상: 경고 = LanreraSystemOrange→LanreraSystemRed(불투명도 0.8).</summary>
    public (uint TopArgb, uint BottomArgb) WorkflowUsageBarGradient =>
        UsageBarGradient(WorkflowNearLimit, "LanreraSystemOrangeBrush", Windows.ViewModels.ArgbColor.FromRgb(255, 141, 40));

    /// <summary>
    /// AgentChatUsageText formats 12400 as 12.4 and 50000 as 50, giving "12.4K / 50K tokens".
    /// </summary>
    public (uint TopArgb, uint BottomArgb) AgentChatUsageBarGradient =>
        UsageBarGradient(AgentChatNearLimit, "LanreraSystemBlueBrush", Windows.ViewModels.ArgbColor.FromRgb(0, 136, 255));

    /// <summary>
    /// When near the limit, the key and fallback arguments are ignored, so both bars show the same
    /// orange-to-red warning. Otherwise the accent is resolved once and used for both ends.
    /// </summary>
    private static (uint TopArgb, uint BottomArgb) UsageBarGradient(bool nearLimit, string key, uint fallback)
    {
        if (nearLimit)
        {
            uint orange = ViewModels.ThemeTokens.Color("LanreraSystemOrangeBrush", Windows.ViewModels.ArgbColor.FromRgb(255, 141, 40));
            uint red = ViewModels.ThemeTokens.Color("LanreraSystemRedBrush", Windows.ViewModels.ArgbColor.FromRgb(255, 56, 60));
            return (
                orange,
                Windows.ViewModels.ArgbColor.WithAlpha(red, 0.8));
        }
        uint accent = ViewModels.ThemeTokens.Color(key, fallback);
        return (Windows.ViewModels.ArgbColor.WithAlpha(accent, 0.8), accent);
    }

    /// <summary>사용량 라벨 전경색 — 80% 이상이면 주황 강조, 미만이면 보조 텍스트 색.</summary>
    public uint WorkflowNearLimitForeground => NearLimitBrush(WorkflowNearLimit);

    public uint AgentChatNearLimitForeground => NearLimitBrush(AgentChatNearLimit);

    /// <summary>
    /// Each branch passes its own fallback color alongside the theme key to ThemeTokens.Color.
    /// </summary>
    private static uint NearLimitBrush(bool nearLimit) =>
        ViewModels.ThemeTokens.Color(
            nearLimit ? "LanreraSystemOrangeBrush" : "LanreraTextSecondaryBrush",
            nearLimit
                ? Windows.ViewModels.ArgbColor.FromRgb(255, 141, 40)
                : Windows.ViewModels.ArgbColor.FromRgb(128, 128, 128));

    public ObservableCollection<PlanTierVm> Tiers { get; }

    // MARK: - Comparison rows (원작 comparisonRows)

    public ObservableCollection<PlanComparisonRow> ComparisonRows { get; }

    /// <summary>
    /// First would throw if no card matched. Tiers is built from AllCases, which lists every named
    /// tier, so the Free card is always found.
    /// </summary>
    public PlanTierVm CurrentTierVm => Tiers.First(t => t.Tier == CurrentTier);

    public IRelayCommand<PlanTierVm> SelectTierCommand { get; }

    // MARK: - L

    public string L(string key) => _loc.L(key);

    /// <summary>
    /// Forwards format arguments to LocalizationManager. SeatsRemainingText passes the remaining
    /// and total counts as strings this way.
    /// </summary>
    public string L(string key, params object[] args) => _loc.L(key, args);

    // MARK: - 텍스트 상수 (원작 Text 블록 동일 순서)

    public string TitleText => L("plan.title");

    public string SubtitleText => L("plan.subtitle");

    // "CURRENT PLAN"/"USAGE" — 문화권 무관 대문자화(ToUpperInvariant).
    public string CurrentPlanText => L("plan.currentPlan").ToUpperInvariant();

    public string CurrentTierName => L(CurrentTier.NameKey());

    public string ActiveText => L("plan.active");

    public string UsageText => L("plan.usage").ToUpperInvariant();

    public string WorkflowsLabel => L("plan.workflows");

    public string AgentChatLabel => L("plan.agentChat");

    public string MonthlyText => L("plan.monthly");

    public string AnnualText => L("plan.annual");

    public string AnnualDiscountText => L("plan.annualDiscount");

    public string BillingNoteText => L("plan.billingNote");

    public string CompareTitleText => L("plan.compareTitle");

    // MARK: - Accent ARGB (원작 t.accentArgb — 카드 inline 배경/색상 바인딩용)

    public uint FreeAccentArgb => PlanTier.Free.Accent();
    public uint ProAccentArgb => PlanTier.Pro.Accent();
    public uint LifetimeAccentArgb => PlanTier.Lifetime.Accent();
    public uint TeamAccentArgb => PlanTier.Team.Accent();

    // MARK: - Comparison table texts (원작 comparisonRows 헤더/좌우 상수)

    // 컬럼 헤더 — 문화권 무관 대문자화(비ASCII 문자는 불변).
    public string FeatureLabel => L("plan.feat.featureLabel").ToUpperInvariant();

    public string FreeLabel => L(PlanTier.Free.NameKey());
    public string ProLabel => L(PlanTier.Pro.NameKey());
    public string LifetimeLabel => L(PlanTier.Lifetime.NameKey());
    public string TeamLabel => L(PlanTier.Team.NameKey());

    /// <summary>남은 좌석 텍스트 — 인자: 남은 수, 전체 수.</summary>
    public string SeatsRemainingText => L(
        "plan.seatsRemaining",
        LifetimeRemainingSeats.ToString(),
        LifetimeTotalSeats.ToString());

    /// <summary>비교표 8행 — "\u0001CHECK"는 체크 셀, "—"는 대시 셀, 그 외는 텍스트 셀.</summary>
    private ObservableCollection<PlanComparisonRow> BuildComparisonRows()
    {
        // This local helper looks up the "unlimited" text again for each cell that uses it.
        string U() => L("plan.feat.unlimited");
        // Maps each raw string to a cell. The control-character marker becomes a check, a literal
        // em dash becomes a dash, and anything else is plain text. A localized value that is
        // exactly "—" would therefore also render as a dash.
        PlanComparisonRow Row(string feature, string[] values, bool isEven) => new(
            feature,
            values.Select(v => v == "\u0001CHECK" ? PlanCell.Check()
                                : v == "—" ? PlanCell.Dash()
                                : PlanCell.Plain(v)).ToArray(),
            isEven);

        // Rows are built once from the localized strings at construction time. IsEven alternates
        // true and false starting with the first row. Each values array is ordered Free, Pro,
        // Lifetime, Team.
        var rows = new ObservableCollection<PlanComparisonRow>();
        // Workflows row: Free shows the literal "2", and the paid tiers show the unlimited text.
        rows.Add(Row(
            L("plan.feat.workflowsLabel"),
            new[] { "2", U(), U(), U() },
            isEven: true));
        rows.Add(Row(
            L("plan.feat.agentChatLabel"),
            new[] { L("plan.feat.dailyLimit"), U(), U(), U() },
            isEven: false));
        // Email accounts row: Free and Pro both show the literal "5", and only Lifetime and Team
        // are unlimited.
        rows.Add(Row(
            L("plan.feat.emailAccountsLabel"),
            new[] { "5", "5", U(), U() },
            isEven: true));
        // Support row: each tier has its own localized support level, so no cell here is a check
        // or a dash.
        rows.Add(Row(
            L("plan.feat.supportLabel"),
            new[]
            {
                L("plan.feat.community"), L("plan.feat.priority"), L("plan.feat.premium"), L("plan.feat.dedicated"),
            },
            isEven: false));
        // Analytics row: every paid tier gets a check, and Free gets a dash.
        rows.Add(Row(
            L("plan.feat.analyticsLabel"),
            new[] { "—", "\u0001CHECK", "\u0001CHECK", "\u0001CHECK" },
            isEven: true));
        // Lifetime updates row: a check appears only for Lifetime.
        rows.Add(Row(
            L("plan.feat.lifetimeUpdatesLabel"),
            new[] { "—", "—", "\u0001CHECK", "—" },
            isEven: false));
        // The team row and the custom domain row that follows put a check only in the Team column.
        rows.Add(Row(
            L("plan.feat.teamLabel"),
            new[] { "—", "—", "—", "\u0001CHECK" },
            isEven: true));
        rows.Add(Row(
            L("plan.feat.customDomainLabel"),
            new[] { "—", "—", "—", "\u0001CHECK" },
            isEven: false));
        return rows;
    }

    // MARK: - Plan selection

    /// <summary>선택된 요금제 — 기본 Pro.</summary>
    [ObservablePropertyAttribute]
    private PlanTier _selectedTier = PlanTier.Pro;

    /// <summary>호버 중인 요금제(없으면 null).</summary>
    [ObservablePropertyAttribute]
    private PlanTier? _hoveredTier;

    // MARK: - Billing toggle

    /// <summary>연간 결제 여부 — 기본 true. 변경 시 카드 가격 갱신.</summary>
    [ObservablePropertyAttribute]
    private bool _isAnnual = true;

    /// <summary>
    /// The toolkit calls this after the new IsAnnual value is stored, so each RefreshPrice reads
    /// the updated value. Of the four cards, only Pro's price depends on it.
    /// </summary>
    partial void OnIsAnnualChanged(bool value)
    {
        foreach (PlanTierVm t in Tiers) t.RefreshPrice();
    }
}

// MARK: - Plan (원작 PlanTier 확장 — nameKey/taglineKey/accent/gradient/featureKeys)

/// <summary>PlanTier 표시용 확장 — 이름/태그라인 키, 강조색, 그래디언트, 기능 키.</summary>
public static class PlanTierExtensions
{
    /// <summary>
    /// Sets the card order and feeds both Tiers and the lookup in CurrentTierVm.
    /// </summary>
    public static readonly PlanTier[] AllCases =
    {
        PlanTier.Free, PlanTier.Pro, PlanTier.Lifetime, PlanTier.Team,
    };

    /// <summary>
    /// Any value outside the four named tiers falls back to the Free keys here, and likewise in
    /// TaglineKey and Accent.
    /// </summary>
    public static string NameKey(this PlanTier t) => t switch
    {
        PlanTier.Free => "plan.free",
        PlanTier.Pro => "plan.pro",
        PlanTier.Lifetime => "plan.lifetime",
        PlanTier.Team => "plan.team",
        _ => "plan.free",
    };

    public static string TaglineKey(this PlanTier t) => t switch
    {
        PlanTier.Free => "plan.freeTagline",
        PlanTier.Pro => "plan.proTagline",
        PlanTier.Lifetime => "plan.lifetimeTagline",
        PlanTier.Team => "plan.teamTagline",
        _ => "plan.freeTagline",
    };

    /// <summary>
    /// Lifetime uses a fixed gold RGB with no theme lookup. The other tiers pass a theme key plus
    /// the fallback shown.
    /// </summary>
    public static uint Accent(this PlanTier t) => t switch
    {
        PlanTier.Free => Windows.ViewModels.ThemeTokens.Color("LanreraSystemGreenBrush", Windows.ViewModels.ArgbColor.FromRgb(52, 199, 89)),
        PlanTier.Pro => Windows.ViewModels.ThemeTokens.Color("LanreraSystemOrangeBrush", Windows.ViewModels.ArgbColor.FromRgb(255, 141, 40)),
        PlanTier.Lifetime => Windows.ViewModels.ArgbColor.FromRgb(217, 166, 31),
        PlanTier.Team => Windows.ViewModels.ThemeTokens.Color("LanreraSystemBlueBrush", Windows.ViewModels.ArgbColor.FromRgb(0, 136, 255)),
        _ => Windows.ViewModels.ArgbColor.FromRgb(52, 199, 89),
    };

    /// <summary>원작 PlanTier.gradient → 카드 배경 그래디언트(시작, 끝) ARGB.</summary>
    public static (uint TopArgb, uint BottomArgb) Gradient(this PlanTier t) => t switch
    {
        PlanTier.Free => (
            Windows.ViewModels.ArgbColor.WithAlpha(Accent(PlanTier.Free), 0.9),
            Windows.ViewModels.ArgbColor.WithAlpha(Accent(PlanTier.Free), 0.6)),
        PlanTier.Pro => (
            Windows.ViewModels.ArgbColor.WithAlpha(Accent(PlanTier.Pro), 0.95),
            Windows.ViewModels.ArgbColor.FromRgb(255, 115, 38)),
        PlanTier.Lifetime => (
            Windows.ViewModels.ArgbColor.FromRgb(230, 191, 38),
            Windows.ViewModels.ArgbColor.FromRgb(199, 140, 20)),
        PlanTier.Team => (
            Windows.ViewModels.ArgbColor.WithAlpha(Accent(PlanTier.Team), 0.9),
            Windows.ViewModels.ArgbColor.FromRgb(51, 102, 242)),
        _ => (Windows.ViewModels.ArgbColor.FromRgb(52, 199, 89), Windows.ViewModels.ArgbColor.FromRgb(52, 199, 89)),
    };

    /// <summary>원작 PlanTier.featureKeys — 카드별 기능 텍스트 키 목록.</summary>
    public static string[] FeatureKeys(this PlanTier t) => t switch
    {
        PlanTier.Free => new[] { "plan.feat.workflows2", "plan.feat.agentChatLimited", "plan.feat.emailAccounts5", "plan.feat.communitySupport" },
        PlanTier.Pro => new[] { "plan.feat.workflowsUnlimited", "plan.feat.agentChatUnlimited", "plan.feat.emailAccounts5", "plan.feat.prioritySupport", "plan.feat.advancedAnalytics" },
        PlanTier.Lifetime => new[] { "plan.feat.workflowsUnlimited", "plan.feat.agentChatUnlimited", "plan.feat.emailAccountsUnlimited", "plan.feat.lifetimeUpdates", "plan.feat.premiumService", "plan.feat.advancedAnalytics" },
        PlanTier.Team => new[] { "plan.feat.workflowsUnlimited", "plan.feat.agentChatUnlimited", "plan.feat.emailAccountsUnlimited", "plan.feat.dedicatedSupport", "plan.feat.advancedAnalytics", "plan.feat.teamManagement", "plan.feat.customIntegrations", "plan.feat.customDomain" },
        _ => Array.Empty<string>(),
    };
}

/// <summary>원작 PlanView.TierCard에 대응하는 표시 전용 ViewModel.</summary>
public sealed partial class PlanTierVm : ObservableObject
{
    /// <summary>
    /// Used for localization and to read SelectedTier, IsAnnual and the sold-out state. The card
    /// does not listen to the parent's change events.
    /// </summary>
    private readonly PlanViewModel _parent;

    public PlanTier Tier { get; }

    public PlanTierVm(PlanTier tier, PlanViewModel parent)
    {
        Tier = tier;
        _parent = parent;
        // 기능 키를 현지화 텍스트로 변환.
        Features = PlanTierExtensions.FeatureKeys(tier).Select(k => parent.L(k)).ToList();
        // Fills the price before first display. The parent's IsAnnual already holds its initial
        // true here, even though the parent constructor has not finished.
        RefreshPrice();
    }

    public string Name => _parent.L(Tier.NameKey());

    public string Tagline => _parent.L(Tier.TaglineKey());

    public uint AccentArgb => Tier.Accent();

    public (uint TopArgb, uint BottomArgb) GradientArgb => Tier.Gradient();

    public IReadOnlyList<string> Features { get; }

    /// <summary>IsSelected 변경 알림.</summary>
    public void RaiseSelectionChanged() => OnPropertyChanged("IsSelected");

    /// <summary>요금제와 결제 주기(IsAnnual)에 맞춰 가격 텍스트와 단위를 갱신.</summary>
    public void RefreshPrice()
    {
        // A tier outside these four cases leaves PriceText and PriceUnit unchanged, which means
        // empty at first. Free and Team always get an empty unit.
        switch (Tier)
        {
            case PlanTier.Free:
                PriceText = _parent.L("plan.priceFree");
                PriceUnit = "";
                break;
            case PlanTier.Pro:
                // Pro is the only tier whose price and unit keys both depend on IsAnnual.
                PriceText = _parent.IsAnnual ? _parent.L("plan.priceProAnnual") : _parent.L("plan.pricePro");
                PriceUnit = _parent.IsAnnual ? _parent.L("plan.perMonthAnnual") : _parent.L("plan.perMonth");
                break;
            case PlanTier.Lifetime:
                PriceText = _parent.L("plan.priceLifetime");
                PriceUnit = _parent.L("plan.oneTime");
                break;
            case PlanTier.Team:
                PriceText = _parent.L("plan.priceTeam");
                PriceUnit = "";
                break;
        }
    }

    // MARK: - 배지 (원작 isPopular/isLimitedEdition)

    public bool ShowPopularBadge => Tier == PlanTier.Pro;

    public bool ShowLimitedBadge => Tier == PlanTier.Lifetime;

    public string PopularText => _parent.L("plan.popular");

    public string LimitedText => _parent.L("plan.limitedEdition");

    // MARK: - 선택/호버 상태 + 링·배지 그라디언트 (원작 TierCard @State/선택·배지 스타일)

    public bool IsFree => Tier == PlanTier.Free;
    public bool IsPro => Tier == PlanTier.Pro;
    public bool IsTeam => Tier == PlanTier.Team;
    public bool IsLifetime => Tier == PlanTier.Lifetime;

    /// <summary>
    /// Recomputed on each read but not raised when SelectedTier changes. PlanViewModel calls
    /// RaiseSelectionChanged on every card to refresh the binding.
    /// </summary>
    public bool IsSelected => _parent.SelectedTier == Tier;

    /// <summary>원작 링 accent.opacity(0.15) shadow·accent.opacity(0.5) stroke 바인딩용.</summary>
    public uint SelectedShadowArgb => Windows.ViewModels.ArgbColor.WithAlpha(Tier.Accent(), 0.15);

    public uint SelectedStrokeArgb => Windows.ViewModels.ArgbColor.WithAlpha(Tier.Accent(), 0.5);

    /// <summary>아이콘 그림자 색 — 강조색 불투명도 0.35에 그래디언트 두 색의 평균 불투명도를 곱함.</summary>
    public uint IconShadowArgb
    {
        get
        {
            (uint top, uint bottom) = GradientArgb;
            // The sum of the two alpha bytes over 510 gives their average as a fraction of 255.
            // For alphas 255 and 153, that is 408 / 510 = 0.8, so the shadow opacity becomes 0.35
            // × 0.8 = 0.28.
            double alphaScale = (Windows.ViewModels.ArgbColor.A(top) + Windows.ViewModels.ArgbColor.A(bottom)) / 510d;
            return Windows.ViewModels.ArgbColor.WithAlpha(Tier.Accent(), 0.35 * alphaScale);
        }
    }

    /// <summary>
    /// The Team price is drawn at 24 and every other tier at 30.
    /// </summary>
    public double PriceFontSize => Tier == PlanTier.Team ? 24 : 30;

    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _priceText = "";

    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _priceUnit = "";

    /// <summary>원작 PlanView.TierCard CTA — 텍스트, 배경(Free: 반투명 회색, 유료: 강조색 15%),
    /// 활성 여부(Free 또는 Lifetime 품절이면 비활성).</summary>
    public string CtaText => Tier switch
    {
        PlanTier.Free => _parent.L("plan.currentPlanBtn"),
        PlanTier.Pro => _parent.L("plan.upgrade"),
        PlanTier.Lifetime => _parent.IsLifetimeSoldOut ? _parent.L("plan.soldOut") : _parent.L("plan.buyNow"),
        PlanTier.Team => _parent.L("plan.contactSales"),
        _ => "",
    };

    /// <summary>
    /// 38 / 255 ≈ 0.149, which gives paid tiers about a 15% accent tint. Free uses a fixed gray
    /// with alpha 51.
    /// </summary>
    public uint CtaBackgroundArgb => Tier == PlanTier.Free
        ? Windows.ViewModels.ArgbColor.FromArgb(51, 128, 128, 128) // fill.quaternary(≈ 20%)
        : Windows.ViewModels.ArgbColor.WithAlpha(Tier.Accent(), 38 / 255d);

    /// <summary>
    /// Free is always disabled. Lifetime is disabled once remaining seats reach zero or below, and
    /// Pro and Team are always enabled.
    /// </summary>
    public bool CtaEnabled => Tier switch
    {
        PlanTier.Free => false,
        PlanTier.Lifetime => !_parent.IsLifetimeSoldOut,
        _ => true,
    };
}
