/*
 * Maps each InsightSectionType to its JSON wire string and back, builds the localization keys for
 * UI titles and descriptions, and fixes the order in which the toggle dialog groups sections.
 * RawValues is the single source: ByRawValue inverts it, and CamelKey falls back to it for any
 * case its switch omits. Categorized lists the dialog's groups, and CategorizedTypes flattens them
 * in that order. Unanswered has a raw value but sits in no category, so it appears in neither
 * Categorized nor CategorizedTypes. RawValue indexes the dictionary directly, so an enum value
 * without an entry, such as an integer cast, throws KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lanrera.Windows.Models.Insights;

/// <summary>
/// 每个 section type 的本地化 metadata —— 显示名 / 描述字符串（用于 UI 角标 + toggle dialog）。
/// raw value 是 JSON wire-format id（日常用户界面不直接显示）。
/// </summary>
public static class InsightSectionTypeExtensions
{
    /// <summary>
    /// JSON wire format 字符串，序列化 section 时作 type id。
    /// </summary>
    public static string RawValue(this InsightSectionType type) => RawValues[type];

    /// <summary>raw value → enum，精确匹配；识别不到返 null。</summary>
    public static InsightSectionType? FromRawValue(string? raw)
    {
        // The null check has to come before the lookup, because Dictionary.TryGetValue throws
        // ArgumentNullException on a null key. With the check, a missing or null JSON field simply
        // yields null, the same result as an unknown id.
        if (raw is null) return null;
        // The lookup uses the default string comparer, which is ordinal and case-sensitive. For
        // example, "reply_rate" gives ReplyRate, while "Reply_Rate" and the camelCase "replyRate"
        // both give null. Callers therefore have to treat null as an unrecognised section type
        // rather than assume every stored id round-trips.
        return ByRawValue.TryGetValue(raw, out var t) ? t : null;
    }

    /// <summary>当前语言下的 enum case 标题，用于 UI 角标 + toggle dialog 列表显示。</summary>
    public static string DisplayName(this InsightSectionType type) => Localize($"insight.type.{CamelKey(type)}");

    /// <summary>图表类型的 1-2 句白话说明，toggle dialog 副标题用。</summary>
    public static string Description(this InsightSectionType type) => Localize($"insight.type.{CamelKey(type)}.desc");

    /// <summary>enum case 名按 camelCase 拼到 <c>insight.type.</c> 后面；未列出的 case 回落到 RawValue。</summary>
    private static string CamelKey(this InsightSectionType type) => type switch
    {
        InsightSectionType.ReplyRate => "replyRate",
        InsightSectionType.TopSenders => "topSenders",
        InsightSectionType.TopRecipients => "topRecipients",
        InsightSectionType.NewContacts => "newContacts",
        InsightSectionType.TopCollaborators => "topCollaborators",
        InsightSectionType.ThreadDepth => "threadDepth",
        InsightSectionType.ForwardStats => "forwardStats",
        InsightSectionType.ReminderStats => "reminderStats",
        InsightSectionType.FlagStats => "flagStats",
        InsightSectionType.CategoryBreakdown => "categoryBreakdown",
        InsightSectionType.AccountStats => "accountStats",
        InsightSectionType.MonthOverMonth => "monthOverMonth",
        InsightSectionType.ResponseTime => "responseTime",
        InsightSectionType.TimePattern => "timePattern",
        InsightSectionType.FadingContacts => "fadingContacts",
        InsightSectionType.ReplyIntensity => "replyIntensity",
        InsightSectionType.AfterHours => "afterHours",
        InsightSectionType.AwaitingReply => "awaitingReply",
        InsightSectionType.UnreadNewsletters => "unreadNewsletters",
        InsightSectionType.LongestThreads => "longestThreads",
        InsightSectionType.AutomatedSenderRatio => "automatedSenderRatio",
        InsightSectionType.RelationshipTrend => "relationshipTrend",
        InsightSectionType.OneWayRelationship => "oneWayRelationship",
        InsightSectionType.DomainAnalysis => "domainAnalysis",
        InsightSectionType.RecipientGroupOutbound => "recipientGroupOutbound",
        InsightSectionType.RecipientGroupInbound => "recipientGroupInbound",
        InsightSectionType.RecipientGroupShared => "recipientGroupShared",
        InsightSectionType.NetworkGroupRecommendation => "networkGroupRecommendation",
        InsightSectionType.UserReadRate => "userReadRate",
        InsightSectionType.ReadRateSummary => "readRateSummary",
        InsightSectionType.BurningAnalysis => "burningAnalysis",
        InsightSectionType.AiReplySuggestion => "aiReplySuggestion",
        InsightSectionType.AiForwardSuggestion => "aiForwardSuggestion",
        InsightSectionType.WorkflowDependency => "workflowDependency",
        InsightSectionType.ReadTimePattern => "readTimePattern",
        InsightSectionType.AgentChatActivity => "agentChatActivity",
        InsightSectionType.WorkflowActivity => "workflowActivity",
        _ => RawValues[type],
    };

    /// <summary>
    /// DisplayName and Description both pass their keys through here. For ReplyRate the keys are
    /// "insight.type.replyRate" and "insight.type.replyRate.desc". Volume and Unanswered are absent
    /// from the CamelKey switch, so their keys come from the raw value, giving
    /// "insight.type.volume". Those single-word raw values already match their camelCase form. A
    /// multi-word case added to RawValues but not to the switch would instead get a snake_case key
    /// such as "insight.type.foo_bar".
    /// </summary>
    private static string Localize(string key) => Lanrera.Windows.Insights.InsightLocalizer.L(key);

    /// <summary>每个 section type 对应的 JSON wire-format raw value。</summary>
    private static readonly IReadOnlyDictionary<InsightSectionType, string> RawValues = new Dictionary<InsightSectionType, string>
    {
        [InsightSectionType.Volume] = "volume",
        [InsightSectionType.ReplyRate] = "reply_rate",
        [InsightSectionType.Unanswered] = "unanswered",
        [InsightSectionType.TopSenders] = "top_senders",
        [InsightSectionType.TopRecipients] = "top_recipients",
        [InsightSectionType.NewContacts] = "new_contacts",
        [InsightSectionType.TopCollaborators] = "top_collaborators",
        [InsightSectionType.ThreadDepth] = "thread_depth",
        [InsightSectionType.ForwardStats] = "forward_stats",
        [InsightSectionType.ReminderStats] = "reminder_stats",
        [InsightSectionType.FlagStats] = "flag_stats",
        [InsightSectionType.CategoryBreakdown] = "category_breakdown",
        [InsightSectionType.AccountStats] = "account_stats",
        [InsightSectionType.MonthOverMonth] = "month_over_month",
        [InsightSectionType.ResponseTime] = "response_time",
        [InsightSectionType.TimePattern] = "time_pattern",
        [InsightSectionType.FadingContacts] = "fading_contacts",
        [InsightSectionType.ReplyIntensity] = "reply_intensity",
        [InsightSectionType.AfterHours] = "after_hours",
        [InsightSectionType.AwaitingReply] = "awaiting_reply",
        [InsightSectionType.UnreadNewsletters] = "unread_newsletters",
        [InsightSectionType.LongestThreads] = "longest_threads",
        [InsightSectionType.AutomatedSenderRatio] = "automated_sender_ratio",
        [InsightSectionType.RelationshipTrend] = "relationship_trend",
        [InsightSectionType.OneWayRelationship] = "one_way_relationship",
        [InsightSectionType.DomainAnalysis] = "domain_analysis",
        [InsightSectionType.RecipientGroupOutbound] = "recipient_group_outbound",
        [InsightSectionType.RecipientGroupInbound] = "recipient_group_inbound",
        [InsightSectionType.RecipientGroupShared] = "recipient_group_shared",
        [InsightSectionType.NetworkGroupRecommendation] = "network_group_recommendation",
        [InsightSectionType.UserReadRate] = "user_read_rate",
        [InsightSectionType.ReadRateSummary] = "read_rate_summary",
        [InsightSectionType.BurningAnalysis] = "burning_analysis",
        [InsightSectionType.AiReplySuggestion] = "ai_reply_suggestion",
        [InsightSectionType.AiForwardSuggestion] = "ai_forward_suggestion",
        [InsightSectionType.WorkflowDependency] = "workflow_dependency",
        [InsightSectionType.ReadTimePattern] = "read_time_pattern",
        [InsightSectionType.AgentChatActivity] = "agent_chat_activity",
        [InsightSectionType.WorkflowActivity] = "workflow_activity",
    };

    /// <summary>
    /// Static field initializers run in textual order, so RawValues must stay declared above this
    /// line. If it were moved below, ToDictionary would run on a null source and the type
    /// initializer would fail. The same ordering rule applies to Categorized, which must stay above
    /// CategorizedTypes. ToDictionary also throws if two enum cases share a raw value. Every string
    /// in RawValues must therefore be unique for any member of this class to be usable.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, InsightSectionType> ByRawValue =
        RawValues.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>UI 分类顺序 — Dialog 按此渲染 section。</summary>
    public static IReadOnlyList<SectionCategory> Categorized { get; } = new[]
    {
        new SectionCategory("insight.cat.overview", new[]
        {
            InsightSectionType.Volume,
            InsightSectionType.CategoryBreakdown,
            InsightSectionType.TimePattern,
            InsightSectionType.AfterHours,
            InsightSectionType.AutomatedSenderRatio,
        }),
        new SectionCategory("insight.cat.inbound", new[]
        {
            InsightSectionType.UserReadRate,
            InsightSectionType.ReadRateSummary,
            InsightSectionType.ReadTimePattern,
            InsightSectionType.BurningAnalysis,
        }),
        new SectionCategory("insight.cat.outbound", new[]
        {
            InsightSectionType.ReplyIntensity,
            InsightSectionType.ReplyRate,
            InsightSectionType.ResponseTime,
            InsightSectionType.AiReplySuggestion,
            InsightSectionType.AiForwardSuggestion,
        }),
        new SectionCategory("insight.cat.features", new[]
        {
            InsightSectionType.WorkflowDependency,
            InsightSectionType.AgentChatActivity,
            InsightSectionType.WorkflowActivity,
            InsightSectionType.ReminderStats,
            InsightSectionType.NetworkGroupRecommendation,
        }),
        new SectionCategory("insight.cat.relationship", new[]
        {
            InsightSectionType.TopCollaborators,
            InsightSectionType.NewContacts,
            InsightSectionType.TopSenders,
            InsightSectionType.TopRecipients,
            InsightSectionType.OneWayRelationship,
            InsightSectionType.RelationshipTrend,
        }),
        new SectionCategory("insight.cat.cleanup", new[]
        {
            InsightSectionType.AwaitingReply,
            InsightSectionType.UnreadNewsletters,
            InsightSectionType.LongestThreads,
        }),
    };

    /// <summary>全集 — order 跟着 <see cref="Categorized"/>。</summary>
    public static IReadOnlyList<InsightSectionType> CategorizedTypes { get; } =
        Categorized.SelectMany(c => c.Types).ToList();

    /// <summary>UI 分类 — TitleKey 是本地化 key，Types 是划归该类的 case 集合。</summary>
    /// <param name="TitleKey">分类显示名的本地化 key。</param>
    /// <param name="Types">该分类下包含的 section type 列表。</param>
    public sealed record SectionCategory(string TitleKey, IReadOnlyList<InsightSectionType> Types);
}
