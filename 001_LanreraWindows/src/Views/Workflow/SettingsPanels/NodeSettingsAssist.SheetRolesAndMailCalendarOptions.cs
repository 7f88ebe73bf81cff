/*
 * These partial-class helpers turn a workflow node's stored config into values and option lists
 * for its settings panel, and write the user's picks back through the edit context. The data-sheet
 * helpers keep the role, mode, write-mode and action fields consistent with one another. The
 * mail-summary helpers inspect the node's first connected downstream node to decide which signals
 * to highlight. The calendar helpers read accounts from the calendar sidebar view model. Choices
 * that can change the panel call ctx.Commit and then ctx.Rebuild, so the panel is rebuilt from the
 * updated config.
 */
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

public static partial class NodeSettingsAssist
{
    /// <summary>
    /// An unset write mode reads as the enum's zero value, so it counts as add-row only when AddRow
    /// is that value.
    /// </summary>
    internal static bool IsWriteModeAddRow(NodeEditContext ctx) =>
        ctx.Node.Config.DataSheetWriteMode.GetValueOrDefault() == DataSheetWriteMode.AddRow;

    /// <summary>
    /// A Loop role forces read mode, per-row iteration and the read action. A Binding role turns
    /// per-row off and keeps write mode if the node is already writing, re-applying its write mode.
    /// Otherwise Binding falls back to reading. Any other role only updates the role field.
    /// </summary>
    static void ApplyRole(WorkflowNodeConfig c, DataSheetNodeRole role)
    {
        c.DataSheetNodeRole = role;
        switch (role)
        {
            case DataSheetNodeRole.Loop:
                c.DataSheetMode = DataSheetMode.Read;
                c.DataSheetForEachRow = true;
                c.DataSheetAction = DataSheetAction.ReadFromSheet;
                break;
            case DataSheetNodeRole.Binding:
                c.DataSheetForEachRow = false;
                if (c.DataSheetMode == DataSheetMode.Write) ApplyWriteMode(c, c.DataSheetWriteMode.GetValueOrDefault());
                else { c.DataSheetMode = DataSheetMode.Read; c.DataSheetAction = DataSheetAction.ReadFromSheet; }
                break;
        }
    }

    static void ApplyMode(WorkflowNodeConfig c, DataSheetMode mode)
    {
        c.DataSheetMode = mode;
        if (mode == DataSheetMode.Read) c.DataSheetAction = DataSheetAction.ReadFromSheet;
        else { c.DataSheetWriteMode ??= DataSheetWriteMode.AddRow; ApplyWriteMode(c, c.DataSheetWriteMode.Value); }
    }

    static void ApplyWriteMode(WorkflowNodeConfig c, DataSheetWriteMode wm)
    {
        c.DataSheetWriteMode = wm;
        // Every write mode maps to SaveToSheet, so the action stays consistent with the write mode.
        c.DataSheetAction = DataSheetAction.SaveToSheet;
    }

