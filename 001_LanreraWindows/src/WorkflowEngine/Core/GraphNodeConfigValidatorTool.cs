/*
 * Checks the fields of one workflow node against what its node type needs and returns a list of
 * validation issues. Validate reads the node's Config and the workflow's connection list, then
 * switches on the node type. Each case adds an Error when a required value is blank or the type is
 * retired, and a Warning when a node that produces output has no outgoing connection. Issues are
 * built through Issue, which adds the bracketed type prefix, or through One, which wraps a single
 * issue in a list. Rx supplies the suggestion arrays passed as Acceptable, and MsgKey builds its
 * key strings from one shared prefix. Nothing is mutated, and each call returns a new list, which
 * is empty when the node passes or its type has no case.
 */
using Lanrera.Windows.WorkflowEngine.Config;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Per-node SCHEMA validation: checks whether a single node's own fields
/// hold values its downstream consumer can actually use, complementing the
/// graph-local checks of <see cref="WorkflowValidatorTool"/>.
/// </summary>
public static class GraphNodeConfigValidatorTool
{
    // ---------------------------------------------------------- MessageKey tag
    // A validation issue carries a MessageKey identifying WHICH failure
    // this is, so a renderer can match on the key and take interpolated
    // args from the issue instead of parsing the rendered string.

    /// <summary>True when <paramref name="node"/> has at least one outgoing
    /// BINDING connection (an output-1 port with something connected).</summary>
    private static bool HasOutgoingBindingConnection(WorkflowNode node, WorkflowDefinition workflow)
    {
        // Matches any connection leaving this node from output index 1, whatever its target. The
        // scan is linear over all connections, and an empty connection list gives false.
        return workflow.Connections.Any(c => c.FromNodeId == node.Id && c.FromOutputIndex == 1);
    }

    /// <summary>True when <paramref name="node"/> has at least one incoming
    /// BINDING connection (an input-1 port with something connected).</summary>
    private static bool HasIncomingBindingConnection(WorkflowNode node, WorkflowDefinition workflow)
    {
        // The incoming counterpart of the check above: it matches any connection that ends at this
        // node's input index 1, whatever its source node or output index.
        return workflow.Connections.Any(c => c.ToNodeId == node.Id && c.ToInputIndex == 1);
    }

    /// <summary>Builds one validation issue, prefixed with the node's raw
    /// type in brackets when the canvas name differs from it.</summary>
    private static ValidationIssue Issue(
        WorkflowNode node,
        ValidationIssue.SeverityLevel severity,
        string message,
        string? field = null,
        string? messageKey = null,
        IReadOnlyList<string>? acceptable = null,
        IReadOnlyList<string>? messageArgs = null)
    {
        // The prefix appears only when the canvas name differs from the raw type string. For a
        // node named "Weekly report", the message "Schedule frequency is not set." becomes "[<raw
        // type>] Schedule frequency is not set."; a node whose name equals its raw type gets the
        // bare message.
        var prefix = node.Name != node.NodeType.RawValue() ? $"[{node.NodeType.RawValue()}] " : string.Empty;
        // NodeId and NodeName are copied so a renderer can point at the node. Field, MessageKey,
        // MessageArgs and Acceptable stay null unless the caller passes them, so type-level issues
        // such as retired nodes carry no field.
        return new ValidationIssue
        {
            NodeId = node.Id,
            NodeName = node.Name,
            Severity = severity,
            Message = $"{prefix}{message}",
            Field = field,
            MessageKey = messageKey,
            MessageArgs = messageArgs,
            Acceptable = acceptable,
        };
    }

    // 1:1 schema-rule → one-element list helper: removes the allocation noise of
    // wrapping a single Issue() in an explicit List<ValidationIssue>.
    private static List<ValidationIssue> One(
        WorkflowNode node,
        ValidationIssue.SeverityLevel severity,
        string message,
        string field,
        string? messageKey = null,
        IReadOnlyList<string>? acceptable = null,
        IReadOnlyList<string>? messageArgs = null)
    {
        // Unlike Issue, the field is required here, so every issue built through One names the
        // offending config field. Validate adds the result with AddRange.
        return new List<ValidationIssue> { Issue(node, severity, message, field, messageKey, acceptable, messageArgs) };
    }

