/*
 * Stores AI comments for report sections in one dictionary whose key is the document id in "N"
 * format, a "|", and the section type, backed by a JSON file in the current account's data folder.
 * Every public method takes the lock and calls Load first, so the file is read only on first use;
 * the writing methods then call Persist. When the account changes, the map is emptied and the path
 * recomputed, so the next Load reads the new account's file.
 */
using System.Text.Json;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailControl;
using Serilog;

namespace Lanrera.Windows.Insights;

/// <summary>
/// 리포트 섹션별 AI 코멘트 영속 저장. 키 = DocumentId 문자열 + "|" + SectionType.
/// </summary>
public sealed class InsightAICommentStore
{
    private readonly string _rootDir;
    private const string FileName = "insight-ai-comments.json";
    private string _path;
    private bool _loaded;
    /// <summary>
    /// Created lazily by File_ and kept across account switches, because it reads the path from
    /// _path on each use.
    /// </summary>
    private GuardedJsonFile<Dictionary<string, string>>? _file;

    public event Action<Guid>? Changed;

    private readonly object _lock = new();
    private Dictionary<string, string> _map = new();

    public InsightAICommentStore(AppPaths paths)
    {
        _rootDir = paths.RootDir;
        _path = AccountDataFolder.PathUnder(_rootDir, FileName);
        AccountDataFolder.Subscribe(this, static s => s.ReloadForAccount());
    }

    /// <summary>계정이 바뀌었다 — 열린 리포트의 AI 코멘트를 그 계정 폴더에서 다시 읽는다.</summary>
    private void ReloadForAccount()
    {
        lock (_lock)
        {
            _map = new Dictionary<string, string>();
            // The map was already replaced, so a Get before the next load returns null instead of
            // the old account's comment.
            _loaded = false;           // 다음 Load()가 지금 계정의 파일에서 읽는다
            _path = AccountDataFolder.PathUnder(_rootDir, FileName);
        }
    }

    /// <summary>코멘트 1건 저장.</summary>
    public void Save(Guid documentId, string sectionType, string comment)
    {
        lock (_lock)
        {
            Load();
            _map[Key(documentId, sectionType)] = comment;
            Persist();
        }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke(documentId);
    }

    public string? Get(Guid documentId, string sectionType)
    {
        lock (_lock)
        {
            Load();
            // Returns null when no comment has been saved for this document and section.
            return _map.GetValueOrDefault(Key(documentId, sectionType));
        }
    }

    /// <summary>주어진 섹션 타입 코멘트 일괄 덮어쓰기 — UI 초기화 시 한 번에 적용용.</summary>
    public void SaveAll(Guid documentId, IReadOnlyDictionary<string, string> comments)
    {
        lock (_lock)
        {
            Load();
            foreach (var kv in comments) _map[Key(documentId, kv.Key)] = kv.Value;
            Persist();
        }
        Changed?.Invoke(documentId);
    }

    /// <summary>문서에 속한 AI 코멘트 모두 삭제(초기화 버튼 등이 필요하면 사용).</summary>
    public void Clear(Guid documentId)
    {
        lock (_lock)
        {
            Load();
            // Matches the first part of Key's format, so only this document's sections are
            // removed.
            var prefix = documentId.ToString("N") + "|";
            // Iterates over a copy of the keys so that removing entries does not change the
            // collection being enumerated.
            foreach (var key in new List<string>(_map.Keys))
                if (key.StartsWith(prefix, StringComparison.Ordinal)) _map.Remove(key);
            Persist();
        }
        Changed?.Invoke(documentId);
    }

    private static string Key(Guid documentId, string sectionType)
        => documentId.ToString("N") + "|" + sectionType;

    private void Load()
    {
        if (_loaded) return;
        // Set before reading, so a missing file (null) yields an empty map and is not read again
        // until the account changes.
        _loaded = true;
        _map = File_.Load() ?? new Dictionary<string, string>();
    }

    /// <summary>호출 시점의 _path를 따른다 — 계정 교체를 놓치지 않도록.</summary>
    private GuardedJsonFile<Dictionary<string, string>> File_ =>
        _file ??= new GuardedJsonFile<Dictionary<string, string>>(() => _path, "[InsightAICommentStore]");

    /// <summary>코멘트는 사이클마다 쌓인다 — 상한을 넘으면 오래된 것부터 덜어낸다.</summary>
    internal const int MaxComments = 2000;

    private void TrimToCap()
    {
        var excess = _map.Count - MaxComments;
        if (excess <= 0) return;
        var keep = new Dictionary<string, string>(MaxComments);
        foreach (var kv in _map)
        {
            // Skips the first excess entries in the dictionary's enumeration order, so 2003
            // entries give excess 3 and keep 2000.
            if (excess > 0) { excess--; continue; }
            keep[kv.Key] = kv.Value;
        }
        Log.Information("[InsightAICommentStore] 코멘트 상한 초과 — 오래된 {Dropped}건을 뺐다 cap={Cap}",
            _map.Count - keep.Count, MaxComments);
        _map = keep;
    }

    private void Persist()
    {
        // Trimming runs before saving, so the file never holds more than MaxComments entries from
        // this map.
        TrimToCap();
        try
        {
            File_.Save(() => _map, disk =>
            {
                // Entries found on disk are added only under keys the map lacks, so the values
                // held in memory win.
                foreach (var kv in disk) _map.TryAdd(kv.Key, kv.Value);
            });
        }
        catch (Exception ex) { Log.Warning(ex, "[InsightAICommentStore] save failed"); }
    }
}
