using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 화면 쪽이 쓰는 동기 워크플로 저장소 — <see cref="WorkflowPersistenceController"/> 를 감싸고,
/// 바뀌면 <see cref="Changed"/>, 지워지면 <see cref="Deleted"/> 로 알린다.
/// </summary>
public sealed class WorkflowStore
{
    private readonly WorkflowPersistenceController _persistence;
    private readonly AccountWorkflowDbFactory? _accounts;

    public WorkflowStore(WorkflowPersistenceController persistence, AccountWorkflowDbFactory? accounts = null)
    {
        _persistence = persistence;
        _accounts = accounts;
        _persistence.WorkflowDeleted += id => Deleted?.Invoke(id);
        _persistence.WorkflowSaved += _ => Changed?.Invoke();
    }

    /// <summary>워크플로가 만들어지거나 고쳐졌다(실행 횟수가 오른 것도).</summary>
    public event Action? Changed;

    /// <summary>워크플로가 지워졌다(id).</summary>
    public event Action<string>? Deleted;

    public List<WorkflowDefinition> FetchAll() =>
        _persistence.FetchAllWorkflowsAsync().ConfigureAwait(false).GetAwaiter().GetResult().ToList();

    public WorkflowDefinition? Fetch(string id) =>
        _persistence.FetchWorkflowAsync(id).ConfigureAwait(false).GetAwaiter().GetResult();

    public bool Create(WorkflowDefinition workflow) =>
        _persistence.CreateWorkflowAsync(workflow).ConfigureAwait(false).GetAwaiter().GetResult();

    public bool Update(WorkflowDefinition workflow) =>
        _persistence.UpdateWorkflowAsync(workflow).ConfigureAwait(false).GetAwaiter().GetResult();

    public bool Delete(string id) =>
        _persistence.DeleteWorkflowAsync(id).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>열린 계정에서 자동 등록이 보류된 워크플로(id → 사유).</summary>
    public IReadOnlyDictionary<string, string> HeldForReviewIds() => WorkflowSyncQueue.Held(_accounts?.OpenAccountKey);
}
