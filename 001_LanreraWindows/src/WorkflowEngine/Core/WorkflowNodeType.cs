/*
 * Defines every workflow node kind, and through extension methods the facts keyed by kind: its
 * snake_case wire name and the reverse lookup, its Trigger/Action/End category, port counts, run
 * timeout, required permissions, and the type sets that limit body access and content flow.
 * Category drives the rest: InputCount is derived from it, and WorkflowConnectionRules reads
 * Category, InputCount and OutputCount to refuse edges. The lookup tables are static fields, and
 * C# initializes them in declaration order, so a table other initializers read must stay above
 * them. Every enum member needs a RawValues entry, or RawValue throws.
 */
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
///   Workflow node registry, grouped by <see cref="WorkflowNodeCategory"/>:
///     WorkflowNodeCategory.Trigger - data sources that start a workflow
///     WorkflowNodeCategory.Action  - LLM agent and business actions
///     WorkflowNodeCategory.End     - terminals
/// </summary>
public enum WorkflowNodeType
{
    /// <summary>
    /// These five are the only members the Category switch names as triggers, so they get zero
    /// inputs from InputCount and ReadMail from RequiredPermissions.
    /// </summary>
    TriggerEmailAddress,
    TriggerOrganization,
    TriggerAIInbox,
    TriggerSchedule,
    TriggerManual,

    /// <summary>
    /// No action member is listed in Category; they all fall to its default arm, which is how any
    /// new member ends up classed as Action.
    /// </summary>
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

    /// <summary>
    /// These four are the Category End arm and the zero arm of OutputCount, so
    /// WorkflowConnectionRules refuses any edge that starts from them.
    /// </summary>
    EndSimple,
    EndDrafting,
    EndAIProposal,
    EndNoAction,

    /// <summary>
    /// Although it sits after the end members, Category's default arm still classes it as an Action
    /// with one input and one output; its position changes only its underlying integer.
    /// </summary>
    ActionCalendarPropose,
}

/// <summary>
/// The explicit values pin each category to a fixed integer, so reordering the members here does
/// not renumber them.
/// </summary>
public enum WorkflowNodeCategory
{
    Trigger = 0,
    Action = 1,
    End = 2,
}

public static class WorkflowNodeTypeExtensions
{
    /// <summary>
    /// Must stay the first static field: BuildFromRawValues and the LlmCreatableRawValues
    /// initializer both read it during type initialization, and the latter calls RawValue on every
    /// enum member, so an unmapped member makes the whole type fail to initialize.
    /// </summary>
    private static readonly Dictionary<WorkflowNodeType, string> RawValues = new()
    {
        [WorkflowNodeType.TriggerEmailAddress] = "trigger_email_address",
        [WorkflowNodeType.TriggerOrganization] = "trigger_organization",
        [WorkflowNodeType.TriggerAIInbox] = "trigger_ai_inbox",
        [WorkflowNodeType.TriggerSchedule] = "trigger_schedule",
        [WorkflowNodeType.TriggerManual] = "trigger_manual",
        [WorkflowNodeType.ActionComposeMail] = "action_compose_mail",
        [WorkflowNodeType.ActionFilter] = "action_filter",
        [WorkflowNodeType.ActionRecipientSuggestion] = "action_recipient_suggestion",
        [WorkflowNodeType.ActionMailEdit] = "action_mail_edit",
        [WorkflowNodeType.ActionMailClassify] = "action_mail_classify",
        [WorkflowNodeType.ActionAttachment] = "action_attachment",
        [WorkflowNodeType.ActionMailSummary] = "action_mail_summary",
        [WorkflowNodeType.ActionCalendar] = "action_calendar",
        [WorkflowNodeType.ActionAPIRequest] = "action_api_request",
        [WorkflowNodeType.ActionFile] = "action_file",
        [WorkflowNodeType.ActionDataSheet] = "action_data_sheet",
        [WorkflowNodeType.ActionLoopDataSheet] = "action_loop_data_sheet",
        [WorkflowNodeType.ActionBindingDataSheet] = "action_binding_data_sheet",
        [WorkflowNodeType.ActionBulkMail] = "action_bulk_mail",
        [WorkflowNodeType.ActionWebCrawl] = "action_web_crawl",
        [WorkflowNodeType.ActionMailQuery] = "action_mail_query",
        [WorkflowNodeType.ActionMailAggregate] = "action_mail_aggregate",
        [WorkflowNodeType.ActionDocument] = "action_document",
        [WorkflowNodeType.ActionHumanApproval] = "action_human_approval",
        [WorkflowNodeType.ActionAlarm] = "action_alarm",
        [WorkflowNodeType.EndSimple] = "end_simple",
        [WorkflowNodeType.EndDrafting] = "end_drafting",
        [WorkflowNodeType.EndAIProposal] = "end_ai_proposal",
        [WorkflowNodeType.EndNoAction] = "end_no_action",
        [WorkflowNodeType.ActionCalendarPropose] = "action_calendar_propose",
    };