    /// <summary>
    /// Checks one node's own fields against the schema rules of its type. A required field that
    /// is empty is an Error naming the field (with the <see cref="Rx"/> suggestions as acceptable
    /// fixes); a retired node type is an Error without a field; a missing downstream sink is a
    /// Warning.
    /// </summary>
    public static List<ValidationIssue> Validate(WorkflowNode node, WorkflowDefinition workflow)
    {
        // c is a short alias for the node's config, and E and W shorten the severity arguments in
        // the long case list below.
        var c = node.Config;
        const ValidationIssue.SeverityLevel E = ValidationIssue.SeverityLevel.Error;
        const ValidationIssue.SeverityLevel W = ValidationIssue.SeverityLevel.Warning;
        var issues = new List<ValidationIssue>();
        // Unlike the binding helpers, these flags ignore port indexes: a connection on any output
        // or input counts. Both are computed once before the switch, even for node types that
        // never read them.
        bool hasOut = workflow.Connections.Any(x => x.FromNodeId == node.Id);
        bool hasIn = workflow.Connections.Any(x => x.ToNodeId == node.Id);
        // Empty treats null, "" and whitespace-only strings alike, so a value of "   " counts as
        // unset. None treats a null collection the same as one with zero items.
        static bool Empty(string? v) => string.IsNullOrWhiteSpace(v);
        static bool None<T>(IReadOnlyCollection<T>? v) => v is null || v.Count == 0;

        // Cases use when guards, so a node whose guard fails matches no case and adds nothing.
        // Types with no case at all also fall through, and the method returns an empty list for
        // them.
        switch (node.NodeType)
        {
            // For example, a frequency of "  " makes Empty true, so one Error is added with field
            // triggerScheduleFrequency and both schedule suggestions.
            case WorkflowNodeType.TriggerSchedule when Empty(c.TriggerScheduleFrequency):
                issues.AddRange(One(node, E, "Schedule frequency is not set.", "triggerScheduleFrequency", acceptable: Rx.TriggerSchedule));
                break;
            // Blank entries are filtered out before counting, so ["", " "] becomes an empty list
            // and still raises the error. A null TargetEmails yields null through ?. and None
            // treats that as empty too.
            case WorkflowNodeType.TriggerEmailAddress when None(c.TargetEmails?.Where(e => !Empty(e)).ToList()):
                issues.AddRange(One(node, E, "No target email address is set.", "targetEmails", acceptable: Rx.TriggerEmailAddress));
                break;
            // The error needs both forms to be empty: a non-empty ID list or a single non-blank ID
            // is each enough to pass.
            case WorkflowNodeType.TriggerOrganization when None(c.TargetOrganizationIds) && Empty(c.TargetOrganizationId):
                issues.AddRange(One(node, E, "No target organization is set.", "targetOrganizationIds", acceptable: Rx.TriggerOrganization));
                break;
            // This is unconditional: any node of this type gets an Error whatever its config. The
            // error names no field, so Issue is called directly instead of One.
            case WorkflowNodeType.TriggerAIInbox:
                issues.Add(Issue(node, E, "The AI inbox trigger is retired; replace this node.", acceptable: Rx.TriggerAiInboxRetired));
                break;
            // Only an explicit true attach mode is checked; null or false skips the case. The host
            // is read from the node itself (AttachedToNodeId), not from its config.
            case WorkflowNodeType.TriggerManual when c.TriggerAttachMode == true && Empty(node.AttachedToNodeId):
                issues.AddRange(One(node, E, "The attached trigger has no host node.", "attachedToNodeId", acceptable: Rx.TriggerAttach));
                break;
            case WorkflowNodeType.ActionComposeMail:
                // A null mode defaults to Ai, which needs only the prompt. Any other mode checks
                // subject and body separately, so a manual node with both empty gets two Errors.
                if ((c.ComposeMailMode ?? ComposeMailMode.Ai) == ComposeMailMode.Ai)
                {
                    if (Empty(c.AiPrompt))
                        issues.AddRange(One(node, E, "The AI prompt for the mail is empty.", "aiPrompt", acceptable: Rx.ComposeAiPrompt));
                }
                else
                {
                    if (Empty(c.EmailSubjectTemplate))
                        issues.AddRange(One(node, E, "The mail subject is empty.", "emailSubjectTemplate", acceptable: Rx.ComposeSubject));
                    if (Empty(c.EmailBodyTemplate))
                        issues.AddRange(One(node, E, "The mail body is empty.", "emailBodyTemplate", acceptable: Rx.ComposeBody));
                }
                // The sink Warning is independent of the mode checks above, so one node can carry
                // both Errors and this Warning. Any outgoing connection on any port clears it.
                if (!hasOut)
                    issues.Add(Issue(node, W, "The composed mail goes nowhere; connect a review or send node.", acceptable: Rx.ComposeDownstream));
                break;
            // The filter fails only when all three routes are empty: no AI prompt, no condition
            // text, and no enabled rule. A null rule list counts as no rule through ?? false, and
            // a list whose rules are all disabled still fails. The issue names filterAiPrompt as
            // the field.
            case WorkflowNodeType.ActionFilter
                when Empty(c.FilterAiPrompt) && Empty(c.FilterCondition) && !(c.FilterRules?.Any(r => r.IsEnabled) ?? false):
                issues.AddRange(One(node, E, "The filter has no condition.", "filterAiPrompt", acceptable: Rx.Filter));
                break;
            case WorkflowNodeType.ActionRecipientSuggestion:
                // A null suggestion type defaults to History, which needs no prompt. Any other
                // type with a blank prompt is an Error.
                if ((c.RecipientSuggestionType ?? RecipientSuggestionType.History) != RecipientSuggestionType.History && Empty(c.RecipientSuggestionPrompt))
                    issues.AddRange(One(node, E, "The recipient prompt is empty.", "recipientSuggestionPrompt", acceptable: Rx.RecipientPrompt));
                // Any outgoing connection clears this Warning, whatever node type it leads to.
                if (!hasOut)
                    issues.Add(Issue(node, W, "The suggested recipients are not used; connect a compose node.", acceptable: Rx.RecipientDownstream));
                break;
            // The API request type is rejected outright, like the retired inbox trigger, and the
            // error names no field.
            case WorkflowNodeType.ActionAPIRequest:
                issues.Add(Issue(node, E, "The API request node is retired and cannot run.", acceptable: Rx.ApiNodeRetired));
                break;
            case WorkflowNodeType.ActionWebCrawl:
                // In Search mode either a query or an AI prompt is enough. Every other mode,
                // including a null mode, takes the URL branch, where blank entries are dropped
                // before counting.
                if (c.WebCrawlMode == WebCrawlMode.Search)
                {
                    if (Empty(c.WebCrawlSearchQuery) && Empty(c.WebCrawlAiPrompt))
                        issues.AddRange(One(node, E, "The web search query is empty.", "webCrawlSearchQuery", acceptable: Rx.WebCrawlQuery));
                }
                else if (None(c.WebCrawlUrls?.Where(u => !Empty(u)).ToList()))
                {
                    issues.AddRange(One(node, E, "No URL to read is set.", "webCrawlURLs", acceptable: Rx.WebCrawlUrls));
                }
                // This Warning is added in both crawl modes, after the URL or query checks.
                if (!hasOut)
                    issues.Add(Issue(node, W, "The crawl result goes nowhere; connect a document or data sheet node.", acceptable: Rx.WebCrawlSink));
                break;
            case WorkflowNodeType.ActionDocument:
                // Because of == true, a null DocumentAiGenerate counts as false and the template
                // is checked. The reported field follows the same choice, so it names the field
                // that was actually tested.
                if (c.DocumentAiGenerate == true ? Empty(c.DocumentAiPrompt) : Empty(c.DocumentContentTemplate))
                    issues.AddRange(One(node, E, "The document has no content.",
                        c.DocumentAiGenerate == true ? "documentAIPrompt" : "documentContentTemplate", acceptable: Rx.Document));
                break;
            // The three data sheet types share one rule. It passes if any one of these is set: a
            // sheet ID, an explicit true create-new flag, or an import path.
            case WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet or WorkflowNodeType.ActionBindingDataSheet
                when Empty(c.DataSheetId) && c.DataSheetCreateNewSheet != true && Empty(c.DataSheetImportPath):
                issues.AddRange(One(node, E, "No data sheet is chosen.", "dataSheetId", acceptable: Rx.DataSheetTarget));
                break;
            // A null approval mode defaults to DraftReview. A connection into any input of this
            // node clears the error, and the error names no field.
            case WorkflowNodeType.ActionHumanApproval
                when (c.ApprovalMode ?? HumanApprovalMode.DraftReview) == HumanApprovalMode.DraftReview && !hasIn:
                issues.Add(Issue(node, E, "Draft review has no composed mail to review.", acceptable: Rx.ApprovalUpstream));
                break;
            case WorkflowNodeType.ActionAttachment:
                // A size range needs at least one bound: a minimum alone or a maximum alone
                // passes. The error points at attachmentMinSize.
                if (c.AttachmentCondition == AttachmentCondition.SizeRange && c.AttachmentMinSize is null && c.AttachmentMaxSize is null)
                    issues.AddRange(One(node, E, "The size range is empty.", "attachmentMinSize", acceptable: Rx.AttachmentSize));
                // The two attachment conditions cannot both hold, so at most one of these two
                // Errors appears for a node.
                if (c.AttachmentCondition == AttachmentCondition.AiJudge && Empty(c.AttachmentAiPrompt))
                    issues.AddRange(One(node, E, "The AI prompt for attachments is empty.", "attachmentAIPrompt", acceptable: Rx.AttachmentAiPrompt));
                break;
            case WorkflowNodeType.ActionFile:
                // The file prompt is required only when AI is explicitly on; a null or false flag
                // skips the check.
                if (c.FileAiEnabled == true && Empty(c.FileAiPrompt))
                    issues.AddRange(One(node, E, "The AI prompt for the file is empty.", "fileAIPrompt", acceptable: Rx.FileAiPrompt));
                // Any outgoing connection clears this Warning, whatever node type it leads to.
                if (!hasOut)
                    issues.Add(Issue(node, W, "The found file is not used; connect a compose node.", acceptable: Rx.FileDownstream));
                break;
            case WorkflowNodeType.ActionCalendar:
                // The four calendar checks are independent, so errors accumulate. A create-type
                // node with both toggles on and no calendars in any of the lists gets four Errors
                // here.
                if (c.CalendarBusyBasedSchedule == true && c.CalendarAllowModifyExisting == true)
                    issues.AddRange(One(node, E, "Busyness scheduling and modifying existing events cannot both be on.", "calendarAllowModifyExisting", acceptable: Rx.CalendarToggleExclusive));
                // Selected calendars also serve as the busyness reference, so this fails only when
                // both lists are empty.
                if (c.CalendarBusyBasedSchedule == true && None(c.CalendarBusynessReferenceCalendars) && None(c.CalendarSelectedCalendars))
                    issues.AddRange(One(node, E, "No calendar to read busyness from.", "calendarBusynessReferenceCalendars", acceptable: Rx.CalendarBusynessReference));
                if (c.CalendarAllowModifyExisting == true && None(c.CalendarModifyReferenceCalendars))
                    issues.AddRange(One(node, E, "No calendar whose events may be modified.", "calendarModifyReferenceCalendars", acceptable: Rx.CalendarModifyReference));
                // A null action type defaults to CreateEvent. The target can be given either as a
                // selected-calendar list or as a single target calendar.
                if ((c.CalendarActionType ?? CalendarActionType.CreateEvent) == CalendarActionType.CreateEvent
                    && None(c.CalendarSelectedCalendars) && Empty(c.CalendarCreateTargetCalendar))
                    issues.AddRange(One(node, E, "No target calendar is set.", "calendarSelectedCalendars", acceptable: Rx.CalendarCreateTarget));
                break;
        }
        // The order of issues follows the order of the checks inside the matching case.
        return issues;
    }

