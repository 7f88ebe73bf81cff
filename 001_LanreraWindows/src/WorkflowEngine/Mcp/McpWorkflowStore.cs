/*
 * Adapts the MCP workflow store contract onto the app's persistence controller: reads pass
 * straight through, while create, update and delete turn the controller's false result into an
 * IOException so MCP callers see a failed save as an exception. Delete treats a false result as
 * success if a follow-up lookup finds nothing.
 */
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 앱의 워크플로 영속 계층(<see cref="WorkflowPersistenceController"/>)을 MCP membrane 계약에 다리 놓는다.
/// 저장에 실패하면 예외로 알린다.
/// </summary>
public sealed class McpWorkflowStore : IMcpWorkflowStore
{
    private readonly WorkflowPersistenceController _persistence;
    public McpWorkflowStore(WorkflowPersistenceController persistence) => _persistence = persistence;

    public Task<Core.WorkflowDefinition?> FetchByIdOrNameAsync(string idOrName, CancellationToken ct = default)
        => _persistence.FetchWorkflowByIdOrNameAsync(idOrName, ct);

    public Task<IReadOnlyList<Core.WorkflowDefinition>> FetchAllAsync(CancellationToken ct = default)
        => _persistence.FetchAllWorkflowsAsync(ct);

    public async Task CreateAsync(Core.WorkflowDefinition workflow, CancellationToken ct = default)
    {
        if (!await _persistence.CreateWorkflowAsync(workflow, ct).ConfigureAwait(false))
            throw new IOException("The workflow could not be saved to the local store (create failed).");
    }

    public async Task UpdateAsync(Core.WorkflowDefinition workflow, CancellationToken ct = default)
    {
        // The token is passed by name, which leaves the controller's other optional update
        // parameters at their defaults.
        if (!await _persistence.UpdateWorkflowAsync(workflow, ct: ct).ConfigureAwait(false))
            throw new IOException("The workflow could not be saved to the local store (update failed).");
    }

    /// <summary>
    /// The lookup runs only when the delete reports false, because &amp;&amp; short-circuits. It
    /// searches by id or name, so a workflow still found under that string makes the delete fail.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        // 삭제가 false 여도 행이 실제로 없으면(이미 사라짐) 성공으로 본다 — 남아 있을 때만 실패.
        if (!await _persistence.DeleteWorkflowAsync(id, ct).ConfigureAwait(false)
            && (await _persistence.FetchWorkflowByIdOrNameAsync(id, ct).ConfigureAwait(false)) is not null)
            throw new IOException("The workflow could not be deleted from the local store.");
    }
}
