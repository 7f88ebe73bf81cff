using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Insights;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Workflow.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.Views.Workflow;

/// <summary>
/// 워크플로우 페이지의 사이드 리스트와 에디터를 묶어 관리.
/// </summary>
public sealed partial class WorkflowViewModel : ObservableObject, ILogoutResettable
{
    private readonly WorkflowStore _store;
    public ReplaceableCollection<WorkflowDefinition> Workflows { get; } = new();

    [ObservableProperty] private bool _isLoading;
    /// <summary>True while a one-off run of the selected workflow is in progress.</summary>
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private int _totalExecutionCount;
    [ObservableProperty] private WorkflowEditorViewModel? _activeEditor;
    private readonly IUserRepository _users;
    private readonly PersistenceController _persistence;
    private readonly WorkflowDataSheetStore _sheets;
    private readonly EventBus? _bus;
    private readonly List<IDisposable> _agentSignalSubs = new();
    [ObservableProperty] private WorkflowDefinition? _selectedWorkflow;
    [ObservableProperty] private List<ValidationIssue> _validationIssues = new();

    public WorkflowViewModel(
        WorkflowStore store, IUserRepository users,
        PersistenceController persistence,
        WorkflowDataSheetStore sheets,
        NetworkCanvasStore? organizations = null,
        EventBus? bus = null)
    {
        _store = store;
        _users = users;
        _persistence = persistence;
        _sheets = sheets;
        _bus = bus;
        _store.Changed += OnStoreChanged;
        // 저장소에서 워크플로가 지워지면 그 편집기·선택을 닫고 목록을 다시 읽는다.
        _store.Deleted += id => UiThread.Post(() =>
        {
            CloseDeletedEditor(id, "store");
        });
        // bus가 없는 호출부는 구독 없이 그대로 동작한다.
        if (bus is not null) SubscribeAgentSignals(bus);

        // 조직이 변경되면 열린 에디터의 "조직" 선택지를 다시 채운다.
        if (organizations is not null)
        {
            organizations.OrganizationsChanged += account =>
            {
                var editor = ActiveEditor;
                if (editor is not null)
                    _ = PopulateEditorChoicesAsync(editor, editor.Workflow.Id);
            };
        }
        LoadWorkflows();
        RuntimeStateRegistry.Shared.Register(this);
    }

    public void ResetForLogout(LogoutResetScope scope)
    {
        SelectedWorkflow = null;
        ValidationIssues = new List<ValidationIssue>();
        // A soft logout (user data kept) keeps the execution total; only a full logout resets it to 0.
        if (scope == LogoutResetScope.Soft) return;
        TotalExecutionCount = 0;
    }

    /// <summary>에이전트가 특정 워크플로 열기/탭 전환을 요청 — 페이지가 선택·탭을 적용한다.</summary>
    public event Action<string, string?>? AgentNavigateRequested;
    public event Action<string>? AgentSwitchTabRequested;

    /// <summary>에이전트 신호를 구독해 UI 스레드에서 반영한다.</summary>
    private void SubscribeAgentSignals(EventBus bus)
    {
        _agentSignalSubs.Add(bus.On<McpNavigateToWorkflowEvent>().Subscribe(e =>
            UiThread.Post(() => AgentNavigateRequested?.Invoke(e.WorkflowId, e.Tab))));
        _agentSignalSubs.Add(bus.On<McpSwitchTabEvent>().Subscribe(e =>
            UiThread.Post(() => AgentSwitchTabRequested?.Invoke(e.Tab))));
        // This handler already posts to the UI thread inside OnStoreChanged, so it is not wrapped
        // again.
        _agentSignalSubs.Add(bus.On<McpWorkflowListChangedEvent>().Subscribe(_ => OnStoreChanged()));
        // 에이전트 세션 활동이 바뀌면 열린 편집기가 외부 변경을 다시 읽도록 알린다.
        _agentSignalSubs.Add(bus.On<McpAgentSessionActivityChangedEvent>().Subscribe(_ =>
            UiThread.Post(() => ActiveEditor?.BumpExternalReloadToken())));
        // 에이전트가 워크플로를 지우면 그 편집기·선택을 닫는다.
        _agentSignalSubs.Add(bus.On<McpWorkflowDeletedEvent>().Subscribe(e =>
            UiThread.Post(() => CloseDeletedEditor(e.WorkflowId, "agent"))));
    }

