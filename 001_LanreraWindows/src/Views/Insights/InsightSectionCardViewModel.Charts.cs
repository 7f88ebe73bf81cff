/*
 * Turns a section's typed payload into chart payloads. BuildCharts picks a builder from
 * SectionType and fills StackedBar, BigStats, ProgressRows, ProgressLegend, BarSeriesList,
 * DistributionGroups, DonutSlices, DonutLegend or DependencyBars, all declared on the main card
 * class. The constructor calls it right after Build, so both methods write into the same
 * ProgressRows and ProgressLegend collections, and this method's entries follow the text-side
 * ones. Colors come from the theme-bound tokens passed through Alpha. Percentages come from Pct or
 * a whole-number "0" format of ratio × 100. The Has* flags are derived only after this runs, so
 * anything added here must be in place before the constructor reads the collection counts.
 */
namespace Lanrera.Windows.Views.Insights;

using System.Globalization;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Views.Insights.Charts;
using SystemThemeTokens = Lanrera.Windows.ViewModels.ThemeTokens;

public partial class InsightSectionCardViewModel
{
    /// <summary>Fills the chart payloads for the sections that have a visual form.</summary>
    private void BuildCharts(InsightSection section)
    {
        // A raw section type that did not resolve to a known enum value gets no charts at all;
        // Build returns on the same test, so such a card has no rows from either method.
        if (SectionType is not { } type)
            return;

        // Each case runs only when GetData yields the payload type for that section. Without it,
        // nothing is added and the matching Has* flag stays false.
        switch (type)
        {
            case InsightSectionType.Volume:
                if (section.GetData<VolumeData>() is { } v) BuildVolumeCharts(v);
                break;

            case InsightSectionType.MonthOverMonth:
                if (section.GetData<MonthOverMonthData>() is { } mom)
                {
                    // Month-over-month always shows a previous-period caption, because its
                    // Received and Sent figures always carry Prev. The Volume stats below set the
                    // caption only when a previous value exists.
                    BigStats.Add(new BigStat
                    {
                        Title = InsightLocalizer.L("insight.table.inbox"),
                        Value = FmtCount(mom.Received.Current),
                        Delta = new DeltaValue(mom.Received.Delta),
                        PrevText = InsightLocalizer.L("insight.card.prevPeriod", mom.Received.Prev)
                    });
                    // The outbox stat is the second of the pair and sets AlignRight, so it sits
                    // opposite the inbox stat.
                    BigStats.Add(new BigStat
                    {
                        Title = InsightLocalizer.L("insight.table.outbox"),
                        Value = FmtCount(mom.Sent.Current),
                        Delta = new DeltaValue(mom.Sent.Delta),
                        PrevText = InsightLocalizer.L("insight.card.prevPeriod", mom.Sent.Prev),
                        AlignRight = true
                    });
                }

                break;

            case InsightSectionType.ReplyRate:
                if (section.GetData<ReplyRateData>() is { } r) BuildReplyRateCharts(r);
                break;

            case InsightSectionType.AfterHours:
                if (section.GetData<AfterHoursData>() is { } ah) BuildAfterHoursChart(ah);
                break;

            case InsightSectionType.TimePattern:
                if (section.GetData<TimePatternData>() is { } tp) BuildTimePatternCharts(tp);
                break;

            case InsightSectionType.ResponseTime:
                if (section.GetData<ResponseTimeData>() is { } rt) BuildResponseTimeCharts(rt);
                break;

            case InsightSectionType.AutomatedSenderRatio:
                if (section.GetData<AutomatedSenderData>() is { } auto) BuildAutomatedSenderCharts(auto);
                break;

            case InsightSectionType.ReplyIntensity:
                // This is the same "anything sent or any contacts" test that BuildReplyIntensity
                // uses for its rows. The bar therefore appears only when those rows came from this
                // payload, not from the ReplyIntensityData fallback.
                if (section.GetData<MailActivityTrendData>() is { } trend && (trend.TotalSent > 0 || trend.Contacts.Count > 0))
                    BuildReplyIntensityChart(trend);
                break;

            case InsightSectionType.BurningAnalysis:
                // With no burning mail there is no read-rate bar. This mirrors the BurningCount >
                // 0 guard on the matching rows in Build.
                if (section.GetData<BurningAnalysisData>() is { } ba && ba.BurningCount > 0)
                {
                    // The bar's text pairs the rate with its counts. For example, 6 read of 8
                    // burning gives 0.75, shown as "75% (6/8)".
                    ProgressRows.Add(new ProgressRow(InsightLocalizer.L("insight.burning.readRateTitle"), ba.BurningReadRate,
                        $"{ba.BurningReadRate * 100:0}% ({ba.BurningReadCount}/{ba.BurningCount})", Alpha(ChartGreen, 0.6)));
                    ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.burning.read", ba.BurningReadCount), Alpha(ChartGreen, 0.6)));
                    ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.burning.unread", ba.BurningUnreadCount), Alpha(Critical, 0.3)));
                }
                break;

            case InsightSectionType.WorkflowDependency:
                if (section.GetData<WorkflowDependencyData>() is { } wd)
                {
                    // A non-empty breakdown becomes one dependency bar per action type. Otherwise
                    // the single overall Ratio is drawn as a donut.
                    if (wd.Breakdown is { Count: > 0 } breakdown)
                        BuildWorkflowDependencyCharts(breakdown);
                    else
                        Donut(wd.Ratio, ChartOrange, InsightLocalizer.L("insight.card.unknown"));
                }

                break;
        }

        // These three checks sit after the switch and compare SectionType directly. Each fires
        // only for its own type, and none of these types has a case above that adds charts.
        if (SectionType == InsightSectionType.UserReadRate
            && section.GetData<ReadStatusData>() is { } rs)
        {
            // Read means opened in the app, marked by the system, or read externally. For example,
            // 10 + 5 + 3 gives 18 read against the unread count.
            int effective = rs.AppReadCount + rs.SystemMarkedReadCount + rs.ExternalReadCount;
            // Total is clamped to at least 1, so a section with zero received mail still gets a
            // bar with a non-zero total.
            StackedBar = new StackedBarBlock
            {
                Segments = new[]
                {
                    new ChartSegment(effective, Alpha(ChartGreen, 0.6)),
                    new ChartSegment(rs.UnreadCount, Alpha(ChartGray, 0.4))
                },
                Legend = new[]
                {
                    new LegendEntry(InsightLocalizer.L("insight.card.readItems", effective), Alpha(ChartGreen, 0.6)),
                    new LegendEntry(InsightLocalizer.L("insight.card.unreadItems", rs.UnreadCount), Alpha(ChartGray, 0.4))
                },
                Total = Math.Max(rs.TotalReceived, 1),
                Height = 12
            };
        }

        // Suggestion sections chart an execution rate only when at least one suggestion exists.
        // Build applies the same SuggestedCount > 0 rule to its rate row.
        if (SectionType == InsightSectionType.AiReplySuggestion
            && section.GetData<AIReplySuggestionData>() is { } ars
            && ars.SuggestedCount > 0)
        {
            ProgressRows.Add(new ProgressRow(InsightLocalizer.L("insight.ai.executionRate"), ars.CompletedRate, $"{ars.CompletedRate * 100:0}%", Alpha(ChartGreen, 0.6)));
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.ai.replySent", ars.CompletedCount), Alpha(ChartGreen, 0.6)));
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.ai.replyPending", ars.PendingCount), Alpha(ChartGray, 0.2)));
        }

        if (SectionType == InsightSectionType.AiForwardSuggestion
            && section.GetData<AIForwardSuggestionData>() is { } afs
            && afs.SuggestedCount > 0)
        {
            ProgressRows.Add(new ProgressRow(InsightLocalizer.L("insight.ai.executionRate"), afs.CompletedRate, $"{afs.CompletedRate * 100:0}%", Alpha(ChartOrange, 0.6)));
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.ai.forwardSent", afs.CompletedCount), Alpha(ChartOrange, 0.6)));
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.ai.forwardPending", afs.PendingCount), Alpha(ChartGray, 0.2)));
        }

    }

