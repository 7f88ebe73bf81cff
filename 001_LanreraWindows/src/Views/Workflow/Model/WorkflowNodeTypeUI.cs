/*
 * Maps each workflow node type to what the editor shows and builds for it: localized names and
 * descriptions, colors, palette groups, picker items and new node instances. The curated lists at
 * the top set the order of things. PaletteEligibleCases filters AllCases down to the types a
 * person may place, and PaletteEnds, PickerItems and IsAgentCreatable all build on that filter.
 * PaletteSections pairs each curated list with a title key, icon and color, and PaletteGroups
 * turns those sections into NodePaletteGroup objects through PaletteEntry and PaletteItem. Every
 * list-valued property is an expression-bodied getter, so each read builds a new list rather than
 * returning a cached one.
 */
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Views.Workflow.NodeUI;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.Model;

/// <summary>
/// Extension methods on WorkflowNodeType and WorkflowNodeCategory, plus the palette data, so call
/// sites can write type.DisplayName() or type.Create(position).
/// </summary>
public static class WorkflowNodeTypeUI
{
    /// <summary>
    /// The order here is the order of PaletteEligibleCases, and through it the order of PickerItems
    /// and PaletteEnds. A new enum member that is not added here never reaches the picker or the
    /// end section, even when it appears in a section list below. EndSimple sits among the actions
    /// and ActionLoopDataSheet follows it, which is fine, since only the relative order of
    /// survivors matters.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowNodeType> AllCases =
    [
        WorkflowNodeType.TriggerEmailAddress,
        WorkflowNodeType.TriggerOrganization,
        WorkflowNodeType.TriggerAIInbox,
        WorkflowNodeType.TriggerSchedule,
        WorkflowNodeType.TriggerManual,
        WorkflowNodeType.ActionComposeMail,
        WorkflowNodeType.ActionFilter,
        WorkflowNodeType.ActionRecipientSuggestion,
        WorkflowNodeType.ActionMailEdit,
        WorkflowNodeType.ActionMailClassify,
        WorkflowNodeType.ActionAttachment,
        WorkflowNodeType.ActionMailSummary,
        WorkflowNodeType.ActionCalendar,
        WorkflowNodeType.ActionCalendarPropose,
        WorkflowNodeType.ActionAPIRequest,
        WorkflowNodeType.ActionFile,
        WorkflowNodeType.ActionDataSheet,
        WorkflowNodeType.ActionBindingDataSheet,
        WorkflowNodeType.ActionBulkMail,
        WorkflowNodeType.ActionWebCrawl,
        WorkflowNodeType.ActionMailQuery,
        WorkflowNodeType.ActionMailAggregate,
        WorkflowNodeType.ActionDocument,
        WorkflowNodeType.ActionHumanApproval,
        WorkflowNodeType.ActionAlarm,
        WorkflowNodeType.EndSimple,
        WorkflowNodeType.ActionLoopDataSheet,
        WorkflowNodeType.EndDrafting,
        WorkflowNodeType.EndAIProposal,
        WorkflowNodeType.EndNoAction,
    ];

    /// <summary>
    /// Sets the order of the mail section in the palette, independent of AllCases. None of the
    /// section lists are checked against PaletteEligibleCases, so a type placed in any of them is
    /// shown in the palette whatever the exclusion list says.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowNodeType> MailActions =
    [
        WorkflowNodeType.ActionMailSummary,
        WorkflowNodeType.ActionMailClassify,
        WorkflowNodeType.ActionComposeMail,
        WorkflowNodeType.ActionMailEdit,
        WorkflowNodeType.ActionFilter,
        WorkflowNodeType.ActionBulkMail,
        WorkflowNodeType.ActionRecipientSuggestion,
        WorkflowNodeType.ActionAttachment,
        WorkflowNodeType.ActionFile,
    ];

    /// <summary>
    /// Listed under the extendedActions title in PaletteSections. ActionAPIRequest is deliberately
    /// absent, in line with its exclusion from PaletteEligibleCases.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowNodeType> ExtendedActions =
    [
        WorkflowNodeType.ActionCalendar,
        WorkflowNodeType.ActionCalendarPropose,
        WorkflowNodeType.ActionMailQuery,
        WorkflowNodeType.ActionMailAggregate,
        WorkflowNodeType.ActionWebCrawl,
        WorkflowNodeType.ActionDocument,
    ];