    // Unknown raw values do not resolve (FromRawValue returns null). The end_drafting, end_ai_proposal
    // and end_no_action raw values are read back as EndSimple.
    private static readonly Dictionary<string, WorkflowNodeType> FromRawValues = BuildFromRawValues();

    /// <summary>
    /// Inverts RawValues, then overwrites three keys, so FromRawValue(EndDrafting.RawValue())
    /// yields EndSimple and not EndDrafting; the overrides must follow the inversion or it would
    /// restore the original mapping.
    /// </summary>
    private static Dictionary<string, WorkflowNodeType> BuildFromRawValues()
    {
        // ToDictionary throws on a repeated key, so two members sharing one raw string would break
        // type initialization.
        var d = RawValues.ToDictionary(kv => kv.Value, kv => kv.Key);
        d["end_drafting"] = WorkflowNodeType.EndSimple;
        d["end_ai_proposal"] = WorkflowNodeType.EndSimple;
        d["end_no_action"] = WorkflowNodeType.EndSimple;
        return d;
    }

    /// <summary>
    /// Indexer lookup: an enum value without a table entry, such as an out-of-range cast integer,
    /// throws KeyNotFoundException rather than returning null.
    /// </summary>
    public static string RawValue(this WorkflowNodeType type) => RawValues[type];

    /// <summary>
    /// Matching is exact and case-sensitive, so "Action_Filter" or a string with padding returns
    /// null just like an unknown name.
    /// </summary>
    public static WorkflowNodeType? FromRawValue(string raw) =>
        FromRawValues.TryGetValue(raw, out var t) ? t : null;

    /// <summary>
    /// Lists only the trigger and end members, so the default arm decides every action, including
    /// any member added later.
    /// </summary>
    public static WorkflowNodeCategory Category(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress or
        WorkflowNodeType.TriggerOrganization or
        WorkflowNodeType.TriggerAIInbox or
        WorkflowNodeType.TriggerSchedule or
        WorkflowNodeType.TriggerManual => WorkflowNodeCategory.Trigger,
        WorkflowNodeType.EndSimple or
        WorkflowNodeType.EndDrafting or
        WorkflowNodeType.EndAIProposal or
        WorkflowNodeType.EndNoAction => WorkflowNodeCategory.End,
        _ => WorkflowNodeCategory.Action,
    };

    /// <summary>
    /// ActionAPIRequest alone is retired; it still keeps its raw value, timeout and ExternalApi
    /// permission.
    /// </summary>
    public static bool IsRetired(this WorkflowNodeType type) => type == WorkflowNodeType.ActionAPIRequest;

    /// <summary>
    /// Matches the same three types that share the DataSheet permission and the 120/240-second
    /// timeout rule below.
    /// </summary>
    public static bool IsDataSheetFamily(this WorkflowNodeType type) =>
        type is WorkflowNodeType.ActionDataSheet
            or WorkflowNodeType.ActionLoopDataSheet
            or WorkflowNodeType.ActionBindingDataSheet;

    /// <summary>
    /// Only the compose-mail and calendar actions qualify.
    /// </summary>
    public static bool CanHostAttachedTrigger(this WorkflowNodeType type) =>
        type is WorkflowNodeType.ActionComposeMail or WorkflowNodeType.ActionCalendar;

    /// <summary>
    /// End nodes still report one input, so edges can end at them; only triggers refuse incoming
    /// edges.
    /// </summary>
    public static int InputCount(this WorkflowNodeType type) =>
        type.Category() == WorkflowNodeCategory.Trigger ? 0 : 1;

    /// <summary>
    /// Outputs are zero-based, so a filter exposes indices 0 and 1; WorkflowConnectionRules treats
    /// output 1 to input 1 as the data-sheet binding channel, not a main edge.
    /// </summary>
    public static int OutputCount(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.ActionFilter => 2,
        WorkflowNodeType.EndSimple or
        WorkflowNodeType.EndDrafting or
        WorkflowNodeType.EndAIProposal or
        WorkflowNodeType.EndNoAction => 0,
        _ => 1,
    };