    /// <summary>Donut with the percentage in the hole.</summary>
    private void Donut(double ratio, uint color, string caption)
    {
        // Out-of-range ratios are pinned to 0..1 before use. For example, 1.2 draws a full ring
        // and -0.1 an empty one.
        ratio = Math.Clamp(ratio, 0, 1);
        DonutCenterValue = Pct(ratio);
        DonutCenterCaption = caption;
        DonutSlices.Add(new DonutSlice(ratio, color, caption));
        // The grey remainder completes the ring. A ratio of 0.3 gives a 0.3 colored slice and a
        // 0.7 grey slice with an empty caption.
        DonutSlices.Add(new DonutSlice(Math.Max(1 - ratio, 0), Alpha(ChartGray, 0.25), string.Empty));
    }

    private void BuildVolumeCharts(VolumeData d)
    {
        // No Total is set on this bar, unlike the read-rate bar, which sets an explicit total.
        StackedBar = new StackedBarBlock
        {
            Segments = new[]
            {
                new ChartSegment(d.Received, Alpha(ChartBlue, 0.6)),
                new ChartSegment(d.Sent, Alpha(ChartGreen, 0.6))
            },
            Legend = new[]
            {
                new LegendEntry(InsightLocalizer.L("insight.table.inbox"), Alpha(ChartBlue, 0.6)),
                new LegendEntry(InsightLocalizer.L("insight.table.outbox"), Alpha(ChartGreen, 0.6))
            },
            Height = 14
        };

        // PrevText is null when the previous-period count is missing, so no comparison caption is
        // shown.
        BigStats.Add(new BigStat
        {
            Title = InsightLocalizer.L("insight.table.inbox"),
            Value = FmtCount(d.Received),
            Delta = new DeltaValue(d.DeltaReceived),
            PrevText = d.PrevReceived is { } pr ? InsightLocalizer.L("insight.card.prevPeriod", pr) : null
        });
        BigStats.Add(new BigStat
        {
            Title = InsightLocalizer.L("insight.table.outbox"),
            Value = FmtCount(d.Sent),
            Delta = new DeltaValue(d.DeltaSent),
            PrevText = d.PrevSent is { } ps ? InsightLocalizer.L("insight.card.prevPeriod", ps) : null,
            AlignRight = true
        });
        // The middle text is received divided by sent. For example, 120 received and 40 sent
        // passes 3.0 to the ratio string. With zero sent it shows "-".
        BigStatsMiddle = d.Sent > 0 ? InsightLocalizer.L("insight.card.ratio", d.Received / (double)d.Sent) : "-";
    }