    // -------------------------------------------------------- rx constants
    // Acceptable-value suggestions for the per-node schema rules, addressable by
    // name instead of as scattered anonymous array literals. Grouped by the node
    // whose schema declares them.
    private static class Rx
    {
        // ---- trigger_schedule
        public static readonly string[] TriggerSchedule =
        {
            "triggerScheduleFrequency: \"hourly\" | \"daily\" | \"weekly\" (simplest — this field alone is enough)",
            "triggerScheduleFrequency: \"daily\" + triggerScheduleHour: <int 0-23> + triggerScheduleMinute: <int 0-59> (same, but pick the run time; defaults to 09:00)",
        };

        // ---- trigger_email_address
        public static readonly string[] TriggerEmailAddress =
        {
            "targetEmails: [\"someone@example.com\"] (one or more exact addresses; incoming mail only, no wildcards/regex)",
        };

        // ---- trigger_organization
        public static readonly string[] TriggerOrganization =
        {
            "targetOrganizationIds: [\"<organization_id>\"] (preferred — one or more IDs of already-created organizations)",
            "targetOrganizationId: \"<organization_id>\" (single organization)",
        };

        // ---- trigger_ai_inbox (RETIRED)
        public static readonly string[] TriggerAiInboxRetired =
        {
            "remove_workflow_node(this node) + add_workflow_node(node_type: \"trigger_schedule\") — then set triggerScheduleFrequency",
            "remove_workflow_node(this node) + add_workflow_node(node_type: \"trigger_email_address\") — then set targetEmails",
            "remove_workflow_node(this node) + add_workflow_node(node_type: \"trigger_organization\") — then set targetOrganizationIds",
            "remove_workflow_node(this node) + add_workflow_node(node_type: \"trigger_manual\") — runs only when the user presses the 1-time run button",
        };

