namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <see cref="WorkflowOrchestrator"/> 에 MCP membrane 계약(<see cref="IMcpWorkflowRunner"/>)을 배선한다.
/// 호출자가 넘긴 워크플로 정의를 그대로 <c>ExecuteOnceAsync</c> 로 실행한다. 실행 전에
/// <see cref="WorkflowOrchestrator.WaitForRunSlotAsync"/> 로 빈 실행 슬롯을 기다린다.
/// </summary>
public sealed class McpWorkflowRunner : IMcpWorkflowRunner
{
    private readonly WorkflowOrchestrator _orchestrator;
    public McpWorkflowRunner(WorkflowOrchestrator orchestrator) => _orchestrator = orchestrator;

    public async Task<McpWorkflowRunResult> ExecuteAsync(
        Core.WorkflowDefinition workflow, string triggerSource, CancellationToken ct = default)
    {
        // Waiting for a slot can end without a run; the message blames a logout, and no run id is
        // given.
        if (!await _orchestrator.WaitForRunSlotAsync(workflow, triggerSource, ct))
            return new McpWorkflowRunResult(string.Empty, false, 0,
                "The run was not started: the user logged out while it was waiting for a free run slot.");

        // The definition passed in runs as is, with no reload from the store.
        var result = await _orchestrator.ExecuteOnceAsync(workflow, triggerSource, ct);
        // Only a successful run reports completed nodes and warnings. A failure reports zero nodes
        // and the error message.
        return result switch
        {
            WorkflowRunResult.Success s => new McpWorkflowRunResult(
                s.RunId, true, s.Context.CompletedNodeIds.Count, null,
                McpRunWarningTool.Harvest(s.Context.NodeOutcomes)), // 노드 단위 경고
            WorkflowRunResult.Failure f => new McpWorkflowRunResult(f.RunId, false, 0, f.Error.Message),
            _ => new McpWorkflowRunResult(string.Empty, false, 0, "알 수 없는 실행 결과"),
        };
    }

    /// <summary>
    /// This count is read at the moment of the call and can change right after.
    /// </summary>
    public Task<int> ActiveRunCountAsync(CancellationToken ct = default) => Task.FromResult(_orchestrator.ActiveRunCount);
}