    private void BuildReplyRateCharts(ReplyRateData d)
    {
        // The three rates answer different questions, so they are three bars of the same 100% scale.
        ProgressRows.Add(new ProgressRow(InsightLocalizer.L("insight.card.totalAll"), d.Rate, Pct(d.Rate), Alpha(ChartBlue, 0.6)));

        // The effective and communication bars are added only when the server supplied those
        // optional rates.
        if (d.ActualRate is { } actual)
            ProgressRows.Add(new ProgressRow(InsightLocalizer.L("insight.card.effective"), actual, Pct(actual), Alpha(ChartGreen, 0.6)));

        if (d.CommRate is { } comm)
            ProgressRows.Add(new ProgressRow(InsightLocalizer.L("insight.card.communication"), comm, Pct(comm), Alpha(ChartOrange, 0.6)));

        // Spell out which baseline each bar uses, so the three are not taken for mere alternates.
        ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.totalWithAuto"), Alpha(ChartBlue, 0.6)));

        // Legend entries follow the same presence checks as the bars above, so each shown bar has
        // exactly one legend line.
        if (d.ActualRate != null)
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.effectiveNoAuto"), Alpha(ChartGreen, 0.6)));

        if (d.CommRate != null)
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.commNoSelf"), Alpha(ChartOrange, 0.6)));
    }

    private void BuildAfterHoursChart(AfterHoursData d)
    {
        // In-hours is the remainder of the total. For example, 200 total with 30 after hours gives
        // 170.
        int inHours = d.Total - d.Count;
        StackedBar = new StackedBarBlock
        {
            Segments = new[]
            {
                new ChartSegment(inHours, Alpha(ChartBlue, 0.6)),
                new ChartSegment(d.Count, Alpha(ChartOrange, 0.7))
            },
            Legend = new[]
            {
                new LegendEntry(InsightLocalizer.L("insight.card.inHours", inHours), Alpha(ChartBlue, 0.6)),
                new LegendEntry(InsightLocalizer.L("insight.card.afterHoursItems", d.Count), Alpha(ChartOrange, 0.7))
            },
            Height = 12
        };
    }

    private void BuildTimePatternCharts(TimePatternData d)
    {
        // One bar per weekday entry, in the order the payload lists them.
        if (d.WeekdayDistribution.Count > 0)
        {
            BarSeriesList.Add(new BarSeries(InsightLocalizer.L("insight.card.inboxByWeekday"),
                d.WeekdayDistribution.Select(e => new VerticalBar(e.Count, e.Day, true)).ToList(), true, 90, 6, 3));
        }

        if (d.HourDistribution.Count > 0)
        {
            // Exactly 24 hourly bars are always built. Hours missing from a shorter distribution
            // become 0, and entries past index 23 are ignored.
            var bars = new List<VerticalBar>(24);
            for (int h = 0; h < 24; h++)
            {
                int c = h < d.HourDistribution.Count ? d.HourDistribution[h] : 0;
                // Only hours 0, 6, 12 and 18 get an axis label, so the 24 narrow bars are not
                // crowded with text.
                bars.Add(new VerticalBar(c, h % 6 == 0 ? h.ToString(CultureInfo.InvariantCulture) : string.Empty, true));
            }

            BarSeriesList.Add(new BarSeries(InsightLocalizer.L("insight.card.inboxByTime"), bars, false, 80, 3, 2));
        }
    }