    /// <summary>
    /// A new array is built, with fresh localized strings, on every access. Entries with a null
    /// node type can never be highlighted. Both action_items and recipient_hints map to
    /// ActionRecipientSuggestion, so that downstream node matches two signals.
    /// </summary>
    static (string Key, string Name, string Icon, string Desc, WorkflowNodeType? Node)[] MailSummarySignalDefs => new[]
    {
        ("summary", WorkflowLocalizer.L("wf.module.action.signal.summary.name"), "doc.text", WorkflowLocalizer.L("wf.module.action.signal.summary.desc"), (WorkflowNodeType?)null),
        ("received_date", WorkflowLocalizer.L("wf.module.action.signal.receivedDate.name"), "calendar", WorkflowLocalizer.L("wf.module.action.signal.receivedDate.desc"), (WorkflowNodeType?)null),
        ("schedules", WorkflowLocalizer.L("wf.module.action.signal.schedules.name"), "calendar.badge.clock", WorkflowLocalizer.L("wf.module.action.signal.schedules.desc"), WorkflowNodeType.ActionCalendar),
        ("attachments", WorkflowLocalizer.L("wf.module.action.signal.attachments.name"), "paperclip", WorkflowLocalizer.L("wf.module.action.signal.attachments.desc"), WorkflowNodeType.ActionAttachment),
        ("reply_requests", WorkflowLocalizer.L("wf.module.action.signal.replyRequests.name"), "arrowshape.turn.up.left", WorkflowLocalizer.L("wf.module.action.signal.replyRequests.desc"), WorkflowNodeType.ActionComposeMail),
        ("action_items", WorkflowLocalizer.L("wf.module.action.signal.actionItems.name"), "checklist", WorkflowLocalizer.L("wf.module.action.signal.actionItems.desc"), WorkflowNodeType.ActionRecipientSuggestion),
        ("recipient_hints", WorkflowLocalizer.L("wf.module.action.signal.recipientHints.name"), "person.badge.plus", WorkflowLocalizer.L("wf.module.action.signal.recipientHints.desc"), WorkflowNodeType.ActionRecipientSuggestion),
        ("entities", WorkflowLocalizer.L("wf.module.action.signal.entities.name"), "tag", WorkflowLocalizer.L("wf.module.action.signal.entities.desc"), (WorkflowNodeType?)null),
    };

    /// <summary>
    /// Outgoing connections are scanned in list order. A connection whose target id matches no node
    /// yields null and is skipped, and the first resolved type wins. The result is null when the
    /// node has no resolvable outgoing connection.
    /// </summary>
    static WorkflowNodeType? MailSummaryNextType(NodeEditContext ctx) =>
        ctx.Vm.Connections
            .Where(cn => cn.FromNodeId == ctx.Node.Id)
            .Select(cn => ctx.Vm.Nodes.FirstOrDefault(n => n.Id == cn.ToNodeId)?.NodeType)
            .FirstOrDefault(t => t.HasValue);

    internal static IReadOnlyList<MailSummarySignalRow> MailSummarySignals(NodeEditContext ctx)
    {
        var next = MailSummaryNextType(ctx);
        return MailSummarySignalDefs
            .Select(s => new MailSummarySignalRow(s.Name, s.Icon, s.Desc, s.Node.HasValue && next == s.Node.Value))
            .ToList();
    }

    internal static string MailSummaryHint(NodeEditContext ctx)
    {
        var next = MailSummaryNextType(ctx);
        var matched = MailSummarySignalDefs
            .Where(s => s.Node.HasValue && next == s.Node.Value)
            .ToList();
        // For example, if the next node is an ActionCalendar, the hint names that node type and
        // lists only the schedules signal. With no next node, or a next node that no signal maps
        // to, the generic hint is shown instead.
        return next is { } nt && matched.Count > 0
            ? WorkflowLocalizer.L("wf.module.action.mailSummaryNextSignals", WorkflowNodeTypeUI.DisplayName(nt), string.Join(", ", matched.Select(s => s.Name)))
            : WorkflowLocalizer.L("wf.module.action.mailSummaryReturnVaries");
    }

    internal static void CommitSchedule(NodeEditContext ctx, string freq, int hour, int minute, IReadOnlyList<int> days, int everyMinutes = 5)
        => ctx.Commit(cfg => cfg.ApplySchedule(freq, hour, minute, days, freq == "everyMinutes" ? everyMinutes : null));

    internal static (string Freq, int Hour, int Minute, IReadOnlyList<int> Days, int Every) ScheduleNow(NodeEditContext ctx)
    {
        var c = ctx.Node.Config;
        // Unset fields read as daily at 9:00, Monday-style day 1, and every 5 minutes. These
        // defaults are returned for display and are not written back to the config.
        return (c.TriggerScheduleFrequency ?? "daily", c.TriggerScheduleHour ?? 9, c.TriggerScheduleMinute ?? 0, c.ScheduleDaysOfWeek ?? new List<int> { 1 }, c.ScheduleIntervalMinutes ?? 5);
    }