        // ---- trigger_manual
        public static readonly string[] TriggerAttach =
        {
            "attach_trigger_to_node(trigger=<this node>, host=<an action_calendar node>) — the calendar node becomes the start point",
            "attach_trigger_to_node(trigger=<this node>, host=<an action_compose_mail node>)",
        };

        // ---- node_compose_ai_mail
        public static readonly string[] ComposeAiPrompt =
        {
            "composeMailMode: \"ai\" (current mode) + aiPrompt: \"<what the mail should say>\"",
            "composeMailMode: \"manual\" + emailSubjectTemplate: \"<subject>\" + emailBodyTemplate: \"<body>\" (write it yourself instead)",
        };

        /// <summary>
        /// This list is offered when the manual-mode subject is blank. Its second entry suggests
        /// going back to AI mode instead of filling the field.
        /// </summary>
        public static readonly string[] ComposeSubject =
        {
            "emailSubjectTemplate: \"<subject line>\" (current mode is composeMailMode: \"manual\")",
            "composeMailMode: \"ai\" + aiPrompt: \"<what the mail should say>\" (let the AI write subject and body)",
        };

        /// <summary>
        /// This list is offered when the manual-mode body is blank, with the same AI-mode
        /// alternative as the subject list.
        /// </summary>
        public static readonly string[] ComposeBody =
        {
            "emailBodyTemplate: \"<mail body; may contain {{variables}}>\" (current mode is composeMailMode: \"manual\")",
            "composeMailMode: \"ai\" + aiPrompt: \"<what the mail should say>\" (let the AI write subject and body)",
        };

