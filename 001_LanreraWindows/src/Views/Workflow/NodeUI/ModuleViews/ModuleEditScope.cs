/*
 * Backs the inline editor on a module card: each property reads the node's stored config (or its
 * connections in the workflow view model) and turns it into display text, flags or option lists,
 * and each setter or toggle sends a change through Commit. Commit hands the change to the shared
 * NodeEditContext, and Rebuild runs the callback that the card owner passed to the constructor.
 * Many option lists come from NodeSettingsAssist with the same context, so the card and the
 * settings panel share one read-and-write path. Values are rebuilt on every read and are not
 * cached here, so a rebuilt card always sees the latest config. Empty text input is usually stored
 * as null rather than an empty string.
 */
using System.Globalization;
using Serilog;
using Lanrera.Windows.Manager;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;

/// <summary>
/// 모듈 카드 인라인 편집 scope — 설정 패널과 같은 커밋·mutate 경로를 탄다.
/// </summary>
internal sealed class ModuleEditScope
{
    /// <summary>
    /// Edit context built in the constructor; every Commit and every NodeSettingsAssist call goes
    /// through it.
    /// </summary>
    private readonly NodeEditContext _ctx;
    /// <summary>
    /// Callback that redraws the card; Rebuild and several commands call it after changing state.
    /// </summary>
    private readonly Action _requestRebuild;

    public WorkflowNode Node => _ctx.Node;
    public string AccentBrushKey => WorkflowNodeTypeUI.ColorBrushKey(Node.NodeType);
    public string AccentFallbackHex => WorkflowNodeTypeUI.ColorHex(Node.NodeType);
    public WorkflowEditorViewModel Vm { get; }
    public string NodeId => Node.Id;
    public string NodeName => Node.Name;
    public string AccentHex => WorkflowNodeTypeUI.ColorHex(Node.NodeType);
    public string TypeGlyph => NodeIconGlyph.GlyphFor(Node.NodeType);
    public string TypeSymbol => NodeIconGlyph.SymbolFor(Node.NodeType);
    public string TypeName => WorkflowNodeTypeUI.DisplayName(Node.NodeType);
    /// <summary>
    /// Built from the node and its upstream source node, found from the current connections on each
    /// read.
    /// </summary>
    public string HeaderSubtitle =>
        ModuleCardText.HeaderSubtitle(Node, ModuleCardText.SourceNode(Vm.Connections, Vm.NodeFor, Node.Id));

    /// <summary>
    /// Recomputed on each read from the view model's current issues for this node, giving one
    /// localized message per issue.
    /// </summary>
    public IReadOnlyList<string> ValidationMessages
        => Vm.IssuesForNode(Node.Id).Select(i => i.LocalizedMessage).ToList();

    /// <summary>
    /// Builds one chip per trigger type, in this fixed order: email, organization, schedule,
    /// manual. A chip is marked selected only when the node has that type and attach mode is off,
    /// so no chip is lit while the trigger is attached. Tapping a chip calls CommitNodeType with
    /// its type.
    /// </summary>
    public IReadOnlyList<TriggerTypeChoice> TriggerTypeChoices()
    {
        var attachMode = Node.Config.TriggerAttachMode == true;
        return new[]
        {
            (WorkflowNodeType.TriggerEmailAddress, "wf.triggerType.email", "envelope.badge"),
            (WorkflowNodeType.TriggerOrganization, "wf.triggerType.organization", "building.2"),
            (WorkflowNodeType.TriggerSchedule, "wf.triggerType.schedule", "clock.arrow.2.circlepath"),
            (WorkflowNodeType.TriggerManual, "wf.triggerType.manual", "hand.tap.fill"),
        }
        .Select(d => new TriggerTypeChoice(
            WorkflowLocalizer.L(d.Item2), d.Item3,
            !attachMode && Node.NodeType == d.Item1,
            () => CommitNodeType(d.Item1)))
        .ToList();
    }

    public bool IsAttachedTrigger => Node.AttachedToNodeId is not null;

    /// <summary>
    /// Attach mode changes through the view model rather than through Commit, so the card is
    /// redrawn here explicitly.
    /// </summary>
    public void SetTriggerAttachMode(bool on)
    {
        Vm.SetTriggerAttachMode(Node.Id, on);
        _requestRebuild();
    }

    public bool IsParasiticStartHost => TriggerAttachTool.IsCalendarStart(Vm.Nodes, Node);