    /// <summary>
    /// Only the plain data sheet type appears in the palette; the loop and binding variants stay
    /// off it. PaletteEntry replaces this entry's description with the dataSheetHelp text.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowNodeType> DataPaletteActions =
    [
        WorkflowNodeType.ActionDataSheet,
    ];

    /// <summary>
    /// Shown under the userAlarm title key in PaletteSections, not under a control-flow title,
    /// despite the list's name.
    /// </summary>
    public static readonly IReadOnlyList<WorkflowNodeType> ControlFlowActions =
    [
        WorkflowNodeType.ActionHumanApproval,
        WorkflowNodeType.ActionAlarm,
    ];

    /// <summary>사람이 캔버스에 직접 배치할 수 있는 사례. ActionLoopDataSheet, ActionBindingDataSheet, ActionAPIRequest, TriggerAIInbox, EndDrafting, EndAIProposal, EndNoAction 제외.</summary>
    public static IReadOnlyList<WorkflowNodeType> PaletteEligibleCases =>
        AllCases.Where(t => t != WorkflowNodeType.ActionLoopDataSheet
                         && t != WorkflowNodeType.ActionBindingDataSheet
                         && t != WorkflowNodeType.ActionAPIRequest
                         && t != WorkflowNodeType.TriggerAIInbox
                         && t != WorkflowNodeType.EndDrafting
                         && t != WorkflowNodeType.EndAIProposal
                         && t != WorkflowNodeType.EndNoAction).ToList();

    /// <summary>DataSheet 계열 전체와 PaletteEligible 노드는 에이전트가 생성할 수 있다.</summary>
    public static bool IsAgentCreatable(this WorkflowNodeType type)
        => type.IsDataSheetFamily() || PaletteEligibleCases.Contains(type);

    /// <summary>
    /// Keeps the eligible types whose Category() is End, in AllCases order. Three of the four End
    /// types in AllCases are excluded from eligibility, so only EndSimple can appear here, and only
    /// if Category() puts it in End. If nothing survives, PaletteGroups drops the end section.
    /// </summary>
    public static IReadOnlyList<WorkflowNodeType> PaletteEnds =>
        PaletteEligibleCases.Where(t => t.Category() == WorkflowNodeCategory.End).ToList();

    /// <summary>{표시이름키, 아이콘, 색 #hex, 해당 섹션 노드} 섹션 구성 단일 원천.</summary>
    public static IReadOnlyList<(string TitleKey, string Icon, string ColorHex, IReadOnlyList<WorkflowNodeType> Nodes)> PaletteSections =>
    [
        ("wf.editorView.category.mailActions", "envelope.fill", "#AF52DE", MailActions),
        ("wf.editorView.category.extendedActions", "puzzlepiece.extension.fill", "#0A84FF", ExtendedActions),
        ("wf.editorView.category.data", "tablecells", "#32ADE6", DataPaletteActions),
        ("wf.editorView.category.userAlarm", "person.badge.clock", "#8E8E93", ControlFlowActions),
        ("wf.editorView.category.end", "flag.checkered", "#FF3B30", PaletteEnds),
    ];

    /// <summary>
    /// Key is the enum member's name, for example "ActionFilter", so TypeForKey can turn the key
    /// back into the type. The glyph and symbol come from NodeIconGlyph, and the name, color and
    /// description come from the switch tables below. TutorialLabel is the localized play text only
    /// when NodeTutorialSteps has steps for that key; otherwise it is an empty string and
    /// HasTutorial is false.
    /// </summary>
    public static NodePaletteItem PaletteItem(this WorkflowNodeType type) => new(
        Key: type.ToString(),
        Name: type.DisplayName(),
        Category: type.Category().DisplayName(),
        ColorHex: type.ColorHex(),
        Glyph: NodeIconGlyph.GlyphFor(type),
        Description: type.Description(),
        Symbol: NodeIconGlyph.SymbolFor(type))
    {
        HasTutorial = NodeTutorialSteps.Has(type.ToString()),
        TutorialLabel = NodeTutorialSteps.Has(type.ToString()) ? TourCopy.L("workflowTour.nodeTutorial.play") : string.Empty,
    };

