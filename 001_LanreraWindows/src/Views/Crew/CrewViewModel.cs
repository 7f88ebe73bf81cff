/*
 * The view model behind the crew screen keeps a list of crews, ordered newest first on load,
 * stored as JSON in the current account's data folder, and mirrors the selected crew's documents
 * into a sorted, type-filtered list. Edits mutate a crew in place, then pass through UpdateCrew,
 * which swaps the list entry with the same Id, saves the whole list and reassigns SelectedCrew.
 * The constructor wires commands and filter chips before the first load, then subscribes to
 * account-folder changes, which clear and reload on the UI thread. Settings commands act on
 * SelectedCrew and re-raise its change notification so bindings refresh after in-place edits.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Crew;

// Crew — 에이전트 워크플로우 화면 ViewModel.
public partial class CrewViewModel : ObservableObject
{
    /// <summary>
    /// The file name is resolved inside the current account's data folder through StoragePath, so
    /// each account gets its own crew list.
    /// </summary>
    private const string StorageFileName = "lanrera_crews.json";

    // 열거형은 문자열 이름으로 저장한다 — System.Text.Json 기본값은 숫자 저장이다.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Kept newest first: LoadCrews sorts by CreatedAt descending and CreateNewCrew inserts at
    /// index 0, while crews recovered during a save are appended at the end.
    /// </summary>
    public ObservableCollection<Crew> Crews { get; } = new();
    /// <summary>
    /// A rebuilt copy of the selected crew's documents; anything added here directly is lost on the
    /// next rebuild, and every change to it re-raises HasNoDocuments.
    /// </summary>
    public ObservableCollection<CrewDocument> FilteredDocuments { get; } = new();
    /// <summary>
    /// Holds one chip with a null type for all documents, followed by one chip for each of four
    /// document types.
    /// </summary>
    public ObservableCollection<CrewFilterChip> FilterChips { get; } = new();

    /// <summary>
    /// These commands are assigned in InitCommandsAndChips from the constructor, so they are only
    /// null before construction finishes.
    /// </summary>
    public IRelayCommand CreateNewCrewCommand { get; private set; } = null!;
    public IRelayCommand<Crew> SelectCrewCommand { get; private set; } = null!;
    public IRelayCommand<Crew> DeleteCrewCommand { get; private set; } = null!;
    public IRelayCommand ToggleSelectedEnabledCommand { get; private set; } = null!;
    public IRelayCommand OpenSettingsCommand { get; private set; } = null!;
    public IRelayCommand<CrewFilterChip> SelectFilterCommand { get; private set; } = null!;
    public IRelayCommand<CrewDocument> SelectDocumentCommand { get; private set; } = null!;
    public IRelayCommand<CrewDocument> TogglePinCommand { get; private set; } = null!;
    public IRelayCommand<CrewDocument> DeleteDocumentCommand { get; private set; } = null!;

    /// <summary>
    /// Has no setter; its notification comes from the CollectionChanged hook added in
    /// InitCommandsAndChips.
    /// </summary>
    public bool HasNoDocuments => FilteredDocuments.Count == 0;

    /// <summary>
    /// Fills the message with the crew's name, or the no-subject text when the name is blank, and
    /// its document count; DeleteCrewCommand proceeds only when this returns true.
    /// </summary>
    private static bool ConfirmDeleteCrew(Crew crew) =>
        Windows.ViewModels.IrreversibleConfirm.Ask(
            "crew.delete",
            CrewLoc.L("crew.deleteConfirmTitle"),
            CrewLoc.L("crew.deleteConfirmMessage",
                      string.IsNullOrWhiteSpace(crew.Name) ? CrewLoc.L("common.noSubject") : crew.Name,
                      crew.Documents.Count),
            CrewLoc.L("common.delete"));

    // 문서 삭제도 되돌릴 수 없으므로 Crew 삭제와 같은 확인 창으로 묻는다.
    private static bool ConfirmDeleteDocument(CrewDocument doc) =>
        Windows.ViewModels.IrreversibleConfirm.Ask(
            "crew.document.delete",
            CrewLoc.L("wf.doc.deleteConfirmTitle"),
            CrewLoc.L("wf.doc.deleteConfirmMessage",
                      string.IsNullOrWhiteSpace(doc.Title) ? CrewLoc.L("common.noSubject") : doc.Title),
            CrewLoc.L("common.delete"));

    // 명령·필터 칩은 초기화 전용 — View가 오버라이드할 방법이 없다.
    private void InitCommandsAndChips()
    {
        CreateNewCrewCommand = new RelayCommand(CreateNewCrew);
        // Each parameterized command ignores a null parameter from the view instead of passing it
        // on.
        SelectCrewCommand = new RelayCommand<Crew>(c => { if (c != null) { SelectCrew(c); } });
        DeleteCrewCommand = new RelayCommand<Crew>(c =>
        {
            // The modal from ConfirmDeleteCrew is the real confirmation, so RequestDelete and
            // ConfirmDelete run back to back and the ShowDeleteConfirmation flag is set and
            // cleared within this one call.
            if (c == null || !ConfirmDeleteCrew(c)) { return; }
            RequestDelete(c);
            ConfirmDelete();
        });
        ToggleSelectedEnabledCommand = new RelayCommand(() =>
        {
            if (SelectedCrew != null) { ToggleEnabled(SelectedCrew); }
        });
        // Only opens the panel; SelectCrew and DoneSettingsCommand close it again.
        OpenSettingsCommand = new RelayCommand(() => { ShowSettings = true; });
        SelectFilterCommand = new RelayCommand<CrewFilterChip>(chip =>
        {
            // Assigning DocumentFilter runs OnDocumentFilterChanged, which rebuilds the list and
            // refreshes chip states; the all chip carries null, which means no filter.
            if (chip is not null) { DocumentFilter = chip.Type; }
        });
        SelectDocumentCommand = new RelayCommand<CrewDocument>(d => { if (d != null) { SelectDocument(d); } });
        TogglePinCommand = new RelayCommand<CrewDocument>(d => { if (d != null) { TogglePin(d); } });
        DeleteDocumentCommand = new RelayCommand<CrewDocument>(d =>
        {
            if (d != null && ConfirmDeleteDocument(d)) { DeleteDocument(d); }
        });

        BuildFilterChips();
        // Every Clear and Add on FilteredDocuments raises CollectionChanged, so HasNoDocuments
        // follows each step of a rebuild.
        FilteredDocuments.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoDocuments));

        // The settings commands live in their own initializer but must exist before the view
        // binds, so they are created here as well.
        InitSettingsCommands();
    }

    private void BuildFilterChips()
    {
        // Clearing first lets the chip set be rebuilt without duplicates.
        FilterChips.Clear();
        FilterChips.Add(new CrewFilterChip(null, CrewLoc.L("agent.all")));
        foreach (var type in new[]
        {
            CrewDocumentType.Report, CrewDocumentType.Draft,
            CrewDocumentType.Suggestion, CrewDocumentType.Collection
        })
        {
            FilterChips.Add(new CrewFilterChip(type, CrewMeta.DocumentTypeDisplayName(type)));
        }
        // Passes false as the second argument on first build, whereas RefreshChipStates relies on
        // the default.
        foreach (var chip in FilterChips) { chip.UpdateState(DocumentFilter, false); }
    }

    private void RefreshChipStates()
    {
        // Called from OnDocumentFilterChanged, after the document list has been rebuilt.
        foreach (var chip in FilterChips) { chip.UpdateState(DocumentFilter); }
    }

    // 현재 계정 폴더의 저장 경로 — 계정이 바뀌면 ReloadForAccount가 다시 잡는다.
    private string _boundPath = StoragePath;

    /// <summary>
    /// Picker values: hours 0 to 23, and minutes in quarter-hour steps.
    /// </summary>
    public IReadOnlyList<int> ScheduleHours { get; } = Enumerable.Range(0, 24).ToArray();
    public IReadOnlyList<int> ScheduleMinutes { get; } = new[] { 0, 15, 30, 45 };

    public CrewViewModel()
    {
        // Commands, chips and the CollectionChanged hook must exist before LoadCrews fills Crews
        // and possibly restores a selection.
        InitCommandsAndChips();
        LoadCrews();
        // The callback receives this view model back as its argument and reloads it for the new
        // account.
        Windows.Core.AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    private void ReloadForAccount()
    {
        // Account changes may be reported off the UI thread, and the bound collections must change
        // on it.
        Windows.ViewModels.UiThread.RunOrPost(() =>
        {
            // The path is re-read first, because the lazily built file wrapper gets its path
            // through a lambda over _boundPath and will then point at the new account's file.
            _boundPath = StoragePath;
            // Clearing and deselecting before loading matters: if the new file cannot be read,
            // LoadCrews leaves the list untouched, so nothing from the previous account stays
            // visible.
            Crews.Clear();
            SelectedCrew = null;
            LoadCrews();
        });
    }

    private IEnumerable<CrewDocument> ComputeFilteredDocuments()
    {
        if (SelectedCrew == null) { return Enumerable.Empty<CrewDocument>(); }
        // Descending on IsPinned puts true before false, then newest first; for a pinned old
        // document A and an unpinned new one B, the order is A, B.
        var ordered = SelectedCrew.Documents
            .OrderByDescending(d => d.IsPinned)
            .ThenByDescending(d => d.CreatedAt)
            .ToList();
        // A null filter returns every document in that order; a set filter only drops the
        // non-matching ones, so the order is kept.
        if (!DocumentFilter.HasValue) { return ordered; }
        return ordered.Where(d => d.Type == DocumentFilter.Value);
    }

    private void RebuildFilteredDocuments()
    {
        // Rebuilt from scratch rather than diffed, so any change to the crew's documents needs an
        // explicit call here or a new SelectedCrew.
        FilteredDocuments.Clear();
        foreach (var doc in ComputeFilteredDocuments()) { FilteredDocuments.Add(doc); }
    }

    /// <summary>
    /// Counted fresh on every read; the bindings only see new values when UnreadCount is raised, as
    /// OnSelectedCrewChanged and MarkAsRead do.
    /// </summary>
    public int UnreadCount
    {
        get
        {
            var crew = SelectedCrew;
            if (crew == null) { return 0; }
            return crew.Documents.Count(d => !d.IsRead);
        }
    }

    /// <summary>
    /// Static, so it reflects whichever account folder is current at the moment it is read;
    /// _boundPath captures it at construction and on reload.
    /// </summary>
    private static string StoragePath => Windows.Core.AccountDataFolder.PathFor(StorageFileName);

    /// <summary>
    /// Built on first use and kept for the view model's life; account switches change only
    /// _boundPath, not this instance.
    /// </summary>
    private Windows.EmailControl.GuardedJsonFile<List<Crew>>? _crewFileBacking;

    /// <summary>
    /// Receives a path supplier, a log tag, the JSON options and a message suffix.
    /// </summary>
    private Windows.EmailControl.GuardedJsonFile<List<Crew>> _crewFile =>
        _crewFileBacking ??= new Windows.EmailControl.GuardedJsonFile<List<Crew>>(
            () => _boundPath, "[Crew]", JsonOptions, " — Crew 목록을 비운 채 시작");

    // 디스크에서 읽는다. 읽지 못하면 목록을 그대로 둔다.
    public void LoadCrews()
    {
        var loaded = _crewFile.Load();
        if (loaded is null) { return; } // 읽지 못함 — 목록을 건드리지 않는다
        // Sorted newest first before the collection is replaced.
        var sorted = loaded.OrderByDescending(c => c.CreatedAt).ToList();

        Crews.Clear();
        foreach (var crew in sorted) { Crews.Add(crew); }

        // 선택된 Crew가 목록에 없는 인스턴스가 되면(역직렬화 후 재참조) 선택을 복구한다.
        if (SelectedCrew != null)
        {
            // If the saved list no longer has that Id, the selection becomes null, and the change
            // handler clears the document list.
            SelectedCrew = Crews.FirstOrDefault(c => c.Id == SelectedCrew.Id);
        }
    }

    // 디스크에서 되살린 Crew 중 목록에 없는 Id만 덧붙인다.
    private void MergeRecoveredCrews(List<Crew> disk)
    {
        // Handed to the file wrapper's Save; each crew whose Id is missing is appended at the end,
        // newest first among themselves, so Crews may no longer be sorted as a whole afterwards.
        foreach (var crew in disk.OrderByDescending(c => c.CreatedAt))
        {
            if (!Crews.Any(x => x.Id == crew.Id)) { Crews.Add(crew); }
        }
    }

    private void SaveCrews()
    {
        try
        {
            // The snapshot is taken through ToList, so the wrapper works on a separate list rather
            // than the bound collection.
            _crewFile.Save(() => Crews.ToList(), MergeRecoveredCrews);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the in-memory edits stay but are not on disk.
            Serilog.Log.Error(ex,
                "[Crew] lanrera_crews.json 저장 실패 code={Code} crews={N} — 다음 실행에 변경이 사라진다",
                Windows.ViewModels.ActionLog.Code(ex), Crews.Count);
        }
    }

    // ------------------------------------------------------------------ Crew lifecycle

    public void CreateNewCrew()
    {
        // The index is Count + 1, so after deletions a new default name can repeat an existing
        // one: with three crews, deleting one and creating another gives index 3 again.
        var crew = Crew.CreateDefault(CrewLoc.L("crew.defaultIndexedName", Crews.Count + 1));
        // Inserting at 0 keeps the newest-first order without re-sorting.
        Crews.Insert(0, crew);
        SaveCrews();
        Serilog.Log.Information("[Crew] 생성 crew={Crew} 전체 {N}개",
            Windows.ViewModels.ActionLog.Id(crew.Id), Crews.Count);
        // Assigning SelectedCrew rebuilds FilteredDocuments; the document below is taken from the
        // crew's stored order, not from the filtered list.
        SelectedCrew = crew;
        SelectedDocument = crew.Documents.FirstOrDefault();
    }

    // SelectedCrew / SelectedDocument / ShowDeleteConfirmation / CrewToDelete /
    // DocumentFilter는 [ObservableProperty]가 생성한다.
    //   · OnSelectedCrewChanged  → 보이는 문서 목록을 다시 만든다,
    //   · OnDocumentFilterChanged → 필터 칩 상태를 갱신한다.
    // 선택·확인 흐름은 SelectCrew/RequestDelete/ConfirmDelete/CancelDelete가 소유한다.
    public void SelectCrew(Crew crew)
    {
        // The change handler runs inside this assignment, so FilteredDocuments already holds the
        // new crew's documents on the next line.
        SelectedCrew = crew;
        // 선택 문서는 필터된 목록에서 고른다 — 필터에서 빠진 문서가 선택으로 남지 않게.
        SelectedDocument = FilteredDocuments.FirstOrDefault();
        // Selecting a crew always leaves the settings panel.
        ShowSettings = false;
    }

    // 갱신된 Crew를 목록에 반영하고 저장한다. 같은 id의 항목을 교체한다.
    public void UpdateCrew(Crew crew)
    {
        // Matching is by Id, not by reference, so a different instance carrying the same Id
        // replaces the entry.
        var index = IndexOf(crew.Id);
        // An unknown crew is logged and skipped without saving.
        if (index < 0)
        {
            Serilog.Log.Debug("[Crew] 갱신 무시 — 목록에 없는 crew={Crew}",
                Windows.ViewModels.ActionLog.Id(crew.Id));
            return;
        }
        // An indexed assignment raises a Replace change on Crews.
        Crews[index] = crew;
        SaveCrews();
        // If crew is a different instance, the change handler rebuilds the documents; the same
        // instance raises nothing, which is why settings commands call NotifySettingsChanged.
        if (SelectedCrew?.Id == crew.Id) { SelectedCrew = crew; }
    }

    public void ToggleEnabled(Crew crew)
    {
        // The flag is flipped before UpdateCrew; if the crew is not in the list, the flip stays in
        // memory unsaved.
        crew.IsEnabled = !crew.IsEnabled;
        Serilog.Log.Information("[Crew] 활성 토글 crew={Crew} → enabled={Enabled}",
            Windows.ViewModels.ActionLog.Id(crew.Id), crew.IsEnabled);
        UpdateCrew(crew);
    }

    // UI emits a request; the dialog and the actual delete are split so a test
    // can exercise the cancel path without a modal interaction.
    public void RequestDelete(Crew crew)
    {
        CrewToDelete = crew;
        ShowDeleteConfirmation = true;
    }

    public void ConfirmDelete()
    {
        // Ignored when no delete is pending, for example on a second call after the first has
        // finished.
        if (CrewToDelete == null)
        {
            Serilog.Log.Debug("[Crew] 삭제 확인 무시 — 대상 없음");
            return;
        }
        var crew = CrewToDelete;
        Serilog.Log.Information("[Crew] 삭제 crew={Crew} name={Name} 문서 {Docs}건 선택중={Selected}",
            Windows.ViewModels.ActionLog.Id(crew.Id),
            Windows.ViewModels.ActionLog.Name(crew.Name), crew.Documents.Count,
            SelectedCrew?.Id == crew.Id);
        // The selection is cleared before the removal, so bound views drop the crew before it
        // leaves the list.
        if (SelectedCrew?.Id == crew.Id)
        {
            SelectedCrew = null;
            SelectedDocument = null;
        }
        var index = IndexOf(crew.Id);
        // Looked up by Id; if it is already gone, the list is still saved.
        if (index >= 0) { Crews.RemoveAt(index); }
        SaveCrews();
        // The pending target and the dialog flag are reset only after the save attempt.
        CrewToDelete = null;
        ShowDeleteConfirmation = false;
    }

    public void CancelDelete()
    {
        Serilog.Log.Information("[Crew] 삭제 취소 crew={Crew}", Windows.ViewModels.ActionLog.Id(CrewToDelete?.Id.ToString()));
        CrewToDelete = null;
        ShowDeleteConfirmation = false;
    }

    // ------------------------------------------------------------------ Document

    public void SelectDocument(CrewDocument doc)
    {
        SelectedDocument = doc;
        // Selecting always tries to mark as read; MarkAsRead skips documents already read.
        MarkAsRead(doc);
    }

    public void MarkAsRead(CrewDocument doc)
    {
        if (SelectedCrew == null) { return; }
        // Looked up by Id in the selected crew, so a document from another crew or with no
        // selected crew changes nothing.
        var target = SelectedCrew.Documents.FirstOrDefault(d => d.Id == doc.Id);
        if (target == null || target.IsRead) { return; }

        Serilog.Log.Debug("[Crew] 문서 읽음 crew={Crew} doc={Doc}",
            Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Id(doc.Id));
        target.IsRead = true;
        // Passes the same crew instance, so this saves without rebuilding FilteredDocuments.
        UpdateCrew(SelectedCrew); // 읽음 상태를 저장
        // Points the selection at the instance held by the crew, which may differ from the doc
        // passed in.
        SelectedDocument = target;
        // Raised by hand, since one document changed inside the crew without any collection
        // change.
        OnPropertyChanged(nameof(UnreadCount));
    }

    public void TogglePin(CrewDocument doc)
    {
        if (SelectedCrew == null)
        {
            Serilog.Log.Debug("[Crew] 문서 핀 무시 — 고른 Crew 없음 doc={Doc}",
                Windows.ViewModels.ActionLog.Id(doc.Id));
            return;
        }
        // The toggle is applied to the crew's own instance found by Id, not to the doc passed in.
        var target = SelectedCrew.Documents.FirstOrDefault(d => d.Id == doc.Id);
        if (target == null)
        {
            Serilog.Log.Information("[Crew] 문서 핀 거절 reason=not_found crew={Crew} doc={Doc}",
                Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Id(doc.Id));
            return;
        }

        target.IsPinned = !target.IsPinned;
        Serilog.Log.Information("[Crew] 문서 핀 crew={Crew} doc={Doc} → pinned={Pinned}",
            Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Id(doc.Id), target.IsPinned);
        UpdateCrew(SelectedCrew);
        SelectedDocument = target;
    }

    public void DeleteDocument(CrewDocument doc)
    {
        if (SelectedCrew == null)
        {
            Serilog.Log.Information("[Crew] 문서 삭제 거절 reason=no_crew doc={Doc}",
                Windows.ViewModels.ActionLog.Id(doc.Id));
            return;
        }
        // RemoveAll returns 0 when no document has that Id; the crew is still saved and the list
        // rebuilt.
        var removed = SelectedCrew.Documents.RemoveAll(d => d.Id == doc.Id);
        Serilog.Log.Information("[Crew] 문서 삭제 crew={Crew} doc={Doc} type={Type} → removed={Removed}",
            Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Id(doc.Id), doc.Type, removed);
        UpdateCrew(SelectedCrew);
        // The selected crew instance is unchanged, so no change handler runs and the list must be
        // rebuilt here.
        RebuildFilteredDocuments();

        // FilteredDocuments is rebuilt after the removal, so this pick comes from the current list.
        if (SelectedDocument?.Id == doc.Id)
        {
            // Becomes null when no documents remain in the filtered list.
            SelectedDocument = FilteredDocuments.FirstOrDefault();
        }
    }

    // ------------------------------------------------------------------ Settings: CRUD

    public void AddRule(Crew crew)
    {
        // These crew-taking methods use the given crew rather than SelectedCrew, and do not call
        // NotifySettingsChanged.
        crew.MonitoringRules.Add(MonitoringRule.CreateDefault());
        PartForLog("규칙 추가", crew, crew.MonitoringRules.Count);
        UpdateCrew(crew);
    }

    public void RemoveRule(Crew crew, Guid ruleId)
    {
        // The removed count goes into the log; a count of zero still saves.
        var removed = crew.MonitoringRules.RemoveAll(r => r.Id == ruleId);
        PartForLog("규칙 삭제", crew, crew.MonitoringRules.Count, ruleId, removed);
        UpdateCrew(crew);
    }

    // 같은 Id의 규칙을 교체한다.
    public void UpdateRule(Crew crew, MonitoringRule rule)
    {
        // If no rule has that Id, nothing is replaced, affected is logged as 0 and the crew is
        // still saved.
        var index = crew.MonitoringRules.FindIndex(r => r.Id == rule.Id);
        if (index >= 0) { crew.MonitoringRules[index] = rule; }
        PartForLog("규칙 수정", crew, crew.MonitoringRules.Count, rule.Id, index >= 0 ? 1 : 0);
        UpdateCrew(crew);
    }

    public void AddTonePreset(Crew crew)
    {
        // A new preset starts with the localized default tone name.
        crew.DraftingPreferences.TonePresets.Add(new WorkflowTonePreset { Name = CrewLoc.L("agent.newTone") });
        PartForLog("톤 추가", crew, crew.DraftingPreferences.TonePresets.Count);
        UpdateCrew(crew);
    }

    public void RemoveTonePreset(Crew crew, string presetId)
    {
        // Presets and templates are matched by string Id, unlike rules, which use a Guid.
        var removed = crew.DraftingPreferences.TonePresets.RemoveAll(p => p.Id == presetId);
        PartForLog("톤 삭제", crew, crew.DraftingPreferences.TonePresets.Count,
            Windows.ViewModels.ActionLog.Id(presetId), removed);
        UpdateCrew(crew);
    }

    public void AddTemplate(Crew crew)
    {
        // The template factory receives the localization function to build its default text.
        crew.DraftingPreferences.CustomTemplates
            .Add(WorkflowDraftTemplate.CreateDefault(CrewLoc.L));
        PartForLog("템플릿 추가", crew, crew.DraftingPreferences.CustomTemplates.Count);
        UpdateCrew(crew);
    }

    public void RemoveTemplate(Crew crew, string templateId)
    {
        var removed = crew.DraftingPreferences.CustomTemplates.RemoveAll(t => t.Id == templateId);
        PartForLog("템플릿 삭제", crew, crew.DraftingPreferences.CustomTemplates.Count,
            Windows.ViewModels.ActionLog.Id(templateId), removed);
        UpdateCrew(crew);
    }

    // 변경 부분 로그: 어느 Crew의 어느 항목이 얼마나 바뀌었는지. 이름·본문(사용자 입력)은
    // 남기지 않는다.
    private static void PartForLog(string what, Crew crew, int total, Guid? item = null, int? affected = null) =>
        PartForLog(what, crew, total, item.HasValue ? Windows.ViewModels.ActionLog.Id(item.Value) : null, affected);

    // affected로 몇 건이 실제로 바뀌었는지를 남긴다.
    private static void PartForLog(string what, Crew crew, int total, string? itemTag, int? affected = null)
    {
        // A null item logs as new and a null affected count as 1; adding a rule logs item=new
        // affected=1 total=N, while removing a missing rule logs affected=0.
        Serilog.Log.Information(
            "[Crew] {What} crew={Crew} item={Item} affected={Affected} → total={Total}",
            what, Windows.ViewModels.ActionLog.Id(crew.Id), itemTag ?? "new",
            affected?.ToString() ?? "1", total);
    }

    /// <summary>
    /// A linear scan that returns the first match, or -1 when no crew has that Id.
    /// </summary>
    private int IndexOf(Guid id)
    {
        for (int i = 0; i < Crews.Count; i++)
        {
            if (Crews[i].Id == id) { return i; }
        }
        return -1;
    }

    // ------------------------------------------------------------------ Settings tab + commands

    public IRelayCommand<CrewSettingsTab> SelectSettingsTabCommand { get; private set; } = null!;
    /// <summary>
    /// Most of these commands act on SelectedCrew and do nothing while it is null.
    /// </summary>
    public IRelayCommand AddAccountCommand { get; private set; } = null!;
    public IRelayCommand<WorkflowMonitoredAccount> RemoveAccountCommand { get; private set; } = null!;
    public IRelayCommand<WorkflowMonitoredAccount> ToggleAccountEnabledCommand { get; private set; } = null!;
    public IRelayCommand<WorkflowMonitoredAccount> ToggleAccountExpandedCommand { get; private set; } = null!;
    public IRelayCommand<CrewAutomationLevel> SetAutomationLevelCommand { get; private set; } = null!;
    public IRelayCommand AddRuleCommand { get; private set; } = null!;
    public IRelayCommand<MonitoringRule> RemoveRuleCommand { get; private set; } = null!;
    public IRelayCommand AddTonePresetCommand { get; private set; } = null!;
    public IRelayCommand<WorkflowTonePreset> RemoveTonePresetCommand { get; private set; } = null!;
    public IRelayCommand DoneSettingsCommand { get; private set; } = null!;
    public IRelayCommand<string> ApplyPermissionPresetCommand { get; private set; } = null!;
    public IRelayCommand<string> TogglePermissionCommand { get; private set; } = null!;

    private void InitSettingsCommands()
    {
        // Switching tabs changes only view state and saves nothing.
        SelectSettingsTabCommand = new RelayCommand<CrewSettingsTab>(t => SettingsTab = t);

        AddAccountCommand = new RelayCommand(AddAccount);

        RemoveAccountCommand = new RelayCommand<WorkflowMonitoredAccount>(account =>
        {
            if (account == null || SelectedCrew == null) { return; }
            // Removed by Id from the selected crew, so an account passed from elsewhere still
            // matches by Id.
            var removed = SelectedCrew.MonitoredAccounts.RemoveAll(a => a.Id == account.Id);
            PartForLog("계정 삭제", SelectedCrew, SelectedCrew.MonitoredAccounts.Count, account.Id, removed);
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        ToggleAccountEnabledCommand = new RelayCommand<WorkflowMonitoredAccount>(account =>
        {
            if (account == null || SelectedCrew == null) { return; }
            // Mutates the passed account instance directly; it is not looked up in SelectedCrew
            // first.
            account.IsEnabled = !account.IsEnabled;
            Serilog.Log.Information("[Crew] 계정 활성 토글 crew={Crew} account={Account} → enabled={Enabled}",
                Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Account(account.Email), account.IsEnabled);
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        ToggleAccountExpandedCommand = new RelayCommand<WorkflowMonitoredAccount>(account =>
        {
            if (account == null) { return; }
            // Only one account is expanded at a time: clicking the expanded one collapses it, and
            // clicking another moves the expansion there.
            ExpandedAccountId = ExpandedAccountId == account.Id ? null : account.Id;
        });

        SetAutomationLevelCommand = new RelayCommand<CrewAutomationLevel>(level =>
        {
            if (SelectedCrew == null) { return; }
            // The old level is logged before it is overwritten.
            Serilog.Log.Information("[Crew] 자동화 수준 crew={Crew} {Old}→{New}",
                Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), SelectedCrew.AutomationLevel, level);
            SelectedCrew.AutomationLevel = level;
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        // Like AddRule, but bound to SelectedCrew and followed by NotifySettingsChanged so the
        // settings view refreshes.
        AddRuleCommand = new RelayCommand(() =>
        {
            if (SelectedCrew == null) { return; }
            SelectedCrew.MonitoringRules.Add(MonitoringRule.CreateDefault());
            PartForLog("규칙 추가", SelectedCrew, SelectedCrew.MonitoringRules.Count);
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        RemoveRuleCommand = new RelayCommand<MonitoringRule>(rule =>
        {
            if (rule == null || SelectedCrew == null) { return; }
            var removed = SelectedCrew.MonitoringRules.RemoveAll(r => r.Id == rule.Id);
            PartForLog("규칙 삭제", SelectedCrew, SelectedCrew.MonitoringRules.Count, rule.Id, removed);
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        AddTonePresetCommand = new RelayCommand(() =>
        {
            if (SelectedCrew == null) { return; }
            SelectedCrew.DraftingPreferences.TonePresets.Add(
                new WorkflowTonePreset { Name = CrewLoc.L("agent.newTone") });
            PartForLog("톤 추가", SelectedCrew, SelectedCrew.DraftingPreferences.TonePresets.Count);
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        RemoveTonePresetCommand = new RelayCommand<WorkflowTonePreset>(preset =>
        {
            if (preset == null || SelectedCrew == null) { return; }
            var removed = SelectedCrew.DraftingPreferences.TonePresets.RemoveAll(p => p.Id == preset.Id);
            PartForLog("톤 삭제", SelectedCrew, SelectedCrew.DraftingPreferences.TonePresets.Count, preset.Id, removed);
            UpdateCrew(SelectedCrew);
            NotifySettingsChanged();
        });

        DoneSettingsCommand = new RelayCommand(() =>
        {
            // Saves the selected crew once more before closing, even if nothing changed.
            if (SelectedCrew != null) { UpdateCrew(SelectedCrew); }
            ShowSettings = false;
        });

        // CommandParameter는 "accountId|presetName"
        ApplyPermissionPresetCommand = new RelayCommand<string>(ApplyPermissionPreset);
        // Takes the same "accountId|key" form, where the second part is a permission key instead
        // of a preset name.
        TogglePermissionCommand = new RelayCommand<string>(TogglePermission);
    }

    private void AddAccount()
    {
        if (SelectedCrew == null) { return; }
        var email = (NewAccountEmail ?? string.Empty).Trim();
        if (email.Length == 0)
        {
            Serilog.Log.Debug("[Crew] 계정 추가 무시 — 빈 칸 crew={Crew}",
                Windows.ViewModels.ActionLog.Id(SelectedCrew.Id));
            return;
        }
        if (SelectedCrew.MonitoredAccounts.Any(a => a.Email == email))
        {
            Serilog.Log.Information("[Crew] 계정 추가 거절 reason=duplicate crew={Crew} account={Account}",
                Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Account(email));
            return;
        }
        SelectedCrew.MonitoredAccounts.Add(WorkflowMonitoredAccount.Create(email));
        Serilog.Log.Information("[Crew] 계정 추가 crew={Crew} account={Account} → total={Total}",
            Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Account(email), SelectedCrew.MonitoredAccounts.Count);
        // Cleared only on success; empty or duplicate input stays in the box.
        NewAccountEmail = string.Empty;
        UpdateCrew(SelectedCrew);
        NotifySettingsChanged();
    }

    private void ApplyPermissionPreset(string? param)
    {
        if (param is null || SelectedCrew == null) { return; }
        // "id|full" splits into two parts; "id", "id|a|b" and "|full" are refused as bad_param,
        // while "id|" passes with an empty preset name.
        var parts = param.Split('|');
        if (parts.Length != 2 || parts[0].Length == 0)
        {
            PermissionRefusedForLog("권한 프리셋", "bad_param");
            return;
        }
        var accountId = parts[0];
        var account = SelectedCrew.MonitoredAccounts.FirstOrDefault(a => a.Id == accountId);
        if (account == null)
        {
            PermissionRefusedForLog("권한 프리셋", "account_not_found");
            return;
        }
        Serilog.Log.Information("[Crew] 권한 프리셋 crew={Crew} account={Account} → {Preset}",
            Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Account(account.Email), parts[1]);
        // Any preset name other than readOnly or full, including an empty one, falls back to
        // Default.
        account.Permissions = parts[1] switch
        {
            "readOnly" => WorkflowAccountPermissions.ReadOnly,
            "full" => WorkflowAccountPermissions.Full,
            _ => WorkflowAccountPermissions.Default
        };
        UpdateCrew(SelectedCrew);
        NotifySettingsChanged();
    }

    private void TogglePermission(string? param)
    {
        if (param is null || SelectedCrew == null) { return; }
        var parts = param.Split('|');
        if (parts.Length != 2 || parts[0].Length == 0)
        {
            PermissionRefusedForLog("권한 토글", "bad_param");
            return;
        }
        var accountId = parts[0];
        var account = SelectedCrew.MonitoredAccounts.FirstOrDefault(a => a.Id == accountId);
        if (account == null)
        {
            PermissionRefusedForLog("권한 토글", "account_not_found");
            return;
        }
        // Reads the current value for the key and writes its negation.
        account.Permissions.Set(parts[1], !account.Permissions.Get(parts[1]));
        Serilog.Log.Information("[Crew] 권한 토글 crew={Crew} account={Account} {Key} → {Value}",
            Windows.ViewModels.ActionLog.Id(SelectedCrew.Id), Windows.ViewModels.ActionLog.Account(account.Email), parts[1], account.Permissions.Get(parts[1]));
        UpdateCrew(SelectedCrew);
        NotifySettingsChanged();
    }

    // 권한 명령이 거절된 사유를 남긴다.
    private static void PermissionRefusedForLog(string what, string reason) =>
        Serilog.Log.Information("[Crew] {What} 거절 reason={Reason}", what, reason);

    // SelectedCrew의 내부 상태(계정/규칙/톤 등)가 바뀐 경우에도 설정 화면 바인딩이 갱신되도록
    // SelectedCrew 프로퍼티 changed 이벤트를 다시 발행한다.
    private void NotifySettingsChanged() => OnPropertyChanged(nameof(SelectedCrew));
}
