/*
 * Builds the per-node tutorial content for the workflow editor tour. NodeComponentGuide maps each
 * node type to an ordered list of UI parts, each with localization keys and an optional page, and
 * ApplyPage changes a node's type or config mode so its card shows the page a step points at.
 * NodeTutorialSteps checks that a palette node has role, connect and setup text, then builds the
 * TourStep list in this order: role card, optional split-pair card, one step per part whose texts
 * resolve, a fallback setup card, and a connect card. TourCopy resolves keys through a lazily
 * fetched LocalizationManager and falls back to the key itself, which HasText uses to treat a key
 * as missing.
 */
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Tour;

/// <summary>
/// ノードチュートリアル: 「このノードの構成要素」行ごとの説明と、
/// ノードカードを切り替えられる構成要素（モード・プロバイダ等）。
/// </summary>
public static class NodeComponentGuide
{
    /// <summary>
    /// Page identifiers stored in NodePart.Page and matched by ApplyPage. PageWatermark is also
    /// used as a part name for the mail-edit node, so its part id becomes
    /// "actionMailEdit.watermark".
    /// </summary>
    public const string PageEmail = "email";
    public const string PageOrganization = "organization";
    public const string PageSchedule = "schedule";
    public const string PageManual = "manual";
    public const string PageComposeAi = "composeAi";
    public const string PageComposeManual = "composeManual";
    public const string PageWatermark = "watermark";
    public const string PageAiRework = "aiRework";
    public const string PageCalendarCreate = "calendarCreate";
    public const string PageCalendarAvailability = "calendarAvailability";
    public const string PageApprovalDraft = "approvalDraft";
    public const string PageApprovalProposal = "approvalProposal";