    /// <summary>
    /// Builds three checkbox options (1, 10 and 60 minutes) whose checked state reflects the stored
    /// lead-minute list.
    /// </summary>
    public IReadOnlyList<NodeOption> CalendarLeadTimeChoices()
    {
        // Each entry pairs the lead time in minutes with its localization key; the minutes,
        // written in invariant culture, become the option id.
        var options = new[] { (1, "wf.module.calendar.leadTime1min"), (10, "wf.module.calendar.leadTime10min"), (60, "wf.module.calendar.leadTime1hour") };
        var current = Node.Config.CalendarTriggerLeadMinutes ?? new List<int>();
        return options.Select(d => new NodeOption(
            d.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture),
            WorkflowLocalizer.L(d.Item2),
            current.Contains(d.Item1) ? "checkmark.square.fill" : "square",
            string.Empty, AccentFallbackHex,
            current.Contains(d.Item1),
            () => Commit(cfg =>
            {
                // Toggles this lead time in a sorted copy, so the stored list stays ascending and
                // free of duplicates. Example: stored [60], tap 10 gives [10, 60]; tap 60 then
                // gives [10]; tapping 10 again empties the set, which is stored as null.
                var set = new SortedSet<int>(cfg.CalendarTriggerLeadMinutes ?? new List<int>());
                if (!set.Remove(d.Item1)) set.Add(d.Item1);
                cfg.CalendarTriggerLeadMinutes = set.Count == 0 ? null : set.ToList();
            }))).ToList();
    }

    /// <summary>
    /// Name of the node this trigger is attached to, or null when it is not attached or the host id
    /// is not found among the current nodes.
    /// </summary>
    public string? AttachedHostName
    {
        get
        {
            var hid = Node.AttachedToNodeId;
            return hid is null ? null : Vm.Nodes.FirstOrDefault(n => n.Id == hid)?.Name;
        }
    }

    public string CalendarProviderName => NodeSettingsAssist.CalendarProviderName(_ctx);

    public bool IsCalendarCheckAvailability => NodeSettingsAssist.IsCalendarCheckAvailability(_ctx);

    public bool CalendarBusyBased => Node.Config.CalendarBusyBasedSchedule == true;

    public bool CalendarAllowModifyExisting => Node.Config.CalendarAllowModifyExisting == true;

    /// <summary>
    /// Short kind key for the trigger; any type other than organization, schedule or manual,
    /// including non-trigger types, maps to "email".
    /// </summary>
    public string TriggerKind => Node.NodeType switch
    {
        WorkflowNodeType.TriggerOrganization => "organization",
        WorkflowNodeType.TriggerSchedule => "schedule",
        WorkflowNodeType.TriggerManual => "manual",
        _ => "email",
    };

    /// <summary>
    /// True only when the attached host exists among the current nodes and is a compose-mail
    /// action.
    /// </summary>
    public bool AttachedHostIsComposeMail
    {
        get
        {
            var hid = Node.AttachedToNodeId;
            return hid is not null && Vm.Nodes.FirstOrDefault(n => n.Id == hid)?.NodeType == WorkflowNodeType.ActionComposeMail;
        }
    }

    /// <summary>
    /// True when any connection into this node's first input (index 0) comes from a
    /// recipient-suggestion node.
    /// </summary>
    public bool HasRecipientSuggestionInput =>
        Vm.Connections.Any(cn => cn.ToNodeId == Node.Id && cn.ToInputIndex == 0 &&
            Vm.NodeFor(cn.FromNodeId)?.NodeType == WorkflowNodeType.ActionRecipientSuggestion);

    public IReadOnlyList<NodeOption> AttachmentConditions => NodeSettingsAssist.AttachmentConditions(_ctx);
    public bool AttachmentIsSizeRange => Node.Config.AttachmentCondition == AttachmentCondition.SizeRange;
    public bool AttachmentIsAiJudge => Node.Config.AttachmentCondition == AttachmentCondition.AiJudge;

    public string AttachmentMinSize => Node.Config.AttachmentMinSize?.ToString() ?? string.Empty;
    /// <summary>
    /// Digits keeps only the digit characters, so "10 MB" stores 10 and text with no digits stores
    /// null.
    /// </summary>
    public void SetAttachmentMinSize(string t) => Commit(cfg => cfg.AttachmentMinSize = Digits(t));
    public string AttachmentMaxSize => Node.Config.AttachmentMaxSize?.ToString() ?? string.Empty;
    public void SetAttachmentMaxSize(string t) => Commit(cfg => cfg.AttachmentMaxSize = Digits(t));
    public string AttachmentAiPrompt => Node.Config.AttachmentAiPrompt ?? string.Empty;
    /// <summary>
    /// An empty prompt clears the setting to null instead of storing an empty string.
    /// </summary>
    public void SetAttachmentAiPrompt(string t) => Commit(cfg => cfg.AttachmentAiPrompt = t.Length == 0 ? null : t);

    public IReadOnlyList<NodeOption> AttachmentSaveDirs => NodeSettingsAssist.AttachmentSaveDirs(_ctx);
    public NodeOption AttachmentCustomDir => NodeSettingsAssist.AttachmentCustomDir(_ctx);
    /// <summary>폴더 고르기 — 선택한 로컬 폴더를 custom 경로로 박는다.</summary>
    public void SetAttachmentCustomPath(string path) => NodeSettingsAssist.SetAttachmentCustomPath(_ctx, path);
    public bool AttachmentSaveDirIsCustom => NodeSettingsAssist.IsAttachmentSaveDirCustom(_ctx);
    /// <summary>
    /// Returns the last path segment of the custom save path, splitting on '/' only. Example:
    /// "/Users/me/Docs/" trims to "/Users/me/Docs" and yields "Docs". A path with no '/' is
    /// returned unchanged, and an empty path gives an empty string.
    /// </summary>
    public string AttachmentCustomFolderName
    {
        get
        {
            var p = Node.Config.AttachmentCustomPath;
            if (string.IsNullOrEmpty(p)) return string.Empty;
            var trimmed = p.TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');
            return slash < 0 ? p : trimmed[(slash + 1)..];
        }
    }

    /// <summary>
    /// One extension filter chip: its label, whether it is lit, and the action that flips it.
    /// </summary>
    public sealed record ExtFilterChip(string Label, bool IsOn, Action Toggle);

    /// <summary>
    /// Builds an "all" chip followed by seven fixed extension chips. "All" is lit when no
    /// extensions are stored, and tapping it clears the filter to null. Extensions are stored
    /// without the dot, while the labels show it.
    /// </summary>
    public IReadOnlyList<ExtFilterChip> AttachmentExtChips
    {
        get
        {
            string[] exts = { "pdf", "docx", "xlsx", "pptx", "zip", "jpg", "png" };
            var sel = Node.Config.AttachmentExtFilter ?? new List<string>();
            var chips = new List<ExtFilterChip>
            {
                new(WorkflowLocalizer.L("wf.module.action.all"), sel.Count == 0, () => { Commit(cfg => cfg.AttachmentExtFilter = null); Rebuild(); }),
            };
            chips.AddRange(exts.Select(ext => new ExtFilterChip("." + ext, sel.Contains(ext), () =>
            {
                Commit(cfg =>
                {
                    // Copies the stored list before toggling the extension. Example: stored
                    // ["pdf"], tapping .pdf empties the list, which is stored as null, so the
                    // "all" chip becomes lit again.
                    var list = cfg.AttachmentExtFilter is { } cur ? new List<string>(cur) : new List<string>();
                    if (list.Contains(ext)) list.Remove(ext); else list.Add(ext);
                    cfg.AttachmentExtFilter = list.Count == 0 ? null : list;
                });
                Rebuild();
            })));
            return chips;
        }
    }

    public IReadOnlyList<NodeOption> AttachmentFolderRules => NodeSettingsAssist.AttachmentFolderRules(_ctx);
    /// <summary>
    /// Example text for the chosen auto-folder rule; when none is set, it uses the enum's default
    /// value.
    /// </summary>
    public string AttachmentFolderRuleExample =>
        WorkflowLocalizer.L("wf.module.action.example", WorkflowConfigEnumUI.Example(Node.Config.AttachmentAutoFolder ?? default));
    public bool AttachmentFolderIsByContent => NodeSettingsAssist.IsFolderRuleByContent(_ctx);
    /// <summary>
    /// Content classification counts as on until it is explicitly stored as false.
    /// </summary>
    public bool AttachmentContentClassify => Node.Config.AttachmentContentClassify ?? true;
    public void SetAttachmentContentClassify(bool on) => Commit(cfg => cfg.AttachmentContentClassify = on);
    public IReadOnlyList<NodeOption> AttachmentMergeSensitivities => NodeSettingsAssist.FolderMergeSensitivities(_ctx);

    public IReadOnlyList<NodeOption> AttachmentFilenameModes => NodeSettingsAssist.AttachmentFilenameModes(_ctx);
    public bool AttachmentFilenameIsAiSuggest => NodeSettingsAssist.IsFilenameModeAiSuggest(_ctx);
    public string AttachmentNamePattern => Node.Config.AttachmentNamePattern ?? string.Empty;
    public void SetAttachmentNamePattern(string t) => Commit(cfg => cfg.AttachmentNamePattern = t.Length == 0 ? null : t);
    public bool AttachmentIncludeInline => Node.Config.AttachmentIncludeInline == true;
    public void SetAttachmentIncludeInline(bool on) => Commit(cfg => cfg.AttachmentIncludeInline = on);
    public bool AttachmentDownloadLinks => Node.Config.AttachmentDownloadLinks == true;
    /// <summary>
    /// Commits and then redraws explicitly, since the card's layout can depend on this flag.
    /// </summary>
    public void SetAttachmentDownloadLinks(bool on)
    {
        Commit(cfg => cfg.AttachmentDownloadLinks = on);
        Rebuild();
    }

    // MARK: - 메일 업무 (승인 카드)

    public IReadOnlyList<NodeOption> ApprovalModes => NodeSettingsAssist.ApprovalModes(_ctx);
    public bool IsDraftReviewMode => NodeSettingsAssist.IsDraftReviewMode(_ctx);
    public string DraftAccountEmail => Node.Config.DraftAccountEmail ?? string.Empty;
    public void SetDraftAccountEmail(string text) => Commit(cfg => cfg.DraftAccountEmail = text.Length == 0 ? null : text);
    public string ApprovalRecipients => string.Join(", ", Node.Config.RecipientEmails ?? new List<string>());
    public void SetApprovalRecipients(string text)
    {
        Commit(cfg =>
        {
            var list = text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            cfg.RecipientEmails = list.Count == 0 ? null : list;
        });
    }

    public string ProposalButtonName => Node.Config.ProposalButtonName ?? string.Empty;
    public void SetProposalButtonName(string text) => Commit(cfg => cfg.ProposalButtonName = text.Length == 0 ? null : text);

    /// <summary>
    /// Fixed palette of hex colors for the proposal button; the first entry is also the color used
    /// when none is stored.
    /// </summary>
    public static IReadOnlyList<string> ProposalButtonColors { get; } = new[] { "#007AFF", "#34C759", "#FF9500", "#FF3B30", "#AF52DE", "#5856D6", "#FF2D55" };

    public string ProposalButtonColor => Node.Config.ProposalButtonColor ?? "#007AFF";
    public void SetProposalButtonColor(string hex)
    {
        Commit(cfg => cfg.ProposalButtonColor = hex);
        Rebuild();
    }

    /// <summary>
    /// Lists the linked accounts as selectable options, marking the stored account by exact ordinal
    /// match. If the user manager is unavailable or the fetch throws, the list is empty; a throw is
    /// logged at debug level with only the exception type name.
    /// </summary>
    public IReadOnlyList<NodeOption> DraftAccountOptions
    {
        get
        {
            IReadOnlyList<string> emails = Array.Empty<string>();
            try
            {
                emails = AppServices.Get<UserManager>()?.FetchLinkedEmails() ?? emails;
            }
            catch (Exception ex)
            {
                Log.Debug("[ModuleEditScope] 승인 카드 계정 목록 못 읽음 — 계정 없음으로 접음 code={Code}", ex.GetType().Name);
            }
            var current = Node.Config.DraftAccountEmail;
            return emails.Select(e => new NodeOption(e, e, string.Empty, string.Empty, string.Empty,
                string.Equals(current, e, StringComparison.Ordinal),
                () => Commit(cfg => cfg.DraftAccountEmail = e))).ToList();
        }
    }

    /// <summary>
    /// Falls back to a localized default label when no button name is stored.
    /// </summary>
    public string ProposalPreviewName =>
        string.IsNullOrEmpty(Node.Config.ProposalButtonName)
            ? WorkflowLocalizer.L("wf.module.action.aiProposal")
            : Node.Config.ProposalButtonName!;

    public string ProposalPreviewColorHex => Node.Config.ProposalButtonColor ?? "#007AFF";
    /// <summary>
    /// Compares only the stored value, so when no color is stored this returns false for every hex
    /// even though the preview falls back to the first palette color.
    /// </summary>
    public bool IsProposalColorSelected(string hex) => string.Equals(Node.Config.ProposalButtonColor, hex, StringComparison.Ordinal);

    // MARK: - 메일 조회

    public IReadOnlyList<NodeOption> MailQueryRangeModes => NodeSettingsAssist.MailQueryRangeModes(_ctx);
    public bool MailQueryIsDateRange => Node.Config.MailQueryRangeMode == MailQueryRangeMode.DateRange;
    public bool MailQueryIsYearMonth => Node.Config.MailQueryRangeMode == MailQueryRangeMode.YearMonth;

    /// <summary>
    /// When no start date is stored, shows 30 days before today; the default is computed on each
    /// read and not written back.
    /// </summary>
    public DateTime MailQueryStartDate => Node.Config.MailQueryStartDate ?? DateTime.Today.AddDays(-30);
    public DateTime MailQueryEndDate => Node.Config.MailQueryEndDate ?? DateTime.Today;
    public void SetMailQueryStartDate(DateTime v) => Commit(cfg => cfg.MailQueryStartDate = v);
    public void SetMailQueryEndDate(DateTime v) => Commit(cfg => cfg.MailQueryEndDate = v);

    public string MailQueryYear => Node.Config.MailQueryYear?.ToString() ?? string.Empty;
    /// <summary>
    /// Same digit-only parse as Digits: "2024년" stores 2024, and text with no digits stores null.
    /// </summary>
    public void SetMailQueryYear(string text) => Commit(cfg =>
        cfg.MailQueryYear = int.TryParse(new string(text.Where(char.IsDigit).ToArray()), out var v) ? v : null);

    /// <summary>첫 항목은 「1년 전체」, 그 뒤로 1~12월.</summary>
    public IReadOnlyList<string> MailQueryMonthOptions =>
        new[] { WorkflowLocalizer.L("wf.module.action.mailQuery.wholeYear") }
        .Concat(Enumerable.Range(1, 12).Select(m => m.ToString())).ToList();

    /// <summary>
    /// Index 0 is the whole-year entry, so months 1 to 12 use their own number as the list index; a
    /// missing or out-of-range month shows as the whole year.
    /// </summary>
    public int MailQueryMonthIndex => Node.Config.MailQueryMonth is >= 1 and <= 12 ? Node.Config.MailQueryMonth!.Value : 0;
    /// <summary>
    /// Choosing index 0, or any index outside 1 to 12, stores null, which means the whole year.
    /// </summary>
    public void SetMailQueryMonthIndex(int i) => Commit(cfg => cfg.MailQueryMonth = i is >= 1 and <= 12 ? i : null);

    // MARK: - 캘린더

    public IReadOnlyList<NodeSettingsAssist.CalendarAccountGroup> CalendarSelectGroups =>
        NodeSettingsAssist.CalendarGroups(_ctx, Node.Config.CalendarSelectedCalendars ?? new(),
            next => Commit(cfg => cfg.CalendarSelectedCalendars = next));

    /// <summary>
    /// Single-target picker built on the same multi-select groups. Only the last entry of the list
    /// passed back is stored, and an empty list clears the target to null.
    /// </summary>
    public IReadOnlyList<NodeSettingsAssist.CalendarAccountGroup> CalendarCreateTargetGroups =>
        NodeSettingsAssist.CalendarGroups(_ctx, Node.Config.CalendarCreateTargetCalendar is { Length: > 0 } tc ? new List<string> { tc } : new(), next =>
            Commit(cfg => cfg.CalendarCreateTargetCalendar = next.Count > 0 ? next[^1] : null));

    public IReadOnlyList<NodeSettingsAssist.CalendarAccountGroup> CalendarBusynessGroups =>
        NodeSettingsAssist.CalendarGroups(_ctx, Node.Config.CalendarBusynessReferenceCalendars ?? new(),
            next => Commit(cfg => cfg.CalendarBusynessReferenceCalendars = next));

    public int CalendarSelectedCount => (Node.Config.CalendarSelectedCalendars ?? new List<string>()).Count;

    public IReadOnlyList<NodeOption> CalendarConflictPolicies => NodeSettingsAssist.CalendarConflictPolicies(_ctx);
    public string CalendarConflictDescription => NodeSettingsAssist.CalendarConflictDescription(_ctx);

    public IReadOnlyList<NodeOption> RecipientModes => NodeSettingsAssist.RecipientModes(_ctx);
    public string RecipientModeDescription => NodeSettingsAssist.RecipientModeDescription(_ctx);
    public int RecipientMaxCount => Node.Config.RecipientSuggestionMaxCount ?? 5;
    /// <summary>
    /// Clamps to the range 1 to 20 before storing: 0 becomes 1 and 25 becomes 20. The value shown
    /// defaults to 5 when none is stored.
    /// </summary>
    public void SetRecipientMaxCount(int value) => Commit(cfg => cfg.RecipientSuggestionMaxCount = Math.Max(1, Math.Min(value, 20)));

    public IReadOnlyList<NodeOption> FilterModes => NodeSettingsAssist.FilterModes(_ctx);
    public string FilterSubtitle => NodeSettingsAssist.FilterSubtitle(_ctx);
    public bool FilterIsRepeatCount => NodeSettingsAssist.FilterIsRepeatCount(_ctx);
    public string FilterBranchLabel(int branchIndex) => NodeSettingsAssist.FilterBranchLabel(_ctx, branchIndex);

    public int FilterLoopCount => NodeSettingsAssist.FilterLoopCount(_ctx);
    public void SetFilterLoopCount(int value) => NodeSettingsAssist.SetFilterLoopCount(_ctx, value);

    public IReadOnlyList<NodeOption> FilterLogicOperatorsShort => NodeSettingsAssist.FilterLogicOperatorsShort(_ctx);

    public IReadOnlyList<NodeOption> MailEditBodyModes => NodeSettingsAssist.MailEditBodyModes(_ctx);
    public bool MailEditIsAiRework => Node.Config.MailEditBodyMode == MailEditBodyMode.AiRework;

    public string MailEditAiPrompt => Node.Config.MailEditAiPrompt ?? string.Empty;
    public void SetMailEditAiPrompt(string text) => Commit(cfg => cfg.MailEditAiPrompt = text.Length == 0 ? null : text);

    public sealed record WatermarkPresetRow(string Label, string Template, Action Apply);

    /// <summary>
    /// One row per WatermarkPreset value; applying a row replaces the watermark text with that
    /// preset's template and redraws the card.
    /// </summary>
    public IReadOnlyList<WatermarkPresetRow> WatermarkPresets =>
        Enum.GetValues<WatermarkPreset>().Select(v => new WatermarkPresetRow(
            WorkflowConfigEnumUI.DisplayName(v), WorkflowConfigEnumUI.Template(v),
            () => { Commit(cfg => cfg.MailEditWatermarkText = WorkflowConfigEnumUI.Template(v)); Rebuild(); }))
        .ToList();

    public string MailEditWatermarkText => Node.Config.MailEditWatermarkText ?? string.Empty;
    public void SetMailEditWatermarkText(string text) => Commit(cfg => cfg.MailEditWatermarkText = text.Length == 0 ? null : text);

    public IReadOnlyList<NodeOption> WatermarkPositions => NodeSettingsAssist.WatermarkPositions(_ctx);

    /// <summary>
    /// AI 추천 입력은 의도적으로 VM 밖 정적 맵에 둔다 — 바인딩할 때마다 VM이 재생성돼도 입력이 유지된다.
    /// </summary>
    private static readonly Dictionary<string, string> _wmHints = new();
    /// <summary>
    /// Ids of nodes whose watermark suggestion is still running; like the hint map, it is static
    /// and shared by every scope.
    /// </summary>
    private static readonly HashSet<string> _wmSuggesting = new();

    /// <summary>
    /// The hint is looked up by node id, so two scopes for the same node share one hint.
    /// </summary>
    public string MailEditWmHint => _wmHints.TryGetValue(Node.Id, out var h) ? h : string.Empty;
    public void SetMailEditWmHint(string text) => _wmHints[Node.Id] = text ?? string.Empty;
    public bool MailEditWmSuggesting => _wmSuggesting.Contains(Node.Id);

    /// <summary>
    /// Starts an AI watermark suggestion unless one is already running for this node; the set's Add
    /// returning false is that guard. Rebuild is called first so the card can show the in-progress
    /// state. When the callback arrives, the node is cleared from the running set. Non-empty text
    /// is committed as the watermark; empty text leaves the config unchanged and only redraws the
    /// card.
    /// </summary>
    public void SuggestWatermark()
    {
        // The id is captured up front so the callback clears the same entry it added.
        var nodeId = Node.Id;
        if (!_wmSuggesting.Add(nodeId)) return;
        Rebuild();
        NodeSettingsAssist.SuggestWatermark(MailEditWmHint, text =>
        {
            _wmSuggesting.Remove(nodeId);
            if (text.Length > 0) Commit(cfg => cfg.MailEditWatermarkText = text);
            else Rebuild();
        });
    }

    // MARK: - 문서 작성

    public sealed record DocumentSourceRow(string Name, string Symbol, string ColorHex, string DescSymbol, string DescText);

    /// <summary>
    /// Describes the upstream node that feeds this card, or null when there is none.
    /// </summary>
    public DocumentSourceRow? DocumentSource
    {
        get
        {
            var source = ModuleCardText.SourceNode(Vm.Connections, Vm.NodeFor, Node.Id);
            if (source is null) return null;
            var (desc, text) = DocumentSourceDesc(source.NodeType);
            return new DocumentSourceRow(source.Name, NodeIconGlyph.SymbolFor(source.NodeType),
                WorkflowNodeTypeUI.ColorHex(source.NodeType), desc, text);
        }
    }

    /// <summary>
    /// Maps known action types to a symbol and a localized description; any other type uses its own
    /// symbol and a generic description that includes its display name.
    /// </summary>
    private static (string DescSymbol, string DescText) DocumentSourceDesc(WorkflowNodeType t) => t switch
    {
        WorkflowNodeType.ActionComposeMail => ("square.and.pencil", WorkflowLocalizer.L("wf.documentSource.composeMail")),
        WorkflowNodeType.ActionFilter => ("line.3.horizontal.decrease", WorkflowLocalizer.L("wf.documentSource.filter")),
        WorkflowNodeType.ActionRecipientSuggestion => ("person.crop.circle.badge.questionmark", WorkflowLocalizer.L("wf.documentSource.recipientSuggestion")),
        WorkflowNodeType.ActionMailEdit => ("envelope.open.fill", WorkflowLocalizer.L("wf.documentSource.mailEdit")),
        WorkflowNodeType.ActionMailClassify => ("tray.full.fill", WorkflowLocalizer.L("wf.documentSource.mailClassify")),
        WorkflowNodeType.ActionAttachment => ("paperclip.circle.fill", WorkflowLocalizer.L("wf.documentSource.attachment")),
        WorkflowNodeType.ActionBulkMail => ("paperplane.fill", WorkflowLocalizer.L("wf.documentSource.bulkMail")),
        WorkflowNodeType.ActionCalendar => ("calendar.badge.plus", WorkflowLocalizer.L("wf.documentSource.calendar")),
        _ => (NodeIconGlyph.SymbolFor(t), WorkflowLocalizer.L("wf.documentSource.nodeResult", WorkflowNodeTypeUI.DisplayName(t)))
    };

    public IReadOnlyList<NodeOption> DocumentTypes => NodeSettingsAssist.DocumentTypes(_ctx);

    public string DocumentPrompt => Node.Config.DocumentAiPrompt ?? string.Empty;
    /// <summary>
    /// Writing a prompt also turns AI generation on, and clearing it turns generation off, so the
    /// flag always follows whether a prompt is present.
    /// </summary>
    public void SetDocumentPrompt(string text) => Commit(cfg =>
    {
        cfg.DocumentAiPrompt = text.Length == 0 ? null : text;
        cfg.DocumentAiGenerate = text.Length > 0;
    });

    public IReadOnlyList<NodeOption> DocumentExportFormats => NodeSettingsAssist.DocumentExportFormats(_ctx);
    public bool DocumentExportIsMarkdown => Node.Config.DocumentExportFormat == WorkflowDocumentExportFormat.Markdown;

    public string DocumentExportPath => Node.Config.DocumentExportPath ?? string.Empty;
    public void SetDocumentExportPath(string text) => Commit(cfg => cfg.DocumentExportPath = text.Length == 0 ? null : text);

    /// <summary>
    /// Returns only the stored section titles; when no sections are stored, the list is empty even
    /// though AddDocumentSection would start from a preset.
    /// </summary>
    public IReadOnlyList<string> DocumentSectionTitles =>
        Node.Config.DocumentSections?.Select(s => s.Title).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();

    /// <summary>
    /// When no sections are stored yet, the first add copies the default preset for the document
    /// type and then appends a blank section. Example: a preset of three sections plus the add
    /// gives four sections.
    /// </summary>
    public void AddDocumentSection()
    {
        Commit(cfg =>
        {
            var sections = cfg.DocumentSections
                ?? DocumentTemplateTool.DefaultPreset(cfg.DocumentType ?? default)
                    .Select(s => new DocumentSection(s.Title, s.Hint)).ToList();
            sections.Add(new DocumentSection(string.Empty, null));
            cfg.DocumentSections = sections;
        });
        Rebuild();
    }

    /// <summary>
    /// Changes a title in place on the stored section and ignores out-of-range indexes; unlike add
    /// and remove, it makes no explicit Rebuild call.
    /// </summary>
    public void SetDocumentSectionTitle(int index, string title) => Commit(cfg =>
    {
        var sections = cfg.DocumentSections;
        if (sections is not null && index >= 0 && index < sections.Count) sections[index].Title = title;
    });

    /// <summary>
    /// Removes the section at the index; an out-of-range index changes nothing. Removing the last
    /// section stores null, so the next add starts again from the preset.
    /// </summary>
    public void RemoveDocumentSection(int index)
    {
        Commit(cfg =>
        {
            var sections = cfg.DocumentSections;
            if (sections is null || index < 0 || index >= sections.Count) return;
            sections.RemoveAt(index);
            cfg.DocumentSections = sections.Count == 0 ? null : sections;
        });
        Rebuild();
    }

    // MARK: - 데이터시트

    public DataSheetCardViewModel DataSheet => new DataSheetCardViewModel(this);

    // MARK: - 파일 관리

    public IReadOnlyList<NodeOption> FileModes => NodeSettingsAssist.FileModes(_ctx);
    public bool FileIsOrganize => NodeSettingsAssist.IsFileOrganize(_ctx);
    public IReadOnlyList<NodeOption> FileOrganizeActions => NodeSettingsAssist.FileOrganizeActions(_ctx);
    public string FileSourceLabel => NodeSettingsAssist.FileSourceLabel(_ctx);
    public bool FileSourceIsFolder => NodeSettingsAssist.IsFileSourceFolder(_ctx);
    /// <summary>
    /// The destination field appears only in organize mode with a transfer action; the new-name
    /// field on the next line follows the same pattern with rename.
    /// </summary>
    public bool FileShowsDestination => FileIsOrganize && NodeSettingsAssist.IsFileActionTransfer(_ctx);
    public bool FileShowsNewName => FileIsOrganize && NodeSettingsAssist.IsFileActionRename(_ctx);
    /// <summary>
    /// Unlike the two flags above, the delete hint does not also require organize mode.
    /// </summary>
    public bool FileShowsDeleteHint => NodeSettingsAssist.IsFileActionDelete(_ctx);
    public string FileDestination => Node.Config.FileDestination ?? string.Empty;
    public void SetFileDestination(string text) => Commit(cfg => cfg.FileDestination = text.Length == 0 ? null : text);
    public IReadOnlyList<NodeOption> FileSearchScopes => NodeSettingsAssist.FileSearchScopes(_ctx);
    public bool FileHasCustomDir => NodeSettingsAssist.HasCustomSearchDir(_ctx);
    public string FilePath => Node.Config.FilePath ?? string.Empty;
    public void SetFilePath(string text) => Commit(cfg => cfg.FilePath = text.Length == 0 ? null : text);
    public IReadOnlyList<NodeOption> FileSelectModes => NodeSettingsAssist.FileSelectModes(_ctx);
    public bool FileSelectIsMulti => NodeSettingsAssist.IsFileSelectMulti(_ctx);

    public IReadOnlyList<NodeOption> FileTypeFilters => NodeSettingsAssist.FileTypeFilters(_ctx);
    public string FileAiPrompt => Node.Config.FileAiPrompt ?? string.Empty;
    public void SetFileAiPrompt(string text) => Commit(cfg => cfg.FileAiPrompt = text.Length == 0 ? null : text);

    public string MailQueryDays => Node.Config.MailQueryDays?.ToString() ?? string.Empty;
    public void SetMailQueryDays(string text) => Commit(cfg => cfg.MailQueryDays = Digits(text));

    public string MailQueryLimit => Node.Config.MailQueryLimit?.ToString() ?? string.Empty;
    public void SetMailQueryLimit(string text) => Commit(cfg => cfg.MailQueryLimit = Digits(text));

    public IReadOnlyList<NodeOption> MailQueryCollectModes => NodeSettingsAssist.MailQueryCollectModes(_ctx);
    public string MailQuerySender => Node.Config.MailQuerySenderFilter ?? string.Empty;
    public void SetMailQuerySender(string text) => Commit(cfg => cfg.MailQuerySenderFilter = text.Length == 0 ? null : text);
    public string MailQueryKeyword => Node.Config.MailQueryKeyword ?? string.Empty;
    public void SetMailQueryKeyword(string text) => Commit(cfg => cfg.MailQueryKeyword = text.Length == 0 ? null : text);

    /// <summary>
    /// Keeps only the digit characters and parses them: "1,200" gives 1200, and text with no digits
    /// gives null. A number too large for an int also fails to parse, giving null.
    /// </summary>
    private static int? Digits(string text) =>
        int.TryParse(new string(text.Where(char.IsDigit).ToArray()), out var n) ? n : null;

    /// <summary>
    /// One mail-edit action toggle: label, icon, color brush key, current state and the action that
    /// flips it.
    /// </summary>
    public sealed record MailEditActionToggle(string Label, string Symbol, string ColorKey, bool IsOn, Action Toggle);

    /// <summary>
    /// Builds one toggle per MailEditActionType, lit when the action is in the stored list.
    /// </summary>
    public IReadOnlyList<MailEditActionToggle> MailEditActionToggles
    {
        get
        {
            var current = Node.Config.MailEditActions ?? new List<MailEditAction>();
            // Set of action types stored when the list was built; the toggles use it to decide
            // whether to add or remove.
            var on = current.Select(a => a.Type).ToHashSet();
            return Enum.GetValues<MailEditActionType>().Select(t => new MailEditActionToggle(
                WorkflowConfigEnumUI.DisplayName(t), WorkflowConfigEnumUI.IconName(t),
                MailEditActionColorKey(t), on.Contains(t), () =>
            {
                Commit(cfg =>
                {
                    var list = cfg.MailEditActions ?? new List<MailEditAction>();
                    // Turning an action on first removes its opposite. Example: with MarkUnread
                    // stored, turning on MarkRead leaves only MarkRead. Removing uses RemoveAll,
                    // so duplicate entries of the type are all cleared.
                    if (on.Contains(t)) list.RemoveAll(a => a.Type == t);
                    else
                    {
                        if (Opposite(t) is { } opp) list.RemoveAll(a => a.Type == opp);
                        list.Add(new MailEditAction { Type = t });
                    }
                    cfg.MailEditActions = list;
                });
                Rebuild();
            })).ToList();
        }
    }

    /// <summary>
    /// Pairs actions that cannot both be active; types without a pair return null.
    /// </summary>
    internal static MailEditActionType? Opposite(MailEditActionType t) => t switch
    {
        MailEditActionType.MarkRead => MailEditActionType.MarkUnread,
        MailEditActionType.MarkUnread => MailEditActionType.MarkRead,
        MailEditActionType.Archive => MailEditActionType.Unarchive,
        MailEditActionType.Unarchive => MailEditActionType.Archive,
        _ => null
    };

    /// <summary>
    /// Brush resource key for each action group; any other type uses gray.
    /// </summary>
    private static string MailEditActionColorKey(MailEditActionType t) => t switch
    {
        MailEditActionType.MarkRead or MailEditActionType.MarkUnread => "LanreraSystemBlueBrush",
        MailEditActionType.Archive or MailEditActionType.Unarchive => "LanreraSystemGrayBrush",
        MailEditActionType.MoveToTrash or MailEditActionType.MarkSpam => "LanreraSystemRedBrush",
        MailEditActionType.MarkImportant => "LanreraSystemOrangeBrush",
        _ => "LanreraSystemGrayBrush"
    };

    /// <summary>
    /// A new labels view model on each read; it reads the current config through the getter and
    /// writes back through this scope's Commit.
    /// </summary>
    public MailClassifyLabelsViewModel MailClassifyLabels => new(
        () => Node.Config, Commit, null, null);

    public IReadOnlyList<NodeOption> MailAggBuckets => NodeSettingsAssist.MailAggBuckets(_ctx);
    public IReadOnlyList<NodeOption> MailAggDimensions => NodeSettingsAssist.MailAggDimensions(_ctx);
    public IReadOnlyList<NodeOption> MailAggMetrics => NodeSettingsAssist.MailAggMetrics(_ctx);
    public string MailAggTopN => Node.Config.MailAggTopN?.ToString() ?? string.Empty;
    public void SetMailAggTopN(string text) => Commit(cfg => cfg.MailAggTopN = Digits(text));

    // MARK: - 알림

    public string AlarmTitle => Node.Config.AlarmTitle ?? string.Empty;
    public void SetAlarmTitle(string text) => Commit(cfg => cfg.AlarmTitle = text.Length == 0 ? null : text);
    public string AlarmBody => Node.Config.AlarmBody ?? string.Empty;
    public void SetAlarmBody(string text) => Commit(cfg => cfg.AlarmBody = text.Length == 0 ? null : text);

    // MARK: - 메일 요약 (결과물 트레이 레이아웃)

    public IReadOnlyList<NodeSettingsAssist.MailSummarySignalRow> MailSummarySignals => NodeSettingsAssist.MailSummarySignals(_ctx);

    /// <summary>이 카드 결과물을 받는 첫 연결 대상의 노드 타입 이름.</summary>
    public string? NextMainNodeName => NextMainNodeType is { } t ? WorkflowNodeTypeUI.DisplayName(t) : null;
    /// <summary>
    /// Type of the first downstream node that resolves, following outgoing connections except those
    /// from output index 1; null when there is none.
    /// </summary>
    private WorkflowNodeType? NextMainNodeType =>
        Vm.Connections
            .Where(cn => cn.FromNodeId == Node.Id && cn.FromOutputIndex != 1)
            .Select(cn => Vm.NodeFor(cn.ToNodeId)?.NodeType)
            .FirstOrDefault(t => t.HasValue);

    public bool WebCrawlIsSearch => NodeSettingsAssist.IsWebCrawlSearch(_ctx);

    /// <summary>
    /// Records whether search was on before the commit, so the search query is cleared only when
    /// switching from search to non-search. Turning search off stores a null mode rather than a
    /// separate value.
    /// </summary>
    public void WebCrawlUseSearch(bool search)
    {
        var wasSearch = WebCrawlIsSearch;
        Commit(cfg =>
        {
            cfg.WebCrawlMode = search ? WebCrawlMode.Search : null;
            if (!search && wasSearch) cfg.WebCrawlSearchQuery = null;
        });
        Rebuild();
    }

    public string WebCrawlSearchQuery => Node.Config.WebCrawlSearchQuery ?? string.Empty;
    /// <summary>
    /// Blank or whitespace-only text clears the query to null.
    /// </summary>
    public void SetWebCrawlSearchQuery(string text) => Commit(cfg => cfg.WebCrawlSearchQuery = string.IsNullOrWhiteSpace(text) ? null : text);

    /// <summary>찾기는 상위 N건을 모두 긁지 않고 그중 최신 한 건만 긁는다.</summary>
    public bool WebCrawlLatestOnly => Node.Config.WebCrawlLatestOnly == true;
    /// <summary>
    /// Stores null rather than false when turned off.
    /// </summary>
    public void SetWebCrawlLatestOnly(bool on) => Commit(cfg => cfg.WebCrawlLatestOnly = on ? true : null);

    public IReadOnlyList<string> WebCrawlUrls => Node.Config.WebCrawlUrls ?? new List<string>();
    public void AddWebCrawlUrl(string raw)
    {
        var url = raw.Trim();
        if (url.Length == 0) return;
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        Commit(cfg =>
        {
            var list = cfg.WebCrawlUrls ?? new List<string>();
            if (!list.Contains(url)) list.Add(url);
            cfg.WebCrawlUrls = list;
        });
        Rebuild();
    }
    /// <summary>
    /// An out-of-range index leaves the entries unchanged, but the list is still written back, so a
    /// missing list becomes an empty one.
    /// </summary>
    public void RemoveWebCrawlUrlAt(int index)
    {
        Commit(cfg =>
        {
            var list = cfg.WebCrawlUrls ?? new List<string>();
            if (index >= 0 && index < list.Count) list.RemoveAt(index);
            cfg.WebCrawlUrls = list;
        });
        Rebuild();
    }

    public string WebCrawlAiPrompt => Node.Config.WebCrawlAiPrompt ?? string.Empty;
    public void SetWebCrawlAiPrompt(string text) => Commit(cfg => cfg.WebCrawlAiPrompt = text.Length == 0 ? null : text);

    /// <summary>
    /// 이후 노드가 데이터베이스 계열이면 「데이터베이스로 저장」, 문서 작성이면 「그 문서 초안으로」로 이름을 달리한다.
    /// 라벨이 없으면 토글 자체를 감춘다.
    /// </summary>
    public bool WebCrawlNextValid => WebCrawlNextKind is not null;

    /// <summary>
    /// Label for the next-step toggle, or null to hide it. wasDatabase is true when any connection
    /// feeds this node's input index 1.
    /// </summary>
    public string? WebCrawlNextKind
    {
        get
        {
            var wasDatabase = Vm.Connections.Any(cn => cn.ToNodeId == Node.Id && cn.ToInputIndex == 1);
            // Finds the first resolvable downstream type, skipping output index 1, in the same way
            // as NextMainNodeType.
            var next = Vm.Connections
                .Where(cn => cn.FromNodeId == Node.Id && cn.FromOutputIndex != 1)
                .Select(cn => Vm.NodeFor(cn.ToNodeId)?.NodeType)
                .FirstOrDefault(t => t.HasValue);
            // Data sheet targets give the database label and document targets give the document
            // label; any other target, or no target, falls back to the database label only when
            // input 1 is connected.
            if (next is { } t) return t switch
            {
                WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionBindingDataSheet => WorkflowLocalizer.L("wf.module.action.webCrawl.database"),
                WorkflowNodeType.ActionDocument => WorkflowLocalizer.L("wf.module.action.webCrawl.document"),
                _ => wasDatabase ? WorkflowLocalizer.L("wf.module.action.webCrawl.database") : null,
            };
            return wasDatabase ? WorkflowLocalizer.L("wf.module.action.webCrawl.database") : null;
        }
    }

    public bool HasErrors => Vm.HasErrors(Node.Id);

    /// <summary>
    /// The edit context gets the rebuild callback and is set to rebuild after every commit, so the
    /// inline card redraws after each change it makes.
    /// </summary>
    public ModuleEditScope(WorkflowNode node, WorkflowEditorViewModel vm, Action requestRebuild)
    {
        _ctx = new NodeEditContext(node, vm)
        {
            RebuildAfterEveryCommit = true,
            Rebuild = requestRebuild,
        };
        Vm = vm;
        _requestRebuild = requestRebuild;
    }

    /// <summary>
    /// The only write path for config edits in this class; the mutation runs against the node's
    /// config inside the shared context.
    /// </summary>
    public void Commit(Action<WorkflowNodeConfig> mutate) => _ctx.Commit(mutate);

    public void Rebuild() => _requestRebuild();

    /// <summary>
    /// 모듈 카드에서 트리거 종류 칩 선택 시 — 부착 모드를 먼저 끈 뒤 viewModel.UpdateNode로 노드 종류를 바꾼다.
    /// </summary>
    public void CommitNodeType(WorkflowNodeType type)
    {
        var wasParasitic = Node.Config.TriggerAttachMode == true;
        if (wasParasitic) Vm.SetTriggerAttachMode(Node.Id, false);

        // Reads the node back from the view model and falls back to the held node, so the clone
        // and the type check use the stored copy.
        var currentNode = Vm.NodeFor(Node.Id) ?? Node;
        // If the type is already set, the card is redrawn only when attach mode was just turned
        // off; otherwise nothing changes.
        if (currentNode.NodeType == type)
        {
            if (wasParasitic) _requestRebuild();
            return;
        }

        // Clones the node rather than editing it in place, then hands the changed copy to the view
        // model to replace the stored node.
        var newNode = NodeEditContext.CloneNode(currentNode);
        newNode.NodeType = type;
        Vm.UpdateNode(newNode);
        _requestRebuild();
    }

    /// <summary>
    /// Exposes the underlying edit context so other code can use the same commit path.
    /// </summary>
    public NodeEditContext Inner => _ctx;
}
