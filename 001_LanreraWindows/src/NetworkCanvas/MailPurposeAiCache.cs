using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.NetworkCanvas;

/// <summary>메일마다 AI가 돌려준 목적 줄을 기억하는 보관함.</summary>
/// <remarks>
/// 키는 계정·메일 ID·주제 해시로 만든다. 답이 없던 메일은 "?"로 적어 두어 같은 메일을 매번 다시 묻지 않는다.
/// 개수가 한도를 넘으면 가장 먼저 넣은 것부터 내린다.
/// </remarks>
public sealed class MailPurposeAiCache : ILogoutResettable
{
    /// <summary>
    /// Stored for mails that got no answer, so a lookup finds the key and does not ask again;
    /// TryGet turns it back into null.
    /// </summary>
    private const string Unknown = "?";
    private static readonly int MaxEntries =
        RetentionPolicy.Count("device.mail_purpose_cache", 20000);

    private readonly string _path;
    private Dictionary<string, string>? _map;
    /// <summary>
    /// Insertion order of keys, used to evict oldest first; a key that is overwritten keeps its
    /// first position.
    /// </summary>
    private List<string>? _order; // key 삽입 순서
    private readonly object _gate = new();

    public MailPurposeAiCache(string? path = null)
    {
        _path = path ?? Path.Combine(AppDataFolder.Root, "mail-purpose-ai-cache.json");
        // 테스트가 저장소를 직접 바꿔 끼울 때는 전역에 등록하지 않는다 — 테스트 저장소가 다른 테스트의 초기화에 섞여 들어선 안 된다.
        if (path is null)
            RuntimeStateRegistry.Shared.Register(this);
    }

    /// <summary>로그아웃 정리 — 메모리의 값을 비우고 캐시 파일을 지운다.</summary>
    public void ResetForLogout(LogoutResetScope scope)
    {
        if (scope == LogoutResetScope.Soft)
            return; // 데이터를 남기는 로그아웃 — 아래의 상태·디스크 정리는 하지 않는다

        int dropped;
        bool fileRemainedPresent = false; // 한 번이라도 '지우지 못함'이었는가

        // Clearing memory and deleting the files happen under the same lock, so a concurrent Put
        // or Save cannot write old keys back to disk between the two steps.
        lock (_gate)
        {
            dropped = _map?.Count ?? 0;
            _map = null;
            _order = null;

            // 본파일과 그 전용 잔재(.tmp)를 함께 비운다.
            foreach (var file in new[] { _path, _path + ".tmp" })
            {
                try
                {
                    if (File.Exists(file))
                        File.Delete(file);
                }
                catch (Exception ex)
                {
                    fileRemainedPresent = true;
                    Log.Warning("[목적AI] 로그아웃 정리 — 캐시 파일을 못 지움({Error}) — 떠난 계정의 키가 디스크에 남는다", ex.GetType().Name);
                }
            }
        }

        Log.Information("[목적AI] 로그아웃 정리({Scope}) — 메모리 {N}건 비움 · 파일 {File}", scope, dropped,
            fileRemainedPresent ? "삭제 실패" : "삭제");
    }

    public static string KeyOf(string account, string mailId, string subject)
    {
        // 주제의 평문을 파일에 적지 않으려 해시로 받는다.
        var topic = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subject ?? string.Empty)), 0, 4);
        // Account is trimmed and lowercased so case or spacing differences map to one entry;
        // mailId is kept as given. The topic is the first 4 bytes of the hash as 8 hex characters,
        // so a changed subject gives a new key.
        return $"{account.Trim().ToLowerInvariant()}|{mailId}|{topic}";
    }

    /// <summary>저장된 목적 줄을 돌려준다. 기록이 "?"이면 찾은 것으로 치되 목적은 null이다.</summary>
    public bool TryGet(string key, out string? purpose)
    {
        // While local state is being wiped, lookups report a miss and load nothing, so the file is
        // not read back into memory.
        if (PersistenceTeardownGate.IsWipingLocalState)
        {
            purpose = null;
            return false;
        }

        lock (_gate)
        {
            Load();
            if (_map!.TryGetValue(key, out var v))
            {
                purpose = v == Unknown ? null : v;
                return true;
            }

            purpose = null;
            return false;
        }
    }

    public void Put(string key, string purpose)
    {
        if (PersistenceTeardownGate.IsWipingLocalState)
            return;

        lock (_gate)
        {
            Load();
            if (!_map!.ContainsKey(key))
                _order!.Add(key);
            // A null purpose is stored as "?", which keeps the map free of nulls and stays
            // separate from "no entry".
            _map[key] = purpose ?? Unknown;
            // With the limit at 20000, adding entry 20001 removes the oldest key; RemoveAt(0)
            // shifts the list, so each eviction costs time proportional to its size.
            while (_order!.Count > MaxEntries)
            {
                _map.Remove(_order[0]);
                _order.RemoveAt(0);
            }
        }
    }

    /// <summary>메모리의 보관함을 디스크에 적는다.</summary>
    public void Save()
    {
        if (PersistenceTeardownGate.IsWipingLocalState)
        {
            Log.Debug("[목적AI] 캐시 저장 건너뜀 — 로컬 상태 전량 삭제 중");
            return;
        }

        lock (_gate)
        {
            if (_map is null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Rows are written as [key, value] pairs in insertion order, so eviction order
                // survives a reload.
                var rows = _order!.Where(_map.ContainsKey).Select(k => new[] { k, _map[k] }).ToList();
                AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(rows));
            }
            catch (Exception e)
            {
                Log.Warning(e, "[목적AI] 캐시 저장 실패 — 다음에 다시 묻는다");
            }
        }
    }

    private void Load()
    {
        if (_map != null)
            return;

        // Ordinal comparison so keys match exactly byte for byte, including the hex topic.
        _map = new Dictionary<string, string>(StringComparer.Ordinal);
        _order = [];
        try
        {
            if (!File.Exists(_path))
                return;

            var rows = JsonSerializer.Deserialize<List<string[]>>(File.ReadAllText(_path)) ?? new List<string[]>();
            // Rows that are null or not exactly two strings are skipped; on a duplicate key the
            // first row wins and its order slot is kept.
            foreach (var r in rows.Where(r => r != null && r.Length == 2))
            {
                if (_map.TryAdd(r[0], r[1])) _order.Add(r[0]);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[목적AI] 캐시 파일이 깨져 비우고 시작");
            // Any read or parse error leaves an empty store instead of a partly filled one.
            _map.Clear();
            _order.Clear();
        }
    }
}