    /// <summary>
    /// Sections whose node list is empty are skipped rather than shown as empty headers. For
    /// example, an empty PaletteEnds removes the whole end group. Items go through PaletteEntry,
    /// not PaletteItem, so the data sheet help text applies here. IconSymbol keeps the raw icon
    /// name, while IconGlyph is its translation by NodeIconGlyph.
    /// </summary>
    public static IReadOnlyList<NodePaletteGroup> PaletteGroups =>
        PaletteSections.Where(s => s.Nodes.Count > 0).Select(s => new NodePaletteGroup(
            Title: WorkflowLocalizer.L(s.TitleKey),
            IconGlyph: NodeIconGlyph.Glyph(s.Icon),
            ColorHex: s.ColorHex,
            Items: s.Nodes.Select(PaletteEntry).ToList(),
            IconSymbol: s.Icon)).ToList();

    /// <summary>
    /// ActionDataSheet gets a copy of its standard item made with a non-destructive with
    /// expression, changed only in Description. Every other type uses the standard item unchanged.
    /// </summary>
    private static NodePaletteItem PaletteEntry(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.ActionDataSheet => type.PaletteItem() with
        { Description = WorkflowLocalizer.L("wf.editorView.dataSheetHelp") },
        _ => type.PaletteItem(),
    };

    /// <summary>
    /// Uses PaletteItem directly, so ActionDataSheet keeps its ordinary description here, unlike in
    /// PaletteGroups. Order follows AllCases after the eligibility filter.
    /// </summary>
    public static IReadOnlyList<NodePaletteItem> PickerItems =>
        PaletteEligibleCases.Select(PaletteItem).ToList();

    /// <summary>
    /// Returns null when the key is not a member name, including a null key. Matching is
    /// case-sensitive, as this TryParse overload ignores case only on request, and numeric text
    /// such as "3" also parses.
    /// </summary>
    public static WorkflowNodeType? TypeForKey(string key) =>
        System.Enum.TryParse(key, out WorkflowNodeType t) ? t : null;

    /// <summary>
    /// Each listed type reads the key "wf.nodeType.&lt;camelCaseName&gt;.name". Any other value
    /// falls back to RawValue() instead of an empty string. Create uses this result as the initial
    /// node name, so a new node gets the name in the language active at that moment.
    /// </summary>
    public static string DisplayName(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress => WorkflowLocalizer.L("wf.nodeType.triggerEmailAddress.name"),
        WorkflowNodeType.TriggerOrganization => WorkflowLocalizer.L("wf.nodeType.triggerOrganization.name"),
        WorkflowNodeType.TriggerAIInbox => WorkflowLocalizer.L("wf.nodeType.triggerAIInbox.name"),
        WorkflowNodeType.TriggerSchedule => WorkflowLocalizer.L("wf.nodeType.triggerSchedule.name"),
        WorkflowNodeType.TriggerManual => WorkflowLocalizer.L("wf.nodeType.triggerManual.name"),
        WorkflowNodeType.ActionComposeMail => WorkflowLocalizer.L("wf.nodeType.actionComposeMail.name"),
        WorkflowNodeType.ActionFilter => WorkflowLocalizer.L("wf.nodeType.actionFilter.name"),
        WorkflowNodeType.ActionRecipientSuggestion => WorkflowLocalizer.L("wf.nodeType.actionRecipientSuggestion.name"),
        WorkflowNodeType.ActionMailEdit => WorkflowLocalizer.L("wf.nodeType.actionMailEdit.name"),
        WorkflowNodeType.ActionMailClassify => WorkflowLocalizer.L("wf.nodeType.actionMailClassify.name"),
        WorkflowNodeType.ActionMailSummary => WorkflowLocalizer.L("wf.nodeType.actionMailSummary.name"),
        WorkflowNodeType.ActionAlarm => WorkflowLocalizer.L("wf.nodeType.actionAlarm.name"),
        WorkflowNodeType.EndSimple => WorkflowLocalizer.L("wf.nodeType.endSimple.name"),
        WorkflowNodeType.ActionAttachment => WorkflowLocalizer.L("wf.nodeType.actionAttachment.name"),
        WorkflowNodeType.ActionCalendar => WorkflowLocalizer.L("wf.nodeType.actionCalendar.name"),
        WorkflowNodeType.ActionCalendarPropose => WorkflowLocalizer.L("wf.nodeType.actionCalendarPropose.name"),
        WorkflowNodeType.ActionAPIRequest => WorkflowLocalizer.L("wf.nodeType.actionAPIRequest.name"),
        WorkflowNodeType.ActionFile => WorkflowLocalizer.L("wf.nodeType.actionFile.name"),
        WorkflowNodeType.ActionDataSheet => WorkflowLocalizer.L("wf.nodeType.actionDataSheet.name"),
        WorkflowNodeType.ActionLoopDataSheet => WorkflowLocalizer.L("wf.nodeType.actionLoopDataSheet.name"),
        WorkflowNodeType.ActionBindingDataSheet => WorkflowLocalizer.L("wf.nodeType.actionBindingDataSheet.name"),
        WorkflowNodeType.ActionBulkMail => WorkflowLocalizer.L("wf.nodeType.actionBulkMail.name"),
        WorkflowNodeType.ActionWebCrawl => WorkflowLocalizer.L("wf.nodeType.actionWebCrawl.name"),
        WorkflowNodeType.ActionMailQuery => WorkflowLocalizer.L("wf.nodeType.actionMailQuery.name"),
        WorkflowNodeType.ActionMailAggregate => WorkflowLocalizer.L("wf.nodeType.actionMailAggregate.name"),
        WorkflowNodeType.ActionDocument => WorkflowLocalizer.L("wf.nodeType.actionDocument.name"),
        WorkflowNodeType.ActionHumanApproval => WorkflowLocalizer.L("wf.nodeType.actionHumanApproval.name"),
        WorkflowNodeType.EndDrafting => WorkflowLocalizer.L("wf.nodeType.endDrafting.name"),
        WorkflowNodeType.EndAIProposal => WorkflowLocalizer.L("wf.nodeType.endAIProposal.name"),
        WorkflowNodeType.EndNoAction => WorkflowLocalizer.L("wf.nodeType.endNoAction.name"),
        _ => type.RawValue(),
    };

