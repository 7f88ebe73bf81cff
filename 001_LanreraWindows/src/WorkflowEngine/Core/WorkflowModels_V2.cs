using System.Text.Json.Serialization;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

public enum WorkflowNodeCategory
{
    Trigger, Action, End,
}

/// <summary>
/// Names carry the category prefix (Trigger, Action, End) that matches WorkflowNodeCategory.
/// </summary>
public enum WorkflowNodeType
{
    TriggerEmailAddress,
    TriggerOrganization,
    TriggerAIInbox,
    TriggerSchedule,
    TriggerManual,
    ActionComposeMail,
    ActionFilter,
    ActionRecipientSuggestion,
    ActionMailEdit,
    ActionMailClassify,
    ActionAttachment,
    ActionMailSummary,
    ActionCalendar,
    ActionAPIRequest,
    ActionFile,
    ActionDataSheet,
    ActionLoopDataSheet,
    ActionBindingDataSheet,
    ActionBulkMail,
    ActionWebCrawl,
    ActionMailQuery,
    ActionMailAggregate,
    ActionDocument,
    ActionHumanApproval,
    ActionAlarm,
    EndSimple,
    EndDrafting,
    EndAIProposal,
    EndNoAction,
    ActionCalendarPropose,
}

/// <summary>
/// None means the connection is accepted; every other value names the rule that rejected it.
/// </summary>
public enum ConnectionRejectReason
{
    None,
    SelfConnection,
    EndNodeHasNoOutput,
    DbChannelNeedsExactlyOneDataSheet,
    HostNotEligibleForBinding,
    DataSheetNeedsDbChannel,
    BindingPortNotForMainEdge,
    SourceHasNoOutput,
    TargetHasNoInput,
    BulkMailNeedsComposeUpstream,
    BulkMailNeedsMainOutput,
}

public enum HumanApprovalMode
{
    DraftReview,
    AiProposal,
}

/// <summary>
/// Serialized through a custom wire converter, so the JSON form is not necessarily the member name.
/// </summary>
[JsonConverter(typeof(FilterRepeatKindWireConverter))]
public enum FilterRepeatKind
{
    Count,
    Condition,
}
