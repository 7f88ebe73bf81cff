/*
 * Keeps a local SQLite ledger of mail operations that could not be applied on the server and
 * replays them later, along with a per-user, per-folder list of failed UIDs. Failed UIDs live both
 * in an in-memory map, loaded from the database at construction, and in the failed_uids table, and
 * FetchAndResetFailed hands them out once and clears both. EnqueuePendingOp writes pending
 * operations as upserts keyed by mail id, operation type and user. The retry entry points take
 * them out with DequeuePendingOps, which deletes the rows it returns, and run each one through an
 * IMAP or a mailbox-backend executor. An executor that throws has its row re-enqueued with a
 * higher attempt count until the retention age passes; one that applies nothing is reported on the
 * event bus instead. All database work shares one connection behind one lock, and without a
 * database the ledger methods return empty, zero or false while failed UIDs are kept in memory
 * only.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Imap;

/// <summary>
/// IMAP 작업 실패 재시도 관리자
///
/// - 실패 UID 누적 저장 (세션 간 지속)
/// - 실패한 이메일 작업 지속성 (삭제/이동/읽음/별표/라벨)
/// - SQLite 지원 (FailedUIDCache.db) — 로컬 지속성
/// </summary>
public sealed class MailRetryManager : IDisposable
{
    /// <summary>
    /// Stored in pending_ops by member name (ToString) and parsed back case-insensitively, so
    /// renaming a member orphans existing rows: readers skip any name that no longer parses.
    /// </summary>
    public enum PendingOpType
    {
        MoveToTrash,
        RestoreFromTrash,
        PermanentDelete,
        PermanentDeleteSpam,
        MarkRead,
        MarkUnread,
        Star,
        Unstar,
        AddLabel,
        RemoveLabel,
        MoveToSpam,
        RestoreFromSpam,
        Archive,
        Unarchive,
    }

    /// <summary>
    /// One pending_ops row as read back from the ledger; an empty rfc_message_id or label column
    /// comes back as null, and an empty folder role comes back as "inbox".
    /// </summary>
    public sealed record PendingMailOp(
        string EmailId,
        PendingOpType OpType,
        string User,
        DateTimeOffset CreatedAt,
        int RetryAttempt,
        string FolderRole = "inbox",
        long Uid = 0,
        string? RfcMessageId = null,
        string? Label = null);

    /// <summary>
    /// Serializes every use of _db and _failedUidMap, since they share one SqliteConnection and one
    /// plain Dictionary across callers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null when opening failed or after Dispose/Cleanup; each method checks it before touching the
    /// database.
    /// </summary>
    private SqliteConnection? _db;
    /// <summary>
    /// Key is "{user}-{folder}"; lists may hold the same UID more than once because neither the
    /// append path nor the table has a uniqueness rule.
    /// </summary>
    private readonly Dictionary<string, List<uint>> _failedUidMap = new();
    private readonly ImapLogger _log;
    private readonly AppPaths _paths;

    /// <summary>실시간 반영 불가 알림(<see cref="MailOpsUnreflected"/>)의 버스. 호출 시점에 서비스 공급자에서 지연 획득한다(테스트가 바꿔 끼울 수 있다).</summary>
    internal Func<EventBus?> BusProvider { get; set; } = () => ViewModels.AppServices.Provider?.GetService<EventBus>();

    /// <summary>failed_uids·pending_ops 의 보관 기간(기본 24시간) — 보관 중앙 정책(<see cref="RetentionPolicy"/>)에서만 바꾼다.
    /// 이 기간이 지난 건은 재시도에 실패하면 다시 넣지 않고 버린다.</summary>
    internal static readonly TimeSpan MaxPendingAge = RetentionPolicy.Keep("device.imap_retry", TimeSpan.FromHours(24));

    /// <summary>
    /// Opens the database before loading UIDs, because the load returns at once while _db is still
    /// null.
    /// </summary>
    public MailRetryManager(ImapLogger log, AppPaths paths)
    {
        _log = log;
        _paths = paths;
        OpenDatabase();
        LoadPersistedFailedUids();
    }

    /// <summary>
    /// The -wal and -shm names that Cleanup deletes are built from this same path.
    /// </summary>
    private string DbPath => Path.Combine(_paths.RootDir, "FailedUIDCache.db");

    private void OpenDatabase()
    {
        try
        {
            Directory.CreateDirectory(_paths.RootDir);
            // Creates the file if it is absent; a failure anywhere in this block leaves _db null
            // and every ledger method falls back.
            _db = new SqliteConnection($"Data Source={DbPath}");
            _db.Open();

            using var create = _db.CreateCommand();
            // A fresh pending_ops gets only the five base columns here; the remaining columns
            // always come from the ALTER loop below, on new and old files alike.
            create.CommandText = """
                CREATE TABLE IF NOT EXISTS failed_uids (
                  user TEXT NOT NULL, folder TEXT NOT NULL, uid INTEGER NOT NULL
                );
                CREATE TABLE IF NOT EXISTS pending_ops (
                  email_id TEXT NOT NULL, op_type TEXT NOT NULL, user TEXT NOT NULL,
                  created_at REAL NOT NULL, retry_attempt INTEGER DEFAULT 0,
                  PRIMARY KEY (email_id, op_type, user)
                );
                """;
            create.ExecuteNonQuery();

            // 구버전 DB 의 pending_ops 에 빠진 칸이 있으면 더한다 — 칸이 없으면 그 칸을 쓰는 재시도 저장이 실패한다.
            (string Column, string Definition)[] wanted = new[]
            {
                ("retry_attempt", "INTEGER DEFAULT 0"),
                ("folder_role", "TEXT DEFAULT 'inbox'"),
                ("uid", "INTEGER DEFAULT 0"),
                ("rfc_message_id", "TEXT DEFAULT ''"),
                ("label", "TEXT DEFAULT ''"),
            };
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var info = _db.CreateCommand())
            {
                info.CommandText = "PRAGMA table_info(pending_ops)";
                using var reader = info.ExecuteReader();
                while (reader.Read()) existing.Add(reader.GetString(1));
            }
            foreach (var (column, definition) in wanted)
            {
                // Already-present columns are skipped, so reopening an up-to-date file issues no
                // ALTER at all.
                if (existing.Contains(column)) continue;
                try
                {
                    using var alter = _db.CreateCommand();
                    // Interpolation only ever sees the fixed names and definitions from the wanted
                    // array above.
                    alter.CommandText = $"ALTER TABLE pending_ops ADD COLUMN {column} {definition};";
                    alter.ExecuteNonQuery();
                    _log.Info("FailedUIDCache 칸 추가 — column={Column}", column);
                }
                catch (Exception e)
                {
                    // One failed column does not stop the others; the database stays open and only
                    // the inserts and selects that name that column will fail.
                    _log.Warn("FailedUIDCache 칸 추가 실패 — 그 칸을 쓰는 재시도 저장이 실패한다 column={Column} code={Code}", column, e.GetType().Name);
                }
            }
        }
        catch (Exception e)
        {
            _log.Error(e, "FailedUIDCache.db open failed");
            // A half-opened connection is dropped instead of kept, so the rest of the class sees
            // one simple state: database present or not.
            _db = null;
        }
    }

    private void LoadPersistedFailedUids()
    {
        if (_db == null) return;
        lock (_gate)
        {
            try
            {
                using var cmd = _db!.CreateCommand();
                cmd.CommandText = "SELECT user, folder, uid FROM failed_uids;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var u = reader.GetString(0);
                    var f = reader.GetString(1);
                    // UIDs are stored as SQLite INTEGER and cast back to uint, the inverse of the
                    // uint written in AppendFailedUid.
                    var uid = (uint)reader.GetInt64(2);
                    var key = $"{u}-{f}";
                    // Creates the list for a key on its first occurrence; later rows for the same
                    // user and folder append to it.
                    if (!_failedUidMap.TryGetValue(key, out var list)) _failedUidMap[key] = list = new List<uint>();
                    list.Add(uid);
                }
            }
            catch (Exception e)
            {
                // A read error keeps whatever rows were loaded before it, so the map can be
                // partially filled.
                _log.Warn("LoadPersistedFailedUids failed: {Err}", e.Message);
            }
        }
    }

    /// <summary>실패 UID 누적 저장 (메모리 맵 + DB)</summary>
    public void AppendFailedUid(uint uid, string folder, string user)
    {
        // The memory update happens first and is kept even if the insert below fails, so the UID
        // is still returned this session.
        lock (_gate)
        {
            var key = $"{user}-{folder}";
            // Same key format as the load path; for user "a" and folder "INBOX" the key is
            // "a-INBOX".
            if (!_failedUidMap.TryGetValue(key, out var list)) _failedUidMap[key] = list = new List<uint>();
            list.Add(uid);
            try
            {
                if (_db != null)
                {
                    using var cmd = _db.CreateCommand();
                    cmd.CommandText = "INSERT INTO failed_uids (user, folder, uid) VALUES ($u, $f, $uid);";
                    cmd.Parameters.AddWithValue("$u", user);
                    cmd.Parameters.AddWithValue("$f", folder);
                    cmd.Parameters.AddWithValue("$uid", uid);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { _log.Warn("AppendFailedUid persist failed: {Err}", e.Message); }
        }
    }

    /// <summary>실패 UID 조회 및 초기화</summary>
    public IReadOnlyList<uint> FetchAndResetFailed(string user, string folder)
    {
        // Fetch and reset happen under one lock, so no UID appended concurrently can land between
        // the copy and the clearing.
        lock (_gate)
        {
            var key = $"{user}-{folder}";
            var result = new List<uint>();
            // Copies the entries instead of handing out the live list, which is replaced on the
            // next line.
            if (_failedUidMap.TryGetValue(key, out var list)) result.AddRange(list);
            // Leaves an empty list under the key rather than removing it; a second call returns an
            // empty list.
            _failedUidMap[key] = new List<uint>();
            try
            {
                if (_db != null)
                {
                    using var cmd = _db.CreateCommand();
                    // If this delete fails the memory list is already cleared but the rows stay in
                    // the file and are loaded again at the next construction.
                    cmd.CommandText = "DELETE FROM failed_uids WHERE user=$u AND folder=$f;";
                    cmd.Parameters.AddWithValue("$u", user);
                    cmd.Parameters.AddWithValue("$f", folder);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e) { _log.Warn("FetchAndResetFailed delete failed: {Err}", e.Message); }
            return result;
        }
    }

    /// <summary>R-30.9.20 - 영속 pending op 기록 (세션 생명주기 이슈 대응)</summary>
    public void EnqueuePendingOp(
        string emailId, PendingOpType opType, string user,
        int retryAttempt = 1,
        string folderRole = "inbox",
        long uid = 0, string? rfcMessageId = null, string? label = null,
        DateTimeOffset? createdAt = null)
    {
        // An empty id is rejected before the lock, with a warning rather than silently.
        if (string.IsNullOrEmpty(emailId))
        {
            // 무음 실패 금지(2.22) — 기록 부재는 조회에서 "보류 없음"으로 읽혀 재시도가 영영 오지 않는다.
            _log.Warn("PendingOp 기록 건너뜀 — 메일 id 없음 op={Op} retry={R}", opType, retryAttempt);
            return;
        }
        lock (_gate)
        {
            try
            {
                if (_db is null)
                {
                    _log.Warn("PendingOp 기록 못 함 — 원장 DB 없음(재시도 안 됨) op={Op} {EmailId} retry={R}",
                        opType, LogPrivacy.MailTag(emailId), retryAttempt);
                    return;
                }
                using var cmd = _db.CreateCommand();
                // Upsert on (email_id, op_type, user): created_at keeps the older value and
                // retry_attempt the larger one, while the reference columns take the new values.
                // Example: row (created 100, retry 2) plus enqueue (created 200, retry 1) leaves
                // created 100, retry 2.
                cmd.CommandText = """
                    INSERT INTO pending_ops (email_id, op_type, user, created_at, retry_attempt, folder_role, uid, rfc_message_id, label)
                    VALUES ($e, $o, $u, $t, $r, $f, $uid, $rfc, $lbl)
                    ON CONFLICT(email_id, op_type, user) DO UPDATE SET
                      created_at = MIN(pending_ops.created_at, excluded.created_at),
                      retry_attempt = MAX(pending_ops.retry_attempt, excluded.retry_attempt),
                      folder_role = excluded.folder_role, uid = excluded.uid,
                      rfc_message_id = excluded.rfc_message_id, label = excluded.label;
                    """;
                cmd.Parameters.AddWithValue("$e", emailId);
                cmd.Parameters.AddWithValue("$o", opType.ToString());
                cmd.Parameters.AddWithValue("$u", user);
                // Stored as whole Unix seconds, so sub-second precision is lost; readers go
                // through GetDouble and cast back to long.
                cmd.Parameters.AddWithValue("$t", (createdAt ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds());
                cmd.Parameters.AddWithValue("$r", retryAttempt);
                cmd.Parameters.AddWithValue("$f", folderRole);
                cmd.Parameters.AddWithValue("$uid", uid);
                // Null references are written as empty strings; the read paths turn an empty
                // string back into null.
                cmd.Parameters.AddWithValue("$rfc", rfcMessageId ?? "");
                cmd.Parameters.AddWithValue("$lbl", label ?? "");
                cmd.ExecuteNonQuery();
                _log.Info("PendingOp enqueued: {Op} {EmailId} (retry={R})", opType, LogPrivacy.MailTag(emailId), retryAttempt);
            }
            catch (Exception e)
            {
                _log.Warn("EnqueuePendingOp failed: {Err}", e.Message);
            }
        }
    }

    /// <summary>
    /// 확정된 보류 작업 행 삭제 — 서버에 반영된 뒤(또는 무영향이 확정된 뒤) 부른다.
    /// </summary>
    public void DeleteCompleted(string emailId, PendingOpType opType, string user)
    {
        // No lock, no query and no log for an empty id, mirroring the early return in
        // HasPendingOp.
        if (string.IsNullOrEmpty(emailId)) return;
        lock (_gate)
        {
            try
            {
                // Row count 0 (already gone) is not an error; only a real delete is logged as
                // completed.
                if (_db is null) { NoteLedgerUnavailable("delete_completed"); return; }
                using var cmd = _db.CreateCommand();
                cmd.CommandText = "DELETE FROM pending_ops WHERE email_id = $e AND op_type = $o AND user = $u;";
                cmd.Parameters.AddWithValue("$e", emailId);
                cmd.Parameters.AddWithValue("$o", opType.ToString());
                cmd.Parameters.AddWithValue("$u", user);
                var rows = cmd.ExecuteNonQuery();
                if (rows > 0)
                    _log.Info("PendingOp completed: {Op} {EmailId}", opType, LogPrivacy.MailTag(emailId));
            }
            catch (Exception e)
            {
                _log.Warn("DeleteCompleted failed: {Err}", e.Message);
            }
        }
    }

    /// <summary>
    /// Same effect as DeleteCompleted, under the name used when a server result confirms the
    /// operation.
    /// </summary>
    public void ConfirmPendingOp(string emailId, PendingOpType opType, string user) =>
        DeleteCompleted(emailId, opType, user);

    /// <summary>
    /// R-30.9.20 - 보류 mutation 의 실존 선검사. email_id+user 로 확인하고, op 타입이 주어지면 그 타입들로 좁힌다.
    /// </summary>
    public bool HasPendingOp(string emailId, string user, params PendingOpType[] opTypes)
    {
        // Both a missing ledger and a query error report false, the same answer as "no row", so
        // callers cannot tell them apart.
        if (string.IsNullOrEmpty(emailId)) return false;
        lock (_gate)
        {
            try
            {
                if (_db is null)
                {
                    NoteLedgerUnavailable("has_pending");
                    return false;
                }
                using var cmd = _db.CreateCommand();
                // Builds one parameter per type, e.g. two types give "op_type IN ($o0,$o1)"; a
                // null or empty array drops the type filter entirely.
                if (opTypes != null && opTypes.Length > 0)
                {
                    var parts = new List<string>(opTypes.Length);
                    for (int i = 0; i < opTypes.Length; i++)
                    {
                        parts.Add($"$o{i}");
                        cmd.Parameters.AddWithValue($"$o{i}", opTypes[i].ToString());
                    }
                    cmd.CommandText = $"SELECT COUNT(*) FROM pending_ops WHERE email_id=$e AND user=$u AND op_type IN ({string.Join(",", parts)});";
                }
                else
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM pending_ops WHERE email_id=$e AND user=$u;";
                }
                cmd.Parameters.AddWithValue("$e", emailId);
                cmd.Parameters.AddWithValue("$u", user);
                // COUNT(*) comes back as a boxed integer, so Convert handles the type the provider
                // returns.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
            catch (Exception e)
            {
                _log.Warn("HasPendingOp failed: {Err}", e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// 사용자의 보류 작업 조회 — 행을 지우지 않는다. 재시도 사이클이 쓰는 <see cref="DequeuePendingOps"/>는 지운다.
    /// </summary>
    public IReadOnlyList<PendingMailOp> GetPendingOps(string user)
    {
        var list = new List<PendingMailOp>();
        lock (_gate)
        {
            // Checked inside the lock, so a Dispose racing with this call is observed consistently
            // with the query below.
            if (_db is null) { NoteLedgerUnavailable("get_pending"); return list; }
            try
            {
                using var cmd = _db.CreateCommand();
                cmd.CommandText = """
                    SELECT email_id, op_type, user, created_at, retry_attempt, folder_role, uid, rfc_message_id, label
                    FROM pending_ops WHERE user=$u ORDER BY created_at ASC;
                    """;
                cmd.Parameters.AddWithValue("$u", user);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Rows whose stored type name no longer parses are left out of the result but
                    // stay in the table.
                    if (!Enum.TryParse<PendingOpType>(reader.GetString(1), ignoreCase: true, out var opType)) continue;
                    // A NULL column is possible on rows added before the ALTER gave the column a
                    // default; both NULL and "" become "inbox" below.
                    var folderRole = reader.IsDBNull(5) ? "inbox" : reader.GetString(5);
                    var rfc = reader.IsDBNull(7) ? "" : reader.GetString(7);
                    var label = reader.IsDBNull(8) ? "" : reader.GetString(8);
                    list.Add(new PendingMailOp(
                        reader.GetString(0),
                        opType,
                        reader.GetString(2),
                        DateTimeOffset.FromUnixTimeSeconds((long)reader.GetDouble(3)),
                        reader.GetInt32(4),
                        string.IsNullOrEmpty(folderRole) ? "inbox" : folderRole,
                        reader.IsDBNull(6) ? 0L : reader.GetInt64(6),
                        string.IsNullOrEmpty(rfc) ? null : rfc,
                        string.IsNullOrEmpty(label) ? null : label));
                }
            }
            catch (Exception e)
            {
                _log.Warn("GetPendingOps failed: {Err}", e.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// 재시도 사이클이 보류 작업을 가져갈 때 쓰는 조회: 가져간 행은 반환과 동시에 지운다.
    /// </summary>
    /// <param name="isDue">주어지면 true 를 돌려주는 건만 가져가고 지운다 — 나머지는 원장에 그대로 남는다
    /// (<see cref="IsDueForPeriodicRetry"/> 참조). 없으면 사용자의 모든 건을 가져가고 지운다.</param>
    public IReadOnlyList<PendingMailOp> DequeuePendingOps(string user, Func<PendingMailOp, bool>? isDue = null)
    {
        // Same read as GetPendingOps, oldest first, but the rows returned are also removed so each
        // op is handed to exactly one retry pass.
        var list = new List<PendingMailOp>();
        lock (_gate)
        {
            if (_db is null) { NoteLedgerUnavailable("dequeue_pending"); return list; }
            try
            {
                // The reader is disposed at the end of this block, before any DELETE runs on the
                // same connection.
                using (var listCmd = _db.CreateCommand())
                {
                    listCmd.CommandText = """
                        SELECT email_id, op_type, user, created_at, retry_attempt, folder_role, uid, rfc_message_id, label
                        FROM pending_ops WHERE user=$u ORDER BY created_at ASC;
                        """;
                    listCmd.Parameters.AddWithValue("$u", user);
                    using var reader = listCmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var emailId = reader.GetString(0);
                        var opTypeStr = reader.GetString(1);
                        var opUser = reader.GetString(2);
                        var created = reader.GetDouble(3);
                        var retry = reader.GetInt32(4);
                        var folder = reader.IsDBNull(5) ? "inbox" : reader.GetString(5);
                        var uid = reader.IsDBNull(6) ? 0L : reader.GetInt64(6);
                        var rfc = reader.IsDBNull(7) ? "" : reader.GetString(7);
                        var label = reader.IsDBNull(8) ? "" : reader.GetString(8);
                        if (!Enum.TryParse<PendingOpType>(opTypeStr, true, out var opType)) continue;
                        list.Add(new PendingMailOp(
                            emailId, opType, opUser,
                            DateTimeOffset.FromUnixTimeSeconds((long)created),
                            retry,
                            string.IsNullOrEmpty(folder) ? "inbox" : folder,
                            uid,
                            string.IsNullOrEmpty(rfc) ? null : rfc,
                            string.IsNullOrEmpty(label) ? null : label));
                    }
                }
                // With a filter, only the matching rows are deleted one by one by their key, and
                // only those are returned.
                if (isDue != null)
                {
                    // 아직 때가 안 된 건은 원장에 그대로 두고, 때가 된 건만 지우고 돌려준다.
                    var due = list.Where(isDue).ToList();
                    foreach (var op in due)
                    {
                        using var delCmd = _db.CreateCommand();
                        delCmd.CommandText = "DELETE FROM pending_ops WHERE email_id=$e AND op_type=$o AND user=$u;";
                        delCmd.Parameters.AddWithValue("$e", op.EmailId);
                        delCmd.Parameters.AddWithValue("$o", op.OpType.ToString());
                        delCmd.Parameters.AddWithValue("$u", user);
                        delCmd.ExecuteNonQuery();
                    }
                    return due;
                }
                // Without a filter, one statement clears the user's rows, including rows skipped
                // above for an unparseable type.
                if (list.Count > 0)
                {
                    using var delCmd = _db.CreateCommand();
                    delCmd.CommandText = "DELETE FROM pending_ops WHERE user=$u;";
                    delCmd.Parameters.AddWithValue("$u", user);
                    delCmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                _log.Warn("DequeuePendingOps failed: {Err}", e.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// 주기 재시도 대상 판정 — 보관 기간(<see cref="MaxPendingAge"/>)을 넘긴 건은 항상 대상이고,
    /// 그 밖에는 생성 후 30초 × 2^(시도 횟수 - 1)(시도 횟수는 1~20 으로 제한)이 지나야 대상이다.
    /// </summary>
    internal static bool IsDueForPeriodicRetry(PendingMailOp op, DateTimeOffset now)
    {
        // Age is measured from the row's created_at, which the upsert keeps at the earliest
        // enqueue time.
        var age = now - op.CreatedAt;
        // Rows at or past the retention age are always due, so the retry loop sees them once more
        // and then drops them if they fail again.
        if (age >= MaxPendingAge) return true;
        // The attempt count is clamped to 1..20 before the exponent, so 0 or negative counts wait
        // as long as attempt 1.
        var step = Math.Clamp(op.RetryAttempt, 1, 20) - 1;
        // Backoff is 30 s × 2^(attempt−1): attempt 1 waits 30 s, attempt 3 waits 120 s, attempt 20
        // would need about 182 days, so the retention age decides long before the cap.
        return age >= TimeSpan.FromSeconds(30 * Math.Pow(2, step));
    }

    /// <summary>재시도 대기 건수 — 설정 화면 표시용</summary>
    public int PendingOpsCount(string user)
    {
        lock (_gate)
        {
            try
            {
                if (_db is null) { NoteLedgerUnavailable("count_pending"); return 0; }
                using var cmd = _db.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM pending_ops WHERE user=$u;";
                cmd.Parameters.AddWithValue("$u", user);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception e)
            {
                // 표시용 계수라 0 으로 접되, 사유는 Debug 한 줄로 남긴다(2.22)
                _log.Debug("PendingOpsCount 실패 → 0 으로 code={Code}", e.GetType().Name);
                return 0;
            }
        }
    }

    /// <summary>보류 작업 전체 재시도 + 24h 초과 건 버림 (R-14.4). 호스트/포트는 호출 시점에 해석한다.</summary>
    public async Task RetryAllPendingOpsAsync(string user, EmailOperationsManager ops,
        Func<string, (string host, int port)> resolveHostPort, CancellationToken ct = default,
        bool honorBackoff = false)
    {
        // One instant is captured for the whole pass, so every op is judged against the same time.
        var now = DateTimeOffset.UtcNow;
        // honorBackoff false means every row for the user is taken, whatever its age or attempt
        // count.
        var pending = DequeuePendingOps(user,
            honorBackoff ? op => IsDueForPeriodicRetry(op, now) : null);
        // Returning here skips host resolution entirely when there is nothing to retry.
        if (pending.Count == 0) return;
        _log.Info("PendingOp retry begin: {N} ops for {User}", pending.Count, user);

        // Resolved once per pass, after dequeue, and reused for every op in it.
        var (host, port) = resolveHostPort(user);
        // IsStillPending is passed so the archive executors can check whether a row for the same
        // op is back in the ledger.
        await RunRetryLoopAsync(pending, op => ExecutePendingOpAsync(op, ops, host, port, ct, IsStillPending));
    }

    public async Task RetryAllPendingOpsViaBackendAsync(
        string user, IMailboxBackend backend, CancellationToken ct = default,
        bool honorBackoff = false)
    {
        var now = DateTimeOffset.UtcNow;
        var pending = DequeuePendingOps(user,
            honorBackoff ? op => IsDueForPeriodicRetry(op, now) : null);
        if (pending.Count == 0) return;
        _log.Info("PendingOp retry begin: {N} ops for {User}", pending.Count, user);

        // Same flow as the IMAP entry point, with the backend resolving the server itself instead
        // of a host and port.
        await RunRetryLoopAsync(pending, op => ExecutePendingOpViaBackendAsync(op, backend, user, ct, IsStillPending));
    }

    /// <summary>같은 메일·같은 작업의 보류 건이 원장에 아직 있는지.</summary>
    private bool IsStillPending(PendingMailOp op) =>
        HasPendingOp(op.EmailId, op.User, op.OpType);

    /// <summary>
    /// 적용 0건이어도 보류 건이 원장에 더 없으면 '끝났다'로 확정할 수 있는 타입 — 보관(Archive/Unarchive)만 해당한다.
    /// </summary>
    private static bool ConfirmsOnNoTarget(PendingOpType op) => op is PendingOpType.Archive or PendingOpType.Unarchive;

    /// <summary>
    /// Runs the ops one at a time in dequeue order; each op's outcome is applied before the next
    /// starts.
    /// </summary>
    private async Task RunRetryLoopAsync(IReadOnlyList<PendingMailOp> pending, Func<PendingMailOp, Task<int>> execute)
    {
        // R-30.9.20 - 시도는 했지만 반영 확인이 안 된 건은 실시간 알림 대상
        var unreflected = new List<PendingMailOp>();
        foreach (var op in pending)
        {
            try
            {
                // The executors return how many messages were changed; throwing is how they ask
                // for the op to be re-enqueued.
                var applied = await execute(op);
                // Zero applied counts as done only for archive types whose row has not come back
                // into the ledger.
                var confirmedNoTarget = applied == 0 && ConfirmsOnNoTarget(op.OpType) && !IsStillPending(op);
                NoteReplay(op, applied, confirmedNoTarget);
                // Unreflected ops are not re-enqueued; their only trace is the log line and the
                // bus notification after the loop.
                if (applied == 0 && !confirmedNoTarget) unreflected.Add(op);
            }
            catch (Exception e)
            {
                // Uses the original CreatedAt, so repeated failures do not reset the retention
                // clock.
                var age = DateTimeOffset.UtcNow - op.CreatedAt;
                var next = op.RetryAttempt + 1;
                if (age < MaxPendingAge)
                {
                    // createdAt is passed back so the upsert keeps the first enqueue time, and
                    // next raises the backoff by one step.
                    EnqueuePendingOp(op.EmailId, op.OpType, op.User,
                        retryAttempt: next,
                        folderRole: op.FolderRole,
                        uid: op.Uid,
                        rfcMessageId: op.RfcMessageId,
                        label: op.Label,
                        createdAt: op.CreatedAt);
                    _log.Warn("PendingOp retry failed (re-enqueued, retry={R}): {Op} - {Err}", next, op.OpType, e.Message);
                }
                else
                {
                    // The row is already dequeued; this removes any copy enqueued again since, so
                    // the dropped op cannot return.
                    DeleteCompleted(op.EmailId, op.OpType, op.User);
                    _log.Error("PendingOp dropped after 24h (retry={R}): {Op} {Id}", op.RetryAttempt, op.OpType, LogPrivacy.MailTag(op.EmailId));
                }
            }
        }
        // Published once after all ops have been attempted, not per op.
        PublishUnreflected(unreflected);
    }

    /// <summary>반영 못 한 건을 사용자별로 묶어 알림을 보낸다.</summary>
    private void PublishUnreflected(List<PendingMailOp> unreflected)
    {
        // Nothing is fetched from the service provider when every op was reflected or confirmed.
        if (unreflected.Count == 0) return;
        // A null bus still lets the warning log run; only the Publish call is skipped.
        var bus = BusProvider();
        // One notification per user, each carrying parallel lists of mail ids and operation names
        // in the same order.
        foreach (var g in unreflected.GroupBy(o => o.User))
        {
            var list = g.ToList();
            _log.Warn("[Retry] 서버에 메일이 없어 반영 못함 — 알림 count={N} user={User} ops={Ops} bus={Bus}",
                list.Count, ActionLog.Account(g.Key), string.Join(",", list.Select(o => o.OpType.ToString()).Distinct()), bus != null);
            bus?.Publish(new MailOpsUnreflected(g.Key,
                list.Select(o => o.EmailId).ToList(), list.Select(o => o.OpType.ToString()).ToList()));
        }
    }

    /// <summary>재시도 재연(replay) 계측 — 참조 상태(UID·RFC 유무)와 반영 수. <paramref name="confirmedNoTarget"/>이면 반영 0이어도 오류가 아니라 확정이다.</summary>
    private void NoteReplay(PendingMailOp op, int applied, bool confirmedNoTarget = false)
    {
        // Logs only whether server references were present, never their values.
        var uid = op.Uid > 0 ? "있음" : "없음";
        var rfc = string.IsNullOrEmpty(op.RfcMessageId) ? "없음" : "있음";
        var id = ActionLog.Mail(op.EmailId);
        var op1 = op.OpType.ToString();
        // Total is always 1 because each retry call carries a single message.
        if (applied > 0) _log.Info("[Retry] {Op} replay applied={N}/{Total} uid={Uid} rfc={Rfc} id={Id} retry={R}",
            op1, applied, 1, uid, rfc, id, op.RetryAttempt);
        else if (confirmedNoTarget) _log.Info("[Retry] {Op} replay applied={N}/{Total} uid={Uid} rfc={Rfc} id={Id} retry={R} — 서버에 대상 없음 · 원장 확정(할 일 없음)",
            op1, applied, 1, uid, rfc, id, op.RetryAttempt);
        else _log.Warn("[Retry] {Op} replay applied={N}/{Total} uid={Uid} rfc={Rfc} id={Id} retry={R} — 서버 미반영 · 재인큐 안 함",
            op1, applied, 1, uid, rfc, id, op.RetryAttempt);
    }

    /// <summary>메일함 백엔드로 보류 작업 1건을 재시도 — 성공건수 반환</summary>
    private static async Task<int> ExecutePendingOpViaBackendAsync(
        PendingMailOp op, IMailboxBackend backend, string user, CancellationToken ct,
        Func<PendingMailOp, bool> isStillPending)
    {
        // 저장해 둔 서버 참조(uid·rfc)로 대상을 찾는다.
        var descriptors = new[] { new EmailOperationsManager.MailDeletionDescriptor(
            (uint)Math.Max(op.Uid, 0), op.EmailId,
            op.RfcMessageId, op.FolderRole, false) };
        // Each case returns the backend's applied count; the flag and archive cases throw instead
        // when their result must not count as done.
        switch (op.OpType)
        {
            case PendingOpType.MoveToTrash:
                return await backend.MoveToTrashAsync(descriptors, op.FolderRole, user, ct);
            case PendingOpType.MoveToSpam:
                return await backend.MoveToSpamAsync(descriptors, op.FolderRole, user, ct);
            case PendingOpType.RestoreFromTrash:
                return await backend.RestoreFromTrashAsync(descriptors, user, ct);
            case PendingOpType.RestoreFromSpam:
                return await backend.RestoreFromSpamAsync(descriptors, user, ct);
            case PendingOpType.PermanentDelete:
                // The two delete types differ only in the source folder passed, Trash or Spam.
                return await backend.PermanentlyDeleteAsync(descriptors, EmailOperationsManager.SourceFolder.Trash, user, ct);
            case PendingOpType.PermanentDeleteSpam:
                return await backend.PermanentlyDeleteAsync(descriptors, EmailOperationsManager.SourceFolder.Spam, user, ct);
            case PendingOpType.MarkRead:
            case PendingOpType.MarkUnread:
            case PendingOpType.Star:
            case PendingOpType.Unstar:
            {
                // Flag changes use a single item reference instead of the descriptor array.
                var item = new MailboxItemRef(
                    op.EmailId, op.Uid, op.FolderRole, op.RfcMessageId);
                // true sets the flag (MarkRead, Star) and false clears it (MarkUnread, Unstar).
                var mark = op.OpType is PendingOpType.MarkRead or PendingOpType.Star;
                // Read/unread goes to SetReadAsync, star/unstar to SetFlaggedAsync.
                var flagResult = op.OpType is PendingOpType.MarkRead or PendingOpType.MarkUnread
                    ? await backend.SetReadAsync(item, mark, user, ct)
                    : await backend.SetFlaggedAsync(item, mark, user, ct);
                // 실패를 성공으로 세면 보류가 원장에서 지워져 다시 시도되지 않는다 — 던져서 재인큐/버림 정책으로 보낸다.
                if (!flagResult.IsSuccess)
                    throw new InvalidOperationException(
                        $"backend flag retry failed: {op.OpType} kind={flagResult.Kind} reason={flagResult.Reason}");
                // A successful flag result counts as one applied change.
                return 1;
            }
            case PendingOpType.AddLabel:
            case PendingOpType.RemoveLabel:
                // Label ops are not replayed through the backend; the zero makes the loop report
                // them as unreflected.
                return 0;
            case PendingOpType.Archive:
            case PendingOpType.Unarchive:
            {
                var archive = op.OpType == PendingOpType.Archive;
                var descs = new[] { new EmailOperationsManager.MailDeletionDescriptor(
                    (uint)Math.Max(op.Uid, 0), op.EmailId, op.RfcMessageId,
                    op.FolderRole, string.Equals(op.FolderRole, "sent", StringComparison.OrdinalIgnoreCase)) };
                var applied = archive
                    ? await backend.MoveToArchiveAsync(descs, user, ct)
                    : await backend.RestoreFromArchiveAsync(descs, user, ct);
                // 적용 0건인데 보류가 아직 남아 있으면 반영 실패로 보고 던진다.
                if (applied < 1 && isStillPending(op))
                    throw new InvalidOperationException($"backend archive retry not applied: {op.OpType} {LogPrivacy.MailTag(op.EmailId)}");
                // Returns 0 only when no row remains, which the loop then treats as confirmed with
                // no target.
                return applied;
            }
            default:
                return 0;
        }
    }

    /// <summary>보류 작업 1건을 IMAP 으로 재시도 — 성공건수 반환</summary>
    private static async Task<int> ExecutePendingOpAsync(
        PendingMailOp op, EmailOperationsManager ops, string host, int port, CancellationToken ct,
        Func<PendingMailOp, bool> isStillPending)
    {
        // Used by the move, restore and delete cases, which pass uid 0 and the mail id in both id
        // positions.
        var descriptors = new[] { new EmailOperationsManager.MailDeletionDescriptor(
            0, op.EmailId, op.EmailId) };
        switch (op.OpType)
        {
            case PendingOpType.MoveToTrash:
                return await ops.MoveToTrashAsync(descriptors, op.User, host, port, op.FolderRole, ct);
            case PendingOpType.MoveToSpam:
                return await ops.MoveToSpamAsync(descriptors, op.User, host, port, op.FolderRole, ct);
            case PendingOpType.RestoreFromTrash:
                return await ops.RestoreFromTrashAsync(descriptors, op.User, host, port, ct);
            case PendingOpType.RestoreFromSpam:
                return await ops.RestoreFromSpamAsync(descriptors, op.User, host, port, ct);
            case PendingOpType.PermanentDelete:
                return await ops.PermanentlyDeleteAsync(descriptors, op.User, host, port, EmailOperationsManager.SourceFolder.Trash, ct);
            case PendingOpType.PermanentDeleteSpam:
                return await ops.PermanentlyDeleteAsync(descriptors, op.User, host, port, EmailOperationsManager.SourceFolder.Spam, ct);
            case PendingOpType.MarkRead:
            case PendingOpType.MarkUnread:
            case PendingOpType.Star:
            case PendingOpType.Unstar:
            {
                // 저장해 둔 uid·rfc 참조로 대상을 찾는다 — 0건이면 던져서 보류에 다시 남게 한다(거짓 성공으로 건을 버리지 않기 위해).
                var descs = new[] { new EmailOperationsManager.MailDeletionDescriptor(
                    (uint)Math.Max(op.Uid, 0), op.EmailId, op.RfcMessageId) };
                // Read state maps to the IMAP \Seen flag and star state to \Flagged.
                var flags = (op.OpType == PendingOpType.MarkRead || op.OpType == PendingOpType.MarkUnread)
                    ? MailKit.MessageFlags.Seen : MailKit.MessageFlags.Flagged;
                // add is true for MarkRead and Star, false for MarkUnread and Unstar.
                var add = op.OpType == PendingOpType.MarkRead || op.OpType == PendingOpType.Star;
                var applied = await ops.SetFlagsByDescriptorsAsync(descs, op.User, host, port, op.FolderRole, flags, add, ct);
                // Zero changed messages throws so the op is re-enqueued instead of being counted
                // as done.
                if (applied == 0)
                    throw new InvalidOperationException($"flag retry target not resolved: {op.OpType} uid={op.Uid} role={op.FolderRole}");
                return applied;
            }
            case PendingOpType.AddLabel:
            case PendingOpType.RemoveLabel:
            {
                // A label op without a label returns 0 without contacting the server and is
                // reported as unreflected.
                if (string.IsNullOrEmpty(op.Label)) return 0;
                var descs = new[] { new EmailOperationsManager.MailDeletionDescriptor(
                    (uint)Math.Max(op.Uid, 0), op.EmailId, op.RfcMessageId) };
                var applied = await ops.ApplyLabelByDescriptorsAsync(descs, op.User, host, port, op.FolderRole, op.Label, op.OpType == PendingOpType.AddLabel, ct);
                // 적용 0건을 성공으로 세면 보류 건이 지워져 다시 시도되지 않는다 — 재인큐/버림 정책으로 흐르도록 throw.
                if (applied == 0)
                    throw new InvalidOperationException($"label retry target not resolved: {op.OpType} label={LogPrivacy.Pseudonym(op.Label)} uid={op.Uid} role={op.FolderRole}");
                return applied;
            }
            case PendingOpType.Archive:
            case PendingOpType.Unarchive:
            {
                // Archive replay over IMAP passes uid 0 and no rfc id, only the mail id and folder
                // role.
                var descs = new[] { new EmailOperationsManager.MailDeletionDescriptor(
                    0, op.EmailId, null,
                    op.FolderRole, string.Equals(op.FolderRole, "sent", StringComparison.OrdinalIgnoreCase)) };
                // The bool chooses direction: true archives, false unarchives.
                var applied = await ops.ArchiveGmailAsync(descs, op.User, host, port, op.OpType == PendingOpType.Archive, ct);
                // Same rule as the backend path: zero applied throws only while a row for the op
                // is back in the ledger.
                if (applied == 0 && isStillPending(op))
                    throw new InvalidOperationException($"archive retry not applied: {op.OpType} {LogPrivacy.MailTag(op.EmailId)}");
                return applied;
            }
            default:
                return 0;
        }
    }

    /// <summary>원장 DB가 없을 때 — 처음이면 경고로 한 번, Cleanup 뒤 이어지는 호출은 더는 로그 유량을 만들지 않게(2.22).</summary>
    private void NoteLedgerUnavailable(string op)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and logs a warning;
        // every later call logs at Debug.
        if (Interlocked.Exchange(ref _ledgerUnavailableLogged, 1) == 0)
            _log.Warn("PendingOp 원장 DB 없음 — {Op} 건너뜀(보류 없음으로 판정 · 이후 같은 사유는 Debug)", op);
        else
            _log.Debug("PendingOp 원장 DB 없음 — {Op} 건너뜀", op);
    }
    /// <summary>
    /// Never reset, so the warning appears at most once per instance even across several
    /// missing-ledger episodes.
    /// </summary>
    private int _ledgerUnavailableLogged;

    // ------------------------------------------------------------
    // IDisposable / 정리
    // ------------------------------------------------------------

    public void Dispose()
    {
        // Close can throw; Dispose below still runs, so the connection is released either way.
        try { _db?.Close(); }
        catch (Exception e) { _log.Debug("FailedUIDCache 닫기 실패 — Dispose 로 마저 놓는다 code={Code}", e.GetType().Name); }
        _db?.Dispose();
        // Later calls see no ledger and take their fallback paths instead of using a disposed
        // connection.
        _db = null;
    }

    /// <summary>DB 파일 전부 삭제 (DB / WAL / SHM)</summary>
    public void Cleanup()
    {
        // The connection must be released before deletion, or the database file can still be held
        // open.
        Dispose();
        // Deletes the main file and SQLite's -wal and -shm side files; each path is tried even if
        // an earlier one fails.
        foreach (var path in new[] { DbPath, DbPath + "-wal", DbPath + "-shm" })
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) { _log.Warn("FailedUIDCache 삭제 실패 ({Path}): {Err}", LogPrivacy.ShapePath(path), e.Message); }
        }
    }
}
