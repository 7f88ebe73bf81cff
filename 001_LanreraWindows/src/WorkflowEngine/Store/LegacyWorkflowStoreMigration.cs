/*
 * Moves workflow rows out of the shared legacy SQLite file under the root directory into
 * per-account store files, and removes that file once it is empty. MoveAccountShareAsync copies
 * the logged-in account's workflows, plus rows with a NULL AccountKey, and their child rows
 * through CopyAsync into the context that openTarget returns. It deletes them from the legacy file
 * only after the target save succeeds. SettleOrphansAsync handles child rows whose WorkflowId
 * matches no legacy workflow. Both then count what remains with CountLeftAsync and call
 * DeleteLegacyFiles only when nothing is left. The other entry points only read, through a
 * read-only connection, and every entry point catches exceptions and returns a fallback value so
 * the caller carries on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Store;

/// <summary>
/// 워크플로 보관분을 직원별 파일로 나눈 뒤, 그 전까지 모든 직원이 함께 쓰던
/// <c>WorkflowStore.db</c>에 남겨진 워크플로 행을 옮긴다.
///
/// <para>이 모듈은 <em>옛 파일의 처리</em>만 맡는다: 로그인한 계정의 몫을 옮겨 붙이고
/// (<see cref="MoveAccountShareAsync"/>), 어느 워크플로에도 붙어 있지 않은 행을 정리한다
/// (<see cref="SettleOrphansAsync"/>).</para>
/// </summary>
internal static class LegacyWorkflowStoreMigration
{
    internal const string LegacyFileName = "WorkflowStore.db";

    internal static string LegacyPath(string rootDir) =>
        Path.Combine(rootDir, LegacyFileName);

    /// <summary>
    /// 로그인한 계정의 몫(<see cref="WorkflowEntity.AccountKey"/>가 이 계정인 행과
    /// 옛 형식의 NULL)을 <paramref name="openTarget"/>가 여는 계정 파일로 옮긴다.
    /// 대상에 같은 Id가 이미 있으면 대상 쪽을 남기고 옛 쪽은 지운다.
    /// 저장에 성공한 뒤에만 지우므로 도중에 실패하면 옛 쪽이 원본이다.
    /// 마지막 행까지 옮기면 옛 파일을 지우고 옛 옆 파일도 치운다. 실패에도 로그인을 막지 않는다.
    /// </summary>
    internal static async Task<LegacyMoveReport> MoveAccountShareAsync(
        string rootDir, string accountKey,
        Func<WorkflowDbContext> openTarget, CancellationToken ct = default)
    {
        var legacy = LegacyPath(rootDir);
        // The key is normalized first so it compares equal to AccountKey values in the file. An
        // empty key or a missing file returns default without opening anything.
        var key = AppPaths.NormalizeAccountKey(accountKey);
        if (key.Length == 0 || !File.Exists(legacy)) return default;

        try
        {
            PersistenceController.CheckpointWal(legacy, "WorkflowStore(legacy)");
            LegacyMoveReport report;
            await using (var src = new WorkflowDbContext(LegacyOptions(legacy)))
            {
                await WorkflowPersistenceController.EnsureStoreSchemaAsync(src);

                // Rows with a NULL AccountKey are claimed by whichever account runs this first.
                // CopyAsync stamps them with this key in the target.
                var workflows = await src.Workflows
                    .Where(w => w.AccountKey == key || w.AccountKey == null)
                    .ToListAsync(ct);
                var ids = workflows.Select(w => w.Id).ToHashSet(StringComparer.Ordinal);

                var sheets = await src.DataSheets.Where(x => ids.Contains(x.WorkflowId)).ToListAsync(ct);
                var versions = await src.Versions.Where(x => ids.Contains(x.WorkflowId)).ToListAsync(ct);
                var docs = await src.Documents.Where(x => ids.Contains(x.WorkflowId)).ToListAsync(ct);
                var meta = await src.Metadata.Where(x => ids.Contains(x.WorkflowId)).ToListAsync(ct);

                // Children counts every child row read here, including rows CopyAsync later skips
                // because the target already has them. For example, two workflows with three
                // sheets and one version give 4.
                var children = sheets.Count + versions.Count + docs.Count + meta.Count;
                // With nothing to move, the remaining rows are still counted so that an already
                // emptied file can be deleted below.
                if (workflows.Count == 0)
                {
                    var (left, orphans) = await CountLeftAsync(src, ct);
                    report = new LegacyMoveReport(0, 0, 0, 0, left, orphans, false, true);
                }
                else
                {
                    // CopyAsync returns false only when the target store is closed. The early
                    // return then reports every selected workflow as still waiting and leaves the
                    // legacy file untouched.
                    if (!await CopyAsync(src, openTarget, workflows, sheets, versions, docs, meta,
                            key, ct))
                    {
                        Log.Warning(
                            "[WorkflowStore] 옛 공용 파일 이관 — 대상 저장 실패 · 옛 파일은 그대로(다음 로그인에 다시) moved=0 children=0 · 대기 워크플로 {N}",
                            workflows.Count);
                        return new LegacyMoveReport(0, 0, 0, 0, workflows.Count, 0, false, false);
                    }

                    // Removal follows the successful target save. If the run stops between the two
                    // saves, rows exist in both files, and the next run skips the target copies by
                    // Id and then removes the legacy ones.
                    src.RemoveRange(workflows);
                    src.RemoveRange(sheets);
                    src.RemoveRange(versions);
                    src.RemoveRange(docs);
                    src.RemoveRange(meta);
                    await src.SaveChangesAsync(ct);

                    // The count runs after the save, so it covers only what is still in the file:
                    // other accounts' workflows and orphaned child rows.
                    var (leftWorkflows, orphanCount) = await CountLeftAsync(src, ct);
                    report = new LegacyMoveReport(workflows.Count, children, 0, 0,
                        leftWorkflows, orphanCount, false, true);
                }
            }

            // Short-circuit evaluation means DeleteLegacyFiles runs only when no workflow and no
            // orphan row remains.
            report.LegacyDeleted = report.LeftWorkflows == 0 && report.Orphans == 0 &&
                DeleteLegacyFiles(legacy);
            // Nothing is logged when the run neither moved rows nor deleted the file, so repeated
            // logins with nothing to do stay quiet.
            if (report.Moved > 0 || report.LegacyDeleted)
                LogResult("이관", report);
            return report;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, lands here and returns default. Rows not yet
            // deleted stay in the legacy file for the next login.
            Log.Warning("[WorkflowStore] 옛 공용 파일 이관 실패 — 옛 파일은 그대로(다음 로그인에 다시) kind={Kind}", ex.GetType().Name);
            return default;
        }
    }

    /// <summary>
    /// 어느 워크플로에도 붙어 있지 않은 옛 하위 행을 정리한다. 살아 있는 워크플로의 행은
    /// 계정 파일로 옮겨 붙이고, 묘비에만 걸린 행은 지운다. 어디에도 없는 행은 그대로 둔다.
    /// 저장 뒤에만 지우므로 실패하면 옛 파일이 원본 그대로다. 실패에도 로그인을 막지 않는다.
    /// </summary>
    internal static async Task<LegacyMoveReport> SettleOrphansAsync(
        string rootDir, string accountKey,
        IReadOnlyCollection<string> liveIds, IReadOnlyCollection<string> tombstoneIds,
        Func<WorkflowDbContext> openTarget, CancellationToken ct = default)
    {
        var legacy = LegacyPath(rootDir);
        var key = AppPaths.NormalizeAccountKey(accountKey);
        if (key.Length == 0 || !File.Exists(legacy)) return default;

        try
        {
            PersistenceController.CheckpointWal(legacy, "WorkflowStore(legacy)");
            // An id that is both live and tombstoned is dropped from the tombstone set, so its
            // rows are reattached rather than purged.
            var live = new HashSet<string>(liveIds, StringComparer.Ordinal);
            var tomb = new HashSet<string>(tombstoneIds.Where(id => !live.Contains(id)),
                StringComparer.Ordinal);
            LegacyMoveReport report;
            await using (var src = new WorkflowDbContext(LegacyOptions(legacy)))
            {
                await WorkflowPersistenceController.EnsureStoreSchemaAsync(src);

                // 소유한 워크플로(어느 계정이든)를 가진 옛 행은 손대지 않는다.
                var owned = (await src.Workflows.Select(w => w.Id).ToListAsync(ct))
                    .ToHashSet(StringComparer.Ordinal);
                // Each child table is read whole and filtered in memory against the owned set.
                var sheets = (await src.DataSheets.ToListAsync(ct))
                    .Where(x => !owned.Contains(x.WorkflowId)).ToList();
                var versions = (await src.Versions.ToListAsync(ct))
                    .Where(x => !owned.Contains(x.WorkflowId)).ToList();
                var docs = (await src.Documents.ToListAsync(ct))
                    .Where(x => !owned.Contains(x.WorkflowId)).ToList();
                var meta = (await src.Metadata.ToListAsync(ct))
                    .Where(x => !owned.Contains(x.WorkflowId)).ToList();

                // 살아 있는 워크플로에 속한 행은 계정 파일로 옮겨 붙인다.
                var liveSheets = sheets.Where(x => live.Contains(x.WorkflowId)).ToList();
                var liveVersions = versions.Where(x => live.Contains(x.WorkflowId)).ToList();
                var liveDocs = docs.Where(x => live.Contains(x.WorkflowId)).ToList();
                var liveMeta = meta.Where(x => live.Contains(x.WorkflowId)).ToList();

                var reattached = liveSheets.Count + liveVersions.Count +
                    liveDocs.Count + liveMeta.Count;
                // The flag first means "there is something to copy" and is then replaced by the
                // copy result. When nothing needs reattaching, no target context is opened. The
                // empty workflow list makes CopyAsync add child rows only.
                var copyFailed = reattached > 0;
                if (copyFailed)
                    copyFailed = !await CopyAsync(src, openTarget,
                        new List<WorkflowEntity>(), liveSheets, liveVersions,
                        liveDocs, liveMeta, key, ct);
                if (copyFailed)
                {
                    Log.Warning(
                        "[WorkflowStore] 옛 공용 파일 정리 — 대상 저장 실패 · 옛 파일은 그대로(다음 로그인에 다시) 대기 하위 행 {N}",
                        reattached);
                    // On failure, the report counts every legacy workflow and every orphan row,
                    // and nothing is removed from the legacy file.
                    return new LegacyMoveReport(0, 0, 0, 0, owned.Count,
                        sheets.Count + versions.Count + docs.Count + meta.Count, false, false);
                }

                // 묘비에만 걸린 행은 지운다.
                var tombSheets = sheets.Where(x => tomb.Contains(x.WorkflowId)).ToList();
                var tombVersions = versions.Where(x => tomb.Contains(x.WorkflowId)).ToList();
                var tombDocs = docs.Where(x => tomb.Contains(x.WorkflowId)).ToList();
                var tombMeta = meta.Where(x => tomb.Contains(x.WorkflowId)).ToList();
                var purged = tombSheets.Count + tombVersions.Count + tombDocs.Count + tombMeta.Count;

                src.RemoveRange(liveSheets);
                src.RemoveRange(liveVersions);
                src.RemoveRange(liveDocs);
                src.RemoveRange(liveMeta);
                src.RemoveRange(tombSheets);
                src.RemoveRange(tombVersions);
                src.RemoveRange(tombDocs);
                src.RemoveRange(tombMeta);
                // The save is skipped when no row was marked for removal.
                if (reattached + purged > 0)
                    await src.SaveChangesAsync(ct);

                var (leftWorkflows, orphanCount) = await CountLeftAsync(src, ct);
                report = new LegacyMoveReport(0, 0, reattached, purged,
                    leftWorkflows, orphanCount, false, true);
            }

            report.LegacyDeleted = report.LeftWorkflows == 0 && report.Orphans == 0 &&
                DeleteLegacyFiles(legacy);
            if (report.Reattached + report.Purged > 0 || report.LegacyDeleted)
                LogResult("주인 없는 행 정리", report);
            return report;
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowStore] 옛 공용 파일 정리 실패 — 옛 파일은 그대로(다음 로그인에 다시) kind={Kind}", ex.GetType().Name);
            return default;
        }
    }

    /// <summary>
    /// 옛 공용 파일이 아직 남아 있으면 건수만 로그로 보고한다. 실패해도 기동을 막지 않는다.
    /// </summary>
    internal static void ReportLeftoverAtBoot(string rootDir)
    {
        var legacy = LegacyPath(rootDir);
        if (!File.Exists(legacy)) return;

        try
        {
            using var conn = ReadOnlyConnection(legacy);
            // Orphans are child rows in the four tables whose WorkflowId matches no row in
            // Workflows. They are summed across tables and only logged; nothing is changed.
            var workflows = Scalar(conn, "SELECT COUNT(*) FROM \"Workflows\"");
            long orphans = 0;
            foreach (var table in new[] { "DataSheets", "Versions", "Documents", "Metadata" })
            {
                orphans += Scalar(conn,
                    $"SELECT COUNT(*) FROM \"{table}\" WHERE \"WorkflowId\" NOT IN (SELECT \"Id\" FROM \"Workflows\")");
            }
            Log.Information(
                "[WorkflowStore] 옛 공용 파일 남음 workflows={Workflows} orphans={Orphans}(아직 로그인하지 않은 계정의 몫 · 묘비에 안 걸린 행 — 그 계정이 로그인하면 옮긴다)", workflows, orphans);
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowStore] 옛 공용 파일 점검 실패 kind={Kind}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// 옛 공용 파일에서 다른 계정이 소유한 워크플로 수를 센다.
    /// 파일이 없으면 0, 읽지 못하면 -1(모름)을 돌려준다.
    /// </summary>
    internal static int CountOtherAccountWorkflows(string rootDir, string departingKey)
    {
        var legacy = LegacyPath(rootDir);
        if (!File.Exists(legacy)) return 0;

        try
        {
            using var conn = ReadOnlyConnection(legacy);
            using var cmd = conn.CreateCommand();
            // Rows with a NULL AccountKey are not counted as another account's. The departing key
            // is normalized the same way the move stores keys, and a null key becomes empty.
            cmd.CommandText =
                "SELECT COUNT(*) FROM \"Workflows\" WHERE \"AccountKey\" IS NOT NULL AND \"AccountKey\" <> $key";
            cmd.Parameters.AddWithValue("$key", AppPaths.NormalizeAccountKey(departingKey ?? string.Empty));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowStore] 옛 공용 파일의 다른 계정 수를 못 읽음 — 모름(남아 있는 것으로 본다) kind={Kind}", ex.GetType().Name);
            // The -1 is non-zero, so callers that test against 0, as OtherAccountsSeen does, treat
            // an unreadable file as still holding other accounts' rows.
            return -1;
        }
    }

    /// <summary>
    /// 다른 계정의 보관 파일이 있거나 옛 공용 파일에 다른 계정의 행이 남아 있는지 본다.
    /// 옛 파일을 읽지 못하면 남아 있는 것으로 본다.
    /// </summary>
    internal static bool OtherAccountsSeen(AppPaths paths, string accountKey)
    {
        var own = AppPaths.SafeEmailFileName(accountKey);
        foreach (var file in paths.WorkflowStoreFiles())
        {
            // The owner is the file name with the "WorkflowStore-" prefix and ".db" suffix sliced
            // off. For example, "WorkflowStore-abc.db" gives "abc", which is compared
            // case-insensitively with this account's safe file name.
            var owner = Path.GetFileName(file)["WorkflowStore-".Length..^".db".Length];
            if (!string.Equals(owner, own, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // This is reached only when every per-account file belongs to this account. Any non-zero
        // legacy count, including -1, returns true.
        return CountOtherAccountWorkflows(paths.RootDir, accountKey) != 0;
    }

    // ------------------------------------------------------------ internals

    private static async Task AddMissingAsync<T>(WorkflowDbContext src,
        DbSet<T> target, List<T> rows, Func<T, string> idOf, CancellationToken ct)
        where T : class
    {
        // The whole target table is loaded without tracking to find which incoming Ids already
        // exist there. Rows with those Ids are skipped, so the target's copy wins on duplicates.
        // Each added row is a new object built from the source entry's current values, not the
        // instance the source context tracks.
        if (rows.Count == 0) return;
        var ids = rows.Select(idOf).ToHashSet(StringComparer.Ordinal);
        var have = new HashSet<string>(StringComparer.Ordinal);
        var existing = await target.AsNoTracking().ToListAsync(ct);
        foreach (var e in existing)
        {
            var id = idOf(e);
            if (ids.Contains(id)) have.Add(id);
        }
        foreach (var row in rows.Where(r => !have.Contains(idOf(r))))
            target.Add((T)src.Entry(row).CurrentValues.ToObject());
    }

    private static async Task<bool> CopyAsync(WorkflowDbContext src,
        Func<WorkflowDbContext> openTarget,
        List<WorkflowEntity> workflows,
        List<WorkflowDataSheetEntity> sheets, List<WorkflowVersionEntity> versions,
        List<WorkflowDocumentEntity> docs, List<WorkflowMetadataEntity> meta,
        string key, CancellationToken ct)
    {
        await using var tgt = openTarget();
        // A closed target store yields false before anything is read or written. Other failures
        // throw to the caller's catch.
        if (tgt.IsClosedStore) return false;

        var wfIds = workflows.Select(w => w.Id).ToList();
        var haveWf = (await tgt.Workflows.Where(w => wfIds.Contains(w.Id))
            .Select(w => w.Id).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);
        // Workflows already present in the target by Id keep the target's version. Copies made
        // here get the current key only where AccountKey was NULL.
        foreach (var w in workflows.Where(w => !haveWf.Contains(w.Id)))
        {
            var copy = (WorkflowEntity)src.Entry(w).CurrentValues.ToObject();
            copy.AccountKey ??= key;
            tgt.Workflows.Add(copy);
        }

        await AddMissingAsync(src, tgt.DataSheets, sheets, x => x.Id, ct);
        await AddMissingAsync(src, tgt.Versions, versions, x => x.Id, ct);
        await AddMissingAsync(src, tgt.Documents, docs, x => x.Id, ct);

        // Metadata is matched by WorkflowId rather than by its own Id. A workflow that already has
        // metadata in the target gets none from the legacy file.
        var metaIds = meta.Select(m => m.WorkflowId).ToList();
        var haveMeta = (await tgt.Metadata.Where(m => metaIds.Contains(m.WorkflowId))
            .Select(m => m.WorkflowId).ToListAsync(ct)).ToHashSet(StringComparer.Ordinal);
        foreach (var m in meta.Where(m => !haveMeta.Contains(m.WorkflowId)))
            tgt.Metadata.Add((WorkflowMetadataEntity)src.Entry(m).CurrentValues.ToObject());

        // All added workflows and child rows go into the target in this single save. The caller
        // deletes the legacy rows only after it returns true.
        await tgt.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Returns the number of workflows still in the legacy file, for any account, and the number of
    /// child rows across the four tables whose WorkflowId matches none of them.
    /// </summary>
    private static async Task<(int workflows, int orphans)> CountLeftAsync(
        WorkflowDbContext src, CancellationToken ct)
    {
        var owned = (await src.Workflows.AsNoTracking().Select(w => w.Id).ToListAsync(ct))
            .ToHashSet(StringComparer.Ordinal);
        var workflows = owned.Count;
        var wfChildren = (await src.DataSheets.AsNoTracking().Select(x => x.WorkflowId).ToListAsync(ct))
            .Count(id => !owned.Contains(id)) +
            (await src.Versions.AsNoTracking().Select(x => x.WorkflowId).ToListAsync(ct))
            .Count(id => !owned.Contains(id)) +
            (await src.Documents.AsNoTracking().Select(x => x.WorkflowId).ToListAsync(ct))
            .Count(id => !owned.Contains(id)) +
            (await src.Metadata.AsNoTracking().Select(x => x.WorkflowId).ToListAsync(ct))
            .Count(id => !owned.Contains(id));
        return (workflows, wfChildren);
    }

    /// <summary>
    /// 비운 옛 파일과 그 옆의 -wal·-shm 파일을 지운다. 못 지우면 다음 이관에서 다시 한다.
    /// </summary>
    private static bool DeleteLegacyFiles(string legacy)
    {
        try
        {
            // The main file, -wal and -shm are deleted in that order. The result depends only on
            // whether the main file is gone, so a leftover -wal or -shm does not count as failure.
            PersistenceController.CheckpointWal(legacy, "WorkflowStore(legacy)");
            foreach (var p in new[] { legacy, legacy + "-wal", legacy + "-shm" })
                if (File.Exists(p)) File.Delete(p);
            return !File.Exists(legacy);
        }
        catch (Exception ex)
        {
            Log.Warning("[WorkflowStore] 비운 옛 공용 파일을 못 지움(다음 이관이 다시) kind={Kind}", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Pooling is off, so disposing the context closes its connection instead of keeping it in a
    /// pool, which could hold the file open when DeleteLegacyFiles runs.
    /// </summary>
    private static DbContextOptions<WorkflowDbContext> LegacyOptions(string legacy) =>
        new DbContextOptionsBuilder<WorkflowDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = legacy, Pooling = false }.ToString())
            .Options;

    /// <summary>
    /// The connection is opened before return, and the caller owns and disposes it.
    /// </summary>
    private static SqliteConnection ReadOnlyConnection(string legacy)
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = legacy,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Used for COUNT(*) queries. The scalar result is converted to long, so large counts do not
    /// overflow.
    /// </summary>
    private static long Scalar(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// The phase label tells the move apart from orphan settling. Every report field is logged so a
    /// partial run can be traced.
    /// </summary>
    private static void LogResult(string phase, LegacyMoveReport report)
    {
        Log.Information(
            "[WorkflowStore] 옛 공용 파일 {Phase} moved={Moved} children={Children} reattached={Reattached} purged={Purged} left={Left} orphans={Orphans} legacyDeleted={Deleted}", phase, report.Moved, report.Children, report.Reattached, report.Purged, report.LeftWorkflows, report.Orphans, report.LegacyDeleted);
    }
}
