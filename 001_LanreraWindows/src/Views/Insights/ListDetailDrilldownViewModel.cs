/*
 * Builds the row and table view models for list-style insight drill-downs, plus
 * ListDetailDrilldownViewModel, which feeds three of them: unanswered mail, mail awaiting a reply
 * and unread newsletters. Each row class copies fields from one data item into ready-to-bind text,
 * substituting localized placeholders for missing names or subjects. Colours are picked through
 * InsightDrilldownViewModel helpers. ListDetailDrilldownViewModel reads the section type and pulls
 * only the matching data block. It wraps all five of its lists in SharedExpandList instances built
 * on one SharedVisibleCount. Contact-style rows carry ContactDetailNavArgs for opening a contact
 * detail.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Models;
using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Views.Insights;

public sealed class UnansweredRowVm
{
    public string Subject { get; }
    public string From { get; }
    public string DaysText { get; }
    public uint AccentArgb { get; }
    public uint BgArgb { get; } // accent 5%
    public UnansweredRowVm(UnansweredData.UnansweredItem item, uint accent)
    {
        Subject = item.Subject; From = item.From;
        DaysText = InsightLocalizer.L("insight.drill.daysAgo", item.DaysAgo);
        AccentArgb = accent;
        // The background alpha factor scales the accent's own alpha by 0.05. An accent with alpha
        // 0xFF gives 1.0 × 0.05 = 0.05, while alpha 0x80 gives about 0.50 × 0.05 ≈ 0.025.
        BgArgb = InsightDrilldownViewModel.Alpha(accent, ((accent >> 24) & 0xFF) / 255.0 * 0.05);
    }
}

public sealed class AwaitingRowVm
{
    public string Subject { get; }
    public string ToText { get; }
    public string DaysText { get; }
    public AwaitingRowVm(AwaitingReplyData.AwaitingItem item)
    {
        // Unlike UnansweredRowVm, which shows the subject as stored, this row reduces it to its
        // title through DrilldownLabels.ExtractTitle.
        Subject = DrilldownLabels.ExtractTitle(item.Subject);
        ToText = InsightLocalizer.L("insight.drill.toRecipient", item.To);
        DaysText = InsightLocalizer.L("insight.drill.daysAgo", item.DaysAgo);
    }
}

public sealed class NewsletterRowVm
{
    public string Name { get; }
    public string Email { get; }
    public string UnreadText { get; }
    public string PercentText { get; }
    public NewsletterRowVm(UnreadNewsletterData.NewsletterItem item)
    {
        // An empty sender name falls back to the placeholder just like a null one, whereas the
        // contact rows below fall back only on null.
        Name = string.IsNullOrEmpty(item.SenderName) ? InsightLocalizer.L("insight.contact.noName") : item.SenderName;
        Email = item.SenderEmail;
        UnreadText = InsightLocalizer.L("insight.drill.unreadCount", item.TotalUnread, item.TotalReceived);
        PercentText = DrilldownLabels.Percent0(item.UnreadRatio);
    }
}

public sealed class CollaboratorRowVm
{
    public string RankText { get; }
    public string Name { get; }
    public string Email { get; }
    public string TotalText { get; }
    public string InOutText { get; }
    public ContactDetailNavArgs NavArgs { get; }
    public CollaboratorRowVm(int rank, CollaboratorData.CollaboratorItem item)
    {
        RankText = $"{rank}.";
        // Only a null name gets the placeholder; an empty string is shown as is. NavArgs below
        // receives the raw name, not the placeholder.
        Name = item.Name ?? InsightLocalizer.L("insight.contact.noName"); Email = item.Email;
        TotalText = InsightLocalizer.L("insight.rel.totalTimes", item.Total);
        InOutText = InsightLocalizer.L("insight.contact.inOutCount", item.Inbound, item.Outbound);
        NavArgs = new ContactDetailNavArgs(item.Email, item.Name, item.Inbound, item.Outbound);
    }
}

public sealed class ContactRankRowVm
{
    public string RankText { get; }
    public string Name { get; }
    public string Email { get; }
    public string CountText { get; }
    public ContactDetailNavArgs NavArgs { get; }
    /// <summary>
    /// The two-argument form treats the row as a sender.
    /// </summary>
    public ContactRankRowVm(int rank, ContactListData.ContactItem item)
        : this(rank, item, true) { }
    // 발신자(TOP 발신자)는 Inbound, 수신자(TOP 수신자)는 Outbound 수치.
    public ContactRankRowVm(int rank, ContactListData.ContactItem item, bool senderRole)
    {
        RankText = $"{rank}.";
        Name = item.Name ?? InsightLocalizer.L("insight.contact.noName"); Email = item.Email;
        CountText = InsightLocalizer.L("insight.unit.times", item.Count);
        // The single count goes into the inbound slot for senders and the outbound slot for
        // recipients, with the other slot at 0. For example, Count 7 as a sender gives inbound 7
        // and outbound 0.
        NavArgs = senderRole
            ? new ContactDetailNavArgs(item.Email, item.Name, item.Count, 0)
            : new ContactDetailNavArgs(item.Email, item.Name, 0, item.Count);
    }
}

public sealed class SummaryRowVm
{
    public string Name { get; }
    public string Email { get; }
    public string CountText { get; }
    public SummaryRowVm(string? name, string email, int count)
    {
        Name = name ?? InsightLocalizer.L("insight.contact.noName"); Email = email;
        CountText = InsightLocalizer.L("insight.unit.times", count);
    }
}

public sealed class NewContactRowVm
{
    public string Name { get; }
    public string Email { get; }
    public string? FirstSubject { get; }
    public NewContactRowVm(NewContactsData.NewContactItem item, bool showSubject)
    {
        Name = item.Name ?? InsightLocalizer.L("insight.contact.noName"); Email = item.Email;
        // A subject is shown only when requested and non-empty; otherwise it stays null so the
        // view can hide it. The stored list form "**Title** - snippet" shows as its title, as the mail list does.
        FirstSubject = showSubject && !string.IsNullOrEmpty(item.FirstSubject)
            ? Lanrera.Windows.ViewModels.MailRowDisplay.SplitSubject(item.FirstSubject).Title : null;
    }
}

public sealed class TrendRowVm
{
    public string Name { get; }
    public string Email { get; }
    public string ChangeText { get; }
    public string TrendText { get; }
    public uint TrendArgb { get; }
    public TrendRowVm(RelationshipTrendData.TrendItem item)
    {
        Name = item.Name ?? InsightLocalizer.L("insight.contact.noName"); Email = item.Email;
        // Both counts are formatted with the invariant culture before being placed into the
        // localized change template.
        ChangeText = InsightLocalizer.L("insight.change.countChange",
            item.PrevCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            item.CurrentCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        (string trend, uint argb) = item.Trend switch
        {
            "increasing" => ("insight.rel.increased", InsightDrilldownViewModel.Tok("LanreraSuccess", InsightDrilldownViewModel.Rgb(0x33C759))),
            "decreasing" => ("insight.rel.decreased", InsightDrilldownViewModel.Tok("LanreraCritical", InsightDrilldownViewModel.Rgb(0xFF3B30))),
            _ => ("insight.rel.unchanged", InsightDrilldownViewModel.Tok("LanreraTextSecondary", InsightDrilldownViewModel.Rgb(0x8E8E93))),
        };
        TrendText = InsightLocalizer.L(trend); TrendArgb = argb;
    }
}

public sealed class DomainRowVm
{
    public string DomainText { get; }
    public string PeopleText { get; }
    public string TotalText { get; }
    public string InOutText { get; }
    public DomainRowVm(DomainAnalysisData.DomainItem item)
    {
        // The domain is shown with a leading "@", and all three counters use localized unit
        // templates.
        DomainText = "@" + item.Domain;
        PeopleText = InsightLocalizer.L("insight.unit.people", item.ContactCount);
        TotalText = InsightLocalizer.L("insight.rel.totalTimes", item.Total);
        InOutText = InsightLocalizer.L("insight.contact.inOutCount", item.Inbound, item.Outbound);
    }
}

public sealed class ForwardRowVm
{
    public string Col1Name { get; }   // 보낸: 수신자 / 받은: 전달자
    public string? Col1Email { get; }
    public string Col2Name { get; }   // 원본 발신자
    public string? Col2Email { get; }
    public string Subject { get; }
    public string Account { get; }

    public ForwardRowVm(ForwardShareItem item, bool sent)
    {
        string? n1, e1;
        // For sent forwards the first column is the first recipient, so it is null if there are
        // none. For received forwards it is the forwarder.
        if (sent)
        {
            var first = item.Recipients.FirstOrDefault();
            n1 = first?.Name; e1 = first?.Email;
        }
        else { n1 = item.ForwarderName; e1 = item.ForwarderEmail; }
        // Each column shows the name, else the email, else a localized unknown. The email line is
        // kept only when a name exists, so a row with just an email shows it once, as the name,
        // with Col1Email null.
        Col1Name = n1 ?? e1 ?? InsightLocalizer.L("insight.rel.unknown");
        Col1Email = n1 != null ? e1 : null;
        Col2Name = item.OriginalSenderName ?? item.OriginalSenderEmail ?? InsightLocalizer.L("insight.rel.unknown");
        Col2Email = item.OriginalSenderName != null ? item.OriginalSenderEmail : null;
        // A null subject becomes empty before title extraction, and ForwardSummary then shows the
        // original sender alone.
        Subject = DrilldownLabels.ExtractTitle(item.Subject ?? string.Empty);
        Account = item.AccountEmail ?? string.Empty;
    }

    // Row text as the drill-down row view shows it: who, what was forwarded from whom, and the account.
    public string Name => Col1Name;
    /// <summary>
    /// Col1Name is never null, so this is false only when the name itself was an empty string.
    /// </summary>
    public bool HasName => !string.IsNullOrEmpty(Name);
    public string ForwardSummary => string.IsNullOrEmpty(Subject) ? Col2Name : $"{Col2Name} · {Subject}";
    public bool HasForward => !string.IsNullOrEmpty(ForwardSummary);
    public string MetaSummary => Account;
    public bool HasMeta => !string.IsNullOrEmpty(Account);
    /// <summary>Text colours as "#AARRGGBB" (the view binds them straight to Foreground).</summary>
    public string PrimaryForeground => $"#{InsightDrilldownViewModel.Tok("LanreraSystemLabelBrush", 0xFF000000):X8}";
    public string SecondaryForeground => $"#{InsightDrilldownViewModel.Tok("LanreraSystemSecondaryLabelBrush", 0x80000000):X8}";
}

public sealed class AfterHoursTableVm
{
    public string Title { get; }
    public uint? DotArgb { get; }
    public IReadOnlyList<AfterHoursRowVm> Rows { get; }
    public AfterHoursRowVm Footer { get; }
    /// <summary>
    /// Column labels are looked up on every read rather than stored, unlike Title, which is fixed
    /// at construction.
    /// </summary>
    public string ColInboxCategoryLabel => InsightLocalizer.L("insight.axis.category");
    public string ColWorkHoursLabel => InsightLocalizer.L("insight.card.workHours");
    public string ColAfterHoursLabel => InsightLocalizer.L("insight.card.afterHoursLabel");
    public string ColTotalLabel => InsightLocalizer.L("insight.table.total");
    public string ColAfterHoursRatioLabel => InsightLocalizer.L("insight.cross.afterHoursRatio");
    public AfterHoursTableVm(string title, uint? dot, IReadOnlyList<AfterHoursRowVm> rows, AfterHoursRowVm footer)
    { Title = title; DotArgb = dot; Rows = rows; Footer = footer; }
}

/// <summary>
/// 리스트 계열 드릴다운 — 미응답/답장대기/수신뉴스레터.
/// </summary>
public class ListDetailDrilldownViewModel : ObservableObject
{
    // 상단 그룹 타이틀
    public string UnansweredAiTitle => InsightLocalizer.L("insight.drill.aiIgnored");
    public string UnansweredBurningTitle => InsightLocalizer.L("insight.drill.importantNoReply");
    public string UnansweredOthersTitle => InsightLocalizer.L("insight.drill.otherNoReply");

    /// <summary>
    /// The three unanswered groups are kept apart by urgency, each with its own accent colour: red
    /// for AI-ignored, orange for important and a secondary tint for the rest.
    /// </summary>
    public SharedExpandList<UnansweredRowVm> UnansweredAi { get; }
    public SharedExpandList<UnansweredRowVm> UnansweredBurning { get; }
    public SharedExpandList<UnansweredRowVm> UnansweredOthers { get; }
    public uint UnansweredAiArgb { get; }
    public uint UnansweredBurningArgb { get; }

    public SharedExpandList<AwaitingRowVm> Awaiting { get; }
    private readonly int _awaitingTotal;
    public string AwaitingTotalText => InsightLocalizer.L("insight.contact.totalItems", _awaitingTotal);

    public SharedExpandList<NewsletterRowVm> Newsletters { get; }
    public string NewslettersTotalText => InsightLocalizer.L("insight.contact.totalItems", Newsletters.Total);

    public bool IsUnanswered { get; }
    public bool IsAwaiting { get; }
    public bool IsNewsletters { get; }

    public ListDetailDrilldownViewModel(InsightSection section)
    {
        // At most one of these flags is true. A section of any other type leaves all three false
        // and every list empty.
        IsUnanswered = section.TypeOrNull() == InsightSectionType.Unanswered;
        IsAwaiting = section.TypeOrNull() == InsightSectionType.AwaitingReply;
        IsNewsletters = section.TypeOrNull() == InsightSectionType.UnreadNewsletters;

        uint red = InsightDrilldownViewModel.Tok("LanreraSystemRedBrush", InsightDrilldownViewModel.Rgb(0xFF383C));
        uint orange = InsightDrilldownViewModel.Tok("LanreraSystemOrangeBrush", InsightDrilldownViewModel.Rgb(0xFF8D28));
        uint secondary = InsightDrilldownViewModel.SecondaryTint();
        UnansweredAiArgb = red;
        UnansweredBurningArgb = orange;

        // One SharedVisibleCount instance is handed to all five lists built below, not only the
        // unanswered groups, so their expand state is linked through it.
        SharedVisibleCount unansweredShared = new();
        // Data is fetched only for the matching type. Otherwise a null block yields an empty list
        // through the ?? fallbacks, so the list properties are never null.
        var unanswered = IsUnanswered ? section.GetData<UnansweredData>() : null;
        UnansweredAi = new SharedExpandList<UnansweredRowVm>(
            (unanswered?.AiSuggested ?? new()).Select(i => new UnansweredRowVm(i, red)), unansweredShared);
        UnansweredBurning = new SharedExpandList<UnansweredRowVm>(
            (unanswered?.Burning ?? new()).Select(i => new UnansweredRowVm(i, orange)), unansweredShared);
        UnansweredOthers = new SharedExpandList<UnansweredRowVm>(
            (unanswered?.Others ?? new()).Select(i => new UnansweredRowVm(i, secondary)), unansweredShared);

        var awaiting = IsAwaiting ? section.GetData<AwaitingReplyData>() : null;
        // 기능1: 답장 대기 목록에도 5건+[더보기]/[접기] 적용(기본 5행).
        // 총건수는 서버 페이지네이션 Total을 별도 유지한다.
        Awaiting = new SharedExpandList<AwaitingRowVm>(
            (awaiting?.Items ?? new()).Select(i => new AwaitingRowVm(i)), unansweredShared);
        // The awaiting total comes from the data block's Count, not from the rows built here, so
        // it can exceed the number of rows. A missing block gives 0.
        _awaitingTotal = awaiting?.Count ?? 0;

        var nl = IsNewsletters ? section.GetData<UnreadNewsletterData>() : null;
        // 기능1: 수신 뉴스레터도 5건+[더보기]/[접기](기본 5행). 총건수는 Total 유지.
        Newsletters = new SharedExpandList<NewsletterRowVm>(
            (nl?.Items ?? new()).Select(i => new NewsletterRowVm(i)), unansweredShared);
    }

    /// <summary>
    /// The group totals use each list's Total, so they are computed on every read from the list
    /// rather than stored.
    /// </summary>
    public string GroupTotalText(int total) => InsightLocalizer.L("insight.contact.totalItems", total);
    public string UnansweredAiTotalText => GroupTotalText(UnansweredAi.Total);
    public string UnansweredBurningTotalText => GroupTotalText(UnansweredBurning.Total);
    public string UnansweredOthersTotalText => GroupTotalText(UnansweredOthers.Total);
}
