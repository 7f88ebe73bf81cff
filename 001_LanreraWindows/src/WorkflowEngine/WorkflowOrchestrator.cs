/*
 * Runs one workflow graph for one trigger email. Checks happen up front, then the run registers a
 * linked cancellation source and an active-run entry, and walks the graph from the trigger (or the
 * host it is attached to) by recursive ExecuteNodeAsync calls. Each NodeExecutionResult picks the
 * next step: continue, branch, fan out, iterate rows, loop, suspend for approval, or stop. Fan-out
 * paths and loop passes run on isolated context copies whose logs, outputs, global additions and
 * outcomes are merged back, and wait-all merge nodes run once after every path returns. All state
 * is keyed by run ID, and a logout generation counter makes runs that enter after a logout start
 * already cancelled.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Lanrera.Windows.AppStatus.Trace;
using Lanrera.Windows.WorkflowEngine.Config;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Store;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Views.Workflow.Model;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine;

/// <summary>
/// Orchestrates workflow execution: node graph traversal, fan-out (parallel paths),
/// fan-in (merge), and placeholder override between nodes.
/// 지원 범위: 선형 체인 + 명시적 분기(Filter/Router) + 팬아웃(다중 액션 병렬).
/// 합류점은 wait_all / 첫 완료 1회 / 마지막 완료 1회 중 선택.
/// 폐지된 노드 타입은 명확한 에러로 실패.
/// </summary>
public sealed class WorkflowOrchestrator
{
    /// <summary>워크플로 1건 하드 타임아웃 기본값(초).</summary>
    public const int DefaultWorkflowTimeoutSeconds = 600;

    /// <summary>
    /// Maps node types to executors. A type with no executor makes ExecuteSingleNodeAsync and
    /// ExecuteSatelliteDataSheetNodeAsync throw ExecutorNotFound, and the condition loop also needs
    /// the executor for its node to be a FilterExecutor.
    /// </summary>
    private readonly NodeExecutorRegistry _registry;
    /// <summary>
    /// Every collaborator from here down to _linkCheck is optional. Each use is guarded by ?. or a
    /// null check, so an orchestrator built with only a registry still runs, just without events,
    /// checkpoints, saved logs, stats, metrics, data preloading, sheet column checks or link
    /// checks.
    /// </summary>
    private readonly EventBus? _bus;
    private readonly WorkflowCheckpointManager? _checkpoints;
    private readonly WorkflowExecutionLog? _executionLog;
    private readonly WorkflowMetrics? _metrics;
    private readonly WorkflowDataNodeLoader? _dataNodeLoader;
    private readonly WorkflowPersistenceController? _persistence;
    /// <summary>
    /// Called with (workflow Id, sheet Id, token) and returns that sheet's column names or null;
    /// when the delegate itself is null, placeholder validation gets no sheet columns at all.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<IReadOnlyList<string>?>>? _loadSheetColumns;
    /// <summary>
    /// Supplies SheetLoadable to the pre-run link scan and is handed on to RaiseAndShowAlarm; null
    /// skips the pre-run link check entirely.
    /// </summary>
    private readonly Lanrera.Windows.WorkflowEngine.Core.LinkIntegrityTool.LinkCheckHooks? _linkCheck;
    // 로그아웃 세대 — 드레인 기다리는 동안 새 실행이 몰래 시작하면 그 계정의 콘텐츠로 돈다(고리 D).
    private int _logoutGeneration;

    // 갈래/반복 본문 안에서 건너뛴 반복을 노드 결과 줄에 싣는 경고 키.
    internal const string LoopInsideBranchSkippedKey = "wf.datasheet.loopInsideBranchSkipped";
    /// <summary>
    /// The other key is used only when a fan-out path meets a ForEachRow result; this one is used
    /// when a fan-out path or a loop body meets a nested Loop result.
    /// </summary>
    internal const string NestedFilterLoopSkippedKey = "wf.filter.nestedLoopSkipped";

    // 실행 중인 워크플로우: runId → context (validation)
    private readonly ConcurrentDictionary<string, WorkflowExecutionContext> _activeRuns = new();

    // 실행별 추적 span — 승인 대기 때 여정 출처를 맡기는 데 쓴다.
    private readonly ConcurrentDictionary<string, AppStatus.Trace.TraceScope> _runSpans = new();

    // 지금 실행 중인 1회 실행(수동·예약), key = 워크플로우 ID — 중복 실행 차단용.
    private readonly ConcurrentDictionary<string, byte> _manualRunningWorkflowIds = new();

    // 실행별 연동 취소 손잡이(고리 A) — runId → CTS.
    // ClearAllForLogout/CancelRun 이 남의 CTS 를 못 닿아 예약 실행 등이 취소 안 되던 틈을 막는다.
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _runCancellations = new();

    /// <summary>
    /// Only stores the collaborators; no validation of arguments happens here, and a null registry
    /// would fail only at the first executor lookup.
    /// </summary>
    public WorkflowOrchestrator(
        NodeExecutorRegistry registry,
        EventBus? bus = null,
        WorkflowCheckpointManager? checkpoints = null,
        WorkflowExecutionLog? executionLog = null,
        WorkflowMetrics? metrics = null,
        WorkflowDataNodeLoader? dataNodeLoader = null,
        WorkflowPersistenceController? persistence = null,
        Func<string, string, CancellationToken, Task<IReadOnlyList<string>?>>? loadSheetColumns = null,
        Lanrera.Windows.WorkflowEngine.Core.LinkIntegrityTool.LinkCheckHooks? linkCheck = null)
    {
        _registry = registry;
        _bus = bus;
        _checkpoints = checkpoints;
        _executionLog = executionLog;
        _metrics = metrics;
        _dataNodeLoader = dataNodeLoader;
        _persistence = persistence;
        _loadSheetColumns = loadSheetColumns;
        _linkCheck = linkCheck;

        // WorkflowCheckpointManager 가 주입되면 미완료 실행 체크포인트를 자동 복구
        if (_checkpoints != null)
        {
            // Fire-and-forget: RestoreStateAsync yields before doing any work, so the constructor
            // returns first, and its own catch logs every failure, so the discarded task does not
            // end faulted.
            _ = RestoreStateAsync();
        }
    }

    // MARK: - Public API

    /// <summary>현재 돌고 있는 실행 건수.</summary>
    public int ActiveRunCount => _activeRuns.Count;

    /// <summary>지금 실행이 걸린 노드 Id 들(중복 제거, Ordinal).
    /// 팬아웃 갈래/행별 반복의 본체 노드는 격리 컨텍스트의 로그에 들어가 여기 안 보인다.</summary>
    public IReadOnlyCollection<string> CurrentlyRunningNodeIds()
    {
        // Ordinal set, so the same node ID running in two different runs is reported once.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ctx in _activeRuns.Values)
        {
            // Entries in a group keep log order, so Last() is the node's newest attempt; a node
            // that failed once and is being retried still counts, because its latest entry is
            // Running.
            foreach (var group in ctx.ExecutionLog.GroupBy(e => e.NodeId))
            {
                // Entries with no node ID cannot be named, so they are skipped rather than added
                // as an empty ID.
                if (string.IsNullOrEmpty(group.Key)) continue;
                // 노드별 마지막 시도가 아직 실행 중일 때만 센다.
                if (group.Last().Result == NodeExecutionEntry.EntryResult.Running) ids.Add(group.Key);
            }
        }
        return ids;
    }

    /// <summary>도는 실행 한 건 사진 — 어떤 실행이·무슨 노드에서·언제부터.</summary>
    public IReadOnlyList<ActiveRunInfo> ActiveRunsSnapshot()
    {
        // Built fresh on every call; the caller gets a detached list, not a view of the live
        // dictionary.
        var list = new List<ActiveRunInfo>();
        // ToArray copies the concurrent dictionary first, so runs added or removed while this loop
        // runs do not disturb it.
        foreach (var (runId, ctx) in _activeRuns.ToArray())
        {
            NodeExecutionEntry? current = null;
            var steps = 0;
            try
            {
                // steps counts nodes whose newest entry is Running, and current becomes the one
                // with the latest StartedAt; ties go to the later group because of >=. Example: A
                // running since 10:00:01 and B since 10:00:03 gives steps 2 and current B.
                foreach (var group in ctx.ExecutionLog.GroupBy(e => e.NodeId))
                {
                    var last = group.Last();
                    if (last.Result != NodeExecutionEntry.EntryResult.Running) continue;
                    steps++;
                    if (current == null || last.StartedAt >= current.StartedAt) current = last;
                }
            }
            catch (Exception ex)
            {
                // If reading the log throws, the run is still listed, with null node fields and
                // whatever step count had been reached before the failure.
                Log.Debug("[워크플로] 실행 사진 — run {Run} 기록을 못 읽어 노드 없이 넣음: {Error}",
                    WorkflowRunTrace.RunShort(runId), ex.GetType().Name);
            }

            // An empty trigger email ID is reported as null, and a mail shape that cannot be built
            // is reported as null, so one bad run never drops out of the snapshot.
            list.Add(new ActiveRunInfo(
                runId, ctx.Workflow.Id,
                current?.NodeType.RawValue(), current?.NodeId,
                steps, ctx.StartedAt, ctx.TriggerSource,
                string.IsNullOrEmpty(ctx.TriggerEmail.Id) ? null : ctx.TriggerEmail.Id,
                TriggerMailShapeOf(runId, ctx.TriggerEmailForDiagnostics())));
        }
        return list;
    }

    // 트리거 메일 생김새 사진 — 만들지 못하면 칸을 비운다.
    private static TriggerMailShape? TriggerMailShapeOf(string runId, EmailEntitySnapshot mail)
    {
        // Kept in its own try so a mail that cannot be described costs only the trigger_mail
        // field, not the whole snapshot.
        try { return WorkflowRunTrace.MailShape(mail); }
        catch (Exception ex)
        {
            Log.Debug("[워크플로] 실행 사진 — run {Run} 트리거 메일 생김새를 못 만듦: {Error}(trigger_mail 칸 비움)",
                WorkflowRunTrace.RunShort(runId), ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Rejections come first, in order: retired nodes, structural validation, then placeholder
    /// validation. Only after all three pass does it create the context, register cancellation, add
    /// the active-run entry, run the link check and start the timed run. Failures raised inside the
    /// run come back as WorkflowRunResult.Failure rather than being thrown.
    /// </summary>
    public async Task<WorkflowRunResult> ExecuteAsync(
        WorkflowDefinition workflow,
        EmailEntitySnapshot triggerEmail,
        string triggerSource = "unknown",
        CancellationToken ct = default,
        IReadOnlyDictionary<string, WorkflowDataValue>? initialGlobals = null)
    {
        // 거절된 실행도 추적 하나 — span 없이 돌리면 유령 추적으로 잡힌다.
        using var runSpan = BeginRunSpan("workflow.run", workflow, triggerSource);
        // 취소(로그아웃 경로) 확인 지점 — 진입 시점의 로그아웃 세대.
        var gen0 = Volatile.Read(ref _logoutGeneration);
        // Kept because ct is replaced by the linked run token further down; comparing the two
        // after a failure tells a logout or CancelRun apart from cancellation by the caller.
        var ct0 = ct; // 바깥 토큰 — 로그아웃 취소와 바깥 취소를 가른다

        // validation
        // 폐지된 노드 종류는 레지스트리 초기화에서 등록이 막혀 있어, 폐지 판정을 별도로 한다.
        if (workflow.Nodes.FirstOrDefault(n => n.NodeType.IsRetired()) is { } retired)
        {
            // Only the first retired node is reported, even when several are present.
            runSpan?.Fail("retired_node");
            Serilog.Log.Warning("[WorkflowEngine] 지원이 끝난 노드가 있어 실행 거절: wf={Id} name={Name} node={Node} trigger_source={Src}",
                workflow.Id, Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(workflow.Name), WorkflowRunTrace.NodeLabel(retired), triggerSource);
            // The rejection still builds a full context with a fresh run ID, so it shows up in the
            // saved execution log, stats, metrics and completion event like a real run. It never
            // enters the active-run list or the cancellation map.
            var error = WorkflowExecutionException.InvalidConfiguration(
                retired.Id, Lanrera.Windows.Views.Workflow.SettingsPanels.WorkflowLocalizer.L("wf.nodeRetired.runError"));
            var runId0 = Guid.NewGuid().ToString();
            var ctx0 = new WorkflowExecutionContext(runId0, workflow, triggerEmail, workflow.Permissions ?? WorkflowPermissions.Standard,
                triggerSource);
            ctx0.MarkFailed(error);
            _executionLog?.SaveLog(ctx0);
            await RecordPreflightFailureAsync(workflow);
            _metrics?.RecordRun(ctx0);
            await NotifyExecutionCompletedAsync(ctx0);
            // Preflight rejections put a reason token in the first slot of Failure, where
            // completed and failed runs put the run ID.
            return new WorkflowRunResult.Failure("retired_node", error);
        }

        // Unlike the other two preflight rejections, this one builds no context: nothing goes to
        // the execution log, metrics or completion event, and only stats and log lines record it.
        var validationErrors = WorkflowValidator.Errors(workflow);
        if (validationErrors.Count > 0)
        {
            runSpan?.Fail("validation_failed");
            var messages = string.Join("\n", validationErrors.Select(FormatIssue));
            Serilog.Log.Warning("[WorkflowEngine] 유효성 검증 실패 ({Count}건): wf={Id} name={Name} — {Codes}",
                validationErrors.Count, workflow.Id, Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(workflow.Name), IssueCodesForLog(workflow, validationErrors));
            LogIssueDetail("유효성 검증 실패", workflow, messages);
            LogRunSnapshot("검증 실패", workflow, triggerEmail, "-", triggerSource, initialGlobals);
            await RecordPreflightFailureAsync(workflow); // 검증 실패 — 1회
            // The error is attributed to the first issue's node, or to the workflow ID when that
            // issue has no node; the message carries every issue, one per line.
            return new WorkflowRunResult.Failure(
                "validation_failed",
                WorkflowExecutionException.InvalidConfiguration(
                    validationErrors[0].NodeId ?? workflow.Id,
                    $"워크플로우 검증 실패:\n{messages}"));
        }

        // Placeholder 검증 — 참조된 데이터 토큰을 런타임 컨텍스트로 해석 전수 검증
        var sheetColumns = await LoadDataSheetColumnsForValidationAsync(workflow, ct);
        // Resolves every referenced token against the trigger email and the loaded sheet columns;
        // sheetColumns is null when no column loader was given or no DataSheet node names a sheet.
        var placeholderIssues = WorkflowPlaceholderValidator.Validate(workflow, triggerEmail, sheetColumns);
        if (placeholderIssues.Count > 0)
        {
            var messages = string.Join("\n", placeholderIssues.Select(FormatIssue));
            Serilog.Log.Warning("[WorkflowEngine] Placeholder 검증 실패 ({Count}건, trigger_source={Src}): wf={Id} name={Name} — {Codes}",
                placeholderIssues.Count, triggerSource, workflow.Id, Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(workflow.Name), IssueCodesForLog(workflow, placeholderIssues));
            LogIssueDetail("Placeholder 검증 실패", workflow, messages);
            runSpan?.Fail("placeholder_validation_failed");
            LogRunSnapshot("변수 검증 실패", workflow, triggerEmail, "-", triggerSource, initialGlobals);
            var error = WorkflowExecutionException.InvalidConfiguration(
                placeholderIssues[0].NodeId ?? workflow.Id,
                $"워크플로우 변수 검증 실패 ({placeholderIssues.Count}건):\n{messages}");
            // Like the retired-node path, this fabricates a run ID so the rejected attempt can be
            // saved and announced as a failed run.
            var runId = Guid.NewGuid().ToString();
            var ctx = new WorkflowExecutionContext(runId, workflow, triggerEmail, workflow.Permissions ?? WorkflowPermissions.Standard,
                triggerSource);
            ctx.MarkFailed(error);
            _executionLog?.SaveLog(ctx); // 사전 검증에서 막힌 실행도 실행 기록에 남긴다
            await RecordPreflightFailureAsync(workflow); // 사전 검증 실패 — 1회
            _metrics?.RecordRun(ctx);
            await NotifyExecutionCompletedAsync(ctx);
            return new WorkflowRunResult.Failure("placeholder_validation_failed", error);
        }

        // A workflow with no permissions set runs under Standard; PermissionEnforcer checks each
        // node type against this before the node executes.
        var permissions = workflow.Permissions ?? WorkflowPermissions.Standard;
        // The run ID is the key for the active-run, span and cancellation maps, for checkpoints
        // and for the trace visit counters released in the finally block.
        var runIdStr = Guid.NewGuid().ToString();

        var context = new WorkflowExecutionContext(runIdStr, workflow, triggerEmail, permissions, triggerSource);
        // The seed is a new dictionary built from initialGlobals, so later global-layer writes go
        // into the seed and not into the caller's map; null or empty input gives an empty layer.
        context.SeedGlobalLayer(initialGlobals is { Count: > 0 }
            ? new Dictionary<string, WorkflowDataValue>(initialGlobals)
            : new Dictionary<string, WorkflowDataValue>());
        // Registration happens before the run becomes active. If a logout bumped the generation
        // since entry, the returned source is already cancelled and the context already marked
        // failed, so the run starts cancelled instead of running under the wrong account.
        var runCts = RegisterRunCancellation(runIdStr, context, gen0, ct);
        // From here on ct is the linked run token, which fires for the caller's cancellation, for
        // CancelRun and for logout.
        ct = runCts.Token; // 노드 취소 토큰 — 로그아웃이 부르는 신호에 실린다
        // From this point the run counts toward MaxConcurrentRuns and appears in both snapshot
        // methods.
        _activeRuns[runIdStr] = context;
        runSpan?.Set("run", WorkflowRunTrace.RunShort(runIdStr));
        // Stored so that SuspendRunAsync can remember this span's trace and span IDs for a later
        // resume.
        if (runSpan != null) _runSpans[runIdStr] = runSpan;
        LogRunSnapshot("실행 시작", workflow, triggerEmail, runIdStr, triggerSource, initialGlobals);
        // Runs before the try block, but it catches its own exceptions, so it cannot skip the
        // cleanup in finally.
        await RunPreRunLinkCheckAsync(workflow, context);

        try
        {
            // The whole run races a 600-second timer; a timeout throws WorkflowTimeout into the
            // catch below.
            await ExecuteWithWorkflowTimeoutAsync(workflow, context, DefaultWorkflowTimeoutSeconds, ct);

            // 승인 대기 시 완료 처리(_checkpoints.MarkCompleted)를 건너뛰어 워크플로우가 영구 종료되는 것을 방지
            if (context.IsSuspended)
            {
                // A suspended run skips MarkCompleted and FinalizeRunAsync, so its checkpoint
                // stays open for ResumeRunAsync, and no stats, metrics or completion event are
                // recorded here; SuspendRunAsync has already removed it from the active runs.
                Serilog.Log.Information("[WorkflowEngine] 실행 일시중지(승인 대기): {Name} (runId: {RunId}) — 완료 처리 보류, 체크포인트 보존 · {Summary}",
                    WfName(workflow), runIdStr, WorkflowRunTrace.RunSummary(context));
                MarkRunSpan(runSpan, context, null);
                _executionLog?.SaveLog(context);
                return new WorkflowRunResult.Success(runIdStr, context);
            }

            // The order matters: the status is set to Completed first, because the span, the saved
            // log and the completion event all read it.
            context.MarkCompleted();
            Serilog.Log.Information("[WorkflowEngine] 실행 완료: {Name} (runId: {RunId}) · {Summary}", WfName(workflow), runIdStr, WorkflowRunTrace.RunSummary(context));
            MarkRunSpan(runSpan, context, null);
            // Finalized before leaving the active list, so the saved log and completion event
            // describe the run while it still counts as active.
            await FinalizeRunAsync(context, workflow, success: true);
            _activeRuns.TryRemove(runIdStr, out _);
            return new WorkflowRunResult.Success(runIdStr, context);
        }
        catch (Exception ex)
        {
            // The context is marked failed before anything else so the span, saved log and
            // completion event all see the failed status.
            context.MarkFailed(ex);
            if (Lanrera.Windows.EmailLogic.MailTransportException.IsSendUnverified(ex))
                context.MarkRunSendUnverified();
            // 우리 로그아웃 경로가 걸었고(Cancel) 바깥에서 취소한 게 아닌 때만 '사용자 취소'로 본다.
            if (runCts.IsCancellationRequested && !ct0.IsCancellationRequested)
            {
                // Reached only when the run's own source was cancelled and the caller's token was
                // not, such as a logout or CancelRun. If the caller cancelled, both tokens are set
                // and the run is logged at Error as an ordinary failure.
                Serilog.Log.Information("[WorkflowEngine] 실행 취소(로그아웃 · 취소 요청): {Name} (runId: {RunId}) — {Reason} · {Summary}",
                    WfName(workflow), runIdStr, WorkflowRunTrace.DescribeFailureForLog(ex), WorkflowRunTrace.RunSummary(context));
            }
            else
            {
                Serilog.Log.Error(ex, "[WorkflowEngine] 실행 실패: {Name} (runId: {RunId}) — {Reason} · {Summary}", WfName(workflow), runIdStr, WorkflowRunTrace.DescribeFailure(ex), WorkflowRunTrace.RunSummary(context));
            }
            // The span gets status cancelled or error and a code from TraceCode before the run is
            // finalized.
            MarkRunSpan(runSpan, context, ex);
            // Finalizing with success false marks the checkpoint failed instead of completed.
            await FinalizeRunAsync(context, workflow, success: false);
            _activeRuns.TryRemove(runIdStr, out _);
            // Removed from the active list only after finalizing, matching the success path.
            return new WorkflowRunResult.Failure(runIdStr, ex);
        }
        finally
        {
            // The finally block runs on every exit, including suspension. It forgets the per-run
            // visit counters, drops the span, and unregisters and disposes the cancellation
            // source. It then releases the notification and web-crawl managers, which are keyed by
            // workflow ID and not run ID.
            WorkflowRunTrace.ForgetRun(runIdStr);
            _runSpans.TryRemove(runIdStr, out _);
            // Unregistering removes the map entry before disposing, so a logout that snapshots the
            // map afterwards cannot reach a disposed source.
            UnregisterRunCancellation(runIdStr, runCts);
            // 활동 문지기 — 들어왔으면 반드시 끝 신호. 누수 방지.
            Lanrera.Windows.WorkflowEngine.Core.NotificationManagerRegistry.Shared.Dispose(workflow.Id);
            // 실행이 만든 웹크롤 매니저는 여기서 반드시 정리 → 누수 방지.
            try { await Lanrera.Windows.WorkflowEngine.Core.WebCrawlManagerRegistry.Shared.DisposeAsync(workflow.Id).ConfigureAwait(false); }
            catch (Exception ex) { Log.Warning(ex, "[Orchestrator] 웹크롤 매니저 정리 실패(무시): {Id}", workflow.Id); }
        }
    }

    /// <summary>
    /// Workflow exceptions are expected failures and are logged by message only; any other
    /// exception type is logged with the exception object so the stack trace is kept.
    /// </summary>
    private static void LogPathFailure(string what, WorkflowNode pathNode, Exception ex)
    {
        if (ex is WorkflowExecutionException)
        {
            Serilog.Log.Error("[WorkflowEngine] {What} 실패: {Node} — {Msg}", what, WorkflowRunTrace.NodeLabel(pathNode), ex.Message);
            return;
        }
        Serilog.Log.Error(ex, "[WorkflowEngine] {What} 실패: {Node} — {Msg}", what, WorkflowRunTrace.NodeLabel(pathNode), ex.Message);
    }

    /// <summary>실행 재현 사진 — 요약 줄은 항상, 구성 원문·메일·입력 값은 진단 모드에서만.</summary>
    private static void LogRunSnapshot(
        string what,
        WorkflowDefinition workflow,
        EmailEntitySnapshot triggerEmail,
        string runId,
        string triggerSource,
        IReadOnlyDictionary<string, WorkflowDataValue>? globals)
    {
        // Everything is inside one try so that a logging failure is reported as a warning and
        // never stops the run it describes.
        try
        {
            // The hash identifies the graph's configuration; it appears in the summary line and
            // decides whether the full JSON is written again.
            var (hash, json) = WorkflowRunTrace.GraphSnapshot(workflow);
            Serilog.Log.Information("[WorkflowEngine] {What}: {Name} (runId: {RunId}) · 출처={Source} · 메일 제목 {Subject} · 구성 #{Hash}",
                what, WfName(workflow), runId, triggerSource, Lanrera.Windows.ViewModels.LogPrivacy.Shape(triggerEmail.Subject), hash);
            var runShort = WorkflowRunTrace.RunShort(runId);
            // Outside diagnostic mode only the summary line and a node/connection count line are
            // written; graph JSON, mail contents and input values are held back.
            if (!Lanrera.Windows.ViewModels.DiagnosticMode.IsOn)
            {
                Serilog.Log.Debug("[워크플로/구성] {Name} #{Hash} 노드 {Nodes}개 · 연결 {Conns}개 (run {Run}) — 구성 원문 · 메일 · 입력 값은 진단 모드에서만",
                    WfName(workflow), hash, workflow.Nodes.Count, workflow.Connections.Count, runShort);
                return;
            }
            // ShouldLogGraph decides per workflow ID and hash whether the JSON is written; when it
            // says no, a short line notes that the same configuration was already logged.
            if (WorkflowRunTrace.ShouldLogGraph(workflow.Id, hash))
                Serilog.Log.Debug("[워크플로/구성] {Name} #{Hash} id={Id} 노드 {Nodes}개 · 연결 {Conns}개 (run {Run}) {Json}",
                    workflow.Name, hash, workflow.Id, workflow.Nodes.Count, workflow.Connections.Count, runShort, json);
            else
                Serilog.Log.Debug("[워크플로/구성] {Name} #{Hash} — 오늘 이미 남긴 구성과 같다 (run {Run})", workflow.Name, hash, runShort);
            // Both the mail snapshot and the initial inputs are written only in diagnostic mode.
            Serilog.Log.Debug("[워크플로/메일] {Mail} (run {Run})", WorkflowRunTrace.MailSnapshot(triggerEmail), runShort);
            if (globals is { Count: > 0 })
                Serilog.Log.Debug("[워크플로/입력] 처음 실린 값 {Globals} (run {Run})", WorkflowRunTrace.DescribeOutput(globals, "전역값"), runShort);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[WorkflowEngine] {What}: {Name} (runId: {RunId}) — 재현 사진을 남기지 못함", what, WfName(workflow), runId);
        }
    }

    /// <summary>실행 span 을 연다 — 저장된 여정이 있으면 그 추적에 이어 단다.</summary>
    private static TraceScope? BeginRunSpan(string name, WorkflowDefinition workflow, string source, string? traceId = null, string? parentSpanId = null)
    {
        try
        {
            // A fresh trace for new runs; resume passes the stored trace and parent span IDs so
            // the resumed run attaches to the original trace.
            var span = traceId == null ? LanreraTrace.Begin(name) : LanreraTrace.Continue(name, traceId, parentSpanId);
            span.Set("wf", workflow.Id);
            span.Set("source", source);
            return span;
        }
        catch (Exception ex)
        {
            // Returning null keeps tracing optional; every caller uses ?. or a null check on the
            // span.
            Serilog.Log.Debug("[WorkflowEngine] 실행 span 을 열지 못함 — 추적 없이 계속 ({Kind})", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Records the total and failed entry counts. A cancellation or error sets that status, and a
    /// suspended run is marked suspended; a completed run gets no explicit status here.
    /// </summary>
    private static void MarkRunSpan(TraceScope? span, WorkflowExecutionContext context, Exception? ex)
    {
        if (span == null) return;
        try
        {
            var entries = context.ExecutionLog;
            span.Set("nodes", entries.Count);
            span.Set("failed_nodes", entries.Count(e => e.Result == NodeExecutionEntry.EntryResult.Failed));
            if (ex != null)
                span.SetStatus(IsCancellation(ex) ? "cancelled" : "error", TraceCode(ex));
            else if (context.IsSuspended)
                span.SetStatus("suspended");
        }
        catch (Exception spanEx)
        {
            Serilog.Log.Debug("[WorkflowEngine] 실행 span 칸을 채우지 못함 ({Kind})", spanEx.GetType().Name);
        }
    }

    /// <summary>
    /// Counts a preflight rejection as one failed run in stats; failures here are only logged so
    /// the caller still returns its own Failure result.
    /// </summary>
    private async Task RecordPreflightFailureAsync(WorkflowDefinition workflow)
    {
        if (_persistence == null) return;
        try
        {
            await _persistence.UpdateStatsAsync(workflow.Id, false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[WorkflowEngine] 검증 실패 기록을 남기지 못함(무시): {Name} wf={WfId}", WfName(workflow), workflow.Id);
        }
    }

    /// <summary>실행 마감 — 실행 기록·통계·지표·완료 알림·체크포인트 정리.</summary>
    private async Task FinalizeRunAsync(WorkflowExecutionContext context, WorkflowDefinition workflow, bool success)
    {
        // Fixed order: save the log, update stats, record metrics, publish the completion event,
        // then close the checkpoint. The checkpoint is marked completed or failed last, after
        // every other record is written.
        _executionLog?.SaveLog(context);
        if (_persistence != null)
            await _persistence.UpdateStatsAsync(workflow.Id, success);
        _metrics?.RecordRun(context);
        await NotifyExecutionCompletedAsync(context);
        if (success)
            _checkpoints?.MarkCompleted(context.RunId);
        else
            _checkpoints?.MarkFailed(context.RunId);
    }

    /// <summary>
    /// Example: node "Send report" with message "missing field" becomes "[Send report] missing
    /// field"; an issue with no node name is just the message.
    /// </summary>
    private static string FormatIssue(ValidationIssue issue)
    {
        var nodeName = issue.NodeName;
        if (string.IsNullOrEmpty(nodeName)) return issue.LocalizedMessage;
        return "[" + nodeName + "] " + issue.LocalizedMessage;
    }

    /// <summary>
    /// Delegates to WorkflowActivation so run logs and activation logs list issue codes in the same
    /// form.
    /// </summary>
    private static string IssueCodesForLog(WorkflowDefinition workflow, IReadOnlyList<ValidationIssue> issues)
        => WorkflowActivation.IssueCodesForLog(workflow, issues);

    /// <summary>실행 전 링크 점검 — 끊긴 링크를 실행 컨텍스트에 싣고 알림을 띄운다. 실패해도 실행은 계속.</summary>
    private async Task RunPreRunLinkCheckAsync(WorkflowDefinition workflow, WorkflowExecutionContext context)
    {
        // Read once into a local, so the null check and the later uses see the same hooks object.
        var hooks = _linkCheck;
        if (hooks is null) return;
        try
        {
            // The scan runs on the thread pool with a one-element array, so a synchronous scan
            // does not hold up the caller's thread.
            var findings = await Task.Run(() => LinkIntegrityTool.Scan(new[] { workflow }, hooks.SheetLoadable));
            if (findings.Count > 0)
            {
                // The broken-link payloads are stored in the context under link_check_broken,
                // where nodes of this run can read them.
                IReadOnlyList<Dictionary<string, string>> broken = findings.Select(f => f.ContextPayload).ToList();
                context.Store("link_check_broken", broken);
                Serilog.Log.Warning("[WorkflowEngine][#2048] 실행 전 링크 점검 — 끊김 {Count}건 wf={Wf} run={Run}",
                    findings.Count, WorkflowRunTrace.RunShort(workflow.Id ?? string.Empty), WorkflowRunTrace.RunShort(context.RunId));
            }
            // Called whether or not anything was found, with the pre-run scope and this workflow's
            // ID and name.
            LinkIntegrityTool.RaiseAndShowAlarm(findings, LinkIntegrityTool.Scope.PreRun, hooks, workflow.Id, workflow.Name);
        }
        catch (Exception ex)
        {
            // A failed scan is logged by exception type only, and the run goes on without a link
            // check.
            Serilog.Log.Warning("[WorkflowEngine][#2048] 실행 전 링크 점검 실패 — 점검 없이 진행 wf={Wf} code={Code}",
                WorkflowRunTrace.RunShort(workflow.Id ?? string.Empty), ex.GetType().Name);
        }
    }

    /// <summary>
    /// Used in almost every log line, so it cannot throw: a null workflow gives "-", and a name
    /// that cannot be shaped gives "?".
    /// </summary>
    private static string WfName(WorkflowDefinition? workflow)
    {
        try
        {
            return workflow == null ? "-" : Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(workflow.Name);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[WorkflowEngine] 워크플로 이름 표식을 만들지 못함 — 「?」 ({Kind})", ex.GetType().Name);
            return "?";
        }
    }

    /// <summary>
    /// Writes the full issue text only in diagnostic mode, with emails masked; if reading the mode
    /// throws, the mode is treated as off.
    /// </summary>
    private static void LogIssueDetail(string what, WorkflowDefinition workflow, string combined)
    {
        bool diagnostic;
        try
        {
            diagnostic = Lanrera.Windows.ViewModels.DiagnosticMode.IsOn;
        }
        catch (Exception ex)
        {
            diagnostic = false;
            Serilog.Log.Debug("[WorkflowEngine] 진단 모드를 읽지 못함 — 꺼짐으로 본다 ({Kind})", ex.GetType().Name);
        }
        if (!diagnostic) return;
        Serilog.Log.Debug("[WorkflowEngine] {What} 원문 wf={Id}: {Detail}", what, workflow.Id, WorkflowRunTrace.MaskEmails(combined));
    }

    /// <summary>동시 실행 한도에 자리가 날 때까지 기다린 뒤 실행한다.
    /// 기다리는 동안 로그아웃이 지나가면 실행하지 않는다.</summary>
    public async Task<WorkflowRunResult> ExecuteQueuedAsync(
        WorkflowDefinition workflow,
        EmailEntitySnapshot triggerEmail,
        string triggerSource = "unknown",
        CancellationToken ct = default)
    {
        // When the wait ends because of a logout, the run never starts and the caller gets a
        // queued_cancelled failure. Cancelling ct during the wait throws out of the wait's
        // Task.Delay instead. No initial globals are passed on this path.
        if (!await WaitForRunSlotAsync(workflow, triggerSource, ct).ConfigureAwait(false))
            return new WorkflowRunResult.Failure("queued_cancelled", WorkflowExecutionException.Cancelled("queued"));
        return await ExecuteAsync(workflow, triggerEmail, triggerSource, ct).ConfigureAwait(false);
    }

    /// <summary>동시 실행 상한 — CPU 2배, 4..32.</summary>
    public int MaxConcurrentRuns =>
        Math.Max(4, Math.Min(Environment.ProcessorCount * 2, 32));

    /// <summary>동시 실행 상한에 닿으면 자리가 날 때까지 기다린다.
    /// false = 기다리는 동안 로그아웃 세대가 지나갔다(시작하지 않음).</summary>
    public async Task<bool> WaitForRunSlotAsync(WorkflowDefinition workflow, string triggerSource, CancellationToken ct = default)
    {
        // Read once per call. Example: 2 cores gives max(4, min(4, 32)) = 4, 8 cores gives 16, and
        // 24 cores gives 32.
        var max = MaxConcurrentRuns;
        // Fast path with no logging and no generation check when a slot is already free.
        if (_activeRuns.Count < max) return true;
        // The generation is captured only once waiting begins; a logout that happens while waiting
        // is what this compares against.
        var generation = Volatile.Read(ref _logoutGeneration);
        Serilog.Log.Warning("[WorkflowEngine] 동시 실행 한도 도달 ({Active}/{Max}) — 빈자리까지 기다림 wf={Id} name={Name} source={Source}",
            _activeRuns.Count, max, workflow.Id, WfName(workflow), triggerSource);
        var sw = Stopwatch.StartNew();
        // Polls every 500 ms until a slot frees or the generation changes. Cancelling ct throws
        // from Task.Delay instead of returning false.
        while (_activeRuns.Count >= max && generation == Volatile.Read(ref _logoutGeneration))
            await Task.Delay(RunSlotPoll, ct).ConfigureAwait(false);
        // A passed logout wins even if a slot freed up during the same poll: the queued run is
        // dropped, not started under the new session.
        if (generation != Volatile.Read(ref _logoutGeneration))
        {
            Serilog.Log.Information("[WorkflowEngine] 빈자리를 기다리던 실행 — 로그아웃이 지나가 시작하지 않음 wf={Id} ({Ms}ms)",
                workflow.Id, sw.ElapsedMilliseconds);
            return false;
        }
        Serilog.Log.Information("[WorkflowEngine] 빈자리 — 대기 끝 wf={Id} ({Ms}ms · 지금 {Active}/{Max})",
            workflow.Id, sw.ElapsedMilliseconds, _activeRuns.Count, max);
        return true;
    }

    /// <summary>
    /// Polling interval used by WaitForRunSlotAsync.
    /// </summary>
    private static readonly TimeSpan RunSlotPoll = TimeSpan.FromMilliseconds(500);

    // 1회 실행(수동·예약) 경로 — 같은 워크플로가 이미 실행 중이면 새 실행 대신 차단을 돌려준다.
    public async Task<WorkflowRunResult> ExecuteOnceAsync(
        WorkflowDefinition workflow,
        string triggerSource = "schedule",
        CancellationToken ct = default,
        EmailEntitySnapshot? snapshot = null,
        IReadOnlyDictionary<string, WorkflowDataValue>? initialGlobals = null)
    {
        // Keyed by workflow ID, so a second one-shot call for the same workflow returns "blocked"
        // at once. ExecuteAsync and ExecuteQueuedAsync do not consult this set, so they are not
        // blocked by it.
        if (!_manualRunningWorkflowIds.TryAdd(workflow.Id, 0))
        {
            Serilog.Log.Information("[WorkflowEngine] 1회 실행 중복 차단 — 같은 워크플로가 아직 실행 중 wf={Id} name={Name} source={Source}",
                workflow.Id, WfName(workflow), triggerSource);
            return new WorkflowRunResult.Failure("blocked", WorkflowExecutionException.AlreadyRunning(workflow.Id));
        }

        try
        {
            // 트리거 메일이 없으면 예약용 스냅샷(계정 메일)으로 돈다.
            var trigger = snapshot ?? EmailEntitySnapshot.ScheduleSnapshot(ResolveScheduleAccountEmail(workflow));
            // Passes the caller's token and initial globals straight through; all run bookkeeping
            // happens inside ExecuteAsync.
            return await ExecuteAsync(workflow, trigger, triggerSource, ct, initialGlobals);
        }
        finally
        {
            // Removed in finally so the workflow can be run again even when ExecuteAsync throws.
            _manualRunningWorkflowIds.TryRemove(workflow.Id, out _);
        }
    }

    /// <summary>예약 트리거 또는 End 노드에 설정된 계정 메일을 찾는다(없으면 null).</summary>
    private static string? ResolveScheduleAccountEmail(WorkflowDefinition workflow)
    {
        // Looks at the first schedule trigger's account first, then the first End node's draft
        // account; null when neither is set, which is then passed to ScheduleSnapshot as is.
        var trigger = workflow.Nodes.FirstOrDefault(n => n.NodeType == WorkflowNodeType.TriggerSchedule);
        if (!string.IsNullOrEmpty(trigger?.Config.ScheduleAccountEmail)) return trigger.Config.ScheduleAccountEmail;

        var end = workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.End);
        if (!string.IsNullOrEmpty(end?.Config.DraftAccountEmail)) return end.Config.DraftAccountEmail;

        return null;
    }

    /// <summary>
    /// An unknown or already-finished run ID is a no-op, and a suspended run is not in the active
    /// list, so it is not touched here. The cancellation map entry is left for the run's own
    /// finally block to remove.
    /// </summary>
    public void CancelRun(string runId)
    {
        if (_activeRuns.TryGetValue(runId, out var context))
        {
            context.MarkFailed(WorkflowExecutionException.Cancelled(runId));
            // 연동 취소 손잡이도 취소한다
            if (_runCancellations.TryGetValue(runId, out var linked)) TryCancel(linked);
            _activeRuns.TryRemove(runId, out _);
            Serilog.Log.Information("[WorkflowEngine] 실행 취소: {RunId}", runId);
            _checkpoints?.MarkFailed(runId);
        }
    }

    // MARK: - 취소 연동(로그아웃 고리 A/D)
    // 실행 시작 직전에 연동 취소 손잡이를 붙이고, 로그아웃 세대 번호가 지나간 뒤에는 취소된 채 시작한다(고리 D).

    /// <summary>실행별 연동 손잡이를 등록한다. 로그아웃 세대가 넘어간 뒤에는 취소된 채 시작한다.</summary>
    private CancellationTokenSource RegisterRunCancellation(string runId, WorkflowExecutionContext context, int generationAtEntry, CancellationToken ct)
    {
        // Linked to the caller's token, so the caller's cancellation, CancelRun and logout all
        // fire the same token.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Stored before the generation check. A logout that bumps the generation after this check
        // will still find the entry when it snapshots the map, and one that bumped it before is
        // caught by the check, so no run slips between the two.
        _runCancellations[runId] = cts;
        // Example: a run enters at generation 3, a logout raises it to 4 before registration, and
        // the comparison sees 3 != 4, so the run is cancelled before its first node.
        if (generationAtEntry != Volatile.Read(ref _logoutGeneration))
        {
            // 로그아웃 뒤에 시작하려던 실행 — 바로 취소된 채로 돈다(고리 D).
            context.MarkFailed(WorkflowExecutionException.Cancelled(runId));
            TryCancel(cts);
            Serilog.Log.Information("[WorkflowEngine] 로그아웃 뒤 시작하려던 실행 — 바로 취소 (run {Run})", WorkflowRunTrace.RunShort(runId));
        }
        return cts;
    }

    /// <summary>
    /// Removes the entry only if it still maps to this exact source, so a newer registration under
    /// the same run ID, such as a resume, is left alone; removal comes before Dispose.
    /// </summary>
    private void UnregisterRunCancellation(string runId, CancellationTokenSource cts)
    {
        // dispose 전에 치운다 — 손잡이가 죽은 뒤 로그아웃이 가리키는 일 방지(고리 A)
        _runCancellations.TryRemove(new KeyValuePair<string, CancellationTokenSource>(runId, cts));
        cts.Dispose();
    }

    /// <summary>취소하되 손잡이가 이미 죽었으면 조용히 넘긴다 — 로그아웃과 실행 자기 정리의 경합은 정상(고리 A).</summary>
    private static void TryCancel(CancellationTokenSource cts)
    {
        // Cancel on a disposed source throws ObjectDisposedException; that happens when logout
        // races a run's own cleanup, so it is only logged at debug.
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { Serilog.Log.Debug("[WorkflowEngine] 취소 건너뜀 — 손잡이가 이미 해제됐다(실행이 막 끝났다)"); }
    }

    /// <summary>로그아웃 신호 — 세대를 올리고 돌던 실행의 손잡이를 모두 취소한다. 반환 = 취소한 건수.</summary>
    private int SignalAllRunsCancelled()
    {
        // Incremented before the map is walked, so any run that registers afterwards sees the new
        // generation and cancels itself.
        Interlocked.Increment(ref _logoutGeneration);
        var count = 0;
        // Walks a snapshot of the map; the count includes every registered source, whether or not
        // that run was already stopping.
        foreach (var (runId, cts) in _runCancellations.ToArray())
        {
            // 실행 컨텍스트에도 취소를 남긴다.
            if (_activeRuns.TryGetValue(runId, out var ctx)) ctx.MarkFailed(WorkflowExecutionException.Cancelled(runId));
            TryCancel(cts);
            count++;
        }
        return count;
    }

    /// <summary>로그아웃 드레인 — 손잡이 신호 뒤 돌던 실행이 끝날 때까지 최대 3초 기다린 뒤 요약 집계기 캐시를 비운다.</summary>
    public async Task ClearAllForLogoutAsync()
    {
        // Signals every run, then polls every 50 ms for up to 3 seconds until every run's finally
        // block has unregistered. It logs how many were left when time ran out, and clears the
        // mail summary managers either way. Unlike ClearAllForLogout it does not clear the active
        // list or the checkpoints.
        var cancelled = SignalAllRunsCancelled();
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (!_runCancellations.IsEmpty && DateTime.UtcNow < deadline)
            await Task.Delay(50).ConfigureAwait(false);
        if (!_runCancellations.IsEmpty)
            Log.Warning("[WorkflowEngine] 로그아웃 드레인 시간 초과 — 실행 {Left}건이 아직 끝나지 않았다(취소 {Cancelled}건 요청)",
                _runCancellations.Count, cancelled);
        else if (cancelled > 0)
            Log.Information("[WorkflowEngine] 로그아웃 — 돌던 실행 {Cancelled}건 취소 · 모두 끝남", cancelled);
        // 드레인 끝난 뒤(남은 실행이 더는 안 쓸 때) 요약 집계기 캐시를 비운다
        MailSummaryManagerRegistry.Shared.DisposeAll();
    }

    /// <summary>드레인 없이 즉시 끊는 로그아웃 정리 — 실행 취소, 목록·체크포인트·집계기 캐시 비우기.</summary>
    public void ClearAllForLogout()
    {
        // Does not wait for runs to stop; their catch and finally blocks still run later against
        // contexts already marked failed.
        SignalAllRunsCancelled();
        // 체크포인트 지우기보다 먼저 실행을 실패 처리한다.
        foreach (var (runId, ctx) in _activeRuns.ToArray()) ctx.MarkFailed(WorkflowExecutionException.Cancelled(runId));
        // Cleared right away, so ActiveRunCount drops to zero before the cancelled runs have
        // actually finished.
        _activeRuns.Clear();
        // Checkpoints are cleared only after every active context was marked failed.
        _checkpoints?.ClearAllForLogout();
        // 요약 집계기 캐시
        MailSummaryManagerRegistry.Shared.DisposeAll();
    }

    // MARK: - State Restoration

    /// <summary>앱 시작/재시작 시 이전 세션의 미완료 실행 체크포인트를 복구한다.
    /// 오케스트레이터는 유저 런타임에 존재하므로 이 시점에 유저 DB/WorkflowStore가 이미 준비되어 있다.</summary>
    private async Task RestoreStateAsync()
    {
        // Guarded again because the method reads _checkpoints throughout.
        if (_checkpoints == null) return;

        try
        {
            // Forces the rest of the method onto a continuation, so none of the checkpoint work
            // runs inside the constructor call.
            await Task.Yield(); // 생성자에서 호출 — 호출부 흐름을 막지 않도록 비동기화

            // 오래된 체크포인트 정리 — 재개 대기(suspended)는 스토리지 TTL이 보관하므로 타임아웃에서 제외
            _checkpoints.CleanupStale(null);
            // Expired approval waits are cleaned up separately, because CleanupStale is called
            // with no filter and suspended checkpoints are held by the storage's own expiry.
            _checkpoints.CleanupExpiredSuspensions();

            // 이전 세션의 미완료 실행 — 모두 실패 처리
            var recoverable = _checkpoints.RecoverableRuns();
            // Unfinished runs from the previous session are never resumed; every one is marked
            // failed and logged with its shaped workflow name.
            if (recoverable.Count > 0)
            {
                Serilog.Log.Warning("[WorkflowEngine] 미완료 실행 {Count}건 감지 (복구 대상)", recoverable.Count);

                foreach (var checkpoint in recoverable)
                {
                    _checkpoints.MarkFailed(checkpoint.RunId);
                    Serilog.Log.Information("[WorkflowEngine] 미완료 실행 실패 처리: {Name} (runId: {RunId})", Lanrera.Windows.ViewModels.LogPrivacy.ShapeTagged(checkpoint.WorkflowName), checkpoint.RunId);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[WorkflowEngine] restoreState 실패");
        }
    }

    // MARK: - Node execution

    private async Task<(NodeExecutionResult Result, Dictionary<string, WorkflowDataValue> NodeOutput)>
        ExecuteSingleNodeAsync(
            WorkflowNode node,
            WorkflowExecutionContext context,
            Dictionary<string, WorkflowDataValue> predecessorOutput,
            Dictionary<string, WorkflowDataValue> bindingOutput,
            CancellationToken ct)
    {
        // The permission check comes first, so a denied node throws before a start entry is logged
        // or a started status is broadcast.
        context.PermissionEnforcer.CheckPermission(node.NodeType);

        // A missing executor also throws before any start entry, so the node never shows as
        // running.
        var executor = _registry.Executor(node.NodeType)
            ?? throw WorkflowExecutionException.ExecutorNotFound(node.NodeType);

        // Adds the Running entry that CurrentlyRunningNodeIds and ActiveRunsSnapshot read until
        // success or failure is logged.
        context.LogNodeStart(node);
        var nodeLabel = WorkflowRunTrace.NodeLabel(node);
        var runShort = WorkflowRunTrace.RunShort(context.RunId);

        // 실행 흐름은 노드별 요약 줄을 본류로 한다 — 입출력 본문은 진단 모드로 한정.
        var startedTs = Stopwatch.GetTimestamp();
        var startedLocal = DateTime.Now;
        // Remembered so that after the node runs a reference comparison tells whether it emitted a
        // new outcome.
        var outcomeBefore = context.NodeOutcomes.LastOrDefault(o => o.NodeId == node.Id);

        // 볼륨 문지기 — 실행별 노드 방문 수를 세어, 4번째 방문부터는 Verbose 로 내린다.
        var visit = WorkflowRunTrace.Visit(context.RunId, node.Id);
        // Example: a node visited ten times in one run logs its start and result lines at
        // Information for visits 1 to 3, and at Verbose from visit 4 on. Visit 4 also writes one
        // notice line about the switch, while failures keep Warning or Error at any visit.
        var mainLevel = visit <= 3 ? Serilog.Events.LogEventLevel.Information : Serilog.Events.LogEventLevel.Verbose;
        var detailLevel = visit <= 3 ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Verbose;
        using var nodeSpan = BeginNodeSpan(node, context, visit);
        // Collects AI failures inside this node even when the node itself succeeds; used for the
        // timeout decision, the span fields and the failure line.
        var aiSink = new AiNodeSink(); // 이 노드의 AI 곁실패 수집 — 성공한 노드도 기록됨
        using var aiObs = AiObservation.Node(aiSink, context.RunId, node.NodeType.RawValue(), node.Id);
        // Defaults to off, so a failure while reading the mode or writing the start line leaves
        // input and output details unlogged.
        var diagnostic = false;
        try
        {
            diagnostic = Lanrera.Windows.ViewModels.DiagnosticMode.IsOn;
            if (visit == 4) // 4번째 방문부터 Verbose 로 내린다는 사실을 한 실행에 한 줄만 남긴다
                Serilog.Log.Information("[워크플로/노드] {Node} {Visit}번째 — 이 실행에서 이 노드의 이후 반복은 Verbose 로 남긴다(실패는 그대로) (run {Run})", nodeLabel, visit, runShort);
            // Only long-running node types get a separate start line; other nodes log only their
            // result line.
            if (IsLongRunning(node.NodeType))
                Serilog.Log.Write(mainLevel, "[워크플로/노드] ▶ {Workflow} · {Node} (run {Run})", WfName(context.Workflow), nodeLabel, runShort);
            if (diagnostic && Serilog.Log.IsEnabled(detailLevel))
                Serilog.Log.Write(detailLevel, "[워크플로/노드]   {Node} {Input} (run {Run})",
                    WorkflowRunTrace.NodeLabelDetail(node), WorkflowRunTrace.DescribeOutput(predecessorOutput, "입력"), runShort);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[워크플로/노드] 시작 줄을 남기지 못함 ({Kind})", ex.GetType().Name); // 문지기는 자기 일을 드러낸다
        }

        // Marks this node as current on the context before the started status is broadcast.
        context.SetCurrentNode(node.Id);
        await BroadcastNodeStatusAsync(node, "started");

        // Each node type computes its own timeout from the node's configuration.
        var timeoutSeconds = node.NodeType.DefaultTimeoutSeconds(node.Config);
        // Captured once so the scope exit on the success path and on the failure path always pairs
        // with the scope entered here.
        var scoped = context.IsScopedMode;

        // The pushed scope holds the predecessor output and the attached read-bind output for the
        // executor to read.
        if (scoped)
            context.EnterNodeScope(predecessorOutput, bindingOutput);

        try
        {
            // The executor races its timeout; the AI sink lets a timeout during an AI request
            // become AiTimeout instead of a plain Timeout.
            var result = await ExecuteWithTimeoutAsync(executor, node, context, timeoutSeconds, ct, aiSink);

            // Success is logged, marked and broadcast before the scope is closed.
            context.LogNodeSuccess(node.Id);
            context.MarkNodeCompleted(node.Id);
            await BroadcastNodeStatusAsync(node, "completed");

            // In scoped mode the node's output is whatever it wrote inside its scope; outside
            // scoped mode the output is always empty, so successors receive an empty predecessor
            // map.
            var nodeOutput = scoped ? context.ExitNodeScope() : new Dictionary<string, WorkflowDataValue>();
            // Recorded under the node's ID; fan-out, rows and loops later merge these maps back
            // from isolated copies.
            context.RecordNodeOutput(node.Id, nodeOutput);
            // The debug-panel line is added on both the success and the failure paths.
            AppendDebugEntry(node, WorkflowRunTrace.DescribeResult(result), startedTs);

            // Logging is fenced off so a failure here cannot turn a successful node into a failed
            // one.
            try
            {
                // 노드 방문 span 에 분기 결과를 남긴다.
                nodeSpan?.Set("result", ResultToken(result));
                if (result is NodeExecutionResult.Suspended) nodeSpan?.SetStatus("suspended");
                if (Serilog.Log.IsEnabled(mainLevel))
                {
                    var outcome = context.NodeOutcomes.LastOrDefault(o => o.NodeId == node.Id);
                    // An empty string when the node emitted no new outcome during this visit, so
                    // an earlier visit's outcome is not repeated.
                    var outcomeNow = ReferenceEquals(outcome, outcomeBefore) ? string.Empty : WorkflowRunTrace.DescribeOutcome(outcome!);
                    Serilog.Log.Write(mainLevel, "[워크플로/노드] ✓ {Node} 시작 {Start:HH:mm:ss.fff} · {Ms}ms → {Next}{Outcome} (run {Run})",
                        nodeLabel, startedLocal,
                        (long)Stopwatch.GetElapsedTime(startedTs).TotalMilliseconds,
                        WorkflowRunTrace.DescribeResult(result),
                        outcomeNow.Length > 0 ? " · " + outcomeNow : string.Empty, // 노드가 말한 결과
                        runShort);
                }
                if (diagnostic && Serilog.Log.IsEnabled(detailLevel))
                    Serilog.Log.Write(detailLevel, "[워크플로/노드]   {Node} {Output} (run {Run})",
                        WorkflowRunTrace.NodeLabelDetail(node), WorkflowRunTrace.DescribeOutput(nodeOutput, "출력"), runShort);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("[워크플로/노드] 성공 줄을 남기지 못함 ({Kind})", ex.GetType().Name);
            }

            // Returns the executor's result together with the scope output, so callers can pick
            // the next step and pass data on.
            return (result, nodeOutput);
        }
        catch (Exception ex)
        {
            // scoped 면 열어 둔 노드 스코프를 닫는다.
            if (scoped)
                context.ExitNodeScope();

            // On failure the scope is popped first and its output thrown away, keeping the layer
            // stack balanced, and then the failure is logged on the context.
            context.LogNodeFailure(node.Id, ex);
            // 전송은 갔지만 마무리 확인이 실패 — run 기록에 남겨 완료 뒤 후처리가 판단한다.
            if (Lanrera.Windows.EmailLogic.MailTransportException.IsSendUnverified(ex))
                context.MarkRunSendUnverified();
            try
            {
                // 실패는 원인칸까지 노드 방문 span 에 남긴다.
                nodeSpan?.SetStatus(IsCancellation(ex) ? "cancelled" : "error", TraceCode(ex, aiSink));
                MarkNodeAi(nodeSpan, aiSink, ex); // AI 곁실패/원인 칸
                var elapsedMs = (long)Stopwatch.GetElapsedTime(startedTs).TotalMilliseconds;
                // AI 실패 이유 — AI 실패면 이유를, 아니면 AI 곁실패로 붙인다.
                var ai = aiSink.HasFailure ? $" · {(IsAiFailure(ex) ? aiSink.Describe() : $"AI곁실패 {aiSink.Describe()}")}" : string.Empty;
                // Workflow exceptions and cancellations are expected and logged as Warning without
                // a stack; anything else is logged as Error with the exception.
                if (ex is WorkflowExecutionException or OperationCanceledException)
                    Serilog.Log.Warning("[워크플로/노드] ✗ {Node} 시작 {Start:HH:mm:ss.fff} · {Ms}ms — {Reason}{Ai} (run {Run})",
                        nodeLabel, startedLocal, elapsedMs, WorkflowRunTrace.DescribeFailure(ex), ai, runShort);
                else
                    Serilog.Log.Error(ex, "[워크플로/노드] ✗ {Node} 시작 {Start:HH:mm:ss.fff} · {Ms}ms — {Reason}{Ai} (run {Run})",
                        nodeLabel, startedLocal, elapsedMs, WorkflowRunTrace.DescribeFailure(ex), ai, runShort);
            }
            catch (Exception logEx)
            {
                Serilog.Log.Debug("[워크플로/노드] 실패 줄을 남기지 못함 ({Kind})", logEx.GetType().Name);
            }
            AppendDebugEntry(node, WorkflowRunTrace.DescribeFailure(ex), startedTs);
            // The failed status goes out with the exception message so listeners can show why.
            await BroadcastNodeStatusAsync(node, "failed", error: ex.Message);
            // Rethrown unchanged so the caller's path, fan-out or run handling sees the original
            // exception and stack.
            throw;
        }
    }

    /// <summary>The node's visit as a line of the workflow debug panel (<see cref="WorkflowDebugLogStore"/>).</summary>
    private static void AppendDebugEntry(WorkflowNode node, string output, long startedTs)
    {
        // Failures only cost the debug-panel line; the elapsed time is cast to whole milliseconds.
        try
        {
            WorkflowDebugLogStore.Shared.Append(new WorkflowDebugEntry(node.Id, "toolExecution", WorkflowRunTrace.NodeLabel(node),
                output, (int)Stopwatch.GetElapsedTime(startedTs).TotalMilliseconds, DateTime.UtcNow));
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[워크플로/노드] 디버그 줄을 남기지 못함 ({Kind})", ex.GetType().Name);
        }
    }

    /// <summary>노드 span 의 result 칸 토큰.</summary>
    private static string ResultToken(NodeExecutionResult result) => result switch
    {
        NodeExecutionResult.Continue              => "continue",
        NodeExecutionResult.Branch b              => $"branch:{b.OutputIndex}",
        NodeExecutionResult.Parallel p            => $"parallel:{p.Paths.Count}",
        NodeExecutionResult.ForEachRow f          => $"for_each_row:{f.Rows.Count}",
        NodeExecutionResult.Loop { Kind: WorkflowLoopKind.Count c }    => $"loop_count:{c.Iterations}",
        NodeExecutionResult.Loop { Kind: WorkflowLoopKind.Condition w } => $"loop_while:{w.MaxIterations}",
        NodeExecutionResult.Suspended             => "suspended",
        NodeExecutionResult.Stop                  => "stop",
        _                                          => result.GetType().Name,
    };
    /// <summary>
    /// Only these types get a start line before they run; every other type logs its result line
    /// only.
    /// </summary>
    internal static bool IsLongRunning(WorkflowNodeType type) => type switch
    {
        WorkflowNodeType.ActionComposeMail or WorkflowNodeType.ActionFilter or WorkflowNodeType.ActionMailSummary or WorkflowNodeType.ActionCalendar
            or WorkflowNodeType.ActionFile or WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet or WorkflowNodeType.ActionBindingDataSheet
            or WorkflowNodeType.ActionBulkMail or WorkflowNodeType.ActionWebCrawl or WorkflowNodeType.ActionDocument
            or WorkflowNodeType.ActionHumanApproval => true,
        _ => false,
    };
    // 노드 방문 span — 노드 1회 처리 = span 1개. 열지 못하면 추적 없이 계속.
    private static TraceScope? BeginNodeSpan(WorkflowNode node, WorkflowExecutionContext context, int visit)
    {
        // One span per node visit; returning null keeps tracing optional.
        try
        {
            var nodeTypeName = node.NodeType.RawValue();
            var span = LanreraTrace.Begin("workflow.node." + nodeTypeName);
            span.Set("run", WorkflowRunTrace.RunShort(context.RunId));
            span.Set("wf", context.Workflow.Id);
            span.Set("node", node.Id);
            span.Set("node_type", nodeTypeName);
            // The visit field is left out on first visits, so only repeated visits carry it.
            if (visit > 1) span.Set("visit", visit); // 1번째 방문은 흔한 경우라 칸을 비워 둔다
            return span;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[WorkflowEngine] 노드 span 을 열지 못함 — 추적 없이 계속 ({Kind})", ex.GetType().Name);
            return null;
        }
    }

    /// <summary>노드 방문 span 에 AI 칸을 붙인다 — AI 실패면 원인 칸, 본류 성공 + AI 곁실패면 표식 한 칸.</summary>
    internal static void MarkNodeAi(TraceScope? span, AiNodeSink sink, Exception ex)
    {
        // Does nothing without a span, and writes nothing when the failure is not AI-related and
        // the sink saw no AI failure.
        if (span == null) return;
        try
        {
            // For an AI failure, the sink's feature, outcome, cause and rule are used when it
            // recorded one. Otherwise the exception's AI outcome code and the cause derived from
            // it are used. A non-AI failure with sink failures gets only an ai_side_failure
            // marker.
            if (IsAiFailure(ex))
            {
                if (sink.HasFailure)
                {
                    span.Set("feature", sink.Feature);
                    span.Set("outcome", sink.Outcome);
                    span.Set("cause", sink.Cause);
                    span.Set("rule", sink.Rule);
                }
                else if (((ex as WorkflowExecutionException)?.AiOutcomeCode) is { } code)
                {
                    span.Set("outcome", code);
                    span.Set("cause", Lanrera.Windows.WorkflowEngine.Core.AiCause.For(code).Item1);
                }
            }
            else if (sink.HasFailure) span.Set("ai_side_failure", 1); // 본류 성공 + AI 곁실패
        }
        catch (Exception spanEx)
        {
            Serilog.Log.Debug("[WorkflowEngine] 노드 span AI 칸을 채우지 못함 ({Kind})", spanEx.GetType().Name);
        }
    }

    /// <summary>
    /// True for the AI request-failed code or for any workflow exception carrying an AI outcome
    /// code.
    /// </summary>
    internal static bool IsAiFailure(Exception ex)
        => ex is WorkflowExecutionException { Code: WorkflowExecutionException.ErrorCode.AiRequestFailed }
            or WorkflowExecutionException { AiOutcomeCode: not null };

    // span 상태 칸용 코드 — AI 실패는 이유(outcome 토큰)까지
    private static string TraceCode(Exception ex, AiNodeSink? sink = null)
    {
        // Non-workflow exceptions give their type name. A workflow exception gives its code, plus
        // ":" and an outcome when one is known. For the AI request-failed code the sink's outcome
        // is preferred over the exception's own outcome code.
        if (ex is not WorkflowExecutionException wee) return ex.GetType().Name;
        var outcome = wee.Code == WorkflowExecutionException.ErrorCode.AiRequestFailed && sink is { HasFailure: true }
            ? sink.Outcome : wee.AiOutcomeCode;
        return outcome is not null ? $"{wee.Code}:{outcome}" : wee.Code.ToString();
    }

    /// <summary>
    /// OperationCanceledException also covers TaskCanceledException, so timers and tasks cancelled
    /// by token count here.
    /// </summary>
    private static bool IsCancellation(Exception ex)
        => ex is WorkflowExecutionException { Code: WorkflowExecutionException.ErrorCode.Cancelled }
            or OperationCanceledException;

    /// <summary>
    /// Recursive walker: each successor is run by a nested call, so the await chain grows by one
    /// level per node along a path. It returns this node's output.
    /// </summary>
    private async Task<Dictionary<string, WorkflowDataValue>> ExecuteNodeAsync(
        WorkflowNode node,
        WorkflowExecutionContext context,
        Dictionary<string, WorkflowDataValue>? predecessorOutput = null,
        CancellationToken ct = default)
    {
        // Checked before anything else so no node starts after cancellation.
        if (context.IsCancelled) throw WorkflowExecutionException.Cancelled(context.RunId);
        // A null predecessor means the start of a run or a resume, treated as no input.
        predecessorOutput ??= new Dictionary<string, WorkflowDataValue>();

        // Once this context is suspended, any later call on it does nothing and passes its input
        // back unchanged.
        if (context.IsSuspended)
        {
            Log.Information("[WorkflowEngine] 승인 대기 중이라 실행하지 않음: {Node} (runId: {RunId})", WorkflowRunTrace.NodeLabel(node), context.RunId);
            return predecessorOutput;
        }

        // Only Action nodes have attached bindings. Read bindings run before the node, and in
        // scoped mode their output is pushed into the node's scope.
        var bindingOutput = node.NodeType.Category() == WorkflowNodeCategory.Action
            ? await CaptureAttachedReadBindsAsync(node, context, ct)
            : new Dictionary<string, WorkflowDataValue>();

        var (result, nodeOutput) = await ExecuteSingleNodeAsync(node, context, predecessorOutput, bindingOutput, ct);

        // Write bindings run after the node so they can read its output.
        if (node.NodeType.Category() == WorkflowNodeCategory.Action)
            await CaptureAttachedWriteBindsAsync(node, nodeOutput, context, ct);

        // 노드마다 체크포인트 저장.
        _checkpoints?.Save(context);

        // Trigger handling happens after the trigger has run and been checkpointed but before its
        // successors start.
        if (node.NodeType.Category() == WorkflowNodeCategory.Trigger)
        {
            if (context.IsScopedMode)
            {
                // The trigger's output is promoted to the global layer so every later node can
                // read it, not only its direct successor.
                context.ExtendGlobalLayer(nodeOutput);
                if (_dataNodeLoader != null)
                {
                    // The loader runs inside a throwaway scope; what it wrote is captured on exit
                    // and promoted to the global layer, leaving the layer stack as it was.
                    context.EnterNodeScope(new(), new());
                    await _dataNodeLoader.PreloadDataNodesAsync(context, ct);
                    var preloaded = context.ExitNodeScope();
                    context.ExtendGlobalLayer(preloaded);
                }
            }
            else if (_dataNodeLoader != null)
            {
                // Outside scoped mode the loader writes straight into the context.
                await _dataNodeLoader.PreloadDataNodesAsync(context, ct);
            }

            // 연결된 DataSheet 노드를 트리거 직후 선적재한다.
            // scoped 모드에서는 layerStack 누수를 막기 위해 격리 스코프에서 채운 뒤 본 레이어로 승격한다.
            if (context.IsScopedMode)
            {
                // Same isolate-and-promote pattern for the linked DataSheet preload, so the extra
                // scope does not remain on the layer stack.
                context.EnterNodeScope(new(), new());
                await PreloadLinkedDataSheetsAsync(context, ct);
                var preloaded = context.ExitNodeScope();
                context.ExtendGlobalLayer(preloaded);
            }
            else
            {
                await PreloadLinkedDataSheetsAsync(context, ct);
            }
        }

        // The executor's result decides the rest of this path.
        switch (result)
        {
            case NodeExecutionResult.Continue:
            {
                // Follows every connection from output 0. Several targets fan out, one target
                // recurses, and none ends the path quietly.
                var nextNodes = context.AllNextNodes(node, 0);
                if (nextNodes.Count > 1)
                    await ExecuteFanOutAsync(node, nextNodes, nodeOutput, context, isBranchRouter: false, ct);
                else if (nextNodes.FirstOrDefault() is { } next)
                    await ExecuteNodeAsync(next, context, nodeOutput, ct);
                break;
            }

            case NodeExecutionResult.Branch branch:
            {
                // The executor picks the output index; every connection from that output is
                // followed.
                var branchNodes = context.AllNextNodes(node, branch.OutputIndex);
                // Filter 노드의 출력은 후속 노드에 넘기지 않는다 — 후속 노드 데이터와 충돌할 수 있다.
                var branchPredecessor = node.NodeType == WorkflowNodeType.ActionFilter
                    ? new Dictionary<string, WorkflowDataValue>()
                    : nodeOutput;
                // Several targets on the chosen output fan out with router semantics, so the merge
                // node later receives the router's predecessor data.
                if (branchNodes.Count > 1)
                    await ExecuteFanOutAsync(node, branchNodes, branchPredecessor, context, isBranchRouter: true, ct);
                else if (branchNodes.FirstOrDefault() is { } target)
                    await ExecuteNodeAsync(target, context, branchPredecessor, ct);
                else
                    Log.Information("[워크플로/노드] {Node} 갈래 {Index} 에 이어진 노드가 없다 — 이 경로는 여기서 끝 (run {Run})",
                        WorkflowRunTrace.NodeLabel(node), branch.OutputIndex, WorkflowRunTrace.RunShort(context.RunId));
                break;
            }

            case NodeExecutionResult.Parallel parallel:
            {
                // Paths come from the executor's result, not from connections. Each path runs
                // concurrently on an isolated copy seeded with this node's output.
                var errors = new ConcurrentBag<Exception>();
                var successCount = 0;
                await Task.WhenAll(parallel.Paths.Select(async pathNode =>
                {
                    // 격리 복사본으로 실행한 뒤 결과를 본 컨텍스트에 합류한다.
                    var pathCtx = context.IsolatedPathCopy(nodeOutput);
                    try
                    {
                        // Each path starts from the parallel node's output and walks the full
                        // recursive chain on its own copy.
                        await ExecuteNodeAsync(pathNode, pathCtx, nodeOutput, ct);
                        Interlocked.Increment(ref successCount);
                    }
                    catch (Exception ex)
                    {
                        LogPathFailure("병렬 분기 경로", pathNode, ex);
                        errors.Add(ex);
                    }
                    finally
                    {
                        // Merged in finally, so even a failed path's log entries, outputs, global
                        // additions and outcomes reach the main context.
                        context.MergeExecutionLog(pathCtx.ExecutionLog);
                        context.MergeNodeOutputs(pathCtx.NodeOutputsSnapshot());
                        context.ExtendGlobalLayer(pathCtx.ExportGlobalLayerAdditions());
                        context.MergeNodeOutcomes(pathCtx.ExportNodeOutcomes());
                    }
                }));

                // Only a total failure fails the run, rethrowing one of the original exceptions as
                // is. An empty path list has no successes and no errors, so it passes.
                if (successCount == 0 && !errors.IsEmpty)
                {
                    Serilog.Log.Error("[WorkflowEngine] 병렬 분기 전체 실패 ({Count}건): {Name} (run {Run})",
                        errors.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    // 원본 예외를 그대로 던진다 — 감싸면 진짜 실패 사유가 가려진다.
                    throw errors.First();
                }

                // A partial failure is logged as a warning and the run continues; nothing runs
                // after the parallel paths from this case.
                if (!errors.IsEmpty)
                {
                    Serilog.Log.Warning("[WorkflowEngine] 병렬 분기 부분 실패: {Ok}/{All} 성공, {Fail} 실패 — {Name} (run {Run})",
                        successCount, parallel.Paths.Count, errors.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                }
                break;
            }

            case NodeExecutionResult.ForEachRow forEach:
            {
                // Row iteration runs the body for every row and then continues at the node after
                // the body.
                await ExecuteForEachRowAsync(node, forEach, nodeOutput, context, ct);
                break;
            }

            case NodeExecutionResult.Loop loop:
            {
                // Count and condition loops both go through the same method, which also handles
                // the exit path.
                await ExecuteFilterLoopAsync(node, loop.Kind, nodeOutput, context, ct);
                break;
            }

            case NodeExecutionResult.Suspended suspended:
            {
                // The approval wait is saved and announced, and the output returned so callers can
                // stop without running successors.
                await SuspendRunAsync(node, context, suspended.CheckpointId);
                return nodeOutput; // 실행 일시중지 — 재개 시 이어감
            }

            // Stop ends this path without running any successor.
            case NodeExecutionResult.Stop:
                break;
        }

        // Returned to the caller, which uses it only as its own predecessor data where needed.
        return nodeOutput;
    }

    /// <summary>
    /// Saves an approval wait: it promotes the node's output, builds the suspension detail, saves
    /// the suspended checkpoint, and marks the context. It then stores the trace IDs for resume,
    /// leaves the active list and publishes the suspension event.
    /// </summary>
    private async Task SuspendRunAsync(WorkflowNode node, WorkflowExecutionContext context, string checkpointId)
    {
        // 승인 노드의 출력 데이터(suspended_question 등)를 레이어 스택에 반영 후 체크포인트 저장
        var suspendNodeOutput = context.NodeOutputsSnapshot().TryGetValue(node.Id, out var so) ? so : null;
        // Promoted to the global layer so the checkpoint saved below includes values such as the
        // question, and a resume can read them.
        if (suspendNodeOutput is { Count: > 0 })
            context.ExtendGlobalLayer(suspendNodeOutput);

        // The question comes from the node's output, then from the context store, and finally
        // defaults to an empty string.
        var question = suspendNodeOutput?.GetValueOrDefault("suspended_question")?.StringValue
                    ?? (context.Retrieve("suspended_question") as string) ?? string.Empty;
        var timeoutStr = suspendNodeOutput?.GetValueOrDefault("suspended_timeout_hours")?.StringValue
                      ?? (context.Retrieve("suspended_timeout_hours") as string);
        // Example: "48" gives 48 hours. "0", "-5", "abc" or a missing value all give the default
        // of 24 hours; parsing uses the invariant culture.
        var timeoutHours = timeoutStr != null && int.TryParse(timeoutStr, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var th) && th > 0 ? th : 24;

        // The choice list is fixed at two entries, and the timeout is counted from the suspension
        // time in UTC.
        var detail = new WorkflowCheckpoint.SuspensionDetail
        {
            SuspendedNodeId = node.Id,
            Question = question,
            Choices = ["승인", "거부"],
            SuspendedAt = DateTime.UtcNow,
            TimeoutAt = DateTime.UtcNow.AddHours(timeoutHours),
        };

        // Saved before the context is marked suspended, with the global layer already extended.
        _checkpoints?.SaveSuspended(context, detail);
        context.MarkSuspended();

        // 재개 때 같은 추적에 이어 달도록 여정 출처를 맡긴다.
        if (_runSpans.TryGetValue(context.RunId, out var suspendSpan))
            RunTraceMap.Remember(context.RunId, suspendSpan.TraceId, suspendSpan.SpanId);

        // 승인 대기 실행은 진행 중 실행 목록에서 뺀다.
        _activeRuns.TryRemove(context.RunId, out _);

        // Announced only after the checkpoint is saved and the run has left the active list.
        await NotifySuspensionAsync(context.Workflow.Name, question, context.RunId);

        Log.Information("[WorkflowEngine] 워크플로우 일시 중지: {Name}, checkpoint: {Cp} (run {Run})",
            WfName(context.Workflow), checkpointId, WorkflowRunTrace.RunShort(context.RunId));
    }

    /// <summary>승인 대기 노드가 승인/거절된 결과로 재개</summary>
    public async Task<WorkflowRunResult> ResumeRunAsync(
        WorkflowDefinition workflow,
        string runId,
        bool approved,
        IReadOnlyDictionary<string, WorkflowDataValue> checkpointData,
        string suspendedNodeId,
        EmailEntitySnapshot triggerEmail,
        CancellationToken ct = default)
    {
        // 재개 실행도 연동 손잡이(고리 A/D) — 진입 시점의 로그아웃 세대
        var genAtResume = Volatile.Read(ref _logoutGeneration);
        // Kept for the same reason as in ExecuteAsync: after a failure, comparing it with the run
        // token separates logout or CancelRun from the caller's cancellation.
        var ct0 = ct; // 바깥 토큰 — 로그아웃 취소와 바깥 취소를 가른다
        // 재개는 첫 실행의 추적에 이어 단다.
        var traced = RunTraceMap.TryGet(runId, out var rTrace, out var rSpan);
        // Continues the original run's trace when its IDs were remembered at suspension; otherwise
        // a new trace starts, and resumed=false records that.
        using var resumeSpan = BeginRunSpan("workflow.resume", workflow, "resume",
            traceId: traced ? rTrace : null, parentSpanId: traced ? rSpan : null);
        resumeSpan?.Set("run", WorkflowRunTrace.RunShort(runId));
        resumeSpan?.Set("resumed", traced);
        resumeSpan?.Set("approved", approved);

        // A missing node fails the resume without registering cancellation, joining the active
        // list or touching the checkpoint.
        var suspendedNode = workflow.Nodes.FirstOrDefault(n => n.Id == suspendedNodeId);
        if (suspendedNode == null)
        {
            Serilog.Log.Warning("[WorkflowEngine] 재개 불가 — 멈춘 노드가 워크플로에 없다: {Name} (runId: {RunId}) · 노드 {NodeId}",
                WfName(workflow), runId, suspendedNodeId);
            resumeSpan?.Fail("suspended_node_missing");
            RunTraceMap.Forget(runId); // 이어 달 추적이 없다
            return new WorkflowRunResult.Failure(runId, new InvalidOperationException("중지된 노드를 찾을 수 없습니다"));
        }

        // Reuses the original run ID so checkpoints, spans and logs line up with the suspended
        // run; the permissions are passed as the workflow defines them.
        var context = new WorkflowExecutionContext(runId, workflow, triggerEmail, workflow.Permissions, "resume");
        // The checkpoint data becomes the global layer, then the approval decision and the
        // suspended node ID are added on top so that node can branch on them.
        context.SeedGlobalLayer(new Dictionary<string, WorkflowDataValue>(checkpointData));
        context.ExtendGlobalLayer(new Dictionary<string, WorkflowDataValue>
        {
            ["human_approval_result"] = WorkflowDataValue.String(approved ? "approved" : "rejected"),
            ["suspended_node_id"] = WorkflowDataValue.String(suspendedNode.Id),
        });
        // Same registration as a fresh run: if a logout passed since entry, the resume starts
        // cancelled.
        var runCts = RegisterRunCancellation(runId, context, genAtResume, ct);
        ct = runCts.Token;
        _activeRuns[runId] = context;
        if (resumeSpan != null) _runSpans[runId] = resumeSpan;

        Serilog.Log.Information("[WorkflowEngine] 워크플로우 재개: {Name}, approved: {Approved} (runId: {RunId}) · 멈춘 노드 {Node}",
            WfName(workflow), approved, runId, WorkflowRunTrace.NodeLabel(suspendedNode));
        LogRunSnapshot("재개", workflow, triggerEmail, runId, "resume", checkpointData);

        try
        {
            // Re-runs the suspended node itself with the approval result now in the globals; its
            // result decides which path continues.
            await ExecuteNodeAsync(suspendedNode, context, ct: ct);

            // 재개 후 다시 승인 대기로 빠질 수 있다 — 그때 완료 처리 건너뛰기
            if (context.IsSuspended)
            {
                // A second approval wait keeps the checkpoint open and leaves the stored trace IDs
                // for the next resume.
                Serilog.Log.Information("[WorkflowEngine] 재개 후 재-일시중지(다음 승인 대기): {Name} (runId: {RunId}) — 완료 처리 보류", WfName(workflow), runId);
                MarkRunSpan(resumeSpan, context, null);
                return new WorkflowRunResult.Success(runId, context);
            }

            context.MarkCompleted();
            Serilog.Log.Information("[WorkflowEngine] 재개 후 완료: {Name} (runId: {RunId}) · {Summary}", WfName(workflow), runId, WorkflowRunTrace.RunSummary(context));
            MarkRunSpan(resumeSpan, context, null);
            // The stored trace IDs are dropped once the run is finished.
            RunTraceMap.Forget(runId); // 완결 — 맡겨 둔 추적 출처를 치운다
            _executionLog?.SaveLog(context);
            if (_persistence != null)
                await _persistence.UpdateStatsAsync(workflow.Id, true);
            _checkpoints?.MarkCompleted(runId);
            // Completion writes the log, stats and checkpoint before leaving the active list.
            _activeRuns.TryRemove(runId, out _);
            return new WorkflowRunResult.Success(runId, context);
        }
        catch (Exception ex)
        {
            context.MarkFailed(ex);
            // The run token is set and the caller's is not, so the stop came from a logout or
            // CancelRun and is logged as a cancellation.
            if (runCts.IsCancellationRequested && !ct0.IsCancellationRequested)
            {
                Serilog.Log.Information("[WorkflowEngine] 재개 실행 취소(로그아웃 · 취소 요청): {Name} (runId: {RunId}) — {Reason} · {Summary}",
                    WfName(workflow), runId, WorkflowRunTrace.DescribeFailureForLog(ex), WorkflowRunTrace.RunSummary(context));
            }
            else
            {
                Serilog.Log.Error(ex, "[WorkflowEngine] 재개 후 실패: {Name} (runId: {RunId}) — {Reason} · {Summary}", WfName(workflow), runId, WorkflowRunTrace.DescribeFailure(ex), WorkflowRunTrace.RunSummary(context));
            }
            MarkRunSpan(resumeSpan, context, ex);
            RunTraceMap.Forget(runId); // 완결(실패) — 맡겨 둔 추적 출처를 치운다
            _executionLog?.SaveLog(context);
            if (_persistence != null)
                await _persistence.UpdateStatsAsync(workflow.Id, false);
            _checkpoints?.MarkFailed(runId);
            _activeRuns.TryRemove(runId, out _);
            return new WorkflowRunResult.Failure(runId, ex);
        }
        finally
        {
            WorkflowRunTrace.ForgetRun(runId);
            // Removes the span only if it is still this resume's span, so a later registration
            // under the same run ID is left alone.
            if (resumeSpan != null) _runSpans.TryRemove(
                new KeyValuePair<string, TraceScope>(runId, resumeSpan));
            UnregisterRunCancellation(runId, runCts);
            // 재개 실행도 활동 문지기 — 들어왔으면 반드시 끝
            Lanrera.Windows.WorkflowEngine.Core.NotificationManagerRegistry.Shared.Dispose(workflow.Id);
            // 재개 경로도 웹크롤 매니저 정리(누수 방지)
            try { await Lanrera.Windows.WorkflowEngine.Core.WebCrawlManagerRegistry.Shared.DisposeAsync(workflow.Id).ConfigureAwait(false); }
            catch (Exception ex) { Log.Warning(ex, "[Orchestrator] 웹크롤 매니저 정리 실패(무시): {Id}", workflow.Id); }
        }
    }

    /// <summary>
    /// Runs every target of a node concurrently, then runs each wait-all merge node once on the
    /// main context.
    /// </summary>
    private async Task ExecuteFanOutAsync(
        WorkflowNode node,
        IReadOnlyList<WorkflowNode> nextNodes,
        Dictionary<string, WorkflowDataValue> predecessor,
        WorkflowExecutionContext context,
        bool isBranchRouter,
        CancellationToken ct)
    {
        // The merge points are computed before any path starts, so each path knows which nodes to
        // stop in front of.
        var fanInNodeIds = FindFanInNodes(nextNodes, context);
        var pathOutputs = new ConcurrentBag<Dictionary<string, WorkflowDataValue>>();
        var errors = new ConcurrentBag<Exception>();

        // Each path runs on its own isolated copy seeded with the shared predecessor; results are
        // merged in finally whether the path succeeds or fails.
        await Task.WhenAll(nextNodes.Select(async pathNode =>
        {
            var pathCtx = context.IsolatedPathCopy(predecessor);
            try
            {
                // A path's output is the predecessor it would have passed to the merge node, i.e.
                // the output of the last node it ran.
                var pathOutput = await ExecuteFanOutPathAsync(pathNode, pathCtx, fanInNodeIds, predecessor, ct);
                pathOutputs.Add(pathOutput);
            }
            catch (Exception ex)
            {
                LogPathFailure(isBranchRouter ? "Branch fan-out 경로" : "Fan-out 경로", pathNode, ex);
                errors.Add(ex);
            }
            finally
            {
                context.MergeExecutionLog(pathCtx.ExecutionLog);
                context.MergeNodeOutputs(pathCtx.NodeOutputsSnapshot());
                context.ExtendGlobalLayer(pathCtx.ExportGlobalLayerAdditions());
                context.MergeNodeOutcomes(pathCtx.ExportNodeOutcomes());
            }
        }));

        var label = isBranchRouter ? "Branch fan-out" : "Fan-out";

        // Example: 3 paths with 3 failures rethrow one original exception and no merge node runs.
        // With 3 paths and 1 failure, a warning says 1/3 and the merge runs with the two
        // successful outputs.
        if (errors.Count == nextNodes.Count)
        {
            Serilog.Log.Error("[WorkflowEngine] {Label} 모든 경로 실패 ({Count}건) — fan-in 건너뜀: {Name} (run {Run})",
                label, errors.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
            throw errors.First(); // 감싸지 않고 원본 예외를 던진다
        }

        if (!errors.IsEmpty)
        {
            Serilog.Log.Warning("[WorkflowEngine] {Label} 일부 경로 실패 ({Fail}/{All}건) — 성공한 경로로 fan-in 계속: {Name} (run {Run})",
                label, errors.Count, nextNodes.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
        }

        // Only successful paths contributed outputs, in whatever order the bag yields them.
        var collectedOutputs = pathOutputs.ToList();

        // Each merge node runs once, on the main context, after every path has finished.
        foreach (var fanInId in fanInNodeIds)
        {
            // Once a path suspended the run, no merge node runs.
            if (context.IsSuspended) break;

            var fanInNode = context.Workflow.Nodes.FirstOrDefault(n => n.Id == fanInId);
            // Reachable when FindFanInNodes kept an ID with no node behind it; the merge is
            // skipped and nothing downstream of it runs.
            if (fanInNode == null)
            {
                Serilog.Log.Warning("[WorkflowEngine] 합류점 노드가 워크플로에 없어 건너뜀 — 합류 뒤 하류는 돌지 않는다 · 노드 {NodeId} · 갈래 {Paths}개 (run {Run})",
                    fanInId, nextNodes.Count, WorkflowRunTrace.RunShort(context.RunId));
                continue;
            }

            // The guard keeps only wait-all merge nodes; first-completion and last-completion
            // merge nodes were run inside the paths.
            if (!WaitsForAll(fanInNode)) continue; // 첫 완료 1회 / 마지막 완료 1회 합류점은 갈래 안에서 이미 실행됐다

            // Router fan-outs pass the router's own predecessor to the merge node; plain fan-outs
            // merge all collected path outputs into one map.
            var mergedPredecessor = isBranchRouter
                ? predecessor
                : WorkflowExecutionContext.MergePredecessorOutputs(collectedOutputs);

            // The merge node and everything after it run through the normal recursive walker.
            await ExecuteNodeAsync(fanInNode, context, mergedPredecessor, ct);
        }
    }

    /// <summary>Fan-out 경로 하나를 합류점 직전까지 순환으로 걷는다.
    /// 갈래 안 ForEachRow/Parallel/Loop 는 단일 선형 경로로 따라갈 수 없다 — 예외를 던지지 않고
    /// 경고를 남기고 갈래만 끝낸다. 호출부는 지금까지 한 것만 머지한다.</summary>
    private async Task<Dictionary<string, WorkflowDataValue>> ExecuteFanOutPathAsync(
        WorkflowNode startNode, WorkflowExecutionContext context, ISet<string> stopBeforeIds,
        Dictionary<string, WorkflowDataValue> initialPredecessor, CancellationToken ct)
    {
        // Walks iteratively, not recursively. A continue result follows context.NextNode, a single
        // successor, so only one continuation is followed inside a path.
        WorkflowNode? cur = startNode;
        var currentPredecessor = initialPredecessor;
        while (cur != null)
        {
            var node = cur;
            if (context.IsCancelled) throw WorkflowExecutionException.Cancelled(context.RunId);
            // 모두를 기다리는 합류점에 닿으면 갈래를 멈춘다 — 합류는 호출부가 한 번 실행한다
            if (stopBeforeIds.Contains(node.Id) && WaitsForAll(node)) return currentPredecessor;
            // A suspension on this path copy ends the walk with the data gathered so far.
            if (context.IsSuspended) return currentPredecessor;

            // Binding handling matches ExecuteNodeAsync, so attached DataSheet nodes behave the
            // same on and off a path.
            var bindingOutput = node.NodeType.Category() == WorkflowNodeCategory.Action
                ? await CaptureAttachedReadBindsAsync(node, context, ct)
                : new Dictionary<string, WorkflowDataValue>();

            // Uses the same single-node runner as the recursive walker, including timeout, scope
            // and logging.
            var (result, nodeOutput) = await ExecuteSingleNodeAsync(node, context, currentPredecessor, bindingOutput, ct);

            if (node.NodeType.Category() == WorkflowNodeCategory.Action)
                await CaptureAttachedWriteBindsAsync(node, nodeOutput, context, ct);

            switch (result)
            {
                case NodeExecutionResult.Continue:
                    cur = context.NextNode(node);
                    currentPredecessor = nodeOutput;
                    break;
                case NodeExecutionResult.Branch branch:
                    // Follows one target for the chosen output; a Filter node's output is replaced
                    // by an empty map, as in ExecuteNodeAsync.
                    cur = context.BranchTarget(node, branch.OutputIndex);
                    currentPredecessor = node.NodeType == WorkflowNodeType.ActionFilter
                        ? new Dictionary<string, WorkflowDataValue>() : nodeOutput;
                    break;
                case NodeExecutionResult.Suspended suspended:
                    // The path ends after the suspension is saved and announced.
                    await SuspendRunAsync(node, context, suspended.CheckpointId);
                    return currentPredecessor;
                case NodeExecutionResult.ForEachRow forEachRow:
                    // Row iteration inside a path is skipped with a warning, and the skip is also
                    // added to the node's result line; nothing downstream of it runs on this path.
                    Serilog.Log.Warning("[워크플로/노드] {Node} 갈래(fan-out) 안의 행 반복은 지원하지 않는다 — 행 {Rows}개 반복을 건너뛰고 이 갈래를 끝낸다(하류 미실행) · {Name} (run {Run})",
                        WorkflowRunTrace.NodeLabel(node), forEachRow.Rows.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    EmitBranchSkipWarning(node, context, LoopInsideBranchSkippedKey);
                    return currentPredecessor;
                case NodeExecutionResult.Loop:
                    // A nested loop is skipped the same way, with its own warning key on the
                    // result line.
                    Serilog.Log.Warning("[워크플로/노드] {Node} 갈래(fan-out) 안의 반복은 지원하지 않는다 — 반복을 건너뛰고 이 갈래를 끝낸다 · {Name} (run {Run})",
                        WorkflowRunTrace.NodeLabel(node), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    EmitBranchSkipWarning(node, context, NestedFilterLoopSkippedKey);
                    return currentPredecessor;
                case NodeExecutionResult.Parallel parallel:
                    // Parallel paths are skipped with a warning only; no result-line warning is
                    // added.
                    Serilog.Log.Warning("[워크플로/노드] {Node} 갈래(fan-out) 안의 병렬 실행은 지원하지 않는다 — 병렬 경로 {Paths}개를 건너뛰고 이 갈래를 끝낸다 · {Name} (run {Run})",
                        WorkflowRunTrace.NodeLabel(node), parallel.Paths.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    return currentPredecessor;
                default:
                    // Stop and any other result end the path.
                    return currentPredecessor; // NodeExecutionResult.Stop, 갈래 끝.
            }
        }
        return currentPredecessor;
    }


    // 건너뛴 반복을 노드 결과 줄에 경고로 싣는다 — 기존 결과가 있으면 그 필드 뒤에 붙인다.
    private static void EmitBranchSkipWarning(WorkflowNode node, WorkflowExecutionContext context, string messageKey)
    {
        // Appends a warning field to the node's latest outcome using a record copy, or emits a new
        // generic outcome when none exists; failures are only logged.
        try
        {
            var previous = context.NodeOutcomes.LastOrDefault(o => o.NodeId == node.Id);
            var fields = new List<NodeOutcomeField>(previous?.Fields ?? Array.Empty<NodeOutcomeField>())
            {
                new("wf.outcome.data.warning", new NodeOutcomeValue.LocalizedKey(messageKey)),
            };
            if (previous != null) context.EmitOutcome(previous with { Fields = fields });
            else context.EmitOutcome(node, NodeOutcomeKind.Generic, fields);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[워크플로/노드] 갈래 건너뜀 경고를 노드 결과에 못 실음 — {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// For each start node, a breadth-first walk over every connection counts how many starts reach
    /// each node; a count of 2 or more makes it a candidate merge point. Example: starts A and B
    /// both reach M1 and then M2, so both count 2. Because M1 reaches M2, only M1 is returned.
    /// </summary>
    private static HashSet<string> FindFanInNodes(IReadOnlyList<WorkflowNode> startNodes, WorkflowExecutionContext context)
    {
        var nodeId2Depth = new Dictionary<string, int>();
        foreach (var start in startNodes)
        {
            var queue = new Queue<string>();
            queue.Enqueue(start.Id);
            var visitedForPath = new HashSet<string>();
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                // A visited set per start keeps cycles finite and counts each node at most once
                // per start.
                if (!visitedForPath.Add(current)) continue;
                nodeId2Depth[current] = nodeId2Depth.GetValueOrDefault(current) + 1;
                foreach (var conn in context.Workflow.Connections.Where(c => c.FromNodeId == current))
                    queue.Enqueue(conn.ToNodeId);
            }
        }
        // A node reached from at least two starts is where paths meet.
        var multiVisited = nodeId2Depth.Where(kv => kv.Value >= 2).Select(kv => kv.Key).ToHashSet();
        // 모두를 기다리는 합류점만 남기고, 그중 다른 합류점 하류에 있는 것은 뺀다.
        var waitAllCandidates = multiVisited.Where(id =>
        {
            var node = context.Workflow.Nodes.FirstOrDefault(n => n.Id == id);
            // IDs with no node are kept, so the caller can warn about them; non-wait-all nodes are
            // dropped because paths run them themselves.
            return node == null || WaitsForAll(node);
        }).ToHashSet();
        // Candidates downstream of another candidate are dropped, leaving only the first meeting
        // points.
        return waitAllCandidates.Where(m =>
            !waitAllCandidates.Any(o => o != m && Reaches(o, m, context))).ToHashSet();
    }

    /// <summary>이 합류점이 모든 갈래를 기다리는지 — End 는 항상 wait_all, 그 외는 MergeMode(기본 wait_all).</summary>
    private static bool WaitsForAll(WorkflowNode node)
    {
        // End nodes always wait for all paths; other nodes wait for all unless their MergeMode
        // says otherwise, and an unset mode counts as wait-all.
        if (node.NodeType.Category() == WorkflowNodeCategory.End) return true;
        return (node.Config.MergeMode ?? MergeMode.WaitAll) == MergeMode.WaitAll;
    }

    /// <summary>
    /// Breadth-first walk from the successors of from; true as soon as to is dequeued, false when
    /// every reachable node has been seen.
    /// </summary>
    private static bool Reaches(string from, string to, WorkflowExecutionContext context)
    {
        var visited = new HashSet<string> { from };
        var queue = new Queue<string>(context.Workflow.Connections
            .Where(c => c.FromNodeId == from).Select(c => c.ToNodeId));
        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            if (cur == to) return true;
            if (visited.Add(cur))
                foreach (var conn in context.Workflow.Connections.Where(c => c.FromNodeId == cur))
                    queue.Enqueue(conn.ToNodeId);
        }
        return false;
    }

    /// <summary>
    /// Runs the linear body once per row on its own isolated copy, merges the results, and then
    /// continues at the node after the body.
    /// </summary>
    private async Task ExecuteForEachRowAsync(
        WorkflowNode node,
        NodeExecutionResult.ForEachRow forEach,
        Dictionary<string, WorkflowDataValue> nodeOutput,
        WorkflowExecutionContext context,
        CancellationToken ct)
    {
        // The body is the NextNode chain after this node, up to the first End node or revisited
        // node.
        var loopBodyNodes = CollectLoopBodyNodes(node, context);
        var loopBodyIds = loopBodyNodes.Select(n => n.Id).ToHashSet();

        var lastBodyNode = loopBodyNodes.LastOrDefault();
        // The rejoin node is whatever stopped the chain: the first End node, a node already in the
        // chain, or null when the chain simply ends.
        var rejoinNode = lastBodyNode != null ? context.NextNode(lastBodyNode) : null;

        // Taken once, so every row starts from the same data and never sees another row's writes.
        var baseSnapshot = context.IsScopedMode ? context.GlobalLayerSnapshot() : context.DataStoreSnapshot();
        var errors = new List<Exception>();
        // Keyed by node ID, so the last row to run a node wins. Example: 3 rows through body node
        // X leaves row 3's output for X.
        var pendingOutputs = new Dictionary<string, Dictionary<string, WorkflowDataValue>>();

        try
        {
            for (var index = 0; index < forEach.Rows.Count; index++)
            {
                // Cancellation stops the loop at once; the outputs collected so far are still
                // merged by the finally block.
                if (context.IsCancelled)
                    throw WorkflowExecutionException.Cancelled(context.RunId);
                if (context.IsSuspended) break;

                var row = forEach.Rows[index];
                // Each column is exposed under four names. Example: column Price with cell "120"
                // sets Price, sheet_Price, first_Price and sheet_first_Price all to "120"; a
                // missing cell gives an empty string.
                var rowLayer = new Dictionary<string, WorkflowDataValue>();
                foreach (var col in forEach.Sheet.Columns)
                {
                    var cellValue = row.Cells.GetValueOrDefault(col.Id) ?? string.Empty;
                    rowLayer[col.Name] = WorkflowDataValue.String(cellValue);
                    rowLayer["sheet_" + col.Name] = WorkflowDataValue.String(cellValue);
                    rowLayer["first_" + col.Name] = WorkflowDataValue.String(cellValue);
                    rowLayer["sheet_first_" + col.Name] = WorkflowDataValue.String(cellValue);
                }
                rowLayer["current_row_id"] = WorkflowDataValue.String(row.Id);
                rowLayer["current_iteration_index"] = WorkflowDataValue.Int(index);
                rowLayer["current_iteration_total"] = WorkflowDataValue.Int(forEach.Rows.Count);
                rowLayer["is_row_iteration"] = WorkflowDataValue.Bool(true);
                // Each row's copy sees a sheet of exactly one row.
                rowLayer["sheet_row_count"] = WorkflowDataValue.Int(1);

                // An isolated copy of the base snapshot with the row layer on top.
                var rowCtx = context.IsolatedCopy(baseSnapshot, rowLayer);
                // Linked so that cancelling the main context also cancels this row's copy.
                rowCtx.SetCancelParent(context); // 로그아웃 취소가 행 컨텍스트에도 닿게
                try
                {
                    // 행 본문을 순환으로 걷는다
                    var firstBody = context.NextNode(node);
                    // The walk starts at this node's successor and stays inside the body IDs.
                    if (firstBody != null)
                        await ExecuteLoopBodyAsync(firstBody, rowCtx, loopBodyIds, nodeOutput, ct);
                    // 행 본문 안 승인 대기로 멈췄으면 남은 행은 돌지 않는다.
                    if (rowCtx.IsSuspended)
                    {
                        // A suspension in a row is logged here; whether further rows run depends
                        // on the main context's suspended check at the top of the loop.
                        Serilog.Log.Warning("[WorkflowEngine] 행별 반복 [{Index}/{Total}] 본문 안 승인 대기 — 이 행에서 실행 전체를 멈춘다(남은 {Remaining}행은 돌지 않고, 승인하면 이 행만 이어 간다) · {Name} (run {Run})",
                            index + 1, forEach.Rows.Count, forEach.Rows.Count - index - 1, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    }
                    // 행 본문의 노드 출력을 모아 두었다가 반복이 끝나면 본 컨텍스트에 머지한다.
                    foreach (var (nodeId, nodeOut) in rowCtx.NodeOutputsSnapshot())
                        pendingOutputs[nodeId] = nodeOut;
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error("[WorkflowEngine] 행별 반복 [{Index}/{Total}] 실패: {Reason} — {Name} (run {Run})",
                        index + 1, forEach.Rows.Count, WorkflowRunTrace.DescribeFailure(ex), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    // A failed row is counted and the next row still runs.
                    errors.Add(ex);
                }
                finally
                {
                    // Outcomes and log entries are merged after every row, even a failed one, so
                    // the main run shows each row's steps.
                    context.MergeNodeOutcomes(rowCtx.ExportNodeOutcomes());
                    context.MergeExecutionLog(rowCtx.ExecutionLog);
                }
            }
        }
        finally
        {
            // Outputs are merged once, in finally, so a cancellation part-way still keeps what
            // earlier rows produced.
            if (pendingOutputs.Count > 0)
                context.MergeNodeOutputs(pendingOutputs);
        }

        // Only all rows failing fails the run; zero rows never throws, and partial failures
        // continue to the rejoin node.
        if (forEach.Rows.Count > 0 && errors.Count == forEach.Rows.Count)
        {
            Serilog.Log.Error("[WorkflowEngine] 행별 반복 전체 실패 ({Count}건): {Name} (run {Run})", errors.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
            throw errors.First(); // 원본 예외를 던진다(fan-out 과 동일 계약)
        }

        // The rejoin node gets the ForEachRow node's output as its predecessor, not a row's
        // output.
        if (rejoinNode != null && !context.IsSuspended)
            await ExecuteNodeAsync(rejoinNode, context, nodeOutput, ct);
    }

    /// <summary>
    /// Runs the body either a fixed number of times on isolated copies, or while a condition holds
    /// on the main context; it leaves through output 1 in both cases.
    /// </summary>
    private async Task ExecuteFilterLoopAsync(
        WorkflowNode node,
        WorkflowLoopKind kind,
        Dictionary<string, WorkflowDataValue> nodeOutput,
        WorkflowExecutionContext context,
        CancellationToken ct)
    {
        var loopBodyNodes = CollectLoopBodyNodes(node, context);
        // Output 1 is the exit and is removed from the body set, so a body walk stops before
        // reaching it.
        var exitTarget = context.BranchTarget(node, outputIndex: 1);
        var loopBodyIds = loopBodyNodes.Select(n => n.Id).ToHashSet();
        if (exitTarget != null) loopBodyIds.Remove(exitTarget.Id);

        // 본문 첫 노드 — 다음 노드가 본문 안일 때만.
        var firstNode = context.NextNode(node);
        // The body has a first node only when this node's successor is inside the body set;
        // otherwise passes run nothing.
        var firstBody = (firstNode != null && loopBodyIds.Contains(firstNode.Id)) ? firstNode : null;
        var errors = new List<Exception>();

        // 횟수 반복 — 회차마다 격리 컨텍스트에서 본문을 순차 실행한다
        if (kind is WorkflowLoopKind.Count count)
        {
            // Negative counts become zero, which runs no passes and goes straight to the exit.
            var iterations = Math.Max(0, count.Iterations);
            // Each pass starts from the same snapshot, so passes never see each other's writes,
            // the same as rows.
            var baseSnapshot = context.IsScopedMode ? context.GlobalLayerSnapshot() : context.DataStoreSnapshot();
            var pendingOutputs = new Dictionary<string, Dictionary<string, WorkflowDataValue>>();
            Serilog.Log.Information("[WorkflowEngine] 횟수 반복 시작: {Count}회 × 본문 {Nodes}노드 · {Name} (run {Run})",
                iterations, loopBodyIds.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
            try
            {
                for (var index = 0; index < iterations; index++)
                {
                    if (context.IsCancelled)
                        throw WorkflowExecutionException.Cancelled(context.RunId);
                    if (context.IsSuspended) break;

                    // Pass variables are zero-based: with 3 iterations, current_iteration_index
                    // runs 0, 1, 2 and current_iteration_total stays 3.
                    var iterationLayer = new Dictionary<string, WorkflowDataValue>
                    {
                        ["current_iteration_index"] = WorkflowDataValue.Int(index),
                        ["current_iteration_total"] = WorkflowDataValue.Int(iterations),
                        ["is_loop_iteration"] = WorkflowDataValue.Bool(true),
                    };

                    var iterCtx = context.IsolatedCopy(baseSnapshot, iterationLayer);
                    iterCtx.SetCancelParent(context); // 로그아웃 취소가 회차 컨텍스트에도 닿게
                    try
                    {
                        if (firstBody != null)
                            await ExecuteLoopBodyAsync(firstBody, iterCtx, loopBodyIds, nodeOutput, ct);
                        foreach (var (nodeId, nodeOut) in iterCtx.NodeOutputsSnapshot())
                            pendingOutputs[nodeId] = nodeOut;
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error("[WorkflowEngine] 횟수 반복 [{Index}/{Total}] 실패: {Reason} — {Name} (run {Run})",
                            index + 1, iterations, WorkflowRunTrace.DescribeFailure(ex), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                        errors.Add(ex);
                    }
                    finally
                    {
                        context.MergeNodeOutcomes(iterCtx.ExportNodeOutcomes());
                        context.MergeExecutionLog(iterCtx.ExecutionLog);
                    }
                }
            }
            finally
            {
                if (pendingOutputs.Count > 0)
                    context.MergeNodeOutputs(pendingOutputs);
            }

            // Only all passes failing fails the run; zero passes never throws.
            if (iterations > 0 && errors.Count == iterations)
            {
                Serilog.Log.Error("[WorkflowEngine] 횟수 반복 전체 실패 ({Count}건): {Name} (run {Run})", errors.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                throw errors.First(); // 행별 반복 전체 실패와 같은 계약
            }
            // 반복이 끝나면 exitTarget 으로 나간다.
            if (exitTarget != null && !context.IsSuspended)
                await ExecuteNodeAsync(exitTarget, context, nodeOutput, ct);
            return;
        }

        // 조건 반복 — 판정이 참인 동안 본문을 돈다. 끝나거나 상한에 닿으면 exitTarget 으로 나간다.
        if (kind is WorkflowLoopKind.Condition condition)
        {
            // At least one pass is allowed. Example: MaxIterations 0 becomes 1, and 5 allows up to
            // 5 passes.
            var iterations = Math.Max(1, condition.MaxIterations);
            // Without a FilterExecutor to test the condition, no pass runs and control goes to the
            // exit.
            if (_registry.Executor(node.NodeType) is not FilterExecutor evaluator)
            {
                Serilog.Log.Warning("[WorkflowEngine] 조건 반복 판정기 없음({Type}) — 본문을 돌리지 않고 종료로 간다 · {Name} (run {Run})",
                    node.NodeType.RawValue(), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
            }
            else
            {
                Serilog.Log.Information("[WorkflowEngine] 조건 반복 시작 (상한 {Max}) × 본문 {Nodes}노드 · {Name} (run {Run})",
                    iterations, loopBodyIds.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                var index = 0;
                while (index < iterations)
                {
                    if (context.IsCancelled)
                        throw WorkflowExecutionException.Cancelled(context.RunId);
                    if (context.IsSuspended) break;

                    // These values are written into the main context before each test; the
                    // condition passes are not isolated, so body writes carry over to the next
                    // test.
                    context.Store("current_iteration_index", index);   // 0-based
                    context.Store("loop_index", index);
                    context.Store("loop_iteration", index + 1);        // 1-based
                    context.Store("loop_max", iterations);
                    context.Store("is_loop_iteration", true);

                    // The condition is tested before each pass; the first false ends the loop
                    // without running the body.
                    if (!await evaluator.EvaluatePassAsync(node, context, ct))
                        break;

                    // A cancelled-code workflow exception propagates and ends the loop; any other
                    // failure is counted, and the next pass is still tested.
                    try
                    {
                        if (firstBody != null)
                            await ExecuteLoopBodyAsync(firstBody, context, loopBodyIds, nodeOutput, ct);
                    }
                    catch (Exception ex)
                        when (ex is not WorkflowExecutionException wee || wee.Code != WorkflowExecutionException.ErrorCode.Cancelled)
                    {
                        Serilog.Log.Error("[WorkflowEngine] 조건 반복 [{Index}] 실패: {Reason} — {Name} (run {Run})",
                            index + 1, WorkflowRunTrace.DescribeFailure(ex), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                        errors.Add(ex);
                    }
                    // Counted whether or not the pass failed, so failures use up the allowed
                    // passes.
                    index++;
                }
                // Example: with a cap of 5 and a condition that stays true, index reaches 5 and
                // the cap warning is logged. Condition-loop failures never fail the run.
                if (index >= iterations)
                    Serilog.Log.Warning("[WorkflowEngine] 조건 반복 상한({Max}) 도달 — 강제 종료 · {Name} (run {Run})",
                        iterations, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                else
                    Serilog.Log.Information("[WorkflowEngine] 조건 반복 끝 — {Count}회 돌았다(실패 {Failed}) · {Name} (run {Run})",
                        index, errors.Count, WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
            }
        }
        // Reached after a condition loop or when no condition checker was found, unless the run
        // was suspended.
        if (exitTarget != null && !context.IsSuspended)
            await ExecuteNodeAsync(exitTarget, context, nodeOutput, ct);
    }

    /// <summary>
    /// Follows NextNode from the loop node, collecting nodes until an End node, a repeat or the end
    /// of the chain.
    /// </summary>
    private static List<WorkflowNode> CollectLoopBodyNodes(WorkflowNode node, WorkflowExecutionContext context)
    {
        var nodes = new List<WorkflowNode>();
        // 방문 ID 세트 — 본문이 이미 모은 노드로 되돌아오면(순환) 멈춘다
        var visited = new HashSet<string>(StringComparer.Ordinal) { node.Id };
        var nextNode = context.NextNode(node);
        while (nextNode != null)
        {
            var candidate = nextNode;
            // The loop node itself starts in the visited set, so a body that leads back to it
            // stops there.
            if (candidate.NodeType.Category() == WorkflowNodeCategory.End || !visited.Add(candidate.Id)) break;
            nodes.Add(candidate);
            nextNode = context.NextNode(candidate);
        }
        return nodes;
    }

    /// <summary>반복 본문 순환 — ExecuteFanOutPathAsync 와 같은 선형 걷기다.
    /// startNode 에서 출발해 loopBodyIds 밖 노드에 닿으면 멈춘다. Branch 는 대상이 본문 안이면 계속, 밖이면 멈춘다.
    /// Suspended → SuspendRunAsync 후 중단. 본문 안 Loop 는 경고를 남기고 이 회차를 끝낸다;
    /// ForEachRow/Parallel/Stop 은 이 회차를 그냥 끝낸다.</summary>
    private async Task ExecuteLoopBodyAsync(
        WorkflowNode startNode, WorkflowExecutionContext context, ISet<string> loopBodyIds,
        Dictionary<string, WorkflowDataValue> initialPredecessor, CancellationToken ct)
    {
        // Walks the body iteratively and stops at the first node outside the body set.
        WorkflowNode? node = startNode;
        var currentPredecessor = initialPredecessor;
        // A second visit within one pass ends that pass, as a guard against cycles not caught when
        // the body was collected.
        var visitedThisPass = new HashSet<string>(StringComparer.Ordinal);
        while (node != null)
        {
            var cur = node;
            // Leaving the body set is the normal end of a pass.
            if (!loopBodyIds.Contains(cur.Id)) break;
            if (context.IsCancelled) throw WorkflowExecutionException.Cancelled(context.RunId);
            // 한 회차 안 두 번째 방문 — 숨은 순환 안전망
            if (!visitedThisPass.Add(cur.Id))
            {
                Serilog.Log.Warning("[WorkflowEngine] 반복 본문이 {Node} 로 되돌아왔다 — 이 회차 본문을 끝낸다(사이클) · {Name} (run {Run})",
                    WorkflowRunTrace.NodeLabel(cur), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                break;
            }
            // Same binding handling as the other walkers.
            var bindingOutput = cur.NodeType.Category() == WorkflowNodeCategory.Action
                ? await CaptureAttachedReadBindsAsync(cur, context, ct)
                : new Dictionary<string, WorkflowDataValue>();

            // The loop walker goes through the same single-node runner, so per-node timeouts and
            // logging apply inside loop bodies too.
            var (result, output) = await ExecuteSingleNodeAsync(cur, context, currentPredecessor, bindingOutput, ct);

            if (cur.NodeType.Category() == WorkflowNodeCategory.Action)
                await CaptureAttachedWriteBindsAsync(cur, output, context, ct);

            switch (result)
            {
                case NodeExecutionResult.Continue:
                    node = context.NextNode(cur);
                    currentPredecessor = output;
                    break;
                case NodeExecutionResult.Branch b:
                {
                    // A branch target outside the body, or no target at all, ends this pass.
                    var target = context.BranchTarget(cur, b.OutputIndex);
                    if (target == null || !loopBodyIds.Contains(target.Id))
                    {
                        node = null; // 본문 밖으로 탈출 — 순환 끝
                    }
                    else
                    {
                        node = target;
                        currentPredecessor = cur.NodeType == WorkflowNodeType.ActionFilter
                            ? new() : output; // Filter 출력은 넘기지 않는다
                    }
                    break;
                }
                case NodeExecutionResult.Suspended suspended:
                    // 본문 안 승인 대기
                    await SuspendRunAsync(cur, context, suspended.CheckpointId);
                    node = null;
                    break;
                case NodeExecutionResult.Loop:
                    // 본문 안 반복은 지원하지 않는다 — 결과 줄에 건너뜀 경고를 싣는다.
                    Serilog.Log.Warning("[워크플로/노드] {Node} 반복 본문 안의 반복은 지원하지 않는다 — 건너뛰고 이 회차 본문을 끝낸다 · {Name} (run {Run})",
                        WorkflowRunTrace.NodeLabel(cur), WfName(context.Workflow), WorkflowRunTrace.RunShort(context.RunId));
                    // A nested loop is skipped, with a warning added to the node's result line.
                    EmitBranchSkipWarning(cur, context, NestedFilterLoopSkippedKey);
                    node = null;
                    break;
                default: // Stop, ForEachRow, Parallel
                    // Stop, ForEachRow and Parallel end the pass without a warning.
                    node = null;
                    break;
            }
        }
    }



    /// <summary>워크플로우에 연결된 DataSheet 노드를 선제적으로 로드한다.
    /// 트리거 노드 실행 직후 1회 실행되어, ActionDataSheet의 데이터를 다른 노드가 미리 참조할 수 있게 한다.
    /// for-each-row 모드와 반복 DataSheet는 반복 처리 시 로드되므로 제외한다.
    /// DataSheetMode==Read인 노드만 선적재한다. 선적재 실패는 건너뛰고 노드 자리에서 다시 실행한다.</summary>
    private async Task PreloadLinkedDataSheetsAsync(
        WorkflowExecutionContext context,
        CancellationToken ct)
    {
        // Only DataSheet-family nodes with an import path are candidates.
        var dataSheetNodes = context.Workflow.Nodes
            .Where(n => n.IsDataSheetFamily)
            .Where(n => !string.IsNullOrWhiteSpace(n.Config.DataSheetImportPath))
            .ToList();

        foreach (var dataNode in dataSheetNodes)
        {
            // Only read mode is preloaded; an unset mode counts as read.
            if ((dataNode.Config.DataSheetMode ?? DataSheetMode.Read) != DataSheetMode.Read)
                continue;
            if (dataNode.Config.DataSheetForEachRow == true)
                continue;
            if (dataNode.NodeType == WorkflowNodeType.ActionLoopDataSheet)
                continue;

            try
            {
                // Runs the node directly on the context; a failure is logged and the node still
                // runs normally in its own place later.
                await ExecuteSatelliteDataSheetNodeAsync(dataNode, context, ct);
            }
            catch (Exception ex)
            {
                Log.Warning("[WorkflowEngine] 파일=DB 선적재 실패(건너뜀 — 노드 자리에서 다시 실행) {Node} — {Reason} (run {Run})",
                    WorkflowRunTrace.NodeLabel(dataNode), WorkflowRunTrace.DescribeFailureForLog(ex), WorkflowRunTrace.RunShort(context.RunId));
            }
        }
    }

    /// <summary>
    /// In scoped mode each read binding runs in its own scope and its output is collected, with
    /// later keys overwriting earlier ones. Outside scoped mode the binding writes straight into
    /// the context and the returned map stays empty.
    /// </summary>
    private async Task<Dictionary<string, WorkflowDataValue>> CaptureAttachedReadBindsAsync(
        WorkflowNode host, WorkflowExecutionContext context, CancellationToken ct)
    {
        var captured = new Dictionary<string, WorkflowDataValue>();
        foreach (var dbNode in FindAttachedBindingNodes(host, context))
        {
            if ((dbNode.Config.DataSheetMode ?? DataSheetMode.Read) != DataSheetMode.Read) continue;

            if (context.IsScopedMode)
            {
                context.EnterNodeScope(new(), new());
                await ExecuteSatelliteDataSheetNodeAsync(dbNode, context, ct);
                foreach (var kv in context.ExitNodeScope())
                    captured[kv.Key] = kv.Value;
            }
            else
            {
                await ExecuteSatelliteDataSheetNodeAsync(dbNode, context, ct);
            }
        }

        return captured;
    }

    /// <summary>
    /// Each write binding runs in a scope seeded with the host's output, so it can read what the
    /// host produced; the scope's own output is discarded.
    /// </summary>
    private async Task CaptureAttachedWriteBindsAsync(
        WorkflowNode host, Dictionary<string, WorkflowDataValue> hostOutput,
        WorkflowExecutionContext context, CancellationToken ct)
    {
        foreach (var dbNode in FindAttachedBindingNodes(host, context))
        {
            if ((dbNode.Config.DataSheetMode ?? DataSheetMode.Read) != DataSheetMode.Write) continue;

            if (context.IsScopedMode)
            {
                context.EnterNodeScope(hostOutput, new());
                await ExecuteSatelliteDataSheetNodeAsync(dbNode, context, ct);
                context.ExitNodeScope();
            }
            else
            {
                await ExecuteSatelliteDataSheetNodeAsync(dbNode, context, ct);
            }
        }
    }

    /// <summary>
    /// A binding is a DataSheet-family node connected into the host's input 1 or out of its output
    /// 1; each node is listed once, in connection order.
    /// </summary>
    private static List<WorkflowNode> FindAttachedBindingNodes(WorkflowNode host, WorkflowExecutionContext context)
    {
        var workflow = context.Workflow;
        var visited = new HashSet<string>();
        var results = new List<WorkflowNode>();
        foreach (var conn in workflow.Connections)
        {
            string? dbId = null;
            if (conn.ToNodeId == host.Id && conn.ToInputIndex == 1)
                dbId = conn.FromNodeId;
            else if (conn.FromNodeId == host.Id && conn.FromOutputIndex == 1)
                dbId = conn.ToNodeId;

            if (dbId != null && !visited.Contains(dbId))
            {
                var dbNode = workflow.Nodes.FirstOrDefault(n => n.Id == dbId);
                if (dbNode != null && dbNode.IsDataSheetFamily)
                {
                    visited.Add(dbId);
                    results.Add(dbNode);
                }
            }
        }
        return results;
    }

    /// <summary>
    /// A reduced runner: a permission check, the executor under the same per-node timeout, and
    /// start, success or failure entries. It has no span, broadcast, debug-panel line or outcome
    /// logging.
    /// </summary>
    private async Task ExecuteSatelliteDataSheetNodeAsync(WorkflowNode node, WorkflowExecutionContext context, CancellationToken ct)
    {
        context.PermissionEnforcer.CheckPermission(node.NodeType);

        var executor = _registry.Executor(node.NodeType)
            ?? throw WorkflowExecutionException.ExecutorNotFound(node.NodeType);

        context.LogNodeStart(node);
        var timeoutSeconds = node.NodeType.DefaultTimeoutSeconds(node.Config);

        try
        {
            await ExecuteWithTimeoutAsync(executor, node, context, timeoutSeconds, ct);

            context.LogNodeSuccess(node.Id);
            context.MarkNodeCompleted(node.Id);
        }
        catch (Exception ex)
        {
            context.LogNodeFailure(node.Id, ex);
            throw;
        }
    }

    /// <summary>
    /// The run starts at the first trigger node, or at the node that trigger is attached to when
    /// that node exists; no trigger throws NoTriggerNode.
    /// </summary>
    private async Task ExecuteWithWorkflowTimeoutAsync(
        WorkflowDefinition workflow,
        WorkflowExecutionContext context,
        int timeoutSeconds,
        CancellationToken ct)
    {
        var triggerNode = workflow.Nodes.FirstOrDefault(n => n.NodeType.Category() == WorkflowNodeCategory.Trigger)
            ?? throw WorkflowExecutionException.NoTriggerNode(workflow.Id);

        var nodeToExecute = triggerNode;
        if (triggerNode.AttachedToNodeId is string hostId)
        {
            var host = workflow.Nodes.FirstOrDefault(n => n.Id == hostId);
            if (host != null)
            {
                Serilog.Log.Information("[WorkflowEngine] 부착 트리거 — 시작점을 호스트로: {Host} (trigger={Trigger})",
                    WorkflowRunTrace.NodeLabel(host), WorkflowRunTrace.NodeLabel(triggerNode));
                nodeToExecute = host;
            }
        }

        // Linked to the run token so that cancelling either one stops both the nodes and the
        // timer.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var runTask = ExecuteNodeAsync(nodeToExecute, context, ct: cts.Token);
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cts.Token);

        // The timer uses the same linked token, so a caller cancellation ends the timer early and
        // it wins the race.
        var winner = await Task.WhenAny(runTask, timeoutTask);
        if (winner == timeoutTask && !runTask.IsCompleted)
        {
            // If the outer token is set, the timer won because of cancellation, not time; that is
            // reported as Cancelled rather than as a timeout.
            if (ct.IsCancellationRequested)
            {
                cts.Cancel();
                // The abandoned run task may still fault later; this continuation reads its
                // exception so it does not surface as an unobserved task exception.
                runTask.ContinueWith(t => { _ = t.Exception; },
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                throw WorkflowExecutionException.Cancelled(context.RunId);
            }
            cts.Cancel();
            // 워크플로우 하드 타임아웃 — 취소에 반응하지 않는 노드의 Task 는 방치될 수 있다.
            Serilog.Log.Warning("[WorkflowEngine][#2004] 워크플로우 타임아웃({Timeout}s) 발동·반환 — '{Name}'. 취소 미반응 노드는 Task 가 방치될 수 있음. workflowId={WfId}",
                timeoutSeconds, WfName(workflow), workflow.Id);

            // 방치될 runTask 의 예외가 UnobservedTaskException 으로 남지 않도록 관측한다.
            runTask.ContinueWith(t => { _ = t.Exception; },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // A true timeout after 600 seconds by default; the abandoned task's exception is read
            // by the continuation set up above.
            throw WorkflowExecutionException.WorkflowTimeout(workflow.Id, timeoutSeconds);
        }

        // The run finished first; cancelling stops the timer, and awaiting rethrows any node
        // failure.
        cts.Cancel();
        await runTask;
    }

    /// <summary>
    /// Races the executor against the node's timeout with the same cancellation trick as the
    /// whole-run timeout, and keeps the node deadline and aggregate ledger in step.
    /// </summary>
    private static async Task<NodeExecutionResult> ExecuteWithTimeoutAsync(
        INodeExecutor executor,
        WorkflowNode node,
        WorkflowExecutionContext context,
        int timeoutSeconds,
        CancellationToken ct,
        // AI 곁실패 수집 — 타임아웃 때 AI 응답 대기 중이었는지 판정한다.
        AiNodeSink? aiSink = null)
    {
        // The executing node type is set on the context before the executor runs.
        context.SetExecutingNodeType(node.NodeType);

        // 노드 마감 시각을 세운다 — 끝나면 바깥 예산으로 되돌린다.
        var previousDeadline = context.RemainingBudget is { } remaining
            ? DateTime.UtcNow + remaining
            : (DateTime?)null;
        // Example: with 30 seconds of outer budget and a 60-second node timeout, the deadline
        // becomes 60 seconds from now and is then restored to the outer one. With no outer budget,
        // MinValue is restored.
        context.SetNodeDeadline(DateTime.UtcNow.AddSeconds(timeoutSeconds));
        // 집계(원장)는 노드 실행마다 새로 센다
        context.ResetAggregate();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The executor gets the linked token, so both the caller's cancellation and a timeout
            // reach it.
            var execTask = executor.ExecuteAsync(node, context, cts.Token);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds), cts.Token);
            var winner = await Task.WhenAny(execTask, timeoutTask);

            if (winner == timeoutTask && !execTask.IsCompleted)
            {
                // Outer cancellation ends the timer early; the remaining work is marked abandoned
                // and the executor task is watched for late failures.
                if (ct.IsCancellationRequested)
                {
                    cts.Cancel();
                    context.Aggregate(static (ref NodeAggregate a) => a.AbandonRemaining("cancelled"));
                    ObserveAbandoned(execTask, node, context.RunId, "cancelled"); // 버려진 건 반드시 본다
                    throw WorkflowExecutionException.Cancelled(context.RunId);
                }

                // AI 응답 대기 중 타임아웃인지
                var aiTimeout = aiSink is { InFlight: > 0 };
                // Cancels the executor's token; an executor that ignores it keeps running
                // unobserved apart from the late-failure watch.
                cts.Cancel();
                Serilog.Log.Warning("[WorkflowEngine][#2004] 노드 타임아웃({Timeout}s) 발동·반환 — {Node} · AI 응답 대기={WaitingAi}. 취소 미반응 노드는 Task 가 방치(누수)될 수 있음. nodeId={NodeId} runId={RunId}",
                    timeoutSeconds, WorkflowRunTrace.NodeLabel(node), aiTimeout, node.Id, context.RunId);
                // 방치될 execTask 의 뒤늦은 실패를 관측한다.
                ObserveAbandoned(execTask, node, context.RunId, aiTimeout ? "ai_timeout" : "node_timeout");
                context.Aggregate(static (ref NodeAggregate a) => a.AbandonRemaining("node_timeout"));
                // A timeout while an AI request was still in flight becomes AiTimeout, which
                // IsAiFailure recognises; otherwise a plain Timeout.
                throw aiTimeout
                    ? WorkflowExecutionException.AiTimeout(node.Id, timeoutSeconds)
                    : WorkflowExecutionException.Timeout(node.Id, timeoutSeconds);
            }

            // The executor finished first; cancelling stops the timer, and awaiting returns the
            // result or rethrows.
            cts.Cancel();
            return await execTask;
        }
        catch (Exception ex)
        {
            // 실패한 노드의 집계 마감
            SettleAggregateOnFailure(node, context, ex);
            // The catch also sees the timeout and cancellation exceptions thrown above, so the
            // aggregate is settled for those too before rethrowing.
            throw;
        }
        finally
        {
            // 다음 노드가 즉시 만료되지 않게 마감 시각을 되돌린다
            context.SetNodeDeadline(previousDeadline ?? DateTime.MinValue);
        }
    }

    /// <summary>실패·취소로 끝난 노드의 집계 마감 — 집계를 발행하고, 진행분이 있으면 결과 줄을 남긴다.</summary>
    private static void SettleAggregateOnFailure(WorkflowNode node, WorkflowExecutionContext context, Exception ex)
    {
        // Failures here are only logged, so they never replace the node's own failure.
        try
        {
            if (ex is OperationCanceledException)
                context.Aggregate(static (ref NodeAggregate a) => a.AbandonRemaining("cancelled"));
            // Publishes at most once per node, because PublishAggregate returns nothing after the
            // ledger is sealed.
            PublishAggregate(context, "WorkflowOrchestrator", "node_" + node.NodeType.RawValue());
            var agg = context.AggregateSnapshot;
            // Example: target 10 with 7 succeeded and 3 abandoned gives "7/10", abandoned 3, and
            // the timeout reason unless the ledger's reason is "cancelled".
            if (agg.Engaged && (agg.Target > 0 || agg.Succeeded > 0))
                context.EmitOutcome(node, NodeOutcomeKind.Generic,
                [
                    new("wf.outcome.progress.collected", new NodeOutcomeValue.Text($"{agg.Succeeded}/{agg.Target}")),
                    new("wf.outcome.progress.abandoned", new NodeOutcomeValue.Count(agg.Abandoned)),
                    new("wf.outcome.progress.reason", new NodeOutcomeValue.LocalizedKey(agg.Reason == "cancelled" ? "wf.webcrawl.partial.reason.cancelled" : "wf.webcrawl.partial.reason.timeout")),
                ]);
        }
        catch (Exception logEx) // 마감 기록 실패는 실행 실패를 가리지 않는다
        {
            Serilog.Log.Debug("[WorkflowEngine] 실패 노드 원장 마감을 끝내지 못함 — {Kind} (run {Run})",
                logEx.GetType().Name, WorkflowRunTrace.RunShort(context.RunId));
        }
    }

    /// <summary>타임아웃·취소로 버려진 execTask 의 뒤늦은 실패를 관측해 경고로 남긴다.
    /// 취소 계열의 메아리는 남기지 않는다. 실행 결과는 바꾸지 않는다.</summary>
    private static void ObserveAbandoned(Task<NodeExecutionResult> execTask, WorkflowNode node, string runId, string why)
    {
        // The label is built up front so the continuation does not touch the node after this
        // method returns.
        string nodeLabel;
        try { nodeLabel = WorkflowRunTrace.NodeLabel(node); }
        catch (Exception labelEx)
        {
            nodeLabel = "?";
            Serilog.Log.Debug("[WorkflowEngine] 버린 노드 표식을 만들지 못함 — {Kind}", labelEx.GetType().Name);
        }
        // Runs only when the task faults; a normal finish or cancellation passes silently. The
        // run's result is never changed by it.
        execTask.ContinueWith(t =>
        {
            // Uses the first inner exception of the AggregateException, or the aggregate itself
            // when there is no inner exception.
            var late = t.Exception?.InnerException ?? t.Exception;
            try
            {
                if (late == null || IsAbandonCancellationEcho(late)) return;
                var reason = WorkflowRunTrace.DescribeFailureForLog(late);
                // A reason ending in ":send_unverified" adds a hint that the mail may already have
                // gone out.
                var sendHint = reason.EndsWith(":send_unverified", StringComparison.Ordinal)
                    ? " · 발송됐을 수 있다(확인 불가 — 다시 보내기 전 보낸편지함 확인)" : string.Empty;
                Serilog.Log.Warning("[WorkflowEngine] 버린 노드가 뒤늦게 실패로 끝남 — {Node} (버린 이유 {Why}) — {Reason}{Hint} · 실행 결과는 바꾸지 않는다 (run {Run})",
                    nodeLabel, why, reason, sendHint, WorkflowRunTrace.RunShort(runId));
                WorkflowRunTrace.LogFailureDetail("[WorkflowEngine] 버린 노드", late, runId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("[WorkflowEngine] 버린 노드 뒤늦은 실패 줄을 만들지 못함 — {Kind}", ex.GetType().Name);
            }
        }, CancellationToken.None,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>버린 노드의 실패가 취소의 메아리인지 — 취소 예외, 또는 취소로 끝난 AI 요청 실패.</summary>
    private static bool IsAbandonCancellationEcho(Exception late)
        => IsCancellation(late)
           || late is WorkflowExecutionException { Code: WorkflowExecutionException.ErrorCode.AiRequestFailed, AiOutcomeCode: "cancelled" }
               or WorkflowExecutionException { Code: WorkflowExecutionException.ErrorCode.AiRequestFailed, InnerException: LlmCallError { Reason: "cancelled" } or OperationCanceledException };

    /// <summary>노드 집계를 한 번만 봉인·발행한다 — 상태 칸을 저장하고 실패/부분 성취를 로그로 남긴다.</summary>
    internal static NodeAggregate.Outcome? PublishAggregate(WorkflowExecutionContext context, string module, string op)
    {
        // Returns null when no work was recorded or when the ledger was already sealed, so a
        // second call does nothing.
        var agg = context.AggregateSnapshot;
        if (!agg.Engaged || !context.SealAggregate()) return null;
        var outcome = agg.Result;
        // The status token and reason are stored on the context, where later nodes can read them.
        context.Store("node_status", NodeAggregate.OutcomeToken(outcome));
        context.Store("node_status_reason", agg.Reason ?? string.Empty);
        var tags = $"target={agg.Target} attempted={agg.Attempted} " +
                   $"success={agg.Succeeded} fail={agg.Failed} abandoned={agg.Abandoned} " +
                   $"reason={agg.Reason}";
        switch (outcome)
        {
            case NodeAggregate.Outcome.Failed:
                Serilog.Log.Error("[집계] {Module}/{Op} 실패: {Tags}", module, op, tags);
                break;
            case NodeAggregate.Outcome.Partial:
                Serilog.Log.Warning("[집계] {Module}/{Op} 부분 성취: {Tags}", module, op, tags);
                // The partial flag feeds the completion event's partial label.
                context.MarkRunPartial();
                break;
            default:
                break;
        }
        return outcome;
    }

    // MARK: - 활동 문지기 브로드캐스트

    private Task BroadcastNodeStatusAsync(WorkflowNode node, string status, string? error = null)
    {
        // Publishing is synchronous; the Task return only lets callers await it.
        Log.Verbose("[워크플로/진행] 신호 발행 node={Node} status={Status} bus={HasBus}", node.Id, status, _bus != null);
        _bus?.Publish(new WorkflowNodeExecutionChanged(node.Id, status, node.NodeType.RawValue(), error));
        return Task.CompletedTask;
    }

    private Task NotifyExecutionCompletedAsync(WorkflowExecutionContext context)
    {
        // Suspended counts as success for the send-unverified label. Example: a failed run that
        // recorded an unverified send publishes false for it, and the partial label is set only
        // for Completed runs.
        var runStatus = context.Status;
        var success = runStatus is WorkflowExecutionContext.ExecutionStatus.Completed
                                or WorkflowExecutionContext.ExecutionStatus.Suspended;

        _bus?.Publish(new WorkflowExecutionCompleted(
            context.RunId,
            context.Workflow.Id,
            context.Workflow.Name,
            runStatus.ToString().ToLowerInvariant(),
            context.TriggerEmail.Id ?? string.Empty,
            context.TriggerEmail.Subject,
            // 부분 성취 라벨과 발송 확인 불가 라벨은 한 묶음으로 나간다.
            runStatus == WorkflowExecutionContext.ExecutionStatus.Completed && context.RunHadPartial,
            success && context.RunHadSendUnverified));

        return Task.CompletedTask;
    }

    private Task NotifySuspensionAsync(string workflowName, string question, string runId)
    {
        // Carries the workflow name, question and run ID; this orchestrator does not act on it
        // further.
        _bus?.Publish(new WorkflowSuspendedForApproval(workflowName, question, runId));
        return Task.CompletedTask;
    }

    // MARK: - Placeholder 검증 헬퍼

    /// <summary>DataSheet 컬럼 검증용 조회 — 참조된 시트의 컬럼을 불러와 검증기가 placeholder 컬럼을 해석하게 한다.</summary>
    private async Task<Dictionary<string, List<string>>?> LoadDataSheetColumnsForValidationAsync(
        WorkflowDefinition workflow, CancellationToken ct)
    {
        // Null when no column loader was given; the validator then works without sheet columns.
        if (_loadSheetColumns == null) return null;

        // DataSheet 계열 노드가 참조하는 시트 Id(중복 제거)
        var sheetIds = workflow.Nodes
            .Where(n => n.NodeType is WorkflowNodeType.ActionDataSheet or WorkflowNodeType.ActionLoopDataSheet or WorkflowNodeType.ActionBindingDataSheet)
            .Select(n => n.Config.DataSheetId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id!)
            .Distinct()
            .ToList();

        // Null also when no DataSheet node names a sheet, so a workflow without sheets does no
        // loading.
        if (sheetIds.Count == 0) return null;

        var result = new Dictionary<string, List<string>>();
        foreach (var sheetId in sheetIds)
        {
            // Sheets are loaded one at a time. A null result leaves that sheet out, and a loader
            // exception propagates out of ExecuteAsync before any context exists.
            var columns = await _loadSheetColumns(workflow.Id, sheetId, ct);
            if (columns != null)
                result[sheetId] = columns.ToList();
        }

        return result;
    }
}