    /// <summary>지워진 워크플로의 편집기·선택을 닫는다(저장하지 않음). 열려 있던 편집기였으면 사용자에게 알린다. via: "store"(저장소 삭제) / "agent"(에이전트).</summary>
    internal void CloseDeletedEditor(string workflowId, string via)
    {
        // Both checks are taken before anything is cleared, because the log line and the toast
        // depend on whether the deleted workflow was open.
        var wasEditing = ActiveEditor?.Workflow.Id == workflowId;
        var wasSelected = SelectedWorkflow?.Id == workflowId;
        if (!wasEditing && !wasSelected) return;
        Log.Information("[WorkflowSidebar] 지워진 워크플로 편집기 닫음(저장 안 함) wf={Id} via={Via} 편집기={Editor} 미저장={Dirty}",
            workflowId, via, wasEditing, wasEditing && ActiveEditor!.IsDirty);
        // The editor is abandoned rather than saved, so a dirty editor does not recreate the
        // deleted workflow.
        if (wasEditing) ActiveEditor!.AbandonForDeletion();
        ActiveEditor = null;
        SelectedWorkflow = null;
        LoadWorkflows();
        if (wasEditing) UserNotice.Toast(InsightLocalizer.L("wf.editorView.closedDeleted"));
    }

    /// <summary>실행은 저장본을 집는다 — 해당 워크플로의 편집기가 열려 있으면 먼저 저장하고(실패하면 마지막 저장본으로 간다), 스토어에서 새로 읽는다.</summary>
    internal WorkflowDefinition? FreshForRun(string workflowId)
    {
        var editor = ActiveEditor;
        // Saving is attempted only when the open editor shows this same workflow; a failed save
        // still runs, using whatever version the store last holds.
        if (editor is not null && editor.Workflow.Id == workflowId && !editor.SaveIfNeeded())
            Log.Warning("[WorkflowSidebar] 실행 전 저장 실패 — 마지막 저장본으로 실행 wf={Id}", workflowId);
        return _store.Fetch(workflowId);
    }

    /// <summary>검토 보류 중인 워크플로 id 목록 — 스토어에서 읽는다.</summary>
    internal IReadOnlyDictionary<string, string> HeldForReviewIds() => _store.HeldForReviewIds();

    /// <summary>에이전트가 워크플로우 열기를 요청 — 목록에서 찾아 선택. false면 목록에 없는 id.</summary>
    public bool NavigateFromAgent(string workflowId)
    {
        // 에이전트가 방금 만든 워크플로는 목록에 아직 없을 수 있어 한 번 더 새로 읽는다 — 그래도 없으면 정말 없는 id.
        LoadWorkflows();
        var wf = Workflows.FirstOrDefault(w => w.Id == workflowId);
        if (wf is null)
        {
            Log.Warning("[WorkflowSidebar] 에이전트 워크플로 열기 무시 — 목록에 없는 id={Id} (목록 {N}개)", workflowId, Workflows.Count);
            return false;
        }
        Log.Information("[WorkflowSidebar] 에이전트가 워크플로 열기 wf={Id} 이미 선택={Already}", wf.Id, SelectedWorkflow?.Id == wf.Id);
        SelectWorkflow(wf);
        return true;
    }