        /// <summary>
        /// This list goes with the compose sink Warning; the two entries offer a reviewed path and
        /// a direct send.
        /// </summary>
        public static readonly string[] ComposeDownstream =
        {
            "connect_workflow_nodes(from=<this node>, to=<an action_human_approval node>) — the user reviews the draft before it goes out",
            "connect_workflow_nodes(from=<this node>, to=<an action_bulk_mail node>) — send without review",
        };

        // ---- node_filter
        public static readonly string[] Filter =
        {
            "filterAiPrompt: \"<the condition in plain words>\" (simplest — the AI decides pass/fail)",
            "filterRules: [{ field: \"sender_email\", condition: \"contains\", value: \"<text>\", isEnabled: true }] (deterministic matching)",
        };

        // ---- node_recipients
        public static readonly string[] RecipientPrompt =
        {
            "recipientSuggestionPrompt: \"<who should receive this, in words>\"",
            "recipientSuggestionType: \"history\" (no prompt needed — picks from past correspondence)",
        };

        /// <summary>
        /// This is the single suggestion that goes with the recipient sink Warning.
        /// </summary>
        public static readonly string[] RecipientDownstream =
        {
            "connect_workflow_nodes(from=<this node>, to=<an action_compose_mail node>) — the suggested recipients are consumed there",
        };

