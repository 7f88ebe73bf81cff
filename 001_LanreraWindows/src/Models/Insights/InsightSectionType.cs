namespace Lanrera.Windows.Models.Insights;

/// <summary>
/// Kind of an insight section. The wire id of each case (its raw value) is in
/// <see cref="InsightSectionTypeExtensions"/>.
/// </summary>
public enum InsightSectionType
{
    Volume,
    ReplyRate,
    Unanswered,
    TopSenders,
    TopRecipients,
    NewContacts,
    TopCollaborators,
    ThreadDepth,
    ForwardStats,
    ReminderStats,
    FlagStats,
    CategoryBreakdown,
    AccountStats,
    MonthOverMonth,
    ResponseTime,
    TimePattern,
    FadingContacts,
    ReplyIntensity,
    AfterHours,
    AwaitingReply,
    UnreadNewsletters,
    LongestThreads,
    AutomatedSenderRatio,
    RelationshipTrend,
    OneWayRelationship,
    DomainAnalysis,
    RecipientGroupOutbound,
    RecipientGroupInbound,
    RecipientGroupShared,
    NetworkGroupRecommendation,
    UserReadRate,
    ReadRateSummary,
    BurningAnalysis,
    AiReplySuggestion,
    AiForwardSuggestion,
    WorkflowDependency,
    ReadTimePattern,
    AgentChatActivity,
    WorkflowActivity,
}
