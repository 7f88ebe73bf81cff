using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Serilog;

namespace Lanrera.Windows.Repositories;

/// <summary>사이드바 폴더·라벨 트리의 펼침 상태를 계정 격리 데이터셋에 담는다.
/// 저장은 <see cref="GuardedJsonFile{T}"/> — 병합 저장·소실 판정·보존. 저장 실패는 세션
/// 동작에 영향을 주지 않는 상태 담기라 Debug 로그만.</summary>
public sealed class SidebarExpandStore
{
    public enum Kind { Folder, Label }

    /// <summary>계정별 담기 — 프로세스 정적이 마지막 전환 계정 상태를 다른 계정 만회기에 되살리던 누출을 막는다.</summary>
    private const string FileName = "sidebar-expanded.json";
    /// <summary>
    /// One process-wide instance, so the folder and label trees share a single in-memory map and
    /// file.
    /// </summary>
    private static readonly Lazy<SidebarExpandStore> _lazy = new(() => new SidebarExpandStore());

    public static SidebarExpandStore Shared => _lazy.Value;

    // 비정적 GuardedJsonFile — 두 트리 VM(폴더·라벨)이 한 담기를 함께 본다.
    private GuardedJsonFile<Dictionary<string, List<string>>>? _file;

    /// <summary>
    /// The path follows the active account and is reassigned on every account switch.
    /// </summary>
    private string _path = AccountDataFolder.PathFor(FileName);
    private readonly object _gate = new();
    private Dictionary<string, List<string>> _byScope = new(StringComparer.OrdinalIgnoreCase);

    private SidebarExpandStore()
    {
        Load();
        // On an account switch the old account's map is dropped and the new account's file is
        // read.
        AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());
    }

    /// <summary>계정 격리 데이터셋에 새로 담는다 — 이전 계정 상태는 남기지 않는다.</summary>
    private void ReloadForAccount()
    {
        lock (_gate)
        {
            // The map is cleared before loading, so a missing or unreadable file leaves an empty
            // state rather than the previous account's.
            _byScope = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            _path = AccountDataFolder.PathFor(FileName);
            Load();
        }
    }

    private static string ScopeKey(string? account, Kind kind)
        => (account ?? string.Empty).Trim().ToLowerInvariant() + "|" + (kind == Kind.Folder ? "folder" : "label");

    /// <summary>저장된 펼침 집합(서버 전체 경로). 없으면 빈 집합.</summary>
    public HashSet<string> Get(string? account, Kind kind)
    {
        var key = ScopeKey(account, kind);
        lock (_gate)
        {
            // Returns a copy, so callers can change it without touching the stored list.
            return _byScope.TryGetValue(key, out var v)
                ? new HashSet<string>(v, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>펼침 집합 저장(접은 상태는 담지 않음).</summary>
    public void Set(string? account, Kind kind, IEnumerable<string> fullPaths)
    {
        var key = ScopeKey(account, kind);
        // A blank account yields a key starting with "|" and is never stored.
        if (key.StartsWith("|", StringComparison.Ordinal)) return;

        // Sorting and removing duplicates makes equal sets compare equal regardless of order, so
        // unchanged sets skip the write.
        var sorted = fullPaths
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();

        lock (_gate)
        {
            if (_byScope.TryGetValue(key, out var cur) &&
                cur.SequenceEqual(sorted, StringComparer.Ordinal)) return;

            // An empty set removes the key instead of storing an empty list.
            if (sorted.Count == 0)
                _byScope.Remove(key);
            else
                _byScope[key] = sorted;

            Save();
        }
    }

    private void Load()
    {
        try
        {
            // A null result keeps the map that is already there.
            var loaded = File_.Load();
            if (loaded is not null)
                _byScope = new Dictionary<string, List<string>>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Debug("[사이드바] 펼침 상태 담기 실패 — 빈 상태로 시작 code={Code}", ex.GetType().Name);
        }
    }

    private GuardedJsonFile<Dictionary<string, List<string>>> File_
        => _file ??= new GuardedJsonFile<Dictionary<string, List<string>>>(() => _path, "[사이드바] 펼침");

    private void Save()
    {
        try
        {
            // The account folder may not exist yet on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File_.Save(() => _byScope, disk =>
            {
                // 두 트리 VM의 저장 교차 — 디스크에만 있는 키(다른 종류)는 보존.
                foreach (var (k, v) in disk) _byScope.TryAdd(k, v);
            });
        }
        catch (Exception ex)
        {
            Log.Debug("[사이드바] 펼침 상태 저장 실패 — 세션 동작은 유지 code={Code}", ex.GetType().Name);
        }
    }
}