    private void BuildResponseTimeCharts(ResponseTimeData d)
    {
        // Each bucket is a 0..1 fraction shown as a whole percent. For example, 0.456 is shown as
        // "46%".
        DistributionGroups.Add(new DistributionGroup(InsightLocalizer.L("insight.card.afterReply"), new[]
        {
            new DistributionCell($"{d.Distribution.Within1h * 100:0}%", InsightLocalizer.L("insight.card.within1h")),
            new DistributionCell($"{d.Distribution.Within4h * 100:0}%", InsightLocalizer.L("insight.card.within4h")),
            new DistributionCell($"{d.Distribution.Within24h * 100:0}%", InsightLocalizer.L("insight.card.within24h")),
            new DistributionCell($"{d.Distribution.Over24h * 100:0}%", InsightLocalizer.L("insight.card.over24h"))
        }));
        // 읽음 분포도 답장 분포와 1:1 대응 — 4버킷 모두 그린다.
        if (d.AfterReadDistribution is { } ard)
        {
            DistributionGroups.Add(new DistributionGroup(InsightLocalizer.L("insight.card.afterRead"), new[]
            {
                new DistributionCell($"{ard.Within1h * 100:0}%", InsightLocalizer.L("insight.card.within1h")),
                new DistributionCell($"{ard.Within4h * 100:0}%", InsightLocalizer.L("insight.card.within4h")),
                new DistributionCell($"{ard.Within24h * 100:0}%", InsightLocalizer.L("insight.card.within24h")),
                new DistributionCell($"{ard.Over24h * 100:0}%", InsightLocalizer.L("insight.card.over24h"))
            }));
        }
    }

    private void BuildAutomatedSenderCharts(AutomatedSenderData d)
    {
        // The donut shows the automated share. The two legend entries name the orange slice and
        // the other mail.
        Donut(d.Ratio, ChartOrange, InsightLocalizer.L("insight.card.autoMailRatio"));
        DonutLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.autoMail"), Alpha(ChartOrange, 0.7)));
        DonutLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.humanMail"), Alpha(ChartBlue, 0.4)));

        // 인박스별 자동 발송 비율 진행바 — 어느 인박스(room)에 자동 메일이 몰려 있는지 한눈에.
        if (d.ByInbox is { Count: > 0 } byInbox)
        {
            // One progress row per inbox, labelled with the inbox name and its own automated
            // ratio.
            foreach (AutomatedSenderData.InboxAutoRatio inbox in byInbox)
                ProgressRows.Add(new ProgressRow(inbox.Inbox, inbox.Ratio, $"{inbox.Ratio * 100:0}%", Alpha(ChartOrange, 0.7)));
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.autoMail"), Alpha(ChartOrange, 0.7)));
            ProgressLegend.Add(new LegendEntry(InsightLocalizer.L("insight.card.humanMail"), Alpha(ChartBlue, 0.4)));
        }
    }

    private void BuildReplyIntensityChart(MailActivityTrendData d)
    {
        // Missing forward or self-send counts are treated as 0, which keeps their segments off the
        // bar.
        int selfSend = d.SelfSendCount ?? 0;
        int forward = d.ForwardCount ?? 0;

        var segments = new List<ChartSegment>
        {
            new(d.NewMailCount, Alpha(ChartBlue, 0.6)),
            new(d.ReplyCount, Alpha(ChartGreen, 0.6))
        };
        var legend = new List<LegendEntry>
        {
            new(InsightLocalizer.L("insight.activity.newMail"), Alpha(ChartBlue, 0.6)),
            new(InsightLocalizer.L("insight.activity.reply"), Alpha(ChartGreen, 0.6))
        };

        // Segment order is new mail, reply, then forward and self-send when present. The legend
        // list grows in step, so entries line up with segments.
        if (forward > 0)
        {
            segments.Add(new(forward, Alpha(ChartOrange, 0.6)));
            legend.Add(new(InsightLocalizer.L("insight.activity.forward"), Alpha(ChartOrange, 0.6)));
        }

        if (selfSend > 0)
        {
            // The self-send segment uses ChartGray as returned, without the Alpha blending applied
            // to the other segments.
            segments.Add(new(selfSend, ChartGray));
            legend.Add(new(InsightLocalizer.L("insight.activity.selfSend"), ChartGray));
        }

        // The lists built above become the bar's segments and legend. No Total is set here.
        StackedBar = new StackedBarBlock { Segments = segments, Legend = legend, Height = 14 };
    }
}
