/*
 * Builds one self-contained HTML page from an insight document and its list of sections, with
 * every style written inline. Render writes a header from the document's metadata, then walks the
 * categories in their fixed order and, for each section type in a category, uses the first section
 * of that type. RenderSection switches on the section type and reads the matching payload with
 * GetData. It turns that payload into rows through Table, list markup or a few helper renderers,
 * and it drops the card when the body comes out empty. Labels come from localization keys through
 * L, and Escape HTML-encodes names, emails, subjects and similar data text.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Lanrera.Windows.Models.Insights;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Insights;

public static class InsightHtmlRenderer
{
    /// <summary>
    /// Forwards to InsightLocalizer, and the second overload passes its format arguments along with
    /// the key.
    /// </summary>
    static string L(string key) => InsightLocalizer.L(key);
    static string L(string key, params object[] args) => InsightLocalizer.L(key, args);
    /// <summary>
    /// Each of these wraps an integer in its own localized unit pattern, so the unit wording stays
    /// in the localization resources and not in this class.
    /// </summary>
    static string FmtCount(int v) => L("insight.unit.count", v);
    static string FmtPeople(int v) => L("insight.unit.people", v);
    static string FmtTimes(int v) => L("insight.unit.times", v);
    /// <summary>
    /// Pct passes 1 as the second argument to StringNormalizer.FormatPercentage. Pct0 expects a
    /// fraction and rounds it to a whole percent, so 0.256 becomes 25.6 and then "26%".
    /// </summary>
    static string Pct(double value) => StringNormalizer.FormatPercentage(value, 1);
    static string Pct0(double value) => $"{value * 100:0}%";

    /// <summary>
    /// The page has no stylesheet, so each element carries its style inline. These constants keep
    /// the repeated cards, rows and cells looking the same across sections.
    /// </summary>
    static class S
    {
        /// <summary>
        /// RenderSection wraps each section body in Card, with CardTitle and GradientLine above it.
        /// </summary>
        public const string Card = "background:#fafafa;border:1px solid #eee;border-radius:10px;padding:18px;margin-bottom:12px";
        public const string CardTitle = "font-size:14px;font-weight:700;margin-bottom:8px";
        public const string GradientLine = "height:2px;background:#4A90D9;margin-bottom:12px";
        /// <summary>
        /// ListItem's overflow:hidden makes each row enclose its floated Count span, so the next
        /// row starts below the count and not beside it.
        /// </summary>
        public const string ListItem = "padding:6px 0;font-size:12px;overflow:hidden";
        public const string Name = "font-weight:600";
        public const string Email = "color:#888;font-size:11px";
        public const string Count = "float:right;font-weight:600";
        public const string Secondary = "color:#888;font-size:11px";
        /// <summary>
        /// DeltaUp and DeltaDown are used by DeltaSpan and by the trend rows to colour a rise or a
        /// fall.
        /// </summary>
        public const string DeltaUp = "color:#22c55e;font-size:12px;font-weight:600";
        public const string DeltaDown = "color:#ef4444;font-size:12px;font-weight:600";
        public const string Red = "color:#ef4444";
        public const string Orange = "color:#f97316";
        public const string Blue = "color:#3b82f6";
        /// <summary>
        /// The two highlight boxes differ only in background: the first is used for thread and
        /// unanswered items, the blue one for items awaiting a reply.
        /// </summary>
        public const string HighlightBox = "background:#fff7ed;border-radius:8px;padding:10px;margin:4px 0;overflow:hidden";
        public const string HighlightBoxBlue = "background:#eff6ff;border-radius:8px;padding:10px;margin:4px 0;overflow:hidden";
        /// <summary>
        /// Td and TdRight are the cell styles of every two-column table that Table builds and of
        /// the hand-built grids. TdRight right-aligns and bolds the value column.
        /// </summary>
        public const string Td = "padding:8px 10px;font-size:12px;border-bottom:1px solid #f0f0f0";
        public const string TdRight = "padding:8px 10px;font-size:12px;border-bottom:1px solid #f0f0f0;text-align:right;font-weight:600";
    }

    /// <summary>
    /// Sections come out in category order and not in the order of the list. A section whose type
    /// is in no category never appears, and when the list holds several sections of the same type,
    /// only the first one is used.
    /// </summary>
    public static string Render(InsightDocument document, IReadOnlyList<InsightSection> sections)
    {
        var meta = InsightPayloadBuilder.InsightDocumentMetaOf(document);
        // An unknown raw period value makes FromRawValue return null, so the period falls back to
        // an empty string and the subtitle starts with a bare separator.
        var periodText = InsightPeriodTypeExtensions.FromRawValue(document.PeriodType)?.DisplayName() ?? "";
        var dateText = FormatDate(document.GeneratedAt);
        // A single account shows its own address. Any other count, zero included, goes through the
        // localized account-count pattern.
        var accountsText = meta.Accounts.Count == 1
            ? meta.Accounts[0]
            : L("insight.card.accountCount", meta.Accounts.Count);

        var content = new StringBuilder();
        // This is a single-$ raw interpolated literal, so a literal brace added to this markup
        // would be read as an interpolation hole. The title is escaped, while the period, date and
        // account texts are inserted as they were produced.
        content.Append($"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            </head>
            <body style="font-family:'Pretendard',Arial,sans-serif;color:#1a1a1a;background:#fff;padding:40px;max-width:900px;margin:0 auto">
            <table cellpadding="0" cellspacing="0" border="0" width="100%" style="background:#4A90D9;border-radius:12px;margin-bottom:24px">
            <tr><td style="padding:24px 28px">
                <div style="font-size:22px;font-weight:700;color:#fff">{Escape(meta.Title)}</div>
                <div style="font-size:12px;color:rgba(255,255,255,0.85);margin-top:6px">{periodText} · {dateText} · {accountsText}</div>
            </td></tr>
            </table>
            """);

        // The number counts only categories that have at least one matching section, so the badges
        // run 1, 2, 3 with no gaps. A category is counted as soon as a section matches, even if
        // RenderSection later returns an empty string for all of its sections.
        var sectionIndex = 0;
        foreach (var cat in InsightSectionTypeExtensions.Categorized)
        {
            // For each type, FirstOrDefault scans the whole section list again, which is why only
            // the first section of a type is used. The Where and the s! cast turn the
            // possibly-null results into a non-null list.
            var catSections = cat.Types
                .Select(t => sections.FirstOrDefault(s => s.TypeOrNull() == t))
                .Where(s => s is not null)
                .Select(s => s!)
                .ToList();
            if (catSections.Count == 0)
                continue;

            sectionIndex++;
            // This writes the category header: the number badge, the localized category title and
            // a coloured rule.
            content.Append($"""

                <table cellpadding="0" cellspacing="0" border="0" style="margin:24px 0 10px"><tr>
                <td style="background:#4A90D9;color:#fff;font-size:11px;font-weight:700;width:22px;height:22px;text-align:center;border-radius:5px">{sectionIndex}</td>
                <td style="padding-left:8px;font-size:15px;font-weight:700">{L(cat.TitleKey)}</td>
                </tr></table>
                <div style="height:2px;background:#4A90D9;margin-bottom:12px"></div>
                """);

            foreach (var section in catSections)
            {
                // The cards follow the category's type order, and any of them may add nothing if
                // its payload is missing or empty.
                content.Append(RenderSection(section));
            }
        }

        // The footer link and the closing tags come after all the categories, so they always end
        // the page.
        content.Append("""
            <br><br><p style="color:#999;font-size:12px;margin:0">Sent with <a href="https://www.lanrera.site/" style="color:#666;text-decoration:none">Lanrera</a></p>
            """);
        content.Append("</body></html>");

        return content.ToString();
    }

    /// <summary>
    /// Returns one card, or an empty string when the type is unknown, when the payload does not
    /// read, or when the built body is empty. Each case breaks out on null data and leaves
    /// datasHtml empty, so the final check drops the card.
    /// </summary>
    static string RenderSection(InsightSection section)
    {
        var type = section.TypeOrNull();
        if (type is null)
            return "";

        // Several cases build the body with +=, and they rely on it starting as an empty string.
        var datasHtml = "";

        switch (type.Value)
        {
            case InsightSectionType.Volume:
                {
                    // The ratio row appears only when Sent is positive. For example, Received 30
                    // and Sent 12 pass 2.5 to the ratio pattern, while Sent 0 shows "-".
                    var data = section.GetData<VolumeData>();
                    if (data is null) break;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.totalReceived"), FmtCount(data.Received)),
                        (L("insight.card.totalSent"), FmtCount(data.Sent)),
                        (L("insight.table.shareOfTotal"), data.Sent > 0 ? L("insight.card.ratio", (double)data.Received / data.Sent) : "-")
                    });
                    break;
                }
            case InsightSectionType.ReplyRate:
                {
                    var data = section.GetData<ReplyRateData>();
                    if (data is null) break;
                    // The base rows are always present. The effective-received and effective-rate
                    // rows are added only when both ActualTotal and ActualRate have values, never
                    // just one of them.
                    var rows = new List<(string, string)>
                    {
                        (L("insight.card.replyCount"), FmtCount(data.ReplyCount)),
                        (L("insight.card.totalReceived"), FmtCount(data.TotalReceived)),
                        (L("insight.card.totalReplyRate"), Pct(data.Rate))
                    };
                    if (data.ActualTotal is { } actualTotal && data.ActualRate is { } actualRate)
                    {
                        rows.Add((L("insight.card.effectiveReceived"), FmtCount(actualTotal)));
                        rows.Add((L("insight.card.effectiveReplyRate"), Pct(actualRate)));
                    }
                    datasHtml = Table(rows);
                    break;
                }
            case InsightSectionType.MonthOverMonth:
                {
                    var data = section.GetData<MonthOverMonthData>();
                    if (data is null) break;
                    // Two side-by-side columns, inbox and outbox, each show the current count with
                    // its DeltaSpan arrow and the previous period's value underneath.
                    datasHtml = $"""
                        <table cellpadding="0" cellspacing="0" border="0"><tr>
                        <td style="padding-right:30px">
                            <div style="font-size:11px;color:#888">{L("insight.table.inbox")}</div>
                            <div style="font-size:18px;font-weight:700">{FmtCount(data.Received.Current)} {DeltaSpan(data.Received.Delta)}</div>
                            <div style="font-size:11px;color:#888">{L("insight.card.prevPeriod", data.Received.Prev)}</div>
                        </td>
                        <td>
                            <div style="font-size:11px;color:#888">{L("insight.table.outbox")}</div>
                            <div style="font-size:18px;font-weight:700">{FmtCount(data.Sent.Current)} {DeltaSpan(data.Sent.Delta)}</div>
                            <div style="font-size:11px;color:#888">{L("insight.card.prevPeriod", data.Sent.Prev)}</div>
                        </td>
                        </tr></table>
                        """;
                    break;
                }
            case InsightSectionType.AccountStats:
                {
                    var data = section.GetData<AccountStatsData>();
                    if (data is null) break;
                    // Each account gets one row, keyed by its email indented with two spaces,
                    // against its received and sent counts in the localized in/out pattern.
                    datasHtml = Table(data.Accounts.Select(a =>
                        (
                            $"  {a.Email}",
                            L("insight.contact.inOutCount", a.Received, a.Sent)
                        )).ToList());
                    break;
                }
            // Both types use ContactListData. Rows are numbered from 1 through the Select index,
            // the count span comes first so it floats to the right, and a missing name falls back
            // to the no-name label.
            case InsightSectionType.TopSenders:
            case InsightSectionType.TopRecipients:
                {
                    var data = section.GetData<ContactListData>();
                    if (data is null) break;
                    datasHtml = string.Concat(data.Contacts.Select((c, i) =>
                        $"<div style='{S.ListItem}'><span style='{S.Count}'>{FmtTimes(c.Count)}</span>{i + 1}. <span style='{S.Name}'>{Escape(c.Name ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(c.Email)}</span></div>"));
                    break;
                }
            case InsightSectionType.TopCollaborators:
                {
                    var data = section.GetData<CollaboratorData>();
                    if (data is null) break;
                    // This is like the sender list but shows the combined total on the right and
                    // adds a second line with the inbound and outbound counts.
                    datasHtml = string.Concat(data.Contacts.Select((c, i) =>
                        $"<div style='{S.ListItem}'><span style='{S.Count}'>{L("insight.rel.totalTimes", c.Total)}</span>{i + 1}. <span style='{S.Name}'>{Escape(c.Name ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(c.Email)}</span><br><span style='{S.Secondary}'>{L("insight.contact.inOutCount", c.Inbound, c.Outbound)}</span></div>"));
                    break;
                }
            // Each direction appears only when it has contacts. It shows the full count in the
            // heading, lists the first three and then adds "+N" for the rest: 7 received contacts
            // give 3 rows and "+4". If both lists are empty, the card is dropped.
            case InsightSectionType.NewContacts:
                {
                    var data = section.GetData<NewContactsData>();
                    if (data is null) break;
                    if (data.Received.Count > 0)
                    {
                        datasHtml += $"<p style='font-size:12px;font-weight:600;margin:8px 0'>{L("insight.rel.firstReceived", data.Received.Count)}</p>";
                        datasHtml += string.Concat(data.Received.Take(3).Select(c =>
                            $"<div style='{S.ListItem}'><span style='{S.Name}'>{Escape(c.Name ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(c.Email)}</span> <span style='float:right'>{FormatDate(c.FirstSeenAt)}</span></div>"));
                        if (data.Received.Count > 3)
                            datasHtml += $"<div style='font-size:11px;color:#888;margin-top:4px'>+{data.Received.Count - 3}</div>";
                    }
                    if (data.Sent.Count > 0)
                    {
                        datasHtml += $"<p style='font-size:12px;font-weight:600;margin:8px 0'>{L("insight.rel.firstSent", data.Sent.Count)}</p>";
                        datasHtml += string.Concat(data.Sent.Take(3).Select(c =>
                            $"<div style='{S.ListItem}'><span style='{S.Name}'>{Escape(c.Name ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(c.Email)}</span> <span style='float:right'>{FormatDate(c.FirstSeenAt)}</span></div>"));
                        if (data.Sent.Count > 3)
                            datasHtml += $"<div style='font-size:11px;color:#888;margin-top:4px'>+{data.Sent.Count - 3}</div>";
                    }
                    break;
                }
            case InsightSectionType.TimePattern:
                {
                    var data = section.GetData<TimePatternData>();
                    if (data is null) break;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.topReceivedDay"), L("insight.card.dayFormat", data.TopReceivedDay)),
                        (L("insight.card.topReceivedHour"), L("insight.card.hourFormat", data.TopReceivedHour))
                    });
                    // DefaultIfEmpty(1) keeps Max from throwing on an empty distribution, and the
                    // outer Math.Max(…, 1) keeps the division below from dividing by zero when
                    // every hour is 0.
                    var maxVal = Math.Max(data.HourDistribution.DefaultIfEmpty(1).Max(), 1);
                    datasHtml += $"<p style='{S.Secondary};margin-top:8px'>{L("insight.card.inboxByTime")}</p>";
                    // The chart is a table: a bottom-aligned row of bars followed by a row of hour
                    // labels.
                    datasHtml += "<table cellpadding='0' cellspacing='1' border='0' style='margin-top:4px'><tr style='vertical-align:bottom'>";
                    for (int i = 0; i < data.HourDistribution.Count; i++)
                    {
                        // Bars scale to at most 50px with a 2px floor, so empty hours still show.
                        // With a peak of 40, an hour with 10 gives 10 / 40 * 50 = 12.5, which
                        // truncates to 12px.
                        var barH = Math.Max((int)((double)data.HourDistribution[i] / maxVal * 50), 2);
                        datasHtml += $"<td style='width:12px'><div style='background:#4A90D9;height:{barH}px;border-radius:2px'></div></td>";
                    }
                    datasHtml += "</tr><tr>";
                    // Only every sixth column gets a label: for a 24-entry distribution that is 0,
                    // 6, 12 and 18.
                    for (int i = 0; i < data.HourDistribution.Count; i++)
                        datasHtml += $"<td style='font-size:7px;color:#888;text-align:center'>{(i % 6 == 0 ? i.ToString() : "")}</td>";
                    datasHtml += "</tr></table>";
                    break;
                }
            case InsightSectionType.AfterHours:
                {
                    var data = section.GetData<AfterHoursData>();
                    if (data is null) break;
                    // Each direction's after-hours share is computed only when its total is
                    // positive, and "-" is shown otherwise. The combined column uses data.Ratio as
                    // supplied.
                    var inboxPct = data.TotalReceived > 0 ? Pct((double)data.CountReceived / data.TotalReceived) : "-";
                    var outboxPct = data.TotalSent > 0 ? Pct((double)data.CountSent / data.TotalSent) : "-";
                    // The grid is 4 × 4: a header row, then the totals, the after-hours counts and
                    // the ratios, each across inbox, outbox and all.
                    datasHtml = "<table style='width:100%;border-collapse:collapse'>";
                    datasHtml += $"<tr><td style='{S.Td}'></td><td style='{S.TdRight}'>{L("insight.table.inbox")}</td><td style='{S.TdRight}'>{L("insight.table.outbox")}</td><td style='{S.TdRight}'>{L("insight.card.totalAll")}</td></tr>";
                    datasHtml += $"<tr><td style='{S.Td}'>{L("insight.card.totalAll")}</td><td style='{S.TdRight}'>{data.TotalReceived}</td><td style='{S.TdRight}'>{data.TotalSent}</td><td style='{S.TdRight}'>{data.Total}</td></tr>";
                    datasHtml += $"<tr><td style='{S.Td}'>{L("insight.cross.afterHoursLabel")}</td><td style='{S.TdRight}'>{data.CountReceived}</td><td style='{S.TdRight}'>{data.CountSent}</td><td style='{S.TdRight}'>{data.Count}</td></tr>";
                    datasHtml += $"<tr><td style='{S.Td}'>{L("insight.cross.afterHoursRatio")}</td><td style='{S.TdRight}'>{inboxPct}</td><td style='{S.TdRight}'>{outboxPct}</td><td style='{S.TdRight}'>{Pct(data.Ratio)}</td></tr>";
                    datasHtml += "</table>";
                    break;
                }
            case InsightSectionType.ForwardStats:
                {
                    var data = section.GetData<ForwardStatsData>();
                    if (data is null) break;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.forwardSent"), FmtCount(data.Sent)),
                        (L("insight.card.forwardReceived"), FmtCount(data.Received))
                    });
                    break;
                }
            case InsightSectionType.ReminderStats:
                {
                    // Only the Calendar part of the payload is used. A missing payload or a
                    // missing calendar both skip the card.
                    var cal = section.GetData<ReminderStatsData>()?.Calendar;
                    if (cal is null) break;
                    // The two three-row tables split the total-events figures and the
                    // period-events figures, each broken down into auto and registered through
                    // indented keys, with a thin rule between them.
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.calTotalEvents"), FmtCount(cal.TotalAll)),
                        ($"  {L("insight.card.calAutoEvents")}", FmtCount(cal.TotalAuto)),
                        ($"  {L("insight.card.calRegisteredEvents")}", FmtCount(cal.TotalRegistered))
                    });
                    datasHtml += "<div style='border-top:1px solid #eee;margin:6px 0'></div>";
                    datasHtml += Table(new[]
                    {
                        (L("insight.card.calPeriodEvents"), FmtCount(cal.PeriodAll)),
                        ($"  {L("insight.card.calAutoEvents")}", FmtCount(cal.PeriodAuto)),
                        ($"  {L("insight.card.calRegisteredEvents")}", FmtCount(cal.PeriodRegistered))
                    });
                    break;
                }
            case InsightSectionType.FlagStats:
                {
                    var data = section.GetData<FlagStatsData>();
                    if (data is null) break;
                    // The flagged-mail count row always appears once the data exists. The
                    // per-category rows follow only when there are any, and each category name is
                    // escaped.
                    datasHtml = Table(new[] { (L("insight.card.flaggedMail"), FmtCount(data.Count)) });
                    if (data.ByCategory.Count > 0)
                    {
                        datasHtml += string.Concat(data.ByCategory.Select(c =>
                            $"<div style='{S.ListItem}'>{Escape(c.Name)} <span style='{S.Count}'>{FmtCount(c.Count)}</span></div>"));
                    }
                    break;
                }
            case InsightSectionType.ResponseTime:
                {
                    var data = section.GetData<ResponseTimeData>();
                    if (data is null) break;
                    // The heading is written first and unconditionally, so this card always has a
                    // body once the data reads. The average row appears only when AvgMinutes has a
                    // value, and the cast to int drops any fractional minutes.
                    datasHtml += $"<p style='font-size:11px;font-weight:600;margin-bottom:4px'>{L("insight.card.afterReply")}</p>";
                    if (data.AvgMinutes is { } avgMin)
                        datasHtml += Table(new[] { (L("insight.card.avgTime"), FmtHoursMinutes((int)avgMin)) });
                    datasHtml += "<table cellpadding='0' cellspacing='0' border='0'><tr>";
                    // The four StatBlock cells share one table row, and each distribution value is
                    // shown as a whole percent through Pct0.
                    datasHtml += StatBlock(L("insight.card.within1h"), Pct0(data.Distribution.Within1h));
                    datasHtml += StatBlock(L("insight.card.within4h"), Pct0(data.Distribution.Within4h));
                    datasHtml += StatBlock(L("insight.card.within24h"), Pct0(data.Distribution.Within24h));
                    datasHtml += StatBlock(L("insight.card.over24h"), Pct0(data.Distribution.Over24h));
                    datasHtml += "</tr></table>";
                    break;
                }
            case InsightSectionType.ThreadDepth:
                {
                    var data = section.GetData<ThreadDepthData>();
                    if (data is null) break;
                    // The average is formatted with one decimal in the invariant culture and
                    // passed as text into the times pattern, so 3.46 shows as 3.5. The maximum
                    // goes through FmtTimes as an integer.
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.avgThreadDepth"), L("insight.unit.times", data.Avg.ToString("0.0", CultureInfo.InvariantCulture))),
                        (L("insight.card.longestThreadDepth"), FmtTimes(data.Max))
                    });
                    break;
                }
            case InsightSectionType.Unanswered:
                {
                    var data = section.GetData<UnansweredData>();
                    if (data is null) break;
                    // The total count is highlighted in orange. At most five of the other
                    // unanswered items follow, each showing its escaped subject, its sender and
                    // how many days ago it arrived.
                    datasHtml = $"<p><b>{L("insight.card.unanswered")} <span style='{S.Orange}'>{FmtCount(data.Count)}</span></b></p>";
                    if (data.Others.Count > 0)
                    {
                        datasHtml += $"<p><b>{L("insight.card.otherNoReply")}</b></p>";
                        datasHtml += string.Concat(data.Others.Take(5).Select(item =>
                            $"<div style='{S.HighlightBox}'><b>{Escape(item.Subject)}</b><br><span style='{S.Email}'>{Escape(item.From)}</span><span style='float:right;{S.Secondary}'>{L("insight.card.daysAgo", item.DaysAgo)}</span></div>"));
                    }
                    break;
                }
            case InsightSectionType.AwaitingReply:
                {
                    var data = section.GetData<AwaitingReplyData>();
                    if (data is null) break;
                    // At most ten items are shown. The recipient is escaped before it goes into
                    // the localized to-recipient pattern, because L's output is inserted
                    // unescaped.
                    datasHtml = $"<p><b>{L("insight.card.awaitingReply")} <span style='{S.Blue}'>{FmtCount(data.Count)}</span></b></p>";
                    datasHtml += string.Concat(data.Items.Take(10).Select(item =>
                        $"<div style='{S.HighlightBoxBlue}'><b>{Escape(item.Subject)}</b><br><span style='{S.Email}'>{L("insight.card.toRecipient", Escape(item.To))}</span><span style='float:right;{S.Blue}'>{L("insight.card.daysAgo", item.DaysAgo)}</span></div>"));
                    break;
                }
            case InsightSectionType.UnreadNewsletters:
                {
                    var data = section.GetData<UnreadNewsletterData>();
                    if (data is null) break;
                    // Each of the first ten newsletters shows unread/received counts and the
                    // unread ratio as a whole percent. The Count and Orange styles are joined with
                    // ';' into one style attribute.
                    datasHtml = string.Concat(data.Items.Take(10).Select(item =>
                        $"<div style='{S.ListItem}'><span style='{S.Name}'>{Escape(item.SenderName ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(item.SenderEmail)}</span><span style='{S.Count};{S.Orange}'>{item.TotalUnread}/{item.TotalReceived} ({Pct0(item.UnreadRatio)})</span></div>"));
                    break;
                }
            case InsightSectionType.ReplyIntensity:
                {
                    // RenderReplyIntensity picks between two payload shapes, and its empty string
                    // drops the card like a null payload would.
                    datasHtml = RenderReplyIntensity(section);
                    break;
                }
            case InsightSectionType.OneWayRelationship:
                {
                    var data = section.GetData<OneWayRelationshipData>();
                    if (data is null) break;
                    // Each direction shows its full count in the heading but lists only the first
                    // five contacts. An empty list adds no heading at all.
                    if (data.ReceiveOnly.Count > 0)
                    {
                        datasHtml += $"<p style='font-size:12px;font-weight:600'>{L("insight.rel.receiveOnly", data.ReceiveOnly.Count)}</p>";
                        datasHtml += string.Concat(data.ReceiveOnly.Take(5).Select(c =>
                            $"<div style='{S.ListItem}'>{Escape(c.Name ?? L("insight.contact.noName"))} <span style='{S.Email}'>{Escape(c.Email)}</span><span style='{S.Count}'>{FmtTimes(c.Count)}</span></div>"));
                    }
                    if (data.SendOnly.Count > 0)
                    {
                        datasHtml += $"<p style='font-size:12px;font-weight:600;margin-top:8px'>{L("insight.rel.sendOnly", data.SendOnly.Count)}</p>";
                        datasHtml += string.Concat(data.SendOnly.Take(5).Select(c =>
                            $"<div style='{S.ListItem}'>{Escape(c.Name ?? L("insight.contact.noName"))} <span style='{S.Email}'>{Escape(c.Email)}</span><span style='{S.Count}'>{FmtTimes(c.Count)}</span></div>"));
                    }
                    break;
                }
            case InsightSectionType.DomainAnalysis:
                {
                    var data = section.GetData<DomainAnalysisData>();
                    if (data is null) break;
                    // The first ten domains are listed, each with an @ prefix, a people count and
                    // the total, inbound and outbound counts in one localized pattern.
                    datasHtml = string.Concat(data.Domains.Take(10).Select(d =>
                        $"<div style='{S.ListItem}'><span style='{S.Name}'>@{Escape(d.Domain)}</span> <span style='{S.Email}'>{FmtPeople(d.ContactCount)}</span><span style='{S.Count}'>{L("insight.domain.totalInOut", d.Total, d.Inbound, d.Outbound)}</span></div>"));
                    break;
                }
            case InsightSectionType.RelationshipTrend:
                {
                    // A missing payload passes null to RenderTrend, which returns an empty string,
                    // so the card is dropped.
                    datasHtml = RenderTrend(section.GetData<RelationshipTrendData>()?.Contacts);
                    break;
                }
            case InsightSectionType.AutomatedSenderRatio:
                {
                    var data = section.GetData<AutomatedSenderData>();
                    if (data is null) break;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.autoMailRatio"), Pct(data.Ratio)),
                        (L("insight.card.autoMailCount"), FmtCount(data.AutomatedCount)),
                        (L("insight.card.totalReceived"), FmtCount(data.TotalReceived))
                    });
                    break;
                }
            case InsightSectionType.LongestThreads:
                {
                    var data = section.GetData<LongestThreadsData>();
                    if (data is null) break;
                    // Every thread is listed in the given order, with only its first three
                    // participants, each escaped and joined with commas.
                    datasHtml = string.Concat(data.Threads.Select((t, i) =>
                        $"<div style='{S.HighlightBox}'>{i + 1}. <b>{Escape(t.Subject)}</b> — {FmtTimes(t.MessageCount)}<br><span style='{S.Email}'>{L("insight.card.participants")} {string.Join(", ", t.Participants.Take(3).Select(Escape))}</span></div>"));
                    break;
                }
            case InsightSectionType.UserReadRate:
                {
                    var data = section.GetData<ReadStatusData>();
                    if (data is null) break;
                    // Read mail sums all three read sources, while human reads leave out the
                    // system-marked ones. For example, app 40, system 10 and external 5 give 55
                    // read and 45 human. Leading spaces in the keys show the nesting.
                    var appReadTotal = data.AppReadCount + data.SystemMarkedReadCount + data.ExternalReadCount;
                    var humanTotal = data.AppReadCount + data.ExternalReadCount;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.readMail"), FmtCount(appReadTotal)),
                        ($"  {L("insight.card.humanRead")}", FmtCount(humanTotal)),
                        ($"    {L("insight.card.appDirectRead")}", FmtCount(data.AppReadCount)),
                        ($"    {L("insight.card.externalRead")}", FmtCount(data.ExternalReadCount)),
                        ($"  {L("insight.card.systemOnlyRead")}", FmtCount(data.SystemMarkedReadCount)),
                        (L("insight.card.unreadMail"), FmtCount(data.UnreadCount)),
                        (L("insight.card.totalReceived"), FmtCount(data.TotalReceived)),
                        (L("insight.card.totalReadRate"), Pct(data.OverallReadRate))
                    });
                    break;
                }
            case InsightSectionType.ReadRateSummary:
                {
                    // This reads the same ReadStatusData as the read-rate section but uses only
                    // its Summary.
                    var s = section.GetData<ReadStatusData>()?.Summary;
                    if (s is null) break;
                    datasHtml += $"<p style='font-size:11px;font-weight:600;margin:4px 0'>{L("insight.summary.autoVsHuman")}</p>";
                    datasHtml += Table(new[]
                    {
                        (L("insight.card.autoMail"), $"{Pct0(s.AutoReadRate)} ({s.AutoCount})"),
                        (L("insight.card.humanMail"), $"{Pct0(s.HumanReadRate)} ({s.HumanCount})")
                    });
                    datasHtml += $"<p style='font-size:11px;font-weight:600;margin:8px 0'>{L("insight.summary.bestRead")} / {L("insight.summary.worstRead")}</p>";
                    // Each axis shows its best and its worst item side by side, and FormatAxisItem
                    // turns a missing side into "-".
                    datasHtml += Table(new[]
                    {
                        (L("insight.axis.category"), $"{FormatAxisItem(s.BestCategory)} / {FormatAxisItem(s.WorstCategory)}"),
                        (L("insight.axis.weekday"), $"{FormatAxisItem(s.BestWeekday)} / {FormatAxisItem(s.WorstWeekday)}"),
                        (L("insight.axis.hourBlock"), $"{FormatAxisItem(s.BestHourBlock)} / {FormatAxisItem(s.WorstHourBlock)}")
                    });
                    break;
                }
            case InsightSectionType.BurningAnalysis:
                {
                    var data = section.GetData<BurningAnalysisData>();
                    if (data is null) break;
                    // The headline rate turns orange when the value passed to Pct is above 0.1.
                    // Otherwise the style gets an empty colour part.
                    datasHtml = $"<div style='font-size:28px;font-weight:700;{(data.BurningRate > 0.1 ? S.Orange : "")}'>{Pct(data.BurningRate)}</div>";
                    datasHtml += $"<div style='{S.Secondary}'>{L("insight.burning.rateLabel")}</div>";
                    datasHtml += Table(new[]
                    {
                        (L("insight.card.totalReceived"), FmtCount(data.TotalReceived)),
                        (L("insight.burning.aiAnalyzed"), FmtCount(data.AiAnalyzedCount)),
                        (L("insight.burning.count"), FmtCount(data.BurningCount)),
                        (L("insight.burning.rate"), Pct(data.BurningRate))
                    });
                    break;
                }
            case InsightSectionType.AiReplySuggestion:
                {
                    var data = section.GetData<AIReplySuggestionData>();
                    if (data is null) break;
                    // The suggested share is shown through Pct, and the completed share as a whole
                    // percent through Pct0.
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.totalReceived"), FmtCount(data.TotalReceived)),
                        (L("insight.burning.aiAnalyzed"), FmtCount(data.AiAnalyzedCount)),
                        (L("insight.ai.replySuggested"), $"{FmtCount(data.SuggestedCount)} ({Pct(data.SuggestedRate)})"),
                        (L("insight.ai.replySent"), $"{FmtCount(data.CompletedCount)} ({Pct0(data.CompletedRate)})")
                    });
                    break;
                }
            case InsightSectionType.AiForwardSuggestion:
                {
                    var data = section.GetData<AIForwardSuggestionData>();
                    if (data is null) break;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.totalReceived"), FmtCount(data.TotalReceived)),
                        (L("insight.burning.aiAnalyzed"), FmtCount(data.AiAnalyzedCount)),
                        (L("insight.ai.forwardSuggested"), $"{FmtCount(data.SuggestedCount)} ({Pct(data.SuggestedRate)})"),
                        (L("insight.ai.forwardSent"), $"{FmtCount(data.CompletedCount)} ({Pct0(data.CompletedRate)})")
                    });
                    break;
                }
            case InsightSectionType.WorkflowDependency:
                {
                    datasHtml = RenderWorkflowDependency(section.GetData<WorkflowDependencyData>());
                    break;
                }
            case InsightSectionType.ReadTimePattern:
                {
                    var data = section.GetData<ReadTimePatternData>();
                    if (data is null) break;
                    // This local function renders one read source: a heading with the source's
                    // count, then its busiest day and busiest hour. It is called once for app
                    // reads and once for system-marked reads.
                    string Pattern(string title, ReadTimePatternData.TimePatternSummary ev) =>
                        $"<p style='font-size:11px;font-weight:600;margin:8px 0'>{title} ({FmtCount(ev.Count)})</p>" +
                        Table(new[]
                        {
                            (L("insight.card.mostReadDay"), L("insight.card.dayFormat", ev.BusiestDay)),
                            (L("insight.card.mostReadHour"), L("insight.card.hourFormat", ev.BusiestHour))
                        });
                    datasHtml = Pattern(L("insight.card.appDirectRead"), data.AppReadPattern)
                        + Pattern(L("insight.card.systemOnlyRead"), data.SystemMarkedPattern);
                    break;
                }
            case InsightSectionType.RecipientGroupOutbound:
                {
                    var data = section.GetData<RecipientGroupOutboundData>();
                    if (data is null) break;
                    // The average recipient count is truncated to int before formatting, so 2.8
                    // shows as 2 people.
                    datasHtml = Table(new[]
                    {
                        (L("insight.group.multiRecipient"), $"{FmtCount(data.MultiRecipientCount)} ({Pct(data.MultiRecipientRatio)})"),
                        (L("insight.group.avgRecipients"), FmtPeople((int)data.AvgRecipients)),
                        (L("insight.group.ccUsage"), FmtCount(data.CcUsageCount)),
                        (L("insight.group.bccUsage"), FmtCount(data.BccUsageCount))
                    });
                    // At most five groups are listed, each rendered as its members through
                    // FormatMemberHtml, joined with commas, with its mail count on the right.
                    if (data.TopGroups.Count > 0)
                    {
                        datasHtml += $"<p style='font-size:11px;font-weight:600;margin-top:8px'>{L("insight.card.frequentSendGroups")}</p>";
                        datasHtml += string.Concat(data.TopGroups.Take(5).Select(g =>
                            $"<div style='{S.ListItem}'><span style='{S.Name}'>{string.Join(", ", g.Members.Select(FormatMemberHtml))}</span><span style='{S.Count}'>{FmtCount(g.EmailCount)}</span></div>"));
                    }
                    break;
                }
            case InsightSectionType.RecipientGroupInbound:
                {
                    var data = section.GetData<RecipientGroupInboundData>();
                    if (data is null) break;
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.coReceivedMail"), $"{FmtCount(data.MultiRecipientCount)} ({Pct(data.MultiRecipientRatio)})")
                    });
                    if (data.TopGroups.Count > 0)
                    {
                        datasHtml += $"<p style='font-size:11px;font-weight:600;margin-top:8px'>{L("insight.card.frequentRecvGroups")}</p>";
                        // Same group listing as the outbound case, here for received mail shared
                        // with other recipients.
                        datasHtml += string.Concat(data.TopGroups.Take(5).Select(g =>
                            $"<div style='{S.ListItem}'><span style='{S.Name}'>{string.Join(", ", g.Members.Select(FormatMemberHtml))}</span><span style='{S.Count}'>{FmtCount(g.EmailCount)}</span></div>"));
                    }
                    break;
                }
            case InsightSectionType.RecipientGroupShared:
                {
                    var data = section.GetData<RecipientGroupSharedData>();
                    if (data is null) break;
                    // Only the two forwarded totals are shown, and there is no group list.
                    datasHtml = Table(new[]
                    {
                        (L("insight.card.topForwardedByMe"), FmtCount(data.TotalForwardedSent)),
                        (L("insight.card.topForwardedToMe"), FmtCount(data.TotalForwardedReceived))
                    });
                    break;
                }
            case InsightSectionType.NetworkGroupRecommendation:
                {
                    var data = section.GetData<NetworkGroupRecommendationData>();
                    // The property pattern skips the card when the data is null, when
                    // Recommendations is null or when it is empty.
                    if (data?.Recommendations is not { Count: > 0 } recs) break;
                    datasHtml = "<table style='width:100%;border-collapse:collapse'>";
                    datasHtml += $"<tr><td style='{S.Td};font-weight:600'>{L("insight.card.recGroup")}</td><td style='{S.Td};font-weight:600;text-align:center'>{L("insight.card.recReason")}</td><td style='{S.Td};font-weight:600'>{L("insight.card.recRelatedMail")}</td></tr>";
                    // At most ten recommendations become rows. A null related subject becomes
                    // empty text before escaping, and the count is shown in parentheses.
                    datasHtml += string.Concat(data.Recommendations.Take(10).Select(rec =>
                        $"<tr><td style='{S.Td}'>{string.Join(", ", rec.Members.Select(FormatMemberHtml))}</td><td style='{S.Td};text-align:center'><span style='background:#eef;padding:2px 6px;border-radius:4px;font-size:10px'>{Escape(rec.Reason)}</span></td><td style='{S.Td}'>{Escape(rec.RelatedSubject ?? "")} ({rec.Count})</td></tr>"));
                    datasHtml += "</table>";
                    break;
                }
        }

        // An empty body returns an empty string, so a section with nothing to show leaves no empty
        // card in the page.
        if (string.IsNullOrEmpty(datasHtml))
            return "";

        // The card title comes from the section type's DisplayName, and the body is inserted as
        // already-built markup.
        return $"""
            <div style="{S.Card}">
                <div style="{S.CardTitle}">{type.Value.DisplayName()}</div>
                <div style="{S.GradientLine}"></div>
                {datasHtml}
            </div>
            """;
    }

    /// <summary>
    /// A MailActivityTrendData payload wins when it has sent mail or contacts. Otherwise the
    /// section is read again as the older ReplyIntensityData shape. If neither reads, the result is
    /// empty and the card is dropped.
    /// </summary>
    static string RenderReplyIntensity(InsightSection section)
    {
        var trend = section.GetData<MailActivityTrendData>();
        if (trend is not null)
        {
            // The contact list only affects which shape is chosen; the table shows just the
            // totals.
            if (trend.TotalSent > 0 || trend.Contacts.Count > 0)
            {
                // This is the signed change against the previous sent total, as a whole percent:
                // 120 against 100 gives "+20%" and 80 gives "-20%". A zero change falls in the
                // first section of the format and shows "+0%". With no previous total, nothing is
                // shown.
                var prevSentDelta = trend.PrevTotalSent > 0
                    ? $"{(double)(trend.TotalSent - trend.PrevTotalSent) / trend.PrevTotalSent * 100:+0;-0}%"
                    : "";
                var html = "<table style='width:100%;border-collapse:collapse'>";
                // The received row appears only when TotalReceived has a value. The sent, reply
                // and new-mail rows are always written.
                if (trend.TotalReceived is { } tr)
                    html += $"<tr><td style='{S.Td}'>{L("insight.card.totalReceived")}</td><td style='{S.TdRight}'>{FmtCount(tr)}</td></tr>";
                html += $"<tr><td style='{S.Td}'>{L("insight.card.totalSent")}</td><td style='{S.TdRight}'><b>{FmtCount(trend.TotalSent)}</b> {prevSentDelta}</td></tr>";
                html += $"<tr><td style='{S.Td}'>{L("insight.activity.reply")}</td><td style='{S.TdRight}'>{FmtCount(trend.ReplyCount)}</td></tr>";
                html += $"<tr><td style='{S.Td}'>{L("insight.activity.newMail")}</td><td style='{S.TdRight}'>{FmtCount(trend.NewMailCount)}</td></tr>";
                html += "</table>";
                return html;
            }
        }

        // On the fallback path, the contacts go to RenderLegacyTrend.
        var legacy = section.GetData<ReplyIntensityData>();
        if (legacy is not null)
        {
            return RenderLegacyTrend(legacy.Contacts);
        }

        return "";
    }

    /// <summary>
    /// A null list yields an empty string. Any Trend value other than "increasing" is shown as a
    /// decline with the down style.
    /// </summary>
    static string RenderTrend(IReadOnlyList<RelationshipTrendData.TrendItem>? contacts)
    {
        if (contacts is null) return "";
        return string.Concat(contacts.Select(item =>
        {
            var trendText = item.Trend == "increasing" ? L("insight.trend.up") : L("insight.trend.down");
            var trendClass = item.Trend == "increasing" ? S.DeltaUp : S.DeltaDown;
            return
                $"<div style='{S.ListItem}'><span style='{S.Name}'>{Escape(item.Name ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(item.Email)}</span><span style='{S.Count}'>{item.PrevCount}→{FmtTimes(item.CurrentCount)} <span style='{trendClass}'>{trendText}</span></span></div>";
        }));
    }

    /// <summary>
    /// This produces the same markup as RenderTrend, but for the older item type. The list must not
    /// be null, since it is dereferenced with the null-forgiving operator.
    /// </summary>
    static string RenderLegacyTrend(IReadOnlyList<ReplyIntensityData.TrendItem>? contacts)
    {
        return string.Concat(contacts!.Select(item =>
        {
            var trendText = item.Trend == "increasing" ? L("insight.trend.up") : L("insight.trend.down");
            var trendClass = item.Trend == "increasing" ? S.DeltaUp : S.DeltaDown;
            return
                $"<div style='{S.ListItem}'><span style='{S.Name}'>{Escape(item.Name ?? L("insight.contact.noName"))}</span> <span style='{S.Email}'>{Escape(item.Email)}</span><span style='{S.Count}'>{item.PrevCount}→{FmtTimes(item.CurrentCount)} <span style='{trendClass}'>{trendText}</span></span></div>";
        }));
    }

    /// <summary>
    /// A non-empty breakdown renders one stacked bar per action. Without one, the method falls back
    /// to a headline ratio and a two-row summary table.
    /// </summary>
    static string RenderWorkflowDependency(WorkflowDependencyData? d)
    {
        if (d is null)
            return "";

        if (d.Breakdown is { Count: > 0 } breakdown)
        {
            var items = "";
            for (var i = 0; i < breakdown.Count; i++)
            {
                var b = breakdown[i];
                // Clamping the total to 1 avoids dividing by zero, and each share is at least 1%.
                // For example, user 30, workflow 60 and total 100 give 30% and 60%, leaving a 10%
                // grey filler. With 0, 0 and 0 the shares are 1% and 1%, with a 98% filler.
                var total = Math.Max(b.Total, 1);
                var greenPct = Math.Max(1, (int)((double)b.UserCount / total * 100));
                var orangePct = Math.Max(1, (int)((double)b.WorkflowCount / total * 100));
                var sep = 100 - greenPct - orangePct;
                items += $"""
                    <div style='margin-bottom:16px'>
                      <div style='display:flex;height:14px;border-radius:3px;overflow:hidden;margin-bottom:6px'>
                        <div style='width:{greenPct}%;background:#4A90D9;opacity:0.6'></div>
                        <div style='width:{orangePct}%;background:#F5A623;opacity:0.6'></div>
                        {(sep > 0 ? $"<div style='width:{sep}%;background:#ccc;opacity:0.3'></div>" : "")}
                      </div>
                      <div style='display:flex;justify-content:space-between;align-items:flex-end'>
                        <div><div style='font-size:11px;{S.Secondary}'>{L("insight.card.sourceUser")}</div><div style='font-size:20px;font-weight:700'>{FmtCount(b.UserCount)}</div></div>
                        <div style='text-align:center'><div style='font-size:14px;font-weight:600'>{ActionLabel(b.ActionType)}</div><div style='font-size:11px;{S.Secondary}'>{L("insight.card.totalAll")} {FmtCount(b.Total)}</div></div>
                        <div style='text-align:right'><div style='font-size:11px;{S.Secondary}'>{L("insight.card.sourceWorkflow")}</div><div style='font-size:20px;font-weight:700'>{FmtCount(b.WorkflowCount)}</div></div>
                      </div>
                    </div>
                    """;
                // A rule separates consecutive items, and none is written after the last one.
                if (i < breakdown.Count - 1)
                    items += "<hr style='border:none;border-top:1px solid #eee;margin:4px 0 12px'>";
            }
            return items;
        }

        var ratioText = Pct(d.Ratio);
        // The headline ratio turns orange when it is above 0.5.
        var ratioClass = d.Ratio > 0.5 ? S.Orange : "";
        return
            $"<div style='font-size:28px;font-weight:700;{ratioClass}'>{ratioText}</div>" +
            $"<div style='{S.Secondary}'>{L("insight.card.unknown")}</div>" +
            Table(new[]
            {
                (L("insight.card.workflowOnly"), FmtCount(d.WorkflowOnlyCount)),
                (L("insight.card.totalAutoProcessed"), FmtCount(d.TotalProcessed))
            });

        // A local function can be declared after the return statements because C# allows it to be
        // called from anywhere in its method. Unknown action types are shown as their raw string.
        string ActionLabel(string t) => t switch
        {
            "read" => L("insight.card.actionRead"),
            "archive" => L("insight.card.actionOrganize"),
            "sent" => L("insight.card.actionSend"),
            "flag" => L("insight.card.actionFlag"),
            _ => t,
        };
    }

    /// <summary>
    /// Builds a two-column table in which keys and values are inserted exactly as given, so callers
    /// escape any data text first. An empty row list still returns a non-empty table string, which
    /// keeps the card.
    /// </summary>
    static string Table(IReadOnlyList<(string Key, string Value)> rows)
    {
        return "<table style='width:100%;border-collapse:collapse'>" +
            string.Concat(rows.Select(r =>
                $"<tr><td style='{S.Td}'>{r.Key}</td><td style='{S.TdRight}'>{r.Value}</td></tr>")) +
            "</table>";
    }

    /// <summary>
    /// Produces one table cell with the value above the label. Callers supply the surrounding table
    /// and row tags.
    /// </summary>
    static string StatBlock(string label, string value) =>
        $"<td style='padding-right:20px'><div style='font-size:18px;font-weight:700'>{value}</div><div style='font-size:11px;color:#888'>{label}</div></td>";

    /// <summary>
    /// A null delta shows the localized no-comparison text. Otherwise the absolute fraction is
    /// shown as a whole percent with an arrow, and zero counts as up: -0.153 gives "↓15%".
    /// </summary>
    static string DeltaSpan(double? delta)
    {
        if (delta is null) return $"<span style='{S.Secondary}'>{L("insight.card.noComparison")}</span>";
        var pct = $"{Math.Abs(delta.Value * 100):0}%";
        return delta >= 0
            ? $"<span style='{S.DeltaUp}'>↑{pct}</span>"
            : $"<span style='{S.DeltaDown}'>↓{pct}</span>";
    }

    /// <summary>
    /// Under 60 minutes, h is 0 and only the minutes pattern is used. 135 splits into 2 hours and
    /// 15 minutes for the hours-minutes pattern, and 45 gives the minutes pattern with 45.
    /// </summary>
    static string FmtHoursMinutes(int totalMinutes)
    {
        var h = totalMinutes / 60;
        var m = totalMinutes % 60;
        return h > 0 ? L("insight.card.hoursMinutes", h, m) : L("insight.card.minutes", m);
    }
    /// <summary>
    /// A member with an empty or null name shows just the escaped email. Otherwise the name is
    /// followed by the email in the secondary style.
    /// </summary>
    static string FormatMemberHtml(GroupMember m)
    {
        if (string.IsNullOrEmpty(m.Name))
            return Escape(m.Email);
        return $"{Escape(m.Name)} <span style='{S.Secondary}'>{Escape(m.Email)}</span>";
    }

    /// <summary>
    /// This is the single place where data text is HTML-encoded through WebUtility.HtmlEncode
    /// before it goes into markup.
    /// </summary>
    static string Escape(string str) => WebUtility.HtmlEncode(str);

    /// <summary>
    /// The invariant culture keeps the year.month.day pattern the same whatever the machine's
    /// culture.
    /// </summary>
    static string FormatDate(DateTime date) => date.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The label is escaped and followed by the read rate as a whole percent, and a missing item
    /// shows "-".
    /// </summary>
    internal static string FormatAxisItem(ReadStatusData.AxisItem? a) => a is null ? "-" : Escape(a.Label) + " " + Pct0(a.ReadRate);
}
