using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Serilog;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// 메일 ID별 대화 한 줄(LLM이 요약·번역해 저장한 날짜 포함 한 줄). 공용 슬롯 하나에 붙여 넣는
/// 업무 보조와 달리, 같은 스레드의 메일은 펼치기마다 같은 한 줄이 나온다. 계정 폴더의 파일에 저장된다.
/// </summary>
public sealed class ThreadHistoryCache
{
    public static ThreadHistoryCache Shared => _shared.Value;
    private static readonly Lazy<ThreadHistoryCache> _shared = new(() => new ThreadHistoryCache());

    /// <summary>
    /// 새·갱신으로 달라질 때(주입 슬롯 채움과 같은 때). 읽기 자리는 이걸로 다시 그린다 — 펼치기
    /// 순간엔 LLM이 안 돌아 그 순서에서는 줄이 비어 있을 수 있고, 채워진 뒤 따라가려고.
    /// </summary>
    public event System.Action? Changed;

    // 키는 "계정주소|메일ID" — 계정이 바뀌는 자리(ReloadForAccount)에서만 비운다.
    internal const int MaxLines = 5000;
    private bool _capLogged;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Line, LinkedListNode<string> Node)> _lines = new(System.StringComparer.Ordinal);
    private readonly LinkedList<string> _order = new();
    private readonly Dictionary<string, List<string>> _keysById = new(System.StringComparer.Ordinal);
    private readonly int _capacity = MaxLines;
    private const string FileName = "thread-history.json";
    // 계정마다 자기 폴더 것 — 다중 계정에서 한 파일을 나누던 때엔 한 계정의 오래된 줄이
    // 다른 계정 줄을 밀어냈다(상한이 MaxLines라).
    private string _path = AccountDataFolder.PathFor(FileName);
    private CancellationTokenSource _saveCts;

    /// <summary>메모리의 줄을 비우고 새 계정 폴더의 같은 이름 파일을 다시 읽는다.</summary>
    private void ReloadForAccount()
    {
        // Cancels a pending save before the path changes. Otherwise the old account's lines could
        // be written after _path points at the new folder, or the old folder could get an empty
        // snapshot.
        _saveCts?.Cancel();
        lock (_gate)
        {
            _lines.Clear(); _order.Clear(); _keysById.Clear();
            _path = AccountDataFolder.PathFor(FileName);
        }
        Load();
        try { Changed?.Invoke(); }
        catch (System.Exception ex) { Log.Warning("[ThreadHistoryCache] Changed 구독자 예외 kind={Kind}", ex.GetType().Name); }
    }
    private ThreadHistoryCache()
    {
        Load();
        // 계정 폴더 전환 시 자기 파일을 다시 붙인다.
        AccountDataFolder.Subscribe(this, static s => s.ReloadForAccount());
    }

    /// <summary>
    /// The capacity is clamped to at least 1, so a zero or negative value still keeps the newest
    /// line.
    /// </summary>
    internal ThreadHistoryCache(string path, int capacity)
    {
        // 시험 전용 — 실제 파일 대신 지정한 경로와 용량으로 시작한다. 다시 붙이는 알림 구독은 안 건다.
        _path = path;
        _capacity = System.Math.Max(1, capacity);
        Load();
    }

    /// <summary>한 줄을 (계정,메일ID)에 잇는다 — 같은 계정·메일이면 덮어쓰고 맨 뒤(최근)로 옮기고, 넘치면 오래된 것부터 버린다.</summary>
    public void Set(string? line, string? account, string? id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // An empty or whitespace-only line means removal. It deletes the key instead of storing
        // "".
        var text = (line ?? string.Empty).Trim();
        var key = KeyOf(account, id);
        bool changed;
        var evicted = 0;
        lock (_gate)
        {
            if (text.Length == 0)
            {
                changed = RemoveLocked(key);
            }
            else if (_lines.TryGetValue(key, out var cur) && cur.Line == text)
            {
                // Rewriting the same text does not move the entry to the tail and raises no save
                // or Changed event.
                changed = false;
            }
            else
            {
                PutLocked(key, id!, text);
                evicted = TrimLocked();
                changed = true;
            }
            // 상한 도달은 한 번만 알린다 — 플래그 읽기·쓰기는 잠금 안에서.
            if (evicted > 0 && !_capLogged)
            {
                _capLogged = true;
                Log.Information("[ThreadHistoryCache] 상한 도달 — 오래된 줄부터 버림 cap={Cap} evicted={Evicted}", _capacity, evicted);
            }
        }
        // Save and Changed run outside the lock, so a Changed subscriber can call Get or Set
        // without blocking on _gate.
        if (!changed) return;
        ScheduleSave();
        Changed?.Invoke();
    }

    /// <summary>계정까지 같은 줄을 주고, 계정을 모르면 메일 ID만으로 찾는다(파일 복원 직후 등).</summary>
    public string? Get(string? account, string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        lock (_gate)
        {
            if (_lines.TryGetValue(KeyOf(account, id), out var cur)) return cur.Line;
            // 계정 없이 저장된 줄('|id' 키) — 계정을 알아도 여기서 닿는다.
            if (_lines.TryGetValue(KeyOf(null, id), out var orphan)) return orphan.Line;
            // 계정을 모를 때(파일 복원 직후)만 — 계정 칸이 비어 있고 같은 ID가 유일할 때. 계정이
            // 있으면 다른 계정의 줄로 넘어가지 않는다(캐시는 계정마다 따로라 이 자리에서 메우지 않는다).
            if (!string.IsNullOrWhiteSpace(account)) return null;
            // Falls back to the only key for this ID, and only when the account is blank. Two
            // accounts holding the same ID give null rather than picking one.
            return _keysById.TryGetValue(id, out var keys) && keys.Count == 1 ? _lines[keys[0]].Line : null;
        }
    }

    /// <summary>같은 ID에 어느 계정의 줄이 하나라도 있나.</summary>
    public bool HasLineForAnyAccount(string? id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        lock (_gate) return _keysById.ContainsKey(id!);
    }

    private void PutLocked(string key, string id, string line)
    {
        if (_lines.TryGetValue(key, out var cur))
        {
            _order.Remove(cur.Node);
            _order.AddLast(cur.Node);               // 다시 쓴 줄 = 방금 쓴 것
            _lines[key] = (line, cur.Node);
            return;
        }
        // The key goes on the tail of _order, so _order runs oldest to newest. TrimLocked evicts
        // from the head, and the save writes keys in this order so a reload keeps the same age
        // order.
        _lines[key] = (line, _order.AddLast(key));
        if (!_keysById.TryGetValue(id, out var keys)) _keysById[id] = keys = new List<string>(1);
        keys.Add(key);
    }

    private bool RemoveLocked(string key)
    {
        if (!_lines.Remove(key, out var cur)) return false;
        _order.Remove(cur.Node);
        var id = IdOf(key);
        // Drops the ID bucket once its last key is gone. HasLineForAnyAccount depends on an empty
        // bucket never staying in _keysById.
        if (_keysById.TryGetValue(id, out var keys) && keys.Remove(key) && keys.Count == 0)
            _keysById.Remove(id);
        return true;
    }

    private static string IdOf(string key)
    {
        var pipe = key.IndexOf('|');
        // This splits at the first '|', so the ID keeps any '|' it contains. "a@b|x|y" gives
        // "x|y".
        return pipe < 0 ? key : key.Substring(pipe + 1);
    }

    private int TrimLocked()
    {
        var evicted = 0;
        // With capacity 5000, inserting the 5001st line evicts exactly one key from the head.
        while (_lines.Count > _capacity && _order.First is { } oldest)
        {
            RemoveLocked(oldest.Value);
            evicted++;
        }
        return evicted;
    }

    private static string KeyOf(string? accountAddress, string id)
        => (accountAddress ?? string.Empty).Trim().ToLowerInvariant() + "|" + id;

    // ---- 영속 ----
    // 키 꼴 — 계정|메일ID. 계정을 잃은 줄은 '|메일ID'로 저장된다. 구분자 앞이 비어 있거나
    // 주소꼴(@ 포함)이면 지금 꼴, 그 밖은 옛 꼴 — MigrateLegacy가 옮기거나 버린다.
    internal static bool IsLegacyKey(string key)
    {
        var sep = key.IndexOf('|');
        return sep != 0 && !(sep > 0 && key.AsSpan(0, sep).Contains('@'));
    }

    /// <summary>옛 줄을 불러올 줄로 — 계정 없는 키('|ID')로 옮기거나(moved), 계정을 모르는 줄(tab:…)은 버린다(dropped).</summary>
    internal static Dictionary<string, string> MigrateLegacy(IReadOnlyDictionary<string, string> decoded, out int moved, out int dropped)
    {
        var keep = new Dictionary<string, string>(System.StringComparer.Ordinal);
        moved = dropped = 0;
        foreach (var e in decoded)
        {
            if (!IsLegacyKey(e.Key)) { keep[e.Key] = e.Value; continue; }
            // 더 옛 꼴은 계정이 앞이 아니라 뒤에 있다(tab:계정:ID) — 잘못 붙이느니 버린다.
            if (e.Key.Contains(':')) { dropped++; continue; }
            keep[KeyOf(null, e.Key)] = e.Value;     // 계정 없는 키로 — Get의 '계정 없이 저장된 줄' 경로가 잡음
            moved++;
        }
        return keep;
    }

    private void Load()
    {
        // 경로는 잠금 안에서 읽는다 — 다른 계정으로 막 바뀌면 옛 폴더의 줄을 새로 붙잡지 않도록.
        string path;
        lock (_gate) path = _path;
        if (!File.Exists(path)) return;
        try
        {
            var json = File.ReadAllText(path);
            var decoded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (decoded is null) return;
            var keep = MigrateLegacy(decoded, out var moved, out var dropped);
            int evicted;
            lock (_gate)
            {
                _lines.Clear(); _order.Clear(); _keysById.Clear();
                // Insertion order here is assumed to be file order. The save writes keys oldest
                // first, so the first entries loaded become the first evicted.
                foreach (var kv in keep)                        // 파일순 = 오래된 순
                    PutLocked(kv.Key, IdOf(kv.Key), kv.Value);
                evicted = TrimLocked();                         // 상한이 낮아졌거나 예전 파일(상한 없음)이면 맨 뒤만 남기고 버림
            }
            if (moved + dropped > 0) Log.Information("[ThreadHistoryCache] 옛 꼴 이관 moved={Moved} dropped={Dropped}", moved, dropped);
            if (evicted > 0)
                Log.Information("[ThreadHistoryCache] 복원 — 상한을 넘는 오래된 줄 버림 cap={Cap} loaded={Loaded} evicted={Evicted}",
                    _capacity, keep.Count, evicted);
            // A migrated or trimmed load is saved back, so the next start reads current keys and
            // never reprocesses the same legacy entries.
            if (moved + dropped > 0 || evicted > 0) ScheduleSave();
        }
        catch (System.Exception ex)
        {
            Log.Warning("[ThreadHistoryCache] 복원 실패 — 빈 캐시로 시작 kind={Kind}", ex.GetType().Name);
        }
    }

    private void ScheduleSave()
    {
        // Each call replaces the token, so only the last call within 500 ms reaches the write.
        // Earlier calls return when their delay is cancelled.
        _saveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _saveCts = cts;
        _ = SaveDebouncedAsync(cts.Token);
    }

    private async Task SaveDebouncedAsync(CancellationToken ct, bool delay = true)
    {
        if (delay)
        {
            try { await Task.Delay(500, ct); } catch (System.OperationCanceledException) { return; }
        }
        if (ct.IsCancellationRequested) return;
        Dictionary<string, string> snapshot;
        string path;
        lock (_gate)
        {
            snapshot = new Dictionary<string, string>(_lines.Count, System.StringComparer.Ordinal);
            // The copy is taken under the lock, so serialization runs on a stable snapshot while
            // Set keeps changing the live maps.
            foreach (var k in _order) snapshot[k] = _lines[k].Line;
            // 경로도 같은 스냅샷 안에서 받아 내용과 갈라지지 않게 한다.
            path = _path;
        }
        // 쓰기는 백그라운드로 넘기고 AtomicFile로 갱신한다. None — 이미 시작한 저장은 끊지 않는다.
        await Task.Run(() =>
        {
            try
            {
                // This creates the account folder on first save, since an account with no file yet
                // may have no folder either.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var serialized = JsonSerializer.Serialize(snapshot);
                AtomicFile.WriteAllText(path, serialized);
            }
            catch (System.Exception ex) { Log.Warning("[ThreadHistoryCache] 영속 실패: {Message}", ex.Message); }
        }, CancellationToken.None);
    }

    internal int Count { get { lock (_gate) return _lines.Count; } }

    internal Task FlushForTests()
    {
        // 지연된 저장 예약을 취소한 뒤 지금 스냅샷을 곧바로 저장한다.
        _saveCts?.Cancel();
        return SaveDebouncedAsync(CancellationToken.None, false);
    }
}
