using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// <see cref="WorkflowPersistenceController"/> 의 저장을 MCP 쓰기 도구가 쓰는
/// 활성/비활성 저장 콜백으로 감싼다.
/// <paramref name="persistence"/> 가 없으면 인메모리 플래그만 바꾼다.
/// </summary>
public sealed class McpWorkflowMetadataStore : IMcpWorkflowMetadataStore
{
	private readonly WorkflowPersistenceController? _persistence;

	public McpWorkflowMetadataStore(WorkflowPersistenceController? persistence = null)
	{
		_persistence = persistence;
	}

	public Task<WorkflowActivationResult> SetEnabledAsync(
		WorkflowDefinition workflow, bool enabled, CancellationToken ct = default)
		=> WorkflowActivation.SetEnabledAsync(
			workflow, enabled,
			(w, c) => _persistence == null ? Task.FromResult(true) : _persistence.UpdateWorkflowAsync(w, true, c, false),
			"agent_memory", ct);
}
