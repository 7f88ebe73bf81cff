/*
 * Drives the reply-template side panel, which has three sheets: a manual template editor, a fill
 * step for bracketed fields, and an AI builder that drafts a template from selected sent emails.
 * Templates live in the store's collection. The final body goes out through the insert callback,
 * and its outcome is only logged. When a template is applied, the bracketed placeholders matched
 * by the regex decide between opening the fill step and inserting straight away. The AI builder
 * keeps a session counter that is bumped on every open and close, so a late sample load or
 * generation result from an earlier session is dropped. Command enablement is refreshed by hand
 * whenever selection, names, bodies or the generating flag change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Views.EmailControl;

/// <summary>
/// 답장 페르소나("씬디") 패널 상태 + 두 개의 시트(템플릿 선택 / AI 빌더).
///
/// 삽입 타깃(열린 composer) 해석은 전부 상위에서 넘긴 삽입 콜백에 위임한다.
/// </summary>
public partial class PersonaSidebarViewModel : ObservableObject
{
    /// <summary>본문에서 <c>[채울 부분]</c> 자리표시자를 찾는다.</summary>
    private static readonly Regex _fieldRe = new(@"\[([^\[\]\n]{1,40})\]", RegexOptions.Compiled);

    /// <summary>
    /// Shared template store: Templates exposes its collection, Save is used for both new and
    /// edited templates, and Delete removes a template by id.
    /// </summary>
    private readonly ReplyTemplateStore _store;
    /// <summary>
    /// Receives the final body text with LF newlines and any filled values applied. The returned
    /// task is never awaited by a command; InsertAndLog observes it only to write a log line.
    /// </summary>
    private readonly Func<string, Task<TemplateInsertOutcome>> _onInsert;
    private readonly IWorkflowAiClient? _ai;
    /// <summary>
    /// Supplies sent-mail samples together with an outcome string and an optional error. Only the
    /// outcome "ok" counts as a plain success in the open log.
    /// </summary>
    private readonly Func<Task<SentSamplesLoad>>? _sentMailProvider;

    [ObservableProperty]
    private bool _isEditorOpen;

    /// <summary>
    /// Null means the editor is creating a new template, so SaveTemplate assigns a fresh Guid.
    /// </summary>
    private Guid? _editingId;

    [ObservableProperty]
    private bool _isFillOpen;

    /// <summary>
    /// Template whose fill step is open, carried through to the insert log.
    /// </summary>
    private Guid? _fillTemplateId;

    [ObservableProperty]
    private bool _isAIBuilderOpen;

    /// <summary>
    /// Incremented when the AI builder opens and when it closes. Async work captures the value
    /// before awaiting and discards its result if the value has moved on by the time it resumes.
    /// </summary>
    private int _builderSession;

    [ObservableProperty]
    private bool _isLoadingSamples;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private bool _isGenerating;

    [ObservableProperty]
    private string? _builderError;

    public ObservableCollection<ReplyTemplate> Templates => _store.Templates;
    /// <summary>
    /// Raised through the CollectionChanged subscription in the constructor, so store adds and
    /// deletes refresh empty-state bindings.
    /// </summary>
    public bool HasTemplates => Templates.Count > 0;
    /// <summary>AI 빌더 사용 가능 여부 — AI 클라이언트와 보낸메일 공급자가 모두 있을 때.</summary>
    public bool AiAvailable => _ai is not null && _sentMailProvider is not null;
    public bool HasResult => !string.IsNullOrEmpty(GeneratedBody);
    /// <summary>
    /// Counted on demand. SelectedCount, SelectedCountText and SelectAllLabel are re-raised
    /// together by OnSampleSelectionChanged, not by the samples themselves.
    /// </summary>
    public int SelectedCount => Samples.Count(s => s.IsSelected);
    public string SelectedCountText => PersonaLoc.L("template.aiSelectedCount", SelectedCount);
    /// <summary>
    /// An empty sample list shows the select-all label, because All is only consulted when there is
    /// at least one sample. ToggleSelectAll uses the same test.
    /// </summary>
    public string SelectAllLabel => Samples.Count > 0 && Samples.All(s => s.IsSelected)
        ? PersonaLoc.L("template.deselectAll")
        : PersonaLoc.L("template.selectAll");

    // ── 선택 시트 ──

    public string SidebarTitleText => PersonaLoc.L("template.sidebarTitle");
    public string SidebarSubtitleText => PersonaLoc.L("template.sidebarSubtitle");
    public string AddHelpText => PersonaLoc.L("template.addHelp");
    public string AddAIText => PersonaLoc.L("template.addAI");
    public string EmptyTitleText => PersonaLoc.L("template.emptyTitle");
    /// <summary>
    /// AiAvailable depends only on readonly fields set in the constructor, so this choice is fixed
    /// for the lifetime of the view model.
    /// </summary>
    public string EmptyDescText => AiAvailable ? PersonaLoc.L("template.emptyDescAI") : PersonaLoc.L("template.emptyDesc");
    public string ApplyToComposeText => PersonaLoc.L("template.applyToCompose");
    public string EditText => PersonaLoc.L("template.edit");
    public string AddManualText => PersonaLoc.L("template.addManual");
    public string AddManualSubText => PersonaLoc.L("template.addManualSub");
    public string AddAISubText => PersonaLoc.L("template.addAISub");
    public string MakeWithAIText => PersonaLoc.L("template.makeWithAI");
    public string ContextEditText => PersonaLoc.L("common.edit");
    public string DeleteText => PersonaLoc.L("common.delete");
    public string NoSubjectText => PersonaLoc.L("common.noSubject");

    // ── 작성/수정 시트 ──

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editBody = string.Empty;

    /// <summary>
    /// The title is derived from whether EditName is empty, not from _editingId, and is re-raised
    /// from OpenEditor and OnEditNameChanged.
    /// </summary>
    public string EditorTitleText => string.IsNullOrEmpty(EditName) ? PersonaLoc.L("template.new") : PersonaLoc.L("template.edit");
    public string EditNamePlaceholderText => PersonaLoc.L("template.namePlaceholder");
    public string InsertDataText => PersonaLoc.L("template.insertData");
    public string FieldButtonText => PersonaLoc.L("template.field");
    public string EditorHintText => PersonaLoc.L("template.editorHint");

    // ── 직접 채우기 단계 ──

    /// <summary>본문의 <c>[설명]</c> 자리에 들어가는 실제 데이터를 직접 채우는 목록.</summary>
    public ObservableCollection<FillField> FillFields { get; } = new();

    /// <summary>자리표시자가 있는 템플릿 본문 — 값이 바뀔 때마다 미리보기를 다시 계산하는 원본.</summary>
    private string _fillTemplateBody = string.Empty;

    /// <summary>채운 값이 반영된 최종 본문 미리보기.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FillPreviewText))]
    private string _filledPreview = string.Empty;

    public string FillTitleText => PersonaLoc.L("template.fillTitle");
    /// <summary>
    /// Counts only fields whose value has non-whitespace text. For example, three fields with two
    /// typed in give the counts 2 and 3. RecomputeFilledPreview and ApplyOrFill re-raise this value
    /// by hand.
    /// </summary>
    public string FillSubtitleText => PersonaLoc.L("template.fillSubtitle",
        FillFields.Count(f => !string.IsNullOrWhiteSpace(f.Value)),
        FillFields.Count);
    /// <summary>미리보기가 비어 있을 때의 문구를 포함해 그대로 쓰는 표시용 값.</summary>
    public string FillPreviewText => string.IsNullOrEmpty(FilledPreview) ? PersonaLoc.L("template.emptyBody") : FilledPreview;
    public string FillPreviewLabel => PersonaLoc.L("template.preview");
    public string FillFooterNoteText => PersonaLoc.L("template.fillFooterNote");

    public string CancelText => PersonaLoc.L("common.cancel");
    public string ApplyText => PersonaLoc.L("common.apply");
    public string SaveText => PersonaLoc.L("common.save");

    // ── AI 빌더 시트 ──

    [ObservableProperty]
    private string _instruction = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    [NotifyPropertyChangedFor(nameof(AiBuilderSubtitleText))]
    private string _generatedBody = string.Empty;

    [ObservableProperty]
    private string _templateName = string.Empty;

    public ObservableCollection<SelectableSample> Samples { get; } = new();

    public string AiBuilderTitleText => PersonaLoc.L("template.aiBuilderTitle");
    public string AiBuilderSubtitleText => HasResult ? PersonaLoc.L("template.aiBuilderSubtitleResult") : PersonaLoc.L("template.aiBuilderSubtitleSelect");
    public string ReselectText => PersonaLoc.L("template.reselect");
    public string AiInstructionLabelText => PersonaLoc.L("template.aiInstructionLabel");
    public string AiInstructionPlaceholderText => PersonaLoc.L("template.aiInstructionPlaceholder");
    public string AiToneHintText => PersonaLoc.L("template.aiBuilderSubtitleSelect");
    public string LoadingSentMailText => PersonaLoc.L("template.loadingSentMail");
    public string NoSentMailText => PersonaLoc.L("template.noSentMail");
    public string NoSentMailHintText => PersonaLoc.L("template.noSentMailHint");
    public string NamePlaceholderText => PersonaLoc.L("template.namePlaceholder");
    public string GeneratedLabelText => PersonaLoc.L("template.generatedLabel");
    public string BracketHintText => PersonaLoc.L("template.bracketHint");
    public string GenerateWithAIText => PersonaLoc.L("template.generateWithAI");
    public string GeneratingText => PersonaLoc.L("compose.generating");

    /// <summary>메일 본문을 직접 입력할 때 제안하는 자동 데이터 목록(`/`로 트리거).</summary>
    public IReadOnlyList<PersonaTokenOption> DataNodeOptions => new[]
    {
        DataNode("받는사람이름", "template.node.recipientName", "person"),
        DataNode("받는사람이메일", "template.node.recipientEmail", "envelope"),
        DataNode("발신자이름", "template.node.senderName", "arrowshape.turn.up.left"),
        DataNode("내이름", "template.node.myName", "person.crop.circle"),
        DataNode("내이메일", "template.node.myEmail", "at"),
        DataNode("원본제목", "template.node.originalSubject", "text.quote"),
        DataNode("오늘날짜", "template.node.todayDate", "calendar"),
        DataNode("지금시간", "template.node.currentTime", "clock"),
    };

    /// <summary>채움란 토큰 — 사용자가 직접 고쳐 쓰는 자리.</summary>
    public string FieldToken => "[" + PersonaLoc.L("template.fieldDefault") + "]";

    /// <summary>슬래시 메뉴의 채움란 행 — 직접 적을 칸.</summary>
    public PersonaTokenOption FieldRowOption => new(string.Empty, FieldToken, PersonaLoc.L("template.addFieldRow"), "square.dashed", IsField: true);

    /// <summary>슬래시 메뉴에 표시할 자동 데이터 목록 — 검색어로 라벨·내부값을 필터링한다.</summary>
    public IReadOnlyList<PersonaTokenOption> SlashDataNodes(string? query)
    {
        // The query is trimmed and lower-cased with the invariant culture. For example, " ME "
        // becomes "me" and keeps every node whose localized label or id contains "me". An empty
        // query returns the full list.
        string q = (query ?? string.Empty).Trim().ToLowerInvariant();
        IReadOnlyList<PersonaTokenOption> all = DataNodeOptions;
        if (q.Length == 0) return all;
        return all.Where(n => n.Label.ToLowerInvariant().Contains(q) || n.Id.ToLowerInvariant().Contains(q)).ToList();
    }

    /// <summary>
    /// Builds an auto-data option whose token wraps the id in double braces, e.g. "내이름" becomes
    /// "{{내이름}}". These ids are the same ones the AI system prompt in GenerateAsync allows.
    /// </summary>
    private static PersonaTokenOption DataNode(string id, string labelKey, string symbol)
        => new(id, "{{" + id + "}}", PersonaLoc.L(labelKey), symbol, IsField: false);

    public IRelayCommand<ReplyTemplate> InsertCommand { get; }      // 본문에 넣기
    public IRelayCommand<ReplyTemplate> EditCommand { get; }        // 편집
    public IRelayCommand<ReplyTemplate> DeleteCommand { get; }      // 삭제
    public IRelayCommand NewTemplateCommand { get; }                // 새 틀
    public IRelayCommand SaveTemplateCommand { get; }
    public IRelayCommand CancelEditorCommand { get; }
    public IRelayCommand ApplyFilledCommand { get; }
    public IRelayCommand CancelFillCommand { get; }
    public IAsyncRelayCommand OpenAIBuilderCommand { get; }
    public IAsyncRelayCommand GenerateCommand { get; }
    public IRelayCommand SaveGeneratedCommand { get; }
    public IRelayCommand CancelAIBuilderCommand { get; }
    public IRelayCommand SelectAllCommand { get; }
    public IRelayCommand ReselectCommand { get; }

    /// <summary>
    /// Both the AI client and the sent-mail provider are optional. The builder is offered only when
    /// both are supplied.
    /// </summary>
    public PersonaSidebarViewModel(ReplyTemplateStore store, Func<string, Task<TemplateInsertOutcome>> onInsert,
        IWorkflowAiClient? ai = null, Func<Task<SentSamplesLoad>>? sentMailProvider = null)
    {
        _store = store;
        _onInsert = onInsert;
        _ai = ai;
        _sentMailProvider = sentMailProvider;

        // A null command parameter is ignored, so nothing is inserted.
        InsertCommand = new RelayCommand<ReplyTemplate>(t => { if (t is not null) ApplyOrFill(t); });
        EditCommand = new RelayCommand<ReplyTemplate>(OpenEditor);
        DeleteCommand = new RelayCommand<ReplyTemplate>(t =>
        {
            if (t is null) return;
            // Asks through IrreversibleConfirm under the "template.delete" key and shows the
            // no-subject label when the name is blank. If the user declines, the store is left
            // untouched.
            if (!IrreversibleConfirm.Ask("template.delete", PersonaLoc.L("template.deleteConfirmTitle"),
                    PersonaLoc.L("template.deleteConfirmMessage", string.IsNullOrWhiteSpace(t.Name) ? PersonaLoc.L("common.noSubject") : t.Name),
                    PersonaLoc.L("common.delete")))
                return;
            _store.Delete(t.Id);
        });
        NewTemplateCommand = new RelayCommand(() => OpenEditor(null));
        // Save is enabled only for a non-whitespace name. OnEditNameChanged re-evaluates this each
        // time the name changes.
        SaveTemplateCommand = new RelayCommand(SaveTemplate, () => !string.IsNullOrWhiteSpace(EditName));
        CancelEditorCommand = new RelayCommand(() => IsEditorOpen = false);
        ApplyFilledCommand = new RelayCommand(ApplyFilled);
        CancelFillCommand = new RelayCommand(() => IsFillOpen = false);
        // Concurrent executions are allowed, so reopening while a load is still pending starts a
        // new session. The earlier call then fails its session check and returns without touching
        // Samples.
        OpenAIBuilderCommand = new AsyncRelayCommand(OpenAIBuilderAsync, AsyncRelayCommandOptions.AllowConcurrentExecutions);
        // Needs at least one selected sample and no generation already running. The IsGenerating
        // attribute and OnSampleSelectionChanged refresh this condition.
        GenerateCommand = new AsyncRelayCommand(GenerateAsync, () => Samples.Any(s => s.IsSelected) && !IsGenerating,
            AsyncRelayCommandOptions.AllowConcurrentExecutions);
        SaveGeneratedCommand = new RelayCommand(SaveGenerated, () => !string.IsNullOrWhiteSpace(GeneratedBody));
        CancelAIBuilderCommand = new RelayCommand(() => IsAIBuilderOpen = false);
        SelectAllCommand = new RelayCommand(ToggleSelectAll);
        // Clearing the result makes HasResult false, which returns the sheet to sample selection.
        // Existing selections and the instruction are kept.
        ReselectCommand = new RelayCommand(() => { GeneratedBody = string.Empty; BuilderError = null; });

        Templates.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTemplates));
    }

    /// <summary>
    /// Passed to each SelectableSample as its change callback. It is also called after bulk
    /// selection changes, so the counts, the toggle label and Generate's enablement stay in step.
    /// </summary>
    internal void OnSampleSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedCountText));
        OnPropertyChanged(nameof(SelectAllLabel));
        GenerateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>이름이 없으면 지시문 앞부분을 적고, 지시문도 없으면 기본 템플릿 이름을 쓴다.</summary>
    public static string DefaultTemplateName(string? instruction)
    {
        // The instruction is trimmed and its newlines normalized, then it is clipped through
        // TextClip.Prefix with a limit of 24. A blank instruction falls back to the localized
        // default name.
        string t = NormalizeNewlines((instruction ?? string.Empty).Trim());
        return t.Length == 0 ? PersonaLoc.L("template.defaultName") : TextClip.Prefix(t, 24);
    }

    /// <summary>CR/CRLF 줄바꿈을 LF로 통일한다.</summary>
    private static string NormalizeNewlines(string? text)
    {
        string s = text ?? string.Empty;
        // Text without CR is returned unchanged. CRLF is replaced before lone CR so that each pair
        // becomes a single LF: "a\r\nb\rc" gives "a\nb\nc".
        return s.IndexOf('\r') < 0 ? s : s.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>본문의 중복 제거된 <c>[채울 부분]</c> 표시문구, 등장 순서대로.</summary>
    private static List<string> ExtractPlaceholders(string? text)
    {
        // Ordinal comparison keeps "[Name]" and "[name]" as separate fields. The regex requires 1
        // to 40 characters with no brackets or newlines, so "Hi [name], [name] owes [amount]"
        // yields ["name", "amount"] and "[]" is not a field.
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> result = new();
        foreach (Match m in _fieldRe.Matches(text ?? string.Empty))
        {
            string label = m.Groups[1].Value;
            if (seen.Add(label)) result.Add(label);
        }
        return result;
    }

    /// <summary>즉시 삽입 대신 채워넣기 절차로 — 자리표시자가 없으면 그대로 삽입한다.</summary>
    private void ApplyOrFill(ReplyTemplate template)
    {
        // The body is normalized first so the preview, the replacements and the inserted text all
        // use LF.
        string body = NormalizeNewlines(template.Body);
        List<string> placeholders = ExtractPlaceholders(body);

        if (placeholders.Count == 0)
        {
            // Without placeholders the body goes straight to the composer, logged with 0 slots and
            // 0 filled.
            InsertAndLog(template.Id, 0, 0, body);
            return;
        }

        // The original body and template id are kept so the preview can be rebuilt from scratch
        // and the apply log can name the template.
        _fillTemplateBody = body;
        _fillTemplateId = template.Id;
        FillFields.Clear();
        for (int i = 0; i < placeholders.Count; i++)
            FillFields.Add(new FillField(placeholders[i], RecomputeFilledPreview, i + 1));
        // The preview starts as the raw body, with every bracket still visible.
        FilledPreview = body;
        OnPropertyChanged(nameof(FillSubtitleText));
        IsFillOpen = true;
    }

    private void RecomputeFilledPreview()
    {
        // Rebuilding from the untouched original on every change stops earlier substitutions from
        // piling up. Replace swaps every occurrence of a label's brackets. For example, "Dear
        // [name], [amount] due" with name "Kim" and amount blank becomes "Dear Kim, [amount] due".
        string text = _fillTemplateBody;
        // 동일 표시문구의 중복 자리는 하나의 값으로 일괄 치환한다(인덱스 밀림 방지).
        foreach (FillField field in FillFields)
        {
            string value = (field.Value ?? string.Empty).Trim();
            if (value.Length == 0) continue;
            text = text.Replace("[" + field.Label + "]", value);
        }
        FilledPreview = text;
        OnPropertyChanged(nameof(FillSubtitleText));
    }

    private void ApplyFilled()
    {
        // The filled count is used for the log only. Fields left blank keep their brackets in the
        // inserted text.
        int filled = FillFields.Count(f => !string.IsNullOrWhiteSpace(f.Value));
        // FilledPreview is inserted rather than FillPreviewText, so the empty-body placeholder
        // text can never reach the composer.
        InsertAndLog(_fillTemplateId, FillFields.Count, filled, FilledPreview);
        IsFillOpen = false;
    }

    private void InsertAndLog(Guid? templateId, int slots, int filled, string body)
    {
        // The callback starts synchronously. The task is handed to a fire-and-forget logger, so a
        // failed insert shows up only as a warning log and never as an exception from the command.
        Task<TemplateInsertOutcome> pending = _onInsert(body);
        _ = LogAppliedAsync(pending);

        async Task LogAppliedAsync(Task<TemplateInsertOutcome> pending)
        {
            try
            {
                TemplateInsertOutcome outcome = await pending;
                // Logs the template id through ActionLog.Id, or "-" when there is none, together
                // with slot counts and the outcome's previous body length and mode.
                Log.Information("[페르소나] 템플릿 적용 template={Template} 치환자리 {Slots}(채움 {Filled}) → 덮음 이전본문 {PrevLen}자 mode={Mode}",
                    templateId.HasValue ? ActionLog.Id(templateId.Value) : "-", slots, filled, outcome.PreviousBodyLength, outcome.Mode);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[페르소나] 템플릿 적용 결과 확인 실패 template={Template} code={Code}",
                    templateId.HasValue ? ActionLog.Id(templateId.Value) : "-", ex.GetType().Name);
            }
        }
    }

    private void ToggleSelectAll()
    {
        // If every sample is selected, all are cleared; otherwise all are selected. For example, 2
        // of 5 selected becomes 5 of 5, and 5 of 5 becomes 0.
        bool all = Samples.Count > 0 && Samples.All(s => s.IsSelected);
        foreach (SelectableSample s in Samples)
            s.IsSelected = !all;
        OnSampleSelectionChanged();
    }

    private void OpenEditor(ReplyTemplate? template)
    {
        // A null template opens a blank editor for a new template.
        _editingId = template?.Id;
        EditName = template?.Name ?? string.Empty;
        EditBody = template?.Body ?? string.Empty;
        OnPropertyChanged(nameof(EditorTitleText));
        IsEditorOpen = true;
    }

    private void SaveTemplate()
    {
        // An edited template keeps its id and a new one gets a fresh Guid. The name is trimmed and
        // the body's newlines are normalized before saving.
        _store.Save(new ReplyTemplate
        {
            Id = _editingId ?? Guid.NewGuid(),
            Name = EditName.Trim(),
            Body = NormalizeNewlines(EditBody),
        });
        IsEditorOpen = false;
    }

    private async Task OpenAIBuilderAsync()
    {
        // Opening is refused with a warning log when either the AI client or the provider is
        // missing.
        if (!AiAvailable)
        {
            Log.Warning("[페르소나] AI 빌더 열기 거절 reason=ai_unavailable ai={Ai} provider={Provider}",
                _ai is not null, _sentMailProvider is not null);
            return;
        }

        // 시트가 열리기 전에 세션을 올린다 — 그 사이 닫히면(다른 메일 열기 등) 뒤늦게 끝난
        // 불러오기·생성 결과가 새 세션을 덮지 않게 가른다.
        int session = ++_builderSession;
        // All builder state is reset before the first await, so the sheet opens empty and in the
        // loading state.
        IsGenerating = false;
        GeneratedBody = string.Empty;
        TemplateName = string.Empty;
        Instruction = string.Empty;
        BuilderError = null;
        Samples.Clear();
        IsAIBuilderOpen = true;
        IsLoadingSamples = true;

        IReadOnlyList<SentMailSample>? items = null;
        string outcome;
        Exception? loadError = null;
        try
        {
            // 로드·파싱은 공급자의 몫 — 여기는 성공/빈/실패를 받아 표시만 한다.
            SentSamplesLoad loaded = await _sentMailProvider!();
            items = loaded.Samples;
            outcome = loaded.Outcome;
            loadError = loaded.Error;
        }
        catch (Exception ex)
        {
            // An exception thrown by the provider is reported through the same path as a
            // provider-reported failure, under the outcome "load_failed".
            outcome = "load_failed";
            loadError = ex;
        }

        // Example: an open takes session 1, a close makes it 2, and a reopen makes it 3. When the
        // first load finishes, 1 ≠ 3, so it logs and returns without touching Samples or the
        // loading flag, which the newer session owns.
        if (session != _builderSession)
        {
            Log.Information("[페르소나] AI 빌더 열기 samples={Count} → {Outcome} — 그 사이 닫혀 버림(stale_session)", items?.Count ?? 0, outcome);
            return;
        }

        // 채우기와 로그를 한 식으로 묶는다 — 두 경로(성공/실패)가 같은 로그를 타게 한다.
        Exception? fillError = null;
        try
        {
            if (items is not null)
            {
                foreach (SentMailSample item in items)
                    Samples.Add(new SelectableSample(item, OnSampleSelectionChanged));
                // The first three samples are preselected, or fewer when fewer are loaded, so
                // Generate can run without any clicks.
                foreach (SelectableSample s in Samples.Take(3))
                    s.IsSelected = true;
            }
        }
        catch (Exception ex)
        {
            fillError = ex;
        }
        finally
        {
            // Runs even when filling throws partway, so the loading spinner stops and the counts
            // and Generate's enablement match whatever was added.
            IsLoadingSamples = false;
            OnSampleSelectionChanged();
        }

        // A fill failure takes priority, then the "ok" outcome. Any other outcome logs with the
        // provider's error, which may be null.
        if (fillError is not null)
            Log.Warning(fillError, "[페르소나] AI 빌더 열기 samples={Count}/{Total} → fill_failed code={Code}", Samples.Count, items?.Count ?? 0, fillError.GetType().Name);
        else if (outcome == "ok")
            Log.Information("[페르소나] AI 빌더 열기 samples={Count} → ok", Samples.Count);
        else
            Log.Warning(loadError, "[페르소나] AI 빌더 열기 samples={Count} → {Outcome} code={Code}", Samples.Count, outcome, loadError?.GetType().Name ?? "-");
    }

    private async Task GenerateAsync()
    {
        // Without an AI client the method returns before asking for consent or changing any state.
        IWorkflowAiClient? ai = _ai;
        if (ai is null) return;
        // 서버에 메일 본문을 보내기 전에 동의를 받는다.
        if (!await ConsentPrompt.EnsureAsync(Manager.Consent.ConsentItem.WritingStyle))
        {
            Log.Information("[페르소나] 답장 틀 만들기 거절 reason=no_consent");
            return;
        }
        // Full texts of the selected samples, in list order. With none selected the method returns
        // before IsGenerating is set.
        List<string> sources = Samples.Where(s => s.IsSelected).Select(s => s.Sample.FullText).ToList();
        if (sources.Count == 0) return;

        // Captured but not incremented. Only opening or closing the sheet moves the counter, and
        // either one invalidates this request.
        int session = _builderSession;   // AI 응답을 기다리는 사이 시트가 닫히면 결과를 버린다
        IsGenerating = true;
        BuilderError = null;

        string instr = Instruction.Trim();
        string? draft = null;
        try
        {
            // Samples are numbered from 1 under headings such as "## Sent email 1" and separated
            // by a blank line.
            string joinedSources = string.Join("\n\n", sources.Select((t, i) => $"## Sent email {i + 1}\n{t}"));
            // The user-instruction block is included only when the trimmed instruction is
            // non-empty.
            string prompt =
                "Below are emails the user has sent in the past. Reflecting the tone, greetings, closings, and paragraph structure of these emails, create one reusable reply template.\n" +
                (instr.Length == 0 ? "" : "\n[User instruction]\n" + instr + "\n") +
                "\n" + joinedSources;

            // The allowed auto-data tokens are the same ids offered in DataNodeOptions.
            // Square-bracket fields in the reply become fill-step fields later, as long as they
            // match _fieldRe.
            const string registerInstruction =
                "You are an email reply template generator. The resulting template uses two kinds of placeholders.\n\n" +
                "1) Auto data ({{...}}) — filled automatically by the system when sending. Use only the following tokens, exactly as written:\n" +
                "   {{받는사람이름}} {{받는사람이메일}} {{내이름}} {{내이메일}} {{오늘날짜}} {{지금시간}} {{원본제목}} {{발신자이름}}\n" +
                "2) Manual input ([...]) — variable information the person must fill in per email (company name, amount, specific schedule/place, agenda, etc.) should be marked in square brackets, e.g. [company name], [amount].\n\n" +
                "Rules:\n" +
                "- For the recipient's name in greetings, prefer {{받는사람이름}} when possible, and use {{오늘날짜}} when referring to the date.\n" +
                "- Leave the key content that changes each time in [square brackets] for the user to fill in (group by meaning rather than splitting too finely).\n" +
                "- Faithfully reflect the tone, greetings, closings, and paragraph structure of the given past sent emails.\n" +
                "- No HTML tags; plain text only (line breaks as actual newlines). Output only the template body without any extra explanation.";

            // Uses the signed-in email when a SessionManager is registered, and an empty string
            // otherwise.
            string accountEmail = AppServices.Get<SessionManager>()?.CurrentUserEmail ?? string.Empty;
            EmailEntitySnapshot entity = new() { AccountEmail = accountEmail };
            LlmCallOutcome call = await ai.SendAgentTextRequestOutcomeAsync(
                prompt,
                action: "reply_template",
                emailContext: entity,
                extraSystemPrompt: registerInstruction);

            // A blank reply becomes an empty draft, which is reported as a failure below, the same
            // as an exception.
            draft = call.TextOrEmpty.Trim();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[페르소나] AI 템플릿 생성 실패");
            draft = null;
        }

        // A result is dropped if the session moved or the sheet is closed. IsGenerating is not
        // reset here because closing the sheet already cleared it.
        if (session != _builderSession || !IsAIBuilderOpen)
        {
            Log.Debug("[페르소나] 닫힌 AI 빌더 세션의 생성 결과를 버림");
            return;
        }

        IsGenerating = false;
        // On failure the error text is shown and any earlier GeneratedBody is left as it was.
        if (string.IsNullOrEmpty(draft))
        {
            BuilderError = PersonaLoc.L("template.generateFailed");
        }
        else
        {
            GeneratedBody = draft;
            // A name the user has already typed is kept; only an empty name is derived from the
            // instruction.
            if (string.IsNullOrWhiteSpace(TemplateName))
                TemplateName = DefaultTemplateName(instr);
        }
        SaveGeneratedCommand.NotifyCanExecuteChanged();
    }

    private void SaveGenerated()
    {
        // A blank name falls back to the localized default. The body's newlines are normalized as
        // in SaveTemplate.
        string n = TemplateName.Trim();
        _store.Save(new ReplyTemplate
        {
            Name = string.IsNullOrEmpty(n) ? PersonaLoc.L("template.defaultName") : n,
            Body = NormalizeNewlines(GeneratedBody),
        });
        IsAIBuilderOpen = false;
    }

    /// <summary>
    /// Keeps Save's enablement and the editor title in step with the name.
    /// </summary>
    partial void OnEditNameChanged(string value)
    {
        SaveTemplateCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(EditorTitleText));
    }

    /// <summary>시트가 닫히면 세션을 올려 진행 중인 불러오기·생성 결과를 버리게 한다.</summary>
    partial void OnIsAIBuilderOpenChanged(bool value)
    {
        // Opening does nothing here. Closing bumps the session so pending loads and generations
        // discard their results, and clears both busy flags.
        if (value) return;
        _builderSession++;
        IsGenerating = false;
        IsLoadingSamples = false;
    }

    partial void OnGeneratedBodyChanged(string value)
    {
        // Save is enabled only while there is non-whitespace generated text.
        SaveGeneratedCommand.NotifyCanExecuteChanged();
    }
}