        // ---- action_notify (RETIRED)
        public static readonly string[] ApiNodeRetired =
        {
            "remove_workflow_node(this node) — the node cannot run anymore. To notify someone use action_alarm or action_compose_mail + action_bulk_mail",
        };

        // ---- node_web_crawl
        public static readonly string[] WebCrawlUrls =
        {
            "webCrawlURLs: [\"https://<host>/<path>\"] (one or more full URLs — the current webCrawlMode reads fixed URLs)",
            "webCrawlMode: \"search\" + webCrawlSearchQuery: \"<what to search for>\" (switch to web search instead of fixed URLs)",
        };

        /// <summary>
        /// This list is offered when Search mode has neither a query nor an AI prompt. The third
        /// entry switches the node away from searching altogether.
        /// </summary>
        public static readonly string[] WebCrawlQuery =
        {
            "webCrawlSearchQuery: \"<what to search for>\" (simplest — current mode is webCrawlMode: \"search\")",
            "webCrawlAIPrompt: \"<describe what to look for; the AI builds the query>\"",
            "webCrawlMode: \"singleURL\" + webCrawlURLs: [\"https://…\"] (read a fixed page instead of searching)",
        };

        // ---- node_web_crawl (result sink)
        public static readonly string[] WebCrawlSink =
        {
            "connect_workflow_nodes(from=<this node>, to=<an action_document node>) — write the result into a document (simplest)",
            "connect_workflow_nodes(from=<this node>, to=<a data sheet node>, connection_type='database') — write the result into a database",
        };

        // ---- action_document
        public static readonly string[] Document =
        {
            "documentAIGenerate: true + documentAIPrompt: \"<what the document should contain>\"",
            "documentAIGenerate: false + documentContentTemplate: \"<the document body; may contain {{variables}}>\"",
        };

        // ---- data sheet target
        public static readonly string[] DataSheetTarget =
        {
            "dataSheetCreateNewSheet: true + dataSheetNewSheetName: \"<new sheet name>\" (simplest — the sheet is created on the first run)",
            "dataSheetId: \"<id of an existing sheet>\"",
            "dataSheetImportPath: \"<path to an .xlsx/.csv file>\" (the linked file itself is the database)",
        };

        // ---- node_human_approval
        public static readonly string[] ApprovalUpstream =
        {
            "connect_workflow_nodes(from=<an action_compose_mail node>, to=<this node>) — draft review reviews a composed mail",
            "approvalMode: \"ai_proposal\" (ask the user a question instead of reviewing a draft — no composed mail needed)",
        };

        // ---- node_attachment_check
        public static readonly string[] AttachmentSize =
        {
            "attachmentMinSize: <bytes, int> and/or attachmentMaxSize: <bytes, int> (current mode is attachmentCondition: \"size_range\")",
            "attachmentCondition: \"all\" (save every attachment — simplest)",
        };

        /// <summary>
        /// This list is offered for a blank AI prompt in ai_judge mode; its second entry drops the
        /// condition to save every attachment.
        /// </summary>
        public static readonly string[] AttachmentAiPrompt =
        {
            "attachmentAIPrompt: \"<which attachments to keep, in words>\" (current mode is attachmentCondition: \"ai_judge\")",
            "attachmentCondition: \"all\" (save every attachment — simplest)",
        };

        // ---- node_file_assistant
        public static readonly string[] FileAiPrompt =
        {
            "fileAIPrompt: \"<which file to find, in words — e.g. 'the latest quarterly report PDF'>\"",
        };

        /// <summary>
        /// This is the single suggestion that goes with the file sink Warning.
        /// </summary>
        public static readonly string[] FileDownstream =
        {
            "connect_workflow_nodes(from=<this node>, to=<an action_compose_mail node>) — the found file is attached there",
        };

        // ---- calendar create target
        public static readonly string[] CalendarCreateTarget =
        {
            "calendarSelectedCalendars: [\"<calendar name or id>\"] (simplest — this is the field advertised to you in the node's config fields)",
            "calendarCreateTargetCalendar: \"<calendar name or id>\" (single target calendar)",
            "calendarCreateTargetCalendar: \"primary\" (the account's default calendar — resolved at run time; use this when no calendar list is available instead of re-running diagnose/finalize, and tell the user the event goes to their default calendar)",
        };

