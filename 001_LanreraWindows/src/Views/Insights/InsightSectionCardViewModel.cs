/*
 * Builds the display model for one insight card from a section payload. The constructor resolves
 * the section type and asks InsightCardBlockBuilder for a block plan. It then fills text rows and
 * drill-down items through Build and chart payloads through BuildCharts, both writing into the
 * observable collections declared here. If the builder produced no plan, the filled figures become
 * the blocks. Once the collections are final, the constructor derives each Has* flag from its
 * collection count and sets HasContent once. Later callers can run RebuildBlocks after
 * post-processing and LoadAiComment to attach stored AI text. Formatting helpers at the end keep
 * the card's number, duration and percent text in one style.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SystemThemeTokens = Lanrera.Windows.ViewModels.ThemeTokens;
using Lanrera.Windows.Insights;

using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Insights.Charts;
using Serilog;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// One rendered card. Every row is pre-formatted so the DataTemplate just binds text —
/// keeps all number formatting in one place and the template free of conditionals.
/// </summary>
public partial class InsightSectionCardViewModel : ObservableObject
{
    /// <summary>
    /// Kept so RebuildBlocks can re-run the block builder on the same section after construction.
    /// </summary>
    private readonly InsightSection _section;

    /// <summary>
    /// Set once in the constructor: the type's display name, or the raw type string when the type
    /// is not recognized.
    /// </summary>
    public string Title { get; }
    /// <summary>
    /// Null when the raw section type is not a known enum value. In that case Build and BuildCharts
    /// add nothing, and Drilldown refuses.
    /// </summary>
    public InsightSectionType? SectionType { get; }

    /// <summary>
    /// Label/value text lines. Leading spaces in labels mark nesting, and a "# " prefix marks a
    /// group header with an empty value.
    /// </summary>
    public ObservableCollection<CardRow> Rows { get; } = new();

    /// <summary>Drill-down list (top N); empty for sections without one.</summary>
    public ObservableCollection<CardListItem> Items { get; } = new();

    /// <summary>
    /// Big headline figure with its caption. Sections such as Unanswered and AutomatedSenderRatio
    /// set both. A non-null headline alone is enough for HasContent.
    /// </summary>
    [ObservableProperty] private string? _headline;
    [ObservableProperty] private string? _headlineCaption;

    /// <summary>False when the section had no renderable data → card shows a placeholder.</summary>
    [ObservableProperty] private bool _hasContent;

    /// <summary>
    /// Starts empty and is replaced in the constructor before any other work, so Blocks is never
    /// null.
    /// </summary>
    private IReadOnlyList<CardBlock> _blocks = Array.Empty<CardBlock>();

    /// <summary>Section-specific block plan — 3단 카드 스펙 §6.1. Rebuilt after post-processors.</summary>
    public IReadOnlyList<CardBlock> Blocks
    {
        // The setter goes through SetProperty, so replacing the plan raises a change notification
        // for bound views.
        get => _blocks;
        private set => SetProperty(ref _blocks, value);
    }

    // --- Chart data (populated per section; cards stay text-only for the rest) ---
    [ObservableProperty] private StackedBarBlock? _stackedBar;
    /// <summary>
    /// Each Has* flag pairs with the collection next to it. The flags are set only once, at the end
    /// of the constructor, and are not recomputed when the collections change later.
    /// </summary>
    [ObservableProperty] private bool _hasProgressRows;
    public ObservableCollection<ProgressRow> ProgressRows { get; } = new();
    [ObservableProperty] private bool _hasProgressLegend;
    public ObservableCollection<LegendEntry> ProgressLegend { get; } = new();

    [ObservableProperty] private bool _hasBarSeries;
    public ObservableCollection<BarSeries> BarSeriesList { get; } = new();

    /// <summary>
    /// Set when BuildCharts added at least one response-time distribution group.
    /// </summary>
    [ObservableProperty] private bool _hasDistribution;
    public ObservableCollection<DistributionGroup> DistributionGroups { get; } = new();

    /// <summary>
    /// BigStatsMiddle holds the text between the two big stats, such as the received-to-sent ratio
    /// on Volume cards.
    /// </summary>
    [ObservableProperty] private bool _hasBigStats;
    [ObservableProperty] private string? _bigStatsMiddle;
    public ObservableCollection<BigStat> BigStats { get; } = new();

    /// <summary>
    /// The donut's center value and caption are set by Donut together with its slices.
    /// </summary>
    [ObservableProperty] private bool _hasDonut;
    [ObservableProperty] private string? _donutCenterValue;
    [ObservableProperty] private string? _donutCenterCaption;
    public ObservableCollection<DonutSlice> DonutSlices { get; } = new();
    public ObservableCollection<LegendEntry> DonutLegend { get; } = new();

    /// <summary>Canonical block plan for this card, rebuilt after post-processors run.</summary>
    public void RebuildBlocks()
    {
        // The plan is rebuilt from the stored section. If it comes back empty, the figures already
        // on this card are used, matching the constructor's fallback.
        Blocks = InsightCardBlockBuilder.Build(_section, SectionType);
        // FromFigures receives this card, so it depends on the rows and charts filled during
        // construction.
        if (Blocks.Count == 0) Blocks = InsightCardBlockBuilder.FromFigures(this);
    }

    /// <summary>Workflow sections show per-workflow rows — only workflow_activity has data.</summary>
    [ObservableProperty] private bool _hasWorkflowRows;
    /// <summary>
    /// Filled only by the WorkflowActivity case in Build, with at most 10 workflows.
    /// </summary>
    public ObservableCollection<WorkflowDetailRow> WorkflowRows { get; } = new();

    /// <summary>True when any chart payload is set — the Charts row part renders only then.</summary>
    public bool HasAnyChart => StackedBar != null || HasProgressRows || HasBarSeries
        || HasDistribution || HasBigStats || HasDonut;

    // --- Best/worst comparison + dependency stacked bars (수신 읽기율 등) ---
    [ObservableProperty] private bool _hasBestWorst;
    /// <summary>
    /// One row per axis (category, weekday, hour block), added by BuildReadRateSummary.
    /// </summary>
    public ObservableCollection<BestWorstRow> BestWorstRows { get; } = new();

    [ObservableProperty] private bool _hasDependencyBars;
    /// <summary>
    /// One bar per action type, added by BuildWorkflowDependencyCharts when a breakdown exists.
    /// </summary>
    public ObservableCollection<LabeledStackedBar> DependencyBars { get; } = new();

    /// <summary>Invoked by the drilldown command with this card's section type.</summary>
    public Action<InsightSectionType>? OnDrilldown { get; set; }

    /// <summary>
    /// The generated command calls the drill-down callback with the resolved type. It only logs a
    /// refusal when there is nothing to call with.
    /// </summary>
    [RelayCommand]
    private void Drilldown()
    {
        // Two refusal reasons are logged: an unknown section type, or no OnDrilldown callback set.
        if (SectionType is not { } type || OnDrilldown == null)
        {
            // The reason is "unknown_type" when SectionType is null and "not_wired" when only the
            // callback is missing.
            Log.Information("[인사이트] 세부 분석 거절 reason={Reason} section={Section}",
                SectionType == null ? "unknown_type" : "not_wired",Lanrera.Windows.ViewModels.ActionLog.Id(RawSectionType));
            return;
        }
        // The callback is called only with a resolved type.
        OnDrilldown(type);
    }

    /// <summary>"상세 N건" — prefers items (realized list) over rows.</summary>
    public string DrilldownLabel => InsightLocalizer.L("insight.detail.drilldownCount",
        Items.Count > 0 ? Items.Count : Rows.Count);

    /// <summary>The AI's analysis of this card's numbers — shown in a section below the data,
    /// not inside it. Null until analysis has run (and when it hasn't covered this section).</summary>
    public string AiCommentTitle { get; } = InsightLocalizer.L("insight.detail.aiAnalysis");

    /// <summary>
    /// The analysis text for this card, set by LoadAiComment.
    /// </summary>
    [ObservableProperty] private string? _aiComment;

    /// <summary>Raw <c>SectionType</c> string — lets the post-processor find this card's comment.</summary>
    public string RawSectionType { get; }

    /// <summary>Loads the AI comment for this card from the persisted store.</summary>
    public void LoadAiComment(Lanrera.Windows.Insights.InsightAICommentStore store, Guid documentId)
    {
        // The comment is looked up by document id and the raw type string, so unknown section
        // types can still have comments.
        string? comment = store.Get(documentId, RawSectionType);
        // Blank or whitespace-only comments become null so the comment section stays hidden. Any
        // other text is trimmed.
        AiComment = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim();
    }

    public InsightSectionCardViewModel(InsightSection section)
    {
        // RawSectionType keeps the raw string even when TypeOrNull cannot resolve it, for logging
        // and comment lookup.
        _section = section;
        SectionType = section.TypeOrNull();
        RawSectionType = section.SectionType;
        Title = SectionType?.DisplayName() ?? section.SectionType;
        // The block plan is requested first. If it is empty, the fallback below can use the
        // figures that Build and BuildCharts fill.
        Blocks = InsightCardBlockBuilder.Build(section, SectionType);

        // Build runs before BuildCharts, so its progress rows and legend entries come first in the
        // shared collections.
        Build(section);
        BuildCharts(section);
        // A known section type has no block plan of its own: its figures become the card's lines.
        if (Blocks.Count == 0) Blocks = InsightCardBlockBuilder.FromFigures(this);

        // The flags are derived only after both builders have run. Entries added to these
        // collections later do not update them.
        HasProgressRows = ProgressRows.Count > 0;
        HasProgressLegend = ProgressLegend.Count > 0;
        HasBarSeries = BarSeriesList.Count > 0;
        HasDistribution = DistributionGroups.Count > 0;
        HasBigStats = BigStats.Count > 0;
        HasDonut = DonutSlices.Count > 0;
        HasWorkflowRows = WorkflowRows.Count > 0;
        HasBestWorst = BestWorstRows.Count > 0;
        HasDependencyBars = DependencyBars.Count > 0;
        // HasContent is true if any block, row, item, headline, chart, workflow row, best/worst
        // row or dependency bar exists. Otherwise the card shows its placeholder. It reads the
        // flags set just above, so it must stay last.
        HasContent = Blocks.Count > 0 || Rows.Count > 0 || Items.Count > 0 || Headline != null || HasAnyChart
                     || HasWorkflowRows || HasBestWorst || HasDependencyBars;
    }

    #region Chart colors (theme-bound Lanrera tokens)

    // 차트 색은 테마 토큰에 바인딩 — 토큰이 없으면 고정 RGB 로 대체한다.
    private static uint Tok(string key, uint fallback) => SystemThemeTokens.Color(key, fallback);
    /// <summary>
    /// Each color property re-reads its theme token on every access. The fixed value is used only
    /// when the token is absent.
    /// </summary>
    private static uint ChartBlue => Tok("LanreraNav.Network.Base", InsightDrilldownViewModel.Rgb(0x2666D9));
    private static uint ChartGreen => Tok("LanreraSuccess", InsightDrilldownViewModel.Rgb(0x33C759));
    private static uint ChartOrange => Tok("LanreraNav.Agent.Base", InsightDrilldownViewModel.Rgb(0xF28026));
    private static uint ChartGray => Tok("LanreraTextTertiary", InsightDrilldownViewModel.Rgb(0x8E8E93));
    private static uint Critical => Tok("LanreraCritical", InsightDrilldownViewModel.Rgb(0xFF3B30));
    /// <summary>
    /// The top byte of the color is replaced with an alpha scaled from 0..1 and the RGB bits are
    /// kept. For example, a = 0.6 gives 153 (0x99) as the new top byte.
    /// </summary>
    private static uint Alpha(uint color, double a) => (uint)(Math.Clamp(a, 0, 1) * 255) << 24 | (color & 0x00FFFFFF);

    #endregion
    #region Formatting

    /// <summary>
    /// Resolves a localization key (+args) to the UI language. Centralised so every card shares one place.
    /// </summary>
    private static string L(string key) => InsightLocalizer.L(key);
    /// <summary>
    /// The params overload passes its arguments to InsightLocalizer for substitution into the
    /// localized template.
    /// </summary>
    private static string L(string key, params object[] args) => InsightLocalizer.L(key, args);

    /// <summary>Raw count with the localized count unit.</summary>
    private static string FmtCount(int v) => L("insight.unit.count", v);
    /// <summary>Raw count with "회" (times/frequency).</summary>
    private static string FmtTimes(int v) => L("insight.unit.times", v);
    /// <summary>
    /// Percent text for a 0..1 ratio, delegated to StringNormalizer with one fractional digit
    /// requested.
    /// </summary>
    private static string Pct(double v) => StringNormalizer.FormatPercentage(v, 1);

    private void Row(string label, string value) => Rows.Add(new CardRow(label, value));

    private void Item(string primary, string? secondary, string? trailing)
        => Items.Add(new CardListItem(primary, secondary, trailing));

    /// <summary>"이름 email" when named, bare email otherwise — group/pair members.</summary>
    private static string FormatMember(GroupMember m)
        => string.IsNullOrEmpty(m.Name) ? m.Email : $"{m.Name} {m.Email}";

    /// <summary>Turns whichever section payload is present into display rows.</summary>
    private void Build(InsightSection section)
    {
        // Unknown section types add no rows or items. The card then relies on the block plan or
        // shows the placeholder.
        if (SectionType is not { } type)
            return;

        switch (type)
        {
            case InsightSectionType.Volume:
                // Volume totals are drawn as charts in BuildCharts. Here only the per-inbox
                // breakdown becomes rows.
                if (section.GetData<VolumeData>() is { } v)
                {
                    // Per-inbox split — shown only when there is more than one inbox to compare.
                    if (v.AccountBreakdown is { Count: > 1 } split)
                    {
                        // Each inbox adds two rows: current counts with optional arrows, then an
                        // indented line with the previous-period counts.
                        foreach (Models.Insights.VolumeData.AccountVolume a in split)
                        {
                            // Per-inbox vs-previous-period arrows — no arrow when the delta is missing.
                            string recvDelta = a.DeltaReceived is { } dr ? " " + DeltaArrow(dr) : string.Empty;
                            string sentDelta = a.DeltaSent is { } ds ? " " + DeltaArrow(ds) : string.Empty;
                            Row(a.Email, $"{L("insight.table.inbox")} {FmtCount(a.Received)}{recvDelta}  ·  {L("insight.table.outbox")} {FmtCount(a.Sent)}{sentDelta}");
                            // Missing previous counts are shown as "-" instead of 0. Counts are
                            // written with invariant culture.
                            string prevReceived = L("insight.card.prevPeriod", a.PrevReceived?.ToString(CultureInfo.InvariantCulture) ?? "-");
                            string prevSent = L("insight.card.prevPeriod", a.PrevSent?.ToString(CultureInfo.InvariantCulture) ?? "-");
                            Row("  " + prevReceived, prevSent);
                        }
                    }
                }

                break;

            case InsightSectionType.ReplyRate:
                if (section.GetData<ReplyRateData>() is { } rr)
                {
                    // These three rows always appear. The effective and communication rows below
                    // need both their total and their rate.
                    Row(L("insight.card.replyCount"), FmtCount(rr.ReplyCount));
                    Row(L("insight.card.totalReceived"), FmtCount(rr.TotalReceived));
                    Row(L("insight.card.totalReplyRate"), Pct(rr.Rate));

                    // "실질" (already auto-filtered) / "통신" (not my own send) — only
                    // present when the server computed them; hidden otherwise so a missing optional
                    // field never shows a misleading "0%".
                    if (rr.ActualTotal is { } actTotal && rr.ActualRate is { } actRate)
                    {
                        Row(L("insight.card.effectiveReceived"), FmtCount(actTotal));
                        Row(L("insight.card.effectiveReplyRate"), Pct(actRate));
                    }

                    if (rr.CommTotal is { } commTotal && rr.CommRate is { } commRate)
                    {
                        Row(L("insight.card.commReceived"), FmtCount(commTotal));
                        Row(L("insight.card.commReplyRate"), Pct(commRate));
                    }
                }

                break;

            case InsightSectionType.AccountStats:
                if (section.GetData<AccountStatsData>() is { } acc)
                {
                    // One row per account with its received and sent counts. Accounts are listed
                    // in payload order.
                    foreach (Models.Insights.AccountStatsData.AccountItem a in acc.Accounts)
                        Row(a.Email, L("insight.contact.inOutCount", a.Received, a.Sent));
                }

                break;

            case InsightSectionType.TopSenders:
            case InsightSectionType.TopRecipients:
                if (section.GetData<ContactListData>() is { } contacts)
                {
                    // Items are numbered from 1 in payload order. The name falls back to the email
                    // when missing.
                    foreach (var (c, i) in contacts.Contacts.Select((c, i) => (c, i)))
                        Item($"{i + 1}. {c.Name ?? c.Email}", c.Email, FmtTimes(c.Count));
                }

                break;

            case InsightSectionType.TopCollaborators:
                if (section.GetData<CollaboratorData>() is { } collabs)
                {
                    foreach (var (c, i) in collabs.Contacts.Select((c, i) => (c, i)))
                        Item($"{i + 1}. {c.Name ?? c.Email}", L("insight.contact.inOutCount", c.Inbound, c.Outbound),
                            L("insight.rel.totalTimes", c.Total));
                }

                break;

            case InsightSectionType.NewContacts:
                if (section.GetData<NewContactsData>() is { } fresh)
                {
                    // At most three newly seen senders, then at most three new recipients, so up
                    // to six items in that order.
                    foreach (NewContactsData.NewContactItem c in fresh.Received.Take(3))
                        Item(c.Name ?? c.Email, c.Email, c.FirstSeenAt.ToString("yyyy.MM.dd"));
                    foreach (NewContactsData.NewContactItem c in fresh.Sent.Take(3))
                        Item(c.Name ?? c.Email, c.Email, c.FirstSeenAt.ToString("yyyy.MM.dd"));
                }

                break;

            case InsightSectionType.TimePattern:
                if (section.GetData<TimePatternData>() is { } tp)
                {
                    // Peak day and hour are passed into day and hour format templates instead of
                    // being shown raw.
                    Row(L("insight.card.topReceivedDay"), L("insight.card.dayFormat", tp.TopReceivedDay));
                    Row(L("insight.card.topReceivedHour"), L("insight.card.hourFormat", tp.TopReceivedHour));
                }

                break;

            case InsightSectionType.AfterHours:
                if (section.GetData<AfterHoursData>() is { } ah)
                {
                    // 전체 → 업무시간외 → 비율, 각각 수신/발신/합계 한 줄로 기입 순서 그대로 비교한다.
                    Row(L("insight.card.totalAll") + " (" + L("insight.table.inbox") + "/" + L("insight.table.outbox") + "/" + L("insight.table.total") + ")",
                        $"{ah.TotalReceived} / {ah.TotalSent} / {ah.Total}");
                    Row(L("insight.cross.afterHoursLabel"), $"{ah.CountReceived} / {ah.CountSent} / {ah.Count}");
                    // 비율은 전체 대비 해당 열 비율 — 합산 비율(ah.Ratio)과 함께 수신·발신도 따로 제공.
                    Row(L("insight.cross.afterHoursRatio"), $"{(ah.TotalReceived > 0 ? $"{(double)ah.CountReceived / ah.TotalReceived * 100:0}%" : "-")} / {(ah.TotalSent > 0 ? $"{(double)ah.CountSent / ah.TotalSent * 100:0}%" : "-")} / {Pct(ah.Ratio)}");
                }

                break;

            case InsightSectionType.ForwardStats:
                if (section.GetData<ForwardStatsData>() is { } fw)
                {
                    Row(L("insight.card.forwardSent"), FmtCount(fw.Sent));
                    Row(L("insight.card.forwardReceived"), FmtCount(fw.Received));
                }

                break;

            case InsightSectionType.ReminderStats:
                if (section.GetData<ReminderStatsData>() is { } cal && cal.Calendar is { } calendar)
                {
                    // Rows indented by two spaces break down the row above them into auto and
                    // registered events.
                    Row(L("insight.card.calTotalEvents"), FmtCount(calendar.TotalAll));
                    Row("  " + L("insight.card.calAutoEvents"), FmtCount(calendar.TotalAuto));
                    Row("  " + L("insight.card.calRegisteredEvents"), FmtCount(calendar.TotalRegistered));
                    Row(L("insight.card.calPeriodEvents"), FmtCount(calendar.PeriodAll));
                    Row("  " + L("insight.card.calAutoEvents"), FmtCount(calendar.PeriodAuto));
                    Row("  " + L("insight.card.calRegisteredEvents"), FmtCount(calendar.PeriodRegistered));
                    Row(L("insight.card.calPeriodRegistered"), FmtCount(calendar.PeriodRegistered));
                    Row("  " + L("insight.card.calCreatedInStartIn"), FmtCount(calendar.CreatedInStartIn));
                    Row("  " + L("insight.card.calCreatedOutStartIn"), FmtCount(calendar.CreatedOutStartIn));
                    Row(L("insight.card.calCreatedInStartOut"), FmtCount(calendar.CreatedInStartOut));
                    // Unrelated registrations are clamped at zero. For example, 50 registered - 30
                    // in period - 5 created in, starting out gives 15.
                    Row(L("insight.card.calUnrelated"), FmtCount(Math.Max(0, calendar.TotalRegistered - calendar.PeriodRegistered - calendar.CreatedInStartOut)));
                    // AI 일정 등록 — 0건이면 숨김.
                    if (calendar.AiSuggestedCount > 0 || calendar.AiCompletedCount > 0)
                    {
                        Row(L("insight.card.calAiSuggested"), FmtCount(calendar.AiSuggestedCount));
                        Row("  " + L("insight.card.calAiCompleted"), FmtCount(calendar.AiCompletedCount));
                        // Pending is suggested minus completed. For example, 7 suggested with 4
                        // completed gives 3.
                        Row("  " + L("insight.card.calAiPending"), FmtCount(calendar.AiSuggestedCount - calendar.AiCompletedCount));
                    }
                }

                break;

            case InsightSectionType.FlagStats:
                if (section.GetData<FlagStatsData>() is { } flag)
                {
                    Row(L("insight.card.flaggedMail"), FmtCount(flag.Count));
                    // Each flag category becomes a list item with its count and no secondary text.
                    foreach (Models.Insights.FlagStatsData.CategoryCount c in flag.ByCategory)
                        Item(c.Name, null, FmtCount(c.Count));
                }

                break;

            case InsightSectionType.ResponseTime:
                if (section.GetData<ResponseTimeData>() is { } rs)
                {
                    // Average minutes become whole minutes through the (int) cast before
                    // FmtHoursMinutes. A missing figure leaves its row out.
                    if (rs.AvgMinutes is { } overall) Row(L("insight.card.avgTime"), FmtHoursMinutes((int)overall));

                    // Reply, forward and new-mail rows each show their own count in the label. A
                    // missing count reads as 0.
                    if (rs.ReplyAvgMinutes is { } reply) Row(L("insight.card.replyItems", rs.ReplyCount ?? 0), FmtHoursMinutes((int)reply));
                    if (rs.ForwardAvgMinutes is { } forward) Row(L("insight.card.forwardItems", rs.ForwardCount ?? 0), FmtHoursMinutes((int)forward));
                    if (rs.NewMailAvgMinutes is { } newMail) Row(L("insight.card.newMailItems", rs.NewMailCount ?? 0), FmtHoursMinutes((int)newMail));
                    // 읽음→회신 — 별도 측정 축. 3축 평균(overall)에 섞이지 않는다(키 없음 → 숨김).
                    if (rs.AfterReadAvgMinutes is { } afterRead) Row(L("insight.card.afterRead"), FmtHoursMinutes((int)afterRead));
                }

                break;

            case InsightSectionType.ThreadDepth:
                if (section.GetData<ThreadDepthData>() is { } th)
                {
                    // Average depth gets one decimal with invariant culture, so 3.25 is written as
                    // "3.3" or "3.2" by .NET rounding but never with a comma.
                    Row(L("insight.card.avgThreadDepth"), L("insight.unit.times", th.Avg.ToString("0.0", CultureInfo.InvariantCulture)));
                    Row(L("insight.card.longestThreadDepth"), FmtTimes(th.Max));
                    // The longest-thread subject row appears only when a subject is present.
                    if (!string.IsNullOrEmpty(th.LongestSubject)) Row(L("insight.card.longestThread"), th.LongestSubject);
                }

                break;

            case InsightSectionType.Unanswered:
                if (section.GetData<UnansweredData>() is { } ur)
                {
                    // Items are grouped AI-suggested, then burning, then others, with up to three
                    // each, so at most nine items.
                    Headline = FmtCount(ur.Count);
                    HeadlineCaption = L("insight.card.unanswered");
                    // AI suggestions first.
                    foreach (UnansweredData.UnansweredItem it in ur.AiSuggested.Take(3))
                        Item(it.Subject, L("insight.drill.aiIgnored") + " · " + it.From, L("insight.card.daysAgo", it.DaysAgo));
                    // Burning 미응답.
                    foreach (UnansweredData.UnansweredItem it in ur.Burning.Take(3))
                        Item(it.Subject, L("insight.card.importantNoReply") + " · " + it.From, L("insight.card.daysAgo", it.DaysAgo));
                    // 그 외 미응답(normal) — 3개.
                    foreach (UnansweredData.UnansweredItem it in ur.Others.Take(3))
                        Item(it.Subject, L("insight.card.otherNoReply") + " · " + it.From, L("insight.card.daysAgo", it.DaysAgo));
                }

                break;

            case InsightSectionType.AwaitingReply:
                if (section.GetData<AwaitingReplyData>() is { } ar)
                {
                    // The headline is the total awaiting count, while the list shows at most ten
                    // of the items.
                    Headline = FmtCount(ar.Count);
                    HeadlineCaption = L("insight.card.awaitingReply");
                    foreach (AwaitingReplyData.AwaitingItem it in ar.Items.Take(10))
                        Item(it.Subject, L("insight.card.toRecipient", it.To), L("insight.card.daysAgo", it.DaysAgo));
                }

                break;

            case InsightSectionType.UnreadNewsletters:
                if (section.GetData<UnreadNewsletterData>() is { } un)
                {
                    // Trailing text is unread/received with the payload's ratio. For example, 8 of
                    // 10 unread gives "8/10 (80%)".
                    foreach (UnreadNewsletterData.NewsletterItem it in un.Items.Take(10))
                        Item(it.SenderName ?? it.SenderEmail, it.SenderEmail,
                            $"{it.TotalUnread}/{it.TotalReceived} ({it.UnreadRatio * 100:0}%)");
                }

                break;

            case InsightSectionType.ReplyIntensity:
                // The payload choice and fallback are handled in BuildReplyIntensity.
                BuildReplyIntensity(section);
                break;

            case InsightSectionType.OneWayRelationship:
                if (section.GetData<OneWayRelationshipData>() is { } one)
                {
                    // Up to five receive-only contacts come first, then up to five send-only
                    // contacts.
                    foreach (OneWayRelationshipData.ContactSummary c in one.ReceiveOnly.Take(5))
                        Item(c.Name ?? c.Email, L("insight.rel.receiveOnlyShort"), FmtTimes(c.Count));
                    foreach (OneWayRelationshipData.ContactSummary c in one.SendOnly.Take(5))
                        Item(c.Name ?? c.Email, L("insight.rel.sendOnlyShort"), FmtTimes(c.Count));
                }

                break;

            case InsightSectionType.DomainAnalysis:
                if (section.GetData<DomainAnalysisData>() is { } dom)
                {
                    // Up to ten domains, each shown with an "@" prefix, its contact count, and
                    // total traffic split into inbound and outbound.
                    foreach (DomainAnalysisData.DomainItem d in dom.Domains.Take(10))
                        Item("@" + d.Domain, L("insight.unit.people", d.ContactCount),
                            L("insight.card.totalTimes", d.Total) + " (" + L("insight.contact.inOutCount", d.Inbound, d.Outbound) + ")");
                }

                break;

            case InsightSectionType.RelationshipTrend:
                if (section.GetData<RelationshipTrendData>() is { } trend)
                {
                    // Every contact is listed, showing previous→current counts and a trend word
                    // from TrendMark.
                    foreach (RelationshipTrendData.TrendItem t in trend.Contacts)
                        Item(t.Name ?? t.Email, t.Email, $"{t.PrevCount}→{t.CurrentCount} {TrendMark(t.Trend)}");
                }

                break;

            case InsightSectionType.AutomatedSenderRatio:
                if (section.GetData<AutomatedSenderData>() is { } auto)
                {
                    // The headline and the donut from BuildCharts both show the automated ratio.
                    Headline = Pct(auto.Ratio);
                    HeadlineCaption = L("insight.card.autoMailRatio");
                    Row(L("insight.card.autoMailCount"), FmtCount(auto.AutomatedCount));
                    Row(L("insight.card.totalReceived"), FmtCount(auto.TotalReceived));
                    // Up to five senders. The email is repeated as secondary text only when a name
                    // exists, because otherwise the primary already is the email.
                    foreach (AutomatedSenderData.SenderItem sender in auto.TopAutoSenders.Take(5))
                        Item(sender.Name ?? sender.Email, sender.Name == null ? null : sender.Email, FmtCount(sender.Count));
                }

                break;

            case InsightSectionType.LongestThreads:
                if (section.GetData<LongestThreadsData>() is { } th2)
                {
                    // The stored subject is the list form "**Title** - snippet"; the row gives its title, as the mail list does.
                    foreach (var (t, i) in th2.Threads.Select((t, i) => (t, i)))
                        Item($"{i + 1}. {MailRowDisplay.SplitSubject(t.Subject).Title}", string.Join(", ", t.Participants.Take(3)), FmtTimes(t.MessageCount));
                }
                break;

            case InsightSectionType.UserReadRate:
                if (section.GetData<ReadStatusData>() is { } rsd)
                {
                    // Read totals nest by indentation: read = human + system-only, and human =
                    // in-app + external.
                    int effective = rsd.AppReadCount + rsd.SystemMarkedReadCount + rsd.ExternalReadCount;
                    int human = rsd.AppReadCount + rsd.ExternalReadCount; // user-initiated read (app + external)
                    Row(L("insight.card.readMail"), FmtCount(effective));
                    Row("  " + L("insight.card.humanRead"), FmtCount(human));
                    Row("    " + L("insight.card.appDirectRead"), FmtCount(rsd.AppReadCount));
                    Row("    " + L("insight.card.externalRead"), FmtCount(rsd.ExternalReadCount));
                    Row("  " + L("insight.card.systemOnlyRead"), FmtCount(rsd.SystemMarkedReadCount));
                    Row(L("insight.card.unreadMail"), FmtCount(rsd.UnreadCount));
                    Row(L("insight.card.totalReceived"), FmtCount(rsd.TotalReceived));
                    Row(L("insight.card.totalReadRate"), Pct(rsd.OverallReadRate));
                }
                break;

            case InsightSectionType.ReadRateSummary:
                // 기간 중복 제거 읽기율 — payload 는 Summary 로 한 단계 감싸져 있다.
                if (section.GetData<ReadStatusData>() is { Summary: { } s })
                    BuildReadRateSummary(s);
                break;

            case InsightSectionType.BurningAnalysis:
                if (section.GetData<BurningAnalysisData>() is { } ba)
                {
                    // The burning rate is both the headline and a row.
                    Headline = Pct(ba.BurningRate);
                    HeadlineCaption = L("insight.burning.rateLabel");
                    Row(L("insight.card.totalReceived"), FmtCount(ba.TotalReceived));
                    Row(L("insight.burning.aiAnalyzed"), FmtCount(ba.AiAnalyzedCount));
                    Row(L("insight.burning.count"), FmtCount(ba.BurningCount));
                    Row(L("insight.burning.rate"), Pct(ba.BurningRate));
                    // The read breakdown appears only when there is burning mail, matching the bar
                    // condition in BuildCharts.
                    if (ba.BurningCount > 0)
                    {
                        Row(L("insight.burning.readRateTitle"), $"{ba.BurningReadRate * 100:0}% ({ba.BurningReadCount}/{ba.BurningCount})");
                        Row("  " + L("insight.burning.read", ba.BurningReadCount) + " · " + L("insight.burning.unread", ba.BurningUnreadCount), string.Empty);
                    }
                }
                break;

            case InsightSectionType.AiReplySuggestion:
                if (section.GetData<AIReplySuggestionData>() is { } ars)
                {
                    Row(L("insight.card.totalReceived"), FmtCount(ars.TotalReceived));
                    Row(L("insight.burning.aiAnalyzed"), FmtCount(ars.AiAnalyzedCount));
                    // The suggested count carries its suggestion rate in brackets, and the
                    // execution rows appear only when there is at least one suggestion.
                    Row(L("insight.ai.replySuggested"), FmtCount(ars.SuggestedCount) + " (" + Pct(ars.SuggestedRate) + ")");
                    if (ars.SuggestedCount > 0)
                    {
                        Row(L("insight.ai.executionRate"), $"{ars.CompletedRate * 100:0}%");
                        Row("  " + L("insight.ai.replySent", ars.CompletedCount) + " · " + L("insight.ai.replyPending", ars.PendingCount), string.Empty);
                    }
                }
                break;

            case InsightSectionType.AiForwardSuggestion:
                if (section.GetData<AIForwardSuggestionData>() is { } afs)
                {
                    Row(L("insight.card.totalReceived"), FmtCount(afs.TotalReceived));
                    Row(L("insight.burning.aiAnalyzed"), FmtCount(afs.AiAnalyzedCount));
                    // Same layout as the reply suggestion rows, using the forward keys and counts.
                    Row(L("insight.ai.forwardSuggested"), FmtCount(afs.SuggestedCount) + " (" + Pct(afs.SuggestedRate) + ")");
                    if (afs.SuggestedCount > 0)
                    {
                        Row(L("insight.ai.executionRate"), $"{afs.CompletedRate * 100:0}%");
                        Row("  " + L("insight.ai.forwardSent", afs.CompletedCount) + " · " + L("insight.ai.forwardPending", afs.PendingCount), string.Empty);
                    }
                }
                break;

            case InsightSectionType.WorkflowDependency:
                if (section.GetData<WorkflowDependencyData>() is { } wd)
                {
                    // Per-action-type rows when the breakdown is present; otherwise the overall ratio.
                    if (wd.Breakdown is { Count: > 0 } by)
                    {
                        foreach (WorkflowDependencyData.ActionBreakdown b in by)
                        {
                            // User actions combine in-app and externally attributed actions. For
                            // example, 4 in-app + 2 external against 6 by workflow shows "6 / 6".
                            int userActions = b.UserCount + b.UnattributedCount;
                            Row(ActionTypeLabel(b.ActionType),
                                $"{L("insight.card.sourceUser")} {FmtCount(userActions)} / {L("insight.card.sourceWorkflow")} {FmtCount(b.WorkflowCount)}");
                            // The indented in-app/external split row is added only when at least
                            // one user action exists.
                            if (b.UserCount > 0 || b.UnattributedCount > 0)
                                Row($"  {L("insight.card.sourceUserInApp")} {b.UserCount} · {L("insight.card.sourceUserExternal")} {b.UnattributedCount}", $"{L("insight.card.totalAll")} {b.Total}");
                        }
                    }
                    else
                    {
                        // Without a breakdown, the overall ratio becomes the headline, and the
                        // chart side draws it as a donut.
                        Headline = Pct(wd.Ratio);
                        HeadlineCaption = L("insight.card.unknown");
                        Row(L("insight.card.workflowOnly"), FmtCount(wd.WorkflowOnlyCount));
                        Row(L("insight.card.totalAutoProcessed"), FmtCount(wd.TotalProcessed));
                    }
                }
                break;

            case InsightSectionType.ReadTimePattern:
                if (section.GetData<ReadTimePatternData>() is { } rtp)
                {
                    // Each read source shows its busiest day and hour, with its count in brackets.
                    Row(L("insight.card.appDirectRead"), $"{L("insight.card.dayFormat", rtp.AppReadPattern.BusiestDay)} · {L("insight.card.hourFormat", rtp.AppReadPattern.BusiestHour)} ({rtp.AppReadPattern.Count})");
                    Row(L("insight.card.systemOnlyRead"), $"{L("insight.card.dayFormat", rtp.SystemMarkedPattern.BusiestDay)} · {L("insight.card.hourFormat", rtp.SystemMarkedPattern.BusiestHour)} ({rtp.SystemMarkedPattern.Count})");
                    // Latency rows appear only when the payload has a latency block. The
                    // measured-count row also needs at least one measurement.
                    if (rtp.Latency is { } lat)
                    {
                        Row(L("insight.card.avgDelay"), FmtHoursMinutes((int)lat.AvgMinutes));
                        Row($"  {L("insight.card.within1h")} / {L("insight.card.within4h")} / {L("insight.card.within24h")} / {L("insight.card.over24h")}", $"{lat.Within1h * 100:0}% / {lat.Within4h * 100:0}% / {lat.Within24h * 100:0}% / {lat.Over24h * 100:0}%");
                        if (lat.TotalMeasured > 0) Row("  " + L("insight.card.measuredCount", lat.TotalMeasured), string.Empty);
                    }
                }
                break;

            case InsightSectionType.RecipientGroupOutbound:
                if (section.GetData<RecipientGroupOutboundData>() is { } go)
                {
                    // The multi-recipient ratio is shown with one decimal. For example, 0.256 is
                    // shown as "25.6%".
                    Row(L("insight.group.multiRecipient"), $"{FmtCount(go.MultiRecipientCount)} ({go.MultiRecipientRatio * 100:0.0}%)");
                    Row(L("insight.group.avgRecipients"), L("insight.unit.people", go.AvgRecipients.ToString("0.0", CultureInfo.InvariantCulture)));
                    Row(L("insight.group.ccUsage"), FmtCount(go.CcUsageCount));
                    Row(L("insight.group.bccUsage"), FmtCount(go.BccUsageCount));
                    // Up to three groups and then up to three pairs are listed, with members
                    // written by FormatMember.
                    foreach (RecipientGroup g in go.TopGroups.Take(3))
                        Item(string.Join(", ", g.Members.Select(FormatMember)), L("insight.unit.people", g.Members.Count), FmtCount(g.EmailCount));
                    foreach (RecipientPair p in go.TopPairs.Take(3))
                        Item($"{FormatMember(p.Member1)}, {FormatMember(p.Member2)}", null, FmtCount(p.EmailCount));
                }
                break;

            case InsightSectionType.RecipientGroupInbound:
                if (section.GetData<RecipientGroupInboundData>() is { } gi)
                {
                    Row(L("insight.card.coReceivedMail"), $"{FmtCount(gi.MultiRecipientCount)} ({gi.MultiRecipientRatio * 100:0.0}%)");
                    foreach (RecipientGroup g in gi.TopGroups.Take(3))
                        Item(string.Join(", ", g.Members.Select(FormatMember)), L("insight.unit.people", g.Members.Count), FmtCount(g.EmailCount));
                    foreach (RecipientPair p in gi.TopPairs.Take(3))
                        Item($"{FormatMember(p.Member1)}, {FormatMember(p.Member2)}", null, FmtCount(p.EmailCount));
                    // A known-groups row is added only when at least one known contact group
                    // exists.
                    if (gi.KnownContactGroups.Count > 0) Row(L("insight.card.canvasGroupRec"), L("insight.card.groupCount", gi.KnownContactGroups.Count));
                }
                break;

            case InsightSectionType.RecipientGroupShared:
                if (section.GetData<RecipientGroupSharedData>() is { } gsh)
                {
                    // Up to five people who forwarded to the user come first, then up to five
                    // forward targets. The email is added to the secondary text only when a name
                    // exists.
                    foreach (ForwardContactSummary c in gsh.TopForwarders.Take(5))
                        Item(c.Name ?? c.Email, L("insight.card.topForwardedToMe") + " · " + (c.Name == null ? string.Empty : c.Email), FmtCount(c.Count));
                    foreach (ForwardContactSummary c in gsh.TopForwardTargets.Take(5))
                        Item(c.Name ?? c.Email, L("insight.card.topForwardedByMe") + " · " + (c.Name == null ? string.Empty : c.Email), FmtCount(c.Count));
                }
                break;

            case InsightSectionType.NetworkGroupRecommendation:
                if (section.GetData<NetworkGroupRecommendationData>() is { } ngr)
                {
                    // Up to ten recommendations. The related subject is appended to the reason
                    // only when it is non-empty.
                    foreach (NetworkGroupRecommendationData.GroupRecommendation rec in ngr.Recommendations.Take(10))
                        Item(string.Join(", ", rec.Members.Select(FormatMember)),
                            string.IsNullOrEmpty(rec.RelatedSubject) ? rec.Reason : rec.Reason + " · " + rec.RelatedSubject,
                            FmtCount(rec.Count));
                }
                break;

            case InsightSectionType.AgentChatActivity:
                if (section.GetData<AgentChatActivityData>() is { } act)
                {
                    // Rows starting with "# " act as group headers with empty values. Indented
                    // rows below belong to that group.
                    Row("# " + L("insight.card.agentChat.group.chat"), string.Empty);
                    // Missing chat counts are shown as 0.
                    Row("  " + L("insight.card.agentChat.chatsCreated"), FmtCount(act.ChatsCreated ?? 0));
                    Row("  " + L("insight.card.agentChat.chatsDeleted"), FmtCount(act.ChatsDeleted ?? 0));
                    Row("# " + L("insight.card.agentChat.group.session"), string.Empty);
                    Row("  " + L("insight.card.agentChat.sessionCount"), FmtCount(act.SessionCount));
                    Row("  " + L("insight.card.agentChat.avgSessionsPerChat"), FmtAvgSessions(act.AvgSessionsPerChat));
                    Row("  " + L("insight.card.agentChat.avgDuration"), FmtDuration(act.AvgDurationMs));
                    // The average message count is written with invariant culture and no unit.
                    Row("  " + L("insight.card.agentChat.avgMessages"), act.AvgMessageCount.ToString(CultureInfo.InvariantCulture));
                    Row("# " + L("insight.card.agentChat.group.result"), string.Empty);
                    Row("  " + L("insight.card.agentChat.workflowsCreated"), FmtCount(act.WorkflowsCreated));
                    // The tools list is numbered from 1 and is not capped.
                    foreach (var (t, i) in act.TopTools.Select((t, i) => (t, i)))
                        Item($"{i + 1}. {t.Name}", null, FmtCount(t.Count));
                }
                break;

            case InsightSectionType.WorkflowActivity:
                if (section.GetData<WorkflowActivityData>() is { } watc)
                {
                    Row(L("insight.card.workflowActivity.createdInPeriod"), FmtCount(watc.CreatedCount));
                    Row("  " + L("insight.card.workflowActivity.sourceChat") + " · " + L("insight.card.workflowActivity.sourceManual"), $"{watc.CreatedByChat} · {watc.CreatedByManual}");
                    Row(L("insight.card.workflowActivity.activeInPeriod"), FmtCount(watc.ActiveCount));
                    Row("  " + L("insight.card.workflowActivity.sourceChat") + " · " + L("insight.card.workflowActivity.sourceManual"), $"{watc.ActiveByChat} · {watc.ActiveByManual}");
                    // At most ten workflows become detail rows, which also decides
                    // HasWorkflowRows.
                    foreach (var w in watc.Workflows.Take(10))
                        WorkflowRows.Add(new WorkflowDetailRow(w));
                }
                break;
        }
    }

    /// <summary>
    /// 기간 중복 제거 읽기율(read_rate_summary) — 자동 vs 사람, 베스트/워스트 항목(카테고리·요일·시간블록).
    /// 자동/사람은 한 수신 행을 정확히 한쪽에만 나누는 상호배타 분류.
    /// </summary>
    private void BuildReadRateSummary(ReadStatusData.ReadRateSummary s)
    {
        // 자동 vs 사람 — 한 수신 행이 정확히 한쪽에만 속해 합산(auto+human)은 전체와 일치.
        ProgressRows.Add(new ProgressRow(L("insight.card.autoMail"), s.AutoReadRate, $"{s.AutoReadRate * 100:0}% ({s.AutoCount})", Alpha(ChartOrange, 0.5)));
        ProgressRows.Add(new ProgressRow(L("insight.card.humanMail"), s.HumanReadRate, $"{s.HumanReadRate * 100:0}% ({s.HumanCount})", Alpha(ChartBlue, 0.5)));
        // One best/worst row per axis. A missing side is shown as "-" by FormatAxis.
        AddBestWorst(L("insight.axis.category"), s.BestCategory, s.WorstCategory);
        AddBestWorst(L("insight.axis.weekday"), s.BestWeekday, s.WorstWeekday);
        AddBestWorst(L("insight.axis.hourBlock"), s.BestHourBlock, s.WorstHourBlock);
    }

    private void AddBestWorst(string axis, ReadStatusData.AxisItem? best, ReadStatusData.AxisItem? worst) =>
        BestWorstRows.Add(new BestWorstRow(axis, L("insight.summary.bestRead") + ": " + FormatAxis(best), L("insight.summary.worstRead") + ": " + FormatAxis(worst)));

    /// <summary>액션 종류별 사람/워크플로우 비율 스택 막대 + 범례.</summary>
    private void BuildWorkflowDependencyCharts(IReadOnlyList<WorkflowDependencyData.ActionBreakdown> breakdown)
    {
        // One stacked bar per action type. The segments are in-app user, external user when
        // non-zero, then workflow.
        foreach (WorkflowDependencyData.ActionBreakdown b in breakdown)
        {
            // 스택 너비는 각 열의 Total 기준(0~100%) — 열 안에서 사람/워크플로우 비중이 보인다.
            var segments = new List<ChartSegment> { new(b.UserCount, Alpha(ChartBlue, 0.6)) };
            if (b.UnattributedCount > 0)
                segments.Add(new(b.UnattributedCount, Alpha(ChartBlue, 0.25))); // 외부(웹 직접 등) = 같은 "사람" 계열 낮은 채움
            segments.Add(new(b.WorkflowCount, Alpha(ChartOrange, 0.6)));
            // The bar total is clamped to at least 1, so a zero-total action type still gets a
            // usable bar.
            DependencyBars.Add(new(
                $"{ActionTypeLabel(b.ActionType)} · {L("insight.card.totalAll")} {b.Total}",
                segments,
                Math.Max(b.Total, 1)));
        }
        // These three legend entries are always added, whether or not any breakdown had external
        // actions. Because they go into ProgressLegend, HasProgressLegend becomes true.
        ProgressLegend.Add(new(L("insight.card.sourceUser") + " (" + L("insight.card.sourceUserInApp") + ")", Alpha(ChartBlue, 0.6)));
        ProgressLegend.Add(new(L("insight.card.sourceUser") + " (" + L("insight.card.sourceUserExternal") + ")", Alpha(ChartBlue, 0.25)));
        ProgressLegend.Add(new(L("insight.card.sourceWorkflow"), Alpha(ChartOrange, 0.6)));
    }

    /// <summary>총 발신 / 답장 / 새 메일 + per-contact rows.</summary>
    private void BuildReplyIntensity(InsightSection section)
    {
        // Preferred: the richer payload with per-contact rows.
        if (section.GetData<MailActivityTrendData>() is { } t && (t.TotalSent > 0 || t.Contacts.Count > 0))
        {
            // Sent total, reply and new-mail counts are rows. Up to ten contacts become items
            // showing reply/new-mail counts.
            Row(L("insight.card.totalSent"), FmtCount(t.TotalSent));
            Row(L("insight.activity.reply"), FmtCount(t.ReplyCount));
            Row(L("insight.activity.newMail"), FmtCount(t.NewMailCount));

            foreach (MailActivityTrendData.ContactTrend c in t.Contacts.Take(10))
                Item(c.Name ?? c.Email, c.Email, $"{c.ReplyCount}/{c.NewMailCount}");
        }
        // Fallback: the per-contact trend only.
        else if (section.GetData<ReplyIntensityData>() is { } ri)
        {
            // The fallback payload lists every contact with previous→current counts and no trend
            // word.
            foreach (ReplyIntensityData.TrendItem c in ri.Contacts)
                Item(c.Name ?? c.Email, c.Email, $"{c.PrevCount}→{c.CurrentCount}");
        }
    }

    /// <summary>
    /// The sign picks the arrow, and the magnitude becomes a whole percent. For example, 0.123
    /// gives "↑12%" and -0.05 gives "↓5%". Zero counts as up.
    /// </summary>
    private static string DeltaArrow(double d) => $"{(d >= 0 ? "↑" : "↓")}{Math.Abs(d * 100):0}%";
    /// <summary>
    /// Any trend string other than the two recognised values is labelled as unchanged.
    /// </summary>
    private static string TrendMark(string trend) => trend switch
    {
        "increasing" => L("insight.card.trendIncrease"),
        "decreasing" => L("insight.card.trendDecrease"),
        _ => L("insight.card.trendSame"),
    };
    /// <summary>
    /// Known action types get localized labels. Any other type string is shown as it is.
    /// </summary>
    private static string ActionTypeLabel(string type) => type switch
    {
        "read" => L("insight.card.actionRead"),
        "archive" => L("insight.card.actionOrganize"),
        "sent" => L("insight.card.actionSend"),
        "flag" => L("insight.card.actionFlag"),
        _ => type,
    };

    /// <summary>평균 N회 / 세션 없음(0·null) 시 "—".</summary>
    private static string FmtAvgSessions(double? value) =>
        value is > 0 ? $"{value:0.0}{L("insight.card.agentChat.unitTimes")}" : "—";
    /// <summary>ms → "N분 N초" / "N초"; 0 이하면 "—".</summary>
    private static string FmtDuration(int ms)
    {
        // Zero or negative durations are shown as a dash. A positive value under one second is
        // shown as 0 seconds, because secs truncates.
        if (ms <= 0) return "—";
        int secs = ms / 1000;
        if (secs < 60) return $"{secs}{L("insight.card.agentChat.unitSecond")}";
        // Seconds split into minutes and seconds. For example, 125000 ms gives 125 s, shown as 2
        // min 5 s. Exactly 60000 ms is shown as 1 minute with no seconds part.
        int m = secs / 60, s = secs % 60;
        return s == 0 ? $"{m}{L("insight.card.agentChat.unitMinute")}" : $"{m}{L("insight.card.agentChat.unitMinute")} {s}{L("insight.card.agentChat.unitSecond")}";
    }

    /// <summary>Whole-minute precision — hours only once a whole hour or more is reached.</summary>
    private static string FmtHoursMinutes(int totalMinutes)
    {
        // Integer division splits the total. For example, 135 gives 2 hours 15 minutes, while 45
        // has zero hours and uses the minutes-only template.
        int hours = totalMinutes / 60;
        int minutes = totalMinutes % 60;
        return hours <= 0
            ? L("insight.card.minutes", minutes)
            : L("insight.card.hoursMinutes", hours, minutes);
    }
    #endregion
}
