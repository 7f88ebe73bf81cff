namespace Lanrera.Windows.WorkflowEngine.Managers;

/// <summary>
/// ⑦ 메일 건별 알람·캘린더 재동기화 대상 큐. MailId 단위로 채우고 비운다.
/// 계정별 분리: <see cref="Pending"/>·<see cref="ClearPending"/>·<see cref="MarkPending"/> 에 `acct`
/// 를 키로 넘기면 그 계정 버킷으로 격리된다. 주소 미설정(null/빈)은 `_global` 버킷.
/// 파일은 `alarm-sync-state.json`. 레거시 `needsSync` 는 읽기·쓰기 때 `needsSyncOps`(MailId→op)로 이관된다.
/// 저장 실패는 fail-open(경고 로그 후 계속).
/// </summary>
public static class AlarmSyncQueue
{
    private const string GlobalKey = "_global";

    // 주기 동기화(worker)와 배치 핸들러(UI 스레드)가 같은 파일을 RMW하므로 큐 출입 지점을 직렬화한다.
    private static readonly object Gate = new();
    private static readonly string FilePath =
        Path.Combine(Lanrera.Windows.ViewModels.AppDataFolder.Root, "alarm-sync-state.json");

    private static readonly Lanrera.Windows.EmailControl.GuardedJsonFile<State> File_ =
        new(() => FilePath, "[AlarmSyncQueue]");

    private sealed class State
    {
        public bool? AutoSyncEnabled { get; set; }

        // 레거시 재동기화 대상(계정별 MailId 목록) — 읽기·쓰기 때 NeedsSyncOps 로 이관 후 비운다.
        public Dictionary<string, List<string>> NeedsSync { get; set; } = new();

        // 계정별 MailId → "upsert"|"delete". "delete" 외의 값은 upsert 로 읽는다.
        public Dictionary<string, Dictionary<string, string>> NeedsSyncOps { get; set; } = new();

        // 계정별 마이그레이션 완료 여부.
        public Dictionary<string, bool> Migrated { get; set; } = new();
    }

    public enum Op
    {
        Upsert = 0,
        Delete = 1,
    }

    private static string OpToStr(Op op) => op == Op.Delete ? "delete" : "upsert";

    private static Op OpFromStr(string s)
        => string.Equals(s, "delete", StringComparison.OrdinalIgnoreCase) ? Op.Delete : Op.Upsert;

    /// <summary>
    /// Null or empty account falls into the shared "_global" bucket, so callers without an address
    /// share one queue.
    /// </summary>
    private static string Key(string? acct) => string.IsNullOrEmpty(acct) ? GlobalKey : acct;

    private static State Load()
    {
        // A missing or unreadable file behaves as an empty state; legacy entries are absorbed in
        // memory only and are not saved on reads.
        var s = File_.Peek() ?? new State();
        AbsorbLegacy(s);
        return s;
    }

    // 레거시 `needsSync` 를 `needsSyncOps` 로 옮긴다. 이미 있는 id의 op는 덮어쓰지 않는다.
    private static bool AbsorbLegacy(State s)
    {
        if (s.NeedsSync.Count == 0) return false;
        foreach (var kv in s.NeedsSync)
        {
            if (!s.NeedsSyncOps.TryGetValue(kv.Key, out var m))
                s.NeedsSyncOps[kv.Key] = m = new Dictionary<string, string>();
            foreach (var id in kv.Value)
            {
                // An op already recorded for an id wins over the legacy entry, so a pending delete
                // is never turned back into an upsert.
                if (!m.ContainsKey(id))
                    m[id] = OpToStr(Op.Upsert);
            }
        }
        s.NeedsSync.Clear();
        return true;
    }

    private static void Mutate(Func<State, bool> change, string op)
    {
        try
        {
            // Legacy migration is OR-ed without short-circuit so it always runs, and the file is
            // written when either the migration or the change reports a difference.
            File_.Update(() => new State(), s => AbsorbLegacy(s) | change(s));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[AlarmSyncQueue] 상태 저장 실패 op={Op}", op);
        }
    }
 
    public static bool AutoSyncEnabled
    {
        // When the setting was never stored, auto sync counts as on.
        get { lock (Gate) return Load().AutoSyncEnabled ?? true; }
    }
 
    public static void MarkPending(string id, Op op, string? acct)
    {
        lock (Gate)
        {
            Mutate(s =>
            {
                var key = Key(acct);
                if (!s.NeedsSyncOps.TryGetValue(key, out var m))
                    s.NeedsSyncOps[key] = m = new Dictionary<string, string>();
                // Marking again overwrites the previous op, so the last mark for an id decides
                // upsert versus delete.
                m[id] = OpToStr(op);
                return true;
            }, "mark_pending");
        }
    }
 
    public static void ClearPending(string id, string? acct)
    {
        lock (Gate)
        {
            // Returns false when the account or id is absent, letting Mutate skip the write.
            Mutate(s => s.NeedsSyncOps.TryGetValue(Key(acct), out var m) && m.Remove(id), "clear_pending");
        }
    }
 
    // 읽기도 직렬화 대상 — 다른 스레드의 RMW 도중 상태를 보지 않도록.
    public static IReadOnlyList<(string Id, Op Op)> Pending(string? acct)
    {
        lock (Gate)
        {
            var s = Load();
            return s.NeedsSyncOps.TryGetValue(Key(acct), out var m)
                ? m.Select(kv => (kv.Key, OpFromStr(kv.Value))).OrderBy(t => t.Item1, StringComparer.Ordinal).ToList()
                : Array.Empty<(string, Op)>();
        }
    }

    public static bool HasPending(string id, string? acct)
    {
        lock (Gate) return Load().NeedsSyncOps.TryGetValue(Key(acct), out var m) && m.ContainsKey(id);
    }

    public static bool HasMigrated(string? acct)
    {
        // An account with no entry counts as not migrated.
        lock (Gate) return Load().Migrated.TryGetValue(Key(acct), out var m) && m;
    }

    public static void SetMigrated(string? acct)
    {
        lock (Gate)
        {
            Mutate(s => { s.Migrated[Key(acct)] = true; return true; }, "set_migrated");
        }
    }
}