    /// <summary>
    /// Follows the same key pattern as DisplayName but ends in ".desc". Unlisted values get an
    /// empty string rather than a raw fallback, so PaletteItem shows a blank description for them.
    /// </summary>
    public static string Description(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress => WorkflowLocalizer.L("wf.nodeType.triggerEmailAddress.desc"),
        WorkflowNodeType.TriggerOrganization => WorkflowLocalizer.L("wf.nodeType.triggerOrganization.desc"),
        WorkflowNodeType.TriggerAIInbox => WorkflowLocalizer.L("wf.nodeType.triggerAIInbox.desc"),
        WorkflowNodeType.TriggerSchedule => WorkflowLocalizer.L("wf.nodeType.triggerSchedule.desc"),
        WorkflowNodeType.TriggerManual => WorkflowLocalizer.L("wf.nodeType.triggerManual.desc"),
        WorkflowNodeType.ActionComposeMail => WorkflowLocalizer.L("wf.nodeType.actionComposeMail.desc"),
        WorkflowNodeType.ActionFilter => WorkflowLocalizer.L("wf.nodeType.actionFilter.desc"),
        WorkflowNodeType.ActionRecipientSuggestion => WorkflowLocalizer.L("wf.nodeType.actionRecipientSuggestion.desc"),
        WorkflowNodeType.ActionMailEdit => WorkflowLocalizer.L("wf.nodeType.actionMailEdit.desc"),
        WorkflowNodeType.ActionMailClassify => WorkflowLocalizer.L("wf.nodeType.actionMailClassify.desc"),
        WorkflowNodeType.ActionMailSummary => WorkflowLocalizer.L("wf.nodeType.actionMailSummary.desc"),
        WorkflowNodeType.ActionAlarm => WorkflowLocalizer.L("wf.nodeType.actionAlarm.desc"),
        WorkflowNodeType.EndSimple => WorkflowLocalizer.L("wf.nodeType.endSimple.desc"),
        WorkflowNodeType.ActionAttachment => WorkflowLocalizer.L("wf.nodeType.actionAttachment.desc"),
        WorkflowNodeType.ActionCalendar => WorkflowLocalizer.L("wf.nodeType.actionCalendar.desc"),
        WorkflowNodeType.ActionCalendarPropose => WorkflowLocalizer.L("wf.nodeType.actionCalendarPropose.desc"),
        WorkflowNodeType.ActionAPIRequest => WorkflowLocalizer.L("wf.nodeType.actionAPIRequest.desc"),
        WorkflowNodeType.ActionFile => WorkflowLocalizer.L("wf.nodeType.actionFile.desc"),
        WorkflowNodeType.ActionDataSheet => WorkflowLocalizer.L("wf.nodeType.actionDataSheet.desc"),
        WorkflowNodeType.ActionLoopDataSheet => WorkflowLocalizer.L("wf.nodeType.actionLoopDataSheet.desc"),
        WorkflowNodeType.ActionBindingDataSheet => WorkflowLocalizer.L("wf.nodeType.actionBindingDataSheet.desc"),
        WorkflowNodeType.ActionBulkMail => WorkflowLocalizer.L("wf.nodeType.actionBulkMail.desc"),
        WorkflowNodeType.ActionWebCrawl => WorkflowLocalizer.L("wf.nodeType.actionWebCrawl.desc"),
        WorkflowNodeType.ActionMailQuery => WorkflowLocalizer.L("wf.nodeType.actionMailQuery.desc"),
        WorkflowNodeType.ActionMailAggregate => WorkflowLocalizer.L("wf.nodeType.actionMailAggregate.desc"),
        WorkflowNodeType.ActionDocument => WorkflowLocalizer.L("wf.nodeType.actionDocument.desc"),
        WorkflowNodeType.ActionHumanApproval => WorkflowLocalizer.L("wf.nodeType.actionHumanApproval.desc"),
        WorkflowNodeType.EndDrafting => WorkflowLocalizer.L("wf.nodeType.endDrafting.desc"),
        WorkflowNodeType.EndAIProposal => WorkflowLocalizer.L("wf.nodeType.endAIProposal.desc"),
        WorkflowNodeType.EndNoAction => WorkflowLocalizer.L("wf.nodeType.endNoAction.desc"),
        _ => "",
    };

