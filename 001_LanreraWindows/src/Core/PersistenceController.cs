using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Serilog;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Data;
using Lanrera.Windows.EmailControl;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.AppStatus.Sensors;

namespace Lanrera.Windows.Core;

/// <summary>
/// User DB / 계정별 Email DB 의 경로·마이그레이션·삭제를 담당하는 핸들러.
/// </summary>
public sealed class PersistenceController
{
    private const int DeleteAttempts = 3;
    private const int DeleteRetryDelayMs = 120;
    private const long QuickCheckMaxBytes = 1073741824L;
    internal const string PendingDeleteMarkerName = "pending-delete.json";
    internal const string PendingKindMail = "mail";
    internal const string PendingKindWorkflow = "workflow";
    private const int QuickCheckBusyTimeoutSeconds = 5;

    private static readonly int[] ProbeBlockedSqliteCodes = { 5, 6, 14 };

    private readonly AppPaths _paths;
    private readonly IDbContextFactory<UserDbContext> _userFactory;
    private readonly EventBus _bus;

    private readonly GuardedJsonFile<JsonArray> _mainMarker;
    private readonly GuardedJsonFile<JsonArray> _sideMarker;
    private bool _mainMarkerUnread;
    private bool _sideMarkerUnread;

    /// <summary>현재 계정(email)의 EmailStore 팩토리. 첫 사용 시 생성/마이그레이션.</summary>
    private readonly ConcurrentDictionary<string, Lazy<EmailDbContextFactory>> _emailFactories = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _corruptStores = new(StringComparer.OrdinalIgnoreCase);

    private readonly object _pendingDeleteGate = new();
    private readonly HashSet<string> _pendingDeletes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pendingWorkflowDeletes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _droppedWhileUnread = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _ownerGate = new();

    private string PendingDeleteMarkerPath => Path.Combine(_paths.RootDir, PendingDeleteMarkerName);

    /// <summary>마지막 pending-delete 표식 저장이 어느 자리에도 닿지 못했는가.</summary>
    public bool PendingMarkerLost { get; private set; }

