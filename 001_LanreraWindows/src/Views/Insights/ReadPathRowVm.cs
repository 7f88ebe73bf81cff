/*
 * Converts read-path and cross-table insight records into view models whose properties are
 * precomputed strings, counts and ARGB colors. ReadPathRowVm takes one ReadPathRow plus a list
 * position. Its constructor derives the read rate, four path shares, the latency distribution and
 * the peak-time pattern, and uses the position to pick an account color. CrossTableGroup splits
 * one CrossTableData into five CrossTableSection tables, and each maps its CrossRow list to
 * CrossRowVm rows. CrossRowVm formats counts and rates, localizes row label keys and colors rates
 * by fixed thresholds. The label properties look up localized text on each read; every other value
 * is fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.Views.Insights;

/// <summary>已读路径卡（对标 macOS ReadPathCardView + ReadPathRow）。</summary>
public sealed class ReadPathRowVm
{
    public string Email { get; }
    public int TotalReceived { get; }
    public double ReadRate { get; }
    public bool ReadRateLow { get; }
    public string ReadRateText { get; }
    public string ReadCountText { get; }
    public string TotalText { get; }
    public IReadOnlyList<PathCountItem> PathItems { get; }
    public IReadOnlyList<Lanrera.Windows.Views.Insights.Charts.DistributionCell> LatencyStats { get; }
    public string ReadLatencyLabel => InsightLocalizer.L("insight.card.avgDelay");

    // 对齐 macOS：延迟分段复用读取路径分段渲染，按账号色替代 AI 紫色。
    public uint AccountArgb { get; }
    public uint AccountBarArgb { get; }
    public IReadOnlyList<Lanrera.Windows.Views.Insights.Charts.ChartSegment> PathSegments { get; }
    public IReadOnlyList<string> PathCounts { get; }

    public bool HasLatency { get; }
    public string LatencyAvgText { get; }
    public string LatencyDistText { get; }
    public string WeekdayLabel => InsightLocalizer.L("insight.card.weekday");
    public string HourLabel => InsightLocalizer.L("insight.card.hour");
    public string PatternWeekdayText { get; }
    public string PatternHourText { get; }
    public string PatternCountText { get; }
    public string LatencyMeasuredText { get; }
    public bool HasPattern { get; }
    public string PatternText { get; }
    private static readonly string[] ShortDayKeys =
    [
        "wf.module.trigger.dayShort.sun", "wf.module.trigger.dayShort.mon", "wf.module.trigger.dayShort.tue",
        "wf.module.trigger.dayShort.wed", "wf.module.trigger.dayShort.thu", "wf.module.trigger.dayShort.fri",
        "wf.module.trigger.dayShort.sat",
    ];

    /// <summary>
    /// Without a position, the row takes index 0 and so the first account palette color.
    /// </summary>
    public ReadPathRowVm(Lanrera.Windows.Insights.ReadPathRow r) : this(r, 0) { }

    public ReadPathRowVm(Lanrera.Windows.Insights.ReadPathRow r, int index)
    {
        Email = r.Email;
        TotalReceived = r.TotalReceived;
        // Three read paths are summed: app read, system marked and external read. UnreadCount
        // stays out of the read total.
        var totalRead = r.AppReadCount + r.SystemMarkedCount + r.ExternalReadCount;
        // A zero TotalReceived gives a rate of 0 instead of dividing by zero. Example: 30 app + 10
        // system + 5 external out of 100 received gives 0.45.
        var rate = r.TotalReceived > 0 ? (double)totalRead / r.TotalReceived : 0;
        // The low flag is strict: 0.45 is low, while exactly 0.5 is not.
        ReadRate = rate; ReadRateLow = rate < 0.5;
        ReadRateText = InsightDrilldownViewModel.Pct(rate);
        // For the example above this reads "(45/100)".
        ReadCountText = $"({totalRead}/{r.TotalReceived})";
        TotalText = lpr("insight.unit.count", r.TotalReceived);
        var acctPalette = InsightDrilldownViewModel.AcctPalette();
        // The modulo wraps the position around the palette. With a five-color palette, index 7
        // picks entry 2.
        AccountArgb = acctPalette[index % acctPalette.Count];
        AccountBarArgb = InsightDrilldownViewModel.Alpha(AccountArgb, 0.6);
        // The four colors are indexed by position 0–3 as app read, system marked, external and
        // unread. PathSegments, PathCounts, PathItems and Legend all rely on that order.
        var pc = PathColors();
        PathSegments = new List<Lanrera.Windows.Views.Insights.Charts.ChartSegment>
        {
            new(r.AppReadCount, pc[0], null), new(r.SystemMarkedCount, pc[1], null),
            new(r.ExternalReadCount, pc[2], null), new(r.UnreadCount, pc[3], null),
        };
        PathCounts = new List<string>
        {
            $"{lpr("insight.card.appDirectRead")} {r.AppReadCount} {Pct(r.AppReadCount)}",
            $"{lpr("insight.card.systemOnlyRead")} {r.SystemMarkedCount} {Pct(r.SystemMarkedCount)}",
            $"{lpr("insight.card.untracked")} {r.ExternalReadCount} {Pct(r.ExternalReadCount)}",
            $"{lpr("insight.card.unreadMail")} {r.UnreadCount} {Pct(r.UnreadCount)}",
        };
        // Counts are formatted with the invariant culture, so digits do not follow the user's
        // locale here.
        PathItems = new List<PathCountItem>
        {
            new(pc[0], r.AppReadCount.ToString(CultureInfo.InvariantCulture), Pct(r.AppReadCount)),
            new(pc[1], r.SystemMarkedCount.ToString(CultureInfo.InvariantCulture), Pct(r.SystemMarkedCount)),
            new(pc[2], r.ExternalReadCount.ToString(CultureInfo.InvariantCulture), Pct(r.ExternalReadCount)),
            new(pc[3], r.UnreadCount.ToString(CultureInfo.InvariantCulture), Pct(r.UnreadCount)),
        };
        // Latency texts below are built even when nothing was measured; HasLatency is what tells
        // the view whether to show them.
        HasLatency = r.LatencyMeasured > 0;
        LatencyAvgText = InsightDrilldownViewModel.FmtMinutes(r.LatencyAvgMinutes);
        // The latency fields are treated as fractions and scaled by 100, then rounded with no
        // decimals. For example, 0.347 becomes "35%".
        LatencyDistText = $"{lpr("insight.card.within1h")} {r.LatencyWithin1h * 100:0}%  ·  " +
                          $"{lpr("insight.card.within4h")} {r.LatencyWithin4h * 100:0}%  ·  " +
                          $"{lpr("insight.card.within24h")} {r.LatencyWithin24h * 100:0}%  ·  " +
                          $"{lpr("insight.card.over24h")} {r.LatencyOver24h * 100:0}%";
        LatencyStats = new List<Lanrera.Windows.Views.Insights.Charts.DistributionCell>
        {
            new($"{r.LatencyWithin1h * 100:0}%", lpr("insight.card.within1h")),
            new($"{r.LatencyWithin4h * 100:0}%", lpr("insight.card.within4h")),
            new($"{r.LatencyWithin24h * 100:0}%", lpr("insight.card.within24h")),
            new($"{r.LatencyOver24h * 100:0}%", lpr("insight.card.over24h")),
        };
        LatencyMeasuredText = lpr("insight.card.measuredCount", r.LatencyMeasured);
        // As with latency, the pattern strings are always built, and HasPattern gates their
        // display on there being at least one app read event.
        HasPattern = r.AppReadEventCount > 0;
        // An out-of-range PeakWeekday is clamped instead of throwing. For example, 9 maps to index
        // 6 (the "sat" key) and -1 maps to index 0 (the "sun" key).
        var wd = lpr(ShortDayKeys[Math.Clamp(r.PeakWeekday, 0, 6)]);
        PatternWeekdayText = lpr("insight.card.dayFormat", wd);
        PatternHourText = lpr("insight.card.hourFormat", r.PeakHour);
        PatternCountText = lpr("insight.unit.count", r.AppReadEventCount);
        // The weekday and hour captions are looked up again here instead of reusing WeekdayLabel
        // and HourLabel; the resulting text is the same.
        PatternText = $"{lpr("insight.card.weekday")} {PatternWeekdayText}  ·  {lpr("insight.card.hour")} {PatternHourText}  ·  {PatternCountText}";
    }

    /// <summary>
    /// Share of TotalReceived, rounded to whole percent. For example, Pct(25) with 100 received
    /// gives "(25%)". When nothing was received it returns "(0%)" for any count.
    /// </summary>
    private string Pct(int c) => TotalReceived > 0 ? $"({(double)c / TotalReceived * 100:0}%)" : "(0%)";
    /// <summary>
    /// Forwards a key and optional format arguments to InsightDrilldownViewModel.L. The cross-table
    /// classes below call L directly or use InsightLocalizer.
    /// </summary>
    internal static string lpr(string k, params object[] args) => InsightDrilldownViewModel.L(k, args);

    // macOS 路径色：已读=SystemGreen 60%，关联=#2666D9 40%，计算=#7333CC 40%，普通邮件保持 secondary 20%。
    internal static uint[] PathColors()
    {
        // Each base color comes from a named theme token, with a fixed RGB value passed as the
        // second argument.
        var g = InsightDrilldownViewModel.Tok("LanreraSuccess", InsightDrilldownViewModel.Rgb(0x33C759));
        var assoc = InsightDrilldownViewModel.Tok("LanreraNav.Network.Base", InsightDrilldownViewModel.Rgb(0x2666D9));
        var comp = InsightDrilldownViewModel.Tok("LanreraNav.Calendar.Base", InsightDrilldownViewModel.Rgb(0x7333CC));
        // Array order here defines the path order used everywhere else. The first three get 60%,
        // 40% and 40% alpha, and the unread slot uses a secondary tint at 20%.
        return new[] { InsightDrilldownViewModel.Alpha(g, 0.6), InsightDrilldownViewModel.Alpha(assoc, 0.4),
                       InsightDrilldownViewModel.Alpha(comp, 0.4), InsightDrilldownViewModel.SecondaryTint(0.2) };
    }
    /// <summary>
    /// Builds the shared chart legend from the same PathColors order, so legend swatches line up
    /// with the row segments.
    /// </summary>
    internal static IReadOnlyList<Lanrera.Windows.Views.Insights.Charts.LegendEntry> Legend()
    {
        var c = PathColors();
        return new List<Lanrera.Windows.Views.Insights.Charts.LegendEntry>
        {
            new(InsightLocalizer.L("insight.card.appDirectRead"), c[0]), new(InsightLocalizer.L("insight.card.systemOnlyRead"), c[1]),
            new(InsightLocalizer.L("insight.card.untracked"), c[2]), new(InsightLocalizer.L("insight.card.unreadMail"), c[3]),
        };
    }
}

/// <summary>路径色块一行：色块 + 次数 + 占比。</summary>
public sealed record PathCountItem(uint DotArgb, string CountText, string PercentText);

/// <summary>交叉分析分组：按账号分组的一组交叉表。</summary>
public sealed class CrossTableGroup
{
    public string Title { get; }
    public IReadOnlyList<CrossTableSection> Sections { get; }
    public bool IsAllAccounts { get; }
    /// <summary>
    /// Defaults to a per-account group by passing false for isAllAccounts.
    /// </summary>
    public CrossTableGroup(string title, Lanrera.Windows.Insights.CrossTableData data) : this(title, data, false) { }
    /// <summary>
    /// Builds five sections in a fixed order: category, read status, sender type, hour block and
    /// weekday. Only the read-status section passes true for hideReadRate. Each section gets its
    /// own first-column header text.
    /// </summary>
    public CrossTableGroup(string title, Lanrera.Windows.Insights.CrossTableData data, bool isAllAccounts)
    {
        Title = title;
        IsAllAccounts = isAllAccounts;
        // 行键在视图端本地化（CrossRowVm.ResolveLabel）。
        Sections = new List<CrossTableSection>
        {
            new(InsightDrilldownViewModel.L("insight.axis.category"), data.ByCategory, false, InsightDrilldownViewModel.L("insight.cross.category")),
            new(InsightDrilldownViewModel.L("insight.axis.readStatus"), data.ByReadStatus, true, InsightDrilldownViewModel.L("insight.cross.status")),
            new(InsightDrilldownViewModel.L("insight.axis.senderType"), data.BySenderType, false, InsightDrilldownViewModel.L("insight.axis.senderType")),
            new(InsightDrilldownViewModel.L("insight.axis.hourBlock"), data.ByHourBlock, false, InsightDrilldownViewModel.L("insight.table.timeSlot")),
            new(InsightDrilldownViewModel.L("insight.axis.weekday"), data.ByWeekday, false, InsightDrilldownViewModel.L("insight.axis.weekday")),
        };
    }
}

/// <summary>交叉分析一张表 VM（对标 macOS CrossTableCardView）。</summary>
public sealed class CrossTableSection
{
    public string Title { get; }
    public IReadOnlyList<CrossRowVm> Rows { get; }
    // macOS 列头：分组(首列) / 收件 / 已读 / 已读率 / 发件 / 总计 / 占比 / 烧脑。
    public string ColFirstLabel { get; }
    public string ColDivisionLabel => InsightLocalizer.L("insight.table.division");
    public string ColReceivedLabel => InsightLocalizer.L("insight.table.inbox");
    public string ColReadLabel => InsightLocalizer.L("insight.table.readCount");
    public string ColReadRateLabel => InsightLocalizer.L("insight.table.readRate");
    public string ColSentLabel => InsightLocalizer.L("insight.table.outbox");
    public string ColTotalLabel => InsightLocalizer.L("insight.table.total");
    public string ColShareLabel => InsightLocalizer.L("insight.table.shareOfTotal");
    public string ColBurningLabel => InsightLocalizer.L("insight.burning.short");
    // 占今日烧脑邮件的比例（在 AI 分析邮件里的占比），与已读率（烧脑笔数里已读的比例）并列。
    public string ColBurningRatioLabel => InsightLocalizer.L("insight.burning.ratioShort");
    public string ColBurningReadLabel => InsightLocalizer.L("insight.burning.readShort");
    public string ColBurningReadRateLabel => InsightLocalizer.L("insight.burning.readRateShort");
    /// <summary>
    /// Falls back to the generic division header when no first-column label is given.
    /// </summary>
    public CrossTableSection(string title, IReadOnlyList<Lanrera.Windows.Insights.CrossRow> rows, bool hideReadRate)
        : this(title, rows, hideReadRate, InsightLocalizer.L("insight.table.division")) { }
    public CrossTableSection(string title, IReadOnlyList<Lanrera.Windows.Insights.CrossRow> rows, bool hideReadRate, string firstColumnLabel)
    {
        Title = title;
        ColFirstLabel = firstColumnLabel;
        // Rows are built with the two-argument CrossRowVm constructor, so their burning inputs are
        // all zero and every burning column shows "-".
        Rows = rows.Select(r => new CrossRowVm(r, hideReadRate)).ToList();
    }
}
public sealed class CrossRowVm
{
    public string Label { get; }
    public int Received { get; }
    public int Sent { get; }
    public int Total { get; }
    public string ReadCountText { get; }
    public string ReadRateText { get; }
    public string ShareText { get; }
    public uint ReadRateArgb { get; }
    public bool ReadCountDim { get; }
    public string BurningCountText { get; }
    public string BurningRatioText { get; }
    public string BurningReadText { get; }
    public string BurningReadRateText { get; }
    public bool HasBurning { get; }
    public uint BurningReadRateArgb { get; }
    /// <summary>
    /// Passes zero for the analyzed, burning and burning-read counts, which turns every burning
    /// text into "-" and HasBurning into false.
    /// </summary>
    public CrossRowVm(Lanrera.Windows.Insights.CrossRow r, bool hideReadRate) : this(r, hideReadRate, 0, 0, 0) { }
    public CrossRowVm(Lanrera.Windows.Insights.CrossRow r, bool hideReadRate, int aiAnalyzed, int burning, int burningRead)
    {
        Label = ResolveLabel(r.LabelKey);
        // Total counts both directions, received plus sent.
        Received = r.Received; Sent = r.Sent; Total = r.Received + r.Sent;
        // When the read rate is hidden, the read count is also replaced by "-" and flagged dim.
        ReadCountText = hideReadRate ? "-" : r.ReadCount.ToString(CultureInfo.InvariantCulture);
        ReadCountDim = hideReadRate;
        // The rate uses received mail only, since sent mail has no read state; zero received gives
        // 0.
        var rate = r.Received > 0 ? (double)r.ReadCount / r.Received : 0;
        // The text shows "-" for two separate cases: the column is hidden, or nothing was
        // received. For example, 7 read of 10 received gives "70%".
        ReadRateText = hideReadRate ? "-" : r.Received > 0 ? $"{rate * 100:0}%" : "-";
        // Hidden rates get the secondary label color instead of a threshold color.
        ReadRateArgb = hideReadRate ? Res("LanreraSystemSecondaryLabelBrush") : ReadColor(rate);
        // Ratio is treated as a fraction. For example, 0.123 shows as "12%".
        ShareText = $"{r.Ratio * 100:0}%";
        HasBurning = burning > 0;
        BurningCountText = burning > 0 ? burning.ToString(CultureInfo.InvariantCulture) : "-";
        // Burning share of AI-analyzed mail. For example, 3 burning out of 20 analyzed gives
        // "15%". A zero in either count gives "-", which avoids a division by zero.
        BurningRatioText = burning > 0 && aiAnalyzed > 0 ? $"{(double)burning / aiAnalyzed * 100:0}%" : "-";
        BurningReadText = burning > 0 ? burningRead.ToString(CultureInfo.InvariantCulture) : "-";
        // For example, 2 read of 3 burning gives "67%".
        BurningReadRateText = hideReadRate ? "-" : burning > 0 ? $"{(double)burningRead / burning * 100:0}%" : "-";
        // Checking for burning == 0 before dividing keeps ReadColor from receiving NaN. Hidden or
        // empty rows get the secondary color.
        BurningReadRateArgb = hideReadRate || burning == 0 ? Res("LanreraSystemSecondaryLabelBrush") : ReadColor((double)burningRead / burning);
    }
    // 对齐 mac CrossTableCardView.rateColor：≥0.8 绿，≥0.5 橙，<0.5 红。
    private static uint ReadColor(double rate) =>
        rate >= 0.8 ? Res("LanreraSystemGreenBrush") : rate >= 0.5 ? Res("LanreraSystemOrangeBrush") : Res("LanreraSystemRedBrush");
    /// <summary>
    /// A missing theme token resolves to opaque mid-gray (0xFF808080).
    /// </summary>
    private static uint Res(string key) => Lanrera.Windows.ViewModels.ThemeTokens.Color(key, 0xFF808080u);

    /// <summary>
    /// Row label keys are either plain localization keys or encoded keys that carry arguments.
    /// Anything unrecognized is shown as the raw key.
    /// </summary>
    private static string ResolveLabel(string key)
    {
        // Hour-range keys carry their bounds after pipes. For example,
        // "insight.time.hourRange|9|12" splits into three parts and is localized with "9" and
        // "12". Any other part count returns the key unchanged.
        if (key.StartsWith("insight.time.hourRange|", StringComparison.Ordinal))
        {
            var p = key.Split('|');
            return p.Length == 3 ? InsightLocalizer.L("insight.time.hourRange", p[1], p[2]) : key;
        }
        // The numeric suffix maps onto DayOfWeek, where 0 is Sunday. For example,
        // "insight.weekday.3" gives Wednesday, while "insight.weekday.7" fails the range check and
        // falls through to the switch, which returns it raw.
        if (key.StartsWith("insight.weekday.", StringComparison.Ordinal)
            && int.TryParse(key.AsSpan("insight.weekday.".Length), out var weekday)
            && weekday is >= 0 and <= 6)
        {
            return DrilldownLabels.Weekday((DayOfWeek)weekday);
        }
        // Only the listed keys are localized; any other key, including unknown categories, is
        // displayed as-is.
        return key switch
        {
            "insight.cross.mySentMail" => InsightLocalizer.L("insight.cross.mySentMail"),
            "insight.cross.autoMail" => InsightLocalizer.L("insight.cross.autoMail"),
            "insight.cross.human" => InsightLocalizer.L("insight.cross.human"),
            "insight.cross.read" => InsightLocalizer.L("insight.cross.read"),
            "insight.cross.unread" => InsightLocalizer.L("insight.cross.unread"),
            "insight.mcp.uncategorized" => InsightLocalizer.L("insight.mcp.uncategorized"),
            _ => key,
        };
    }
}