    /// <summary>
    /// Node types not listed here map to the empty string.
    /// </summary>
    internal static string PanelKey(NodeEditContext ctx) => ctx.Node.NodeType switch
    {
        WorkflowNodeType.TriggerEmailAddress => "triggerEmail",
        WorkflowNodeType.TriggerOrganization => "triggerOrganization",
        WorkflowNodeType.TriggerSchedule => "triggerSchedule",
        WorkflowNodeType.ActionComposeMail => "composeMail",
        WorkflowNodeType.ActionFilter => "filter",
        WorkflowNodeType.ActionRecipientSuggestion => "recipientSuggestion",
        WorkflowNodeType.ActionMailEdit => "mailEditBody",
        WorkflowNodeType.ActionMailClassify => "mailClassify",
        WorkflowNodeType.ActionMailSummary => "mailSummary",
        WorkflowNodeType.ActionAlarm => "alarm",
        WorkflowNodeType.ActionAttachment => "attachment",
        WorkflowNodeType.ActionCalendar => "calendar",
        WorkflowNodeType.ActionAPIRequest => "apiRequest",
        WorkflowNodeType.ActionFile => "file",
        WorkflowNodeType.ActionDataSheet => "dataSheet",
        WorkflowNodeType.ActionLoopDataSheet => "loopDataSheet",
        WorkflowNodeType.ActionBindingDataSheet => "bindingDataSheet",
        WorkflowNodeType.ActionBulkMail => "bulkMail",
        WorkflowNodeType.ActionWebCrawl => "webCrawl",
        WorkflowNodeType.ActionMailQuery => "mailQuery",
        WorkflowNodeType.ActionMailAggregate => "mailAggregate",
        WorkflowNodeType.ActionDocument => "document",
        WorkflowNodeType.ActionHumanApproval => "humanApproval",
        WorkflowNodeType.EndDrafting => "drafting",
        _ => string.Empty,
    };

    internal static bool RecipientIncludesIndividuals(NodeEditContext ctx)
        => ctx.Node.Config.RecipientSuggestionIncludeIndividuals.GetValueOrDefault(true);

    internal static bool RecipientIncludesOrganizations(NodeEditContext ctx)
        => ctx.Node.Config.RecipientSuggestionIncludeOrganizations.GetValueOrDefault(true);

    internal static IReadOnlyList<NodeOption> CalendarActions(NodeEditContext ctx)
    {
        // Only CreateEvent and CheckAvailability can be picked; other actions are not listed.
        return Project(NormalizedCalendarAction(ctx), static v => WorkflowConfigEnumUI.DisplayName(v), v =>
        {
            // Rebuild follows the commit so the panel is rebuilt from the newly stored action.
            ctx.Commit(cfg => cfg.CalendarActionType = v);
            ctx.Rebuild?.Invoke();
        }, v => WorkflowConfigEnumUI.IconName(v),
            visible: v => v == CalendarActionType.CreateEvent || v == CalendarActionType.CheckAvailability);
    }

    static CalendarActionType NormalizedCalendarAction(NodeEditContext ctx)
    {
        var action = ctx.Node.Config.CalendarActionType ?? CalendarActionType.CreateEvent;
        // A stored BusyBasedSchedule, which the option list hides, is reported as CreateEvent. An
        // unset action also reads as CreateEvent, so a visible option stays selected in both
        // cases.
        return action == CalendarActionType.BusyBasedSchedule ? CalendarActionType.CreateEvent : action;
    }

    internal static bool IsCalendarCheckAvailability(NodeEditContext ctx)
        => NormalizedCalendarAction(ctx) == CalendarActionType.CheckAvailability;

    internal static string CalendarProviderName(NodeEditContext ctx)
        => WorkflowConfigEnumUI.DisplayName(ctx.Node.Config.CalendarProvider.GetValueOrDefault());

    internal static bool IsCalendarCreateEvent(NodeEditContext ctx)
        => NormalizedCalendarAction(ctx) == CalendarActionType.CreateEvent;