    /// <summary>에이전트 탭 전환 전 선택 보장 — 고른 워크플로가 있으면 건드리지 않고 false, 없으면 첫 워크플로를 고르고 true, 빈 목록이면 false.</summary>
    public bool EnsureSelectionForAgentTab()
    {
        // An existing selection is left untouched; returns true only when this call picked the
        // first workflow.
        if (SelectedWorkflow is not null) return false;
        LoadWorkflows();
        var first = Workflows.FirstOrDefault();
        if (first is not null)
        {
            Log.Information("[WorkflowSidebar] 에이전트 탭 전환 — 고른 워크플로 없음 → 첫 워크플로 고름 wf={Id}", first.Id);
            SelectWorkflow(first);
            return true;
        }
        Log.Debug("[WorkflowSidebar] 에이전트 탭 전환 — 고를 워크플로 없음(목록 0)");
        return false;
    }

    private void OnStoreChanged() => UiThread.Post(() =>
    {
        LoadWorkflows();
        ActiveEditor?.ReloadFromPersistenceIfNeeded();
    });

    public void LoadWorkflows()
    {
        IsLoading = true;
        var workflows = _store.FetchAll();
        Workflows.ReplaceAll(workflows);
        // The total is recomputed from the fresh list on every load, so it reflects deletions
        // immediately.
        TotalExecutionCount = workflows.Sum(w => w.ExecutionCount);
        IsLoading = false;
    }

    [RelayCommand]
    public void CreateNewWorkflow()
    {
        var workflow = WorkflowDefinitionFactory.CreateDefault();
        // 튜토리얼이 예약한 새 워크플로는 표식을 단다.
        if (NextNewWorkflowIsTutorial)
        {
            workflow.CreatedVia = "tutorial";
            // The flag is one-shot: only the very next workflow created is marked.
            NextNewWorkflowIsTutorial = false;
        }
        // 로컬 저장이 실패해도 편집기는 연다(편집기 자동 저장이 다시 시도한다). 그래서 실패를 로그로 드러낸다.
        if (!_store.Create(workflow))
            Log.Warning("[WorkflowSidebar] 새 워크플로 로컬 저장 실패 wf={Id} — 편집기 자동 저장이 다시 시도한다(서버 미러 건너뜀)", workflow.Id);
        Log.Information("[WorkflowSidebar] 새 워크플로 생성 wf={Id} name={Name} 튜토리얼={Tutorial} 노드 {N}개 연결 {C}개",
            workflow.Id, LogPrivacy.ShapeTagged(workflow.Name), workflow.CreatedVia == "tutorial", workflow.Nodes.Count, workflow.Connections.Count);
        SelectedWorkflow = workflow;
        OpenEditor(workflow, isNew: true);
        LoadWorkflows();
    }

    [RelayCommand]
    public void EditWorkflow(WorkflowDefinition? workflow)
    {
        if (workflow is null) return;
        SelectedWorkflow = workflow;
        OpenEditor(workflow, isNew: false);
    }

    /// <summary>코드 경로로 워크플로우를 선택 (ListBox 단일 선택과 연동).</summary>
    public void SelectWorkflow(WorkflowDefinition? workflow)
    {
        if (workflow is null)
        {
            DeselectWorkflow();
            return;
        }
        SelectedWorkflow = workflow;
        OpenEditor(workflow, isNew: false);
    }

    /// <summary>
    /// ListBox 단일 선택이 비워질 때 호출 — SelectedWorkflow/ActiveEditor만 비우고 Store는 유지하므로 저장된 워크플로우는 사라지지 않는다.
    /// 떠나기 전에 편집기의 변경을 저장한다(SaveEditorBeforeLeaving).
    /// </summary>
    public void DeselectWorkflow()
    {
        SaveEditorBeforeLeaving("deselect");
        ActiveEditor = null;
        SelectedWorkflow = null;
    }

