/*
 * Stores workflow definitions in the Workflows table of the context the factory hands out. Each
 * definition is kept as graph JSON plus a few plain columns. Every call opens a short-lived
 * context; with the account factory, no open account means a closed store where reads are empty
 * and writes are discarded. OpenAccountAsync opens the account file, adds the newer schedule
 * column and migrates legacy rows. Creates, edits, stats updates and deletes raise WorkflowSaved
 * or WorkflowDeleted after a successful write. UpdateStatsAsync is serialised by a semaphore so
 * that counts from runs ending together are not lost.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 워크플로 정의의 영속 계층 — 열린 계정 파일(<see cref="AccountWorkflowDbFactory"/>)의 <c>Workflows</c> 표에
/// 그래프 JSON 으로 읽고 쓴다. 쓰기 결과는 bool 로 알린다(false = 저장되지 않음).
/// </summary>
public sealed class WorkflowPersistenceController
{
    /// <summary>
    /// Every method asks this factory for a new context and disposes it, so no context is shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<WorkflowDbContext> _factory;
    /// <summary>
    /// Optional; when null, saveVersion on updates has no effect.
    /// </summary>
    private readonly WorkflowVersionStore? _versions;
    private readonly WorkflowGraphSerializer _serializer = new();

    public WorkflowPersistenceController(IDbContextFactory<WorkflowDbContext> factory, WorkflowVersionStore? versions = null)
    {
        _factory = factory;
        _versions = versions;
    }

    /// <summary>시트 저장소는 늦게 얻는다(등록 순서와 무관하게).</summary>
    public Func<WorkflowDataSheetStore?>? SheetStoreResolver { get; set; }

    /// <summary>스케줄 기준선 컬럼(<see cref="WorkflowEntity.LastScheduledRunAt"/>)이 준비되었는지.</summary>
    public static bool ScheduleRunColumnReady { get; private set; }

    /// <summary>워크플로가 지워진 뒤 그 id 로 알린다.</summary>
    public event Action<string>? WorkflowDeleted;

    /// <summary>워크플로가 만들어지거나 (수정 시각을 올려) 고쳐진 뒤, 또 실행 횟수가 오른 뒤 그 id 로 알린다.</summary>
    public event Action<string>? WorkflowSaved;

    /// <summary>
    /// 저장소 스키마를 만들고, 예전 파일에 없는 스케줄 기준선 컬럼을 덧붙인다.
    /// </summary>
    public static async Task EnsureStoreSchemaAsync(WorkflowDbContext ctx)
    {
        // EnsureCreated does not change a table that already exists, so older files lack
        // LastScheduledRunAt and need the ALTER below.
        await ctx.Database.EnsureCreatedAsync().ConfigureAwait(false);
        var conn = ctx.Database.GetDbConnection();
        // The connection is closed at the end only when this method opened it, so a connection the
        // context already held open stays open.
        var opened = conn.State != System.Data.ConnectionState.Open;
        if (opened) await conn.OpenAsync().ConfigureAwait(false);
        try
        {
            var hasColumn = false;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(\"Workflows\");";
                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                    if (string.Equals(reader.GetString(1), nameof(WorkflowEntity.LastScheduledRunAt), StringComparison.Ordinal))
                        hasColumn = true;
            }
            if (!hasColumn)
            {
                await using var alter = conn.CreateCommand();
                alter.CommandText = "ALTER TABLE \"Workflows\" ADD COLUMN \"LastScheduledRunAt\" TEXT NULL;";
                await alter.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            // This static flag is shared by every instance and is set once any store has passed
            // the check; it is never reset to false.
            ScheduleRunColumnReady = true;
        }
        finally
        {
            if (opened) await conn.CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 로그인한 계정의 파일을 열고 스키마를 맞춘 뒤, 옛 공용 파일에 남은 이 계정의 몫을 옮겨 온다.
    /// </summary>
    public async Task OpenAccountAsync(string email)
    {
        // The method returns quietly when the factory is not the account kind or the email
        // normalises to an empty key.
        if (_factory is not AccountWorkflowDbFactory accounts || !accounts.Open(email)) return;
        // The schema is set up and its context disposed before the migration starts; the migration
        // gets the factory method so it can open its own contexts.
        await using (var ctx = _factory.CreateDbContext())
            await EnsureStoreSchemaAsync(ctx).ConfigureAwait(false);
        var key = AppPaths.NormalizeAccountKey(email);
        await LegacyWorkflowStoreMigration.MoveAccountShareAsync(accounts.RootDir, key, _factory.CreateDbContext).ConfigureAwait(false);
        // Orphan settling is given the ids now visible in the account file, which already include
        // the rows just moved in.
        await LegacyWorkflowStoreMigration.SettleOrphansAsync(accounts.RootDir, key, VisibleWorkflowIds(), Array.Empty<string>(),
            _factory.CreateDbContext).ConfigureAwait(false);
        Log.Information("[WorkflowStore] 계정 저장소 준비 완료 — 워크플로 {Count}개", VisibleWorkflowIds().Count);
    }

    /// <summary>기동 때 옛 공용 워크플로 파일이 남아 있으면 그 건수를 로그로 보고한다.</summary>
    public void ReportLegacyStoreAtBoot()
    {
        if (_factory is AccountWorkflowDbFactory accounts)
            LegacyWorkflowStoreMigration.ReportLeftoverAtBoot(accounts.RootDir);
    }

    public async Task<IReadOnlyList<WorkflowDefinition>> FetchAllWorkflowsAsync(CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        // The list is ordered by creation time, so name lookups below return the oldest match.
        var rows = await ctx.Workflows.AsNoTracking().OrderBy(w => w.CreatedAt).ToListAsync(ct).ConfigureAwait(false);
        // Rows whose graph JSON fails to read come back as null from ToDefinition and are dropped,
        // so one bad row does not fail the whole list.
        return rows.Select(ToDefinition).Where(d => d != null).Select(d => d!).ToList();
    }

    public async Task<WorkflowDefinition?> FetchWorkflowAsync(string id, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        var row = await ctx.Workflows.AsNoTracking().FirstOrDefaultAsync(w => w.Id == id, ct).ConfigureAwait(false);
        return row == null ? null : ToDefinition(row);
    }

    /// <summary>id 가 먼저, 없으면 이름(앞뒤 공백 무시, 대소문자 무시)으로 찾는다.</summary>
    public async Task<WorkflowDefinition?> FetchWorkflowByIdOrNameAsync(string idOrName, CancellationToken ct = default)
    {
        // An exact id match wins even when another workflow has that text as its name.
        var byId = await FetchWorkflowAsync(idOrName, ct).ConfigureAwait(false);
        if (byId != null) return byId;
        var name = WorkflowDefinition.NormalizeName(idOrName);
        if (name == null) return null;
        var all = await FetchAllWorkflowsAsync(ct).ConfigureAwait(false);
        // Names are normalised on both sides and compared ignoring case, so " Daily Report " finds
        // "daily report".
        return all.FirstOrDefault(w => string.Equals(WorkflowDefinition.NormalizeName(w.Name), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>주어진 종류의 노드를 가진 워크플로(켜짐 여부 무관).</summary>
    public async Task<IReadOnlyList<WorkflowDefinition>> FetchWorkflowsByTriggerTypeAsync(
        IEnumerable<WorkflowNodeType> nodeTypes, CancellationToken ct = default)
    {
        var types = nodeTypes.ToHashSet();
        var all = await FetchAllWorkflowsAsync(ct).ConfigureAwait(false);
        // Node types live only in the graph JSON, so all definitions are loaded and the filter
        // runs in memory.
        return all.Where(w => w.Nodes.Any(n => types.Contains(n.NodeType))).ToList();
    }

    /// <summary>주어진 종류의 노드를 가진 켜진 워크플로.</summary>
    public async Task<IReadOnlyList<WorkflowDefinition>> FetchEnabledWorkflowsByHostAsync(
        IEnumerable<WorkflowNodeType> nodeTypes, CancellationToken ct = default)
    {
        var hosts = await FetchWorkflowsByTriggerTypeAsync(nodeTypes, ct).ConfigureAwait(false);
        // Disabled workflows are removed only after the node type filter.
        return hosts.Where(w => w.IsEnabled).ToList();
    }

    /// <summary>주어진 종류의 트리거 노드를 가진 켜진 워크플로 — 트리거 디스패처가 메일마다 대조할 후보.</summary>
    public Task<IReadOnlyList<WorkflowDefinition>> FetchEnabledWorkflowsAsync(
        IEnumerable<WorkflowNodeType> triggerTypes, CancellationToken ct = default) =>
        FetchEnabledWorkflowsByHostAsync(triggerTypes, ct);

    /// <summary>같은 id 가 이미 있거나 저장되지 않으면 false.</summary>
    public async Task<bool> CreateWorkflowAsync(WorkflowDefinition workflow, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = _factory.CreateDbContext();
            // An existing id returns false without changing the stored row.
            if (await ctx.Workflows.AnyAsync(w => w.Id == workflow.Id, ct).ConfigureAwait(false)) return false;
            var entity = new WorkflowEntity
            {
                Id = workflow.Id,
                AccountKey = (_factory as AccountWorkflowDbFactory)?.OpenAccountKey,
                CreatedAt = workflow.CreatedAt,
            };
            Fill(entity, workflow);
            ctx.Workflows.Add(entity);
            // Zero saved rows counts as not stored, and no event is raised.
            if (await ctx.SaveChangesAsync(ct).ConfigureAwait(false) == 0) return false;
            WorkflowSaved?.Invoke(workflow.Id);
            return true;
        }
        catch (Exception ex) when (ex is DbUpdateException or SqliteException or InvalidOperationException)
        {
            Log.Warning("[WorkflowStore] 워크플로 생성 실패 wf={Id} kind={Kind}", workflow.Id, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// 있는 행을 덮어쓴다. <paramref name="noBump"/> 이면 수정 시각을 올리지 않는다;
    /// <paramref name="saveVersion"/> 이면 덮어쓰기 전에 버전 스냅샷을 남긴다. 행이 없거나 저장되지 않으면 false.
    /// 실행 횟수는 저장된 것을 그대로 둔다(사본의 횟수도 그것으로 맞춘다) — 그 횟수는 <see cref="UpdateStatsAsync"/> 만 올린다.
    /// </summary>
    public Task<bool> UpdateWorkflowAsync(WorkflowDefinition workflow, bool noBump = false,
        CancellationToken ct = default, bool saveVersion = false) =>
        WriteWorkflowAsync(workflow, noBump, ct, saveVersion, keepStoredCounts: true);

    private async Task<bool> WriteWorkflowAsync(WorkflowDefinition workflow, bool noBump,
        CancellationToken ct, bool saveVersion, bool keepStoredCounts)
    {
        try
        {
            await using var ctx = _factory.CreateDbContext();
            var entity = await ctx.Workflows.FirstOrDefaultAsync(w => w.Id == workflow.Id, ct).ConfigureAwait(false);
            if (entity == null) return false;
            var previous = ToDefinition(entity);
            if (saveVersion && _versions != null && previous != null)
                await _versions.SaveSnapshotAsync(previous, string.Empty, ct).ConfigureAwait(false);
            // The caller's copy may hold stale counts, so they are replaced with the stored ones;
            // for example stored 7 runs and a copy showing 5 still leave 7.
            if (keepStoredCounts && previous != null)
                (workflow.ExecutionCount, workflow.SuccessCount, workflow.FailureCount) =
                    (previous.ExecutionCount, previous.SuccessCount, previous.FailureCount);
            // With noBump, the caller's UpdatedAt is written as it is.
            if (!noBump) workflow.UpdatedAt = DateTime.UtcNow;
            Fill(entity, workflow);
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            // A closed store discards the save, so it is reported as not stored even though
            // SaveChanges returned normally.
            if (ctx.IsClosedStore) return false;
            // Writes without a bump raise no event here; UpdateStatsAsync raises its own after a
            // successful write.
            if (!noBump) WorkflowSaved?.Invoke(workflow.Id);
            return true;
        }
        catch (Exception ex) when (ex is DbUpdateException or SqliteException or InvalidOperationException)
        {
            Log.Warning("[WorkflowStore] 워크플로 저장 실패 wf={Id} kind={Kind}", workflow.Id, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>행이 없거나 지우지 못하면 false. 지운 뒤 <see cref="WorkflowDeleted"/> 를 알린다.</summary>
    public async Task<bool> DeleteWorkflowAsync(string id, CancellationToken ct = default)
    {
        try
        {
            await using var ctx = _factory.CreateDbContext();
            var entity = await ctx.Workflows.FirstOrDefaultAsync(w => w.Id == id, ct).ConfigureAwait(false);
            if (entity == null) return false;
            ctx.Workflows.Remove(entity);
            if (await ctx.SaveChangesAsync(ct).ConfigureAwait(false) == 0) return false;
        }
        catch (Exception ex) when (ex is DbUpdateException or SqliteException or InvalidOperationException)
        {
            Log.Warning("[WorkflowStore] 워크플로 삭제 실패 wf={Id} kind={Kind}", id, ex.GetType().Name);
            return false;
        }
        // The event is raised outside the try, only after the row was removed and saved.
        WorkflowDeleted?.Invoke(id);
        return true;
    }

    /// <summary>실행 횟수와 성공/실패 횟수를 하나 올린다(수정 시각은 그대로).</summary>
    public async Task UpdateStatsAsync(string id, bool success)
    {
        // Runs that end together (several mails at once) count one after another, so none is lost.
        await _statsGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Read, increment and write form one read-modify-write; without the gate, two runs
            // could both read 4 and both write 5.
            var workflow = await FetchWorkflowAsync(id).ConfigureAwait(false);
            if (workflow == null) return;
            workflow.ExecutionCount++;
            if (success) workflow.SuccessCount++;
            else workflow.FailureCount++;
            // keepStoredCounts is false here, so the counts just incremented are written instead
            // of the stored ones being restored.
            if (await WriteWorkflowAsync(workflow, noBump: true, default, saveVersion: false, keepStoredCounts: false).ConfigureAwait(false))
                WorkflowSaved?.Invoke(id);
        }
        finally { _statsGate.Release(); }
    }

    /// <summary>
    /// One slot, so stats updates across this instance run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _statsGate = new(1, 1);

    /// <summary>열린 계정 파일에 있는 워크플로 id.</summary>
    public HashSet<string> VisibleWorkflowIds()
    {
        // This query runs synchronously and returns ids of every row in the current store, which
        // is empty for a closed store.
        using var ctx = _factory.CreateDbContext();
        return ctx.Workflows.AsNoTracking().Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// 로그아웃 — 워크플로 행을 지운다(<paramref name="accountKey"/> 가 있으면 그 계정의 행만).
    /// 문서 · 메타 행도 함께 지울 수 있다.
    /// </summary>
    public async Task DeleteAllWorkflowsForLogoutAsync(CancellationToken ct = default, string? accountKey = null,
        bool includeDocuments = true, bool includeMetadata = true)
    {
        try
        {
            await using var ctx = _factory.CreateDbContext();
            // The key is normalised the same way the open account's key is, so it matches the
            // AccountKey written when the workflow was created.
            var key = accountKey == null ? null : AppPaths.NormalizeAccountKey(accountKey);
            // A null key selects every row in the store, whatever its account.
            var rows = await ctx.Workflows.Where(w => key == null || w.AccountKey == key).ToListAsync(ct).ConfigureAwait(false);
            // Ids are gathered before removal so that documents and metadata of the same workflows
            // can be found.
            var ids = rows.Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
            ctx.Workflows.RemoveRange(rows);
            if (includeDocuments)
                ctx.Documents.RemoveRange(await ctx.Documents.Where(d => ids.Contains(d.WorkflowId)).ToListAsync(ct).ConfigureAwait(false));
            if (includeMetadata)
                ctx.Metadata.RemoveRange(await ctx.Metadata.Where(m => ids.Contains(m.WorkflowId)).ToListAsync(ct).ConfigureAwait(false));
            // All removals go in one SaveChanges, so rows, documents and metadata are deleted
            // together or not at all.
            await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
            Log.Information("[WorkflowStore] 로그아웃 — 워크플로 {Count}개 지움", rows.Count);
        }
        catch (Exception ex) when (ex is DbUpdateException or SqliteException or InvalidOperationException)
        {
            // Failure is only logged; the caller gets no error and the rows stay.
            Log.Warning("[WorkflowStore] 로그아웃 삭제 실패 kind={Kind}", ex.GetType().Name);
        }
    }

    private void Fill(WorkflowEntity entity, WorkflowDefinition workflow)
    {
        entity.Name = workflow.Name;
        entity.IsEnabled = workflow.IsEnabled;
        entity.UpdatedAt = workflow.UpdatedAt;
        entity.LastScheduledRunAt = workflow.LastScheduledRunAt;
        // Name, state and times are written both as columns and inside the graph JSON; on read,
        // the column values are the ones used.
        entity.GraphJson = _serializer.Serialize(workflow);
    }

    private WorkflowDefinition? ToDefinition(WorkflowEntity entity)
    {
        try
        {
            var def = _serializer.Deserialize(entity.GraphJson);
            // Column values overwrite whatever the JSON holds for id, name, enabled state and
            // times, so a rename through Fill always shows.
            def.Id = entity.Id;
            def.Name = entity.Name;
            def.IsEnabled = entity.IsEnabled;
            def.CreatedAt = entity.CreatedAt;
            def.UpdatedAt = entity.UpdatedAt;
            def.LastScheduledRunAt = entity.LastScheduledRunAt;
            return def;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            Log.Warning("[WorkflowStore] 워크플로 읽기 실패 wf={Id} kind={Kind}", entity.Id, ex.GetType().Name);
            return null;
        }
    }
}
