/*
 * Holds the display-ready rows that insight views bind to: labelled stacked bars, workflow detail
 * rows, titled vertical bar series and distribution groups. Most of these types only keep the
 * values their constructors receive. WorkflowDetailRow does real work: it turns one workflow
 * summary into coloured badges and text stat chips, using localized strings and theme colours.
 */
using System.Collections.Generic;

namespace Lanrera.Windows.Views.Insights;

/// <summary>A labelled stacked bar — its segments and their total.</summary>
public sealed class LabeledStackedBar
{
    public string Label { get; }
    public IReadOnlyList<Charts.ChartSegment> Segments { get; }
    public double Total { get; }

    /// <summary>
    /// Total is stored as passed and is not worked out from the segments, so the caller must keep
    /// it consistent with them.
    /// </summary>
    public LabeledStackedBar(string label, IReadOnlyList<Charts.ChartSegment> segments, double total)
    {
        Label = label;
        Segments = segments;
        Total = total;
    }
}

/// <summary>A workflow name + description plus its automation badges and stat chips.</summary>
public sealed class WorkflowDetailRow
{
    public string Name { get; }
    public string Description { get; }
    /// <summary>
    /// True only when Description is neither null nor empty.
    /// </summary>
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public IReadOnlyList<Charts.ChartBadge> Badges { get; }
    public IReadOnlyList<string> StatChips { get; }

    public WorkflowDetailRow(Models.Insights.AgentChatActivityData.WorkflowSummary w)
    {
        Name = w.Name;
        Description = w.Description;

        // Each tone looks up a theme key through ThemeTokens.Color, with an Rgb value passed as
        // the second argument.
        uint T(string key, uint fb) => ViewModels.ThemeTokens.Color(key, fb);
        uint greenTone = T("LanreraSuccess", InsightDrilldownViewModel.Rgb(0x33C759));
        uint violetTone = T("LanreraNav.Agent.Base", InsightDrilldownViewModel.Rgb(0xF28026));
        uint mintTone = T("LanreraNav.Network.Base", InsightDrilldownViewModel.Rgb(0x2666D9));
        uint blueTone = T("LanreraNav.Calendar.Base", InsightDrilldownViewModel.Rgb(0xAF52DE));
        uint defaultToneToken = T("LanreraTextTertiary", InsightDrilldownViewModel.Rgb(0x8E8E93));

        // Badges go in a fixed order: automation level, source, trigger, then the optional
        // created-in-period and inactive badges.
        var bs = new List<Charts.ChartBadge>();
        // Automation level badge: full / semi / partial or unknown.
        var (label, tone) = w.AutomationLevel switch
        {
            "full" => (Loc("insight.card.agentChat.wf.full"), greenTone),
            "semi" => (Loc("insight.card.agentChat.wf.semi"), violetTone),
            _      => (Loc("insight.card.agentChat.wf.partial"), mintTone),
        };
        // The switch above gives "full" and "semi" their own labels. Any other AutomationLevel,
        // null included, gets the partial label with the mint tone.
        bs.Add(new Charts.ChartBadge(label, tone));

        // Source badge: chat / manual.
        bool viaChat = w.CreatedVia == "chat";
        // Only an exact "chat" counts as chat. Any other CreatedVia, null included, shows as
        // manual with the tertiary text tone.
        bs.Add(new Charts.ChartBadge(viaChat
            ? Loc("insight.card.workflowActivity.sourceChat")
            : Loc("insight.card.workflowActivity.sourceManual"), viaChat ? blueTone : defaultToneToken));

        // Trigger kind: schedule / email / organization / AI-inbox / manual.
        bs.Add(new Charts.ChartBadge(TriggerLabel(w.TriggerKind), mintTone));

        // Created-in-period badge.
        if (w.WasCreatedInPeriod == true)
            bs.Add(new Charts.ChartBadge(Loc("insight.card.agentChat.wf.createdInPeriod"), blueTone));
        // The inactive badge needs IsCurrentlyEnabled to be exactly false, and the badge above
        // needs WasCreatedInPeriod to be exactly true.
        if (w.IsCurrentlyEnabled == false)
            bs.Add(new Charts.ChartBadge(Loc("insight.card.agentChat.wf.inactive"), defaultToneToken));

        Badges = bs;

        // Chip order is runs, the optional success rate, accounts, then nodes.
        var chips = new List<string>
        {
            $"{Loc("insight.card.agentChat.wf.runs")} {w.ExecutionCount}",
        };
        // The guard avoids dividing by zero, so a workflow with no runs gets no success-rate chip.
        // For example, 2 successes out of 3 runs gives 66.67, which the "0" format rounds to
        // "67%".
        if (w.ExecutionCount > 0)
            chips.Add($"{Loc("insight.card.agentChat.wf.successRate")} {100.0 * w.SuccessCount / w.ExecutionCount:0}%");
        chips.Add($"{Loc("insight.card.agentChat.wf.accounts")} {w.MonitoredAccountCount}");
        chips.Add($"{Loc("insight.card.agentChat.wf.nodes")} {w.NodeCount}");
        StatChips = chips;
    }

    /// <summary>
    /// Maps four known trigger kinds to their labels. Any other kind, null included, falls back to
    /// the manual-trigger label.
    /// </summary>
    private static string TriggerLabel(string kind) => kind switch
    {
        "schedule"     => Lanrera.Windows.Insights.InsightLocalizer.L("insight.card.agentChat.wf.triggerSchedule"),
        "email"        => Lanrera.Windows.Insights.InsightLocalizer.L("insight.card.agentChat.wf.triggerEmail"),
        "organization" => Lanrera.Windows.Insights.InsightLocalizer.L("insight.card.agentChat.wf.triggerOrg"),
        "ai_inbox"     => Lanrera.Windows.Insights.InsightLocalizer.L("insight.card.agentChat.wf.triggerAIInbox"),
        _               => Lanrera.Windows.Insights.InsightLocalizer.L("insight.card.agentChat.wf.triggerManual"),
    };

    /// <summary>
    /// Passes the key and any format arguments to InsightLocalizer.L. Because it is internal
    /// static, other code in the assembly can reuse it.
    /// </summary>
    internal static string Loc(string k, params object[] args) => Lanrera.Windows.Insights.InsightLocalizer.L(k, args);
}

/// <summary>A titled series of vertical bars.</summary>
public sealed class BarSeries
{
    public string Title { get; }
    public IReadOnlyList<Charts.VerticalBar> Bars { get; }
    public bool ShowValues { get; }
    public double Height { get; }
    public double Gap { get; }
    public double Corner { get; }

    /// <summary>
    /// Gap and corner default to 6 and 3 when the caller leaves them out. Height has no default.
    /// </summary>
    public BarSeries(string title, IReadOnlyList<Charts.VerticalBar> bars, bool showValues, double height, double gap = 6, double corner = 3)
    {
        Title = title;
        Bars = bars;
        ShowValues = showValues;
        Height = height;
        Gap = gap;
        Corner = corner;
    }
}

/// <summary>A titled group of distribution cells.</summary>
public sealed class DistributionGroup
{
    public string Title { get; }
    public IReadOnlyList<Charts.DistributionCell> Cells { get; }

    /// <summary>
    /// Keeps the title and the caller's cell list as given, without copying them.
    /// </summary>
    public DistributionGroup(string title, IReadOnlyList<Charts.DistributionCell> cells)
    {
        Title = title;
        Cells = cells;
    }
}