    /// <summary>워크플로우 이름 변경 — 저장에 실패하면 이전 이름으로 되돌리고 알린다.</summary>
    public void RenameWorkflow(WorkflowDefinition? workflow, string? newName)
    {
        if (workflow is null) { Log.Debug("[WorkflowSidebar] 이름 변경 무시 — 대상 없음"); return; }
        var normalized = WorkflowDefinition.NormalizeName(newName);
        if (normalized is null) { Log.Debug("[WorkflowSidebar] 이름 변경 무시 — 빈 이름 wf={Id}", workflow.Id); return; }
        var oldName = workflow.Name;
        workflow.Name = normalized;
        // The name is changed in memory before saving, so a failed Update must restore the old
        // name; reloading then resyncs the list with the store.
        if (!_store.Update(workflow))
        {
            workflow.Name = oldName;
            Log.Warning("[WorkflowSidebar] 이름 변경 저장 실패 — 되돌림 wf={Id}", workflow.Id);
            NotifyListSaveFailed(InsightLocalizer.L("wf.list.renameFailed"));
            LoadWorkflows();
            return;
        }
        Log.Information("[WorkflowSidebar] 이름 변경 wf={Id} {Old} → {New}", workflow.Id, LogPrivacy.ShapeTagged(oldName), LogPrivacy.ShapeTagged(normalized));
        LoadWorkflows();
    }

    /// <summary>
    /// 상단 제목 행의 워크플로우 이름 저장.
    /// 선택된 워크플로의 편집기가 열려 있으면 편집기를 통해 이름을 바꾸고 같은 id의 목록 항목에도 반영한다. 아니면 RenameWorkflow로 바로 저장한다.
    /// </summary>
    public bool RenameSelectedWorkflow(string? newName)
    {
        var normalized = WorkflowDefinition.NormalizeName(newName);
        if (normalized is null || SelectedWorkflow is not { } wf)
        {
            Log.Debug("[WorkflowSidebar] 상단 제목 이름 변경 무시 — 빈 이름={Empty} 선택={Selected}", normalized is null, SelectedWorkflow?.Id ?? "-");
            return false;
        }
        if (ActiveEditor is { } editor && editor.Workflow.Id == wf.Id)
        {
            Log.Information("[WorkflowSidebar] 상단 제목 이름 변경(편집기 경유) wf={Id} {Old} → {New}", wf.Id, LogPrivacy.ShapeTagged(wf.Name), LogPrivacy.ShapeTagged(normalized));
            editor.UpdateWorkflowName(normalized);
            // The editor may hold its own instance of the workflow; other list items with the same
            // id are updated by hand so the sidebar shows the new name without a reload.
            foreach (var item in Workflows)
                if (item.Id == wf.Id && !ReferenceEquals(item, editor.Workflow))
                    item.Name = normalized;
        }
        else
        {
            RenameWorkflow(wf, normalized);
        }
        // SelectedWorkflowName is computed from SelectedWorkflow, so a name change on the same
        // object raises no notification by itself.
        OnPropertyChanged(nameof(SelectedWorkflowName));
        return true;
    }

    /// <summary>
    /// 워크플로우 삭제 — 사용자의 직접 삭제 요청 경로(실패하면 사용자에게 알린다).
    /// </summary>
    [RelayCommand]
    public void DeleteWorkflow(WorkflowDefinition? workflow) => DeleteWorkflowCore(workflow, notifyUser: true);