        // ---- calendar busyness reference
        public static readonly string[] CalendarBusynessReference =
        {
            "calendarBusynessReferenceCalendars: [\"<calendar name or id>\"] (at least one calendar to read busyness from)",
            "calendarSelectedCalendars: [\"<calendar name or id>\"] (also accepted as the busyness reference set)",
        };

        // ---- mutual exclusion of the two scheduling toggles
        public static readonly string[] CalendarToggleExclusive =
        {
            "calendarAllowModifyExisting: false (keep busyness-based scheduling)",
            "calendarBusyBasedSchedule: false (keep 'modify existing events' instead)",
        };

        // ---- calendar modify-existing path
        public static readonly string[] CalendarModifyReference =
        {
            "calendarModifyReferenceCalendars: [\"<calendar name or id>\"] (at least one calendar whose events may be modified)",
            "calendarAllowModifyExisting: false (drop the 'modify existing events' option entirely)",
        };

        // ---- calendar create prompt
        public static readonly string[] CalendarAiPromptCreate =
        {
            "calendarAiPrompt: \"<what event to propose, in words — title, when, how long>\"",
        };

        // ---- calendar busy-scheduling prompt
        public static readonly string[] CalendarAiPromptBusy =
        {
            "calendarAiPrompt: \"<how to pick the free slot and what event to book there>\"",
        };
    }

    /// <summary>MessageKey vocabulary — one constant per validation FAILURE so a
    /// renderer looks it up here instead of parsing the issue string.</summary>
    private static class MsgKey
    {
        /// <summary>
        /// A const string plus a const string is itself a compile-time constant, so every key below
        /// built on P is a plain constant. For example, TriggerHostMissing is
        /// "wf.validation.nodeConfig.triggerHostMissing".
        /// </summary>
        private const string P = "wf.validation.nodeConfig.";

        // trigger_manual attach shape.
        public const string TriggerAttachRequired = P + "triggerAttachRequired";
        /// <summary>
        /// This key sits beside TriggerAttachRequired under the same trigger_manual group.
        /// </summary>
        public const string TriggerHostMissing = P + "triggerHostMissing";

        // node_compose_ai_mail parasitic floor.
        public const string ComposeParasiticUnderDev = P + "composeParasiticUnderDev";

        // trigger_email_address target emails.
        public const string TargetEmailRequired = P + "targetEmailRequired";

        // trigger_organization target organizations.
        public const string TargetOrganizationRequired = P + "targetOrganizationRequired";

        // trigger_ai_inbox retirement.
        public const string AiInboxDeprecated = P + "aiInboxDeprecated";

        // trigger_schedule frequency.
        public const string ScheduleIntervalRequired = P + "scheduleIntervalRequired";

        // node_compose_ai_mail recipients / prompt.
        public const string ComposeNoRecipients = P + "composeNoRecipients";
        /// <summary>
        /// Both compose keys here share the P prefix, so each key differs only in its suffix.
        /// </summary>
        public const string ComposeAiPromptRequired = P + "composeAiPromptRequired";

        // node_compose_ai_mail availability variable.
        public const string ComposeAvailabilityVarUnfilled = P + "composeAvailabilityVarUnfilled";

        // node_compose_ai_mail manual-mode subject / body.
        public const string ComposeManualSubjectRequired = P + "composeManualSubjectRequired";
        /// <summary>
        /// The subject and body keys are separate, matching the two separate manual-mode checks in
        /// Validate.
        /// </summary>
        public const string ComposeManualBodyRequired = P + "composeManualBodyRequired";

        // node_compose_ai_mail downstream sink.
        public const string ComposeDownstreamRequired = P + "composeDownstreamRequired";

        // node_filter condition / loop condition.
        public const string FilterConditionRequired = P + "filterConditionRequired";
        /// <summary>
        /// The loop-condition key is a sibling of the plain filter-condition key under the same
        /// group.
        /// </summary>
        public const string FilterLoopConditionRequired = P + "filterLoopConditionRequired";

