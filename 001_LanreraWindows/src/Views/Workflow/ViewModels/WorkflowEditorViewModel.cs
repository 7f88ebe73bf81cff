/*
 * Backs the workflow graph editor. It keeps working copies of the nodes and connections, and most
 * edits follow the same steps: change the lists, push an undo action, call ScheduleAutoSave, then
 * raise GraphChanged. ScheduleAutoSave marks the editor dirty, revalidates, and debounces a call
 * to SaveCore, which writes to the WorkflowStore and clears IsDirty. Reloads from the store are
 * skipped while IsDirty is true, so unsaved edits are kept, and ExternalReloadToken tells the view
 * to rebuild after a reload. While a temporary tutorial node is present, saving is suspended.
 * Run-state signals fill NodeRunStates, which the view follows through RunStateToken.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.NetworkCanvas.Models;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Views.Workflow.Model;
using Lanrera.Windows.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.Views.Workflow.ViewModels
{
    /// 워크플로 편집기 — 노드·연결 그래프를 들고 검증·저장·되돌리기·선택·편집(추가·삭제·이동·연결 등)을 모은 진입점.
    public sealed partial class WorkflowEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Passed as it stands to ConnectionAdmissionTool.Evaluate in AddConnectionValidated.
        /// Nothing else in this class reads it.
        /// </summary>
        private const int TopMainInputIndex = 2;

        /// <summary>
        /// Source and target for this workflow. Both reload paths read from it with Fetch. SaveCore
        /// uses it to choose between Create and Update and to carry over the stored IsEnabled
        /// value.
        /// </summary>
        private readonly WorkflowStore _store;
        /// <summary>
        /// Combined with _persistedOnce, this decides the first argument to
        /// AutoSaveDebounceTool.Resolve. That argument is true only while a new workflow has not
        /// yet been saved once.
        /// </summary>
        private readonly bool _isNewWorkflow;
        /// <summary>
        /// Set by the first successful SaveCore and never cleared. After that, WasPersisted is true
        /// and the new-workflow flag no longer affects the save action.
        /// </summary>
        private bool _persistedOnce;
        /// <summary>
        /// Set by AbandonForDeletion. From then on SaveCore returns true without writing, so
        /// neither a pending debounce nor SaveIfNeeded writes this editor's graph.
        /// </summary>
        private bool _abandoned;
        /// <summary>
        /// Token of the latest debounce timer. Each ScheduleAutoSave cancels the previous one.
        /// SaveIfNeeded, AddTutorialNode and AbandonForDeletion also cancel it.
        /// </summary>
        private CancellationTokenSource? _autoSaveCts;

        /// <summary>
        /// Primary single selection. SelectedNodeIds holds the multi-selection, and
        /// AbsorbSingleSelectionIntoSets moves this value into the set before a toggle.
        /// </summary>
        [ObservableProperty] private string? _selectedNodeId;

        /// <summary>
        /// Text of the most recent connection rejection. It is only ever set together with
        /// ConnectionRejectToken, in ReportConnectionReject.
        /// </summary>
        [ObservableProperty] private string? _connectionRejectMessage;

        /// <summary>
        /// Incremented on every rejection. The generated setter of an ObservableProperty skips
        /// equal values, so repeating the same message alone would raise no change.
        /// </summary>
        [ObservableProperty] private int _connectionRejectToken;

        /// 저장본과 편집기 내용이 다른가 — 편집기 변경은 ScheduleAutoSave()로 모여 디바운스 뒤에 저장본으로 쓰는데, 아직 못 쓴 변경이 있으면 true.
        [ObservableProperty] private bool _isDirty;

        /// 외부가 저장본을 바꿔 이 화면이 그 내용으로 갈아엎혔다는 신호 — View가 구독해 재초기화한다.
        [ObservableProperty] private int _externalReloadToken;

        /// <summary>
        /// Changing this flag also raises PropertyChanged for PaletteTitle, because the key
        /// PaletteTitle uses depends on it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PaletteTitle))]
        private bool _showNodePicker;
        /// <summary>
        /// Where the picker opens. Each picker opener copies a position in here.
        /// CalculatePositionForContext later reads it back as the anchor for a context-based
        /// placement.
        /// </summary>
        [ObservableProperty] private PointD _nodePickerPosition;
        [ObservableProperty] private PointD _rightClickCanvasPoint;

        /// <summary>
        /// Set when the connection point menu opens on an existing edge. The menu openers never
        /// leave this and SelectedNodeIdForOutput set at the same time, and
        /// HandleConnectionPointAction checks the output node first.
        /// </summary>
        [ObservableProperty] private string? _selectedConnectionId;
        /// <summary>
        /// Screen point of the open connection point menu. The node picker openers reuse it as the
        /// picker position.
        /// </summary>
        [ObservableProperty] private PointD _connectionPointPosition;
        [ObservableProperty] private bool _showConnectionPointMenu;

        /// <summary>
        /// Primary single edge selection, which works the same way as SelectedNodeId does for
        /// nodes.
        /// </summary>
        [ObservableProperty] private string? _selectedEdgeId;

        /// <summary>
        /// Port-drag state. StartPortDrag sets it, UpdatePortDrag moves the end point and drop
        /// target, and EndPortDrag resets it.
        /// </summary>
        [ObservableProperty] private bool _isDraggingConnection;
        [ObservableProperty] private WorkflowCanvasPort? _dragStartPort;
        [ObservableProperty] private PointD _dragStartCanvasPoint;
        [ObservableProperty] private PointD _dragConnectionEndPoint;
        /// <summary>
        /// Node under the pointer during a port drag. It stays null when no port is hit or when the
        /// hit port belongs to the node the drag started from.
        /// </summary>
        [ObservableProperty] private string? _dropTargetNodeId;

        // MARK: 드롭 슬롯 미리보기 — 드래그 중 노드가 놓일 격자 자리(캔버스 좌표). 그리는 쪽이 이 값을 구독해 반투명 미리보기를 그린다.
        [ObservableProperty] private PointD? _dragPreviewPosition;
        // 놓은 뒤 늦은 갱신이 미리보기를 되살리지 않게 하는 표시. ClearDragPreview가 세우고, BeginDragPreview가 다음 끌기에서 내린다.
        private bool _dropPerformed;

        // MARK: Validation
        [ObservableProperty] private List<ValidationIssue> _validationIssues = new();

        // MARK: 컴포넌트 튜토리얼 임시 노드
        /// 패널에 임시로 놓은 튜토리얼 단일 노드 — null이면 없음. 이 창에선 최대 1개.
        private string? _tutorialNodeId;
        /// <summary>
        /// Node instances saved by ShowTutorialPage before a guide page is applied. TryAdd keeps
        /// only the first save per node, so after several pages RestoreTutorialPage still returns
        /// the node as it was before the first page.
        /// </summary>
        private readonly Dictionary<string, WorkflowNode> _tutorialOriginals = new();

        /// <summary>
        /// Keys of the port dots drawn on an expanded node. PortOfDot turns each key into a canvas
        /// port, and TapExpandedPort chooses which menu to open by key.
        /// </summary>
        private const string DotIn = "in";
        private const string DotOut = "out";
        private const string DotOutTrue = "out:0";
        private const string DotOutFalse = "out:1";
        private const string DotDbTop = "db-top";
        private const string DotDbBottom = "db-bottom";
        private const string DotDataSheetTop = "ds-top";
        /// <summary>
        /// Colors given by ExpandedPortDots to the top and bottom aux dots and to the filter's two
        /// output dots.
        /// </summary>
        internal const string DbInputPortHex = "#FFC700";
        internal const string DbOutputPortHex = "#33C759";
        internal const string FilterPassPortHex = "#34C759";
        internal const string FilterFailPortHex = "#FF3B30";

        // MARK: Input
        public WorkflowDefinition Workflow { get; private set; }
        /// <summary>
        /// Working list of nodes, built with ToList, so adding or removing entries does not change
        /// workflow.Nodes until CurrentWorkflow or SaveCore assigns it back. Order matters: hit
        /// tests scan from the end, so later nodes win, and NodesHaveContentDelta compares by
        /// index.
        /// </summary>
        public List<WorkflowNode> Nodes { get; private set; } = new();
        /// <summary>
        /// Working list of connections, copied the same way as Nodes. EdgeIdAt scans it from the
        /// end, and ReloadFromPersistenceIfNeeded compares it in order.
        /// </summary>
        public List<WorkflowConnection> Connections { get; private set; } = new();
        /// <summary>
        /// SelectNode, SelectAllItems and both box-select overloads replace this set with a new
        /// instance. A reference kept from before one of those calls goes stale.
        /// </summary>
        public HashSet<string> SelectedNodeIds { get; private set; } = new();
        public HashSet<string> SelectedEdgeIds { get; private set; } = new();
        public NodePickerContext? NodePickerContextValue { get; private set; }
        /// <summary>
        /// Receives one action per undoable edit. Undo and Redo pass this instance to it, then
        /// revalidate and raise GraphChanged.
        /// </summary>
        public WorkflowUndoManager UndoManager { get; } = new();

        /// <summary>
        /// Output index chosen from a filter dot. It is null for the plain output menu, and
        /// HandleConnectionPointAction treats null as 0.
        /// </summary>
        public int? SelectedBranchOutputIndex { get; private set; }
        /// <summary>
        /// True from the GroupDragChanged call that starts a multi-node drag until GroupDragEnded.
        /// _groupDragStartPositions keeps each node's starting point, so every update applies the
        /// total delta from the start instead of adding up steps.
        /// </summary>
        public bool IsGroupDragging { get; private set; }
        private Dictionary<string, WorkflowPoint> _groupDragStartPositions = new();

        // MARK: Available Data
        public ObservableCollection<string> AvailableEmails { get; } = new();
        public ObservableCollection<OrganizationItem> AvailableOrganizations { get; } = new();
        public ObservableCollection<InboxCategoryItem> AvailableInboxCategories { get; } = new();
        public ObservableCollection<WorkflowDataSheet> AvailableDataSheets { get; } = new();

        /// <summary>
        /// Node whose output dot opened the connection point menu. While set, menu actions add a
        /// node after it or branch from it, instead of acting on SelectedConnectionId.
        /// </summary>
        public string? SelectedNodeIdForOutput { get; private set; }

        /// <summary>
        /// Rebuilt on every Revalidate from WorkflowDiagnosisReport.NodeStatusMap. The
        /// constructor's first Revalidate replaces this empty initial map.
        /// </summary>
        public IReadOnlyDictionary<string, WorkflowDiagnosisReport.NodeDiagStatus> NodeDiagStatuses { get; private set; } =
            new Dictionary<string, WorkflowDiagnosisReport.NodeDiagStatus>();

        /// <summary>
        /// Node ids as of the last save or reload. SaveCore compares against it to log added nodes
        /// and a removed count, then replaces it. Ids are compared ordinally, so case matters.
        /// </summary>
        private HashSet<string> _lastSavedNodeIds = new(StringComparer.Ordinal);

        // MARK: Run state
        // 노드 실행 상태 — 실행 신호로 Started/Completed/Failed를 갱신하고 view가 RunStateToken을 구독한다. 종료 상태는 잠시 보인 뒤 지운다.
        [ObservableProperty] private int _runStateToken;
        /// <summary>
        /// Run mark for each node id. Idle is never stored: it removes the entry, so the map holds
        /// only Started, Completed or Failed.
        /// </summary>
        private readonly Dictionary<string, NodeRunState> _runStates = new(StringComparer.Ordinal);
        /// <summary>
        /// Subscription handle. When it is non-null, StartWatchingRun returns at once, so a second
        /// call does not subscribe twice.
        /// </summary>
        private IDisposable? _runSub;
        /// <summary>
        /// How long a Completed or Failed mark stays visible before ScheduleSettledClear removes
        /// it.
        /// </summary>
        private static readonly TimeSpan SettledLinger = TimeSpan.FromSeconds(3);

        /// 저장이 실패했음을 사용자에게 띄웠는지 — 한 번만 알리고 저장이 다시 성공하면 비운다.
        private bool _saveFailureNotified;

        public IReadOnlyDictionary<string, NodeRunState> NodeRunStates => _runStates;

        /// 노드 실행 상태 신호를 구독하고, 이미 실행 중인 노드를 초기값으로 채운다.
        public void StartWatchingRun()
        {
            // Already watching: return before a second subscription or a second initial fill.
            if (_runSub is not null) return;
            // The handle is stored so that StopWatchingRun can dispose it.
            _runSub = AppSignals.OnWorkflowNodeExecutionChanged(OnNodeExecutionChanged);
            // 화면을 여는 시점에 이미 실행 중인 노드를 채운다 — 다음 전환 신호를 기다리지 않도록.
            SyncRunningFromEngine();
            // The log records whether the provider, EventBus and WorkflowOrchestrator resolve. If
            // the run display stays empty, this shows which of them is absent.
            var provider = AppServices.Provider;
            Log.Debug("[워크플로/진행] 실행 신호 구독 시작 — 노드 {N}개 · 이미 실행 중 {R}개 · provider={P} bus={B} orch={O}",
                Nodes.Count,
                _runStates.Count(kv => kv.Value == NodeRunState.Started),
                provider is not null,
                provider?.GetService<EventBus>() is not null,
                provider?.GetService<WorkflowOrchestrator>() is not null);
        }

        /// 화면 시작 시 실행 상태 초기 채움 — 이 캔버스에 있는 노드만 채운다.
        private void SyncRunningFromEngine()
        {
            // Any failure while asking the orchestrator is logged at Debug and swallowed. The
            // canvas then starts with no run marks.
            try
            {
                var provider = AppServices.Provider;
                var orch = provider?.GetService<WorkflowOrchestrator>();
                // No orchestrator is registered, so there is nothing to fill in.
                if (orch is null) return;

                // Only ids on this canvas are filled in. Example: with running ids {a, x} and
                // canvas nodes {a, b}, only a is marked Started.
                var nodeIds = new HashSet<string>(Nodes.Select(n => n.Id), StringComparer.Ordinal);
                var running = orch.CurrentlyRunningNodeIds().Where(nodeIds.Contains).ToList();
                // Nothing is running, so return without bumping RunStateToken and avoid a redraw
                // that would change nothing.
                if (running.Count == 0) return;
                foreach (var id in running) _runStates[id] = NodeRunState.Started;
                RunStateToken++;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[워크플로/진행] 현재 실행 상태 조회 실패 — 표시 없이 계속");
            }
        }

        /// 화면을 떠날 때 구독을 풀고 표시를 비운다.
        public void StopWatchingRun()
        {
            // The subscription is released first, then the marks are cleared. If the map is
            // already empty, the token is not bumped.
            if (_runSub is not null)
                Log.Debug("[워크플로/진행] 실행 신호 구독 해제 — 표시 {N}개 초기화", _runStates.Count);
            _runSub?.Dispose();
            _runSub = null;
            if (_runStates.Count == 0) return;
            _runStates.Clear();
            RunStateToken++;
        }

        /// 노드 전환 신호 — started=Started, completed=Completed, failed=Failed, 그 밖은 표시를 지운다.
        private void OnNodeExecutionChanged(string nodeId, string status)
        {
            // Signals with no node id are ignored.
            if (string.IsNullOrEmpty(nodeId)) return;
            // Any status text other than the three listed becomes Idle, which removes an existing
            // mark. For example, an unlisted status after "started" clears the Started mark.
            var state = status switch
            {
                "started" => NodeRunState.Started,
                "completed" => NodeRunState.Completed,
                "failed" => NodeRunState.Failed,
                _ => NodeRunState.Idle,
            };
            // The state is applied even for nodes that are not on this canvas. isMine only chooses
            // the log level.
            var isMine = Nodes.Any(n => n.Id == nodeId);
            // 이 캔버스의 노드가 일하는 전환은 Verbose, 나머지는 Debug.
            var mineKnownWork = isMine && state != NodeRunState.Idle;
            if (mineKnownWork)
                Log.Verbose("[워크플로/진행] 신호 수신 node={Node} status={Status} 내캔버스={Mine}", nodeId, status, isMine);
            else
                Log.Debug("[워크플로/진행] 신호 수신 — 어긋남 node={Node} status={Status} 내캔버스={Mine} 아는상태={Known}", nodeId, status, isMine, state != NodeRunState.Idle);
            // Idle deletes the entry rather than storing it. RunStateToken is bumped in either
            // case, so the view redraws.
            if (state == NodeRunState.Idle) _runStates.Remove(nodeId);
            else _runStates[nodeId] = state;
            RunStateToken++;
            // 종료 상태도 둔다 — 잠시 뒤 지운다.
            if (state is NodeRunState.Completed or NodeRunState.Failed)
                ScheduleSettledClear(nodeId, state);
        }

        /// <summary>
        /// Waits SettledLinger, then on the UI thread removes the node's mark only if it still
        /// holds the state that was shown. Example: Completed at 0 s, then Started at 1 s; the
        /// check at 3 s sees Started and keeps it.
        /// </summary>
        private void ScheduleSettledClear(string nodeId, NodeRunState shown)
        {
            // The continuation runs synchronously on a thread-pool thread. It only posts the
            // removal through UiThread.RunOrPost, so the map and token are changed on the UI
            // thread, like in the other methods here.
            Task.Delay(SettledLinger).ContinueWith(
                _ => UiThread.RunOrPost(() =>
                {
                    // The mark was replaced or already removed, so this older timer does nothing.
                    if (!_runStates.TryGetValue(nodeId, out var cur) || cur != shown) return;
                    _runStates.Remove(nodeId);
                    RunStateToken++;
                }),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        /// <summary>
        /// Distinct ids of nodes that have at least one error. Issues without a node id are
        /// dropped. The set is rebuilt on every read.
        /// </summary>
        public IReadOnlyCollection<string> ErrorNodeIds => ValidationIssues
            .Where(i => i.Severity == ValidationIssue.SeverityLevel.Error && i.NodeId is not null)
            .Select(i => i.NodeId!)
            .ToHashSet();

        /// <summary>
        /// Returns errors and warnings alike, in the order the validation produced them.
        /// </summary>
        public List<ValidationIssue> IssuesForNode(string nodeId) =>
            ValidationIssues.Where(i => i.NodeId == nodeId).ToList();

        /// Diag 모듈에 찍어 보여줄 안내 — 그 노드의 문제를 줄바꿈으로 이은 문장. 문제가 없으면 빈 문자열.
        public string DiagHint(string nodeId) =>
            string.Join("\n", IssuesForNode(nodeId).Select(i => i.LocalizedMessage).Where(m => !string.IsNullOrEmpty(m)));

        /// <summary>
        /// Warnings alone give false.
        /// </summary>
        public bool HasErrors(string nodeId) =>
            ValidationIssues.Any(i => i.NodeId == nodeId && i.Severity == ValidationIssue.SeverityLevel.Error);

        /// <summary>
        /// Points the definition at the working lists before it goes to the validator. This changes
        /// Workflow in place rather than copying it.
        /// </summary>
        private WorkflowDefinition CurrentWorkflow()
        {
            Workflow.Nodes = Nodes;
            Workflow.Connections = Connections;
            return Workflow;
        }

        /// 외부가 저장본을 바꾸면 다시 읽는다. 미저장 편집이 있으면 건드리지 않는다(디스크에서 다시 읽어 앞선 편집을 덮으면 데이터 손실).
        public void BumpExternalReloadToken()
        {
            // With unsaved edits the reload is skipped entirely, and Fetch is not even called.
            if (IsDirty)
            {
                // 미저장 편집과 맞물리면 여기서 건너뛰고, 디바운스 저장이 곧 외부 그래프를 덮어쓴다 — 관측만 남긴다.
                Log.Warning("[WorkflowEditor] 외부 변경 reload 건너뜀 — 미저장 편집 wf={Id} name={Name} 노드 {N}개 연결 {C}개 (다음 자동 저장이 외부 그래프를 덮어쓴다)",
                    Workflow.Id, LogPrivacy.ShapeTagged(Workflow.Name), Nodes.Count, Connections.Count);
                return;
            }

            // Fetch by id. A null result keeps the current graph instead of clearing the canvas.
            var fresh = _store.Fetch(Workflow.Id);
            if (fresh is null)
            {
                Log.Warning("[WorkflowEditor] 외부 변경 reload 실패 — 저장소에 없음 wf={Id} name={Name}", Workflow.Id, LogPrivacy.ShapeTagged(Workflow.Name));
                return;
            }

            Log.Information("[WorkflowEditor] 외부 변경 reload wf={Id} name={Name} 노드 {OldN}→{NewN} 연결 {OldC}→{NewC}",
                fresh.Id, LogPrivacy.ShapeTagged(fresh.Name), Nodes.Count, fresh.Nodes.Count, Connections.Count, fresh.Connections.Count);

            // Replaces the definition, takes new list copies, and resets the save baseline so the
            // next SaveCore does not log every node as added.
            Workflow = fresh;
            Nodes = fresh.Nodes.ToList();
            Connections = fresh.Connections.ToList();
            _lastSavedNodeIds = Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            // This token tells the view the graph was replaced as a whole. GraphChanged, raised
            // after it, follows ordinary edits as well.
            ExternalReloadToken++;
            Revalidate();
            RaiseGraphChanged();
        }

        /// 저장소의 워크플로가 편집기가 아는 것과 달라졌으면 그래프를 다시 읽는다. 일치하면 아무것도 하지 않는다. 비교 범위는 노드 내용(ID · 이름 · 타입 · 위치 · 부착 · 설정)과 연결 순서까지.
        public void ReloadFromPersistenceIfNeeded()
        {
            // Same dirty guard as BumpExternalReloadToken. Unsaved local edits always win over the
            // stored copy.
            if (IsDirty)
            {
                // 이 화면은 미저장 편집 중이니 건드리지 않는다.
                Log.Debug("[WorkflowEditor] 저장소 변경 반영 건너뜀 — 미저장 편집 wf={Id}", this.Workflow.Id);
                return;
            }
            var stored = _store.Fetch(Workflow.Id);
            if (stored is null)
            {
                // 삭제됨 · 아직 안 저장됨 — 빈 화면으로 바꾸지 않는다.
                Log.Debug("[WorkflowEditor] 저장소 변경 반영 건너뜀 — 저장소에 없음(삭제 · 아직 안 저장) wf={Id}", this.Workflow.Id);
                return;
            }

            // Compare before assigning. When nothing differs, the view keeps its current objects
            // and no reload token is raised. Connections are compared in order, using
            // WorkflowConnection's own equality.
            var nodesChanged = NodesHaveContentDelta(Nodes, stored.Nodes);
            var connectionsChanged = !Connections.SequenceEqual(stored.Connections);
            if (!nodesChanged && !connectionsChanged)
            {
                // 일치 — 대입하지 않는다.
                return;
            }
            Log.Information("[WorkflowEditor] 저장소 변경 반영 wf={Id} name={Name} 노드 {OldN}→{NewN} 연결 {OldC}→{NewC} 노드변경={NodesChanged}",
                stored.Id, LogPrivacy.ShapeTagged(stored.Name), Nodes.Count, stored.Nodes.Count, Connections.Count, stored.Connections.Count, nodesChanged);

            Workflow = stored;
            Nodes = stored.Nodes.ToList();
            Connections = stored.Connections.ToList();
            _lastSavedNodeIds = Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            ExternalReloadToken++; // 외부 변경으로 그래프가 갈아엎혔다 — View가 재초기화한다.
            Revalidate();
            RaiseGraphChanged();
        }

        /// 노드 내용 비교 — 설정은 JSON 직렬화로 통째로 비교해 항목 하나하나를 추적하지 않는다. 순서가 다르면 변경으로 본다.
        internal static bool NodesHaveContentDelta(IReadOnlyList<WorkflowNode> local, IReadOnlyList<WorkflowNode> remote)
        {
            // A different count is a change, with no need to look further.
            if (local.Count != remote.Count)
            {
                return true;
            }
            // Compares index by index, so the same nodes in another order count as changed.
            // Example: local [A, B] and remote [B, A] already differ on Id at index 0.
            for (var i = 0; i < local.Count; i++)
            {
                var a = local[i];
                var b = remote[i];
                if (a.Id != b.Id || a.Name != b.Name || a.NodeType != b.NodeType || a.Position != b.Position || a.AttachedToNodeId != b.AttachedToNodeId)
                {
                    return true;
                }
                // Config is compared as serialized JSON text, so a difference anywhere in the
                // serialized config, including nested values, counts as a change.
                if (ConfigJson(a.Config) != ConfigJson(b.Config))
                {
                    return true;
                }
            }
            return false;
        }

        /// 비교용 직렬화 — null 항목을 건너뛴다. 실패하면 Debug 로그를 남기고 "?예외타입명" 표식을 돌려보낸다.
        private static string ConfigJson(WorkflowNodeConfig config)
        {
            // On failure it returns a marker built from the exception type name. If both sides
            // fail with the same type, the markers match and this alone causes no reload. If only
            // one side fails, the texts differ and it counts as a change.
            try
            {
                return JsonSerializer.Serialize(config, ConfigCompareOptions);
            }
            catch (Exception ex)
            {
                Log.Debug("[WorkflowEditor] 설정 비교 직렬화 실패 — 같은 규칙으로 표식 비교 ({Type})", ex.GetType().Name);
                return "?" + ex.GetType().Name;
            }
        }
        /// <summary>
        /// Shared by every ConfigJson call, so both sides of a comparison leave out null-valued
        /// properties the same way.
        /// </summary>
        private static readonly JsonSerializerOptions ConfigCompareOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        // MARK: Init
        public WorkflowEditorViewModel(
            WorkflowDefinition workflow,
            WorkflowStore store,
            bool isNew = false)
        {
            // Keeps the definition and store, copies the lists, and sets the save baseline, so the
            // first save logs only nodes added in this session.
            Workflow = workflow;
            _store = store;
            _isNewWorkflow = isNew;
            Nodes = workflow.Nodes.ToList();
            Connections = workflow.Connections.ToList();
            _lastSavedNodeIds = Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            // Fills the default inbox categories once. The other Available lists stay empty until
            // the host calls their Set methods.
            LoadAvailableData();
            IsDirty = false; // 기준선 — 초기 Revalidate()는 저장과 무관하다.
            Revalidate();
        }

        /// <summary>
        /// GraphChanged carries no detail, so handlers read the current state from this instance
        /// after edits, selection changes, reloads, undo and redo.
        /// </summary>
        private void RaiseGraphChanged() => GraphChanged?.Invoke();
        public event Action? GraphChanged;

        /// <summary>
        /// Runs the validator on the working graph and builds the node status map from those
        /// issues. It then appends the missing-field issues computed from the same issues. The
        /// status map is built before the extra issues are added, so those issues do not affect it.
        /// </summary>
        public void Revalidate()
        {
            var workflow = CurrentWorkflow();
            var issues = WorkflowValidator.Validate(workflow);
            // 노드 진단 상태 맵 — WorkflowDiagnosisReport 단일 출처.
            NodeDiagStatuses = WorkflowDiagnosisReport.NodeStatusMap(workflow, issues);
            // 필수 항목 공란 표시를 점검 결과에 덧붙인다.
            ValidationIssues = issues.Concat(GraphValidatorTool.MissingFieldIssues(workflow, issues)).ToList();
        }

        /// <summary>
        /// Rebuilt on every read. A row is marked selected only when its node id is non-empty and
        /// in SelectedNodeIds. The single SelectedNodeId alone does not mark it.
        /// </summary>
        public IReadOnlyList<ValidationRow> ValidationRows =>
            ValidationIssues.Select(i => new ValidationRow(
                i.NodeId,
                i.NodeName ?? string.Empty,
                i.LocalizedMessage,
                i.Severity == ValidationIssue.SeverityLevel.Error,
                i.NodeId is { Length: > 0 } id && SelectedNodeIds.Contains(id)))
                .ToList();

        /// <summary>
        /// Both counts are recomputed from ValidationIssues on every read, with no caching.
        /// </summary>
        public int ValidationErrorCount => ValidationIssues.Count(i => i.Severity == ValidationIssue.SeverityLevel.Error);
        public int ValidationWarningCount => ValidationIssues.Count(i => i.Severity == ValidationIssue.SeverityLevel.Warning);

        // MARK: Available Data
        private void LoadAvailableData()
        {
            foreach (var category in InboxCategoryItem.Defaults)
                AvailableInboxCategories.Add(category);
        }

        /// <summary>
        /// Each Set method clears its collection and refills it, so bound views see a clear
        /// followed by adds.
        /// </summary>
        public void SetAvailableEmails(IEnumerable<string> emails)
        {
            AvailableEmails.Clear();
            foreach (var email in emails)
                AvailableEmails.Add(email);
        }

        public void SetAvailableOrganizations(IEnumerable<OrganizationItem> orgs)
        {
            AvailableOrganizations.Clear();
            foreach (var org in orgs)
                AvailableOrganizations.Add(org);
        }

        public void SetAvailableDataSheets(IEnumerable<WorkflowDataSheet> sheets)
        {
            AvailableDataSheets.Clear();
            foreach (var sheet in sheets)
                AvailableDataSheets.Add(sheet);
            // Only the data sheet setter raises GraphChanged. The other setters just update their
            // collections.
            RaiseGraphChanged();
        }

        /// 데이터시트 목록을 다시 읽는 함수 — 호스트가 배선한다. 없으면 다시 읽지 않는다.
        public Func<IReadOnlyList<WorkflowDataSheet>>? DataSheetReloader { get; set; }

        /// <summary>
        /// Runs the reloader off the UI thread, then applies the result and calls onDone on the UI
        /// thread. onDone is always called: at once when no reloader is set, and after a failed
        /// reload with the old list kept.
        /// </summary>
        public void ReloadAvailableDataSheets(Action onDone)
        {
            var reload = DataSheetReloader;
            if (reload is null)
            {
                onDone();
                return;
            }
            Task.Run(() =>
            {
                IReadOnlyList<WorkflowDataSheet>? sheets = null;
                try
                {
                    sheets = reload();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[WorkflowEditor] 데이터시트 다시 읽기 실패 — 기존 목록 유지");
                }
                UiThread.Run(() =>
                {
                    if (sheets is not null) SetAvailableDataSheets(sheets);
                    onDone();
                });
            });
        }

        // MARK: Save
        public bool Save() => SaveCore(true);

        /// <summary>
        /// Writes the working graph to the store. Returns true on success and on a skip (tutorial
        /// node present, or editor abandoned). Returns false when the write fails; IsDirty then
        /// stays set, so the next edit or SaveIfNeeded tries again. toastOnFailure decides whether
        /// NotifySaveFailure may show a toast.
        /// </summary>
        private bool SaveCore(bool toastOnFailure)
        {
            // A temporary tutorial node must not be stored, so the whole save is skipped while one
            // exists. IsDirty keeps its value.
            if (_tutorialNodeId is not null)
            {
                Log.Debug("[Workflow/튜토리얼] 임시 노드가 있어 저장을 건너뜀 wf={Id}", Workflow.Id);
                return true;
            }
            if (_abandoned)
            {
                Log.Debug("[WorkflowEditor] 저장 건너뜀 — 지워진 워크플로의 버린 편집기 wf={Id}", Workflow.Id);
                return true;
            }
            // Copy the working lists into the definition before the action is chosen.
            Workflow.Nodes = Nodes;
            Workflow.Connections = Connections;
            // The never-saved flag for a new workflow and a lazy store lookup decide between
            // Create and Update. Any other result falls through to true without writing.
            var action = AutoSaveDebounceTool.Resolve(_isNewWorkflow && !_persistedOnce, () => _store.Fetch(Workflow.Id) != null);
            // The switch owns the on/off state: an edit keeps the stored one (the store keeps the run counters).
            if (action == WorkflowSaveAction.Update && _store.Fetch(Workflow.Id) is { } stored)
                Workflow.IsEnabled = stored.IsEnabled;
            bool saved;
            try
            {
                saved = action switch
                {
                    WorkflowSaveAction.Create => _store.Create(Workflow),
                    WorkflowSaveAction.Update => _store.Update(Workflow),
                    _ => true,
                };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[WorkflowEditor] 저장 실패 {Action} wf={Id} — 예외 {Kind}, 저장 안 됨 표시 유지", action.ToString(), Workflow.Id, ex.GetType().Name);
                NotifySaveFailure(toastOnFailure);
                return false;
            }
            // A store call that returns false is handled like an exception: it is logged, may show
            // a toast, and leaves IsDirty true.
            if (!saved)
            {
                Log.Warning("[WorkflowEditor] 저장 실패 {Action} wf={Id} 노드 {N}개 — 로컬 저장 안 됨(서버 미러도 생략) · 저장 안 됨 표시 유지, 다음 편집·화면 이탈 때 다시 시도", action.ToString(), Workflow.Id, Nodes.Count);
                NotifySaveFailure(toastOnFailure);
                return false;
            }
            // First success after a failure: clear the flag so that a later failure can show the
            // toast again.
            if (_saveFailureNotified)
            {
                _saveFailureNotified = false;
                Log.Information("[WorkflowEditor] 저장 회복 {Action} wf={Id} — 앞선 저장 실패 뒤 처음 성공", action.ToString(), Workflow.Id);
            }
            // Compares with the previous save for the log. Example: saved {a, b} and now {b, c}
            // logs added [c] and 1 removed.
            var nowIds = Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            var added = Nodes.Where(n => !_lastSavedNodeIds.Contains(n.Id)).Select(DescribeNodeForLog).ToList();
            var removedCount = _lastSavedNodeIds.Count(id => !nowIds.Contains(id));
            Log.Information("[WorkflowEditor] 저장 {Action} wf={Id} name={Name} 노드 {N}개 연결 {C}개 오류 {Err}건 종류=[{Types}] 추가=[{Added}] 삭제 {Removed}개",
                action.ToString(), Workflow.Id, LogPrivacy.ShapeTagged(Workflow.Name), Nodes.Count, Connections.Count, ValidationErrorCount, NodeTypesForLog(Nodes), string.Join(", ", added), removedCount);
            // The baseline, the persisted flag and the clean state are committed only after a
            // successful write.
            _lastSavedNodeIds = nowIds;
            _persistedOnce = true;
            IsDirty = false;
            return true;
        }

        /// <summary>
        /// True for an editor opened on an existing workflow, and for a new one after its first
        /// successful save.
        /// </summary>
        internal bool WasPersisted => !_isNewWorkflow || _persistedOnce;

        /// <summary>
        /// Marks the editor abandoned and cancels the pending debounce. Every later SaveCore then
        /// returns without writing.
        /// </summary>
        internal void AbandonForDeletion()
        {
            _abandoned = true;
            _autoSaveCts?.Cancel();
        }

        /// <summary>
        /// Shows a toast at most once per run of failures. Calls without a toast, as from
        /// SaveIfNeeded, return before setting the flag, so a later save that allows toasts can
        /// still show it.
        /// </summary>
        private void NotifySaveFailure(bool toast)
        {
            if (!toast || _saveFailureNotified) return;
            _saveFailureNotified = true;
            Log.Debug("[WorkflowEditor] 저장 실패 토스트 wf={Id}", Workflow.Id);
            UserNotice.Toast(WFL("wf.editorView.saveFailed"));
        }

        /// <summary>
        /// Lists the raw type of up to 30 nodes. If RawValue throws for a node, its enum name is
        /// used instead.
        /// </summary>
        private static string NodeTypesForLog(IReadOnlyList<WorkflowNode> nodes)
        {
            var types = nodes.Take(30).Select(n =>
            {
                try
                {
                    return n.NodeType.RawValue();
                }
                catch (Exception ex)
                {
                    Log.Debug("[WorkflowEditor] 노드 종류 raw 실패 — 열거 이름으로 type={Type} code={Code}", n.NodeType, ex.GetType().Name);
                    return n.NodeType.ToString();
                }
            });
            // Example: 35 nodes give the first 30 types joined by commas, followed by ",…+5".
            return string.Join(",", types) + (nodes.Count > 30 ? $",…+{nodes.Count - 30}" : string.Empty);
        }

        private static string DescribeNodeForLog(WorkflowNode n) => WorkflowRunTrace.NodeLabel(n);

        /// 변경을 표시하고 1초 디바운스 뒤 UI 스레드에서 저장한다. 튜토리얼 임시 노드가 있으면 검증만 다시 한다.
        public void ScheduleAutoSave()
        {
            // With a tutorial node present, only validation is refreshed. Nothing is marked dirty
            // and no timer starts.
            if (_tutorialNodeId is not null)
            {
                Revalidate();
                return;
            }
            // Mark dirty first, so that a reload arriving during the wait is skipped.
            IsDirty = true;
            Revalidate();
            // Cancel the previous timer so only the last edit in a burst saves. Example: edits at
            // 0 ms and 600 ms cancel the first wait, and a single save runs at about 1600 ms.
            _autoSaveCts?.Cancel();
            var cts = new CancellationTokenSource();
            _autoSaveCts = cts;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Check again after the wait: SaveIfNeeded may have cancelled this token in
                // between, or a save may already have cleared IsDirty.
                if (cts.IsCancellationRequested || !IsDirty) return;
                // The save runs on the UI thread. The checks are repeated there because the state
                // can change before the posted call runs.
                AutoSaveDebounceTool.InvokeOnUi(() =>
                {
                    if (!cts.IsCancellationRequested && IsDirty) Save();
                });
            });
        }

        /// <summary>
        /// Flushes NodeEditContext's pending text edits before checking IsDirty. If the editor is
        /// dirty, it cancels the debounce and saves at once without a toast. It returns true when
        /// nothing needed saving.
        /// </summary>
        public bool SaveIfNeeded()
        {
            NodeEditContext.FlushPendingTextEdits();
            if (!IsDirty) return true;
            _autoSaveCts?.Cancel();
            return SaveCore(false);
        }

        // MARK: Node position
        public bool CanAddNode(WorkflowNodeType nodeType) => GraphStructureValidatorTool.CanAdd(Nodes, nodeType);

        /// <summary>
        /// Moves a node during a drag with no snapping, undo, dirty mark or GraphChanged.
        /// UpdateNodePosition or EndNodeDrag commits the final position.
        /// </summary>
        public void SetNodePositionLive(string nodeId, double x, double y)
        {
            var node = NodeFor(nodeId);
            if (node is not null) node.Position = new WorkflowPoint(x, y);
        }

        /// <summary>
        /// An unknown id gives (0, 0).
        /// </summary>
        public (double, double) NodePosition(string nodeId)
        {
            var node = NodeFor(nodeId);
            if (node is null) return (0, 0);
            return (node.Position.X, node.Position.Y);
        }

        public void UpdateNodePosition(string nodeId, double x, double y) =>
            UpdateNodePosition(nodeId, new WorkflowPoint(x, y));

        public (double, double) ScreenToModel(PointD screen, double scale, VectorD offset)
        {
            var model = new CanvasTransformTool(scale, offset).ToModel(screen);
            return (model.X, model.Y);
        }

        /// <summary>
        /// Hit test in model space. Slivers are checked first, then nodes from last to first, so
        /// the one drawn on top wins. Parasitic triggers are skipped unless expanded. Example with
        /// half size (64, 48): a node at (200, 100) is hit for x 136 to 264 and y 52 to 148.
        /// </summary>
        public string? NodeIdAt(PointD screen, double scale, VectorD offset, string? expandedNodeId = null)
        {
            var (mx, my) = ScreenToModel(screen, scale, offset);
            var sliverId = SliverIdAt(mx, my, expandedNodeId);
            if (sliverId is not null) return sliverId;
            var (halfWidth, halfHeight) = NodeHitHalfSize;
            for (var i = Nodes.Count - 1; i >= 0; i--)
            {
                var node = Nodes[i];
                if (node.IsParasiticTrigger && node.Id != expandedNodeId) continue;
                if (Math.Abs(mx - node.Position.X) <= halfWidth && Math.Abs(my - node.Position.Y) <= halfHeight)
                    return node.Id;
            }
            return null;
        }

        /// <summary>
        /// Tests each non-expanded parasitic trigger against a rectangle of sliver width and height
        /// centered on NodeDragAnchor. For an attached trigger, that center comes from its host's
        /// position.
        /// </summary>
        private string? SliverIdAt(double mx, double my, string? expandedNodeId)
        {
            for (var i = Nodes.Count - 1; i >= 0; i--)
            {
                var node = Nodes[i];
                if (!node.IsParasiticTrigger || node.Id == expandedNodeId) continue;
                var (cx, cy) = NodeDragAnchor(node.Id);
                if (Math.Abs(mx - cx) <= AutoLayoutTool.AttachedTriggerSliverWidth / 2 &&
                    Math.Abs(my - cy) <= AutoLayoutTool.AttachedTriggerSliverHeight / 2)
                    return node.Id;
            }
            return null;
        }

        /// <summary>
        /// Works in screen space. It builds each edge's path from its anchors and returns the last
        /// connection whose path lies within 8 screen units of the point. Edges with a missing
        /// endpoint node are skipped.
        /// </summary>
        public string? EdgeIdAt(PointD screen, double scale, VectorD offset)
        {
            var transform = new CanvasTransformTool(scale, offset);
            for (var i = Connections.Count - 1; i >= 0; i--)
            {
                var connection = Connections[i];
                var source = NodeFor(connection.FromNodeId);
                var target = NodeFor(connection.ToNodeId);
                if (source is null || target is null) continue;
                var (start, end) = AutoLayoutTool.EdgeAnchors(connection, source, target);
                var startScreen = transform.ToScreen(start);
                var path = CanvasConnectionPath.Build(startScreen, transform.ToScreen(end), scale, CanvasConnectionPath.IsVertical(connection, source, target));
                if (CanvasConnectionPath.DistanceTo(startScreen, path, screen, 24) <= 8)
                    return connection.Id;
            }
            return null;
        }

        /// <summary>
        /// A press on a sliver never starts a port drag. Otherwise a port must be hit under the
        /// point.
        /// </summary>
        public bool TryStartPortDrag(PointD screen, double scale, VectorD offset, string? expandedNodeId = null)
        {
            var (mx, my) = ScreenToModel(screen, scale, offset);
            if (SliverIdAt(mx, my, expandedNodeId) is not null) return false;
            if (HitTestPort(screen, scale, offset) is not { } port) return false;
            StartPortDrag(port, screen);
            return true;
        }

        public void AddNode(string typeKey, double x, double y) =>
            AddNode(typeKey, new WorkflowPoint(x, y));

        /// <summary>
        /// Snaps the drop point. If it collides with another node, ConnectOnCollision wires the
        /// two, and the dragged node moves to the nearest free slot instead. Otherwise it lands on
        /// the snapped point. Both cases push a move undo, mark the node manually positioned and
        /// schedule a save. An unknown id only clears the preview.
        /// </summary>
        public void UpdateNodePosition(string nodeId, WorkflowPoint position)
        {
            var snapped = NodeDropCollisionTool.Snap(position);
            var index = Nodes.FindIndex(n => n.Id == nodeId);
            if (index < 0)
            {
                DragPreviewPosition = null;
                return;
            }
            var collisionTarget = NodeDropCollisionTool.FindCollisionTarget(nodeId, snapped, Nodes);
            var oldPosition = Nodes[index].Position;
            if (collisionTarget is not null)
            {
                // Wiring runs before the position changes and is based on the snapped point, not
                // the final free slot.
                ConnectOnCollision(nodeId, snapped, collisionTarget);
                var placed = AutoLayoutTool.NearestAvailableCompactPosition(snapped, Nodes, nodeId);
                Nodes[index].Position = placed;
                UndoManager.Push(new MoveNodeUndoAction { NodeId = nodeId, OldPosition = oldPosition, NewPosition = placed });
            }
            else
            {
                Nodes[index].Position = snapped;
                UndoManager.Push(new MoveNodeUndoAction { NodeId = nodeId, OldPosition = oldPosition, NewPosition = snapped });
            }
            Nodes[index].ManuallyPositioned = true;
            ScheduleAutoSave();
            DragPreviewPosition = null;
            RaiseGraphChanged();
        }

        /// <summary>
        /// Asks DataSheetModeResolveTool what the collision means, and null means no wiring. When
        /// the result names a data sheet node and a mode, that node's mode is set directly. The
        /// connection is then added with undo.
        /// </summary>
        private void ConnectOnCollision(string draggedId, WorkflowPoint draggedSnapped, WorkflowNode target)
        {
            var dragged = NodeFor(draggedId);
            if (dragged is null) return;
            var wiring = DataSheetModeResolveTool.Resolve(dragged, draggedSnapped, target);
            if (wiring is null) return;
            if (wiring.DataSheetNodeId is { } dataSheetId && wiring.Mode is { } mode)
            {
                var index = Nodes.FindIndex(n => n.Id == dataSheetId);
                if (index >= 0) Nodes[index].Config.DataSheetMode = mode;
            }
            AddConnection(wiring.FromNodeId, wiring.ToNodeId, wiring.FromOutputIndex, wiring.ToInputIndex, wiring.Label, true);
        }

        /// <summary>
        /// Trigger nodes go to EndTriggerDrag so they can attach or detach. All other nodes go
        /// through UpdateNodePosition.
        /// </summary>
        public void EndNodeDrag(string nodeId, double x, double y)
        {
            var position = new WorkflowPoint(x, y);
            var node = NodeFor(nodeId);
            if (node is not null && node.NodeType.Category() == WorkflowNodeCategory.Trigger)
            {
                EndTriggerDrag(nodeId, position);
                return;
            }
            UpdateNodePosition(nodeId, position);
        }

        // MARK: Attached triggers
        public bool IsTriggerSliver(string nodeId) => NodeFor(nodeId)?.IsParasiticTrigger ?? false;

        /// <summary>
        /// For an attached parasitic trigger whose host exists, the anchor is the sliver center
        /// computed from the host, not the trigger's stored position. An unknown id gives (0, 0).
        /// </summary>
        public (double, double) NodeDragAnchor(string nodeId)
        {
            var node = NodeFor(nodeId);
            if (node is null) return (0, 0);
            if (node.IsParasiticTrigger && node.AttachedToNodeId is { } hostId && NodeFor(hostId) is { } host)
            {
                var center = AutoLayoutTool.AttachedTriggerSliverCenter(host.Position);
                return (center.X, center.Y);
            }
            return (node.Position.X, node.Position.Y);
        }

        /// <summary>
        /// Chooses, among nodes that can host a trigger, those whose compact bounds overlap the
        /// snapped point, taking the nearest by squared distance. If there is one, the trigger
        /// attaches to it. Otherwise an attached trigger detaches at the drop point, and a free
        /// trigger just moves. Non-trigger nodes fall back to UpdateNodePosition.
        /// </summary>
        public void EndTriggerDrag(string triggerId, WorkflowPoint position)
        {
            var trigger = NodeFor(triggerId);
            if (trigger is null || trigger.NodeType.Category() != WorkflowNodeCategory.Trigger)
            {
                UpdateNodePosition(triggerId, position);
                return;
            }
            // Snapped and clamped once here, for the host search and for DetachTrigger. A plain
            // move snaps the raw position again inside UpdateNodePosition.
            var snapped = AutoLayoutTool.ClampPosition(AutoLayoutTool.SnapToCompactGrid(position));
            var host = Nodes
                .Where(n => n.Id != triggerId && n.NodeType.CanHostAttachedTrigger() && AutoLayoutTool.CompactBoundariesOverlap(n.Position, snapped))
                .OrderBy(n => NodeDropCollisionTool.DistanceSquared(n.Position, snapped))
                .FirstOrDefault();
            if (host is not null)
            {
                AttachTrigger(triggerId, host.Id);
                return;
            }
            if (trigger.AttachedToNodeId is not null)
            {
                DetachTrigger(triggerId, snapped);
                return;
            }
            UpdateNodePosition(triggerId, position);
        }

        /// <summary>
        /// Replaces the trigger with a clone, so the undo action keeps the old instance. Attaching
        /// turns attach mode on and removes every outgoing connection of the trigger. Moving to a
        /// new host clears the old host's calendar start marker, and the new host may get default
        /// lead minutes.
        /// </summary>
        public void AttachTrigger(string triggerId, string hostId)
        {
            var index = Nodes.FindIndex(n => n.Id == triggerId);
            if (index < 0) return;
            var host = NodeFor(hostId);
            if (host is null || !host.NodeType.CanHostAttachedTrigger())
            {
                Log.Debug("[WorkflowEditor] 트리거 부착 거부 — 부착 허용 호스트 아님 wf={Wf} trigger={Trigger} host={Host}",
                    Workflow.Id, triggerId, host is not null ? DescribeNodeForLog(host) : "(없음)");
                return;
            }
            var oldNode = Nodes[index];
            // Already on this host: nothing changes and no undo entry is pushed.
            if (oldNode.AttachedToNodeId == hostId) return;
            var previousHostId = oldNode.AttachedToNodeId;
            var newNode = NodeEditContext.CloneNode(oldNode);
            newNode.AttachedToNodeId = hostId;
            newNode.Config.TriggerAttachMode = true;
            Nodes[index] = newNode;
            var removed = StripOutgoingFlowEdges(triggerId);
            var actions = new List<IWorkflowUndoAction>
            {
                new UpdateNodeUndoAction { OldNode = oldNode, NewNode = newNode, RemovedConnections = removed },
            };
            // Clears the marker only when the trigger moves from one host to a different one.
            var clearedAction = previousHostId is not null && previousHostId != hostId ? ClearCalendarStartMarkerAction(previousHostId) : null;
            if (clearedAction is not null) actions.Add(clearedAction);
            var leadsAction = ApplyAttachLeads(hostId);
            if (leadsAction is not null) actions.Add(leadsAction);
            // A single action is pushed as it is. Several are wrapped in one CompoundUndoAction,
            // so one undo reverts all of them.
            UndoManager.Push(actions.Count == 1 ? actions[0] : new CompoundUndoAction { Actions = actions });
            Log.Information("[WorkflowEditor] 트리거 부착 wf={Wf} trigger={Trigger} host={Host} 걷어낸 연결={Removed} 옛 호스트 표식 비움={Cleared} 몇 분 전 기본={Defaulted}",
                Workflow.Id, DescribeNodeForLog(newNode), DescribeNodeForLog(host), removed.Count, clearedAction is not null, leadsAction is not null);
            ScheduleAutoSave();
            DragPreviewPosition = null;
            RaiseGraphChanged();
        }

        /// <summary>
        /// Does nothing unless the trigger is attached. With a final position, the trigger lands
        /// snapped, clamped and marked manually positioned; without one it keeps its stored
        /// position. Clearing the old host's start marker is pushed as a separate undo entry.
        /// </summary>
        public void DetachTrigger(string triggerId, WorkflowPoint? finalPosition = null)
        {
            var index = Nodes.FindIndex(n => n.Id == triggerId);
            if (index < 0) return;
            var oldNode = Nodes[index];
            var previousHostId = oldNode.AttachedToNodeId;
            if (previousHostId is null) return;
            var newNode = NodeEditContext.CloneNode(oldNode);
            newNode.AttachedToNodeId = null;
            if (finalPosition is { } position)
            {
                newNode.Position = AutoLayoutTool.ClampPosition(AutoLayoutTool.SnapToCompactGrid(position));
                newNode.ManuallyPositioned = true;
            }
            Nodes[index] = newNode;
            UndoManager.Push(new UpdateNodeUndoAction { OldNode = oldNode, NewNode = newNode });
            var cleared = ClearCalendarStartMarker(previousHostId);
            Log.Information("[WorkflowEditor] 트리거 분리 wf={Wf} trigger={Trigger} 옛 호스트={Host} 시작점 표식 비움={Cleared}",
                Workflow.Id, DescribeNodeForLog(newNode), previousHostId, cleared);
            ScheduleAutoSave();
            DragPreviewPosition = null;
            RaiseGraphChanged();
        }

        /// <summary>
        /// Applies only to trigger nodes. Turning the mode on removes outgoing edges, as
        /// AttachTrigger does. Turning it off also detaches the trigger and clears the old host's
        /// start marker.
        /// </summary>
        public void SetTriggerAttachMode(string triggerId, bool on)
        {
            var index = Nodes.FindIndex(n => n.Id == triggerId);
            if (index < 0 || Nodes[index].NodeType.Category() != WorkflowNodeCategory.Trigger) return;
            var oldNode = Nodes[index];
            // Does nothing when the mode already matches and, for off, the trigger is not
            // attached. Example: mode false but attached to h, with on set to false: the method
            // continues, detaches, and clears h's marker.
            if (oldNode.Config.TriggerAttachMode.GetValueOrDefault() == on && (on || oldNode.AttachedToNodeId is null)) return;
            var previousHostId = on ? null : oldNode.AttachedToNodeId;
            var newNode = NodeEditContext.CloneNode(oldNode);
            newNode.Config.TriggerAttachMode = on;
            if (!on) newNode.AttachedToNodeId = null;
            Nodes[index] = newNode;
            // Only turning the mode on removes connections. Turning it off records an empty list.
            IReadOnlyList<WorkflowConnection> removed = on ? StripOutgoingFlowEdges(triggerId) : Array.Empty<WorkflowConnection>();
            UndoManager.Push(new UpdateNodeUndoAction { OldNode = oldNode, NewNode = newNode, RemovedConnections = removed });
            var cleared = ClearCalendarStartMarker(previousHostId);
            Log.Information("[WorkflowEditor] 트리거 연결 모드 {Mode} wf={Wf} trigger={Trigger} 걷어낸 연결={Removed} 시작점 표식 비움={Cleared}",
                on ? "켬" : "끔", Workflow.Id, DescribeNodeForLog(newNode), removed.Count, cleared);
            ScheduleAutoSave();
            RaiseGraphChanged();
        }

        /// <summary>
        /// Pushes the marker-clearing action as its own undo entry and reports whether anything
        /// changed.
        /// </summary>
        private bool ClearCalendarStartMarker(string? hostId)
        {
            var action = ClearCalendarStartMarkerAction(hostId);
            if (action is null) return false;
            UndoManager.Push(action);
            return true;
        }

        /// <summary>
        /// Only a host for which TriggerAttachTool.HasStartMarker is true changes. Its lead minutes
        /// are set to null on a clone, which then replaces it in the list.
        /// </summary>
        private UpdateNodeUndoAction? ClearCalendarStartMarkerAction(string? hostId)
        {
            if (hostId is null) return null;
            var index = Nodes.FindIndex(n => n.Id == hostId);
            if (index < 0 || !TriggerAttachTool.HasStartMarker(Nodes[index])) return null;
            var oldNode = Nodes[index];
            var newNode = NodeEditContext.CloneNode(oldNode);
            newNode.Config.CalendarTriggerLeadMinutes = null;
            Nodes[index] = newNode;
            return new UpdateNodeUndoAction { OldNode = oldNode, NewNode = newNode };
        }

        /// <summary>
        /// Only calendar action hosts get leads. The value from TriggerAttachTool.LeadsOnAttach is
        /// applied unless it matches the current non-null list element by element. In that case no
        /// action is made.
        /// </summary>
        private UpdateNodeUndoAction? ApplyAttachLeads(string hostId)
        {
            var index = Nodes.FindIndex(n => n.Id == hostId);
            if (index < 0 || Nodes[index].NodeType != WorkflowNodeType.ActionCalendar) return null;
            var oldNode = Nodes[index];
            var leads = TriggerAttachTool.LeadsOnAttach(null, oldNode.Config.CalendarTriggerLeadMinutes);
            var current = oldNode.Config.CalendarTriggerLeadMinutes;
            if (current is not null && current.SequenceEqual(leads)) return null;
            var newNode = NodeEditContext.CloneNode(oldNode);
            newNode.Config.CalendarTriggerLeadMinutes = leads;
            Nodes[index] = newNode;
            return new UpdateNodeUndoAction { OldNode = oldNode, NewNode = newNode };
        }

        /// <summary>
        /// Removes every connection that leaves the node, whatever its output index, and returns
        /// them for the undo action. Returns an empty list when there are none.
        /// </summary>
        private IReadOnlyList<WorkflowConnection> StripOutgoingFlowEdges(string nodeId)
        {
            var outgoing = Connections.Where(c => c.FromNodeId == nodeId).ToList();
            if (outgoing.Count == 0) return outgoing;
            Connections.RemoveAll(c => c.FromNodeId == nodeId);
            return outgoing;
        }

        // MARK: Drag preview
        public void BeginDragPreview(WorkflowPoint position)
        {
            // Clear the drop flag for this new drag, then show the first snapped slot.
            _dropPerformed = false;
            DragPreviewPosition = ToPoint(AutoLayoutTool.SnapToCompactGrid(position));
        }

        public void UpdateDragPreview(WorkflowPoint position)
        {
            // After a drop, later updates are ignored until the next BeginDragPreview.
            if (_dropPerformed) return;
            DragPreviewPosition = ToPoint(AutoLayoutTool.SnapToCompactGrid(position));
        }

        public void ClearDragPreview()
        {
            _dropPerformed = true;
            DragPreviewPosition = null;
        }

        // MARK: Node edit
        public void UpdateNode(WorkflowNode node)
        {
            // Replaces the node with the same id by the given instance. Callers pass a new object,
            // usually a clone, and the old one goes into the undo action. An id that is not on the
            // canvas is logged and the change is dropped.
            var index = Nodes.FindIndex(n => n.Id == node.Id);
            if (index < 0)
            {
                Log.Warning("[WorkflowEditor] 노드 수정 버려짐 — 캔버스에 없는 노드 wf={Wf} node={Node}", Workflow.Id, DescribeNodeForLog(node));
                return;
            }
            var oldNode = Nodes[index];
            Log.Debug("[WorkflowEditor] 노드 수정 wf={Wf} node={Node}", Workflow.Id, DescribeNodeForLog(node));
            Nodes[index] = node;
            UndoManager.Push(new UpdateNodeUndoAction { OldNode = oldNode, NewNode = node });
            ScheduleAutoSave();
            RaiseGraphChanged();
        }

        public bool CanDeleteNode(string nodeId) => GraphStructureValidatorTool.CanDelete(Nodes, nodeId);

        /// <summary>
        /// Checked by GraphStructureValidatorTool.CanDelete first. Removes the node and every
        /// connection that touches it, records both for undo, removes its ModuleCardSizeStore entry
        /// and clears a matching single selection. If the id is absent, connections are still
        /// filtered, but no undo is pushed.
        /// </summary>
        public void DeleteNode(string nodeId)
        {
            if (!CanDeleteNode(nodeId))
            {
                Log.Debug("[WorkflowEditor] 노드 삭제 거부(트리거·종료 보존 규칙) wf={Wf} node={Node}", Workflow.Id, nodeId);
                return;
            }
            var node = Nodes.FirstOrDefault(n => n.Id == nodeId);
            var removed = Connections.Where(c => c.FromNodeId == nodeId || c.ToNodeId == nodeId).ToList();
            Log.Information("[WorkflowEditor] 노드 삭제 wf={Wf} node={Node} 함께 지운 연결 {C}개", Workflow.Id, node is null ? nodeId : DescribeNodeForLog(node), removed.Count);
            Connections.RemoveAll(c => c.FromNodeId == nodeId || c.ToNodeId == nodeId);
            Nodes.RemoveAll(n => n.Id == nodeId);
            if (node is not null)
                UndoManager.Push(new DeleteNodeUndoAction { Node = node, RemovedConnections = removed });
            ModuleCardSizeStore.Remove(ModuleCardSizeStore.Key(Workflow.Id, nodeId));
            if (SelectedNodeId == nodeId) SelectedNodeId = null;
            ScheduleAutoSave();
            RaiseGraphChanged();
        }

        // MARK: Tutorial
        public string? AddTutorialNode(string typeKey, WorkflowPoint near, Action<WorkflowNode>? configure)
        {
            // Only one tutorial node exists at a time, so any earlier one is removed first.
            RemoveTutorialNode();
            if (WorkflowNodeTypeUI.TypeForKey(typeKey) is not { } type) return null;
            // Real edits are saved before the tutorial node appears, because SaveCore skips every
            // save while it exists. The pending timer is then cancelled.
            if (IsDirty) Save();
            _autoSaveCts?.Cancel();
            // Snapped, clamped, then moved to the nearest free compact slot.
            var position = AutoLayoutTool.NearestAvailableCompactPosition(AutoLayoutTool.ClampPosition(AutoLayoutTool.SnapToCompactGrid(near)), Nodes, null);
            var node = WorkflowNodeTypeUI.Create(type, position);
            configure?.Invoke(node);
            // Unlike InsertNode, no undo is pushed and no save is scheduled. RemoveTutorialNode
            // removes the node again.
            _tutorialNodeId = node.Id;
            Nodes.Add(node);
            RaiseGraphChanged();
            Log.Information("[Workflow/튜토리얼] 임시 노드 생성 type={Type} id={Id}", type, node.Id);
            return node.Id;
        }

        /// <summary>
        /// Uses the first available email, or an empty string when there is none, along with the
        /// default calendar id to fill the test settings.
        /// </summary>
        public string? AddTutorialNode(string typeKey, double x, double y)
        {
            var account = AvailableEmails.FirstOrDefault() ?? string.Empty;
            var calendarId = NodeTutorialTestSettings.DefaultCalendarId();
            return AddTutorialNode(typeKey, new WorkflowPoint(x, y), n => NodeTutorialTestSettings.ApplyTestSettings(n, account, calendarId));
        }

        /// <summary>
        /// Also drops any saved page for the node and its connections. It revalidates without
        /// marking the editor dirty.
        /// </summary>
        public void RemoveTutorialNode()
        {
            var id = _tutorialNodeId;
            if (id is null) return;
            _tutorialOriginals.Remove(id);
            Connections.RemoveAll(c => c.FromNodeId == id || c.ToNodeId == id);
            Nodes.RemoveAll(n => n.Id == id);
            ModuleCardSizeStore.Remove(ModuleCardSizeStore.Key(Workflow.Id, id));
            if (SelectedNodeId == id) SelectedNodeId = null;
            _tutorialNodeId = null;
            Revalidate();
            RaiseGraphChanged();
            Log.Information("[Workflow/튜토리얼] 임시 노드 삭제 id={Id}", id);
        }

        /// <summary>
        /// Applies a guide page to a clone and swaps it in, with no undo or save. The first
        /// original is kept for RestoreTutorialPage. Returns false for an unknown node or a page
        /// that was not applied.
        /// </summary>
        public bool ShowTutorialPage(string nodeId, string page)
        {
            var index = Nodes.FindIndex(n => n.Id == nodeId);
            if (index < 0) return false;
            var clone = NodeEditContext.CloneNode(Nodes[index]);
            if (!NodeComponentGuide.ApplyPage(clone, page)) return false;
            _tutorialOriginals.TryAdd(nodeId, Nodes[index]);
            Nodes[index] = clone;
            RaiseGraphChanged();
            return true;
        }

        /// <summary>
        /// The saved original is removed even when the node is no longer on the canvas. In that
        /// case the method returns false.
        /// </summary>
        public bool RestoreTutorialPage(string nodeId)
        {
            if (!_tutorialOriginals.Remove(nodeId, out var original)) return false;
            var index = Nodes.FindIndex(n => n.Id == nodeId);
            if (index < 0) return false;
            Nodes[index] = original;
            RaiseGraphChanged();
            return true;
        }

        // MARK: Selection
        public void SelectNode(string? nodeId)
        {
            // Selecting a node replaces both sets: the node set becomes just this id (or empty for
            // null), and every edge selection is cleared.
            SelectedNodeId = nodeId;
            SelectedNodeIds = nodeId is not null ? new HashSet<string> { nodeId } : new HashSet<string>();
            SelectedEdgeId = null;
            SelectedEdgeIds.Clear();
            RaiseGraphChanged();
        }

        public void SelectEdge(string? edgeId)
        {
            // Works like SelectNode, for edges: the node selection is cleared.
            SelectedEdgeId = edgeId;
            SelectedEdgeIds = edgeId is not null ? new HashSet<string> { edgeId } : new HashSet<string>();
            SelectedNodeId = null;
            SelectedNodeIds.Clear();
            RaiseGraphChanged();
        }

        public void ToggleNodeSelection(string id)
        {
            // The single selection moves into the sets first, so the earlier item stays selected.
            // Add returning false means the id was already present, so it is removed instead.
            AbsorbSingleSelectionIntoSets();
            if (!SelectedNodeIds.Add(id)) SelectedNodeIds.Remove(id);
            RaiseGraphChanged();
        }

        public void ToggleEdgeSelection(string id)
        {
            AbsorbSingleSelectionIntoSets();
            if (!SelectedEdgeIds.Add(id)) SelectedEdgeIds.Remove(id);
            RaiseGraphChanged();
        }

        private void AbsorbSingleSelectionIntoSets()
        {
            if (SelectedNodeId is { } nodeId)
            {
                SelectedNodeIds.Add(nodeId);
                SelectedNodeId = null;
            }
            if (SelectedEdgeId is { } edgeId)
            {
                SelectedEdgeIds.Add(edgeId);
                SelectedEdgeId = null;
            }
        }

        public bool IsNodeSelected(string id) => SelectedNodeId == id || SelectedNodeIds.Contains(id);

        /// <summary>
        /// Clears only the sets. SelectedNodeId and SelectedEdgeId keep their values.
        /// </summary>
        public void ClearMultiSelection()
        {
            SelectedNodeIds.Clear();
            SelectedEdgeIds.Clear();
            RaiseGraphChanged();
        }

        /// <summary>
        /// Selects every node and edge. The first node becomes the primary selection, and the
        /// primary edge is cleared.
        /// </summary>
        public void SelectAllItems()
        {
            SelectedNodeIds = Nodes.Select(n => n.Id).ToHashSet();
            SelectedEdgeIds = Connections.Select(c => c.Id).ToHashSet();
            SelectedNodeId = Nodes.FirstOrDefault()?.Id;
            SelectedEdgeId = null;
            RaiseGraphChanged();
        }

        public bool HasAnySelection =>
            SelectedNodeId is not null || SelectedNodeIds.Count > 0 || SelectedEdgeId is not null || SelectedEdgeIds.Count > 0;

        /// <summary>
        /// Right-clicking inside the current selection keeps it. Otherwise it ends with only
        /// SelectedNodeId set to this node.
        /// </summary>
        public void NarrowSelectionForContextMenu(string nodeId)
        {
            if (SelectedNodeIds.Contains(nodeId) || SelectedNodeId == nodeId) return;
            SelectNode(nodeId);
            ClearMultiSelection();
        }

        /// <summary>
        /// Counts an edge as binding when it enters input 1 or leaves output 1. Unknown ids give
        /// false.
        /// </summary>
        public bool IsBindingEdge(string edgeId)
        {
            var connection = Connections.FirstOrDefault(c => c.Id == edgeId);
            return connection is not null && (connection.ToInputIndex == 1 || connection.FromOutputIndex == 1);
        }

        /// <summary>
        /// Midpoint of the two node positions. Example: (0, 0) and (200, 100) give (100, 50).
        /// Returns null when the edge or either node is missing.
        /// </summary>
        public WorkflowPoint? EdgeInsertPoint(string edgeId)
        {
            var connection = Connections.FirstOrDefault(c => c.Id == edgeId);
            if (connection is null || NodeFor(connection.FromNodeId) is not { } source || NodeFor(connection.ToNodeId) is not { } target)
                return null;
            return new WorkflowPoint((source.Position.X + target.Position.X) / 2, (source.Position.Y + target.Position.Y) / 2);
        }

        public void DeleteConnectionFromMenu(string edgeId)
        {
            DeleteConnection(edgeId);
            if (SelectedEdgeId == edgeId)
            {
                SelectedEdgeId = null;
                RaiseGraphChanged();
            }
        }

        /// <summary>
        /// Replaces the selection with the nodes that intersect the rectangle and the edges whose
        /// midpoint lies inside it. The first node hit becomes the primary selection.
        /// </summary>
        public void SelectNodesAndEdges(RectD modelRect)
        {
            var nodes = NodesIntersecting(modelRect);
            SelectedNodeIds = nodes.Select(n => n.Id).ToHashSet();
            SelectedEdgeIds = EdgesWithMidpointIn(modelRect).ToHashSet();
            SelectedNodeId = nodes.FirstOrDefault()?.Id;
            SelectedEdgeId = null;
            RaiseGraphChanged();
        }

        /// <summary>
        /// Additive variant: starts from copies of the given base sets and adds the hits. The
        /// primary selections stay as they are.
        /// </summary>
        public void SelectNodesAndEdges(RectD modelRect, HashSet<string> baseNodeIds, HashSet<string> baseEdgeIds)
        {
            var nodeIds = NodesIntersecting(modelRect).Select(n => n.Id);
            SelectedNodeIds = new HashSet<string>(baseNodeIds);
            foreach (var id in nodeIds) SelectedNodeIds.Add(id);
            SelectedEdgeIds = new HashSet<string>(baseEdgeIds);
            foreach (var id in EdgesWithMidpointIn(modelRect)) SelectedEdgeIds.Add(id);
            RaiseGraphChanged();
        }

        private List<WorkflowNode> NodesIntersecting(RectD modelRect) =>
            BoxSelectionHitTestTool.NodesIntersecting(modelRect, Nodes);

        private IEnumerable<string> EdgesWithMidpointIn(RectD modelRect) =>
            BoxSelectionHitTestTool.EdgesWithMidpointIn(modelRect, Nodes, Connections);

        // MARK: Group move
        public void MoveSelectedNodes(double dx, double dy)
        {
            // Moves the union of the set and the primary selection by the delta, without snapping.
            // Ids no longer on the canvas are skipped. Nothing is pushed when no node moved.
            var ids = new HashSet<string>(SelectedNodeIds);
            if (SelectedNodeId is { } single) ids.Add(single);
            if (ids.Count == 0) return;
            var movedIds = new List<string>();
            var oldPositions = new List<WorkflowPoint>();
            var newPositions = new List<WorkflowPoint>();
            foreach (var id in ids)
            {
                var index = Nodes.FindIndex(n => n.Id == id);
                if (index < 0) continue;
                var oldPosition = Nodes[index].Position;
                var newPosition = new WorkflowPoint(oldPosition.X + dx, oldPosition.Y + dy);
                Nodes[index].Position = newPosition;
                movedIds.Add(id);
                oldPositions.Add(oldPosition);
                newPositions.Add(newPosition);
            }
            if (movedIds.Count == 0) return;
            UndoManager.Push(new MoveMultipleNodesUndoAction { NodeIds = movedIds, OldPositions = oldPositions, NewPositions = newPositions });
            ScheduleAutoSave();
            RaiseGraphChanged();
        }

        /// <summary>
        /// The first call starts a group only when more than one node is selected and the anchor is
        /// among them. Each update sets start plus total delta. Example: start (100, 50) and delta
        /// (30, -10) give (130, 40), whatever earlier updates did.
        /// </summary>
        public void GroupDragChanged(string anchorId, VectorD modelDelta)
        {
            if (!IsGroupDragging)
            {
                var ids = new HashSet<string>(SelectedNodeIds);
                if (SelectedNodeId is { } single) ids.Add(single);
                if (ids.Count <= 1 || !ids.Contains(anchorId)) return;
                // A selected id missing from Nodes is recorded at zero, and later updates skip it.
                _groupDragStartPositions = ids.ToDictionary(id => id, id => NodeFor(id)?.Position ?? WorkflowPoint.Zero);
                IsGroupDragging = true;
            }
            foreach (var (id, start) in _groupDragStartPositions)
            {
                var index = Nodes.FindIndex(n => n.Id == id);
                if (index >= 0)
                    Nodes[index].Position = new WorkflowPoint(start.X + modelDelta.X, start.Y + modelDelta.Y);
            }
            RaiseGraphChanged();
        }

        /// <summary>
        /// Snaps and clamps each dragged node, marks it manually positioned, and pushes one undo
        /// action from the recorded start points. The drag state is reset even when no node moved.
        /// </summary>
        public void GroupDragEnded()
        {
            if (!IsGroupDragging) return;
            var movedIds = new List<string>();
            var oldPositions = new List<WorkflowPoint>();
            var newPositions = new List<WorkflowPoint>();
            foreach (var (id, start) in _groupDragStartPositions)
            {
                var index = Nodes.FindIndex(n => n.Id == id);
                if (index < 0) continue;
                var snapped = AutoLayoutTool.ClampPosition(AutoLayoutTool.SnapToCompactGrid(Nodes[index].Position));
                Nodes[index].Position = snapped;
                Nodes[index].ManuallyPositioned = true;
                movedIds.Add(id);
                oldPositions.Add(start);
                newPositions.Add(snapped);
            }
            if (movedIds.Count > 0)
            {
                UndoManager.Push(new MoveMultipleNodesUndoAction { NodeIds = movedIds, OldPositions = oldPositions, NewPositions = newPositions });
                ScheduleAutoSave();
            }
            IsGroupDragging = false;
            _groupDragStartPositions = new Dictionary<string, WorkflowPoint>();
            RaiseGraphChanged();
        }

        /// <summary>
        /// Edges are deleted first, each with its own undo entry. DeleteNode then removes only the
        /// connections that still touch a node. Nodes that fail CanDeleteNode stay without a
        /// message.
        /// </summary>
        public void DeleteSelectedItems()
        {
            var edgeIds = new HashSet<string>(SelectedEdgeIds);
            if (SelectedEdgeId is { } edgeId) edgeIds.Add(edgeId);
            foreach (var id in edgeIds) DeleteConnection(id);
            SelectedEdgeId = null;
            SelectedEdgeIds.Clear();
            var nodeIds = new HashSet<string>(SelectedNodeIds);
            if (SelectedNodeId is { } nodeId) nodeIds.Add(nodeId);
            foreach (var id in nodeIds.Where(CanDeleteNode)) DeleteNode(id);
            SelectedNodeIds.Clear();
            RaiseGraphChanged();
        }

        // MARK: Connections
        public void AddConnection(string fromNodeId, string toNodeId, int fromOutputIndex = 0, int toInputIndex = 0, string? label = null, bool pushUndo = true) =>
            AddConnectionValidated(fromNodeId, toNodeId, fromOutputIndex, toInputIndex, label, pushUndo);

        /// <summary>
        /// Every new connection goes through ConnectionAdmissionTool.Evaluate. Connections it
        /// evicts are removed before the accept check, so they are gone whether or not the new one
        /// is added. A rejection shows a duplicate or reason-based message. An accepted connection
        /// is added, may push undo, schedules a save and raises GraphChanged.
        /// </summary>
        private void AddConnectionValidated(string fromNodeId, string toNodeId, int fromOutputIndex, int toInputIndex, string? label, bool pushUndo)
        {
            var source = NodeFor(fromNodeId);
            var target = NodeFor(toNodeId);
            // A missing endpoint is only logged. No rejection message is shown.
            if (source is null || target is null)
            {
                Log.Warning("[WorkflowEditor] 연결 무시 — 캔버스에 없는 노드 wf={Wf} from={From}(있음={HasFrom}) to={To}(있음={HasTo})",
                    Workflow.Id, fromNodeId, source is not null, toNodeId, target is not null);
                return;
            }
            var admission = ConnectionAdmissionTool.Evaluate(source, target, fromOutputIndex, toInputIndex, Connections, TopMainInputIndex, Nodes);
            if (admission.EvictedConnectionIds.Count > 0)
                Connections.RemoveAll(c => admission.EvictedConnectionIds.Contains(c.Id));
            if (!admission.Accepted)
            {
                Log.Information("[WorkflowEditor] 연결 거부 wf={Wf} {From}[out {Out}] → {To}[in {In}] 사유={Reason} 중복={Dup} 축출 {Evicted}개",
                    Workflow.Id, DescribeNodeForLog(source), fromOutputIndex, DescribeNodeForLog(target), toInputIndex, admission.Reason.ToString(), admission.AlreadyExists, admission.EvictedConnectionIds.Count);
                ReportConnectionReject(admission.AlreadyExists ? WFL("wf.connect.reject.duplicate") : RejectMessage(admission.Reason));
                return;
            }
            var connection = new WorkflowConnection
            {
                FromNodeId = fromNodeId,
                ToNodeId = toNodeId,
                FromOutputIndex = fromOutputIndex,
                ToInputIndex = toInputIndex,
                Label = label,
            };
            Connections.Add(connection);
            Log.Information("[WorkflowEditor] 연결 추가 wf={Wf} {From}[out {Out}] → {To}[in {In}] 라벨={Label} 축출 {Evicted}개",
                Workflow.Id, DescribeNodeForLog(source), fromOutputIndex, DescribeNodeForLog(target), toInputIndex, label ?? "-", admission.EvictedConnectionIds.Count);
            // pushUndo is false when the caller records the connection in its own action, as
            // InsertNode does through CreatedConnections.
            if (pushUndo)
                UndoManager.Push(new AddConnectionUndoAction { Connection = connection });
            ScheduleAutoSave();
            RaiseGraphChanged();
        }

        /// <summary>
        /// An unknown id is logged and still schedules a save and raises GraphChanged, but pushes
        /// no undo.
        /// </summary>
        public void DeleteConnection(string connectionId)
        {
            var connection = Connections.FirstOrDefault(c => c.Id == connectionId);
            if (connection is not null)
                Log.Information("[WorkflowEditor] 연결 삭제 wf={Wf} {From}[out {Out}] → {To}[in {In}]",
                    Workflow.Id, connection.FromNodeId, connection.FromOutputIndex, connection.ToNodeId, connection.ToInputIndex);
            else
                Log.Debug("[WorkflowEditor] 연결 삭제 — 이미 없음 wf={Wf} edge={Edge}", Workflow.Id, connectionId);
            Connections.RemoveAll(c => c.Id == connectionId);
            if (connection is not null)
                UndoManager.Push(new DeleteConnectionUndoAction { Connection = connection });
            ScheduleAutoSave();
            RaiseGraphChanged();
        }

        public void RemoveConnection(string connectionId) => DeleteConnection(connectionId);

        // MARK: Port drag
        public void StartPortDrag(WorkflowCanvasPort port, PointD startPoint)
        {
            // Start and end begin at the same point, so the drawn drag line has zero length until
            // the first update.
            IsDraggingConnection = true;
            DragStartPort = port;
            DragStartCanvasPoint = startPoint;
            DragConnectionEndPoint = startPoint;
            DropTargetNodeId = null;
        }

        public void UpdatePortDrag(PointD point, double canvasScale, VectorD canvasOffset)
        {
            DragConnectionEndPoint = point;
            if (DragStartPort is not { } start)
            {
                DropTargetNodeId = null;
                return;
            }
            // Ports on the node the drag started from never count as a drop target.
            if (HitTestPort(point, canvasScale, canvasOffset) is { } hit && hit.NodeId != start.NodeId)
                DropTargetNodeId = hit.NodeId;
            else
                DropTargetNodeId = null;
        }

        public void EndPortDrag(PointD canvasPoint, double canvasScale, VectorD canvasOffset)
        {
            var start = DragStartPort;
            IsDraggingConnection = false;
            // The end port is hit-tested before the state is cleared. With both ports present,
            // TryConnect decides; otherwise the drag simply ends.
            var end = HitTestPort(canvasPoint, canvasScale, canvasOffset);
            DragStartPort = null;
            DragStartCanvasPoint = default;
            DropTargetNodeId = null;
            if (start is { } from && end is { } to)
                TryConnect(from, to);
            RaiseGraphChanged();
        }

        public bool CanConnectPorts(WorkflowCanvasPort a, WorkflowCanvasPort b) => PortPairResolveTool.CanConnect(a, b);

        /// <summary>
        /// Resolves the two ports into source and destination, and a pair that cannot be resolved
        /// gets the generic message. A parasitic trigger as the source creates nothing and shows no
        /// message.
        /// </summary>
        private void DefineConnection(WorkflowCanvasPort a, WorkflowCanvasPort b)
        {
            var pair = PortPairResolveTool.Resolve(a, b, NodeFor);
            if (pair is null)
            {
                ReportConnectionReject(WFL("wf.connect.reject.generic"));
                return;
            }
            var sourceNode = NodeFor(pair.SourceNodeId);
            if (sourceNode is not null && sourceNode.IsParasiticTrigger)
            {
                Log.Debug("[WorkflowEditor] 연결 안 만듦 — 출발이 「다른 노드에 연결」 트리거 wf={Wf} trigger={Trigger}", Workflow.Id, DescribeNodeForLog(sourceNode));
                return;
            }
            AddConnection(pair.SourceNodeId, pair.DestNodeId, pair.FromOutputIndex, pair.ToInputIndex, pair.Label, true);
            // For input 1, data sheet family nodes get a mode: Read on the source and Write on the
            // destination.
            if (pair.ToInputIndex == 1)
            {
                var sourceIndex = Nodes.FindIndex(n => n.Id == pair.SourceNodeId);
                if (sourceIndex >= 0 && Nodes[sourceIndex].IsDataSheetFamily)
                    Nodes[sourceIndex].Config.DataSheetMode = DataSheetMode.Read;
                var destIndex = Nodes.FindIndex(n => n.Id == pair.DestNodeId);
                if (destIndex >= 0 && Nodes[destIndex].IsDataSheetFamily)
                    Nodes[destIndex].Config.DataSheetMode = DataSheetMode.Write;
            }
        }

        /// <summary>
        /// CanConnectPorts checks first, and PortPairRejectMessage chooses the failure text.
        /// </summary>
        private void TryConnect(WorkflowCanvasPort a, WorkflowCanvasPort b)
        {
            if (!CanConnectPorts(a, b))
            {
                ReportConnectionReject(PortPairRejectMessage(a, b));
                return;
            }
            DefineConnection(a, b);
        }

        /// <summary>
        /// Checked in order: same node, then different flow categories; anything else is reported
        /// as the same direction.
        /// </summary>
        private static string PortPairRejectMessage(WorkflowCanvasPort a, WorkflowCanvasPort b)
        {
            if (a.NodeId == b.NodeId) return WFL("wf.connect.reject.sameNode");
            if (PortPairResolveTool.FlowCategory(a.Kind) != PortPairResolveTool.FlowCategory(b.Kind))
                return WFL("wf.connect.reject.channelMismatch");
            return WFL("wf.connect.reject.sameDirection");
        }

        /// <summary>
        /// Reasons not listed here fall back to the generic key.
        /// </summary>
        private static string RejectMessage(ConnectionRejectReason reason) => reason switch
        {
            ConnectionRejectReason.SelfConnection => WFL("wf.connect.reject.sameNode"),
            ConnectionRejectReason.EndNodeHasNoOutput => WFL("wf.connect.reject.endHasNoOutput"),
            ConnectionRejectReason.DbChannelNeedsExactlyOneDataSheet => WFL("wf.connect.reject.dbChannelPair"),
            ConnectionRejectReason.HostNotEligibleForBinding => WFL("wf.connect.reject.hostNotEligible"),
            ConnectionRejectReason.DataSheetNeedsDbChannel => WFL("wf.connect.reject.dataSheetNeedsDbChannel"),
            ConnectionRejectReason.BindingPortNotForMainEdge => WFL("wf.connect.reject.bindingPortNotMain"),
            ConnectionRejectReason.SourceHasNoOutput => WFL("wf.connect.reject.sourceHasNoOutput"),
            ConnectionRejectReason.TargetHasNoInput => WFL("wf.connect.reject.targetHasNoInput"),
            ConnectionRejectReason.BulkMailNeedsComposeUpstream => WFL("wf.connect.reject.bulkMailNeedsCompose"),
            ConnectionRejectReason.BulkMailNeedsMainOutput => WFL("wf.connect.reject.bulkMailNeedsMainOutput"),
            _ => WFL("wf.connect.reject.generic"),
        };

        /// <summary>
        /// Sets the message, then bumps the token, which is the only path that sets either of them.
        /// </summary>
        private void ReportConnectionReject(string message)
        {
            ConnectionRejectMessage = message;
            ConnectionRejectToken++;
        }

        /// <summary>
        /// Every message key in this class passes through here to WorkflowLocalizer.L.
        /// </summary>
        private static string WFL(string key) => WorkflowLocalizer.L(key);

        /// <summary>
        /// Parasitic triggers are left out, so their ports are never hit.
        /// </summary>
        public WorkflowCanvasPort? HitTestPort(PointD localPoint, double scale, VectorD offset) =>
            CanvasPortHitTestTool.HitTest(localPoint, scale, offset, Nodes.Where(n => !n.IsParasiticTrigger).ToList());

        // MARK: Connection point menu
        public void ShowConnectionMenu(string connectionId, PointD position)
        {
            // Clearing the output node makes HandleConnectionPointAction act on this edge.
            SelectedConnectionId = connectionId;
            SelectedNodeIdForOutput = null;
            ConnectionPointPosition = position;
            ShowConnectionPointMenu = true;
        }

        public void ShowOutputMenu(string nodeId, PointD position)
        {
            // Clearing the edge and branch index gives the plain output menu, where actions use
            // output 0.
            SelectedNodeIdForOutput = nodeId;
            SelectedConnectionId = null;
            SelectedBranchOutputIndex = null;
            ConnectionPointPosition = position;
            ShowConnectionPointMenu = true;
        }

        public void ShowBranchOutputMenu(string nodeId, PointD position, int outputIndex)
        {
            SelectedNodeIdForOutput = nodeId;
            SelectedConnectionId = null;
            SelectedBranchOutputIndex = outputIndex;
            ConnectionPointPosition = position;
            ShowConnectionPointMenu = true;
        }

        /// <summary>
        /// Hides the menu and clears every target it could act on.
        /// </summary>
        public void DismissConnectionMenu()
        {
            ShowConnectionPointMenu = false;
            SelectedConnectionId = null;
            SelectedNodeIdForOutput = null;
            SelectedBranchOutputIndex = null;
        }

        /// <summary>
        /// The output node is handled first. AddNode opens the picker to add after it at the chosen
        /// output, and AddBranch opens it in branch mode; other actions do nothing. For an edge,
        /// AddNode inserts, AddBranch branches from its source, and DeleteConnection removes it.
        /// The menu is always dismissed.
        /// </summary>
        public void HandleConnectionPointAction(ConnectionPointAction action)
        {
            if (SelectedNodeIdForOutput is { } outputNodeId)
            {
                var outputIndex = SelectedBranchOutputIndex.GetValueOrDefault();
                switch (action)
                {
                    case ConnectionPointAction.AddNode:
                        ShowNodePickerForNewConnection(outputNodeId, outputIndex);
                        break;
                    case ConnectionPointAction.AddBranch:
                        NodePickerContextValue = new NodePickerContext.AddBranch(outputNodeId);
                        NodePickerPosition = ConnectionPointPosition;
                        ShowNodePicker = true;
                        break;
                }
                DismissConnectionMenu();
                return;
            }
            var connection = Connections.FirstOrDefault(c => c.Id == SelectedConnectionId);
            if (connection is null)
            {
                DismissConnectionMenu();
                return;
            }
            switch (action)
            {
                case ConnectionPointAction.AddNode:
                    ShowNodePickerForInsertion(connection);
                    break;
                case ConnectionPointAction.AddBranch:
                    ShowNodePickerForBranch(connection);
                    break;
                case ConnectionPointAction.DeleteConnection:
                    RemoveConnection(connection.Id);
                    break;
            }
            DismissConnectionMenu();
        }

        // MARK: Node picker
        public void ShowNodePickerForInsertion(WorkflowConnection connection)
        {
            // Each picker opener stores a context. AddNodeFromPicker later uses it for placement
            // and for wiring the new node.
            NodePickerContextValue = new NodePickerContext.InsertBetween(connection.Id);
            NodePickerPosition = ConnectionPointPosition;
            ShowNodePicker = true;
        }

        public void ShowNodePickerForBranch(WorkflowConnection connection)
        {
            NodePickerContextValue = new NodePickerContext.AddBranch(connection.FromNodeId);
            NodePickerPosition = ConnectionPointPosition;
            ShowNodePicker = true;
        }

        public void ShowNodePickerForNewConnection(string fromNodeId, int outputIndex = 0)
        {
            NodePickerContextValue = new NodePickerContext.AddAfterNode(fromNodeId, outputIndex);
            NodePickerPosition = ConnectionPointPosition;
            ShowNodePicker = true;
        }

        public void ShowNodePickerForNewNode(PointD position)
        {
            NodePickerContextValue = new NodePickerContext.AddNew();
            NodePickerPosition = position;
            ShowNodePicker = true;
        }

        /// <summary>
        /// Clearing the context makes a later AddNodeFromPicker use the default placement with no
        /// wiring.
        /// </summary>
        public void DismissNodePicker()
        {
            ShowNodePicker = false;
            NodePickerContextValue = null;
        }

        /// <summary>
        /// Half width and height, in model units, used by NodeIdAt for the node hit box.
        /// </summary>
        public (double, double) NodeHitHalfSize => (64, 48);

        public double NudgeStep => 24;

        public (WorkflowPoint, WorkflowPoint)? EdgeAnchorsFor(WorkflowConnection connection)
        {
            var source = NodeFor(connection.FromNodeId);
            var target = NodeFor(connection.ToNodeId);
            if (source is null || target is null) return null;
            return AutoLayoutTool.EdgeAnchors(connection, source, target);
        }

        /// <summary>
        /// Returns (minX, minY, maxX, maxY) around all nodes with margins of 128 and 96. Example: x
        /// 0 to 400 and y 0 to 200 give (-128, -96, 528, 296). Returns null when there are no
        /// nodes.
        /// </summary>
        public (double, double, double, double)? FitBounds()
        {
            if (Nodes.Count == 0) return null;
            return (Nodes.Min(n => n.Position.X) - 128,
                    Nodes.Min(n => n.Position.Y) - 96,
                    Nodes.Max(n => n.Position.X) + 128,
                    Nodes.Max(n => n.Position.Y) + 96);
        }

        /// <summary>
        /// Unknown keys are ignored.
        /// </summary>
        public void AddNodeFromPicker(string typeKey)
        {
            if (WorkflowNodeTypeUI.TypeForKey(typeKey) is { } type)
                AddNodeFromPicker(type);
        }

        public void AddNode(string typeKey, WorkflowPoint canvasPosition)
        {
            if (WorkflowNodeTypeUI.TypeForKey(typeKey) is { } type)
                AddNode(type, canvasPosition);
        }

        /// <summary>
        /// Placement comes from the picker context when there is one, otherwise from the default
        /// position. It is then moved to the nearest free slot. The context is read before
        /// InsertNode, and DismissNodePicker clears it afterwards.
        /// </summary>
        public void AddNodeFromPicker(WorkflowNodeType type)
        {
            if (!CanAddNode(type)) return;
            var pickerCtx = NodePickerContextValue;
            var position = AutoLayoutTool.NearestAvailableCompactPosition(
                pickerCtx is not null ? CalculatePositionForContext(pickerCtx, type) : CalculateDefaultPosition(type),
                Nodes, null);
            InsertNode(type, position, newNode => pickerCtx is not null ? HandleNodePickerContext(pickerCtx, newNode) : null);
            DismissNodePicker();
        }

        private WorkflowPoint CalculatePositionForContext(NodePickerContext context, WorkflowNodeType nodeType) =>
            LayoutPositionTool.PositionForContext(context, nodeType, Nodes, Connections, FromPoint(NodePickerPosition));

        private WorkflowPoint CalculateDefaultPosition(WorkflowNodeType type) =>
            LayoutPositionTool.DefaultPosition(type, Nodes);

        /// <summary>
        /// Wires the new node according to the context. Only InsertBetween returns the split edge
        /// for the undo record. A branch uses output 0 and input 0, and add-after uses the chosen
        /// output with its branch label. All connections are added without undo, because InsertNode
        /// records them.
        /// </summary>
        private WorkflowConnection? HandleNodePickerContext(NodePickerContext context, WorkflowNode newNode)
        {
            switch (context)
            {
                case NodePickerContext.InsertBetween insert:
                    return InsertNodeBetween(insert.ConnectionId, newNode);
                case NodePickerContext.AddBranch branch:
                    AddConnection(branch.AfterNodeId, newNode.Id, 0, 0, null, false);
                    return null;
                case NodePickerContext.AddAfterNode after:
                    var label = WorkflowBranchLabel.ForOutputIndex(after.OutputIndex);
                    AddConnection(after.NodeId, newNode.Id, after.OutputIndex, 0, label, false);
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Asks EdgeSplitEligibilityTool for a plan. A null plan leaves the edge alone and the new
        /// node unwired. Otherwise the edge is removed, upstream-to-new and new-to-downstream
        /// connections are added, and the removed edge is returned for undo.
        /// </summary>
        private WorkflowConnection? InsertNodeBetween(string connectionId, WorkflowNode newNode)
        {
            var index = Connections.FindIndex(c => c.Id == connectionId);
            if (index < 0) return null;
            var original = Connections[index];
            var plan = EdgeSplitEligibilityTool.Plan(original, NodeFor(original.FromNodeId));
            if (plan is null) return null;
            Connections.RemoveAt(index);
            AddConnection(plan.UpstreamFromNodeId, newNode.Id, plan.UpstreamFromOutputIndex, 0, plan.UpstreamLabel, false);
            AddConnection(newNode.Id, plan.DownstreamToNodeId, 0, plan.DownstreamToInputIndex, null, false);
            return original;
        }

        /// <summary>
        /// Creates the node, runs the wiring callback, and records the new node, new connections
        /// and any split edge in one AddNodeUndoAction. The new node becomes the selection.
        /// </summary>
        private WorkflowNode InsertNode(WorkflowNodeType type, WorkflowPoint position, Func<WorkflowNode, WorkflowConnection?> wire)
        {
            var node = WorkflowNodeTypeUI.Create(type, position);
            // Ids are saved before wiring, so every connection the callback adds is found by
            // difference.
            var connectionIdsBefore = Connections.Select(c => c.Id).ToHashSet();
            Nodes.Add(node);
            var split = wire(node);
            var created = Connections.Where(c => !connectionIdsBefore.Contains(c.Id)).ToList();
            Log.Information("[WorkflowEditor] 노드 추가 wf={Wf} node={Node} 위치=({X},{Y}) 새 연결 {C}개 분할={Split}",
                Workflow.Id, DescribeNodeForLog(node), position.X, position.Y, created.Count, split?.Id ?? "-");
            // Adding this node type also shows a notice toast.
            if (type == WorkflowNodeType.ActionRecipientSuggestion)
                UserNotice.Toast(WFL("wf.notice.recipientSuggestion.aiData"));
            UndoManager.Push(new AddNodeUndoAction { Node = node, CreatedConnections = created, SplitOriginalConnection = split });
            SelectNode(node.Id);
            ScheduleAutoSave();
            RaiseGraphChanged();
            return node;
        }

        /// <summary>
        /// Checked by GraphStructureValidatorTool.CanAdd. Dropping onto an edge splits it.
        /// </summary>
        public void AddNode(WorkflowNodeType type, WorkflowPoint canvasPosition)
        {
            if (!CanAddNode(type))
            {
                Log.Debug("[WorkflowEditor] 노드 추가 거부(트리거·종료 개수 규칙) wf={Wf} type={Type}", Workflow.Id, type.ToString());
                return;
            }
            var snapped = AutoLayoutTool.ClampPosition(AutoLayoutTool.SnapToCompactGrid(canvasPosition));
            // The split target is found from the snapped point, before the node moves to a free
            // slot.
            var matchingConnectionId = DropSplitTargetTool.FindSplitTarget(snapped, Nodes, Connections);
            var position = AutoLayoutTool.NearestAvailableCompactPosition(snapped, Nodes, null);
            InsertNode(type, position, newNode => matchingConnectionId is not null ? InsertNodeBetween(matchingConnectionId, newNode) : null);
        }

        /// <summary>
        /// When NormalizeName returns null, the name stays unchanged, and the log records it as an
        /// empty name. A rename is saved but pushes no undo.
        /// </summary>
        public void UpdateWorkflowName(string name)
        {
            var normalized = WorkflowDefinition.NormalizeName(name);
            if (normalized is null)
            {
                Log.Debug("[WorkflowEditor] 이름 변경 무시 — 빈 이름 wf={Id}", Workflow.Id);
                return;
            }
            name = normalized;
            Log.Information("[WorkflowEditor] 이름 변경 wf={Id} {Old} → {New}", Workflow.Id, LogPrivacy.ShapeTagged(Workflow.Name), LogPrivacy.ShapeTagged(name));
            Workflow.Name = name;
            ScheduleAutoSave();
        }

        public WorkflowNode? NodeFor(string id) => Nodes.FirstOrDefault(n => n.Id == id);

        /// <summary>
        /// Kind is matched against the enum member name, so it must be spelled exactly, for example
        /// "ActionFilter". Only the first match is returned.
        /// </summary>
        public string? FirstNodeIdOfKind(string kind) =>
            Nodes.FirstOrDefault(n => n.NodeType.ToString() == kind)?.Id;

        /// <summary>
        /// Union of two compact card rectangles around the first node of each kind. Returns false,
        /// with all outputs zero, when either node is missing.
        /// </summary>
        public bool TryGetPairBoundsOfKind(string fromKind, string toKind, out double left, out double top, out double right, out double bottom)
        {
            left = top = right = bottom = 0;
            var fromNode = Nodes.FirstOrDefault(n => n.NodeType.ToString() == fromKind);
            var toNode = Nodes.FirstOrDefault(n => n.NodeType.ToString() == toKind);
            if (fromNode is null || toNode is null) return false;
            var halfWidth = NodeCardMetrics.CompactWidth / 2;
            var halfHeight = NodeCardMetrics.CompactHeight / 2;
            left = Math.Min(fromNode.Position.X, toNode.Position.X) - halfWidth;
            right = Math.Max(fromNode.Position.X, toNode.Position.X) + halfWidth;
            top = Math.Min(fromNode.Position.Y, toNode.Position.Y) - halfHeight;
            bottom = Math.Max(fromNode.Position.Y, toNode.Position.Y) + halfHeight;
            return true;
        }

        /// <summary>
        /// Unlike ShowTutorialPage, this goes through UpdateNode, so it is undoable and schedules a
        /// save, or only revalidates while a tutorial node exists.
        /// </summary>
        public void ApplyTutorialConfig(string nodeId, Action<WorkflowNodeConfig> mutate)
        {
            var node = NodeFor(nodeId);
            if (node is null) return;
            var clone = NodeEditContext.CloneNode(node);
            mutate(clone.Config);
            UpdateNode(clone);
        }

        // MARK: Merge
        public bool ShowsMergeBadge(string nodeId)
        {
            // Shown for action nodes other than the two data sheet types that have two or more
            // connections into input 0. Example: three edges into input 0 show it; one edge into 0
            // and one into 1 do not.
            var node = NodeFor(nodeId);
            if (node is null) return false;
            if (node.NodeType.Category() != WorkflowNodeCategory.Action) return false;
            if (node.NodeType is WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionBindingDataSheet) return false;
            return Connections.Count(c => c.ToNodeId == nodeId && c.ToInputIndex == 0) >= 2;
        }

        /// <summary>
        /// Falls back to a fixed color when the node is missing or ColorHex gives null.
        /// </summary>
        public string MergeAccentHex(string nodeId) =>
            (NodeFor(nodeId) is { } node ? WorkflowNodeTypeUI.ColorHex(node.NodeType) : null) ?? "#007AFF";

        public string MergeModeTitle => WorkflowLocalizer.L("wf.module.mergeMode");

        /// <summary>
        /// Always two options in a fixed order. An unset mode counts as WaitAll, so WaitAll is
        /// checked by default. Each option's action calls SetMergeMode.
        /// </summary>
        public IReadOnlyList<NodeOption> MergeModeOptions(string nodeId)
        {
            var node = NodeFor(nodeId);
            if (node is null) return Array.Empty<NodeOption>();
            var current = node.Config.MergeMode.GetValueOrDefault(MergeMode.WaitAll);
            var accent = MergeAccentHex(nodeId);
            return new[] { MergeMode.EachArrival, MergeMode.WaitAll }
                .Select(m => new NodeOption(
                    m.ToString(),
                    WorkflowConfigEnumUI.DisplayName(m),
                    current == m ? "checkmark.circle.fill" : "circle",
                    WorkflowConfigEnumUI.Description(m),
                    accent,
                    current == m,
                    () => SetMergeMode(nodeId, m)))
                .ToList();
        }

        /// <summary>
        /// Dragging the badge starts a connection drag from the node's main input 0.
        /// </summary>
        public bool TryStartMergeBadgeDrag(string nodeId, PointD screen)
        {
            if (!ShowsMergeBadge(nodeId)) return false;
            StartPortDrag(new WorkflowCanvasPort(nodeId, WorkflowPortKind.MainInput, 0), screen);
            return true;
        }

        /// <summary>
        /// Choosing the current mode does nothing. Otherwise the change goes through UpdateNode as
        /// an undoable edit.
        /// </summary>
        private void SetMergeMode(string nodeId, MergeMode mode)
        {
            var node = NodeFor(nodeId);
            if (node is null) return;
            if (node.Config.MergeMode == mode) return;
            var clone = NodeEditContext.CloneNode(node);
            clone.Config.MergeMode = mode;
            UpdateNode(clone);
            Log.Information("[WorkflowEditor] 합류 방식 → {Mode} wf={Wf} node={Node}", mode, Workflow.Id, DescribeNodeForLog(node));
        }

        // MARK: Expanded port dots
        public IReadOnlyList<ExpandedPortDot> ExpandedPortDots(string nodeId)
        {
            // Triggers get one output unless parasitic, and end nodes get one input. Data sheet
            // nodes get a single top dot. Other nodes get an input unless the merge badge replaces
            // it, one output or the filter's two outputs, and top and bottom aux dots on eligible
            // hosts except four listed types.
            var node = NodeFor(nodeId);
            if (node is null) return Array.Empty<ExpandedPortDot>();
            var hex = WorkflowNodeTypeUI.ColorHex(node.NodeType);
            var dots = new List<ExpandedPortDot>();
            switch (node.NodeType.Category())
            {
                case WorkflowNodeCategory.Trigger:
                    if (!node.IsParasiticTrigger)
                        dots.Add(new ExpandedPortDot(DotOut, ExpandedPortEdge.Right, null, ExpandedPortLook.Flow, hex, true, false));
                    break;
                case WorkflowNodeCategory.End:
                    dots.Add(new ExpandedPortDot(DotIn, ExpandedPortEdge.Left, null, ExpandedPortLook.Flow, hex, false, true));
                    break;
                default:
                    if (node.IsDataSheetFamily)
                    {
                        // The top dot looks connected when the node has an outgoing edge on output
                        // 1, or one that ends in input 1 or 2.
                        var linked = Connections.Any(c => c.FromNodeId == node.Id && (c.FromOutputIndex == 1 || c.ToInputIndex == 2 || c.ToInputIndex == 1));
                        dots.Add(new ExpandedPortDot(DotDataSheetTop, ExpandedPortEdge.Top, null, linked ? ExpandedPortLook.DataSheetConnected : ExpandedPortLook.DataSheet, hex, false, false));
                    }
                    else
                    {
                        if (node.NodeType.InputCount() > 0 && !ShowsMergeBadge(nodeId))
                            dots.Add(new ExpandedPortDot(DotIn, ExpandedPortEdge.Left, null, ExpandedPortLook.Flow, hex, false, true));
                        if (node.NodeType.OutputCount() > 0)
                        {
                            if (node.NodeType == WorkflowNodeType.ActionFilter)
                            {
                                dots.Add(new ExpandedPortDot(DotOutTrue, ExpandedPortEdge.Right, LayoutGridTool.FilterOutputBottomOffset(0), ExpandedPortLook.Flow, FilterPassPortHex, true, false));
                                dots.Add(new ExpandedPortDot(DotOutFalse, ExpandedPortEdge.Right, LayoutGridTool.FilterOutputBottomOffset(1), ExpandedPortLook.Flow, FilterFailPortHex, true, false));
                            }
                            else
                            {
                                dots.Add(new ExpandedPortDot(DotOut, ExpandedPortEdge.Right, null, ExpandedPortLook.Flow, hex, true, false));
                            }
                        }
                        var hasAuxPorts = node.IsHostEligibleForAuxBindingPorts
                            && node.NodeType is not (WorkflowNodeType.ActionRecipientSuggestion or WorkflowNodeType.ActionCalendar
                                or WorkflowNodeType.ActionAlarm or WorkflowNodeType.ActionBulkMail);
                        if (hasAuxPorts)
                        {
                            dots.Add(new ExpandedPortDot(DotDbTop, ExpandedPortEdge.Top, null, ExpandedPortLook.Aux, DbInputPortHex, false, false));
                            dots.Add(new ExpandedPortDot(DotDbBottom, ExpandedPortEdge.Bottom, null, ExpandedPortLook.Aux, DbOutputPortHex, false, false));
                        }
                    }
                    break;
            }
            return dots;
        }

        /// <summary>
        /// The plain output and the filter's true output both map to main output 0, and the false
        /// output maps to 1. The data sheet top dot and the aux top dot map to DbOutput, and the
        /// bottom aux dot maps to DbInput.
        /// </summary>
        private static WorkflowCanvasPort? PortOfDot(string nodeId, string key) => key switch
        {
            DotIn => new WorkflowCanvasPort(nodeId, WorkflowPortKind.MainInput, 0),
            DotOut or DotOutTrue => new WorkflowCanvasPort(nodeId, WorkflowPortKind.MainOutput, 0),
            DotOutFalse => new WorkflowCanvasPort(nodeId, WorkflowPortKind.MainOutput, 1),
            DotDbTop or DotDataSheetTop => new WorkflowCanvasPort(nodeId, WorkflowPortKind.DbOutput, 0),
            DotDbBottom => new WorkflowCanvasPort(nodeId, WorkflowPortKind.DbInput, 0),
            _ => null,
        };

        public bool TryStartExpandedPortDrag(string nodeId, string key, PointD screen)
        {
            // The key must be among the node's current dots, so a dot that is not shown cannot
            // start a drag.
            if (!ExpandedPortDots(nodeId).Any(d => d.Key == key) || PortOfDot(nodeId, key) is not { } port)
                return false;
            StartPortDrag(port, screen);
            return true;
        }

        /// <summary>
        /// Only dots flagged to open the output menu respond. DotOut opens the plain menu. The
        /// filter dots open the branch menu with index 1 for the false dot and 0 for the true dot.
        /// </summary>
        public bool TapExpandedPort(string nodeId, string key, PointD screen)
        {
            var dot = ExpandedPortDots(nodeId).FirstOrDefault(d => d.Key == key);
            if (dot is null || !dot.OpensOutputMenu) return false;
            if (key == DotOut)
                ShowOutputMenu(nodeId, screen);
            else
                ShowBranchOutputMenu(nodeId, screen, key == DotOutFalse ? 1 : 0);
            return true;
        }

        public IReadOnlyList<ConnectionPointMenuItem> ConnectionPointMenuItems()
        {
            // Edge menus offer add and delete, and output menus offer add and branch.
            var actions = SelectedConnectionId is not null
                ? new[] { ConnectionPointAction.AddNode, ConnectionPointAction.DeleteConnection }
                : new[] { ConnectionPointAction.AddNode, ConnectionPointAction.AddBranch };
            var lastDestructive = actions[^1] == ConnectionPointAction.DeleteConnection;
            return actions.Select((action, i) =>
            {
                var title = action switch
                {
                    ConnectionPointAction.AddNode => WFL("wf.connectionPointAction.addNode"),
                    ConnectionPointAction.AddBranch => WFL("wf.connectionPointAction.addBranch"),
                    _ => WFL("wf.connectionPointAction.deleteConnection"),
                };
                var icon = action switch
                {
                    ConnectionPointAction.AddNode => "plus.circle",
                    ConnectionPointAction.AddBranch => "arrow.triangle.branch",
                    _ => "trash",
                };
                var isDestructive = action == ConnectionPointAction.DeleteConnection;
                // The fifth argument is true only for the delete entry of the edge menu: a
                // destructive item after the first position when the last item is destructive.
                return new ConnectionPointMenuItem(title, icon, isDestructive, i > 0 && lastDestructive && isDestructive, action);
            }).ToList();
        }

        public string PaletteTitle => WFL(ShowNodePicker ? "wf.editorView.selectNode" : "wf.editorView.node");

        /// <summary>
        /// True only while a connection drag started from exactly this dot's port. The plain and
        /// true output dots map to the same port, so both report true for such a drag.
        /// </summary>
        public bool IsDraggingFromExpandedPort(string nodeId, string key) =>
            IsDraggingConnection
            && DragStartPort is { } start
            && PortOfDot(nodeId, key) is { } port
            && start == port;

        public bool HasNode(string id) => NodeFor(id) is not null;

        /// <summary>
        /// Unknown ids and unlisted types give "generic".
        /// </summary>
        public string ModuleKindOf(string nodeId) => NodeFor(nodeId)?.NodeType switch
        {
            WorkflowNodeType.TriggerEmailAddress or WorkflowNodeType.TriggerOrganization or WorkflowNodeType.TriggerAIInbox
                or WorkflowNodeType.TriggerSchedule or WorkflowNodeType.TriggerManual => "trigger",
            WorkflowNodeType.EndSimple or WorkflowNodeType.EndDrafting or WorkflowNodeType.EndAIProposal
                or WorkflowNodeType.EndNoAction => "end",
            WorkflowNodeType.ActionFilter => "filter",
            WorkflowNodeType.ActionRecipientSuggestion => "recipient",
            WorkflowNodeType.ActionCalendar => "calendar",
            WorkflowNodeType.ActionAPIRequest => "api",
            WorkflowNodeType.ActionComposeMail => "compose",
            WorkflowNodeType.ActionWebCrawl => "webcrawl",
            WorkflowNodeType.ActionCalendarPropose => "calendarCommit",
            WorkflowNodeType.ActionAlarm => "alarm",
            WorkflowNodeType.ActionBulkMail => "bulkMail",
            WorkflowNodeType.ActionMailSummary => "mailSummary",
            WorkflowNodeType.ActionMailClassify => "mailClassify",
            WorkflowNodeType.ActionMailAggregate => "mailAggregate",
            WorkflowNodeType.ActionMailQuery => "mailQuery",
            WorkflowNodeType.ActionFile => "file",
            WorkflowNodeType.ActionDocument => "document",
            WorkflowNodeType.ActionMailEdit => "mailEdit",
            WorkflowNodeType.ActionHumanApproval => "humanApproval",
            WorkflowNodeType.ActionAttachment => "attachment",
            WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet
                or WorkflowNodeType.ActionBindingDataSheet => "dataSheet",
            _ => "generic",
        };

        /// <summary>
        /// BodyTokenInsertTool.Resolve chooses the target node from the selection and its prompt
        /// text. The new prompt is written directly on the node with no undo action. When the
        /// target is selected, SelectNode raises GraphChanged itself.
        /// </summary>
        public void InsertDataPlaceholder(string placeholder)
        {
            if (string.IsNullOrEmpty(placeholder)) return;
            var target = BodyTokenInsertTool.Resolve(SelectedNodeId, Nodes, placeholder, n => n.Config.AiPrompt);
            if (target is null) return;
            var node = NodeFor(target.NodeId);
            if (node is null) return;
            node.Config.AiPrompt = target.NewText;
            ScheduleAutoSave();
            if (target.SelectAfterInsert)
            {
                SelectNode(target.NodeId);
                return;
            }
            RaiseGraphChanged();
        }

        // MARK: Undo/Redo
        public void Undo()
        {
            // Node and connection counts are logged before undoing. Validation and the redraw
            // follow.
            Log.Information("[WorkflowEditor] 되돌리기 wf={Wf} 노드 {N}개 연결 {C}개(전)", Workflow.Id, Nodes.Count, Connections.Count);
            UndoManager.Undo(this);
            Revalidate();
            RaiseGraphChanged();
        }

        public void Redo()
        {
            Log.Information("[WorkflowEditor] 다시 실행 wf={Wf} 노드 {N}개 연결 {C}개(전)", Workflow.Id, Nodes.Count, Connections.Count);
            UndoManager.Redo(this);
            Revalidate();
            RaiseGraphChanged();
        }

        private static PointD ToPoint(WorkflowPoint p) => new(p.X, p.Y);

        private static WorkflowPoint FromPoint(PointD p) => new(p.X, p.Y);

        /// <summary>
        /// Row shape for the issue list. The symbol and brush key depend only on IsError, so
        /// warnings and any other severity that is not an error look the same.
        /// </summary>
        public sealed record ValidationRow(
            string? NodeId,
            string NodeName,
            string Message,
            bool IsError,
            bool IsSelectedNode = false)
        {
            public string SeveritySymbol => IsError ? "xmark.circle.fill" : "exclamationmark.circle.fill";
            public string SeverityBrushKey => IsError ? "LanreraCriticalBrush" : "LanreraWarningBrush";
        }
    }
}