    /// <summary>
    /// 삭제 본체 — notifyUser=false는 튜토리얼 정리 경로(실패 토스트 없이 조용히 처리).
    /// 성공이면 삭제 신호도 낸다.
    /// </summary>
    private bool DeleteWorkflowCore(WorkflowDefinition? workflow, bool notifyUser)
    {
        if (workflow is null) { Log.Debug("[WorkflowSidebar] 삭제 무시 — 대상 없음"); return false; }
        var wasEditing = ActiveEditor?.Workflow.Id == workflow.Id;
        // The editor is closed first, saving pending edits, so it cannot write the workflow back
        // after it has been deleted.
        if (wasEditing) CloseEditor();
        var deleted = _store.Delete(workflow.Id);
        // 삭제가 실패했는데 워크플로가 저장소에 남아 있으면 목록을 다시 읽고 실패를 알린다. 이미 없던 워크플로는 성공으로 본다.
        if (!deleted && _store.Fetch(workflow.Id) is not null)
        {
            Log.Warning("[WorkflowSidebar] 워크플로 삭제 wf={Id} → failed(저장소에 남음) 편집기열림={Open}", workflow.Id, wasEditing);
            if (notifyUser) NotifyListSaveFailed(InsightLocalizer.L("wf.list.deleteFailed"));
            LoadWorkflows();
            return false;
        }
        Log.Information("[WorkflowSidebar] 워크플로 삭제 wf={Id} name={Name} 활성={Enabled} 실행 {Runs}회 노드 {N}개 편집기열림={Open} 튜토리얼={Tutorial} → {Outcome}",
            workflow.Id, LogPrivacy.ShapeTagged(workflow.Name), workflow.IsEnabled, workflow.ExecutionCount, workflow.Nodes.Count, wasEditing, workflow.CreatedVia == "tutorial",
            deleted ? "deleted" : "already_gone");
        // 삭제를 이벤트 버스에도 알린다.
        _bus?.Publish(new McpWorkflowDeletedEvent(workflow.Id));
        LoadWorkflows();
        return true;
    }

    /// <summary>저장 실패를 조용히 삼키지 않는 알림.</summary>
    private static void NotifyListSaveFailed(string message)
    {
        UserNotice.Toast(message);
    }

    /// <summary>다음에 만드는 새 워크플로우가 튜토리얼이 만든 보조 워크플로우인지(CreateNewWorkflow가 표식을 단다).</summary>
    public bool NextNewWorkflowIsTutorial { get; set; }

    /// <summary>목록에 남은 튜토리얼 보조 워크플로우를 모두 삭제한다.</summary>
    public void DeleteLeftoverTutorialWorkflows()
    {
        // ToList snapshots the matches first, because each delete reloads Workflows and would
        // otherwise change the collection during enumeration.
        foreach (var leftover in Workflows.Where(w => w.CreatedVia == "tutorial").ToList())
            DeleteWorkflow(leftover);
    }

    /// <summary>지정 id의 튜토리얼 보조 워크플로우를 삭제 — 목록에 없으면 저장소도 들여다본다. 튜토리얼 표식이 아니면 건드리지 않는다(사용자 워크플로 보호).</summary>
    public void DeleteTutorialWorkflow(string workflowId)
    {
        var wf = Workflows.FirstOrDefault(w => w.Id == workflowId)
              ?? _store.FetchAll().FirstOrDefault(w => w.Id == workflowId);
        // Only workflows marked "tutorial" are deleted; a missing id or a user workflow is skipped
        // and only logged.
        if (wf is null || wf.CreatedVia != "tutorial")
        {
            Log.Debug("[Workflow/튜토리얼] 튜토리얼 워크플로우 삭제 건너뜀 id={Id} 있음={Found} 표식={Via}", workflowId, wf is not null, wf?.CreatedVia ?? "-");
            return;
        }
        if (DeleteWorkflowCore(wf, notifyUser: false)) Log.Information("[Workflow/튜토리얼] 튜토리얼 워크플로우 삭제 id={Id}", workflowId);
        // 실패해도 사용자에게 알리지 않는다 — 다음 DeleteLeftoverTutorialWorkflows가 지운다.
        else Log.Warning("[Workflow/튜토리얼] 튜토리얼 워크플로우 삭제 실패 — 다음 튜토리얼 시작(DeleteLeftoverTutorialWorkflows)이 다시 지운다 id={Id}", workflowId);
    }

    /// <summary>1회 실행이 끝나면 알림 — (워크플로 id, 성공 여부, 실행 문맥). 문맥은 null일 수 있다.</summary>
    public event Action<string, bool, WorkflowExecutionContext?>? RunOnceFinished;
    public void ReportRunOnce(string workflowId, bool ok, WorkflowExecutionContext? context) => RunOnceFinished?.Invoke(workflowId, ok, context);

    /// <summary>선택된 워크플로 이름.</summary>
    public string? SelectedWorkflowName => SelectedWorkflow?.Name;