    /// <summary>
    /// The order of each list is the order of the tour steps. All four trigger types share one
    /// list, so a trigger card lists the parts of every trigger page, each tagged with the page
    /// that shows it. Parts without a title key get a derived one from P: P("actionFilter", "mode")
    /// yields part "actionFilter.mode", title "workflowTutorial.part.actionFilter.mode.title" and
    /// body "workflowTutorial.part.actionFilter.mode". A type with no case gets an empty list,
    /// which makes ForNode add its fallback setup card instead.
    /// </summary>
    public static IReadOnlyList<NodePart> For(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress or WorkflowNodeType.TriggerOrganization
            or WorkflowNodeType.TriggerSchedule or WorkflowNodeType.TriggerManual =>
        [
            P("trigger", "tabs", page: PageEmail),
            P("trigger", "emailList", "wf.module.trigger.emailSelectTitle", PageEmail),
            P("trigger", "attach", "wf.module.trigger.attachToNode", PageEmail),
            P("trigger", "orgList", "wf.module.trigger.orgSelectTitle", PageOrganization),
            P("trigger", "scheduleFreq", "wf.h1", PageSchedule),
            P("trigger", "scheduleDetail", "wf.auto.h8", PageSchedule),
            P("trigger", "manualInfo", "wf.triggerType.manual", PageManual),
            P("trigger", "output", "workflowTutorial.part.output.title", PageEmail),
        ],
        WorkflowNodeType.ActionMailSummary =>
        [
            P("actionMailSummary", "info"),
            P("actionMailSummary", "next", "wf.module.action.nextNodeUses"),
            P("actionMailSummary", "saved", "wf.module.action.savedContent"),
            P("actionMailSummary", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionFilter =>
        [
            P("actionFilter", "mode"),
            P("actionFilter", "ai", "wf.module.filter.aiPrompt"),
            P("actionFilter", "rules", "wf.filterRules"),
            P("actionFilter", "summary", "wf.module.filter.applyCondition"),
            P("actionFilter", "output"),
        ],
        WorkflowNodeType.ActionComposeMail =>
        [
            P("actionComposeMail", "ai", "wf.module.action.aiCompose", PageComposeAi),
            P("actionComposeMail", "aiPrompt", page: PageComposeAi),
            P("actionComposeMail", "recipient", "wf.module.action.recipient", PageComposeAi),
            P("actionComposeMail", "sender", "wf.senderAccount", PageComposeAi),
            P("actionComposeMail", "subject", "wf.module.action.subject", PageComposeManual),
            P("actionComposeMail", "body", "wf.module.action.body", PageComposeManual),
            P("actionComposeMail", "output", "workflowTutorial.part.output.title", PageComposeAi),
        ],
        WorkflowNodeType.ActionRecipientSuggestion =>
        [
            P("actionRecipientSuggestion", "mode"),
            P("actionRecipientSuggestion", "prompt", "wf.module.recipient.criteriaPrompt"),
            P("actionRecipientSuggestion", "target"),
            P("actionRecipientSuggestion", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionFile =>
        [
            P("actionFile", "scope", "wf.module.action.file.accessScope"),
            P("actionFile", "select", "wf.module.action.file.selection"),
            P("actionFile", "prompt", "wf.module.action.file.aiPromptLabel"),
            P("actionFile", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionMailEdit =>
        [
            P("actionMailEdit", "mode", page: PageWatermark),
            P("actionMailEdit", PageWatermark, "wf.module.action.mailEdit.watermark", PageWatermark),
            P("actionMailEdit", "ai", "wf.mailEditBodyMode.aiRework", PageAiRework),
            P("actionMailEdit", "output", "workflowTutorial.part.output.title", PageWatermark),
        ],
        WorkflowNodeType.ActionBulkMail =>
        [
            P("actionBulkMail", "info", "wf.module.action.bulkMail.title"),
            P("actionBulkMail", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionMailClassify =>
        [
            P("actionMailClassify", "actions"),
            P("actionMailClassify", "labels", "wf.mailClassify.labels.title"),
            P("actionMailClassify", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionAttachment =>
        [
            P("actionAttachment", "condition", "wf.module.action.attachment.saveCondition"),
            P("actionAttachment", "location", "wf.module.action.attachment.saveLocation"),
            P("actionAttachment", "ext", "wf.module.action.attachment.extFilter"),
            P("actionAttachment", "folder", "wf.module.action.attachment.folderRule"),
            P("actionAttachment", "filename", "wf.module.action.attachment.filenameRule"),
            P("actionAttachment", "options"),
            P("actionAttachment", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionCalendar =>
        [
            P("actionCalendar", "action", page: PageCalendarCreate),
            P("actionCalendar", "calendar", "wf.selectCreateTargetCalendar", PageCalendarCreate),
            P("actionCalendar", "prompt", "wf.module.calendar.createPromptTitle", PageCalendarCreate),
            P("actionCalendar", "settings", "wf.module.calendar.settings", PageCalendarCreate),
            P("actionCalendar", "conflict", "wf.module.calendar.onConflict", PageCalendarCreate),
            P("actionCalendar", "availability", "wf.module.calendar.availabilityTitle", PageCalendarAvailability),
            P("actionCalendar", "output", "workflowTutorial.part.output.title", PageCalendarCreate),
        ],
        WorkflowNodeType.ActionCalendarPropose =>
        [
            P("actionCalendarPropose", "info", "workflowTutorial.part.actionMailSummary.info.title"),
            P("actionCalendarPropose", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionMailQuery =>
        [
            P("actionMailQuery", "range"),
            P("actionMailQuery", "limit", "wf.module.action.mailQuery.limit"),
            P("actionMailQuery", "collect", "wf.module.action.mailQuery.collectMode"),
            P("actionMailQuery", "filters"),
            P("actionMailQuery", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionMailAggregate =>
        [
            P("actionMailAggregate", "bucket", "wf.module.action.mailAgg.bucket"),
            P("actionMailAggregate", "dimension", "wf.module.action.mailAgg.dimension"),
            P("actionMailAggregate", "metric", "wf.module.action.mailAgg.metric"),
            P("actionMailAggregate", "topN", "wf.module.action.mailAgg.topN"),
            P("actionMailAggregate", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionWebCrawl =>
        [
            P("actionWebCrawl", "next"),
            P("actionWebCrawl", "source", "wf.module.action.webCrawl.dataSource"),
            P("actionWebCrawl", "urls", "wf.module.action.webCrawl.additionalUrl"),
            P("actionWebCrawl", "prompt", "wf.module.action.webCrawl.aiSearchInstruction"),
            P("actionWebCrawl", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionDocument =>
        [
            P("actionDocument", "source"),
            P("actionDocument", "type"),
            P("actionDocument", "prompt", "wf.module.action.documentPrompt"),
            P("actionDocument", "sections", "wf.documentTemplate.sectionsTitle"),
            P("actionDocument", "export", "wf.documentOutput.exportFormat"),
            P("actionDocument", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet or WorkflowNodeType.ActionBindingDataSheet =>
        [
            P("actionDataSheet", "mode"),
            P("actionDataSheet", "target", "wf.module.action.dataSheet.targetSheet"),
            P("actionDataSheet", "file", "wf.module.action.dataSheet.linkedFile"),
            P("actionDataSheet", "ai"),
            P("actionDataSheet", "columns"),
            P("actionDataSheet", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.ActionHumanApproval =>
        [
            P("actionHumanApproval", "mode", page: PageApprovalDraft),
            P("actionHumanApproval", "draft", "wf.module.action.draftAccount", PageApprovalDraft),
            P("actionHumanApproval", "proposal", "wf.settings.humanApproval.aiProposal", PageApprovalProposal),
            P("actionHumanApproval", "output", "workflowTutorial.part.output.title", PageApprovalDraft),
        ],
        WorkflowNodeType.ActionAlarm =>
        [
            P("actionAlarm", "title", "wf.module.action.subject"),
            P("actionAlarm", "body", "wf.module.action.body"),
            P("actionAlarm", "output", "workflowTutorial.part.output.title"),
        ],
        WorkflowNodeType.EndSimple or WorkflowNodeType.EndDrafting or WorkflowNodeType.EndAIProposal or WorkflowNodeType.EndNoAction =>
        [
            P("end", "info"),
            P("end", "path"),
            P("end", "output", "workflowTutorial.part.output.title"),
        ],
        _ => [],
    };

    /// <summary>
    /// Mutates the node in place and returns true only when something changed, so the caller knows
    /// whether to refresh. It returns false for an unknown page, for a page that belongs to another
    /// node type, and when the node already shows that page.
    /// </summary>
    public static bool ApplyPage(WorkflowNode node, string page)
    {
        // Trigger variants are separate node types, so for triggers the page switch changes
        // NodeType itself among the four trigger types.
        if (node.NodeType.Category() == WorkflowNodeCategory.Trigger)
        {
            // A page that is not a trigger page, such as "composeAi" on a trigger, maps to null
            // and ends in a false result.
            var type = page switch
            {
                PageEmail => WorkflowNodeType.TriggerEmailAddress,
                PageOrganization => WorkflowNodeType.TriggerOrganization,
                PageSchedule => WorkflowNodeType.TriggerSchedule,
                PageManual => WorkflowNodeType.TriggerManual,
                _ => (WorkflowNodeType?)null,
            };
            if (type == null || node.NodeType == type) return false;
            node.NodeType = type.Value;
            return true;
        }

        // Non-trigger nodes keep their type and switch a mode field in Config. The when guards
        // send a page from another node type to the default branch.
        var c = node.Config;
        switch (node.NodeType)
        {
            case WorkflowNodeType.ActionComposeMail when page is PageComposeAi or PageComposeManual:
            {
                var m = page == PageComposeAi ? ComposeMailMode.Ai : ComposeMailMode.Manual;
                // GetValueOrDefault makes an unset mode compare as the enum's zero value. Choosing
                // that value on an unset node therefore returns false without writing the field.
                if (c.ComposeMailMode.GetValueOrDefault() == m) return false;
                c.ComposeMailMode = m;
                return true;
            }
            case WorkflowNodeType.ActionCalendar when page is PageCalendarCreate or PageCalendarAvailability:
            {
                var want = page == PageCalendarCreate
                    ? CalendarActionType.CreateEvent
                    : CalendarActionType.CheckAvailability;
                // An unset calendar action counts as CreateEvent, so picking the create page on a
                // fresh node changes nothing.
                var current = c.CalendarActionType ?? CalendarActionType.CreateEvent;
                // BusyBasedSchedule is shown on the create page. For example, if the current
                // action is BusyBasedSchedule and the page is calendarCreate, current becomes
                // CreateEvent, which equals want, so the method returns false and
                // BusyBasedSchedule is kept. Picking calendarAvailability overwrites it with
                // CheckAvailability.
                if (current == CalendarActionType.BusyBasedSchedule)
                    current = CalendarActionType.CreateEvent;
                if (current == want) return false;
                c.CalendarActionType = want;
                return true;
            }
            case WorkflowNodeType.ActionHumanApproval when page is PageApprovalDraft or PageApprovalProposal:
            {
                var m = page == PageApprovalDraft
                    ? HumanApprovalMode.DraftReview
                    : HumanApprovalMode.AiProposal;
                // Same unset-as-zero-value comparison as the compose-mail branch.
                if (c.ApprovalMode.GetValueOrDefault() == m) return false;
                c.ApprovalMode = m;
                return true;
            }
            case WorkflowNodeType.ActionMailEdit when page is PageWatermark or PageAiRework:
            {
                var m = page == PageWatermark ? MailEditBodyMode.Watermark : MailEditBodyMode.AiRework;
                // Same unset-as-zero-value comparison. Only the watermark and aiRework pages are
                // handled for this node.
                if (c.MailEditBodyMode.GetValueOrDefault() == m) return false;
                c.MailEditBodyMode = m;
                return true;
            }
            // Includes nodes without pages and mode-switching nodes given a page that is not
            // theirs.
            default:
                return false;
        }
    }

    /// <summary>
    /// The body key is always derived from the node and part. Only the title key can be overridden.
    /// </summary>
    private static NodePart P(string node, string part, string? titleKey = null, string? page = null)
    {
        var bodyKey = $"workflowTutorial.part.{node}.{part}";
        // Every "output" part gets the shared id "output", so all node types point their step at
        // the same "wfPart.output" element, while the body key stays per node. For example,
        // P("trigger", "output", …) has body "workflowTutorial.part.trigger.output".
        return new NodePart(part == "output" ? "output" : $"{node}.{part}",
            titleKey ?? $"{bodyKey}.title", bodyKey, page);
    }
}

/// <summary>
/// ノードチュートリアルの「タップして実施」: このノードで依頼されることの
/// 実装済み UI パートと、コンポーネントトリオを紹介する経路ステップを持つ。
/// </summary>
public static class NodeTutorialSteps
{
    /// <summary>実施対象か（パレットにあり、役割・接続・設定の文言が揃うノード）。</summary>
    public static bool Has(string nodeKey)
    {
        // Fails for keys that do not parse to a node type and for types missing from every palette
        // section.
        if (!TryPaletteNode(nodeKey, out var type, out _)) return false;
        var b = KeyBase(type);
        // All three texts are looked up under "workflowTour.node.<camel>", and an unresolved key
        // counts as missing text.
        return HasText(b + ".role") && HasText(b + ".connect") && HasText(b + ".setup");
    }

    /// <summary>ノードチュートリアルのステップ列。対象外なら null。</summary>
    public static IReadOnlyList<TourStep>? For(string nodeKey, string nodeId)
    {
        // Parses the key again because Has does not return the type. The result is null whenever
        // Has is false.
        if (!Has(nodeKey) || !TryPaletteNode(nodeKey, out var type, out _)) return null;
        return ForNode(type, nodeId);
    }

    /// <summary>
    /// Step ids run consecutively from firstId, so a caller can append these steps after others.
    /// For example, ActionComposeMail with every text present gives id 0 role, id 1 the "mail"
    /// split card, ids 2–8 its seven parts and id 9 connect, which is ten steps.
    /// </summary>
    public static List<TourStep> ForNode(WorkflowNodeType type, string nodeId, int firstId = 0)
    {
        var camel = Camel(type);
        // Triggers read their role, setup and connect texts under "workflowTutorial.node." while
        // other nodes use "workflowTour.node.". Has checks only the latter prefix.
        var baseKey = type.Category() == WorkflowNodeCategory.Trigger
            ? $"workflowTutorial.node.{camel}"
            : KeyBase(type);
        var icon = IconFor(type);
        var list = new List<TourStep>();
        var id = firstId;

        // The first step always exists. It is titled by the node type's name key and explained by
        // the role text.
        list.Add(new TourStep(id++, "workflowTutorialCard", icon,
            $"wf.nodeType.{camel}.name", baseKey + ".role", false,
            FocusNodeId: nodeId));

        // Only the calendar pair and the mail pair add a card explaining the sibling node.
        if (SplitPairKey(type) is { } split)
            list.Add(new TourStep(id++, "workflowTutorialCard", "LanreraIcon.Point3ConnectedTriangle",
                $"workflowTutorial.split.{split}.title",
                $"workflowTutorial.split.{split}.body", false, FocusNodeId: nodeId));

        // Parts whose title or body key does not resolve are dropped, including explicit title
        // keys such as "wf.h1". Each remaining step targets "wfPart.<part>" and carries the page
        // ApplyPage should show.
        var ui = NodeComponentGuide.For(type).Where(p => HasText(p.BodyKey) && HasText(p.TitleKey)).ToList();
        foreach (var part in ui)
            list.Add(new TourStep(id++, "wfPart." + part.Part, icon,
                part.TitleKey, part.BodyKey, false, FocusNodeId: nodeId, FocusPage: part.Page));
        // The setup card appears only when no part survived the filter.
        if (ui.Count == 0 && HasText(baseKey + ".setup"))
            list.Add(new TourStep(id++, "workflowTutorialCard", "LanreraIcon.Checklist",
                "workflowTour.nodeTutorial.setup.title", baseKey + ".setup", false, FocusNodeId: nodeId));

        // The connect card comes last and is skipped when its text is missing.
        if (HasText(baseKey + ".connect"))
            list.Add(new TourStep(id++, "workflowTutorialCard", "LanreraIcon.Point3ConnectedTriangle",
                "workflowTour.nodeTutorial.connect.title",
                baseKey + ".connect", false, FocusNodeId: nodeId));
        return list;
    }

    /// <summary>対で並列するノードの対応キー（あちら/こちら解説）。</summary>
    private static string? SplitPairKey(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.ActionCalendar or WorkflowNodeType.ActionCalendarPropose => "calendar",
        WorkflowNodeType.ActionComposeMail or WorkflowNodeType.ActionBulkMail => "mail",
        _ => null,
    };

    /// <summary>
    /// Triggers always get the bolt icon. Other types take the icon of the first palette section
    /// listing them, and types missing from every section get the lightbulb.
    /// </summary>
    public static string IconFor(WorkflowNodeType type)
    {
        if (type.Category() == WorkflowNodeCategory.Trigger) return "LanreraIcon.Bolt";
        foreach (var (titleKey, _, _, types) in Views.Workflow.Model.WorkflowNodeTypeUI.PaletteSections)
            if (types.Contains(type)) return GroupIcon(titleKey);
        return "LanreraIcon.Lightbulb";
    }

    /// <summary>
    /// True only when nodeKey names a node type that some palette section lists. Enum.TryParse also
    /// accepts numeric strings, but those still have to be listed to pass.
    /// </summary>
    private static bool TryPaletteNode(string nodeKey, out WorkflowNodeType type, out string icon)
    {
        // Default icon kept when the type is missing from every section.
        icon = "LanreraIcon.Lightbulb";
        if (string.IsNullOrEmpty(nodeKey) || !Enum.TryParse(nodeKey, out type))
        {
            // An out parameter must be assigned on every path. Callers ignore the type when the
            // result is false.
            type = WorkflowNodeType.TriggerEmailAddress;
            return false;
        }
        foreach (var (titleKey, _, _, types) in Views.Workflow.Model.WorkflowNodeTypeUI.PaletteSections)
            if (types.Contains(type)) { icon = GroupIcon(titleKey); return true; }
        return false;
    }

    /// <summary>
    /// Maps palette section title keys to icons. An unknown section falls back to the lightbulb.
    /// </summary>
    private static string GroupIcon(string sectionTitleKey) => sectionTitleKey switch
    {
        "wf.editorView.category.mailActions" => "LanreraIcon.Mail",
        "wf.editorView.category.extendedActions" => "LanreraIcon.Puzzle",
        "wf.editorView.category.data" => "LanreraIcon.Table",
        "wf.editorView.category.userAlarm" => "LanreraIcon.PersonBadgeClock",
        "wf.editorView.category.end" => "LanreraIcon.FlagCheckered",
        _ => "LanreraIcon.Lightbulb",
    };

    /// <summary>
    /// Prefix for the role, setup and connect keys of non-trigger nodes.
    /// </summary>
    private static string KeyBase(WorkflowNodeType type) => "workflowTour.node." + Camel(type);

    private static string Camel(WorkflowNodeType type)
    {
        var s = type.ToString();
        // Lowercases only the first character, so ActionMailSummary becomes "actionMailSummary",
        // matching the key segments used in NodeComponentGuide.For.
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// A key counts as present only when it resolves to non-empty text that differs from the key.
    /// </summary>
    private static bool HasText(string key)
    {
        var v = TourCopy.L(key);
        // L returns the key itself when no translation or manager exists, so a result equal to the
        // key means the text is missing.
        return v.Length > 0 && v != key;
    }
}

/// <summary>ツアー文言のローカライズ取得と言語切替の購読。</summary>
public static class TourCopy
{
    /// <summary>
    /// Cached after the first successful lookup. While it stays null, each access tries the lookup
    /// again.
    /// </summary>
    private static LocalizationManager? _loc;

    private static LocalizationManager? Loc
    {
        get
        {
            if (_loc != null) return _loc;
            // Any exception from the lookup is swallowed, and L then returns keys unchanged.
            try { _loc = AppServices.Get<LocalizationManager>(); } catch { /* 未登録時はキーそのまま */ }
            return _loc;
        }
    }

    /// <summary>
    /// Without a manager, the system default language code is reported.
    /// </summary>
    public static string LanguageCode =>
        Loc is { } loc ? LocalizationManager.LanguageCode(loc.CurrentLanguage)
            : LocalizationManager.SystemDefaultLanguageCode();

    public static void SubscribeLanguageChange(EventHandler handler)
    {
        // If no manager is available at call time, the handler is never attached, even if one is
        // registered later.
        if (Loc != null) Loc.LanguageDidChange += handler;
    }

    public static string L(string key)
    {
        // Null or empty keys give an empty string, which HasText treats as missing.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // Falls back to the key itself when there is no manager or it returns null.
        return Loc?.L(key) ?? key;
    }
}
