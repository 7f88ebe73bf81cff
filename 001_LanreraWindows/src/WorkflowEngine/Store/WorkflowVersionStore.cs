/*
 * Keeps up to twenty serialized graph snapshots per workflow in the database, and restores, lists
 * and deletes them. Every public method opens and disposes its own context from the factory, so no
 * tracked entities are shared between calls. The only shared state is the factory and a single
 * graph serializer. A save serializes the workflow, inserts a row, then prunes the oldest rows
 * beyond the cap. Reads decode the stored JSON and tolerate graphs that fail to decode, yielding
 * null or empty node lists instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

public sealed class WorkflowVersionStore
{
    /// <summary>
    /// With 23 rows for one workflow, pruning deletes the 3 oldest and keeps 20.
    /// </summary>
    private const int MaxVersionsPerWorkflow = 20;

    private readonly IDbContextFactory<WorkflowDbContext> _factory;
    private readonly WorkflowGraphSerializer _serializer = new();

    public WorkflowVersionStore(IDbContextFactory<WorkflowDbContext> factory)
    {
        _factory = factory;
    }

    public async Task SaveSnapshotAsync(
        WorkflowDefinition workflow,
        string reason = "",
        CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();

        // CreatedAt is taken in UTC and is the only ordering key for both listing and pruning.
        ctx.Versions.Add(new WorkflowVersionEntity
        {
            WorkflowId   = workflow.Id,
            WorkflowName = workflow.Name,
            Reason       = reason,
            CreatedAt    = DateTime.UtcNow,
            GraphJson    = _serializer.Serialize(workflow),
        });

        if (!await SaveAsync(ctx, ct))
            throw new InvalidOperationException("The workflow version snapshot could not be saved.");
        // Pruning happens after the insert so the cap of twenty includes this snapshot. A failed
        // save throws above, so callers never take an unsaved snapshot for saved.
        await CleanOldVersionsAsync(workflow.Id, ct);

        Log.Verbose(
            "[VersionStore] 스냅샷 저장: {Name} wf={Id} ({Reason})",
            LogPrivacy.ShapeTagged(workflow.Name),
            workflow.Id,
            string.IsNullOrEmpty(reason) ? "수정" : reason);
    }

    /// <summary>
    /// 특정 워크플로우의 버전 히스토리를 반환합니다 (최신순).
    /// </summary>
    public async Task<IReadOnlyList<WorkflowVersionSnapshot>> VersionsAsync(
        string workflowId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();

        // The query is read only, so entities are not tracked, and rows come back newest first by
        // CreatedAt.
        var entities = await ctx.Versions
            .AsNoTracking()
            .Where(v => v.WorkflowId == workflowId)
            .OrderByDescending(v => v.CreatedAt)
            .ToListAsync(ct);

        // A row whose graph fails to decode still appears in the list, with empty Nodes and
        // Connections.
        return entities.Select(ToSnapshot).ToList();
    }

    /// <summary>
    /// 특정 버전의 그래프를 WorkflowDefinition으로 복원해 반환합니다 (롤백용).
    /// </summary>
    public async Task<WorkflowDefinition?> RollbackAsync(
        string workflowId, string versionId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();

        // Both ids must match, so a version id that belongs to another workflow gives null rather
        // than that graph.
        var entity = await ctx.Versions
            .AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == versionId && v.WorkflowId == workflowId, ct);

        if (entity is null) return null;

        try
        {
            var def = _serializer.Deserialize(entity.GraphJson);
            def.Id = workflowId; // ID 유지
            Log.Verbose(
                "[VersionStore] 롤백 준비: {Name} wf={Id} → 버전 {Version}",
                LogPrivacy.ShapeTagged(entity.WorkflowName),
                workflowId,
                Prefix(versionId, 8));
            return def;
        }
        catch (Exception ex)
        {
            // A graph that cannot be decoded also returns null, so callers cannot tell it apart
            // from a missing version.
            Log.Warning(ex, "[VersionStore] 롤백 그래프 디코드 실패");
            return null;
        }
    }

    /// <summary>
    /// 워크플로우의 모든 저장된 버전 그래프에서 사용된 노드 id.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> NodeIdsInVersionsAsync(
        string workflowId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        // Only the JSON column is projected, so no entities are loaded into the context.
        var graphs = await ctx.Versions
            .Where(v => v.WorkflowId == workflowId)
            .Select(v => v.GraphJson)
            .ToListAsync(ct);

        // The ordinal set merges node ids that repeat across versions, and a graph that fails to
        // decode adds nothing.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var json in graphs)
        {
            foreach (var node in TryDeserialize(json)?.Nodes ?? [])
                ids.Add(node.Id);
        }
        return ids;
    }

    /// <summary>
    /// 워크플로우의 모든 버전 스냅샷을 삭제합니다.
    /// </summary>
    public async Task<int> DeleteForWorkflowAsync(
        string workflowId, CancellationToken ct = default)
    {
        await using var ctx = _factory.CreateDbContext();
        var rows = await ctx.Versions
            .Where(v => v.WorkflowId == workflowId)
            .ToListAsync(ct);

        // When there is nothing to delete, 0 is returned without calling save.
        if (rows.Count == 0) return 0;

        ctx.Versions.RemoveRange(rows);
        // A failed save also returns 0, the same result as having no rows.
        return await SaveAsync(ctx, ct) ? rows.Count : 0;
    }

    public async Task ClearAllForLogoutAsync(CancellationToken ct = default)
    {
        await using WorkflowDbContext ctx = _factory.CreateDbContext();
        // All version rows for every workflow are loaded into the context before they are removed.
        ctx.Versions.RemoveRange(ctx.Versions);
        await SaveAsync(ctx, ct);
        Log.Verbose("[WorkflowVersionStore] 로그아웃으로 버전 스냅샷 전체 삭제");
    }

    private async Task CleanOldVersionsAsync(string workflowId, CancellationToken ct)
    {
        await using var ctx = _factory.CreateDbContext();
        // Ids are sorted oldest first, so taking from the front of the list drops the oldest
        // snapshots.
        var ids = await ctx.Versions
            .Where(v => v.WorkflowId == workflowId)
            .OrderBy(v => v.CreatedAt)
            .Select(v => v.Id)
            .ToListAsync(ct);

        if (ids.Count <= MaxVersionsPerWorkflow) return;

        // Given 22 ids, this takes the first 2.
        var toDelete = ids.Take(ids.Count - MaxVersionsPerWorkflow).ToList();
        // RemoveRange works on entities, so the chosen rows are loaded into the context by id.
        var rows = await ctx.Versions.Where(v => toDelete.Contains(v.Id)).ToListAsync(ct);
        ctx.Versions.RemoveRange(rows);
        await SaveAsync(ctx, ct);
    }

    private WorkflowVersionSnapshot ToSnapshot(WorkflowVersionEntity e)
    {
        // A null result here turns into empty node and connection lists on the snapshot.
        var def = TryDeserialize(e.GraphJson);

        return new WorkflowVersionSnapshot
        {
            Id           = e.Id,
            WorkflowId   = e.WorkflowId,
            WorkflowName = e.WorkflowName,
            Reason       = e.Reason,
            CreatedAt    = e.CreatedAt,
            Nodes        = def?.Nodes       ?? [],
            Connections  = def?.Connections ?? [],
        };
    }

    private WorkflowDefinition? TryDeserialize(string json)
    {
        try { return _serializer.Deserialize(json); }
        catch (Exception ex)
        {
            // Only the exception type name and the JSON length are logged, never the JSON itself.
            Log.Warning("[VersionStore] 스냅샷 그래프 디코드 실패 — {Kind} ({Len}자)", ex.GetType().Name, json.Length);
            return null;
        }
    }

    /// <summary>
    /// Failures are logged and reported as false. A snapshot save turns that into an error and a
    /// delete into a count of 0; pruning and the logout clear stay best effort.
    /// </summary>
    private static async Task<bool> SaveAsync(WorkflowDbContext ctx, CancellationToken ct)
    {
        try { await ctx.SaveChangesAsync(ct); return true; }
        catch (Exception ex) { Log.Warning(ex, "[VersionStore] 저장 실패"); return false; }
    }

    /// <summary>
    /// For example, Prefix("abcdefghij", 8) returns "abcdefgh", and strings of eight characters or
    /// fewer come back unchanged.
    /// </summary>
    private static string Prefix(string s, int max) =>
        s.Length <= max ? s : s[..max];
}

/// <summary>
/// Read model returned by VersionsAsync, pairing a version's metadata with its decoded nodes and
/// connections.
/// </summary>
public sealed class WorkflowVersionSnapshot
{
    public required string Id           { get; init; }
    public required string WorkflowId   { get; init; }
    public required string WorkflowName { get; init; }
    public string Reason                { get; init; } = string.Empty;
    public DateTime CreatedAt           { get; init; }
    public List<WorkflowNode>       Nodes       { get; init; } = [];
    public List<WorkflowConnection> Connections { get; init; } = [];
}