    /// <summary>
    /// 활성화 토글 — IsEnabled를 뒤집고 저장.
    /// 활성화가 유효성 관문에 막히면 사유를 보여 주고, 저장에 실패하면 알린다.
    /// </summary>
    [RelayCommand]
    public void ToggleWorkflowEnabled(WorkflowDefinition? workflow)
    {
        if (workflow is null) { Log.Debug("[WorkflowSidebar] 활성화 토글 무시 — 대상 없음"); return; }
        var goingOn = !workflow.IsEnabled;
        var result = WorkflowActivation.SetEnabled(workflow, goingOn, w => _store.Update(w), origin: "sidebar");
        // A blocked activation leaves ValidationIssues holding the reasons; any other outcome
        // clears them, even when the save then fails.
        if (result.Outcome == WorkflowActivationOutcome.Blocked)
        {
            ValidationIssues = result.Issues.ToList(); // 막힌 사유를 에디터에 드러냄.
            UserPrompt.Notify(InsightLocalizer.L("wf.list.activateBlockedTitle"),
                string.Join("\n", result.Issues.Select(e => e.LocalizedMessage).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct()),
                InsightLocalizer.L("common.confirm"));
            return;
        }
        ValidationIssues = new List<ValidationIssue>();
        if (result.Outcome == WorkflowActivationOutcome.SaveFailed)
        {
            NotifyListSaveFailed(InsightLocalizer.L("wf.list.toggleFailed"));
            LoadWorkflows();
            return;
        }
        Log.Information("[WorkflowSidebar] 활성화 토글 — wf={Id} name={Name} IsEnabled={Enabled} 노드 {N}개",
            workflow.Id, LogPrivacy.ShapeTagged(workflow.Name), workflow.IsEnabled, workflow.Nodes.Count);
        LoadWorkflows();
    }

    private void OpenEditor(WorkflowDefinition workflow, bool isNew)
    {
        Log.Debug("[WorkflowSidebar] 편집기 열기 wf={Id} name={Name} 신규={New} 직전편집기={Prev}",
            workflow.Id, LogPrivacy.ShapeTagged(workflow.Name), isNew, ActiveEditor?.Workflow.Id ?? "-");
        // 이전 편집기를 떠나기 전에 저장한다.
        SaveEditorBeforeLeaving("switch");
        var editor = new WorkflowEditorViewModel(workflow, _store, isNew);
        // 데이터시트 피커가 열릴 때 이 워크플로의 시트를 새로 읽는다.
        var wfId = workflow.Id;
        // The id is copied into a local so the closure keeps the id of the workflow this editor
        // was opened for.
        editor.DataSheetReloader = () => _sheets.LoadAllSheets(wfId);
        ActiveEditor = editor;
        // Fire-and-forget: pickers fill in later, and the ActiveEditor check inside discards the
        // result if the user switched editors meanwhile.
        _ = PopulateEditorChoicesAsync(editor, workflow.Id);
    }