        // node_recipients prompt / downstream sink / file parallel.
        public const string RecipientPromptRequired = P + "recipientPromptRequired";
        /// <summary>
        /// This group's comment also names a file-parallel key, which is defined on the next line.
        /// </summary>
        public const string RecipientDownstreamComposeRequired = P + "recipientDownstreamComposeRequired";
        /// <summary>
        /// It pairs with FileRecipientParallel in the file group below; the two keys have mirrored
        /// names.
        /// </summary>
        public const string RecipientFileParallel = P + "recipientFileParallel";

        // action_notify retirement.
        public const string ApiNodeRetired = P + "apiNodeRetired";

        // node_web_crawl URL/query.
        public const string WebCrawlUrlRequired = P + "webCrawlUrlRequired";
        /// <summary>
        /// The URL and query keys are separate, just as Validate checks URLs and the search query
        /// in separate branches.
        /// </summary>
        public const string WebCrawlQueryRequired = P + "webCrawlQueryRequired";
        // node_web_crawl result sink.
        public const string WebCrawlStoreResultRequired = P + "webCrawlStoreResultRequired";

        // document content.
        public const string DocumentAiPromptRequired = P + "documentAiPromptRequired";
        /// <summary>
        /// The two document content keys mirror the two fields that Validate can name for a
        /// document, depending on DocumentAiGenerate.
        /// </summary>
        public const string DocumentTemplateRequired = P + "documentTemplateRequired";
        /// <summary>
        /// This key joins the document group under the same prefix.
        /// </summary>
        public const string DocumentExportPathRequired = P + "documentExportPathRequired";

        // data sheet target.
        public const string DataSheetSelectRequired = P + "dataSheetSelectRequired";

        // data sheet edit-mode column auto-generation.
        public const string DataSheetEditColumnAutogen = P + "dataSheetEditColumnAutogen";

        // node_human_approval upstream compose.
        public const string ApprovalUpstreamComposeRequired = P + "approvalUpstreamComposeRequired";

        // node_attachment_check mail-source / size / prompt.
        public const string AttachmentNoMailSource = P + "attachmentNoMailSource";
        /// <summary>
        /// The size-range and AI-prompt keys match the two attachment conditions that Validate
        /// checks.
        /// </summary>
        public const string AttachmentSizeRangeRequired = P + "attachmentSizeRangeRequired";
        /// <summary>
        /// This is the last key in the attachment group.
        /// </summary>
        public const string AttachmentAiPromptRequired = P + "attachmentAiPromptRequired";

        // node_file_assistant.
        public const string FileInstructionRequired = P + "fileInstructionRequired";
        /// <summary>
        /// This key starts a run of file assistant keys that all share the P prefix.
        /// </summary>
        public const string FileSourceRequired = P + "fileSourceRequired";
        public const string FileDestinationRequired = P + "fileDestinationRequired";
        public const string FileNewNameRequired = P + "fileNewNameRequired";
        /// <summary>
        /// The downstream key lines up with the file sink Warning in name.
        /// </summary>
        public const string FileDownstreamComposeRequired = P + "fileDownstreamComposeRequired";
        /// <summary>
        /// It pairs with RecipientFileParallel in the recipient group above.
        /// </summary>
        public const string FileRecipientParallel = P + "fileRecipientParallel";

        // calendar nodes.
        public const string CalendarTargetRequired = P + "calendarTargetRequired";
        /// <summary>
        /// The create-prompt and busy-prompt keys have names that line up with the
        /// CalendarAiPromptCreate and CalendarAiPromptBusy suggestion arrays in Rx.
        /// </summary>
        public const string CalendarCreatePromptRequired = P + "calendarCreatePromptRequired";
        public const string CalendarBusyPromptRequired = P + "calendarBusyPromptRequired";
        /// <summary>
        /// This is the last key built from P; the calendar keys after it are written out in full
        /// under a separate wf.calendar namespace.
        /// </summary>
        public const string CalendarAvailabilityDownstreamRequired = P + "calendarAvailabilityDownstreamRequired";

        // calendar busyness reference.
        public const string CalendarBusynessReferenceRequired = "wf.calendar.busynessReference.required";

        // mutual exclusion of the two scheduling toggles.
        public const string CalendarToggleExclusive = "wf.calendar.toggleExclusive";

        // calendar modify-existing path.
        public const string CalendarModifyReferenceRequired = "wf.calendar.modifyReference.required";
    }

}