    /// <summary>
    /// A positive per-node timeout in <paramref name="config"/> wins; otherwise each node type has its
    /// own default, in seconds.
    /// </summary>
    public static int DefaultTimeoutSeconds(this WorkflowNodeType type, WorkflowNodeConfig? config = null)
    {
        // A NodeTimeout of zero or less is ignored rather than meaning no limit; for example, a
        // value of 0 falls through to the per-type default.
        if (config?.NodeTimeout is int nodeTimeout && nodeTimeout > 0) return nodeTimeout;

        // Schedule and manual triggers get a margin of 60 seconds: SchedulerTimeoutMinutes 10
        // gives 10*60+60 = 660, and no positive setting gives 1800+60 = 1860. Data-sheet nodes
        // take 240 when any field mapping has a non-blank SourceTemplate, else 120, and null
        // mappings give 120. Unlisted types such as ActionMailSummary, ActionAlarm and
        // ActionCalendarPropose take the 90-second default arm.
        return type switch
        {
            WorkflowNodeType.TriggerSchedule or WorkflowNodeType.TriggerManual =>
                (config?.SchedulerTimeoutMinutes is int minutes && minutes > 0 ? minutes * 60 : 1800) + 60,
            WorkflowNodeType.ActionWebCrawl => 300,
            WorkflowNodeType.ActionBulkMail => 300,
            WorkflowNodeType.ActionComposeMail => 90,
            WorkflowNodeType.ActionRecipientSuggestion => 60,
            WorkflowNodeType.ActionCalendar => 60,
            WorkflowNodeType.ActionFilter => 45,
            WorkflowNodeType.ActionDataSheet or
            WorkflowNodeType.ActionLoopDataSheet or
            WorkflowNodeType.ActionBindingDataSheet =>
                config?.DataSheetFieldMappings?.Any(m => !string.IsNullOrWhiteSpace(m.SourceTemplate)) == true ? 240 : 120,
            WorkflowNodeType.ActionDocument => 90,
            WorkflowNodeType.ActionAttachment or WorkflowNodeType.ActionFile => 60,
            WorkflowNodeType.ActionMailEdit or WorkflowNodeType.ActionMailClassify => 30,
            WorkflowNodeType.EndSimple or
            WorkflowNodeType.EndDrafting or
            WorkflowNodeType.EndAIProposal or
            WorkflowNodeType.EndNoAction => 60,
            _ => 90,
        };
    }

    /// <summary>
    /// The permissions a node of this type needs to run; unhandled types need none.
    /// </summary>
    public static IReadOnlySet<PermissionScope> RequiredPermissions(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress or
        WorkflowNodeType.TriggerOrganization or
        WorkflowNodeType.TriggerAIInbox or
        WorkflowNodeType.TriggerSchedule or
        WorkflowNodeType.TriggerManual => new HashSet<PermissionScope> { PermissionScope.ReadMail },
        WorkflowNodeType.ActionFilter => new HashSet<PermissionScope> { PermissionScope.ReadMail },
        WorkflowNodeType.ActionComposeMail => new HashSet<PermissionScope> { PermissionScope.AiCompose },
        WorkflowNodeType.ActionCalendar or
        WorkflowNodeType.ActionCalendarPropose => new HashSet<PermissionScope> { PermissionScope.Calendar },
        WorkflowNodeType.ActionAPIRequest => new HashSet<PermissionScope> { PermissionScope.ExternalApi },
        WorkflowNodeType.ActionRecipientSuggestion => new HashSet<PermissionScope> { PermissionScope.ReadMail, PermissionScope.AiCompose },
        WorkflowNodeType.ActionMailSummary => new HashSet<PermissionScope> { PermissionScope.ReadMail, PermissionScope.AiCompose },
        WorkflowNodeType.ActionMailEdit => new HashSet<PermissionScope> { PermissionScope.EditMail },
        WorkflowNodeType.ActionMailClassify => new HashSet<PermissionScope> { PermissionScope.EditMail },
        WorkflowNodeType.ActionAttachment => new HashSet<PermissionScope> { PermissionScope.ReadMail, PermissionScope.FileRead },
        WorkflowNodeType.ActionFile => new HashSet<PermissionScope> { PermissionScope.FileRead, PermissionScope.FileWrite },
        WorkflowNodeType.ActionDataSheet or
        WorkflowNodeType.ActionLoopDataSheet or
        WorkflowNodeType.ActionBindingDataSheet => new HashSet<PermissionScope> { PermissionScope.DataSheet },
        WorkflowNodeType.ActionBulkMail => new HashSet<PermissionScope> { PermissionScope.BulkMail, PermissionScope.SendMail, PermissionScope.DataSheet },
        WorkflowNodeType.ActionWebCrawl => new HashSet<PermissionScope> { PermissionScope.WebCrawl },
        WorkflowNodeType.ActionMailQuery => new HashSet<PermissionScope> { PermissionScope.ReadMail },
        WorkflowNodeType.ActionMailAggregate => new HashSet<PermissionScope> { PermissionScope.ReadMail },
        WorkflowNodeType.ActionDocument => new HashSet<PermissionScope> { PermissionScope.Document },
        WorkflowNodeType.ActionHumanApproval => new HashSet<PermissionScope> { PermissionScope.AiCompose, PermissionScope.SendMail },
        WorkflowNodeType.ActionAlarm => new HashSet<PermissionScope>(),
        WorkflowNodeType.EndSimple => new HashSet<PermissionScope>(),
        WorkflowNodeType.EndDrafting => new HashSet<PermissionScope> { PermissionScope.SendMail },
        WorkflowNodeType.EndAIProposal => new HashSet<PermissionScope> { PermissionScope.AiCompose },
        WorkflowNodeType.EndNoAction => new HashSet<PermissionScope>(),
        _ => new HashSet<PermissionScope>(),
    };

