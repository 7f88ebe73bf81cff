/*
 * Holds view-model data for the insight screens: one selectable, deletable row of the document
 * list, and the card pairing rules for each category. The row copies what it shows from an
 * InsightDocument once, at construction. Its commands call back to the host with the row itself.
 * InsightLayoutRules maps a category title key to an ordered list of rules, and each rule names a
 * left section type and zero, one or several right types.
 */
using Lanrera.Windows.Insights;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Models.Insights;
using SysMath = System.Math;

namespace Lanrera.Windows.Views.Insights;

/// <summary>
/// 마스터 목록의 한 행 — InsightWindow.DocumentRow / OwluiOS InsightDetailView의 TimelineRow 대응.
/// </summary>
public partial class InsightDocumentRowViewModel : ObservableObject
{
    public Guid DocumentId { get; }
    public string AccountEmail { get; }
    public string Title { get; }
    public string PeriodLabel { get; }
    public DateTime GeneratedAt { get; }
    public int SectionCount { get; }

    /// <summary>
    /// The generated IsActive property raises change notification when the host sets it; nothing in
    /// this class sets it.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// Joins the period name, the local generation month.day and the section count with middle
    /// dots. The count is the number of sections loaded on the document at construction.
    /// </summary>
    public string SubtitleLabel => $"{PeriodLabel} · {GeneratedAt:MM.dd} · {SectionCount}";
    public string DeleteLabel => InsightLocalizer.L("common.delete");

    public IAsyncRelayCommand SelectCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }

    public InsightDocumentRowViewModel(InsightDocument doc, string account,
        Func<InsightDocumentRowViewModel, Task> onSelect, Func<InsightDocumentRowViewModel, Task>? onDelete = null)
    {
        DocumentId = doc.Id;
        AccountEmail = account;
        // ToLocalTime treats a DateTime whose kind is Unspecified as UTC before converting.
        GeneratedAt = doc.GeneratedAt.ToLocalTime();
        SectionCount = doc.Sections.Count;
        var meta = InsightPayloadBuilder.InsightDocumentMetaOf(doc);
        // The title comes from document metadata; a null, empty or whitespace title falls back to
        // the localized untitled text.
        Title = string.IsNullOrWhiteSpace(meta.Title) ? InsightLocalizer.L("insight.untitled") : meta.Title!;
        // A period raw value that is not recognized is shown as the raw string itself instead of a
        // display name.
        PeriodLabel = InsightPeriodTypeExtensions.FromRawValue(doc.PeriodType)?.DisplayName() ?? doc.PeriodType;
        SelectCommand = new AsyncRelayCommand(() => onSelect(this));
        // Without a delete callback, the command completes at once and does nothing.
        DeleteCommand = new AsyncRelayCommand(() => onDelete?.Invoke(this) ?? Task.CompletedTask);
    }

}

/// <summary>
/// 카드 간 좌우 페어링 규칙 — `InsightLayoutSpec.rules(for:)`와 1:1 대응한다(섹션 타입 시퀀스 +
/// 좌우 페어링은 뷰에 섞지 않고 ViewModel 데이터로 둔다).
/// </summary>
public sealed class InsightLayoutRule
{
    public InsightLayoutKind Kind { get; }
    public InsightSectionType Left { get; }
    public IReadOnlyList<InsightSectionType> Right { get; }

    private InsightLayoutRule(InsightLayoutKind kind, InsightSectionType left, IReadOnlyList<InsightSectionType> right)
    {
        Kind = kind;
        Left = left;
        Right = right;
    }

    /// <summary>
    /// Single carries an empty right list and Pair a one-element list, so code that reads Right can
    /// treat every kind the same way.
    /// </summary>
    public static InsightLayoutRule Single(InsightSectionType t) => new(InsightLayoutKind.Single, t, Array.Empty<InsightSectionType>());
    public static InsightLayoutRule Pair(InsightSectionType a, InsightSectionType b) => new(InsightLayoutKind.Pair, a, new[] { b });
    public static InsightLayoutRule LeftRight(InsightSectionType left, params InsightSectionType[] rights) =>
        new(InsightLayoutKind.LeftRight, left, rights);
}

public static class InsightLayoutRules
{
    /// <summary>
    /// An unrecognized key yields an empty list. Rule order is the display order of the category's
    /// cards, and this table uses only Single and Pair rules.
    /// </summary>
    public static IReadOnlyList<InsightLayoutRule> For(string titleKey) => titleKey switch
    {
        "insight.cat.overview" => new[]
        {
            InsightLayoutRule.Single(InsightSectionType.Volume),
            InsightLayoutRule.Pair(InsightSectionType.TimePattern, InsightSectionType.AfterHours),
            InsightLayoutRule.Single(InsightSectionType.AutomatedSenderRatio),
        },
        "insight.cat.inbound" => new[]
        {
            InsightLayoutRule.Pair(InsightSectionType.UserReadRate, InsightSectionType.ReadRateSummary),
            InsightLayoutRule.Pair(InsightSectionType.ReadTimePattern, InsightSectionType.BurningAnalysis),
        },
        "insight.cat.outbound" => new[]
        {
            InsightLayoutRule.Single(InsightSectionType.ReplyIntensity),
            InsightLayoutRule.Pair(InsightSectionType.ReplyRate, InsightSectionType.ResponseTime),
            InsightLayoutRule.Pair(InsightSectionType.AiReplySuggestion, InsightSectionType.AiForwardSuggestion),
        },
        "insight.cat.features" => new[]
        {
            InsightLayoutRule.Single(InsightSectionType.WorkflowDependency),
            InsightLayoutRule.Pair(InsightSectionType.AgentChatActivity, InsightSectionType.WorkflowActivity),
            InsightLayoutRule.Single(InsightSectionType.ReminderStats),
            InsightLayoutRule.Single(InsightSectionType.NetworkGroupRecommendation),
        },
        "insight.cat.relationship" => new[]
        {
            InsightLayoutRule.Pair(InsightSectionType.TopSenders, InsightSectionType.TopRecipients),
            InsightLayoutRule.Pair(InsightSectionType.TopCollaborators, InsightSectionType.RelationshipTrend),
            InsightLayoutRule.Pair(InsightSectionType.NewContacts, InsightSectionType.OneWayRelationship),
        },
        "insight.cat.cleanup" => new[]
        {
            InsightLayoutRule.Single(InsightSectionType.AwaitingReply),
            InsightLayoutRule.Single(InsightSectionType.UnreadNewsletters),
            InsightLayoutRule.Single(InsightSectionType.LongestThreads),
        },
        _ => Array.Empty<InsightLayoutRule>(),
    };
}
