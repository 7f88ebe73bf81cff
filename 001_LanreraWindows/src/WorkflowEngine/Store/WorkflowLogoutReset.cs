/*
 * Resets the workflow engine for logout or account removal in one fixed order: in-memory
 * components first, then the persistent stores, then the account's file folder. ResetAllAsync is
 * the single entry point, and it skips each optional dependency (metadata store, MCP client, tool
 * usage metrics, account factory) when that dependency is null. The account whose files are
 * removed comes from the departure record when one is given, or else from the currently open
 * account key. The closing log line reports whether that folder was removed, was left for a later
 * boot, or did not apply.
 */
using Lanrera.Windows.Core;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 로그아웃 · 계정 떼어냄에서 쓰는 "인메모리 상태 + 영속 워크플로우 + 계정 파일 폴더까지" 일제 초기화.
/// </summary>
/// <remarks>
/// 범위는 명시 목록으로 한정한다 — 초기화 대상을 한곳에 모은 것이다.
/// </remarks>
public sealed partial class WorkflowLogoutReset
{
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowTriggerDispatcher _triggerDispatcher;
    private readonly WorkflowOrchestrator _orchestrator;
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowSessionManager _sessionManager;
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowMultiturnSession _multiturn;
    private readonly WorkflowPersistenceController _persistence;
    private readonly WorkflowDataSheetStore _dataSheetStore;
    private readonly WorkflowVersionStore _versionStore;
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowCheckpointManager _checkpoints;
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionLog _executionLog;
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowFeedbackLoop _feedbackLoop;
    private readonly Lanrera.Windows.WorkflowEngine.Core.WorkflowMetrics _metrics;
    /// <summary>
    /// These four optional fields may be null, and ResetAllAsync checks each one before using it.
    /// </summary>
    private readonly WorkflowMetadataStore? _metadataStore;
    private readonly McpClient? _mcpClient;
    private readonly McpToolUsageMetrics? _toolUsage;
    private readonly AccountWorkflowDbFactory? _accounts;

    public WorkflowLogoutReset(
        Lanrera.Windows.WorkflowEngine.Core.WorkflowTriggerDispatcher triggerDispatcher,
        WorkflowOrchestrator orchestrator,
        Lanrera.Windows.WorkflowEngine.Core.WorkflowSessionManager sessionManager,
        Lanrera.Windows.WorkflowEngine.Core.WorkflowMultiturnSession multiturn,
        WorkflowPersistenceController persistence,
        WorkflowDataSheetStore dataSheetStore,
        WorkflowVersionStore versionStore,
        Lanrera.Windows.WorkflowEngine.Core.WorkflowCheckpointManager checkpoints,
        Lanrera.Windows.WorkflowEngine.Core.WorkflowExecutionLog executionLog,
        Lanrera.Windows.WorkflowEngine.Core.WorkflowFeedbackLoop feedbackLoop,
        Lanrera.Windows.WorkflowEngine.Core.WorkflowMetrics metrics,
        WorkflowMetadataStore? metadataStore = null,
        McpClient? mcpClient = null,
        McpToolUsageMetrics? toolUsage = null,
        AccountWorkflowDbFactory? accounts = null)
    {
        _triggerDispatcher = triggerDispatcher;
        _orchestrator = orchestrator;
        _sessionManager = sessionManager;
        _multiturn = multiturn;
        _persistence = persistence;
        _dataSheetStore = dataSheetStore;
        _versionStore = versionStore;
        _checkpoints = checkpoints;
        _executionLog = executionLog;
        _feedbackLoop = feedbackLoop;
        _metrics = metrics;
        _metadataStore = metadataStore;
        _mcpClient = mcpClient;
        _toolUsage = toolUsage;
        _accounts = accounts;
    }

    /// <summary>
    /// 인메모리 상태와, 풀어 놓는 계정에 딸린 영구 상태(워크플로 · 문서 · 계정에 딸린 파일 · 계정 폴더) 초기화.
    /// </summary>
    public async Task ResetAllAsync(CancellationToken ct = default, AccountDeparture? departure = null)
    {
        // ── 인메모리 상태 초기화 ─────────────────────────────────────────
        _triggerDispatcher.ClearAllForLogout();
        // The orchestrator is cleared through both its awaited method and its synchronous method,
        // and the awaited one runs first.
        await _orchestrator.ClearAllForLogoutAsync();
        _orchestrator.ClearAllForLogout();
        _sessionManager.ClearAllForLogout();
        _multiturn.ClearAllForLogout();

        // ── 영구 상태 초기화 ───────────────────────────────────────────
        // 워크플로 + 문서 + 계정에 딸린 파일 전부.
        await _persistence.DeleteAllWorkflowsForLogoutAsync(ct, null, true, true);
        // The data sheet store is cleared after the persistence controller has deleted the
        // workflows, documents and account files.
        _dataSheetStore.ClearAllForLogout();
        await _versionStore.ClearAllForLogoutAsync(ct);
        // When no metadata store was injected, this step is skipped.
        if (_metadataStore != null)
            await _metadataStore.ClearAllForLogoutAsync(ct);

        _checkpoints.ClearAllForLogout();
        _executionLog.ClearAllForLogout();
        _feedbackLoop.ClearAllForLogout();
        _metrics.ClearAllForLogout();
        // Null-conditional calls skip the MCP client and the tool usage metrics when they were not
        // provided.
        _mcpClient?.ClearAllForLogout();
        _toolUsage?.Reset();

        // ── 계정 파일 폴더(와 DB 파일) 통째로 ──
        var targetKey = departure?.PrimaryKey ?? _accounts?.OpenAccountKey;
        // Short-circuiting skips DeleteAccountFiles when there is no factory or no key, and counts
        // that case as done. For example, with no departure and no open account key, targetKey is
        // null, deleted is true, and the log records that deletion did not apply.
        var deleted = _accounts == null || targetKey == null
                      || _accounts.DeleteAccountFiles(targetKey, "account_deleted");
        // A false result from DeleteAccountFiles is logged as deletion at the next boot.
        // `OthersRemain == true` treats a null departure as "no other accounts".
        Log.Information("[WorkflowLogoutReset] 영구 로그아웃용 워크플로우·엔진 초기화 완료 — 계정 파일 · 계정 폴더 {File} · 다른 계정 {Others}",
            _accounts == null || targetKey == null ? "해당 없음" : deleted ? "지움" : "다음 부팅에 지움",
            departure?.OthersRemain == true ? "남음" : "없음");
    }
}