    /// <summary>The wire name of a human_approval mode; unknown modes fall back to draft_review.</summary>
    public static string RawValue(this HumanApprovalMode mode) => mode switch
    {
        HumanApprovalMode.DraftReview => "draft_review",
        HumanApprovalMode.AiProposal => "ai_proposal",
        _ => "draft_review",
    };

    /// <summary>
    /// Membership is tested against BodyPrivilegedNodeTypes, which names ActionDataSheet but not
    /// the loop or binding data-sheet variants, so those two return false.
    /// </summary>
    public static bool CanReadRawBody(this WorkflowNodeType type) => BodyPrivilegedNodeTypes.Contains(type);

    /// <summary>
    /// The node types that may feed content into a node of this type: the document node accepts the
    /// wider <see cref="DocumentContentSourceNodeTypes"/> set, every other type only the mail summary.
    /// </summary>
    public static IReadOnlySet<WorkflowNodeType> ContentSourceNodeTypes(this WorkflowNodeType type) =>
        type == WorkflowNodeType.ActionDocument ? DocumentContentSourceNodeTypes : SummaryOnlyContentSourceNodeTypes;

    /// <summary>
    /// The node-type raw values offered to an LLM as creatable actions. Derived from the enum so an
    /// added member cannot drift out of sync with the raw-value table above. trigger_ai_inbox, the
    /// retired action_api_request and the end types that read back as end_simple are not offered.
    /// </summary>
    public static IReadOnlyList<string> LlmCreatableRawValues { get; } = Enum.GetValues<WorkflowNodeType>()
        .Where(t => t switch
        {
            WorkflowNodeType.TriggerAIInbox => false,
            WorkflowNodeType.ActionAPIRequest => false,
            WorkflowNodeType.EndDrafting or WorkflowNodeType.EndAIProposal or WorkflowNodeType.EndNoAction => false,
            _ => true,
        })
        .Select(t => t.RawValue())
        .ToList();

    /// <summary>
    /// The business-action node types whose parameters depend on an upstream mail summary.
    /// </summary>
    public static readonly IReadOnlySet<WorkflowNodeType> SummaryDependentNodeTypes = new HashSet<WorkflowNodeType>
    {
        WorkflowNodeType.ActionCalendar,
        WorkflowNodeType.ActionRecipientSuggestion,
        WorkflowNodeType.ActionDocument,
        WorkflowNodeType.ActionFile,
    };

    /// <summary>
    /// Node types that may read the raw mail body and attachment content.
    /// </summary>
    public static readonly IReadOnlySet<WorkflowNodeType> BodyPrivilegedNodeTypes = new HashSet<WorkflowNodeType>
    {
        WorkflowNodeType.ActionMailSummary,
        WorkflowNodeType.ActionMailEdit,
        WorkflowNodeType.ActionComposeMail,
        WorkflowNodeType.ActionAttachment,
        WorkflowNodeType.ActionDataSheet,
    };

    /// <summary>
    /// The node types that can feed content into a document node.
    /// </summary>
    public static readonly IReadOnlySet<WorkflowNodeType> DocumentContentSourceNodeTypes = new HashSet<WorkflowNodeType>
    {
        WorkflowNodeType.ActionMailSummary,
        WorkflowNodeType.ActionMailEdit,
        WorkflowNodeType.ActionComposeMail,
        WorkflowNodeType.ActionWebCrawl,
        WorkflowNodeType.ActionMailQuery,
    };

    /// <summary>
    /// The only node type that can feed content into any node other than a document node: the mail summary.
    /// </summary>
    private static readonly IReadOnlySet<WorkflowNodeType> SummaryOnlyContentSourceNodeTypes = new HashSet<WorkflowNodeType>
    {
        WorkflowNodeType.ActionMailSummary,
    };

    /// <summary>
    /// Unlike BodyPrivilegedNodeTypes, this set contains all three data-sheet-family types, along
    /// with the document and compose-mail actions.
    /// </summary>
    public static readonly IReadOnlySet<WorkflowNodeType> WebCrawlSinkNodeTypes = new HashSet<WorkflowNodeType>
    {
        WorkflowNodeType.ActionDocument,
        WorkflowNodeType.ActionDataSheet,
        WorkflowNodeType.ActionLoopDataSheet,
        WorkflowNodeType.ActionBindingDataSheet,
        WorkflowNodeType.ActionComposeMail,
    };
}