    public PersistenceController(AppPaths paths, EventBus bus, IDbContextFactory<UserDbContext> userFactory)
    {
        _paths = paths;
        _bus = bus;
        _userFactory = userFactory;

        // pending-delete 표식은 두 자리(주 자리 · 둘째 자리)에 둔다. 못 읽은 자리는 "읽지 못함"으로 표시해
        // 덮어쓰지 않고 다음 저장 때 다시 읽는다. 두 자리를 합쳐 한쪽에만 있던 키도 잃지 않는다.
        _mainMarker = new GuardedJsonFile<JsonArray>(() => PendingDeleteMarkerPath, "[Persistence]");
        _sideMarker = new GuardedJsonFile<JsonArray>(
            () => Path.Combine(PendingMarkerFallback.DirFor(_paths.RootDir), PendingDeleteMarkerName),
            "[Persistence]");
        try
        {
            lock (_pendingDeleteGate)
            {
                // The side place is read before main. Both merge into the same sets, so the order
                // changes only which log line comes first, not the result.
                var side = ReadMarkerPlace_NoLock(_sideMarker, "side");
                var main = ReadMarkerPlace_NoLock(_mainMarker, "main");
                _sideMarkerUnread = side.Unread;
                _mainMarkerUnread = main.Unread;
                var legacy = side.Legacy + main.Legacy;
                // A rewrite is needed if side data exists (to fold it into main), if a corrupt
                // place was copied aside, or if legacy entries were read. Nothing is written when
                // only main was read cleanly in the current format.
                if (side.Present || side.Corrupt || main.Corrupt || legacy > 0)
                {
                    WritePendingDeleteMarker_NoLock();                 // 읽을 수 있게 된 자리에 새 꼴로 다시 쓴다
                    if (side.Present)
                    {
                        Log.Information("[Persistence] pending-delete 둘째 자리 표식 읽음 mail={Mail} workflow={Workflow}",
                            _pendingDeletes.Count, _pendingWorkflowDeletes.Count);
                    }
                    if (legacy > 0)
                    {
                        // 옛 꼴(계정 키 문자열)을 읽었다 — 표식은 이제 새 꼴로 다시 써졌다.
                        int left = File.Exists(PendingDeleteMarkerPath)
                            ? CountLegacyPendingDeleteEntries(File.ReadAllText(PendingDeleteMarkerPath))
                            : 0;
                        Log.Information(
                            "[Persistence] pending-delete 표식 옛 꼴 {Legacy}건 → 새 꼴(종류 · 열쇠)로 다시 씀 · 남은 옛 꼴 {Left}건",
                            legacy, left);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If restore throws partway, neither place may be trusted as fully merged. Marking
            // both unread stops the next save from overwriting either one.
            _sideMarkerUnread = _mainMarkerUnread = true;
            Log.Warning("[Persistence] pending-delete 표식 복원 실패 — 부팅은 계속 · 덮지 않고 다음 저장 때 다시 읽는다 reason=restore_failed kind={Kind}",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// pending-delete 표식의 한 쪽을 읽는다 — 없으면 빈 결과, 읽었으면 합치고, 일시 오류로 못 읽었으면
    /// "읽지 못함"으로 표시하며, 손상이면 사본을 남긴다(사본을 못 남기면 "읽지 못함"). 호출은 잠금 안.
    /// </summary>
    private MarkerRead ReadMarkerPlace_NoLock(GuardedJsonFile<JsonArray> file, string place)
    {
        switch (file.Read(out var json, out var error))
        {
            case GuardedJsonFile<JsonArray>.ReadOutcome.Missing:
                return default;

            case GuardedJsonFile<JsonArray>.ReadOutcome.Ok:
                return new MarkerRead(Present: true, Unread: false, Corrupt: false, MergeMarker_NoLock(json!.ToJsonString()));

            // A transient read failure must not be treated as an empty marker. Otherwise the next
            // save would overwrite keys that were never seen.
            case GuardedJsonFile<JsonArray>.ReadOutcome.Transient:    // 못 읽은 건 "표식 없음"이 아니다
                Log.Warning(
                    "[Persistence] pending-delete 표식 못 읽음(일시 오류 — 손상 아님) — 덮지 않고 다음 저장 때 다시 읽는다 reason=read_failed place={Place} kind={Kind}",
                    place, error?.GetType().Name ?? "?");
                return new MarkerRead(Present: false, Unread: true, Corrupt: false, Legacy: 0);

            default:
                // A corrupt file is overwritten only after a copy is kept. Without the copy, the
                // place stays unread, so its contents are never lost by a later write.
                if (!file.PreserveCorrupt(out var kept))
                {
                    Log.Warning(
                        "[Persistence] pending-delete 표식 손상 · 사본 실패 — 덮지 않고 다음 저장 때 다시 복사한다 reason=corrupt_copy_failed place={Place} kept={Kept} kind={Kind}",
                        place, kept, error?.GetType().Name ?? "JSON null");
                    return new MarkerRead(Present: false, Unread: true, Corrupt: false, Legacy: 0);
                }
                Log.Error(
                    "[Persistence] pending-delete 표식 손상 — 사본을 남기고 나머지로 진행(그 안의 계정은 다음 시작이 지우지 못한다) reason=corrupt place={Place} kept={Kept} kind={Kind}",
                    place, kept, error?.GetType().Name ?? "JSON null");
                // Corrupt is not Unread: after the copy, the place may be overwritten. Keys that
                // existed only in the corrupt file are not merged.
                return new MarkerRead(Present: false, Unread: false, Corrupt: true, Legacy: 0);
        }
    }

    /// <summary>한 표식(JSON)을 두 메모리 칸에 합친다. 옛 꼴 항목 수를 돌려준다.</summary>
    private int MergeMarker_NoLock(string json)
    {
        var mail = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wf = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int legacy = LoadPendingDeleteMarker(json, mail, wf);
        // 표식을 못 읽는 동안 취소된 항목은 되살리지 않는다.
        foreach (var k in mail)
        {
            // The key is prefixed with its kind, so cancelling a mail delete does not suppress a
            // workflow delete for the same account.
            if (!_droppedWhileUnread.Contains(DroppedKey(PendingDeleteKind.Mail, k)))
                _pendingDeletes.Add(k);
        }
        foreach (var k in wf)
        {
            if (!_droppedWhileUnread.Contains(DroppedKey(PendingDeleteKind.Workflow, k)))
                _pendingWorkflowDeletes.Add(k);
        }
        return legacy;
    }

    private static string DroppedKey(PendingDeleteKind kind, string key) => $"{kind}:{key}";

    /// <summary>
    /// 잠금 안. 못 읽어 둔 자리를 다시 읽는다 — 두 자리가 모두 읽혀야 취소 기록을 비운다.
    /// 하나라도 아직 못 읽으면 그대로 둔다.
    /// </summary>
    private void RetryUnreadMarkers_NoLock()
    {
        if (!_mainMarkerUnread && !_sideMarkerUnread) return;
        // Each still-unread place is retried independently, and its flag takes the new read's
        // Unread result. A place that turned out Corrupt and was copied aside counts as read.
        if (_mainMarkerUnread)
            _mainMarkerUnread = ReadMarkerPlace_NoLock(_mainMarker, "main").Unread;
        if (_sideMarkerUnread)
            _sideMarkerUnread = ReadMarkerPlace_NoLock(_sideMarker, "side").Unread;
        if (_mainMarkerUnread || _sideMarkerUnread)
            return;
        // The drop list is cleared only once both places have been merged. Clearing it after just
        // one place would let the other place resurrect cancelled keys.
        _droppedWhileUnread.Clear();
        Log.Information(
            "[Persistence] pending-delete 표식 다시 읽음 — 합침 mail={Mail} workflow={Workflow}",
            _pendingDeletes.Count, _pendingWorkflowDeletes.Count);
    }

    /// <summary>
    /// 잠금 안. 표식에서 한 항목을 뺀다. 못 읽어 둔 자리가 있으면 나중에 그 자리를 읽을 때 되살리지 않도록 취소 기록을 남긴다.
    /// </summary>
    private void RemovePending_NoLock(PendingDeleteKind kind, string key)
    {
        var set = kind == PendingDeleteKind.Workflow ? _pendingWorkflowDeletes : _pendingDeletes;
        bool removed = set.Remove(key);
        // While a place is unread, its eventual merge would re-add this key, so the removal is
        // remembered even when the key was not in memory.
        if (_mainMarkerUnread || _sideMarkerUnread)
            _droppedWhileUnread.Add(DroppedKey(kind, key));
        // Saving happens only when memory actually changed. A removal recorded only in
        // _droppedWhileUnread takes effect at merge time, not on disk.
        if (removed) SavePendingDeleteMarker_NoLock();
    }

    /// <summary>
    /// pending-delete 마커(JSON) → 두 목록. 옛 꼴 항목(계정 키 문자열)은 종류를 모르므로 메일로 본다. 옛 꼴 항목 수를 돌려준다.
    /// </summary>
    internal static int LoadPendingDeleteMarker(string json, ISet<string> mail, ISet<string> workflow)
    {
        using var doc = JsonDocument.Parse(json);
        // A non-array root is treated as an empty marker, not an error. Only a JSON parse failure
        // throws.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;
        int legacy = 0;
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // 옛 꼴: 계정 키 문자열 하나 — 종류를 모른다. 메일로 읽는다.
            if (el.ValueKind == JsonValueKind.String)
            {
                // Legacy strings carry no kind, so they are loaded as mail deletes. A legacy
                // workflow entry would be read as mail.
                legacy++;
                var k = AppPaths.NormalizeAccountKey(el.GetString() ?? string.Empty);
                if (k.Length > 0) mail.Add(k);
                continue;
            }
            if (el.ValueKind != JsonValueKind.Object) continue;
            var kind = el.TryGetProperty("kind", out var kEl) && kEl.ValueKind == JsonValueKind.String ? kEl.GetString() : null;
            var key = el.TryGetProperty("key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String ? keyEl.GetString() : null;
            var normalized = AppPaths.NormalizeAccountKey(key ?? string.Empty);
            // Entries whose key normalizes to empty are skipped. Entries with an unknown or
            // missing kind are also skipped silently.
            if (normalized.Length == 0) continue;
            if (string.Equals(kind, PendingKindMail, StringComparison.Ordinal)) mail.Add(normalized);
            else if (string.Equals(kind, PendingKindWorkflow, StringComparison.Ordinal)) workflow.Add(normalized);
        }
        return legacy;
    }

    /// <summary>표식 JSON 의 옛 꼴(계정 키 문자열) 개수를 센다. 읽지 못하면 0 — 관측용이다.</summary>
    internal static int CountLegacyPendingDeleteEntries(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;
            int n = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind == JsonValueKind.String) n++;
            }
            return n;
        }
        catch (JsonException ex) { Log.Debug("[Persistence] pending-delete 표식 옛 꼴 세기 — 읽지 못함(0 으로) kind={Kind}", ex.GetType().Name); return 0; }
    }

    /// <summary>계정을 pending-delete 표식에 등록한다 — 지금 지우지 못한 저장소를 다음 부팅에 지우기 위한 표식.</summary>
    public void MarkPendingDelete(PendingDeleteKind kind, string accountKey)
    {
        var key = AppPaths.NormalizeAccountKey(accountKey);      // 표기가 달라도 같은 표식
        if (key.Length == 0) return;
        lock (_pendingDeleteGate)
        {
            var set = kind == PendingDeleteKind.Workflow ? _pendingWorkflowDeletes : _pendingDeletes;
            if (set.Add(key)) SavePendingDeleteMarker_NoLock();
        }
    }

    public void ClearPendingDelete(PendingDeleteKind kind, string accountKey)
    {
        var key = AppPaths.NormalizeAccountKey(accountKey);
        lock (_pendingDeleteGate) RemovePending_NoLock(kind, key);
    }

    public bool IsPendingDelete(PendingDeleteKind kind, string accountKey)
    {
        var key = AppPaths.NormalizeAccountKey(accountKey);
        lock (_pendingDeleteGate) return (kind == PendingDeleteKind.Workflow ? _pendingWorkflowDeletes : _pendingDeletes).Contains(key);
    }

    /// <summary>User DB 컨텍스트 생성(EF 팩토리 대리). 설정/계정 저장은 이것으로.</summary>
    public UserDbContext CreateUserContext() => _userFactory.CreateDbContext();

    /// <summary>
    /// WAL 체크포인트 — 저장 지점에서 WAL 을 DB 파일로 흘려보낸다. 파일이 없으면 true.
    /// 실패해도 던지지 않고 Error 로 남기며 false 를 돌려준다.
    /// </summary>
    internal static bool CheckpointWal(string path, string label)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return true;
        // WAL 크기는 체크포인트 전에 잰다(0 이면 대상 없음) — LANRERA-14: 실패할 때 WAL 이 컸다는 사실이 어디에도 남지 않았다.
        long walBytes = -1;
        try
        {
            var w = path + "-wal";
            // The WAL size is taken before checkpointing so that a failure log still shows how
            // large the pending log was. -1 means it could not be measured; 0 means no WAL file.
            walBytes = File.Exists(w) ? new FileInfo(w).Length : 0;
        }
        catch { /* best-effort 관측 */ }
        try
        {
            // Pooling is off, so this connection closes for real and does not keep a handle that
            // would block a later move or delete.
            var csb = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();
            string mode;
            using (var mc = conn.CreateCommand())
            {
                mc.CommandText = "PRAGMA journal_mode;";
                mode = mc.ExecuteScalar() as string ?? "?";
            }
            using var cmd = conn.CreateCommand();
            // TRUNCATE also shrinks the WAL to zero bytes on success. ParkStoreFile relies on this
            // when it refuses to move a file whose WAL is non-empty.
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            using var rd = cmd.ExecuteReader();
            if (rd.Read())
            {
                var busy = rd.GetInt32(0);
                // The first result column is nonzero when the checkpoint could not finish because
                // another connection held the database. The remaining WAL frames are still
                // unapplied.
                if (busy != 0)
                {
                    Serilog.Log.Error("[Persistence] WAL checkpoint 미배수 {Label} busy={Busy} log={Log} moved={Moved} journal={Mode} walBytes={WalBytes}", label, busy, rd.GetInt32(1), rd.GetInt32(2), mode, walBytes);
                    try { PersistenceGuardSensor.WalCheckpointFailed(label, "busy", busy, null); } catch { /* panel */ }
                    return false;
                }
                Serilog.Log.Information("[Persistence] WAL checkpoint {Label} busy={Busy} log={Log} moved={Moved} journal={Mode} walBytes={WalBytes}", label, busy, rd.GetInt32(1), rd.GetInt32(2), mode, walBytes);
            }
            // A missing result row is still reported as success.
            return true;
        }
        catch (Exception ex)
        {
            var code = (ex as SqliteException)?.SqliteErrorCode;
            Serilog.Log.Error(ex, "[Persistence] WAL checkpoint 실패 — 계속 진행 ({Label}, sqlite={Code}, walBytes={WalBytes})", label, code?.ToString() ?? "-", walBytes);
            try
            {
                PersistenceGuardSensor.WalCheckpointFailed(label,
                    code is { } sqlite ? $"sqlite_{sqlite}" : "exception", -1, ex);
            }
            catch { /* panel */ }
            return false;
        }
    }

    /// <summary>저장 지점 — User DB · WorkflowStore 들 · 열린 계정별 Email DB 의 WAL 을 체크포인트한다(지우기로 표시된 계정은 건너뛴다).</summary>
    public void CheckpointAllStores()
    {
        CheckpointWal(_paths.UserStorePath, "UserStore");
        CheckpointWorkflowStores("WorkflowStore");
        foreach (var email in _emailFactories.Keys)
        {
            // Stores marked for delete are skipped so that the checkpoint does not reopen a file
            // that the boot purge needs to remove.
            if (IsPendingDelete(email)) continue;
            CheckpointWal(_paths.EmailStorePathFor(email), "EmailStore(" + email + ")");
        }
    }

    /// <summary>부팅 때 WorkflowStore 들의 WAL 을 체크포인트한다.</summary>
    public void CheckpointWorkflowStoreAtBoot() => CheckpointWorkflowStores("WorkflowStore(boot)");

    /// <summary>
    /// <c>WorkflowStore-*.db</c> 들의 WAL 을 체크포인트한다. 지우기로 표시된 사본은 건너뛴다.
    /// </summary>
    /// <returns>체크포인트한 사본 개수.</returns>
    internal int CheckpointWorkflowStores(string label)
    {
        int count = 0;
        foreach (var file in _paths.WorkflowStoreFiles())
        {
            var name = Path.GetFileName(file);
            // For example, "WorkflowStore-abc.db" yields "abc". The enumeration is assumed to
            // return only names with that prefix and suffix, since the slice does not check them.
            var safe = name[..^".db".Length]["WorkflowStore-".Length..];
            if (IsPendingWorkflowFile(safe)) continue;     // 지우기로 표시된 건 부팅 재삭제가 걷는다

            count++;
            CheckpointWal(file, $"{label}#{count}");
        }
        return count;
    }

    /// <summary>WorkflowStore 파일 이름(<c>WorkflowStore-…​.db</c> 의 가운데)이 지우기로 표시된 계정의 것인가.</summary>
    internal bool IsPendingWorkflowFile(string safeName)
    {
        lock (_pendingDeleteGate)
        {
            foreach (var key in _pendingWorkflowDeletes)
            {
                // Marker keys are normalized account keys while file names hold the safe form, so
                // each key is converted before comparing.
                if (string.Equals(AppPaths.SafeEmailFileName(key), safeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    /// <summary>메일 저장소 파일 이름이 지우기로 표시된 계정의 것인가.</summary>
    internal bool IsPendingMailFile(string safeName)
    {
        lock (_pendingDeleteGate)
        {
            foreach (var key in _pendingDeletes)
            {
                if (string.Equals(AppPaths.SafeEmailFileName(key), safeName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// 열린 계정별 스토어를 전부 닫되 파일은 지우지 않는다. 닫은 팩토리 개수를 돌려준다.
    /// 다시 필요하면 <see cref="OpenStoreFor"/> 가 새로 연다.
    /// </summary>
    public int CloseAllContainers()
    {
        int n = 0;
        foreach (var email in _emailFactories.Keys.ToList())
        {
            if (!_emailFactories.TryRemove(email, out var lazy)) continue;
            // A slot whose Lazy never ran opened no file, so it is removed without disposal and
            // not counted.
            if (!lazy.IsValueCreated) continue;                 // 연 적 없는 자리는 닫을 것도 없다
            try { lazy.Value.Dispose(); n++; }
            catch (Exception ex) { Log.Warning(ex, "[Persistence] EmailStore 팩토리 폐기 실패 — 나머지 계속 ({Email})", email); }
        }
        // Disposing the factories may leave pooled SQLite connections holding the files. Clearing
        // the pools under the root releases them.
        var pooled = SqlitePools.ClearUnder(_paths.RootDir);
        // The corrupt flags are cleared because a reopened store gets a fresh probe.
        _corruptStores.Clear();
        Log.Information("[Persistence] CloseAllContainers — 팩토리 {Closed}개 폐기 + SQLite 풀 비움 files={Files}", n, pooled);
        return n;
    }

    /// <summary>
    /// user-data.db 에 EF Core 마이그레이션을 적용한다(마이그레이션이 없으면 EnsureCreated).
    /// </summary>
    public async Task MigrateGlobalStoreAsync()
    {
        try
        {
            CheckpointWal(_paths.UserStorePath, "UserStore(boot)");
            var ctx = _userFactory.CreateDbContext();
            await using (ctx)
            {
                if (ctx.Database.GetMigrations().Any())
                    await ctx.Database.MigrateAsync();
                else
                    await ctx.Database.EnsureCreatedAsync();

                Log.Information("UserStore ready — {Path}", _paths.UserStorePath);

                // 계정별 저장소 주인 이관 — 부팅에 한 번. 주인표가 없는 예전 사본은 처음 여는 계정의 것이 되므로
                // 부팅에 미리 가른다 — 세션이 아직 없으니 등록된 계정(UserEntity 표)으로만 본다.
                await MigrateStoreOwnersAtBootAsync(ctx);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "UserStore migration failed");
            UserStoreSensor.ControllerCreationFailed("MigrateGlobalStoreAsync", "");
            // This rethrows after logging, so boot does not continue without a user store.
            throw;
        }
    }

    /// <summary>
    /// quick_check 판정 — 백그라운드 태스크와 분리한 순수 판정.
    /// SQLite 예외는 결과로 돌려준다: Busy/Locked/CantOpen 은 판정 불가(<see cref="QuickCheckOutcome.ProbeError"/>),
    /// 그 밖의 SQLite 오류는 손상(<see cref="QuickCheckOutcome.NotOk"/>). error 는 "ok" 가 아닐 때만 채워진다.
    /// </summary>
    internal static QuickCheckOutcome RunQuickCheckProbe(string path, out string status, out System.Exception? error)
    {
        error = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // A file that does not exist yet counts as Ok, so the probe never reports a store that
            // has not been created.
            status = "ok";          // 파일이 없으면 손상도 없다(최초 생성 전) — 진단 대상 아님.
            return QuickCheckOutcome.Ok;
        }
        try
        {
            var csb = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
            using var conn = new SqliteConnection(csb.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // CommandTimeout caps the busy wait at 5 seconds. After that, the probe reports a
            // blocked read instead of hanging the background task.
            cmd.CommandTimeout = QuickCheckBusyTimeoutSeconds;
            // quick_check(1) stops at the first problem found, so error carries at most one
            // reported row.
            cmd.CommandText = "PRAGMA quick_check(1);";
            var result = cmd.ExecuteScalar() as string;
            if (string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            {
                status = "ok";
                return QuickCheckOutcome.Ok;
            }
            status = "not_ok";
            error = new InvalidOperationException("quick_check: " + (result ?? "(no row)"));
            return QuickCheckOutcome.NotOk;
        }
        catch (SqliteException ex)
        {
            status = $"sqlite_{ex.SqliteErrorCode}";
            error = ex;
            // Busy/Locked/CantOpen 은 "읽지 못함"일 뿐 손상이 아니다.
            return Array.IndexOf(ProbeBlockedSqliteCodes, ex.SqliteErrorCode) >= 0
                ? QuickCheckOutcome.ProbeError
                : QuickCheckOutcome.NotOk;
        }
        catch (Exception ex)
        {
            // A non-SQLite exception says nothing about the file's contents, so it is reported as
            // unknown, not corrupt.
            status = "exception";
            error = ex;
            return QuickCheckOutcome.ProbeError;
        }
    }

    /// <summary>quick_check 가 이 계정의 Email DB 를 손상으로 판정했는가.</summary>
    public bool IsStoreCorrupt(string accountEmail) => _corruptStores.ContainsKey(accountEmail);

    /// <summary>계정의 EmailStore 팩토리를 연다(처음이면 생성/마이그레이션). 주인이 지금 계정과 다르면 맞춘다.</summary>
    public EmailDbContextFactory OpenStoreFor(string accountEmail)
    {
        // GetOrAdd with a Lazy in ExecutionAndPublication mode runs the creation body only once
        // per email, even when calls race. The owner check follows each open because the login may
        // have changed since the factory was built.
        var factory = _emailFactories.GetOrAdd(accountEmail, NewFactoryLazy).Value;
        var owner = CurrentOwnerKey();
        // A null owner key means no provider or no login, and the check is skipped.
        if (owner is not null && !string.Equals(factory.OwnerKey, owner, StringComparison.Ordinal))
            factory = ReconcileStoreOwner(accountEmail, factory);
        return factory;
    }

    private Lazy<EmailDbContextFactory> NewFactoryLazy(string email) =>
        new(() =>
        {
            var path = _paths.EmailStorePathFor(email);
            // The owner is settled before the file is opened and migrated, because a swap may move
            // or replace the file at this path.
            var owner = EnsureStoreOwner(email);
            // Stores pending delete are opened without a checkpoint or probe, so no extra reader
            // touches a file that is about to be removed.
            if (!IsPendingDelete(email))
            {
                CheckpointWal(path, "EmailStore(" + email + ")");
                ScheduleQuickCheckProbe(email, path);
            }
            var factory = new EmailDbContextFactory(path, _bus, email) { OwnerKey = owner };
            // Migration runs inside the Lazy, so a failure here makes every later Value access for
            // this email rethrow until the slot is removed.
            factory.Migrate();
            if (AppErrorSender.IsLoggingOut)
            {
                Log.Warning("[Persistence] ⚠ teardown 중 EmailStore 재오픈 — {Email}\n{Stack}", email, new StackTrace(false).ToString());
            }
            return factory;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

    #region Store/계정 마이그레이션

    /// <summary>
    /// 계정별 메일 저장소의 주인 키를 내는 곳. 돌려주는 키는 다듬고 소문자로 쓴다 — 같은 계정을 가르지 않도록.
    /// </summary>
    public Func<string?>? StoreOwnerKeyProvider { get; set; }

    /// <summary>
    /// 메일 저장소가 옆으로 밀렸다(다른 Lanrera 계정 사본이 막혀 지금 사람이 이어받은 경우) — 메일 목록을 들고 있는
    /// 모델이 구독해 보던 스냅샷을 비운다. 컨트롤러가 뷰모델을 모르도록 계정(메일 주소)만 전한다.
    /// </summary>
    public event Action<string>? MailStoreReplaced;

    /// <summary>현재 계정 키 — 주입받지 않았거나 닿지 않으면 null(검사를 건너뛰어 지금 동작을 그대로 둔다).</summary>
    private string? CurrentOwnerKey()
    {
        var provider = StoreOwnerKeyProvider;
        if (provider is null) return null;
        string? key;
        try { key = provider(); }
        catch (Exception ex)
        {
            Log.Debug("[Persistence] 저장소 주인 키 조회 실패 {Kind}", ex.GetType().Name);
            return null;
        }
        // The key is trimmed and lower-cased here, so casing or whitespace from the provider never
        // splits one login into two owners.
        return string.IsNullOrWhiteSpace(key) ? null : key.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// 잠금 안에서 이 계정의 메일 저장소 주인을 맞춘다. 파일이 없으면 지금 계정이 전에 세워 둔 사본을 되살리거나
    /// 지금 계정의 표식만 만든다. 주인 기록이 없으면 지금 계정이 가져간다. 주인이 다르면 앞 계정 것을
    /// 지우지 않고 옆으로 세운 뒤 지금 계정 것을 되살리거나 새로 시작한다. 지금 계정 키를 돌려준다.
    /// </summary>
    private string? EnsureStoreOwner(string email)
    {
        lock (_ownerGate)
        {
            var key = CurrentOwnerKey();
            // With nothing linked yet, a new store (the signed-in user's own) gets an empty owner record: the
            // boot migration counts it as owned, and the first link takes it as a store without an owner.
            if (key is null)
            {
                if (StoreOwnerKeyProvider is not null && !File.Exists(_paths.EmailStorePathFor(email)))
                    WriteOwnerTag(email, string.Empty);
                return null;
            }
            var tag = AppPaths.AccountOwnerTag(key);
            try
            {
                var dbPath = _paths.EmailStorePathFor(email);
                var recorded = ReadOwnerTag(email);
                // With no file, a copy this login parked earlier is restored. Failing that, only
                // the tag is written and the store starts empty under this owner.
                if (!File.Exists(dbPath))
                {
                    if (!RestoreParkedStore(email, tag, "open"))
                    {
                        WriteOwnerTag(email, tag);
                        RaiseMailStoreReplaced(email);
                    }
                    return key;
                }
                // A file without an owner tag is claimed as is, with no copy set aside.
                if (recorded is null)
                {
                    // 주인 칸이 없는 파일 — 앞 버전에서 이어진 사본.
                    ClaimUnownedStore(email, tag, "open");
                    return key;
                }
                if (string.Equals(recorded, tag, StringComparison.Ordinal)) return key;
                // If parking fails, the file opens under its recorded owner for this run. The tag
                // is left unchanged, so the next open tries the swap again.
                if (!SwapStoreOwner(email, recorded, tag, "open"))
                    Log.Warning("[Persistence] 다른 Lanrera 계정의 메일 저장소를 옆으로 세우지 못함 — 이번 실행은 그대로 연다(기록은 앞 계정 · 다음 실행이 다시 옮긴다) reason=swap_failed where=open account={Account}", LogPrivacy.Pseudonym(email));
                return key;
            }
            catch (Exception ex)
            {
                Log.Warning("[Persistence] 메일 저장소 주인 확인 실패 — 그대로 연다 reason=owner_check_failed error={Kind} account={Account}", ex.GetType().Name, LogPrivacy.Pseudonym(email));
                return key;
            }
        }
    }

    /// <summary>
    /// 이미 열린 팩토리의 주인이 지금 계정과 다를 때 맞춘다. 기록된 주인이 지금 계정이거나(또는 주인 기록이 없는 새 사본이면)
    /// 팩토리의 주인만 고친다. 아니면 팩토리를 닫고 저장을 멈춘 채 앞 사본을 옆으로 세운 뒤 다시 연다.
    /// </summary>
    private EmailDbContextFactory ReconcileStoreOwner(string accountEmail, EmailDbContextFactory current)
    {
        Lazy<EmailDbContextFactory> reopened;
        lock (_ownerGate)
        {
            var key = CurrentOwnerKey();
            // The owner key is re-read under the lock, since another caller may already have
            // reconciled this slot.
            if (key is null || string.Equals(current.OwnerKey, key, StringComparison.Ordinal)) return current;

            // Only the factory this caller actually holds is acted on. If the slot was replaced
            // meanwhile, the code falls through and returns the current slot.
            if (_emailFactories.TryGetValue(accountEmail, out var slot) &&
                slot.IsValueCreated && ReferenceEquals(slot.Value, current))
            {
                var tag = AppPaths.AccountOwnerTag(key);
                string? recorded = null;
                try { recorded = ReadOwnerTag(accountEmail); }
                catch (Exception ex) { Log.Debug("[Persistence] 메일 저장소 주인 기록 읽기 실패 {Kind}", ex.GetType().Name); }

                // 주인 없이 지어진 팩토리 — 기록이 없거나 지금 계정이면 그대로 이어받는다.
                if (current.OwnerKey is null && (recorded is null || string.Equals(recorded, tag, StringComparison.Ordinal)))
                {
                    if (recorded is null) ClaimUnownedStore(accountEmail, tag, "open_late");
                    current.OwnerKey = key;
                    return current;
                }
                if (string.Equals(recorded, tag, StringComparison.Ordinal))
                {
                    current.OwnerKey = key;
                    return current;
                }

                // The factory is removed from the map before disposal so that no other caller can
                // fetch it while the file is being moved.
                _emailFactories.TryRemove(accountEmail, out _);
                try { current.Dispose(); }
                catch (Exception ex) { Log.Warning(ex, "[Persistence] 주인 바뀜 — EmailStore 팩토리 폐기 실패, 옮기기는 계속 시도 account={Account}", LogPrivacy.Pseudonym(accountEmail)); }
                _corruptStores.TryRemove(accountEmail, out _);
                // 진행 중인 저장을 멈추고 비운 뒤에 파일을 옮긴다.
                if (!PersistenceTeardownGate.BeginTeardownAndDrain(2000))
                    Log.Warning("[PersistenceTeardownGate] drain timeout — in-flight save 잔존, 주인 바뀐 저장소 옮기기 강행 account={Account}", LogPrivacy.Pseudonym(accountEmail));
                var gateResult = default(SkippedSaves);
                try
                {
                    // If the file has no recorded tag, the previous owner is derived from the
                    // factory's key, with "unknown" as the last fallback, so the parked name is
                    // never null.
                    if (!SwapStoreOwner(accountEmail, recorded ?? AppPaths.AccountOwnerTag(current.OwnerKey) ?? "unknown", tag, "reopen"))
                        Log.Warning("[Persistence] 열린 저장소를 옆으로 세우지 못함 — 다시 열 때 한 번 더 시도 reason=swap_failed where=reopen account={Account}", LogPrivacy.Pseudonym(accountEmail));
                }
                catch (Exception ex)
                {
                    Log.Warning("[Persistence] 열린 저장소 옆으로 세우기 실패 reason=swap_exception error={Kind} account={Account}", ex.GetType().Name, LogPrivacy.Pseudonym(accountEmail));
                }
                finally
                {
                    // The gate reopens even if the swap throws, so saves are never left blocked.
                    gateResult = PersistenceTeardownGate.Reset();
                    if (gateResult.Total > 0)
                        Log.Warning("[PersistenceTeardownGate] 닫힌 동안 저장 건너뜀 {Skipped}건 (Email {SkipEmail} · User {SkipUser} · Workflow {SkipWorkflow} · 기타 {SkipOther}) reason={Reason} account={Account}",
                            gateResult.Total, gateResult.Email, gateResult.User, gateResult.Workflow, gateResult.Other, "owner_swap", LogPrivacy.Pseudonym(accountEmail));
                }
            }
            // GetOrAdd rebuilds the slot through NewFactoryLazy, which runs EnsureStoreOwner again
            // for the new login. Its value is taken after the lock is left, since another caller may
            // already be building it and waiting for this lock.
            reopened = _emailFactories.GetOrAdd(accountEmail, NewFactoryLazy);
        }
        return reopened.Value;
    }

    /// <summary>
    /// 앞 계정 사본을 옆으로 세운 뒤(지우지 않음) 지금 계정 것을 되살리거나 새로 시작한다. 앞 사본은
    /// 주인표(fromTag)를 붙인 이름으로 같은 자리에 숨긴다.
    /// </summary>
    private bool SwapStoreOwner(string email, string fromTag, string toTag, string where)
    {
        var dbPath = _paths.EmailStorePathFor(email);
        // When parking is refused, the file stays in place with its old tag and nothing else
        // changes.
        if (File.Exists(dbPath) && !ParkStoreFile(dbPath, _paths.EmailStoreParkedPathFor(email, fromTag))) return false;
        // The old tag is removed before restoring, so RestoreParkedStore's write or the fresh tag
        // becomes the only owner record.
        DeleteStoreSidecar(_paths.EmailStoreOwnerPathFor(email));
        bool restoredMine = RestoreParkedStore(email, toTag, where, announce: false);
        if (!restoredMine) WriteOwnerTag(email, toTag);
        Log.Information("[Persistence] 메일 저장소 주인 바뀜 — 앞 Lanrera 계정 사본을 옆으로 세움(지우지 않음) · {Mine} where={Where} account={Account}", restoredMine ? "지금 계정의 사본 되살림" : "새 파일로 시작", where, LogPrivacy.Pseudonym(email));
        RaiseMailStoreReplaced(email);
        return true;
    }

    /// <summary>지금 계정의 숨긴 사본이 있고 이 칸에 파일이 없으면 되살린다(되살렸으면 true).</summary>
    private bool RestoreParkedStore(string email, string tag, string where, bool announce = true)
    {
        var parkedPath = _paths.EmailStoreParkedPathFor(email, tag);
        var dbPath = _paths.EmailStorePathFor(email);
        // A restore happens only into an empty slot, so a live store is never overwritten.
        if (!File.Exists(parkedPath) || File.Exists(dbPath)) return false;
        ReleasePooledConnections(dbPath);
        // Stale WAL and SHM files from the previous owner would otherwise be applied to the
        // restored database.
        DeleteStoreSidecar(dbPath + "-wal");
        DeleteStoreSidecar(dbPath + "-shm");
        File.Move(parkedPath, dbPath);
        WriteOwnerTag(email, tag);
        if (announce)
        {
            Log.Information("[Persistence] 메일 저장소 — 지금 계정이 전에 쓰던 사본을 되살림 where={Where} account={Account}", where, LogPrivacy.Pseudonym(email));
            RaiseMailStoreReplaced(email);
        }
        return true;
    }

    /// <summary>
    /// 스토어 파일을 옆으로 세운다. 체크포인트가 실패하거나 WAL 에 쓰기가 남아 있으면 옮기지 않고 false.
    /// </summary>
    private static bool ParkStoreFile(string dbPath, string parkedPath)
    {
        ReleasePooledConnections(dbPath);
        // Checkpoint is also called on the boot path, before any factory exists, so the WAL must
        // be drained here first.
        if (!CheckpointWal(dbPath, "EmailStore(owner-park)")) return false;
        // WAL 에 남은 쓰기가 있으면 옮긴 사본에서 그 쓰기를 잃는다.
        var wal = dbPath + "-wal";
        // A non-empty WAL after TRUNCATE means frames were not applied. Moving only the main file
        // would lose them.
        if (File.Exists(wal) && new FileInfo(wal).Length > 0) return false;
        // Any older parked copy with the same tag is replaced, so at most one parked copy per
        // owner tag exists per store.
        if (File.Exists(parkedPath)) File.Delete(parkedPath);
        File.Move(dbPath, parkedPath);
        DeleteStoreSidecar(wal);
        DeleteStoreSidecar(dbPath + "-shm");
        return true;
    }

    /// <summary>이 파일에 걸린 SQLite 풀 연결을 비운다.</summary>
    private static void ReleasePooledConnections(string dbPath)
    {
        try { SqliteConnection.ClearPool(new SqliteConnection("Data Source=" + dbPath)); }
        catch (Exception ex) { Log.Warning("[Persistence] 메일 저장소 옮기기 전 풀 비우기 실패 reason=pool_clear_failed error={Kind}", ex.GetType().Name); }
    }

    /// <summary>
    /// 메일 저장소의 주인 기록을 읽는다. 파일이 없거나 비어 있으면 null(주인 없음).
    /// </summary>
    private string? ReadOwnerTag(string email)
    {
        var path = _paths.EmailStoreOwnerPathFor(email);
        if (!File.Exists(path)) return null;
        // The tag is trimmed, so whitespace-only content counts as no owner.
        var text = File.ReadAllText(path).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>주인표를 이 계정의 저장소 곁에 쓴다. <see cref="WriteOwnerTagFile"/> 에 맡긴다.</summary>
    private void WriteOwnerTag(string email, string tag) =>
        WriteOwnerTagFile(_paths.EmailStoreOwnerPathFor(email), tag);

    /// <summary>
    /// 주인표를 쓴다 — 썼는지 돌려준다. 실패는 경고로 남긴다(표식이 없으면 다음 열기가 주인 없음으로 본다).
    /// </summary>
    private static bool WriteOwnerTagFile(string ownerPath, string tag)
    {
        try { AtomicFile.WriteAllText(ownerPath, tag); return true; }
        catch (Exception ex)
        {
            Log.Warning("[Persistence] 메일 저장소 주인 기록 실패 — 다음에 주인 없음으로 보인다 reason=owner_write_failed error={Kind}", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>주인 기록 없는(앞 버전에서 넘어온) 메일 저장소 사본을 지금 계정이 가져간다.</summary>
    private void ClaimUnownedStore(string email, string tag, string where)
    {
        WriteOwnerTag(email, tag);
        Log.Information("[Persistence] 주인 기록 없는 메일 저장소를 지금 계정이 가져감(§0.46 · 이 칸 이전 판의 파일) where={Where} account={Account}", where, LogPrivacy.Pseudonym(email));
    }

    /// <summary>곁 파일(-wal/-shm/-owner) 지우기 — 실패는 경고로 남긴다.</summary>
    private static void DeleteStoreSidecar(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) { Log.Warning("[Persistence] 메일 저장소 곁 파일 지우기 실패 reason=sidecar_delete_failed file={Suffix} error={Kind}", SidecarKind(file), ex.GetType().Name); }
    }

    /// <summary>곁 파일 종류 이름(경로를 남기지 않는다).</summary>
    private static string SidecarKind(string file)
    {
        if (file.EndsWith("-wal", StringComparison.Ordinal)) return "wal";
        if (file.EndsWith("-shm", StringComparison.Ordinal)) return "shm";
        return file.EndsWith("-owner", StringComparison.Ordinal) ? "owner" : "other";
    }

    /// <summary>주인 바뀜을 받는 쪽(계정 선택 모델)에 알린다 — 알림 예외가 저장 경로로 번지지 않게 가둔다.</summary>
    private void RaiseMailStoreReplaced(string email)
    {
        try { MailStoreReplaced?.Invoke(email); }
        catch (Exception ex) { Log.Warning("[Persistence] 주인 바뀜 알림 받는 쪽 예외(무시) error={Kind}", ex.GetType().Name); }
    }

    /// <summary>
    /// 부팅 중 1회 — 주인표 없는 계정별 메일 저장소를 가른다. 등록된 계정의 파일이면 지난 계정(주 계정 우선)이
    /// 가져가고, 아니면 지우지 않고 옆으로 세운다. (주인 있음, 가져감, 옆으로 세움, 남은 주인 없음) 개수를 돌려준다.
    /// </summary>
    internal async Task<(int, int, int, int)> MigrateStoreOwnersAtBootAsync(UserDbContext ctx)
    {
        // Without an owner provider, open-time checks are skipped too, so boot has nothing to
        // migrate.
        if (StoreOwnerKeyProvider is null) return default;
        try
        {
            var users = await ctx.Users.AsNoTracking().ToListAsync();
            // The primary user is preferred, since the false-to-true ordering puts IsPrimary
            // first. The first non-empty email is taken. If none exists, the tag is null and no
            // file is claimed.
            var lastTag = AppPaths.AccountOwnerTag(users
                .OrderByDescending(u => u.IsPrimary)
                .Select(u => u.Email?.Trim())
                .FirstOrDefault(e => !string.IsNullOrEmpty(e)));
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var user in users)
            {
                if (!string.IsNullOrWhiteSpace(user.Email))
                    known.Add(Path.GetFileName(_paths.EmailStorePathFor(user.Email)));
            }

            int owned = 0, claimed = 0, setAside = 0, left = 0;
            lock (_ownerGate)
            {
                foreach (var file in Directory.GetFiles(_paths.RootDir, "EmailModel-*.db*"))
                {
                    var name = Path.GetFileName(file);
                    // The glob also matches -wal, -shm, -owner and parked files. Only main .db
                    // files are processed.
                    if (!name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) continue;
                    var ownerPath = file + "-owner";
                    if (File.Exists(ownerPath))
                    {
                        owned++;
                        continue;
                    }
                    try
                    {
                        if (lastTag is not null && known.Contains(name))
                        {
                            if (WriteOwnerTagFile(ownerPath, lastTag)) claimed++;
                            else left++;
                            continue;
                        }
                        // An unknown file is parked under a fixed suffix instead of an owner tag,
                        // so no login will ever restore it automatically.
                        if (ParkStoreFile(file, file + ".parked-unknown")) setAside++;
                        else left++;
                    }
                    catch (Exception ex)
                    {
                        left++;
                        Log.Warning("[Persistence] 메일 저장소 주인 이관 — 파일 하나 실패(그대로 둔다 · 처음 여는 계정이 가져간다) reason=migrate_failed error={Kind}", ex.GetType().Name);
                    }
                }
            }
            // Nothing is logged when the root holds no store files.
            if (owned + claimed + setAside + left > 0)
            {
                Log.Information("[Persistence] 메일 저장소 주인 이관(§0.46) — 주인 있음 {Owned} · 지난 계정이 가져감 {Claimed} · 주인 모름 옆으로 세움 {SetAside} · 남은 주인 없음 {Left} (지난 주 계정 {Known})",
                    owned, claimed, setAside, left, lastTag is null ? "없음" : "있음");
            }
            return (owned, claimed, setAside, left);
        }
        catch (Exception ex)
        {
            Log.Warning("[Persistence] 메일 저장소 주인 이관 실패 — 열 때 맞춘다(주인 없는 파일은 처음 여는 계정이 가져간다) reason=migrate_failed error={Kind}", ex.GetType().Name);
            return default;
        }
    }

    #endregion

    /// <summary>
    /// 직전 세션이 깨끗이 끝나지 않았으면 이 Email DB 에 백그라운드로 quick_check 를 돈다(상한 크기 이하만).
    /// 손상이면 표시하고 센서에 알린다 — 행위는 바꾸지 않는다.
    /// </summary>
    private void ScheduleQuickCheckProbe(string email, string path)
    {
        bool dirty;
        try { dirty = SessionLifecycleTracker.Shared.LastSessionEndedDirty; }
        catch { dirty = false; }
        if (!dirty) return;

        long bytes = -1;
        try
        {
            var info = new FileInfo(path);
            bytes = info.Exists ? info.Length : 0;
        }
        catch { /* 크기 모름 — 검사는 진행 */ }
        // An empty or missing file has no pages to check. An unknown size (-1) still goes ahead
        // with the probe.
        if (bytes == 0) return;
        // For example, a 1,500,000,000-byte store is over the 1,073,741,824-byte (1 GiB) limit and
        // is skipped.
        if (bytes > QuickCheckMaxBytes)
        {
            Log.Information("[Persistence] quick_check 생략 — EmailStore({Email}) 크기 {Bytes}B > 상한 {Limit}B (직전 세션 dirty 였으나 전 페이지 스캔 예산 초과)", email, bytes, QuickCheckMaxBytes);
            // Nothing is marked corrupt in this case, so IsStoreCorrupt stays false for a store
            // over the limit even after a dirty exit.
            return;
        }
        // The probe runs fire-and-forget. Its exceptions are handled inside RunQuickCheckProbe,
        // and only the sensor call is wrapped here.
        _ = Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            var outcome = RunQuickCheckProbe(path, out var status, out var error);
            sw.Stop();
            if (outcome == QuickCheckOutcome.NotOk)
            {
                _corruptStores[email] = 1;
                try { PersistenceGuardSensor.ProbeFailed("EmailStore(" + email + ")", status, error); } catch { /* panel */ }
            }
            else if (outcome == QuickCheckOutcome.ProbeError)
            {
                Log.Warning(error, "[Persistence] quick_check 판정 불가 — EmailStore({Email}) status={Status} elapsed={Ms}ms", email, status, sw.ElapsedMilliseconds);
            }
            else
            {
                Log.Information("[Persistence] quick_check ok — EmailStore({Email}) bytes={Bytes} elapsed={Ms}ms (직전 세션 dirty)", email, bytes, sw.ElapsedMilliseconds);
            }
        });
    }

    /// <summary>
    /// 계정의 메일 저장소를 지운다. 저장을 멈추고 팩토리를 닫은 뒤 지우며, 못 지우면 pending-delete 표식을 남겨 다음 부팅에 지운다.
    /// </summary>
    public bool DeleteStoreFor(string accountEmail, string reason = "unlink")
    {
        var key = AppPaths.NormalizeAccountKey(accountEmail);
        // This is called with the raw email. The marker below uses the normalized key.
        UidValidityCarry.Shared.Forget(accountEmail);
        // Saves are drained before disposal and deletion so that an in-flight write cannot
        // recreate the files.
        if (!PersistenceTeardownGate.BeginTeardownAndDrain(2000))
            Log.Warning("[PersistenceTeardownGate] drain timeout — in-flight save 잔존, store 삭제 강행 (email={Email})", accountEmail);
        try
        {
            if (_emailFactories.TryRemove(accountEmail, out var lazy) && lazy.IsValueCreated)
            {
                try { lazy.Value.Dispose(); }
                catch (Exception ex) { Log.Warning(ex, "[Persistence] EmailStore 팩토리 폐기 실패 — 삭제는 계속 시도 ({Email})", accountEmail); }
            }
            _corruptStores.TryRemove(accountEmail, out _);
            var outcome = TryDeleteAccountArtifacts(accountEmail);
            if (outcome.Success)
            {
                lock (_pendingDeleteGate) RemovePending_NoLock(PendingDeleteKind.Mail, key);
                if (outcome.AnythingWasPresent)
                {
                    Log.Information("[Persistence] EmailStore 삭제 확인 — {Email} files={Files} bytes={Bytes} attachments={Attachments} (삭제 후 File.Exists 재검증: 잔존 0)",
                        accountEmail, outcome.FilesRemoved, outcome.BytesRemoved, outcome.AttachmentsRemoved);
                }
                else
                {
                    Log.Information("[Persistence] EmailStore 삭제 대상 없음 — {Email} path={Path} (이 경로에 파일이 애초에 없었다. 스토어가 다른 이름으로 살아 있다면 직후 SweepOrphanStoreFiles 가 WRN 으로 잡는다)",
                        accountEmail, _paths.EmailStorePathFor(accountEmail));
                }
                return true;
            }
            // On failure the key is added directly, even if the set already holds it, so the
            // marker is rewritten in every case.
            lock (_pendingDeleteGate)
            {
                _pendingDeletes.Add(key);
                SavePendingDeleteMarker_NoLock();
            }
            Log.Warning("Email store delete failed for {Email} — 잔존={Survivors} / 원인={Err} — pending-delete 마커 기록(다음 부팅에 정리)",
                accountEmail, outcome.Survivors ?? "(없음)", outcome.Error ?? "(예외 없음 — 조용한 잔존)");
            return false;
        }
        finally
        {
            var skipped = PersistenceTeardownGate.Reset();
            if (skipped.Total > 0)
                Log.Warning("[PersistenceTeardownGate] 닫힌 동안 저장 건너뜀 {Skipped}건 (Email {SkipEmail} · User {SkipUser} · Workflow {SkipWorkflow} · 기타 {SkipOther}) reason={Reason} account={Account}",
                    skipped.Total, skipped.Email, skipped.User, skipped.Workflow, skipped.Other, reason, LogPrivacy.Pseudonym(accountEmail));
        }
    }

    /// <summary>계정 삭제 때 메일 저장소 파일을 지운다. 못 지우면 pending-delete 표식을 남기고 false.</summary>
    internal bool DeleteStoreFilesForDeparture(string accountEmail)
    {
        var key = AppPaths.NormalizeAccountKey(accountEmail);
        // An empty key has no files to delete and counts as success.
        if (key.Length == 0) return true;
        // Unlike DeleteStoreFor, this path does not drain or close the teardown gate before
        // deleting.
        if (_emailFactories.TryRemove(accountEmail, out var lazy) && lazy.IsValueCreated)
        {
            try { lazy.Value.Dispose(); }
            catch (Exception ex)
            {
                Log.Warning("[Persistence] EmailStore 팩토리 폐기 실패(계정 삭제) — 삭제는 계속 시도 account={Account} kind={Kind}", LogPrivacy.Pseudonym(key), ex.GetType().Name);
            }
        }
        _corruptStores.TryRemove(accountEmail, out _);
        var outcome = TryDeleteAccountArtifacts(accountEmail);
        if (outcome.Success)
        {
            lock (_pendingDeleteGate) RemovePending_NoLock(PendingDeleteKind.Mail, key);
            Log.Information("[Persistence] 계정 삭제 — 메일 저장소 지움 account={Account} files={Files} attachments={Attachments}",
                LogPrivacy.Pseudonym(key), outcome.FilesRemoved, outcome.AttachmentsRemoved);
            return true;
        }
        lock (_pendingDeleteGate)
        {
            _pendingDeletes.Add(key);
            SavePendingDeleteMarker_NoLock();
        }
        Log.Warning("[Persistence] 계정 삭제 — 메일 저장소 못 지움(pending-delete 표식 — 다음 부팅에 지운다) account={Account}", LogPrivacy.Pseudonym(key));
        return false;
    }

    /// <summary>이 계정 주인표로 옆으로 세워 둔 사본들을 지운다. (지움, 실패) 개수를 돌려준다.</summary>
    internal (int deleted, int failed) DeleteParkedCopiesOf(string ownerKey)
    {
        var tag = AppPaths.AccountOwnerTag(ownerKey);
        if (tag is null) return (0, 0);
        // The suffix uses at most the first 16 characters of the tag.
        var suffix = ".parked-" + (tag.Length > 16 ? tag[..16] : tag);
        string[] files;
        try
        {
            files = Directory.GetFiles(_paths.RootDir, "EmailModel-*" + suffix);
        }
        catch (Exception ex)
        {
            Log.Warning("[Persistence] 계정 삭제 — 세운 사본 목록을 못 읽음 kind={Kind}", ex.GetType().Name);
            // A listing failure counts as one failure, so callers see that not everything was
            // removed.
            return (0, 1);
        }
        int deleted = 0, failed = 0;
        foreach (var file in files)
        {
            // This re-checks the suffix case-insensitively, since the glob's matching of the
            // pattern's end can differ from a strict suffix test.
            if (!file.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                File.Delete(file);
                if (File.Exists(file)) failed++;
                else deleted++;
            }
            catch (Exception ex)
            {
                failed++;
                Log.Warning("[Persistence] 계정 삭제 — 세운 사본 못 지움 kind={Kind}", ex.GetType().Name);
            }
        }
        return (deleted, failed);
    }

    /// <summary>남겨 둘 계정의 파일이 아닌 메일 저장소 잔재를 지운다. 지운 개수를 돌려준다.</summary>
    public int SweepOrphanStoreFiles(IEnumerable<string>? keepAccountEmails = null)
    {
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (keepAccountEmails is not null)
        {
            foreach (var email in keepAccountEmails)
            {
                if (string.IsNullOrWhiteSpace(email)) continue;
                foreach (var path in _paths.AccountStoreFilePathsFor(email))
                    keep.Add(Path.GetFileName(path));
                keep.Add(Path.GetFileName(_paths.EmailStoreOwnerPathFor(email)));
            }
        }
        string[] files;
        try
        {
            // Parked copies match this glob too. Any that are not in the keep set are deleted.
            files = Directory.GetFiles(_paths.RootDir, "EmailModel-*.db*");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Persistence] 고아 EmailStore sweep — 디렉터리 열거 실패, 건너뜀");
            return 0;
        }
        int removed = 0;
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            if (keep.Contains(name)) continue;
            long bytes = 0;
            try { bytes = new FileInfo(file).Length; } catch { /* 크기 모름 */ }
            try
            {
                File.Delete(file);
                if (File.Exists(file))
                {
                    Log.Warning("[Persistence] 고아 EmailStore 삭제했는데 파일이 남아 있다 — {Name} ({Bytes} bytes). 누군가 아직 잡고 있다.", name, bytes);
                    continue;
                }
                removed++;
                ForgetDeltaOfOrphan(name);
                Log.Warning("[Persistence] 고아 EmailStore 잔재 정리 — {Name} ({Bytes} bytes). 계정별 삭제가 놓쳤거나(경로 유도 불일치 의심) 예전 판 하드 로그아웃이 남긴 파일이다.", name, bytes);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Persistence] 고아 EmailStore 잔재 삭제 실패 — {Name}", name);
            }
        }
        if (removed == 0)
            Log.Information("[Persistence] 고아 EmailStore sweep 완료 — 잔재 0건(정상, 검사 {Scanned}개)", files.Length);
        return removed;
    }

    /// <summary>부팅 때 pending-delete 표식에 남은 계정 저장소(워크플로 먼저, 그다음 메일)를 지운다.</summary>
    public void PurgePendingDeletesAtBoot()
    {
        // Workflow deletes run first. Both purges retry unread markers before taking a snapshot,
        // so keys from a place that has just become readable are included.
        PurgePendingWorkflowDeletesAtBoot();
        List<string> pending;
        lock (_pendingDeleteGate)
        {
            RetryUnreadMarkers_NoLock();
            // The snapshot is taken under the lock, and deletion runs outside it, so slow file
            // work does not block marker updates.
            pending = _pendingDeletes.ToList();
        }
        if (pending.Count == 0) return;
        foreach (var email in pending)
        {
            var outcome = TryDeleteAccountArtifacts(email);
            if (outcome.Success)
            {
                _corruptStores.TryRemove(email, out _);
                lock (_pendingDeleteGate) RemovePending_NoLock(PendingDeleteKind.Mail, email);
                Log.Information("[Persistence] pending-delete 부팅 정리 완료 — {Email} 스토어 삭제 (bytes={Bytes}, attachments={Attachments}, 재검증 잔존 0)",
                    email, outcome.BytesRemoved, outcome.AttachmentsRemoved);
            }
            else
            {
                Log.Warning("[Persistence] pending-delete 부팅 정리 실패 — 마커 유지, 다음 부팅 재시도 ({Email}): 잔존={Survivors} / 원인={Err}",
                    email, outcome.Survivors ?? "(없음)", outcome.Error ?? "(예외 없음 — 조용한 잔존)");
            }
        }
    }

    /// <summary>부팅 때 지우기로 표시된 계정의 WorkflowStore 파일과 계정 폴더를 지운다.</summary>
    internal void PurgePendingWorkflowDeletesAtBoot()
    {
        List<string> pending;
        lock (_pendingDeleteGate)
        {
            RetryUnreadMarkers_NoLock();
            pending = _pendingWorkflowDeletes.ToList();
        }
        foreach (var key in pending)
        {
            var files = _paths.WorkflowStorePathsFor(key);
            string? cause = null;
            int deleted = 0;
            foreach (var file in files)
            {
                if (!File.Exists(file)) continue;
                try
                {
                    File.Delete(file);
                    if (!File.Exists(file)) deleted++;
                }
                catch (Exception ex)
                {
                    cause = ex.GetType().Name;
                }
            }
            int survivors = files.Count(f => File.Exists(f));
            // The account folder counts as one survivor if it cannot be removed, so the marker
            // stays until both files and folder are gone.
            if (!AccountDataFolder.DeleteAccountFolder(_paths.RootDir, key)) survivors++;
            var account = LogPrivacy.Pseudonym(key);
            if (survivors == 0)
            {
                lock (_pendingDeleteGate) RemovePending_NoLock(PendingDeleteKind.Workflow, key);
                Log.Information("[WorkflowStore] 부팅 재삭제 완료 account={Account} files={Files}", account, deleted);
            }
            else
            {
                Log.Warning("[WorkflowStore] 부팅 재삭제 실패 — 표식 유지(다음 부팅에 다시) account={Account} files={Files} cause={Cause}",
                    account, survivors, cause ?? "silent_survivor");
            }
        }
    }

    /// <summary>지운 고아 저장소에 걸린 델타 동기화 링크를 잊는다.</summary>
    private void ForgetDeltaOfOrphan(string fileName)
    {
        if (!fileName.StartsWith("EmailModel-", StringComparison.OrdinalIgnoreCase) ||
            !fileName.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            return;
        // For example, "EmailModel-abc.db" yields "abc", the same safe name
        // TryDeleteAccountArtifacts passes for a known account.
        var safe = fileName["EmailModel-".Length..^".db".Length];
        GraphMailDeltaSyncManager.ForgetLinksOfStore(_paths.RootDir, safe);
    }

    private bool IsPendingDelete(string email)
    {
        lock (_pendingDeleteGate) return _pendingDeletes.Contains(AppPaths.NormalizeAccountKey(email));
    }

    /// <summary>계정의 저장소 파일과 첨부 디렉터리를 지운다 — 남은 파일이 없을 때까지 몇 번 다시 시도한다.</summary>
    private StoreDeleteOutcome TryDeleteAccountArtifacts(string accountEmail)
    {
        var paths = _paths.AccountStoreFilePathsFor(accountEmail);
        var attachmentsDir = _paths.AttachmentsDirPathFor(accountEmail);
        long bytes = 0;
        bool anyFile = false;
        foreach (var path in paths)
        {
            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    anyFile = true;
                    bytes += info.Length;
                }
            }
            catch { /* 크기 모름 */ }
        }
        bool attachmentsPresent = false;
        try { attachmentsPresent = Directory.Exists(attachmentsDir); } catch { /* 모름 */ }

        string? error = null;
        for (int attempt = 1; attempt <= DeleteAttempts; attempt++)
        {
            error = null;
            ReleaseFileHandles(paths, attempt, accountEmail);
            foreach (var path in paths)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception ex)
                {
                    var part = Path.GetFileName(path) + ": " + ex.Message;
                    error = error is null ? part : error + "; " + part;
                }
            }
            // Success is judged by re-checking existence, not by the absence of exceptions. A
            // delete that raised nothing but left a file still counts as a failure.
            var survivors = paths.Where(p => File.Exists(p)).Select(p => Path.GetFileName(p)).ToList();
            if (survivors.Count == 0)
            {
                // The owner tag and delta links are dropped only after every store file is gone.
                // Dropping them earlier would let a surviving file reopen with no owner and be
                // claimed by whichever account opens it first.
                DeleteStoreSidecar(_paths.EmailStoreOwnerPathFor(accountEmail));
                GraphMailDeltaSyncManager.ForgetLinksOfStore(_paths.RootDir, AppPaths.SafeEmailFileName(AppPaths.NormalizeAccountKey(accountEmail)));
                // Attachments are attempted only once the store files are gone. Their failure does
                // not undo Success.
                bool attachmentsRemoved = TryDeleteAttachmentsDir(attachmentsDir, accountEmail, attachmentsPresent);
                return new StoreDeleteOutcome
                {
                    Success = true,
                    AnythingWasPresent = anyFile | attachmentsPresent,
                    FilesRemoved = anyFile ? paths.Length : 0,
                    BytesRemoved = bytes,
                    AttachmentsRemoved = attachmentsRemoved,
                };
            }
            if (attempt < DeleteAttempts)
            {
                // With 3 attempts and a 120 ms delay, a stuck file costs about 240 ms of blocking
                // sleep on the calling thread before the method gives up.
                Thread.Sleep(DeleteRetryDelayMs);
            }
            else
            {
                // AnythingWasPresent is forced true on failure, since survivors exist by
                // definition.
                return new StoreDeleteOutcome
                {
                    Success = false,
                    AnythingWasPresent = true,
                    Error = error,
                    Survivors = string.Join(", ", survivors),
                };
            }
        }
        // This line is only reached if DeleteAttempts is below 1. With the current constant, the
        // loop always returns from inside.
        return new StoreDeleteOutcome { Success = false, Error = error };
    }

    /// <summary>파일을 잡고 있는 연결을 놓는다 — 시도가 거듭될수록 더 넓게(풀 전체, GC) 비운다.</summary>
    private static void ReleaseFileHandles(string[] dbPaths, int attempt, string accountEmail)
    {
        // The first attempt clears only this account's pools. Later attempts also force finalizers
        // so that abandoned connections release their handles. The last attempt clears every pool,
        // which affects other open stores too.
        SqlitePools.ClearFiles(dbPaths);
        if (attempt <= 1) return;
        if (attempt >= DeleteAttempts) SqlitePools.ClearEverything("store_delete_last_attempt");
        try
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        catch { /* best-effort */ }
    }

    private static bool TryDeleteAttachmentsDir(string dir, string accountEmail, bool wasPresent)
    {
        // Returns false when the directory was absent, the same value as when deletion failed. The
        // caller's AttachmentsRemoved cannot tell these apart.
        if (!wasPresent) return false;
        try
        {
            Directory.Delete(dir, true);
            if (Directory.Exists(dir))
            {
                Log.Warning("[Persistence] 첨부 디렉터리 삭제했는데 남아 있다 — {Email} dir={Dir}", accountEmail, dir);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Persistence] 첨부 디렉터리 삭제 실패 — {Email} dir={Dir} (스토어는 삭제됨)", accountEmail, dir);
            return false;
        }
    }

    /// <summary>잠금 안. 못 읽어 둔 자리를 먼저 다시 읽고 표식을 쓴다.</summary>
    private void SavePendingDeleteMarker_NoLock()
    {
        // Unread places are re-read before writing, so a save never drops keys from a place that
        // has just become readable.
        RetryUnreadMarkers_NoLock();
        WritePendingDeleteMarker_NoLock();
    }

    /// <summary>
    /// 잠금 안. 표식을 쓴다 — 비었으면 읽힌 자리의 표식 파일을 지운다. 주 자리를 못 읽었거나 쓰지 못하면 둘째 자리에 쓴다.
    /// 못 읽은 자리는 덮지 않는다.
    /// </summary>
    private void WritePendingDeleteMarker_NoLock()
    {
        try
        {
            if (_pendingDeletes.Count == 0 && _pendingWorkflowDeletes.Count == 0)
            {
                // An unread place is never deleted, even when both sets are empty, because it may
                // still hold keys that memory has not merged yet.
                if (!_mainMarkerUnread && File.Exists(PendingDeleteMarkerPath))
                    File.Delete(PendingDeleteMarkerPath);
                if (!_sideMarkerUnread)
                    PendingMarkerFallback.Delete(_paths.RootDir, PendingDeleteMarkerName);
                PendingMarkerLost = false;
                return;
            }
            var json = JsonSerializer.Serialize(
                _pendingDeletes.Select(k => new PendingDeleteEntry(PendingKindMail, k))
                    .Concat(_pendingWorkflowDeletes.Select(k => new PendingDeleteEntry(PendingKindWorkflow, k)))
                    .ToList());
            // When the main place could not be read, it must not be overwritten, since that would
            // erase its unseen keys. The write goes only to the side place.
            if (_mainMarkerUnread)
            {
                PendingMarkerLost = !WriteMarkerToSide_NoLock(json);
                return;
            }
            try
            {
                AtomicFile.WriteAllText(PendingDeleteMarkerPath, json);
                // Once main holds the full merged set, the side copy is redundant. It is removed
                // only if it was read, so its keys are already in memory.
                if (!_sideMarkerUnread)
                    PendingMarkerFallback.Delete(_paths.RootDir, PendingDeleteMarkerName);
                PendingMarkerLost = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning("[Persistence] pending-delete 마커 저장 실패 — 둘째 자리로 kind={Kind}", ex.GetType().Name);
                PendingMarkerLost = !WriteMarkerToSide_NoLock(json);
            }
        }
        catch (Exception ex)
        {
            // PendingMarkerLost means this change lives only in memory and will not survive a
            // restart.
            PendingMarkerLost = true;
            Log.Warning(ex, "[Persistence] pending-delete 마커 저장 실패");
        }
    }

    private bool WriteMarkerToSide_NoLock(string json)
    {
        if (_sideMarkerUnread)
        {
            // Both places are unreadable, so neither may be overwritten. The caller sets
            // PendingMarkerLost from this false.
            Log.Warning("[Persistence] pending-delete 표식 — 두 자리 다 쓸 수 없어 이번 변경은 메모리에만 남는다 reason=both_unwritable mainUnread={MainUnread}", _mainMarkerUnread);
            return false;
        }
        return PendingMarkerFallback.Write(_paths.RootDir, PendingDeleteMarkerName, json);
    }

    /// <summary>한 표식 자리를 읽은 결과.</summary>
    private readonly record struct MarkerRead(bool Present = false, bool Unread = false, bool Corrupt = false, int Legacy = 0);

    /// <summary>
    /// ProbeError means the check could not run. Only NotOk marks a store corrupt.
    /// </summary>
    internal enum QuickCheckOutcome
    {
        Ok = 0,
        NotOk = 1,
        ProbeError = 2,
    }
}