    /// <summary>에디터의 선택지를 주입 — 이메일은 사용자 저장소의 계정, 조직은 각 계정의 저장소, 데이터시트는 워크플로의 시트 저장소에서 읽는다.
    /// 어느 한쪽 조회가 실패해도 나머지는 채운다. 주입은 UI 스레드에서, 그 편집기가 아직 활성일 때만 한다.</summary>
    private async Task PopulateEditorChoicesAsync(WorkflowEditorViewModel editor, string workflowId)
    {
        var emails = new List<string>();
        try
        {
            // ConfigureAwait(false) means the rest of this method may run on a pool thread, which
            // is why the final injection is marshalled back through InvokeOnUi.
            var authState = await _users.ListAllAsync(CancellationToken.None).ConfigureAwait(false);
            // Blank or null e-mails are dropped and case-only duplicates collapse to one entry, so
            // "A@x" and "a@x" appear once.
            emails = authState.Select(u => u.Email?.Trim() ?? string.Empty)
                .Where(e => e.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Workflow] 연동 이메일 조회 실패 — 이메일 피커 비움");
        }

        var orgs = new List<OrganizationItem>();
        // Each account is queried separately and a failing account is only logged, so one broken
        // store leaves the organizations of the other accounts in the picker. With no e-mails, no
        // organizations are loaded at all.
        foreach (var account in emails)
        {
            try
            {
                var dataService = _persistence.OpenStoreFor(account);
                await using var dbContext = dataService.Create();
                var organizations = await dbContext.NetworkOrganizations.AsNoTracking()
                    .OrderBy(o => o.Name)
                    .Select(o => new { o.Id, o.Name, MemberCount = o.Members.Count })
                    .ToListAsync()
                    .ConfigureAwait(false);
                orgs.AddRange(organizations.Select(o => new OrganizationItem(
                    o.Id.ToString(), o.Name, o.MemberCount, OrgColorHex(o.Id))));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Workflow] 조직 조회 실패 ({Account})", account);
            }
        }
        // The same organization can be found under more than one linked account; duplicates are
        // merged by id, keeping the copy with the most members, then sorted by name in the current
        // culture.
        orgs = orgs
            .GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(o => o.MemberCount).First())
            .OrderBy(o => o.Name, StringComparer.CurrentCulture)
            .ToList();

        var sheets = new List<WorkflowDataSheet>();
        try { sheets = _sheets.LoadAllSheets(workflowId); }
        catch (Exception ex) { Log.Warning(ex, "[Workflow] 데이터시트 조회 실패"); }

        AutoSaveDebounceTool.InvokeOnUi(() =>
        {
            // The lookups above run off the UI thread and can finish after the user has moved on,
            // so results are dropped if another editor (or none) has become active since this call
            // started.
            if (!ReferenceEquals(ActiveEditor, editor)) return;
            editor.SetAvailableEmails(emails);
            editor.SetAvailableOrganizations(orgs);
            editor.SetAvailableDataSheets(sheets);
            Log.Information("[Workflow] 에디터 선택 목록 주입 — 이메일 {E} / 조직 {O} / 시트 {S}", emails.Count, orgs.Count, sheets.Count);
        });
    }

    /// <summary>조직 아바타 색 — 고정 팔레트에서 Id 해시로 하나를 고른다.</summary>
    private static string OrgColorHex(Guid id)
    {
        string[] palette = { "#5B8DEF", "#22C55E", "#F59E0B", "#EC4899", "#8B5CF6", "#14B8A6" };
        // Casting to uint keeps the hash non-negative so the modulo always lands in 0..5; the same
        // Guid always gets the same color within a run.
        var hash = (uint)id.GetHashCode();
        return palette[hash % (uint)palette.Length];
    }

    [RelayCommand]
    public void CloseEditor()
    {
        SaveEditorBeforeLeaving("close");
        ActiveEditor = null;
        SelectedWorkflow = null;
        LoadWorkflows();
    }

    /// <summary>
    /// 편집기를 떠나기 직전 저장 — 저장하지 못하면 그 편집은 사라지므로 로그를 남기고 사용자에게 토스트로 알린다.
    /// </summary>
    private void SaveEditorBeforeLeaving(string via)
    {
        var editor = ActiveEditor;
        if (editor is null) return;
        if (editor.SaveIfNeeded()) return;
        Log.Warning("[WorkflowSidebar] 편집기 떠남 — 변경을 저장하지 못한 채 떠남(그 편집은 사라짐) via={Via} wf={Id} 노드 {N}개 연결 {C}개 → 토스트",
            via, editor.Workflow.Id, editor.Nodes.Count, editor.Connections.Count);
        UserNotice.Toast(InsightLocalizer.L("wf.editorView.closeUnsaved"));
    }

    /// <summary>에디터 실행 버튼의 실행 가능 판정 — WorkflowValidator에 맡긴다.</summary>
    public bool CanExecute(WorkflowDefinition wf) => WorkflowValidator.CanExecute(wf);
}