    internal static IReadOnlyList<NodeOption> MailQueryCollectModes(NodeEditContext ctx)
    {
        var cur = ctx.Node.Config.MailQueryCollectMode ?? MailQueryCollectMode.Full;
        // Any mode other than Full gets the incremental label.
        return Project(cur, v => WorkflowLocalizer.L(v == MailQueryCollectMode.Full ? "wf.module.action.mailQuery.collectMode.full"
                                                                                 : "wf.module.action.mailQuery.collectMode.incremental"),
            v => ctx.Commit(cfg => cfg.MailQueryCollectMode = v));
    }

    internal static IReadOnlyList<NodeOption> ComposeMailModes(NodeEditContext ctx)
    {
        return Project(ctx.Node.Config.ComposeMailMode ?? ComposeMailMode.Ai,
            v => WorkflowLocalizer.L(v == ComposeMailMode.Ai ? "compose.mode.ai" : "compose.mode.manual"),
            v => { ctx.Commit(cfg => cfg.ComposeMailMode = v); ctx.Rebuild?.Invoke(); });
    }

    internal static IReadOnlyList<NodeOption> MailEditBodyModes(NodeEditContext ctx)
    {
        // An unset body mode is shown and selected as the enum's zero value.
        return Project(ctx.Node.Config.MailEditBodyMode.GetValueOrDefault(),
            static v => WorkflowConfigEnumUI.DisplayName(v),
            v =>
            {
                ctx.Commit(cfg => cfg.MailEditBodyMode = v);
                ctx.Rebuild?.Invoke();
            });
    }

    static void WatchAccountsOnce(CalendarSidebarViewModel vm, NodeEditContext ctx)
    {
        var id = ctx.Node.Id;
        // The node-id set is shared across calls, and Add returns false for an id already present,
        // so each node subscribes at most once. The handler keeps this call's Rebuild delegate, so
        // later delegates for the same node are not used by it.
        if (!_calendarWatchers.Add(id)) return;
        var rebuild = ctx.Rebuild;
        vm.Accounts.CollectionChanged += (_, _) => rebuild?.Invoke();
    }

    internal static IReadOnlyList<CalendarAccountGroup> CalendarGroups(
        NodeEditContext ctx, IReadOnlyList<string> selected, Action<List<string>> commit)
    {
        CalendarSidebarViewModel? vm = null;
        // If resolving the view model throws, the failure is logged at debug level and the panel
        // shows no accounts.
        try { vm = AppServices.Get<CalendarSidebarViewModel>(); }
        catch (Exception ex) { Log.Debug("[워크플로/설정] 캘린더 계정 목록 — 화면 모델 해석 실패(DI 미초기화) · 계정 없음으로 ({Kind})", ex.GetType().Name); }
        if (vm is null) return Array.Empty<CalendarAccountGroup>();
        vm.EnsureLoaded();
        // When no accounts are present yet, a one-time subscription makes the panel rebuild once
        // the account collection changes.
        if (vm.Accounts.Count == 0) WatchAccountsOnce(vm, ctx);

        // Calendar ids are compared ordinally, so selection matching is case-sensitive.
        var chosen = new HashSet<string>(selected, StringComparer.Ordinal);
        return vm.Accounts.Select(acc => new CalendarAccountGroup(acc,
            vm.CalendarsFor(acc).Select(cal => new CalendarChip(
                cal.CalendarId, cal.Name, cal.ColorHex, chosen.Contains(cal.CalendarId),
                () =>
                {
                    // Each tap toggles against the selection captured when the chips were built.
                    // With [a, b], tapping b commits [a] and tapping c commits [a, b, c]. Remove
                    // drops only the first occurrence of a duplicated id.
                    var cur = new List<string>(selected);
                    if (!cur.Remove(cal.CalendarId)) cur.Add(cal.CalendarId);
                    commit(cur);
                    ctx.Rebuild?.Invoke();
                })).ToList()))
            .ToList();
    }
}