    /// <summary>
    /// Resource keys for brushes, parallel to ColorHex, so each case here should match the hex
    /// below. For example, ActionFile and ActionAlarm both map to the coral brush and to "#FF6482".
    /// All five triggers share teal, all four end types share red, and unlisted values fall back to
    /// the gray brush, the same one ActionHumanApproval uses.
    /// </summary>
    public static string ColorBrushKey(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress or
        WorkflowNodeType.TriggerOrganization or
        WorkflowNodeType.TriggerAIInbox or
        WorkflowNodeType.TriggerSchedule or
        WorkflowNodeType.TriggerManual => "LanreraWfTealBrush",
        WorkflowNodeType.ActionComposeMail => "LanreraWfGreenBrush",
        WorkflowNodeType.ActionFilter => "LanreraWfSkyBrush",
        WorkflowNodeType.ActionRecipientSuggestion => "LanreraWfDeepTealBrush",
        WorkflowNodeType.ActionMailEdit => "LanreraWfBlueBrush",
        WorkflowNodeType.ActionMailClassify => "LanreraWfSkyBrush",
        WorkflowNodeType.ActionMailSummary => "LanreraWfDeepTealBrush",
        WorkflowNodeType.ActionAttachment => "LanreraWfPinkBrush",
        WorkflowNodeType.ActionCalendar => "LanreraWfYellowBrush",
        WorkflowNodeType.ActionCalendarPropose => "LanreraWfPurpleBrush",
        WorkflowNodeType.ActionAPIRequest => "LanreraWfNavyBrush",
        WorkflowNodeType.ActionMailQuery => "LanreraWfNavyBrush",
        WorkflowNodeType.ActionMailAggregate => "LanreraWfNavyBrush",
        WorkflowNodeType.ActionFile => "LanreraWfCoralBrush",
        WorkflowNodeType.ActionDataSheet or
        WorkflowNodeType.ActionLoopDataSheet or
        WorkflowNodeType.ActionBindingDataSheet => "LanreraWfCyanBrush",
        WorkflowNodeType.ActionBulkMail => "LanreraWfOliveBrush",
        WorkflowNodeType.ActionWebCrawl => "LanreraWfIndigoBrush",
        WorkflowNodeType.ActionDocument => "LanreraWfOrangeBrush",
        WorkflowNodeType.ActionHumanApproval => "LanreraWfGrayBrush",
        WorkflowNodeType.ActionAlarm => "LanreraWfCoralBrush",
        WorkflowNodeType.EndSimple or
        WorkflowNodeType.EndDrafting or
        WorkflowNodeType.EndAIProposal or
        WorkflowNodeType.EndNoAction => "LanreraWfRedBrush",
        _ => "LanreraWfGrayBrush",
    };

    /// <summary>
    /// This is the color PaletteItem puts on each item. The section header colors in
    /// PaletteSections are a separate table, so changing a node color here does not recolor its
    /// section.
    /// </summary>
    public static string ColorHex(this WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.TriggerEmailAddress or
        WorkflowNodeType.TriggerOrganization or
        WorkflowNodeType.TriggerAIInbox or
        WorkflowNodeType.TriggerSchedule or
        WorkflowNodeType.TriggerManual => "#4ECDC4",
        WorkflowNodeType.ActionComposeMail => "#34C759",
        WorkflowNodeType.ActionFilter => "#47C7FA",
        WorkflowNodeType.ActionRecipientSuggestion => "#009494",
        WorkflowNodeType.ActionMailEdit => "#3B82F6",
        WorkflowNodeType.ActionMailClassify => "#47C7FA",
        WorkflowNodeType.ActionMailSummary => "#009494",
        WorkflowNodeType.ActionAttachment => "#EC4899",
        WorkflowNodeType.ActionCalendar => "#F59E0B",
        WorkflowNodeType.ActionCalendarPropose => "#AF52DE",
        WorkflowNodeType.ActionAPIRequest => "#335985",
        WorkflowNodeType.ActionMailQuery => "#335985",
        WorkflowNodeType.ActionMailAggregate => "#335985",
        WorkflowNodeType.ActionFile => "#FF6482",
        WorkflowNodeType.ActionDataSheet or
        WorkflowNodeType.ActionLoopDataSheet or
        WorkflowNodeType.ActionBindingDataSheet => "#06B6D4",
        WorkflowNodeType.ActionBulkMail => "#94941A",
        WorkflowNodeType.ActionWebCrawl => "#483D8B",
        WorkflowNodeType.ActionDocument => "#F97316",
        WorkflowNodeType.ActionHumanApproval => "#8E8E93",
        WorkflowNodeType.ActionAlarm => "#FF6482",
        WorkflowNodeType.EndSimple or
        WorkflowNodeType.EndDrafting or
        WorkflowNodeType.EndAIProposal or
        WorkflowNodeType.EndNoAction => "#FF6B6B",
        _ => "#8E8E93",
    };

    /// <summary>
    /// An unknown category yields an empty string. PaletteItem passes this text through as the
    /// item's Category.
    /// </summary>
    public static string DisplayName(this WorkflowNodeCategory category) => category switch
    {
        WorkflowNodeCategory.Trigger => WorkflowLocalizer.L("wf.nodeCategory.trigger"),
        WorkflowNodeCategory.Action => WorkflowLocalizer.L("wf.nodeCategory.action"),
        WorkflowNodeCategory.End => WorkflowLocalizer.L("wf.nodeCategory.end"),
        _ => "",
    };

    /// <summary>
    /// Builds a node for the given type at the given canvas position and applies the per-type
    /// defaults that the constructor does not set.
    /// </summary>
    public static WorkflowNode Create(this WorkflowNodeType type, WorkflowPoint position)
    {
        var node = new WorkflowNode(type, DisplayName(type)) { Position = position };
        switch (type)
        {
            case WorkflowNodeType.ActionFilter:
                // The filter's two output branches get fixed Korean labels meaning true and false.
                // These are literals, not WorkflowLocalizer lookups like the node name.
                node.OutputBranchLabels = ["참", "거짓"];
                break;
            case WorkflowNodeType.ActionMailEdit:
                // Sets the mail edit mode to Edit explicitly, so a new mail-edit node starts in
                // that mode.
                node.Config.MailEditMode = MailEditMode.Edit;
                break;
            case WorkflowNodeType.ActionDataSheet:
            case WorkflowNodeType.ActionLoopDataSheet:
            case WorkflowNodeType.ActionBindingDataSheet:
                // All three data sheet types share one defaults routine, so a data sheet created
                // by any path starts from the same database settings.
                node.ApplyDatabaseNodeTypeDefaults();
                break;
        }
        // Types not matched above leave here with only their type, localized name and position set
        // by this method.
        return node;
    }
}
